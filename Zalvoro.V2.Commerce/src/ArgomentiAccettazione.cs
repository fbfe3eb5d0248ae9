using System;
using System.Collections.Generic;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Richiesta di accettazione del contratto: email, versione e impronta viste,
/// clausole approvate e la provenienza.
/// </summary>
public sealed record RichiestaAccettazione(
    string ContoId,
    string Email,
    string PartitaIva,
    bool Condizioni,
    bool Privacy,
    bool Professionista,
    string VersioneVista,
    string ImprontaVista,
    IReadOnlyList<string> ClausoleApprovate,
    string Ip,
    string UserAgent
);

/// <summary>Stato d'accettazione per un conto. In attesa finché non si conferma per email.</summary>
public sealed record Accettazione(
    string AccettazioneId,
    string ContoId,
    string Email,
    string VersioneCondizioni,
    string ImprontaCondizioni,
    string VersionePrivacy,
    string ImprontaPrivacy,
    bool Professionista,
    IReadOnlyList<ClausolaApprovata> Clausole,
    string ImprontaClausole,
    string PartitaIva,
    string Ip,
    string UserAgent,
    DateTimeOffset CasellaIl,
    DateTimeOffset? CodiceScadeIl,
    int Tentativi,
    string Stato,
    DateTimeOffset? ConfermataIl,
    string IpConferma,
    string UserAgentConferma
);

/// <summary>Esito di un'accettazione — fatta per capire il perché, mai solo true/false.</summary>
public sealed record EsitoAccettazione(bool Fatta, string Motivo, string Caso, Accettazione? Accettazione, string Codice);
