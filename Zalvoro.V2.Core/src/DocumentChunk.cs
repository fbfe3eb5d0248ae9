/*
 * Immutable record for one indexed slice of a document's text, located by line span and optional
 * page or sheet.
 */
namespace Zalvoro.V2.Core;

public sealed record DocumentChunk(
    string ChunkId,
    string DocumentId,
    string ProjectId,
    int Index,
    int StartLine,
    int EndLine,
    string Text,
    int? Page = null,
    string? Sheet = null);
