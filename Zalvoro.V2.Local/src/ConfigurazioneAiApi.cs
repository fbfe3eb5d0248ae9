/*
 * Maps the endpoints that read and save the AI provider preferences for new conversations, list
 * the account's models, and show or budget one conversation's AI settings. Preferences come from
 * ComposizioneAgente.PreferenzeAi, while readiness also depends on the portal session and
 * environment variables.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Zalvoro.V2.Codex;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
namespace Zalvoro.V2.Local;

public static partial class ConfigurazioneAiApi
{
    public sealed record BudgetRequest(decimal BudgetEuro);

    public static void MappaConfigurazioneAi(this WebApplication app)
    {
        app.MapGet("/api/ai/modelli-account", async (ComposizioneAgente c, CancellationToken ct) =>
            Results.Json(new { modelli = c.Agente?.Backend is BackendAiScelto scelto ? await scelto.ModelliAccountAsync(ct) : Array.Empty<BackendCodex.ModelloDisponibile>() }));
        app.MapGet("/api/ai/configurazione", (ComposizioneAgente c, SessionePortale s, Workbench w) =>
        {
            var v = c.PreferenzeAi.Leggi();
            // "account" is always ready, and "zalvoro" needs a portal token. Any other mode is
            // ready when it names no key variable, or when that variable is set and non-blank.
            var pronta = v.Modalita == "account" || (v.Modalita == "zalvoro" ? !string.IsNullOrWhiteSpace(s.GettonePortale) : v.VariabileChiave.Length == 0 || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(v.VariabileChiave)));
            return Results.Json(new { configurazione = v, chiaveDisponibile = pronta, gestitaDisponibile = !string.IsNullOrWhiteSpace(w.Options.Portale) && !string.IsNullOrWhiteSpace(s.GettonePortale), nota = "La scelta vale per le nuove conversazioni. Quelle già iniziate mantengono fornitore, modello e budget. Le chiavi personali si leggono dall'ambiente: non vengono salvate. Gli endpoint personali devono supportare Responses e strumenti." });
        });
        app.MapPost("/api/ai/configurazione", (ComposizioneAgente c, ConfigurazioneAi r) =>
        {
            // Local managed mode is refused here, so it is never saved through this route.
            if (r.GestitaLocale) return Results.BadRequest(new { errore = "Per il modello integrato usa «Usa AI locale» dopo l'installazione: il servizio verifica il server prima di salvare." });
            try { return Results.Json(new { configurazione = c.PreferenzeAi.Salva(r), nota = "Salvato per le nuove conversazioni. Nessun lavoro in corso è stato modificato." }); }
            catch (ArgumentException e) { return Results.BadRequest(new { errore = e.Message }); }
        });
        app.MapGet("/api/conversazioni/{id}/ai", (Workbench w, ComposizioneAgente c, string id) =>
        {
            if (w.Store.GetConversation(id) is null) return Results.NotFound();
            // The configuration is chosen in order: the one pinned to the conversation, then an
            // "account" default with a budget of 5 if an agent session exists, then the current
            // preferences.
            var v = c.PreferenzeAi.DellaConversazione(id) ?? (w.Store.SessioniAgente.Sessione(id) is not null ? new ConfigurazioneAi("account", "", "", "", 5m) : c.PreferenzeAi.Leggi());
            // "fissata" is true in the same two cases that skip the current preferences above.
            return Results.Json(new { configurazione = v, fissata = c.PreferenzeAi.DellaConversazione(id) is not null || w.Store.SessioniAgente.Sessione(id) is not null });
        });
        app.MapPost("/api/conversazioni/{id}/ai/budget", AggiornaBudgetAsync);
    }
}
