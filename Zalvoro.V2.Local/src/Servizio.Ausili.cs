/*
 * Helpers for the Servizio routes. Three WebSocket entry points into the assistance bridge follow
 * the same steps: require a WebSocket request, check the caller against an hourly or ten-minute
 * limit, then accept the socket and hand it to PonteAssistenza until the connection ends. Beside
 * them sit an owner-only read of the assistance log, two filters that push agent events into a
 * conversation's channel, an S7 communication test that allows one run at a time, and the factory
 * for ModelloLocale.
 */
using System.Net.WebSockets;
using System.Threading.Channels;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Zalvoro.V2.Local;

public sealed record EsecuzioneMcpRequest(string Strumento, string Argomenti);

public sealed record DimensioneRequest(int Larghezza, int Altezza);

public sealed record NuovoOggettoRequest(string Simbolo, int? X, int? Y, int? Larghezza, int? Altezza, string? Etichetta);

/// <summary>Collega una porta a un tag.</summary>
public sealed record LegameRequest(string Porta, string TagId);

public static partial class Servizio
{
    /// <summary>
    /// The listening address and the local AI token are passed as delegates. They are resolved from
    /// the container when ModelloLocale invokes them, not when this singleton is built; the address
    /// falls back to an empty string when the server reports none.
    /// </summary>
    static ModelloLocale CreaModelloLocale(IServiceProvider sp, int timeoutLocaleSecondi, int? contestoLocale)
        => new ModelloLocale(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("zalvoro-modello-locale"),
            () => sp.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? "",
            TimeSpan.FromSeconds(timeoutLocaleSecondi),
            contestoLocale,
            c => sp.GetRequiredService<AiLocaleInstallazione>().GettonePer(c));

    static async Task<IResult> PonteAssistenzaAsync(PonteAssistenza ponte, HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest(new { errore = "Qui si entra solo con un collegamento WebSocket." });
        string indirizzo = LimiteRichieste.Chiamante(ctx);
        // The key joins a route prefix with the caller's address, so each address has its own
        // hourly counter capped by SportelliOgniOra.
        IResult? limite = FrenaITentativi(ctx, "assistenza-sportello|" + indirizzo, ponte.Opzioni.SportelliOgniOra, TimeSpan.FromHours(1));
        // A non-null result is the ready rejection; returning before AcceptWebSocketAsync means no
        // socket is opened for a throttled caller.
        if (limite is not null) return limite;
        using WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
        // This await lasts as long as the session, and the request-abort token ends it;
        // Results.Empty is returned because the socket has already taken over the response.
        await ponte.ServiPostazioneAsync(ws, indirizzo, ctx.RequestAborted);
        return Results.Empty;
    }

    static async Task<IResult> PonteSportelloFissoAsync(PonteAssistenza ponte, HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest(new { errore = "Qui si entra solo con un collegamento WebSocket." });
        string indirizzo = LimiteRichieste.Chiamante(ctx);
        // The counter is keyed by PonteAssistenza.Gruppo of the address rather than by the exact
        // address, so callers that map to the same group share one hourly allowance.
        IResult? limite = FrenaITentativi(ctx, "assistenza-permanente|" + PonteAssistenza.Gruppo(indirizzo), ponte.Opzioni.PermanentiOgniOra, TimeSpan.FromHours(1));
        if (limite is not null) return limite;
        using WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
        await ponte.ServiPostazionePermanenteAsync(ws, indirizzo, ctx.RequestAborted);
        return Results.Empty;
    }

