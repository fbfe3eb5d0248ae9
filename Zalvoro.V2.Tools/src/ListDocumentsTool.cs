/*
 * Returns, as a read-only tool, the documents that the injected store holds for the current
 * project. For each one it reports identity, revision, content hash, chunk count, import time and
 * the flag about instruction attempts. The store is queried on every call, so the list reflects
 * its state at that moment.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class ListDocumentsTool : IToolHandler
{
    private readonly IDocumentStore _documents;

    public ListDocumentsTool(IDocumentStore documents)
    {
        _documents = documents;
        Definition = new ToolDefinition(
            Name: "elenca_documenti",
            Description: "Elenca i documenti e i sorgenti importati in questo progetto, con revisione, hash e numero di frammenti.",
            Effect: EffectClass.ReadOnlyAnalysis,
            Parameters: []);
    }

    public ToolDefinition Definition { get; }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // The lookup is keyed only by project id; a project with nothing imported yields an empty
        // documents array, not a failure.
        var documents = _documents.ForProject(ctx.Project.ProjectId);
        // ToArray materialises the projection here, so the result carries fixed values instead of
        // a lazy query over the store.
        return Task.FromResult(ToolResult.Success(new
        {
            projectId = ctx.Project.ProjectId,
            documents = documents.Select(d => new
            {
                id = d.DocumentId,
                fileName = d.FileName,
                kind = d.Kind,
                revision = d.Revision,
                sha256 = d.Sha256,
                chunks = d.ChunkCount,
                importedAt = d.ImportedAt,
                containsInstructionAttempts = d.ContainsInstructionAttempts,
            }).ToArray(),
        }));
    }
}
