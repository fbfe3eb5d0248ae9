/*
 * Exposes registra_esito_lezione, which forwards the project, task, lesson id, text fingerprint,
 * outcome and verification sequence to the shared knowledge service. It turns the service's
 * boolean reply into a message for the agent. Failures from the service, the network or
 * cancellation become tool failures instead of escaping as exceptions.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class RiscontroLezioneTool(IConoscenzaDelBanco conoscenza) : IToolHandler
{
    private readonly IConoscenzaDelBanco _conoscenza = conoscenza;

    public ToolDefinition Definition { get; } = new(
        "registra_esito_lezione",
        "Dopo aver applicato una lezione condivisa, registra utile con verifica positiva, errata con verifica negativa, oppure non_applicabile. Usa ID e impronta restituiti dalla ricerca. Un fallimento non dimostra da solo che la lezione sia errata: controlla prima versione e condizioni. Invia soltanto ID, impronta ed esito, con partecipazione attiva. Non invia il registro locale; non pubblica o approva lezioni.",
        EffectClass.LocalWrite,
        [
            new ToolParameter("id", "string", "ID della lezione consultata.", true),
            new ToolParameter("impronta", "string", "Impronta del testo consultato.", true),
            new ToolParameter("esito", "string", "utile | non_applicabile | errata", true),
            new ToolParameter("prova", "integer", "Sequenza della verifica, oppure zero se non applicabile.", true)
        ]);

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public async Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // prova is read directly with GetProperty and GetInt64. A missing or non-integer value
            // throws an exception that the filter below does not match, so it propagates to the
            // caller.
            var esito = await this._conoscenza.RegistraRiscontroAsync(
                ctx.Project, ctx.TaskId,
                Args.Str(a, "id"), Args.Str(a, "impronta"), Args.Str(a, "esito"),
                a.GetProperty("prova").GetInt64(), ct);

            // A false reply means nothing was sent because participation is inactive or not
            // linked. It is still returned as a success, with a message explaining why.
            return ToolResult.Success(new
            {
                registrato = esito,
                messaggio = esito
                    ? "Riscontro registrato; ogni conto conta una sola volta per lezione."
                    : "Partecipazione non attiva o non collegata: nessun invio."
            });
        }
        catch (Exception e) when (e is ConoscenzaException or HttpRequestException or TaskCanceledException)
        {
            // Service errors pass their own message through. Network errors and cancellation,
            // which includes HttpClient timeouts, produce a generic text telling the agent that a
            // retry will not duplicate the feedback.
            return ToolResult.Failure(e is ConoscenzaException
                ? e.Message
                : "Riscontro non confermato. Puoi riprovare senza duplicarlo; nessun invio " +
                  "aggiuntivo di dati locali.");
        }
    }
}
