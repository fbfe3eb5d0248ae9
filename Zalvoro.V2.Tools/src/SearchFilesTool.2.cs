using System.Text;
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Cerca un testo nei file di un'area e restituisce percorso, riga e riscontro. Serve a trovare dove
/// è dichiarato o usato un simbolo senza aprire i file uno per uno: con un progetto che ha già
/// cinquecentonove nomi in una sottocartella è l'unico modo pratico di chiedersi "esiste già".
/// </summary>
public sealed class SearchFilesTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "cerca_nei_file",
        "Cerca un testo nei file di un'area del progetto e restituisce percorso, riga e riscontro. Serve "
            + "a trovare dove è dichiarato o usato un simbolo senza aprire i file uno per uno. Continua "
            + "con prossimoOffset finché è nullo; ogni chiamata esamina lo stato corrente, in ordine di "
            + "percorso e riga.",
        EffectClass.ReadOnly,
        new[]
        {
            new ToolParameter("area", "string", "originali | lavoro | artefatti | prove", true),
            new ToolParameter("testo", "string", "Il testo da cercare.", true),
            new ToolParameter("sottocartella", "string", "Restringe la ricerca a una sottocartella.", false),
            new ToolParameter("estensione", "string",
                "Restringe a un'estensione, per esempio '.scl'.", false),
            new ToolParameter("distingui_maiuscole", "boolean", "Default falso.", false),
            new ToolParameter("offset", "integer", "Numero di riscontri da saltare, da zero. Default 0.", false),
            new ToolParameter("limite", "integer",
                "Dimensione della pagina: da 1 a 200. Default 200.", false),
        });

    public string? TargetFingerprint(Project project, JsonElement arguments) => "";

    public async Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var area = Args.Str(a, "area");
        var cercato = Args.Str(a, "testo");
        var sub = Args.Str(a, "sottocartella", "");
        var est = Args.Str(a, "estensione", "");
        var offset = Args.Int(a, "offset", 0);
        var limite = Args.Int(a, "limite", 200);
        var confronto = Args.Bool(a, "distingui_maiuscole") ? StringComparison.Ordinal
                                                            : StringComparison.OrdinalIgnoreCase;
        if (cercato.Length == 0)
        {
            return ToolResult.Failure("Il testo da cercare non può essere vuoto.");
        }
        if (offset < 0 || limite is < 1 or > 200)
        {
            return ToolResult.Failure(
                "offset deve essere almeno 0; limite deve essere compreso tra 1 e 200.");
        }

        var dir = ctx.Project.Workspace.ResolveInside(area, sub);
        var presente = Directory.Exists(dir);
        var scansione = NavigazioneFile.Scansiona(ctx.Project.Workspace, area, dir, ct);
        var riscontri = new List<object>();
        var fileVisti = 0;
        var riscontriContati = 0;

        foreach (var file in scansione.Percorsi)
        {
            ct.ThrowIfCancellationRequested();
            // L'estensione entra nella navigazione completa prima del conteggio, per non
            // dichiarare scansionati file non intendeva coinvolgere.
            if (est.Length > 0 && !file.EndsWith(est, StringComparison.OrdinalIgnoreCase)) continue;
            fileVisti++;
            var riga = 0;
            try
            {
                // Riconferma il confinamento prima di leggere.
                NavigazioneFile.VerificaFile(ctx.Project.Workspace, area, file);
                using var lettore = new StreamReader(file, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                while (await lettore.ReadLineAsync(ct) is { } r)
                {
                    ct.ThrowIfCancellationRequested();
                    riga++;
                    if (r.IndexOf(cercato, confronto) < 0) continue;
                    if (riscontriContati >= offset && riscontri.Count < limite)
                    {
                        riscontri.Add(new
                        {
                            percorso = NavigazioneFile.Relativo(dir, file),
                            riga,
                            riscontro = r.Length > 300 ? r[..300] + " …" : r,
                        });
                    }
                    riscontriContati++;
                }
            }
            catch (Exception ex) when (NavigazioneFile.ErroreDiAccesso(ex))
            {
                scansione.RegistraErrore(dir, file);
            }
        }
        var prossimoOffset = offset + riscontri.Count < riscontriContati
            ? (int?)(offset + riscontri.Count)
            : null;

        return ToolResult.Success(new
        {
            area,
            testo = cercato,
            sottocartella = sub,
            file = fileVisti,
            riscontriTrovati = riscontri.Count,
            // Solo se la scansione ha esaminato l'intera congiunzione; altrimenti il totale
            // numerico scenderebbe a improvvisare esclusioni come era il riscontro.
            riscontriTotali = JsonSerializer.SerializeToElement(
                scansione.Completa ? (int?)riscontriContati : null),
            riscontriVisti = riscontriContati,
            // Offset chiesto e dimensione pagina chiesta, rifrangiati nella risposta.
            offset = offset,
            limite = limite,
            riscontriRestituiti = riscontri.Count,
            // Salto della pagina successiva, nullo quando questa è l'ultima.
            prossimoOffset = JsonSerializer.SerializeToElement(prossimoOffset),
            riscontri,
            scansioneCompleta = scansione.Completa,
            collegamentiEsclusi = scansione.CollegamentiEsclusi,
            erroriLettura = scansione.ErroriLettura,
            esempiEsclusioni = scansione.EsempiEsclusioni,
            nota = NavigazioneFile.Nota(presente, scansione.Completa, prossimoOffset),
        });
    }
}
