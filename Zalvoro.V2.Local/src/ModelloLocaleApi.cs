/*
 * Exposes two POST endpoints for a local model runtime. The verification endpoint reads a
 * configuration from the body, validates it with PreferenzeAi.Valida and has ModelloLocale test
 * it. The bridge endpoint at PercorsoPonte forwards the JSON body with the configuration matched
 * to the Authorization header, then replies with one JSON document or a series of server-sent
 * events. Both reject with 403 before reading the body when IpLocale refuses the remote address.
 * Listed exception types become JSON error bodies whose status depends on the exception, with the
 * text taken from Nota.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Zalvoro.V2.Local;

/// <summary>
/// API CQRS del runtime locale: verifica il contratto e inoltra le sue
/// funzioni soltanto quando il browser del proprietario prova il loopback.
/// </summary>
public static class ModelloLocaleApi
{
    public const string PercorsoPonte = "/api/ai/locale/v1/responses";

    public static void MappaModelloLocale(this WebApplication app)
    {
        app.MapPost("/api/ai/locale/verifica", VerificaAsync);
        app.MapPost(PercorsoPonte, RispondiAsync);
    }

    public static async Task VerificaAsync(HttpContext ctx, ModelloLocale locale, CancellationToken ct)
    {
        if (!ModelloLocale.IpLocale(ctx.Connection.RemoteIpAddress))
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            // The refusal carries an empty note and no endpoint or model fields.
            await ctx.Response.WriteAsJsonAsync(new { ok = false, nota = "" }, ct);
            return;
        }
        // Declared outside the try so the error reply can echo the endpoint and model once parsing
        // has succeeded; before that both are sent as empty strings.
        ConfigurazioneAi? cfg = null;
        try
        {
            var core = await ModelloLocale.LeggiAsync(ctx.Request.Body, ct);
            // Web defaults give case-insensitive, camel-case property names; a body of JSON null
            // deserializes to null and is turned into an ArgumentException, so it ends as 400.
            cfg = core.Deserialize<ConfigurazioneAi>(new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new ArgumentException("Configurazione locale mancante.");
            // The validated copy replaces the parsed one, so both the test and the success reply
            // use the validated endpoint and model.
            cfg = PreferenzeAi.Valida(cfg);
            await locale.VerificaAsync(cfg, ct);
            await ctx.Response.WriteAsJsonAsync(
                new
                {
                    ok = true,
                    nota = "Verificati chiamata funzione e lettura del suo risultato. La qualità PLC non è stata qualificata.",
                    endpoint = cfg.Endpoint,
                    modello = cfg.Modello
                }, ct);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException or HttpRequestException or OperationCanceledException)
        {
            // Only cancellation maps to 504; every other caught type, including an unreachable
            // runtime, gives 400 here, unlike the bridge, which answers 502 for
            // HttpRequestException.
            ctx.Response.StatusCode = ex is OperationCanceledException
                ? StatusCodes.Status504GatewayTimeout : StatusCodes.Status400BadRequest;
            // CancellationToken.None lets the error body still be written when the failure came
            // from the request's own token being cancelled.
            await ctx.Response.WriteAsJsonAsync(
                new { ok = false, nota = Nota(ex), endpoint = cfg?.Endpoint ?? "", modello = cfg?.Modello ?? "" },
                CancellationToken.None);
        }
    }

    public static async Task RispondiAsync(HttpContext ctx, ModelloLocale locale, CancellationToken ct)
    {
        if (!ModelloLocale.IpLocale(ctx.Connection.RemoteIpAddress))
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            await ctx.Response.WriteAsJsonAsync(new { error = "Il ponte del modello locale accetta soltanto connessioni dal PC della postazione." }, ct);
            return;
        }
        // The whole header string is handed to Riconosce, and on success it also yields the
        // configuration used for forwarding.
        if (!locale.Riconosce(ctx.Request.Headers.Authorization.ToString(), out var cfg))
        {
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await ctx.Response.WriteAsJsonAsync(new { error = "Gettone interno del modello locale assente o non valido." }, ct);
            return;
        }
        try
        {
            var richiesta = await ModelloLocale.LeggiAsync(ctx.Request.Body, ct);
            // The complete reply is obtained before anything is written, so model failures happen
            // while the response can still be turned into a JSON error.
            var risposta = await locale.RispondiAsync(cfg, richiesta, ct);
            // The flag is read only after the model has answered, so it changes only the output
            // format; a missing or false value gives a single JSON reply.
            var flusso = richiesta["stream"]?.GetValue<bool>() == true;
            if (flusso)
            {
                ctx.Response.ContentType = "text/event-stream";
                ctx.Response.Headers.CacheControl = "no-store";
                // Each event becomes one SSE frame of the form "event: <type>", then "data:
                // <json>", then a blank line; every event must carry a string type.
                foreach (var ev in AnthropicResponses.Eventi(risposta))
                {
                    await ctx.Response.WriteAsync(
                        "event: " + ev["type"]!.GetValue<string>() +
                        "\ndata: " + ev.ToJsonString() + "\n\n", ct);
                    // Flushing after each frame sends events to the client as they are written
                    // instead of buffering them.
                    await ctx.Response.Body.FlushAsync(ct);
                }
            }
            else
            {
                await ctx.Response.WriteAsJsonAsync(risposta, ct);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException or HttpRequestException or OperationCanceledException)
        {
            // Once headers or body have been sent the status can no longer change, so the
            // exception is rethrown and left to the host.
            if (ctx.Response.HasStarted) throw;
            // Cancellation gives 504, an unreachable runtime 502, and anything else 400, inside an
            // error object with message and type.
            ctx.Response.StatusCode = ex is OperationCanceledException
                ? StatusCodes.Status504GatewayTimeout
                : ex is HttpRequestException ? StatusCodes.Status502BadGateway : StatusCodes.Status400BadRequest;
            await ctx.Response.WriteAsJsonAsync(new { error = new { message = Nota(ex), type = "local_model_error" } }, CancellationToken.None);
        }
    }

    /// <summary>
    /// The first matching arm wins: an ErroreModelloLocale supplies its own message, while any
    /// other ArgumentException or InvalidOperationException falls to the generic refusal text.
    /// </summary>
    private static string Nota(Exception ex) => ex switch
    {
        ErroreModelloLocale e => e.Message,
        OperationCanceledException => "Il modello locale non ha concluso entro il tempo configurato o il lavoro è stato interrotto. Nessun nuovo tentativo automatico.",
        HttpRequestException => "Il runtime locale non è raggiungibile. Avvialo sul loopback e verifica il collegamento; nessun fallback cloud.",
        JsonException => "Il runtime locale ha restituito JSON non valido.",
        _ => "Collegamento locale rifiutato: richiesta, risposta o configurazione non compatibile. Nessun nuovo tentativo automatico."
    };
}
