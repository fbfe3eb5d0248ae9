using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Sostituisce un pezzo di testo **esatto** dentro un file di lavoro, lasciando intatto tutto il
/// resto. È il chirurgico: il modello riscrive un programma di qualche centinaio di righe per
/// cambiarne due, e in quella riscrittura atterra una riga di meno — una condizione "significativa"
/// negata, una proprietà messa in posa distribuita invece di in capo — e nessun controllo lo
/// rileva, perché il file intero che esce è coerente con sé stesso. Il problema non è il controllo
/// che manca, è il freddo che entra riscrivendo; si toglie il freddo non il controllo.
///
/// La corrispondenza deve essere **unica**: se il pezzo compare due volte lo strumento rifiuta,
/// perché allora non sappiamo quale dei due si voleva cambiare e indovinare significherebbe toccare
/// il codice sbagliato in silenzio. Meglio chiedere di allargare il pezzo con qualche riga di
/// contorno finché non diventa inequivoco.
/// </summary>
public sealed class EditWorkFileTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "modifica_file_di_lavoro",
        "Sostituisce un pezzo esatto di testo dentro un file di 'lavoro', lasciando intatto tutto il "
            + "resto. Il testo da sostituire deve comparire una volta sola: se compare zero volte o più "
            + "di una, lo strumento rifiuta invece di indovinare. Includi righe di contesto per renderlo "
            + "unico.",
        EffectClass.LocalWrite,
        new[]
        {
            new ToolParameter("percorso", "string", "Percorso relativo dentro 'lavoro'.", true),
            new ToolParameter("testo_da_sostituire", "string",
                "Il testo esatto da cercare, com'è nel file. Deve essere unico.", true),
            new ToolParameter("testo_nuovo", "string",
                "Il testo che prende il suo posto. Vuoto per cancellare.", true),
        });

    public string? TargetFingerprint(Project project, JsonElement arguments) => "";

    public async Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        var rel = Args.Str(a, "percorso");
        var cercato = Args.Str(a, "testo_da_sostituire");
        var nuovo = Args.Str(a, "testo_nuovo", "");
        var full = ctx.Project.Workspace.ResolveInside("lavoro", rel);

        if (!File.Exists(full))
        {
            return ToolResult.Failure(
                $"File non presente: lavoro/{rel}. Per crearlo usa "
                + "scrivi_file_di_lavoro.");
        }
        if (cercato.Length == 0)
        {
            return ToolResult.Failure(
                "Il testo da sostituire non può essere vuoto: sostituirebbe il nulla all'inizio "
                + "del file.");
        }

        var prima = await File.ReadAllTextAsync(full, ct);
        var occorrenze = Occorrenze(prima, cercato);
        if (occorrenze == 0)
        {
            return ToolResult.Failure(
                $"Il testo da sostituire non compare in lavoro/{rel}. "
                + "Rileggi il file con numerazione:false e copia il pezzo esatto, spazi e indentazione "
                + "compresi.");
        }
        if (occorrenze > 1)
        {
            return ToolResult.Failure(
                $"Il testo da sostituire compare {occorrenze} volte in lavoro/"
                + $"{rel}: non so quale intendi e non tiro a indovinare. Allarga il pezzo includendo "
                + "le righe intorno finché non è unico.");
        }

        var indice = prima.IndexOf(cercato, StringComparison.Ordinal);
        var dopo = string.Concat(prima.AsSpan(0, indice), nuovo,
                                 prima.AsSpan(indice + cercato.Length));
        var shaPrima = Fingerprint.Sha256File(full);
        await File.WriteAllTextAsync(full, dopo, ct);

        var primaRighe = prima[..indice].Count(c => c == '\n') + 1;
        return ToolResult.Success(new
        {
            percorso = $"lavoro/{rel}",
            rigaDa = primaRighe,
            righeCambiate = cercato.Split('\n').Length,
            righeNuove = nuovo.Length == 0 ? 0 : nuovo.Split('\n').Length,
            shaPrima,
            shaDopo = Fingerprint.Sha256File(full),
        });
    }

    private static int Occorrenze(string dentro, string cercato)
    {
        var n = 0;
        var da = 0;
        while (true)
        {
            var i = dentro.IndexOf(cercato, da, StringComparison.Ordinal);
            if (i < 0) return n;
            n++;
            // Si fermi appena diventa ambiguo: non serve sapere quante, basta sapere che sono
            // più di una, e contare a fondo su un file enorme sarebbe sprecato.
            if (n > 1) return n;
            da = i + 1;
        }
    }
}
