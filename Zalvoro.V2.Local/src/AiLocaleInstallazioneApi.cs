/*
 * Exposes HTTP endpoints under one base path that read the status of the managed local AI
 * installation and install, start, cancel, stop or adopt it, plus a helper that checks a profile
 * against that installation. Every endpoint first rejects callers whose remote address
 * ModelloLocale.IpLocale does not accept, and the state-changing ones reply with the status read
 * after the action. Exceptions of the types in Previsto become JSON failures through Fallimento,
 * and any other type escapes the handler. The /usa route runs start, model check and save in that
 * order, so the saved preference changes only after both earlier steps succeed.
 */
namespace Zalvoro.V2.Local;

using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

/// <summary>Primo avvio esplicito dell'AI locale gestita e riuso della stessa installazione per il profilo che deve essere salvato.</summary>
public static class AiLocaleInstallazioneApi
{
    private const string Percorso = "/api/ai/locale/installazione";
    /// <summary>
    /// Web defaults write the status with camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static void MappaInstallazioneAiLocale(this WebApplication app)
    {
        _ = app.MapGet(Percorso, async (HttpContext ctx, AiLocaleInstallazione installazione, ComposizioneAgente agente, CancellationToken ct) =>
        {
            if (!Locale(ctx)) return Rifiuto();
            // The status is turned into a mutable JSON object so that a field the status type
            // lacks can be added before replying.
            var osservato = JsonSerializer.SerializeToNode(await installazione.StatoAsync(ct), Json)!.AsObject();
            // True only when the saved preference has mode "locale" and is locally managed; a null
            // preference fails the pattern and yields false.
            osservato["attiva"] = agente.PreferenzeAi.Leggi() is { Modalita: "locale", GestitaLocale: true };
            return Results.Json(osservato);
        });
        _ = app.MapPost(Percorso + "/installa", async (HttpContext ctx, AiLocaleInstallazione installazione, CancellationToken ct) =>
        {
            if (!Locale(ctx)) return Rifiuto();
            // Replies 202 with the status read right after Installa returns.
            try { installazione.Installa(); return Results.Json(await installazione.StatoAsync(ct), statusCode: 202); }
            catch (Exception e) when (Previsto(e)) { return Fallimento(e); }
        });
        _ = app.MapPost(Percorso + "/avvia", async (HttpContext ctx, AiLocaleInstallazione installazione, CancellationToken ct) =>
        {
            if (!Locale(ctx)) return Rifiuto();
            try { installazione.Avvia(); return Results.Json(await installazione.StatoAsync(ct), statusCode: 202); }
            catch (Exception e) when (Previsto(e)) { return Fallimento(e); }
        });
        _ = app.MapPost(Percorso + "/annulla", async (HttpContext ctx, AiLocaleInstallazione installazione, CancellationToken ct) =>
        {
            if (!Locale(ctx)) return Rifiuto();
            installazione.Annulla();
            return Results.Json(await installazione.StatoAsync(ct));
        });
        _ = app.MapPost(Percorso + "/ferma", async (HttpContext ctx, AiLocaleInstallazione installazione, CancellationToken ct) =>
        {
            if (!Locale(ctx)) return Rifiuto();
            try { await installazione.FermaAsync(); return Results.Json(await installazione.StatoAsync(ct)); }
            catch (Exception e) when (Previsto(e)) { return Fallimento(e); }
        });
        _ = app.MapPost(Percorso + "/usa", async (HttpContext ctx, AiLocaleInstallazione installazione, ModelloLocale modello, ComposizioneAgente agente, CancellationToken ct) =>
        {
            if (!Locale(ctx)) return Rifiuto();
            try
            {
                var profilo = await installazione.AssicuraAvviataAsync(ct);
                await modello.VerificaAsync(profilo, ct);
                // Checked after verification and before saving, so a request cancelled at this
                // point gets a 504 and leaves the saved preference as it was.
                ct.ThrowIfCancellationRequested();
                var salvato = agente.PreferenzeAi.Salva(profilo);
                return Results.Json(new { ok = true, profilo = salvato, messaggio = "AI locale pronta e salvata per le nuove conversazioni. Le conversazioni esistenti mantengono il loro collegamento." });
            }
            catch (Exception e) when (Previsto(e)) { return Fallimento(e); }
        });
    }
    /// <summary>Per un profilo gestito localmente verifica che appartenga a questa installazione e la avvia; gli altri profili passano invariati.</summary>
    public static async Task AssicuraProfiloAsync(AiLocaleInstallazione installazione, ConfigurazioneAi profilo, CancellationToken ct)
    {
        if (!profilo.GestitaLocale) return;
        // A managed profile is rejected when the status reports no profile or one that differs by
        // !=; only a matching profile leads to starting the installation.
        if ((await installazione.StatoAsync(ct)).Profilo is not { } attivo || profilo != attivo)
            throw new ErroreModelloLocale("Il profilo AI locale gestito non appartiene a questa installazione. Nessun lavoro è stato trasferito a un altro server.");
        await installazione.AssicuraAvviataAsync(ct);
    }
    private static bool Locale(HttpContext ctx) => ModelloLocale.IpLocale(ctx.Connection.RemoteIpAddress);
    private static IResult Rifiuto() => Results.Json(new { ok = false, messaggio = "" }, statusCode: StatusCodes.Status403Forbidden);
    /// <summary>
    /// Exception filter: any other type is not caught here, so it does not become a 409 or a 504.
    /// </summary>
    private static bool Previsto(Exception e) => e is ArgumentException or InvalidOperationException or IOException or HttpRequestException or OperationCanceledException;
    /// <summary>
    /// Cancellation gives 504 with a fixed message; ErroreModelloLocale passes its own message with
    /// 409; any other caught type gets a generic message with 409.
    /// </summary>
    private static IResult Fallimento(Exception e) => Results.Json(new
    {
        ok = false,
        messaggio = e is OperationCanceledException
            ? "Operazione interrotta. Il collegamento precedente resta invariato."
            : e is ErroreModelloLocale ? e.Message
            : "AI locale non disponibile. Controlla lo stato dell'installazione e riprova esplicitamente.",
    }, statusCode: e is OperationCanceledException ? StatusCodes.Status504GatewayTimeout : StatusCodes.Status409Conflict);
}
