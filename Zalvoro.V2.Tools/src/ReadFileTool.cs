/*
 * Reads a window of lines from a text file in any area and can put line numbers in front of each
 * line. The window is capped both by line count and by a byte budget, and the result carries a
 * note on where to continue. A provenance record pairs the file's write time and SHA-256 hash with
 * an "area/path:first-last" locator.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tools;

public sealed class ReadFileTool : IToolHandler
{
    private const int MaxBytes = 400_000;
    public ToolDefinition Definition { get; } = new(
        "leggi_file",
        "Legge un file di testo dentro il progetto, a finestre di righe. Gli originali si leggono ma non si modificano.",
        EffectClass.ReadOnlyAnalysis,
        [
            new ToolParameter("area", "string", "originali | lavoro | artefatti | prove", true),
            new ToolParameter("percorso", "string", "Percorso relativo all'area.", true),
            new ToolParameter("da_riga", "integer", "Prima riga (1 per l'inizio).", false),
            new ToolParameter("righe", "integer", "Numero di righe da leggere (default 400).", false),
            new ToolParameter("numerazione", "boolean", "Numeri di riga davanti al contenuto. Default vero; mettilo falso quando devi riscrivere il file.", false)
        ]);

    public string TargetFingerprint(Zalvoro.V2.Core.Project project, JsonElement arguments) => "";

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        string area = Args.Str(a, "area"), rel = Args.Str(a, "percorso");
        // Starting lines below 1 become 1, and the line count is clamped to 1..4000, so a request
        // for 10000 lines reads 4000.
        int fromLine = Math.Max(1, Args.Int(a, "da_riga", 1));
        int toRead = Math.Clamp(Args.Int(a, "righe", 400), 1, 4000);
        string full = ctx.Project.Workspace.ResolveInside(area, rel);
        if (!File.Exists(full)) return ToolResult.Failure("File non presente: " + area + "/" + rel);

        var info = new FileInfo(full);
        // The read stops early at MaxBytes; truncated tells that the byte cap, not the line count,
        // ended the window.
        var (lines, totalLines, truncated, _) = await CodificaTesto.LeggiFinestraAsync(full, fromLine, toRead, MaxBytes, ct);
        string text = Args.Bool(a, "numerazione", true)
            ? string.Join("\n", lines.Select((l, i) => (fromLine + i) + "\t" + l))
            : string.Join("\n", lines);

        // If fromLine is past the end and no lines come back, ultimaRiga is fromLine - 1.
        int ultimaRiga = fromLine + lines.Count - 1;
        var prov = new Provenance(
            SourceKind.ProjectFile, area + "/" + rel + ":" + fromLine + "-" + ultimaRiga,
            new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero), null,
            ContrattoDatiTia.HashFile(full), SampleQuality.Good);
        // With 1000 lines and a window ending at 400, the note reports 600 more lines and says to
        // continue from 401. When the byte cap cut the window, the total line count is reported as
        // null.
        return ToolResult.Success(new
        {
            area, percorso = rel,
            righeTotali = truncated ? (int?)null : totalLines, daRiga = fromLine,
            righeLette = lines.Count,
            nota = truncated
                ? "Finestra interrotta a " + MaxBytes + " byte. Continua da riga " + (ultimaRiga + 1) + "."
                : (totalLines > ultimaRiga ? "Ci sono altre " + (totalLines - ultimaRiga) + " righe. Continua da " + (ultimaRiga + 1) + "." : null),
            contenuto = area is "lavoro" or "artefatti" ? text : UntrustedContent.Wrap(area + "/" + rel, text)
        }, provenance: prov);
    }
}
