/*
 * Writes the whole given text to a path resolved inside the "lavoro" area, creating missing parent
 * folders. It reports whether an existing file was replaced, the line count, the byte size, and
 * the fingerprints from before and after the write.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Scrive o sostituisce un intero file nell'area di lavoro. Crea le sottocartelle se mancano.
/// </summary>
public sealed class WriteWorkFileTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "scrivi_file_di_lavoro",
        "Scrive o sostituisce un intero file di testo nell'area di lavoro. Per cambiare poche righe "
            + "di un file che esiste usa 'modifica_file_di_lavoro': riscrivere tutto un blocco da "
            + "cinquecento righe per cambiarne due è il modo in cui si perde per strada codice che "
            + "era già giusto.",
        EffectClass.LocalWrite,
        new[]
        {
            new ToolParameter("percorso", "string", "Percorso relativo dentro 'lavoro'.", true),
            new ToolParameter("contenuto", "string", "Contenuto completo del file.", true),
        });

    // Nuovo o sostituito per intero: non c'è un obiettivo da bloccare prima.
    public string? TargetFingerprint(Project project, JsonElement arguments) => "";

    public async Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        var rel = Args.Str(a, "percorso");
        var content = Args.Str(a, "contenuto");
        var full = ctx.Project.Workspace.ResolveInside("lavoro", rel);
        // Parent folders must exist first, because File.WriteAllTextAsync does not create them.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var existed = File.Exists(full);
        // The earlier fingerprint must be read before the write overwrites the file; it is null
        // for a new file.
        var prima = existed ? Fingerprint.Sha256File(full) : null;
        await File.WriteAllTextAsync(full, content, ct);
        // righe counts pieces split on '\n', so "a\nb\n" gives 3 and empty content gives 1.
        return ToolResult.Success(new
        {
            percorso = $"lavoro/{rel}",
            sostituito = existed,
            righe = content.Split('\n').Length,
            @byte = new FileInfo(full).Length,
            shaPrima = prima,
            shaDopo = Fingerprint.Sha256File(full),
        });
    }
}
