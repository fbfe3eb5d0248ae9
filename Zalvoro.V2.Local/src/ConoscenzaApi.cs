/*
 * Registers the knowledge HTTP endpoints on an ASP.NET Core application, choosing one of two sets
 * with the portale flag. The portal set identifies users through the chiedente callback, or
 * automatic clients through a bearer token. It applies per-account request limits and passes each
 * request to a new ConoscenzaStore over the workbench store. The workstation set manages
 * participation and draft sharing, and forwards calls to the portal's own endpoints through
 * ClientePortale using the portal token kept by SessionePortale. Those forwarded calls succeed
 * only when the portal answers 200 with a body that deserializes. The records declared here are
 * the JSON bodies exchanged by both sides.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// Esperienza tecnica della Conoscenza: catalogo, invio di lezioni,
/// mie contribuzioni e revisione del titolare.
/// </summary>
public static class ConoscenzaApi
{
    /// <summary>
    /// Consent text returned to the client by the contributions listing and by the project
    /// knowledge view.
    /// </summary>
    private const string ConsensoCorrente = "Ho controllato il testo: posso condividerlo e non contiene dati riservati o personali. Autorizzo Zalvoro a revisionarlo e, se approvato, renderlo consultabile agli altri utenti. Posso ritirare il contributo; il ritiro ne interrompe la distribuzione futura, senza cancellare copie già consultate.";
    /// <summary>
    /// Version label sent with every contribution forwarded from the workstation; it is returned
    /// alongside ConsensoCorrente so a client can quote which text was accepted.
    /// </summary>
    private const string VersioneConsensoCorrente = "conoscenza-2026-09-26";

    public sealed record Invio(LezioneTecnica Lezione, bool Consenso, string VersioneConsenso);
    public sealed record Riscontro(string Impronta, string Esito);
    public sealed record Revisione(string Impronta, string Decisione, string Nota, bool Controllata);
    /// <summary>
    /// With Disallow, a body carrying any property beyond Id, Impronta and Esito fails
    /// deserialization, so the endpoint never sees it.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record RiscontroAutomatico(string Id, string Impronta, string Esito);
    public sealed record Condivisione(string Impronta, bool Consenso);
    public sealed record Partecipazione(bool Attiva, bool Accetto, string Versione);
    public sealed record Accettazione(bool Accetto, string Versione);

    /// <summary>
    /// Every error response has the shape {"errore": message} with the given HTTP status.
    /// </summary>
    private static IResult Errore(string s, int codice)
        => Results.Json(new { errore = s }, statusCode: codice);

    /// <summary>
    /// chiedente resolves the logged-in account from the request, or null; collegata tells whether
    /// the workstation is linked to a portal and is used only by the workstation endpoints.
    /// </summary>
    public static void Mappa(WebApplication app, bool portale, bool collegata, Func<Workbench, HttpContext, Zalvoro.V2.Commerce.Conto?> chiedente)
    {
        if (portale)
        {
            // Records the account's acceptance of participation and returns the resulting
            // adhesion, which carries the token later used as the bearer by automatic clients.
            app.MapPost("/api/conoscenza/partecipazione/attiva", (Workbench w, HttpContext ctx, Accettazione r, LimiteRichieste limiti) =>
            {
                var conto = chiedente(w, ctx); if (conto is null) return Errore("Serve l'accesso.", 401);
                var controllo = limiti.Chiedi("adesione-conoscenza|" + conto.ContoId, 10, TimeSpan.FromHours(1));
                if (!controllo.Consentito) return Errore("Riprova più tardi.", 429);
                ctx.Response.Headers.CacheControl = "no-store";
                var adesione = new ConoscenzaStore(w.Store).Aderisci(conto.ContoId, r.Accetto, r.Versione, w.Clock.Now);
                // The with expression returns a copy of the adhesion record with Email taken from
                // the account.
                return Results.Json(adesione with { Email = conto.Email });
            });
            app.MapPost("/api/conoscenza/partecipazione/revoca", (Workbench w, HttpContext ctx) =>
            {
                // Unlike the other routes, this one takes no account from chiedente and identifies
                // the adhesion only by the bearer token.
                new ConoscenzaStore(w.Store).RevocaAdesione(Gettone(ctx), w.Clock.Now);
                return Results.Json(new { confermato = true });
            });
            // Automatico: il client invia una scheda tecnica con il gettone dell'adesione.
            app.MapPost("/api/conoscenza/automatici", (Workbench w, HttpContext ctx, InvioAutomaticoConoscenza r, LimiteRichieste limiti) =>
            {
                var store = new ConoscenzaStore(w.Store);
                var gettone = Gettone(ctx);
                var titolare = store.ContoAdesione(gettone);
                // The token must map to an account, and that account must still exist and be
                // active; otherwise the request gets 401.
                if (titolare is null || w.Commercio.Conti.PerId(titolare) is not { Attivo: true }) return Errore("Partecipazione non attiva.", 401);
                if (r.Esperienza is null) return Errore("Scheda tecnica mancante.", 400);
                var controllo = limiti.Chiedi("conoscenza-automatica|" + titolare, 10, TimeSpan.FromHours(1));
                // Besides the hourly limit, the request is refused when the account already has 20
                // or more contributions in state in_revisione, counted across all pages by using
                // long.MaxValue as the cursor.
                if (!controllo.Consentito || store.Elenca(titolare, "in_revisione", long.MaxValue).Count >= 20)
                    return Errore("Contributi in attesa: il client riproverà più tardi.", 429);
                return Results.Json(store.InviaAutomatico(gettone, r.Esperienza, w.Clock.Now));
            });
            app.MapPost("/api/conoscenza/riscontri-automatici", (Workbench w, HttpContext ctx, RiscontroAutomatico r, LimiteRichieste limiti) =>
            {
                var store = new ConoscenzaStore(w.Store);
                var titolare = store.ContoAdesione(Gettone(ctx));
                if (titolare is null || w.Commercio.Conti.PerId(titolare) is not { Attivo: true }) return Errore("Partecipazione non attiva.", 401);
                // Id deve essere la forma canonica del Guid (compatta) e l'impronta un SHA-256
                // esadecimale.
                if (!Guid.TryParseExact(r.Id, "N", out _)
                    || r.Impronta is null || r.Impronta.Length != 64 || !r.Impronta.All(Uri.IsHexDigit))
                    return Errore("Lezione non valida.", 400);
                // This limit allows 30 per hour, a looser setting than the 10 used for
                // submissions.
                var controllo = limiti.Chiedi("riscontro-automatico|" + titolare, 30, TimeSpan.FromHours(1));
                if (!controllo.Consentito) return Errore("Riprova più tardi.", 429);
                store.Riscontro(r.Id, r.Impronta, titolare, r.Esito, w.Clock.Now);
                return Results.Json(new { confermato = true });
            });
            // Public listing with no account check; dopo is a forward cursor that starts at 0 when
            // absent.
            app.MapGet("/api/conoscenza/catalogo", (Workbench w, HttpContext ctx, long? dopo) =>
            {
                ctx.Response.Headers.CacheControl = "no-store";
                return Results.Json(new ConoscenzaStore(w.Store).Catalogo(dopo ?? 0));
            });
            app.MapGet("/api/conoscenza/miei", (Workbench w, HttpContext ctx, long? prima) =>
            {
                var conto = chiedente(w, ctx); if (conto is null) return Errore("Serve l'accesso.", 401);
                // prima pages backwards, and a missing value means starting from the newest entry;
                // the null state filter includes contributions in every state.
                return Results.Json(new { consenso = ConsensoCorrente, versioneConsenso = VersioneConsensoCorrente, contributi = new ConoscenzaStore(w.Store).Elenca(conto.ContoId, null, prima ?? long.MaxValue) });
            });
            app.MapPost("/api/conoscenza/contributi", (Workbench w, HttpContext ctx, Invio r, LimiteRichieste limiti) =>
            {
                var conto = chiedente(w, ctx); if (conto is null) return Errore("Serve l'accesso.", 401);
                // The limit key is per account, so several sessions of the same account share one
                // budget of 10 per hour.
                var controllo = limiti.Chiedi("conoscenza|" + conto.ContoId, 10, TimeSpan.FromHours(1));
                if (!controllo.Consentito) return Errore("Troppi contributi in poco tempo. Riprova più tardi.", 429);
                // The limit is charged before this check, so an empty lesson still uses up one
                // attempt.
                if (r.Lezione is null) return Errore("Compilare la lezione.", 400);
                return Results.Json(new ConoscenzaStore(w.Store).Invia(conto.ContoId, r.Lezione, r.Consenso, r.VersioneConsenso, w.Clock.Now));
            });
            app.MapPost("/api/conoscenza/{id}/ritira", (Workbench w, HttpContext ctx, string id) =>
            {
                var conto = chiedente(w, ctx); if (conto is null) return Errore("Serve l'accesso.", 401);
                // A false result from Ritira becomes 404.
                return new ConoscenzaStore(w.Store).Ritira(id, conto.ContoId, w.Clock.Now) ? Results.Json(new { confermato = true }) : Results.NotFound();
            });
            app.MapPost("/api/conoscenza/{id}/riscontro", (Workbench w, HttpContext ctx, string id, Riscontro r) =>
            {
                var conto = chiedente(w, ctx); if (conto is null) return Errore("Serve l'accesso.", 401);
                new ConoscenzaStore(w.Store).Riscontro(id, r.Impronta, conto.ContoId, r.Esito, w.Clock.Now);
                return Results.Json(new { confermato = true });
            });
            // Solo il titolare.
            app.MapGet("/api/conoscenza/revisione", (Workbench w, HttpContext ctx, long? prima) =>
            {
                // A missing login and a non-owner role both produce 403, not 401.
                var conto = chiedente(w, ctx); if (conto is null || conto.Ruolo != "titolare") return Errore("Serve il titolare.", 403);
                // Both filters are null, so the owner sees contributions from every account and in
                // every state.
                return Results.Json(new { contributi = new ConoscenzaStore(w.Store).Elenca(null, null, prima ?? long.MaxValue) });
            });
            app.MapPost("/api/conoscenza/{id}/revisione", (Workbench w, HttpContext ctx, string id, Revisione r) =>
            {
                var conto = chiedente(w, ctx); if (conto is null || conto.Ruolo != "titolare") return Errore("Serve il titolare.", 403);
                new ConoscenzaStore(w.Store).Revisiona(id, r.Impronta, r.Decisione, r.Nota, conto.ContoId, r.Controllata, w.Clock.Now);
                return Results.Json(new { confermato = true });
            });
            // This return keeps a portal from also registering the workstation routes below.
            return;
        }

        // Workstation side from here on: participation state comes from the local automatic
        // component, not from the portal.
        app.MapGet("/api/conoscenza/partecipazione", (Workbench w, HttpContext ctx) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            return Results.Json(w.Conoscenza.Automatica.Stato());
        });
        app.MapPost("/api/conoscenza/partecipazione", async (Workbench w, HttpContext ctx, Partecipazione r, CancellationToken ct) =>
        {
            // Turning participation off needs neither a portal link nor a session, so it works
            // even when offline.
            if (!r.Attiva) { await w.Conoscenza.Automatica.DisattivaAsync(ct); return Results.Json(w.Conoscenza.Automatica.Stato()); }
            if (!collegata) return Errore("Collega la postazione al portale per partecipare.", 409);
            // Ogni operazione esige un gettone di sessione del portale ancora valido.
            var sessione = ctx.RequestServices.GetRequiredService<SessionePortale>();
            // Both are required: the local cookie must match the session, and the session must
            // still hold a portal token, which is captured for the callback below.
            if (!sessione.Riconosce(ctx.Request.Cookies["zalvoro_sessione"]) || sessione.GettonePortale is not { } token)
                return Errore("Accedi al portale per attivare la partecipazione.", 401);
            try
            {
                var cliente = ctx.RequestServices.GetRequiredService<ClientePortale>();
                // AttivaAsync receives a callback that performs the portal round trip. A non-200
                // status or an unreadable body throws ConoscenzaException from inside that
                // callback.
                await w.Conoscenza.Automatica.AttivaAsync(r.Accetto, r.Versione,
                    async t =>
                    {
                        var ris = await cliente.InviaAsync("/api/conoscenza/partecipazione/attiva", token,
                            new Accettazione(r.Accetto, r.Versione), t);
                        if (ris.Stato != 200) throw new ConoscenzaException("Il portale non ha confermato la partecipazione. Riprova dopo aver verificato l'accesso.");
                        return JsonSerializer.Deserialize<AdesioneConoscenza>(ris.Corpo, JsonOpts.Default)
                            ?? throw new ConoscenzaException("Risposta non leggibile.");
                    }, ct);
                return Results.Json(w.Conoscenza.Automatica.Stato());
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            { return Errore("Partecipazione non attivata: portale non raggiungibile.", 503); }
        });
        // Returns 404 when the project is unknown. Otherwise it returns the drafts, the
        // corrections, the consent text and whether the workstation is linked.
        app.MapGet("/api/progetti/{id}/conoscenza", (Workbench w, string id) => w.Store.GetProject(id) is null
            ? Results.NotFound()
            : Results.Json(new
            {
                bozze = w.Conoscenza.Bozze(id),
                correzioni = w.Conoscenza.Correzioni(id),
                informativa = ConsensoCorrente,
                collegata,
            }));
        app.MapPost("/api/progetti/{id}/conoscenza/{bozza}/condividi", async (Workbench w, HttpContext ctx, string id, string bozza, Condivisione r, CancellationToken ct) =>
        {
            if (!collegata) return Errore("Collega la postazione al portale prima di condividere.", 409);
            var sessione = ctx.RequestServices.GetRequiredService<SessionePortale>();
            if (!sessione.Riconosce(ctx.Request.Cookies["zalvoro_sessione"]) || sessione.GettonePortale is not { } token)
                return Errore("Accedi al portale prima di condividere.", 401);
            var cliente = ctx.RequestServices.GetRequiredService<ClientePortale>();
            try
            {
                // CondividiAsync takes the user's own consent flag and the draft's fingerprint and
                // calls back with the lesson to send. The callback always posts consent true with
                // the current version.
                var contributo = await w.Conoscenza.CondividiAsync(id, bozza, r.Impronta, r.Consenso,
                    async (lezione, t) =>
                    {
                        var ris = await cliente.InviaAsync("/api/conoscenza/contributi", token,
                            new Invio(lezione, true, VersioneConsensoCorrente), t);
                        if (ris.Stato != 200) throw new ConoscenzaException("Contributo non confermato dal portale. Verifica l'accesso e riprova; un invio ripetuto non crea duplicati.");
                        return JsonSerializer.Deserialize<ContributoConoscenza>(ris.Corpo, JsonOpts.Default)
                            ?? throw new ConoscenzaException("Ricevuta non leggibile.");
                    }, ct);
                return Results.Json(contributo);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            { return Errore("Risposta del portale non ricevuta. Puoi riprovare lo stesso contributo senza duplicarlo.", 503); }
        });
    }

    private static string? Gettone(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        // "Bearer " is 7 characters, so a total length of 71 accepts only a 64-character token;
        // any other header yields null.
        return auth.StartsWith("Bearer ", StringComparison.Ordinal) && auth.Length == 71 ? auth[7..] : null;
    }
}
