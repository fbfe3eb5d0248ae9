/*
 * Immutable scored search result pointing at a document chunk's lines, with defaults for
 * Revisione, Corrente, Pagina and Foglio.
 */
namespace Zalvoro.V2.Core;

public sealed record SearchHit(
    string DocumentId,
    string FileName,
    string ChunkId,
    int StartLine,
    int EndLine,
    double Score,
    string Excerpt,
    string Revisione = "",
    bool Corrente = true,
    int? Pagina = null,
    string? Foglio = null);
