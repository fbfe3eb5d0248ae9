/*
 * Reads a window of lines from a text file in a project area and returns it with provenance built
 * from the file's last-write time and SHA-256. The window is bounded by a start line of at least
 * 1, a line count clamped to 1–4000, and MaxBytes of collected text. Each line is numbered unless
 * numerazione is false. Content from areas other than "lavoro" and "artefatti" is passed through
 * UntrustedContent.Wrap.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class ReadFileTool : IToolHandler
{
    /// <summary>
    /// Measured as string length, that is UTF-16 characters without line breaks, not encoded bytes.
    /// </summary>
    private const int MaxBytes = 400_000;

    public ToolDefinition Definition { get; } = new(
        name: "leggi_file",
        description: "Legge un file di testo dentro il progetto, a finestre di righe. Gli originali si leggono ma non si modificano.",
        effect: EffectClass.ReadOnly,
        parameters:
        [
            new ToolParameter("area", "string", "originali | lavoro | artefatti | prove", true),
            new ToolParameter("percorso", "string", "Percorso relativo all'area.", true),
            new ToolParameter("da_riga", "integer", "Prima riga (1 per l'inizio).", false),
            new ToolParameter("righe", "integer", "Numero di righe da leggere (default 400).", false),
            new ToolParameter("numerazione", "boolean", "Numeri di riga davanti al contenuto. Default vero; mettilo falso quando devi riscrivere il file.", false),
        ]);

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        var area = Args.Str(a, "area");
        var rel = Args.Str(a, "percorso");
        // Out-of-range arguments are clamped, not rejected: da_riga 0 becomes 1 and righe 10000
        // becomes 4000.
        var fromLine = Math.Max(1, Args.Int(a, "da_riga", 1));
        var howMany = Math.Clamp(Args.Int(a, "righe", 400), 1, 4000);
        var full = ctx.Project.Workspace.ResolveInside(area, rel);
        if (!File.Exists(full)) return ToolResult.Failure("File non presente: " + area + "/" + rel);

        var info = new FileInfo(full);
        var slice = new List<string>();
        var righeContate = 0;
        var troncataPerDimensione = false;
        long byteRaccolti = 0;
        using (var lettore = new StreamReader(full))
        {
            // The loop keeps reading after the window is full, so righeContate ends as the file's
            // total line count, unless the size cap breaks out early.
            while (await lettore.ReadLineAsync(ct) is { } l)
            {
                righeContate++;
                // Lines before the window, and lines after it is full, are only counted.
                if (righeContate < fromLine || slice.Count >= howMany) continue;
                // La finestra resta sotto MaxBytes anche quando le righe
                // richieste sono molte.
                if (byteRaccolti + l.Length > MaxBytes) { troncataPerDimensione = true; break; }
                byteRaccolti += l.Length;
                slice.Add(l);
            }
        }
        // Prefixes start from fromLine, so with da_riga 101 the lines read "101\t…", "102\t…";
        // without numbering the text can be written back unchanged.
        var contenuto = !Args.Bool(a, "numerazione", true)
            ? string.Join("\n", slice)
            : string.Join("\n", slice
                .Select((l, i) => $"{fromLine + i}\t{l}"));
        // A start beyond the end leaves slice empty and ultimaLetta at fromLine-1; da_riga 50 on a
        // 30-line file gives the range "50-49".
        var ultimaLetta = fromLine + slice.Count - 1;

        var prov = new Provenance(SourceKind.Local, $"{area}/{rel}:{fromLine}-{ultimaLetta}",
            new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
            null,
            Fingerprint.Sha256File(full),
            SampleQuality.Definitive);

        // After truncation the line total is unknown and is null. Otherwise, for a 1000-line file
        // read with da_riga 1 and righe 400, ultimaLetta is 400 and the note reports 600 more
        // lines, continuing from 401.
        var risposta = new
        {
            area, percorso = rel,
            totale_righe = troncataPerDimensione ? null : (int?)righeContate,
            da_riga = fromLine, righe = slice.Count,
            nota = troncataPerDimensione
                ? $"Finestra interrotta a {MaxBytes} byte. Continua da riga {ultimaLetta + 1}."
                : righeContate > ultimaLetta
                    ? $"Ci sono altre {righeContate - ultimaLetta} righe. Continua da {ultimaLetta + 1}."
                    : null,
            contenuto = area is "lavoro" or "artefatti"
                ? contenuto
                : UntrustedContent.Wrap(area + "/" + rel, contenuto),
        };
        return ToolResult.Success(risposta, prov);
    }
}
