using System.Collections.Generic;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

// I modelli che il driver deve saper chiedere e che Zalvoro saprà mostrare.
//
// Record immutabili, senza attributi di serializzazione.

/// <summary>
/// Un dispositivo nella lista online del progetto. Gli basta sapere come indirizzarlo
/// e come farlo identificare.
/// </summary>
public sealed record DispositivoEngineering(
    string Id,
    string Nome,
    string Modello,
    string Firmware);

/// <summary>
/// Un programma utente: blocco, funzione, organization block.
/// </summary>
public sealed record UnitaDiProgramma(
    string Nome,
    string Tipo,
    string Contenitore,
    string Linguaggio,
    bool Protetta = false,
    bool DiSicurezza = false);

/// <summary>
/// Un messaggio del compilatore, con il suo oggetto e la sua posizione quando c'è.
///
/// Riga e colonna sono null quando il messaggio non porta coordinate.
/// </summary>
public sealed record MessaggioStrutturato(
    string Gravita,
    string Oggetto,           // il blocco o la funzione a cui si riferisce
    int? Riga,
    int? Colonna,
    string Codice,
    string Testo);            // testo dell'evento, così come è stato letto

/// <summary>
/// L'esito di una compilazione: quanti errori e avvisi, e i messaggi letti.
/// </summary>
public sealed record EsitoCompilazione(
    int Errori,
    int Avvisi,
    IReadOnlyList<MessaggioStrutturato> Messaggi,
    int QuantiInTutto = 0,
    bool Troncato = false,
    string Certezza = "",
    string GrezzoJson = null,
    bool Verificata = true);
// Verificata distingue il "non verificato, erano 0" dal "verificato: 0". Vale true se non
// viene passata.
//
// GrezzoJson: il corpo della risposta del compilatore, così com'è.