    static async Task<IResult> PonteTecnicoAsync(PonteAssistenza ponte, Workbench w, HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest(new { errore = "Qui si entra solo con un collegamento WebSocket." });
        string origine = ctx.Request.Headers.Origin.ToString();
        // A missing Origin passes. A present one must equal the request's own scheme and host,
        // compared without case, or the call gets 403.
        if (origine.Length > 0 && !string.Equals(origine, SchemaVero(ctx.Request) + "://" + ctx.Request.Host.Value, StringComparison.OrdinalIgnoreCase))
            return Results.Json(new { errore = "Questo collegamento non arriva dal programma del tecnico." }, statusCode: 403);
        Conto? conto = ContoDellaSessione(w, ctx);
        if (conto is null) return Results.Json(new { errore = "Serve l'accesso." }, statusCode: StatusCodes.Status401Unauthorized);
        string indirizzo = LimiteRichieste.Chiamante(ctx);
        TimeSpan finestra = TimeSpan.FromMinutes(10);
        // Two counters share the same limit over a ten-minute window, one per address and one per
        // account; going over either one blocks the connection.
        IResult? limite = FrenaITentativi(ctx, "assistenza-ingresso|" + indirizzo, ponte.Opzioni.IngressiOgniDieciMinuti, finestra);
        if (limite is not null) return limite;
        limite = FrenaITentativi(ctx, "assistenza-ingresso-conto|" + conto.ContoId, ponte.Opzioni.IngressiOgniDieciMinuti, finestra);
        if (limite is not null) return limite;
        using WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
        await ponte.ServiTecnicoAsync(ws, conto.Email, indirizzo, ctx.RequestAborted);
        return Results.Empty;
    }

    /// <summary>
    /// Owner only; returns the last 500 log entries together with the open sportelli and permanenti
    /// as the bridge reports them.
    /// </summary>
    static async Task<IResult> RegistroAssistenzaAsync(PonteAssistenza ponte, Workbench w, HttpContext ctx, CancellationToken ct)
        => !ETitolare(w, ctx)
            ? Results.Json(new { errore = "Il registro dell'assistenza lo legge il titolare del portale." }, statusCode: 403)
            : ComeJson(new { voci = ponte.Registro.Ultime(500), sportelli = ponte.SportelliAperti, permanenti = ponte.PermanentiAperti });

    static void InoltraEventoAgente(string id, Channel<object> coda, string conversazione, EventoAgente e)
    {
        // Each subscription serves one conversation; events for other conversations are dropped,
        // and the result of TryWrite is not checked.
        if (conversazione == id)
            coda.Writer.TryWrite(new { tipo = e.Tipo.ToString(), turnoId = e.TurnoId, itemId = e.ItemId, testo = e.Testo, quando = e.Quando, fase = e.Fase, stato = e.Stato, piano = e.Piano, agenti = e.Agenti });
    }

    static void SegnalaCodaCambiata(string id, Channel<object> coda, string conversazione)
    {
        if (conversazione == id)
            coda.Writer.TryWrite(new { tipo = "CodaCambiata" });
    }

    /// <summary>
    /// The semaphore is shared between calls. WaitAsync(0) does not wait, so a second test started
    /// while one runs gets 409 at once; Release runs only after a successful acquire.
    /// </summary>
    static async Task<IResult> TestS7InternoAsync(SemaphoreSlim testS7InCorso, Workbench w, string id, TestS7Request r, CancellationToken ct)
    {
        if (w.Store.GetProject(id) is null) return Results.NotFound();
        if (!r.AutorizzoTest) return Results.Json(new { errore = "Richiedi il test dal pulsante Test comunicazione." }, statusCode: 403);
        S7Target target;
        try
        {
            // Controlla validates host, rack, slot and port; its ArgumentException becomes a 400
            // carrying the same message.
            target = ProvaComunicazioneS7.Controlla(r.Host, r.Rack, r.Slot, r.Porta);
        }
        catch (ArgumentException e) { return Results.BadRequest(new { errore = e.Message }); }
        if (!await testS7InCorso.WaitAsync(0, ct))
            return Results.Json(new { errore = "Un test è già in corso. Attendi il risultato." }, statusCode: 409);
        try
        {
            EsitoComunicazioneS7 esito = await ProvaComunicazioneS7.EseguiAsync(target, ct);
            return ComeJson(esito);
        }
        finally { testS7InCorso.Release(); }
    }
}
