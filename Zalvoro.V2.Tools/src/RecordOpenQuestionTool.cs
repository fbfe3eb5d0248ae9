using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Lo strumento NON produce informazioni. Restituisce sempre un esito
/// non osservabile. Il modello usa questo strumento per chiedere invece di
/// inventare quando manca un'informazione fisica, la documentazione o il
/// firmware non forniscono dati osservabili o il modello di dispositivo resta
/// indefinito.
/// </summary>
public sealed class RecordOpenQuestionTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        Name: "registra_domanda_aperta",
        Description: "Registra nel progetto un'informazione che manca e che nessuno strumento può fornire: " +
                     "interfaccia fisica assente, parametro non definito, fonti discordanti. " +
                     "Usalo invece di inventare un valore o di introdurre un bypass.",
        Effect: EffectClass.LocalWrite,
        Parameters: new[]
        {
            new ToolParameter("soggetto", "string", "Segnale, funzione o utenza a cui si riferisce.", true),
            new ToolParameter("informazione_mancante", "string", "Cosa manca esattamente e a chi va chiesto.", true),
            new ToolParameter("conseguenza", "string", "Cosa resta impossibile o non verificabile finché manca.", true)
        });

    public string TargetFingerprint(Project project, System.Text.Json.JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, System.Text.Json.JsonElement a, CancellationToken ct)
    {
        // L'esito non osservabile è deliberato: registrare la domanda non rende leggibile il campo.
        return Task.FromResult(ToolResult.NotObservable(
            Args.Str(a, "soggetto"),
            Args.Str(a, "informazione_mancante"),
            Args.Str(a, "conseguenza")));
    }
}
