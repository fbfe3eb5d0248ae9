using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Zalvoro.V2.Local;

public static partial class ConfigurazioneAiApi
{
    /// <summary>
    /// Il nuovo budget di una conversazione che usa il saldo AI Zalvoro: si scrive nel suo profilo
    /// fissato e, con la postazione collegata, anche nel tetto del lavoro sul portale (che esiste
    /// dalla prima richiesta; prima, il budget arriva al portale con la richiesta stessa).
    /// </summary>
    private static async Task<IResult> AggiornaBudgetAsync(HttpContext ctx, Workbench w, ComposizioneAgente c,
        SessionePortale s, string id, BudgetRequest r, CancellationToken ct)
    {
        if (w.Store.GetConversation(id) is null) return Results.NotFound();
        ConfigurazioneAi aggiornata;
        try { aggiornata = c.PreferenzeAi.AggiornaBudget(id, r.BudgetEuro); }
        catch (ArgumentException e) { return Results.BadRequest(new { errore = e.Message }); }
        catch (InvalidOperationException e) { return Results.Conflict(new { errore = e.Message }); }
        bool sulPortale = false;
        if (ctx.RequestServices.GetService<ClientePortale>() is { } portale && !string.IsNullOrWhiteSpace(s.GettonePortale))
        {
            var esito = await portale.InviaAsync("/api/ai/lavori/" + Uri.EscapeDataString(id) + "/budget", s.GettonePortale,
                new { budgetEuro = aggiornata.BudgetEuro }, ct);
            if (esito.Stato is not (200 or 404))
                return Results.Json(new { errore = "Il portale non ha accettato il nuovo budget.", dettaglio = esito.Corpo },
                    statusCode: StatusCodes.Status502BadGateway);
            sulPortale = esito.Stato == 200;
        }
        return Results.Json(new { configurazione = aggiornata, budgetEuro = aggiornata.BudgetEuro, sulPortale });
    }
}
