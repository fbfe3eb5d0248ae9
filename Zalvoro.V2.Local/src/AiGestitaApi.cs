/*
 * Maps the managed-AI HTTP routes in one of two modes. Outside the portal, the catalogue, tariffs
 * and status routes are relayed to the portal using the portal token held by the local session, or
 * answered with an inactive stub when not connected. In portal mode the routes read the catalogue
 * and the account's AI balance directly, accept response requests through EseguiAsync, and let an
 * account change a job's budget. The caller is identified by a Bearer header or the session
 * cookie. Restituisci and Fallimento send results as plain JSON or as server-sent events,
 * depending on the streaming flag and whether the response has already started.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Zalvoro.V2.Local;

/// <summary>Le rotte dell'AI gestita.</summary>
public static partial class AiGestitaApi
{
    /// <summary>Tetto del corpo di una richiesta.</summary>
    public const int MassimoCorpo = 8 * 1024 * 1024;

    /// <summary>Il gettone: l'intestazione Bearer, altrimenti il cookie di sessione.</summary>
    public static string? Gettone(HttpContext ctx)
    {
        string autorizzazione = ctx.Request.Headers.Authorization.ToString();
        // "Bearer " is seven characters, so the slice keeps the rest: "bearer abc " gives "abc".
        // The prefix match ignores case, and without it the cookie is used, which may be absent.
        return autorizzazione.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? autorizzazione[7..].Trim()
            : ctx.Request.Cookies["zalvoro_sessione"];
    }

    /// <summary>L'errore nella forma dell'API a cui si risponde: il nudo modello sa leggerlo.</summary>
    private static IResult Errore(string messaggio, int stato, string codice = "ai_non_disponibile") =>
        Results.Json(new { detail = messaggio, error = new { message = messaggio, type = codice, code = codice } }, statusCode: stato);

    /// <summary>
    /// portale chooses which set of routes is registered, and collegata is only read by the relayed
    /// routes.
    /// </summary>
    public static void Mappa(WebApplication app, bool portale, bool collegata)
    {
        if (!portale)
        {
            foreach (string percorso in new[] { "/api/ai/catalogo", "/api/ai/tariffe", "/api/ai/stato" })
            {
                // Each lambda captures its own percorso and forwards that same path to the portal.
                app.MapGet(percorso, async (HttpContext ctx, SessionePortale s, CancellationToken ct) =>
                {
                    // When not connected, a stub with no models is returned without checking any
                    // session.
                    if (!collegata) return Results.Json(new { attiva = false, modelli = Array.Empty<object>(), taglioMinimoEuro = 10 });
                    string? gettone = ctx.Request.Cookies["zalvoro_sessione"];
                    // Only the cookie is read here, not a Bearer header, and the session must also
                    // hold a portal token.
                    if (!s.Riconosce(gettone) || s.GettonePortale is null)
                        return Errore("Serve l'accesso al portale.", 401);
                    // The portal's status and body are passed back unchanged as JSON text.
                    var (stato, corpo) = await ctx.RequestServices.GetRequiredService<ClientePortale>().LeggiAsync(percorso, s.GettonePortale, ct);
                    return Results.Text(corpo, "application/json", statusCode: stato);
                });
            }
            return;
        }
        app.MapGet("/api/ai/catalogo", (CatalogoAiGestita catalogo) => Results.Json(catalogo.Pubblico()));
        // Tariffs return the same public catalogue as the catalogue route.
        app.MapGet("/api/ai/tariffe", (CatalogoAiGestita catalogo) => Results.Json(catalogo.Pubblico()));
        // Lists only the models that pass Disponibile, in the object/data list shape of a
        // model-list API.
        app.MapGet("/api/ai/v1/models", (CatalogoAiGestita c) => Results.Json(new
        {
            @object = "list",
            data = c.Listino.Modelli.Where(c.Disponibile).Select(m => new { id = m.Id, @object = "model", owned_by = m.Provider })
        }));
        app.MapGet("/api/ai/stato", (Workbench w, HttpContext ctx, CatalogoAiGestita catalogo) =>
        {
            Zalvoro.V2.Commerce.Conto? conto = w.Commercio.Conti.DaGettone(Gettone(ctx));
            if (conto is null) return Errore("Serve l'accesso.", 401);
            // The balance and movements belong to one account, so the reply is marked as not
            // cacheable.
            ctx.Response.Headers.CacheControl = "no-store";
            Zalvoro.V2.Commerce.StatoSaldoAi stato = w.Commercio.SaldoAi.Stato(conto.ContoId);
            return Results.Json(new
            {
                attiva = catalogo.Attiva,
                taglioMinimoEuro = 10,
                saldo = new
                {
                    inclusoMicroEuro = stato.InclusoMicroEuro,
                    acquistatoMicroEuro = stato.AcquistatoMicroEuro,
                    prenotatoMicroEuro = stato.PrenotatoMicroEuro,
                    disponibileMicroEuro = stato.DisponibileMicroEuro,
                    debitoMicroEuro = stato.DebitoMicroEuro,
                    prossimaScadenzaIncluso = stato.ProssimaScadenzaIncluso
                },
                movimenti = w.Commercio.SaldoAi.Movimenti(conto.ContoId, 50)
            });
        });
        app.MapPost("/api/ai/v1/responses", EseguiAsync);
        app.MapPost("/api/ai/lavori/{id}/budget", (Workbench w, HttpContext ctx, string id, ModificaBudget r) =>
        {
            Zalvoro.V2.Commerce.Conto? conto = w.Commercio.Conti.DaGettone(Gettone(ctx));
            if (conto is null) return Errore("Serve l'accesso.", 401);
            // 0.000001 euro is one micro-euro, the smallest amount that survives the conversion
            // below.
            if (r.BudgetEuro < 0.000001m || r.BudgetEuro > 1000m)
                return Errore("Il budget deve essere positivo, fino a 1.000 euro.", 400);
            try
            {
                // Converts euros to micro-euros, so 2.5 becomes 2,500,000, and the cast drops any
                // fraction below one micro-euro.
                bool aggiornato = w.Commercio.SaldoAi.AggiornaBudget(
                    conto.ContoId, id, (long)(r.BudgetEuro * 1_000_000m));
                return aggiornato
                    ? Results.Json(new { ok = true, limiteEuro = r.BudgetEuro })
                    : Errore("Lavoro AI non trovato.", 404);
            }
            catch (ArgumentException e)
            {
                // An ArgumentException from the balance store becomes 400, and an
                // InvalidOperationException becomes 409 (conflict).
                return Errore(e.Message, 400);
            }
            catch (InvalidOperationException e)
            {
                return Errore(e.Message, 409);
            }
        });
    }

    /// <summary>Il nuovo budget di un lavoro AI, in euro.</summary>
    public sealed record ModificaBudget(decimal BudgetEuro);

    /// <summary>Restituisce la risposta, in JSON o come flusso di eventi.</summary>
    private static async Task<IResult> Restituisci(HttpContext ctx, JsonObject? result, bool streaming)
    {
        // If the client has gone, nothing is written.
        if (ctx.RequestAborted.IsCancellationRequested) return Results.Empty;
        // Headers can only be set before the response starts.
        if (!ctx.Response.HasStarted) ctx.Response.Headers.CacheControl = "no-store";
        if (!streaming) return Results.Json(result);
        if (!ctx.Response.HasStarted)
        {
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers["X-Accel-Buffering"] = "no";
        }
        int seq = 0;
        // Numbers the events from 0 and writes each one as an SSE frame named after its type.
        foreach (JsonObject evento in AnthropicResponses.Eventi(result!))
        {
            evento["sequence_number"] = seq++;
            await ctx.Response.WriteAsync($"event: {evento["type"]!.GetValue<string>()}\ndata: {evento.ToJsonString()}\n\n", ctx.RequestAborted);
        }
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
        return Results.Empty;
    }

    /// <summary>L'errore prima dell'avvio, l'evento error dopo: mai un codice comunicato e una busta vuota insieme.</summary>
    private static async Task<IResult> Fallimento(HttpContext ctx, bool streaming, string messaggio, int code)
    {
        if (ctx.RequestAborted.IsCancellationRequested) return Results.Empty;
        // A status code can only be sent before the response starts, so a normal error is returned
        // in that case; after streaming has begun, an error event is appended to the open stream
        // instead.
        if (!streaming || !ctx.Response.HasStarted) return Errore(messaggio, code);
        string dato = JsonSerializer.Serialize(new { type = "error", code = "ai_interrotta", message = messaggio });
        await ctx.Response.WriteAsync($"event: error\ndata: {dato}\n\n");
        return Results.Empty;
    }
}
