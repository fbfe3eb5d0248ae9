/*
 * Lists one page of the files under an area or subfolder, recording each file's relative path,
 * size and UTC write time. NavigazioneFile.Scansiona supplies the sorted file list and the counts
 * of skipped links and unreadable entries. Each file is checked again before it is counted. A file
 * that fails that check is recorded as an error on the same scan object. The offset and limit then
 * cut one page out of the files that remain.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>Elenco paginabile dei file di un'area del progetto.</summary>
public sealed class ListFilesTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "elenca_file",
        "Elenca a pagine i file di un'area del progetto: 'originali' (immutabili), 'lavoro' (copie " +
        "modificabili), 'artefatti', 'prove'. Continua con prossimoOffset finché è nullo. L'ordine " +
        "è per percorso; ogni chiamata esamina lo stato corrente.",
        EffectClass.ReadOnlyAnalysis,
        [
            new ToolParameter("area", "string", "originali | lavoro | artefatti | prove", true),
            new ToolParameter("sottocartella", "string", "Sottocartella relativa, vuota per la radice dell'area.", false),
            new ToolParameter("offset", "integer", "Numero di file da saltare, da zero. Default 0.", false),
            new ToolParameter("limite", "integer", "Dimensione della pagina: da 1 a 500. Default 500.", false)
        ]);

    public string TargetFingerprint(Zalvoro.V2.Core.Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string? area = Args.Str(a, "area");
        string rel = Args.Str(a, "sottocartella", "");
        int offset = Args.Int(a, "offset", 0);
        int limite = Args.Int(a, "limite", 500);
        // The range check runs before any filesystem access, so a bad offset or limit fails
        // without scanning.
        if (offset < 0 || limite is < 1 or > 500)
            return Task.FromResult(ToolResult.Failure("offset deve essere almeno 0; limite deve essere compreso tra 1 e 500."));

        string dir = ctx.Project.Workspace.ResolveInside(area, rel);
        // Existence is captured before the scan only so that Nota can say the folder is missing; a
        // missing folder yields an empty, complete scan.
        bool presente = Directory.Exists(dir);
        var scansione = NavigazioneFile.Scansiona(ctx.Project.Workspace, area, dir, ct);
        var pagina = new List<object>();
        int totale = 0;
        foreach (string file in scansione.Percorsi)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each file is checked again because it may have become a link after the scan; a
                // failure here goes through RegistraErrore, which makes the scan incomplete.
                NavigazioneFile.VerificaFile(ctx.Project.Workspace, area, file);
                var info = new FileInfo(file);
                var voce = new { percorso = NavigazioneFile.Relativo(dir, file), @byte = info.Length,
                    modificato = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero) };
                // Every valid file is counted, even outside the page, so totale ends as the full
                // count. For example, offset 500 and limite 500 over 730 files keeps files 500 to
                // 729.
                if (totale >= offset && pagina.Count < limite) pagina.Add(voce);
                totale++;
            }
            catch (Exception ex) when (NavigazioneFile.ErroreDiAccesso(ex))
            {
                scansione.RegistraErrore(dir, file);
            }
        }
        // With 730 files, offset 0 shows 500 and gives 500 as the next offset; offset 500 shows
        // 230, and 730 >= 730 gives null. The long cast keeps offset near int.MaxValue from
        // overflowing the sum.
        int? prossimo = (long)offset + pagina.Count >= totale ? (int?)null : offset + pagina.Count;
        // The totals are wrapped in JsonElement, so totale is written as an explicit JSON null
        // when links or errors make the count unreliable; quanti always carries the raw count.
        return Task.FromResult(ToolResult.Success(new
        {
            area, sottocartella = rel, quanti = totale,
            totale = JsonSerializer.SerializeToElement(scansione.Completa ? (int?)totale : null),
            offset, limite, mostrati = pagina.Count, prossimoOffset = JsonSerializer.SerializeToElement(prossimo),
            file = pagina, scansioneCompleta = scansione.Completa,
            collegamentiEsclusi = scansione.CollegamentiEsclusi,
            erroriLettura = scansione.ErroriLettura,
            esempiEsclusioni = scansione.EsempiEsclusioni,
            nota = NavigazioneFile.Nota(presente, scansione.Completa, prossimo)
        }));
    }
}
