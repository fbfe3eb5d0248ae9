/*
 * Maps the AI configuration endpoints. These list the models of the account backend, and read and
 * save the default AI choice for new conversations. They also show the effective choice of a
 * single conversation and set a conversation's budget in advance. Saving checks nothing against
 * running work: a choice already stored for a conversation, or an existing agent session, takes
 * precedence over the defaults.
 */
using Zalvoro.V2.Codex;

namespace Zalvoro.V2.Local;

public static partial class ConfigurazioneAiApi
{
    public sealed record BudgetRequest(decimal BudgetEuro);

    public static void MappaConfigurazioneAi(this WebApplication app)
    {
        app.MapGet("/api/ai/modelli-account", async (ComposizioneAgente c, CancellationToken ct) =>
        {
            // The list is empty unless the agent's backend is a BackendAiScelto, so a missing
            // agent also yields an empty array.
            var modelli = c.Agente?.Backend is BackendAiScelto b
                ? await b.ModelliAccountAsync(ct)
                : Array.Empty<BackendCodex.ModelloDisponibile>();
            return Results.Json(new { modelli });
        });

        app.MapGet("/api/ai/configurazione", (ComposizioneAgente c, SessionePortale s, Workbench w) =>
        {
            var cfg = c.PreferenzeAi.Leggi();
            // Account mode is always ready. Portal mode needs a portal token. For any other mode,
            // the key variable must either be empty or name an environment variable that is set
            // and non-blank.
            var pronta = cfg.Modalita == "account"
                || (cfg.Modalita == "zalvoro"
                    ? !string.IsNullOrWhiteSpace(s.GettonePortale)
                    : cfg.VariabileChiave.Length == 0 || !string.IsNullOrWhiteSpace(
                        Environment.GetEnvironmentVariable(cfg.VariabileChiave)));
            return Results.Json(new
            {
                configurazione = cfg,
                pronta,
                portaleConnesso = !string.IsNullOrWhiteSpace(w.Options.Portale) && !string.IsNullOrWhiteSpace(s.GettonePortale),
                nota = "La scelta vale per le nuove conversazioni. Quelle già iniziate mantengono fornitore, modello e budget. Le chiavi personali si leggono dall'ambiente: non vengono salvate. Gli endpoint personali devono supportare Responses e strumenti."
            });
        });

        app.MapPost("/api/ai/configurazione",
            (ComposizioneAgente c, ConfigurazioneAi r) =>
            {
                // The built-in local model is refused here, since turning it on goes through a
                // separate path that checks the server first.
                if (r.GestitaLocale) return Results.BadRequest(new { errore = "Per il modello integrato usa «Usa AI locale» dopo l'installazione: il servizio verifica il server prima di salvare." });
                try
                {
                    // ArgumentException from Salva is treated as invalid input and its message
                    // becomes the 400 body.
                    var salvata = c.PreferenzeAi.Salva(r);
                    return Results.Json(new { configurazione = salvata, nota = "Salvato per le nuove conversazioni. Nessun lavoro in corso è stato modificato." });
                }
                catch (ArgumentException ex)
                { return Results.BadRequest(new { errore = ex.Message }); }
            });

        // La scelta effettiva di una conversazione e se il suo budget è già fissato.
        app.MapGet("/api/conversazioni/{id}/ai", (Workbench w, ComposizioneAgente c, string id) =>
        {
            if (w.Store.GetConversation(id) == null) return Results.NotFound();
            // The order of preference is the conversation's own stored choice, then an account
            // choice with a 5 euro budget if an agent session already exists, then the current
            // defaults.
            var cfg = c.PreferenzeAi.DellaConversazione(id)
                      ?? (w.Store.SessioniAgente.Sessione(id) != null
                          ? new ConfigurazioneAi("account", "", "", "", 5m, null, null, null, false)
                          : c.PreferenzeAi.Leggi());
            return Results.Json(new
            {
                configurazione = cfg,
                budgetCongelato = c.PreferenzeAi.DellaConversazione(id) != null
                                  || w.Store.SessioniAgente.Sessione(id) != null,
            });
        });

        app.MapPost("/api/conversazioni/{id}/ai/budget",
            async (Workbench w, ComposizioneAgente c, SessionePortale s, IServiceProvider servizi,
                   string id, BudgetRequest r, CancellationToken ct) =>
            {
                // Zero and negative budgets are rejected before any portal call is made.
                if (r.BudgetEuro <= 0) return Results.BadRequest(new { errore = "Indica un budget massimo positivo." });
                var esito = await c.Anticipa(id, r.BudgetEuro, s.GettonePortale, servizi, ct);
                // On success, the reply carries the budget after ConfigurazioneAi.Arrotonda, which
                // may differ from the amount sent. On failure, it falls back to a generic message
                // when Anticipa gives none.
                return esito.Esito == ErroreOperativo.Nessuno
                    ? Results.Json(new { esito.SessionePronta, budgetEuro = ConfigurazioneAi.Arrotonda(r.BudgetEuro) })
                    : Results.BadRequest(new { errore = esito.Messaggio ?? "Non è stato possibile iniziare il lavoro." });
            });
    }
}
