/*
 * Declares sealed, immutable request records that only hold data; every property is nullable, so
 * code using them must handle missing values.
 */
using System.Collections.Generic;

namespace Zalvoro.V2.Local
{
    // ── Request records ───────────────────────────────────────────────────────────

    public sealed record DecisioneRequest(string? Decisione, string? Motivo);
    /// <summary>
    /// Maps each string key to a list of strings; the whole dictionary may be null.
    /// </summary>
    public sealed record RisposteDomandaRequest(Dictionary<string, List<string>>? Risposte);
    /// <summary>
    /// The last two parameters default to null, so callers may omit them.
    /// </summary>
    public sealed record CreateProjectRequest(string? Nome, string? Cliente, string? Revisione,
        bool? LegaLaProva = null, string? Costruttore = null);
    public sealed record CostruttoreRequest(string? Costruttore);
    public sealed record LegaProgettoRequest(string? ProgettoId);
    public sealed record ImportRequest(string? Percorso, string? Revisione);
    public sealed record TitleRequest(string? Titolo);
    public sealed record MessageRequest(string? Testo, string? ProgettoId, string? Intensita = null);
    public sealed record IntensitaRequest(string? Intensita);
}
