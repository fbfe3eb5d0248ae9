/*
 * Records for a local technical correction with the ids that link it, and the outcome of checking
 * one right with its state and reason.
 */
namespace Zalvoro.V2.Core;

public sealed record RiferimentiCorrezione(long Errore, long Correzione, long Prova);
public sealed record CorrezioneLocale(
    string Id,
    string ProgettoId,
    string TaskId,
    CorrezioneTecnica Dettagli,
    string Prodotto,
    string Versione,
    string Provenienza,
    string Stato,
    string Motivo,
    string BozzaId);

// ---------- 05-modelli-accessibili ----------
public sealed record EsitoDiritto(
    Diritto Quale,
    StatoDiritto Stato,
    string Motivo,
    string Dettaglio = "")
{
    /// <summary>
    /// Consente and Verificato test the same states: both are true only for Valido or InTolleranza,
    /// so Sconosciuto and every other state give false.
    /// </summary>
    public bool Consente => Stato is StatoDiritto.Valido or StatoDiritto.InTolleranza;
    public bool Verificato => Stato is StatoDiritto.Valido or StatoDiritto.InTolleranza;
    /// <summary>
    /// Builds a Sconosciuto outcome with an empty Dettaglio, so both flags are false.
    /// </summary>
    public static EsitoDiritto Ignoto(Diritto d, string motivo) => new(d, StatoDiritto.Sconosciuto, motivo);
}
