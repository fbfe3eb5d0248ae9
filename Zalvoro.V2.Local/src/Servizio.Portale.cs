/*
 * Registers the HTTP endpoints for licenses and remote assistance, and holds a handler that
 * forwards one model request and charges its cost to the account. Customer routes get the account
 * from the session through ContoDellaSessione and act only on licenses that LicenzaDelConto finds
 * for that account. Owner routes check ETitolare first. The two trial endpoints under /api/prova
 * need no session: they are guarded only by per-caller limits from FrenaLaProva and by the signing
 * check. Issuing, activating and re-downloading all go through w.Emissione, whose outcome flag
 * Fatta picks between a 400 carrying Motivo and a JSON body that carries the license file. At
 * startup MappaLicenze writes one line to standard error that compares the signing key's
 * fingerprint with the one built into products.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Quaravia.Tunnel;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Codex;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
namespace Zalvoro.V2.Local;

public static partial class Servizio
{
    /// <summary>
    /// Used as the 503 body by both unauthenticated trial endpoints whenever w.Emissione.PuoFirmare
    /// is false.
    /// </summary>
    private const string MessaggioFirmaAssente =
        "Questo portale non è configurato per emettere licenze: la chiave di firma manca o non si legge. Finché è così non emetto licenze non firmate, che non proverebbero niente.";

    /// <summary>
    /// The startup fingerprint check only reports to standard error. A missing key or a mismatched
    /// key does not stop any route below from being mapped.
    /// </summary>
    private static void MappaLicenze(WebApplication app)
    {
        // L'impronta della chiave pubblica compilata nei prodotti.
        const string ImprontaDeiProdotti = "b8f46fc17690dbc24750b2abfd31107c";
        string? impronta = app.Services.GetRequiredService<Workbench>().Emissione.ImprontaChiave();
        // Three cases: null means no readable key; equality with the constant means the key pairs
        // with the one in the products; any other value prints both fingerprints as a mismatch.
        System.Console.Error.WriteLine(impronta switch
        {
            null => "Licenze: nessuna chiave di firma leggibile in ZALVORO_CHIAVE_LICENZE — il portale non attiverà licenze finché non c'è.",
            ImprontaDeiProdotti => "Licenze: chiave di firma presente, gemella di quella compilata nei prodotti (" + impronta + ").",
            _ => $"Licenze: ATTENZIONE, la chiave di firma ({impronta}) NON è la gemella di quella compilata "
                 + $"nei prodotti ({ImprontaDeiProdotti}): i file che firma non li accetterà nessun Quaravia di produzione."
        });

        // Answers 401 without a session. The blocco field carries only the message (Item1) of the
        // obstacle tuple, or null when OstacoloAllaProva finds none. macchinePerLicenza and
        // giorniDiProva are fixed numbers written here, not values read from stored data.
        app.MapGet("/api/mie-licenze", IResult (Workbench w, HttpContext ctx) =>
        {
            Conto? conto = ContoDellaSessione(w, ctx);
            if (conto is null) return Results.Unauthorized();
            return ComeJson(new
            {
                firmaDisponibile = w.Emissione.PuoFirmare,
                macchinePerLicenza = 3,
                licenze = LicenzeDelConto(w, conto.ContoId),
                prova = DescriviProvaDelConto(w, conto.ContoId),
                blocco = OstacoloAllaProva(w, ctx, conto)?.Item1,
                giorniDiProva = 7,
                prezzi = "i prezzi sono sul sito"
            });
        });

        app.MapPost("/api/mie-licenze/prova", async Task<IResult> (Workbench w, HttpContext ctx, AttivazioneRequest r, CancellationToken ct) =>
        {
            Conto? conto = ContoDellaSessione(w, ctx);
            if (conto is null) return Results.Unauthorized();
            // The two limits run in order: first one keyed by caller address with 5 per hour, then
            // one keyed by account with 5 per day. Whichever trips first returns its own result,
            // and no trial is attempted.
            if (FrenaLaProva(ctx, "prova|indirizzo|" + LimiteRichieste.Chiamante(ctx), 5, TimeSpan.FromHours(1)) is { } perIndirizzo)
                return perIndirizzo;
            if (FrenaLaProva(ctx, "prova|conto|" + conto.ContoId, 5, TimeSpan.FromDays(1)) is { } perConto)
                return perConto;

            // The VAT number is checked again before OstacoloAllaProva runs. A blocking case
            // answers with its message, its case code and the HTTP status held in Item3.
            await AccettazioneDelPortale.RiprovaLaPartitaIvaAsync(w, ctx, conto.ContoId, ct);
            if (OstacoloAllaProva(w, ctx, conto) is { } blocco)
                return Results.Json(new { errore = blocco.Item1, caso = blocco.Item2 }, statusCode: blocco.Item3);

            // A missing fingerprint or machine name reaches AttivaProva as an empty string.
            // AttivaProva then decides, and any refusal comes back as a 400 with Motivo and Caso.
            EsitoProva esito = w.Emissione.AttivaProva(conto.ContoId, conto.Email, r.Impronta ?? "", r.NomeMacchina ?? "");
            if (!esito.Fatta) return Results.BadRequest(new { errore = esito.Motivo, caso = esito.Caso });
            return ComeJson(new
            {
                messaggio = esito.Motivo,
                attivazioneId = esito.Attivazione.AttivazioneId,
                nomeFile = EmissioneLicenze.NomeFile(esito.Licenza, esito.Attivazione),
                file = esito.File,
                licenzaId = esito.Licenza.LicenzaId,
                scadeIl = esito.Licenza.ScadeIl
            });
        });

        // Has no session check. Three outcomes: success with a non-empty license returns both the
        // time and the license; failure returns 400; success with an empty license returns only
        // the time.
        app.MapPost("/api/prova/ora", IResult (Workbench w, HttpContext ctx, OraDellaProvaRequest r) =>
        {
            if (FrenaLaProva(ctx, "prova-ora|" + LimiteRichieste.Chiamante(ctx), OreDellaProvaPerOra, TimeSpan.FromHours(1)) is { } limite)
                return limite;
            if (!w.Emissione.PuoFirmare)
                return Results.Json(new { errore = MessaggioFirmaAssente }, statusCode: StatusCodes.Status503ServiceUnavailable);

            EsitoOraDelPortale esito = w.Emissione.OraDellaProva(r.Licenza, r.Nonce);
            if (esito.Fatta && esito.Licenza.Length > 0) return ComeJson(new { ora = esito.Ora, licenza = esito.Licenza });
            if (!esito.Fatta) return Results.BadRequest(new { errore = esito.Motivo });
            return ComeJson(new { ora = esito.Ora });
        });

        // Also unauthenticated, and limited per caller to LegamiDellaProvaPerOra per hour. The
        // file name is computed only when the outcome carries both a license and an activation;
        // otherwise nomeFile is null.
        app.MapPost("/api/prova/progetto", IResult (Workbench w, HttpContext ctx, LegaLaProvaRequest r) =>
        {
            if (FrenaLaProva(ctx, "prova-progetto|" + LimiteRichieste.Chiamante(ctx), LegamiDellaProvaPerOra, TimeSpan.FromHours(1)) is { } limite)
                return limite;
            if (!w.Emissione.PuoFirmare)
                return Results.Json(new { errore = MessaggioFirmaAssente, caso = "firma" }, statusCode: StatusCodes.Status503ServiceUnavailable);

            EsitoProva esito = w.Emissione.LegaLaProva(r.Licenza, r.ImprontaProgetto);
            string? nomeFile = esito?.Licenza is { } licenza && esito.Attivazione is { } attivazione
                ? EmissioneLicenze.NomeFile(licenza, attivazione)
                : null;
            if (esito!.Fatta)
                return ComeJson(new { fatta = true, improntaProgetto = esito.Prova.ImprontaProgetto, file = esito.File, nomeFile });
            // Only the "legata" case gets 409, and it still includes the project fingerprint, file
            // and file name. Every other failing case is a plain 400 with message and case.
            if (esito.Caso != "legata")
                return Results.BadRequest(new { errore = esito.Motivo, caso = esito.Caso });
            return Results.Json(new
            {
                errore = esito.Motivo,
                caso = esito.Caso,
                improntaProgetto = esito.Prova.ImprontaProgetto,
                file = esito.File,
                nomeFile
            }, statusCode: StatusCodes.Status409Conflict);
        });

        // The license id must be one of the session account's licenses, or the answer is 404. The
        // account email is recorded as the requester.
        app.MapPost("/api/mie-licenze/{id}/attiva", IResult (Workbench w, HttpContext ctx, string id, AttivazioneRequest r) =>
        {
            Conto? conto = ContoDellaSessione(w, ctx);
            if (conto is null) return Results.Unauthorized();
            Licenza? licenza = LicenzaDelConto(w, conto.ContoId, id);
            if (licenza is null) return Results.NotFound();

            EsitoEmissione esito = w.Emissione.Attiva(licenza, r.Impronta ?? "", r.NomeMacchina ?? "", conto.Email);
            if (!esito.Fatta) return Results.BadRequest(new { errore = esito.Motivo });
            return ComeJson(new
            {
                messaggio = esito.Motivo,
                attivazioneId = esito.Attivazione.AttivazioneId,
                nomeFile = EmissioneLicenze.NomeFile(licenza, esito.Attivazione),
                file = esito.File
            });
        });

        app.MapPost("/api/mie-licenze/{id}/attivazioni/{aid}/annulla", IResult (Workbench w, HttpContext ctx, string id, string aid, DenyRequest r) =>
        {
            Conto? conto = ContoDellaSessione(w, ctx);
            if (conto is null) return Results.Unauthorized();
            Licenza? licenza = LicenzaDelConto(w, conto.ContoId, id);
            if (licenza is null) return Results.NotFound();
            // The activation id is accepted only if it is listed among this license's activations.
            // An id that belongs to another license therefore gets 404.
            if (!w.Commercio.Attivazioni.Di(licenza.LicenzaId).Any(a => a.AttivazioneId == aid)) return Results.NotFound();

            (bool fatto, string motivo) = w.Commercio.Attivazioni.Annulla(aid, r?.Motivo ?? "annullata dal cliente", conto.Email, false);
            if (!fatto) return Results.BadRequest(new { errore = motivo });
            return ComeJson(new { annullata = aid, licenze = LicenzeDelConto(w, conto.ContoId) });
        });

        // Runs the same account and activation checks as cancellation. The file text is sent as
        // UTF-8 bytes with the same name that NomeFile gives at activation.
        app.MapGet("/api/mie-licenze/{id}/attivazioni/{aid}/file", IResult (Workbench w, HttpContext ctx, string id, string aid) =>
        {
            Conto? conto = ContoDellaSessione(w, ctx);
            if (conto is null) return Results.Unauthorized();
            Licenza? licenza = LicenzaDelConto(w, conto.ContoId, id);
            if (licenza is null) return Results.NotFound();
            Attivazione? attivazione = w.Commercio.Attivazioni.Di(licenza.LicenzaId).FirstOrDefault(a => a.AttivazioneId == aid);
            if (attivazione is null) return Results.NotFound();

            EsitoEmissione esito = w.Emissione.Riscarica(licenza, attivazione);
            if (!esito.Fatta) return Results.BadRequest(new { errore = esito.Motivo });
            return Results.File(Encoding.UTF8.GetBytes(esito.File), "application/octet-stream", EmissioneLicenze.NomeFile(licenza, attivazione));
        });

        // Da qui in giù: le licenze viste dal titolare.
        app.MapGet("/api/licenze", async Task<IResult> (Workbench w, HttpContext ctx, CancellationToken ct) =>
            !ETitolare(w, ctx)
                ? SoloIlTitolare("L'elenco delle licenze")
                : ComeJson(w.Commercio.Licenze.Tutte(null).Select(l => DescriviLicenza(w, l))));

        app.MapPost("/api/licenze", CreaLicenzaAsync);

        app.MapDelete("/api/licenze/{id}", async Task<IResult> (Workbench w, HttpContext ctx, string id, string? motivo, CancellationToken ct) =>
        {
            if (!ETitolare(w, ctx)) return SoloIlTitolare("Le licenze");
            // Revoca's result is not read, so this route answers 204 once the owner check passes.
            w.Commercio.Licenze.Revoca(id, motivo ?? "revocata dal titolare");
            return Results.NoContent();
        });

        // Unlike the customer route, the license is searched among all licenses, not only one
        // account's. The requester is recorded as "titolare <name> per conto del cliente", with
        // "titolare" as the name when Titolare gives none.
        app.MapPost("/api/licenze/{id}/attivazioni", async Task<IResult> (Workbench w, HttpContext ctx, string id, AttivazioneRequest r, CancellationToken ct) =>
        {
            if (!ETitolare(w, ctx)) return SoloIlTitolare("Le licenze");
            Licenza? licenza = w.Commercio.Licenze.Tutte(null).FirstOrDefault(l => l.LicenzaId == id);
            if (licenza is null) return Results.NotFound();

            string chi = Titolare(w, ctx)?.Item1 ?? "titolare";
            EsitoEmissione esito = w.Emissione.Attiva(licenza, r.Impronta ?? "", r.NomeMacchina ?? "", "titolare " + chi + " per conto del cliente");
            if (!esito.Fatta) return Results.BadRequest(new { errore = esito.Motivo });
            return ComeJson(new
            {
                messaggio = esito.Motivo,
                attivazioneId = esito.Attivazione.AttivazioneId,
                nomeFile = EmissioneLicenze.NomeFile(licenza, esito.Attivazione),
                file = esito.File
            });
        });

        app.MapPost("/api/licenze/{id}/attivazioni/{aid}/annulla", async Task<IResult> (Workbench w, HttpContext ctx, string id, string aid, DenyRequest r, CancellationToken ct) =>
        {
            if (!ETitolare(w, ctx)) return SoloIlTitolare("Le licenze");
            // The path id goes straight to Di with no separate license lookup. An unknown license
            // yields no activations and so a 404.
            if (!w.Commercio.Attivazioni.Di(id).Any(a => a.AttivazioneId == aid)) return Results.NotFound();

            string chi = Titolare(w, ctx)?.Item1 ?? "titolare";
            (bool fatto, string motivo) = w.Commercio.Attivazioni.Annulla(aid, r?.Motivo ?? "annullata dal titolare", "titolare " + chi, true);
            if (!fatto) return Results.BadRequest(new { errore = motivo });
            return Results.NoContent();
        });

        app.MapPost("/api/licenze/{id}/prova/annulla", async Task<IResult> (Workbench w, HttpContext ctx, string id, DenyRequest r, CancellationToken ct) =>
        {
            if (!ETitolare(w, ctx)) return SoloIlTitolare("Le prove di Zalvoro");

            string chi = Titolare(w, ctx)?.Item1 ?? "titolare";
            (bool fatto, string motivo) = w.Commercio.ProveDiZalvoro.Annulla(id, r?.Motivo ?? "", "titolare " + chi);
            if (!fatto) return Results.BadRequest(new { errore = motivo });
            return Results.NoContent();
        });
    }

    private static void MappaAssistenza(WebApplication app)
    {
        PonteAssistenza ponte = app.Services.GetRequiredService<PonteAssistenza>();
        // The WebSocket middleware is added at this point in the pipeline with a 20-second
        // keep-alive. The assistance routes use app.Map, so they accept any HTTP method.
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        app.Map("/api/assistenza/postazione", (Func<HttpContext, Task<IResult>>)(ctx => PonteAssistenzaAsync(ponte, ctx)));
        app.Map("/api/assistenza/postazione-permanente", (Func<HttpContext, Task<IResult>>)(ctx => PonteSportelloFissoAsync(ponte, ctx)));
        app.Map("/api/assistenza/tecnico", (Workbench w, HttpContext ctx) => PonteTecnicoAsync(ponte, w, ctx));
        app.MapGet("/api/assistenza/registro", (Workbench w, HttpContext ctx, CancellationToken ct) => RegistroAssistenzaAsync(ponte, w, ctx, ct));
    }

    /// <summary>
    /// Steps in order: session (401); request and usage key present (400); PuoLavorare for the
    /// provider and model configured on the portal (402); provider call (a ModelProviderException
    /// becomes 502 with its Retryable flag); cost; charge; reply with the new balance.
    /// </summary>
    private static async Task<IResult> RispondiTecnicoAsync(Workbench w, HttpContext ctx, RichiestaModello r,
        CancellationToken ct)
    {
        Conto? conto = ContoDellaSessione(w, ctx);
        if (conto is null) return Results.Unauthorized();
        if (r.Richiesta is null) return Results.BadRequest(new { errore = "Richiesta assente." });
        if (string.IsNullOrWhiteSpace(r.ChiaveUso))
            return Results.BadRequest(new { errore = "Serve una chiave d'uso: senza, una ripetizione addebiterebbe due volte." });

        // Provider e modello sono quelli configurati sul portale.
        string provider = w.Options.ProviderName, modello = w.Options.Model;
        (bool ok, string motivo) = w.Commercio.PuoLavorare(provider, modello);
        if (!ok) return Results.Json(new { errore = motivo }, statusCode: StatusCodes.Status402PaymentRequired);

        // La richiesta resta com'è arrivata, salvo il modello e il tetto dei token in uscita.
        var richiesta = r.Richiesta with { Model = modello, MaxOutputTokens = Math.Clamp(r.Richiesta.MaxOutputTokens, 256, TettoTokenInUscita) };
        ModelResponse risposta;
        try { risposta = await w.Provider.CompleteAsync(richiesta, ct); }
        catch (ModelProviderException ex) { return Results.Json(new { errore = ex.Message, ritentabile = ex.Retryable }, statusCode: StatusCodes.Status502BadGateway); }

        // Il consumo si addebita al conto, con la chiave d'uso che evita i doppi addebiti.
        decimal? costo = w.Commercio.Listino().Cost(provider, modello, risposta.Usage.InputTokens, risposta.Usage.OutputTokens);
        string valuta = w.Commercio.Listino().Currency(provider, modello);
        if (costo is { } c)
            w.Store.InTransazione(((cn, tx) =>
            {
                w.Commercio.Addebita(cn, tx, new ConsumoDaAddebitare(r.ChiaveUso, "portale:" + conto.ContoId + ":" + r.ChiaveUso,
                    provider, modello, c, valuta, risposta.Usage.InputTokens, risposta.Usage.OutputTokens));
                return 0;
            }));

        // Reports how the provider treats the requested Intensity: whether it was applied, a note,
        // and the extra output tokens.
        var sostegno = w.Provider.Supports(richiesta.Intensity);
        return ComeJson(new
        {
            risposta,
            saldo = w.Commercio.Crediti.Saldo(conto.ContoId),
            costo,
            valuta,
            variazione = new { applicata = sostegno.Applied, nota = sostegno.Note, output = sostegno.ExtraOutputTokens }
        });
    }

}
