/*
 * Un messaggio dell'utente messo in coda per una conversazione, conservato come JSON nella tabella
 * coda_messaggi, e lo stato della coda come lo vede chi la mostra.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Un messaggio in attesa del suo turno, con gli allegati e l'esito della consegna.</summary>
public sealed record MessaggioInCoda(
    string Id,
    string ConversazioneId,
    string Testo,
    ModelIntensity Intensita,
    IReadOnlyList<AllegatoTurno> Allegati,
    StatoMessaggioInCoda Stato,
    string TurnoId,
    DateTimeOffset CreatoIl,
    string Dettaglio);

/// <summary>I messaggi ancora da consegnare o da verificare, la pausa della coda e il turno in corso.</summary>
public sealed record StatoCoda(
    IReadOnlyList<MessaggioInCoda> Messaggi,
    bool Sospesa,
    string Motivo,
    string TurnoAttivo);
