/*
 * Records a general technical-experience card made only of catalogue codes. The constructor writes
 * the allowed codes into the parameter descriptions from EsperienzaTecnica's Prodotti, Versioni,
 * Problemi and Azioni tables, so the model sees the current catalogue. ExecuteAsync splits the
 * comma-separated steps and hands everything to ProponiTecnica for the current project and task,
 * then returns the card's id and content.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>Scheda GENERALE di esperienza tecnica: soltanto codici di un catalogo definito, mai testo
/// libero del caso. Con la partecipazione attiva il banco la invia alla revisione; altrimenti resta
/// sul PC. Non è l'invio di un progetto, di un file o dello stato di un impianto.</summary>
public sealed class EsperienzaTecnicaTool : IToolHandler
{
    private readonly IConoscenzaDelBanco _conoscenza;

    public EsperienzaTecnicaTool(IConoscenzaDelBanco conoscenza)
    {
        _conoscenza = conoscenza;

        // Each product appears in the description as key=value followed by its versions in
        // brackets, entries joined by "; ". For example, key k with value n and versions a and b
        // becomes "k=n (a,b)".
        Definition = new ToolDefinition(
            Name: "registra_esperienza_tecnica",
            Description:
                "Dopo una soluzione verificata prepara una scheda generale. Con la partecipazione "
              + "attiva il banco la invia automaticamente alla revisione; altrimenti resta locale. "
              + "Non chiedere invii manuali. Solo codici del catalogo: mai chat, nomi, percorsi, tag, "
              + "sorgenti o parametri. Non adattare un caso a una categoria non pertinente: se manca, "
              + "lascia l'esperienza locale.",
            Effect: EffectClass.LocalWrite,
            Parameters: new[]
            {
                new ToolParameter("prodotto", "string",
                    string.Join("; ", EsperienzaTecnica.Prodotti.Select(
                        p => $"{p.Key}={p.Value} ({string.Join(",", EsperienzaTecnica.Versioni(p.Key))})")), true),
                new ToolParameter("versione", "string",
                    "Una delle versioni elencate per quel prodotto, sulla quale la prova è stata eseguita.", true),
                new ToolParameter("problema", "string",
                    string.Join("; ", EsperienzaTecnica.Problemi.Select(p => $"{p.Key}={p.Value}")), true),
                new ToolParameter("passi", "string",
                    "Da uno a sei codici distinti, in ordine e separati da virgole: "
                  + string.Join("; ", EsperienzaTecnica.Azioni.Select(p => $"{p.Key}={p.Value}")), true),
            });
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// The fingerprint is empty whatever the project or arguments.
    /// </summary>
    public string? TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // TrimEntries strips spaces around each code, so "x, y ,z" becomes x, y, z. Empty
            // entries are not removed, so "x,,y" passes an empty middle code and "x," passes a
            // trailing empty one.
            var bozza = _conoscenza.ProponiTecnica(ctx.Project, ctx.TaskId,
                prodotto: Args.Str(a, "prodotto"), versione: Args.Str(a, "versione"),
                problema: Args.Str(a, "problema"),
                passi: Args.Str(a, "passi").Split(',', StringSplitOptions.TrimEntries));
            // The notice is fixed text; the reply does not say whether the card was actually sent
            // for review.
            return Task.FromResult(ToolResult.Success(new
            {
                id = bozza.Id,
                lezione = bozza.Lezione,
                avviso = "Scheda registrata. L'invio automatico dipende dalla partecipazione scelta "
                      + "dalla persona nelle impostazioni. Non equivale a pubblicazione.",
            }));
        }
        catch (ConoscenzaException ex)
        {
            // Only ConoscenzaException becomes a failure with its message; other exceptions
            // propagate.
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }
    }
}
