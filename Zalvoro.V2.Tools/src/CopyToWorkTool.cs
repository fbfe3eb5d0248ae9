/*
 * Copies a file, or a whole directory tree, from the project's "originali" area into its "lavoro"
 * area and reports the outcome as a tool result. Both arguments are resolved by the workspace
 * against their own area before any filesystem call. A directory source takes the recursive branch
 * and reports how many files were copied. A single file returns SHA-256 fingerprints of the source
 * and of the copy. Existing files at the destination are overwritten in both branches.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class CopyToWorkTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        Name: "copia_in_lavoro",
        Description: "Copia un file o una cartella dagli originali all'area di lavoro, dove si può modificare. Gli originali non si toccano mai.",
        Effect: EffectClass.LocalWrite,
        Parameters:
        [
            new ToolParameter("origine", "string", "Percorso relativo dentro 'originali'.", true),
            new ToolParameter("destinazione", "string", "Percorso relativo dentro 'lavoro'.", true),
        ]);

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        var origine = ctx.Project.Workspace.ResolveInside("originali", Args.Str(a, "origine"));
        var dest = ctx.Project.Workspace.ResolveInside("lavoro", Args.Str(a, "destinazione"));

        if (Directory.Exists(origine))
        {
            var n = 0;
            // Each file at any depth keeps its path relative to the source; with origine "a" and
            // destinazione "c", originali/a/b/x.st lands at lavoro/c/b/x.st. Only files are
            // enumerated, so empty subdirectories are not recreated, and an empty directory gives
            // copiati 0.
            foreach (var f in Directory.EnumerateFiles(origine, "*", SearchOption.AllDirectories))
            {
                var d = Path.Combine(dest, Path.GetRelativePath(origine, f));
                // File.Copy does not create missing folders, so each file's parent is created
                // first.
                Directory.CreateDirectory(Path.GetDirectoryName(d)!);
                File.Copy(f, d, overwrite: true);
                n++;
            }
            return Task.FromResult(ToolResult.Success(new { origine = "cartella", copiati = n, nota = "Copia di lavoro creata. Gli originali restano invariati." }));
        }

        // A missing source becomes a failure result rather than an exception, and the message
        // quotes the argument as given, not the resolved path.
        if (!File.Exists(origine)) return Task.FromResult(ToolResult.Failure("Origine non presente in originali: " + Args.Str(a, "origine")));
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.Copy(origine, dest, overwrite: true);
        // The field named destinazione holds the copy's hash, not its path; matching hashes show
        // the copy equals the original.
        return Task.FromResult(ToolResult.Success(new { origine = "file", sha256 = Fingerprint.Sha256File(origine), destinazione = Fingerprint.Sha256File(dest), nota = "Copia di lavoro creata. L'originale resta invariato." }));
    }
}
