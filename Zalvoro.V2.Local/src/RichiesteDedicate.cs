/*
 * Declares immutable positional records that each carry the fields of one request or confirmation,
 * with value equality and no validation of their own.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

/// <summary>
/// Nests a DatiCliente from the Commerce namespace.
/// </summary>
public sealed record IscrizioneRequest(string Email, string Password, DatiCliente Cliente);
public sealed record CambioPasswordRequest(string Vecchia, string Nuova);
public sealed record RuoloRequest(string Ruolo);
public sealed record StatoContoRequest(bool Attivo);
public sealed record PosizioneRequest(int X, int Y);
public sealed record CartellaRequest(string Percorso, string Revisione);
public sealed record ModalitaRequest(string Modalita);
public sealed record RevisioneRequest(string Revisione);
/// <summary>
/// Crediti is a signed int, and nothing here limits its sign or range.
/// </summary>
public sealed record RettificaRequest(int Crediti, string Motivo);
public sealed record RicaricaRequest(string Pacchetto);
public sealed record ConfermaDiAccettazione(string Codice);
public sealed record CredenzialeOpcUaRequest(string Utente, string Password);
public sealed record ImprontaCertificatoOpcUaRequest(string Impronta);
