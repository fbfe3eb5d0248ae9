/*
 * Searches the lines of files in an area for a substring, ordinal and by default ignoring case,
 * and returns one page of hits with path, line number and line text. The file list comes from
 * NavigazioneFile.Scansiona, sorted by relative path. Each file is checked again and read in full.
 * Hits are numbered across all files in path-then-line order, so an offset reaches the same hit on
 * the next call if nothing changed. Unreadable files are recorded on the scan and make the total
 * unknown.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>Ricerca testuale nei file di un'area.</summary>
public sealed class SearchFilesTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "cerca_nei_file",
        "Cerca un testo nei file di un'area del progetto e restituisce percorso, riga e riscontro. Serve a trovare dove è " +
        "dichiarato o usato un simbolo senza aprire i file uno per uno. Continua con prossimoOffset " +
        "finché è nullo; ogni chiamata esamina lo stato corrente, in ordine di percorso e riga.",
        EffectClass.ReadOnlyAnalysis,
        [new ToolParameter("area", "string", "originali | lavoro | artefatti | prove", true),
         new ToolParameter("testo", "string", "Il testo da cercare.", true),
         new ToolParameter("sottocartella", "string", "Restringe la ricerca a una sottocartella.", false),
         new ToolParameter("estensione", "string", "Restringe a un'estensione, per esempio '.scl'.", false),
         new ToolParameter("distingui_maiuscole", "boolean", "Default falso.", false),
         new ToolParameter("offset", "integer", "Numero di riscontri da saltare, da zero. Default 0.", false),
         new ToolParameter("limite", "integer", "Dimensione della pagina: da 1 a 200. Default 200.", false)]);

    public string TargetFingerprint(Zalvoro.V2.Core.Project project, JsonElement arguments) => "";

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string? area = Args.Str(a, "area");
        string cercato = Args.Str(a, "testo");
        string sub = Args.Str(a, "sottocartella", "");
        string est = Args.Str(a, "estensione", "");
        int offset = Args.Int(a, "offset", 0);
        int limite = Args.Int(a, "limite", 200);
        // Both comparisons are ordinal; only case sensitivity changes, never culture.
        var confronto = Args.Bool(a, "distingui_maiuscole", false)
            ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // An empty search text would match every line, so it is rejected before any scan.
        if (cercato.Length == 0) return ToolResult.Failure("Il testo da cercare non può essere vuoto.");
        if (offset < 0 || limite is < 1 or > 200)
            return ToolResult.Failure("offset deve essere almeno 0; limite deve essere compreso tra 1 e 200.");

        string dir = ctx.Project.Workspace.ResolveInside(area, sub);
        bool presente = Directory.Exists(dir);
        var scansione = NavigazioneFile.Scansiona(ctx.Project.Workspace, area, dir, ct);
        var riscontri = new List<object>();
        int fileVisti = 0, riscontriContati = 0;
        foreach (string file in scansione.Percorsi)
        {
            ct.ThrowIfCancellationRequested();
            // The extension filter is a plain case-insensitive suffix test: ".scl" matches
            // "X.SCL", and "scl" without a dot would also match "fooscl".
            if (est.Length > 0 && !file.EndsWith(est, StringComparison.OrdinalIgnoreCase)) continue;
            // Files are counted as examined once they pass the filter, even if reading them fails
            // afterwards.
            fileVisti++;
            int numero = 0;
            try
            {
                NavigazioneFile.VerificaFile(ctx.Project.Workspace, area, file);
                // No line or byte cap applies here: the whole file is read to search it.
                var (righe, _, _, _) = await CodificaTesto.LeggiFinestraAsync(file, 1, int.MaxValue, int.MaxValue, ct);
                foreach (string riga in righe)
                {
                    ct.ThrowIfCancellationRequested();
                    numero++;
                    // A line holding the text several times counts as one hit.
                    if (riga.IndexOf(cercato, confronto) < 0) continue;
                    // The page window spans all files: with offset 200, the first 200 hits
                    // anywhere are counted but skipped.
                    if (riscontriContati >= offset && riscontri.Count < limite)
                        riscontri.Add(new { percorso = NavigazioneFile.Relativo(dir, file), riga = numero, testo = riga.Length > 300 ? riga[..300] + " …" : riga });
                    riscontriContati++;
                }
            }
            catch (Exception ex) when (NavigazioneFile.ErroreDiAccesso(ex))
            {
                scansione.RegistraErrore(dir, file);
            }
        }
        // As in the file listing, the next offset is null once the page reaches the last counted
        // hit.
        int? prossimo = (long)offset + riscontri.Count >= riscontriContati ? null : offset + riscontri.Count;
        // quanti and mostrati both give the size of this page; riscontriContati is always the raw
        // total, while totale is null when the scan was incomplete.
        return ToolResult.Success(new
        {
            area, testo = cercato, sottocartella = sub, fileEsaminati = fileVisti, quanti = riscontri.Count,
            totale = JsonSerializer.SerializeToElement(scansione.Completa ? (int?)riscontriContati : null),
            riscontriContati, offset, limite, mostrati = riscontri.Count,
            prossimoOffset = JsonSerializer.SerializeToElement(prossimo), riscontri,
            scansioneCompleta = scansione.Completa, collegamentiEsclusi = scansione.CollegamentiEsclusi,
            erroriLettura = scansione.ErroriLettura,
            esempiEsclusioni = scansione.EsempiEsclusioni,
            nota = NavigazioneFile.Nota(presente, scansione.Completa, prossimo)
        });
    }
}
