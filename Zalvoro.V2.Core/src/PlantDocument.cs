/*
 * Describes one imported project document, with its hash, size, revision and chunk count, linked
 * by id to newer and older revisions.
 */
namespace Zalvoro.V2.Core;

// ---------- 13-documenti-di-progetto ----------
public sealed record PlantDocument(
    string DocumentId,
    string ProjectId,
    string FileName,
    string RelativePath,
    string Kind,
    string Sha256,
    long Bytes,
    string Revision,
    DateTimeOffset ImportedAt,
    int ChunkCount,
    bool ContainsInstructionAttempts,
    string ImportNote,
    string? SupersededBy = null,
    string? Supersedes = null,
    string? SourcePath = null)
{
    /// <summary>
    /// A document counts as current until a later revision sets SupersededBy.
    /// </summary>
    public bool Corrente => SupersededBy is null;
}
