/*
 * Lists the files of one project area one page at a time, optionally below a subdirectory. For
 * each file it gives the path relative to the listed folder, the size and the last-write time,
 * together with totals and the offset of the next page. NavigazioneFile performs the scan and the
 * per-file check. Files that fail that check with an access error are recorded on the scan and are
 * neither listed nor counted. Each call rescans, so pages from separate calls can shift if the
 * area changes in between.
 */
using System.Text.Json;
using System.Linq;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class ListFilesTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        name: "elenca_file",
        description: "Elenca a pagine i file di un'area del progetto: 'originali' (immutabili), 'lavoro' (copie modificabili), 'artefatti', 'prove'. Continua con prossimoOffset finché è nullo. L'ordine è per percorso; ogni chiamata esamina lo stato corrente.",
        effect: EffectClass.ReadOnly,
        parameters:
        [
            new ToolParameter("area", "string", "originali | lavoro | artefatti | prove", true),
            new ToolParameter("sottocartella", "string", "Sottocartella relativa, vuota per la radice dell'area.", false),
            new ToolParameter("offset", "integer", "Numero di file da saltare, da zero. Default 0.", false),
            new ToolParameter("limite", "integer", "Dimensione della pagina: da 1 a 500. Default 500.", false),
        ]);

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var area = Args.Str(a, "area");
        var sottocartella = Args.Str(a, "sottocartella", "");
        var offset = Args.Int(a, "offset", 0);
        var limite = Args.Int(a, "limite", 500);
        // Bad paging values are rejected before any filesystem access, rather than clamped.
        if (offset < 0 || limite is < 1 or > 500)
            return Task.FromResult(ToolResult.Failure(
                "offset deve essere almeno 0; limite deve essere compreso tra 1 e 500."));
        var full = ctx.Project.Workspace.ResolveInside(area, sottocartella);
        // Checked before the scan; it only shapes the closing note.
        var esisteCartella = Directory.Exists(full);
        var navigazione = NavigazioneFile.Scansiona(ctx.Project.Workspace, area, full, ct);
        var items = new List<object>();
        var totale = 0;
        foreach (var f in navigazione.Percorsi)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                NavigazioneFile.VerificaFile(ctx.Project.Workspace, area, f);
                var i = new FileInfo(f);
                var riga = new
                {
                    percorso = NavigazioneFile.Relativo(full, f),
                    dimensione = i.Length,
                    modifica = new DateTimeOffset(i.LastWriteTimeUtc, TimeSpan.Zero),
                };
                // totale counts every file that passes the check, including those outside the
                // page, while only indexes from offset to offset+limite-1 are kept. With offset
                // 500, limite 500 and 1200 files, the page holds files 500–999 and totale is 1200.
                if (totale >= offset && items.Count < limite)
                    items.Add(riga);
                totale++;
            }
            catch (Exception e) when (NavigazioneFile.ErroreDiAccesso(e))
            {
                navigazione.RegistraErrore(full, f);
            }
        }
        // The sum is taken in long so an offset near int.MaxValue cannot overflow. In the example,
        // 500+500 < 1200 gives 1000. On the last page, 1000+200 equals 1200, so the result is
        // null.
        int? prossimo = (long)offset + items.Count < totale ? offset + items.Count : null;
        // totaleCerto and prossimoOffset are JsonElement values, so a null is carried as a JSON
        // null element, not as a null reference. totaleCerto is null whenever the scan was
        // incomplete.
        return Task.FromResult(ToolResult.Success(new
        {
            area, cartella = sottocartella, totale,
            totaleCerto = JsonSerializer.SerializeToElement<int?>(
                navigazione.Completa ? totale : null),
            offset, limite, pagina = items.Count,
            prossimoOffset = JsonSerializer.SerializeToElement(prossimo),
            file = items,
            elencoCompleto = navigazione.Completa,
            collegamentiEsclusi = navigazione.CollegamentiEsclusi,
            erroriLettura = navigazione.ErroriLettura,
            esempiEsclusioni = navigazione.EsempiEsclusioni,
            nota = NavigazioneFile.Nota(esisteCartella, navigazione.Completa, prossimo),
        }));
    }
}
