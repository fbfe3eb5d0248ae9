/*
 * Declares the payload records that TaskEvent.Payload<T> deserializes from an event's PayloadJson;
 * they hold data only and are written and read with JsonOpts.Default. Property names therefore
 * appear camelCased in the log, EsitoTurno is stored by its name, and optional members left null
 * are omitted when written and come back null when read. Because the records are positional,
 * renaming a parameter changes its JSON key, and log entries already written under the old key no
 * longer fill it.
 */
namespace Zalvoro.V2.Core;

// ---- Payload tipati dei TaskEventKind introdotti dall'Alto Controllo ----

/// <summary>Messaggio di chat dell'utente. Callout, mai inviato silenziosamente durante un turno agente.</summary>
public sealed record UserMessagePayload(string Text);

/// <summary>
/// Errore di turno interrogabile: il pannello errori del workbench legge questi anzicché
/// marcare lo stato a mano dagli adapter.
/// </summary>
public sealed record ErroreAgentePayload(string Turno, string Messaggio, string? Dettaglio);

/// <summary>
/// Esito analizzato di un turno agente. Il TaskController chiude in DoneToReview solo su esito
/// Completato, avanza in ActiveAwaitingInput/ActiveCoordinating su ConClaim, e segna Blocked su
/// errori di turno reali (non su output transienti).
/// </summary>
public sealed record EsitoTurnoAgentePayload(string Turno, EsitoTurno Esito, string? Dettaglio);

/// <summary>
/// Decisione di assessor anteprima DAT autorizzata dalle Skill di progetto. Evento di progetto
/// (TaskId nullo): l'Alto Controllo può consegnarla al turno Skeptic via IssueReviewTurnAsync.
/// </summary>
public sealed record ConfermaAutomaticaPayload(string? Turno, string Motivo);

/// <summary>
/// Approvazione di un comando di motore ad alto rischio:
/// le bussole "Apri Claude Code / Codex" e "Lancia" richiedevano conferma a modal nell'adapter.
/// L'articolazione e l'autorizzazione stanno nella sessione di progetto dell'Alto Controllo: la Hall
/// consegna questo evento nella sessione giusta e blocca finché non arriva la decisione. I prompt NON
/// hanno un percorso di autorizzazione: non creano approvazioni.
/// </summary>
public sealed record ApprovazioneMotorePayload(
    string Fase, string Domanda, string Genere, string Descrizione,
    string? Comando = null, string? Cartella = null, IReadOnlyList<string>? File = null,
    string? Dettagli = null,
    string? Turno = null, string? Decisione = null, string? Da = null, string? Motivo = null,
    bool? Consegnata = null)
{
    /// <summary>
    /// These three lowercase values give code that reads approval events a single spelling to
    /// compare against. The record itself never checks any of its fields against them, so a field
    /// can hold any other string.
    /// </summary>
    public const string Richiesta = "richiesta";
    public const string Risposta = "risposta";
    public const string Decaduta = "decaduta";
}
