using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

/// <summary>
/// La schermata delle condizioni che il cliente deve accettare prima di
/// comprare o attivare: il testo, le caselle dei consensi e il codice
/// che arriva sulla casella del conto.
/// </summary>
public static class AccettazioneDelPortale
{
    /// <summary>Codici chiesti all'ora per conto.</summary>
    public const int CodiciPerOra = 5;

    /// <summary>Confronti di codice all'ora per chiamante.</summary>
    public const int ConfermePerOra = 30;

    /// <summary>Verifiche della partita IVA all'ora, per conto.</summary>
    public const int VerifichePerOra = 6;

    /// <summary>La schermata come <c>json</c>, nello stesso modo delle altre API.</summary>
    private static IResult Json(object o) => Results.Text(JsonSerializer.Serialize(o, JsonOpts.Pretty), "application/json");

    private static IResult Errore(string testo, int stato, string? caso = null) =>
        Results.Json(new { errore = testo, caso }, statusCode: stato);

    /// <summary>Il freno per il chiamante, nella forma delle altre API del portale:
    /// 429 con l'attesa prima di riprovare.</summary>
    private static IResult? Limitata(HttpContext ctx, string chiave, int quante, string testo)
    {
        var esito = ctx.RequestServices.GetRequiredService<LimiteRichieste>().Chiedi(chiave, quante, TimeSpan.FromHours(1));
        if (esito.Consentito) return null;
        // Retry-After in secondi: chi non conosce la forma di questa risposta, almeno quella.
        ctx.Response.Headers.RetryAfter = Math.Max(1, (int)Math.Ceiling(esito.Attesa.TotalSeconds)).ToString();
        return Errore(testo, 429, "troppe");
    }

    /// <summary>La partita IVA del conto per la schermata, con il messaggio
    /// che spiega al cliente l'esito della verifica.</summary>
    public static object? PartitaIva(PartitaIvaVerificata? v) => v is null ? null : new
    {
        Paese = v.Paese,
        Numero = v.Numero,
        Esito = v.Esito,
        Fonte = v.Fonte,
        VerificataIl = v.VerificataIl,
        ProssimoTentativo = v.Esito == "in-attesa" ? v.ProssimoTentativo : null,
        Messaggio = v.Esito switch
        {
            "valida" => v.Fonte == "vies" ? "Verificata sul servizio VIES della Commissione europea." : "Cifra di controllo corretta.",
            "non-valida" => "Il servizio VIES della Commissione europea la dà non valida.",
            "in-attesa" => "In attesa della risposta del servizio VIES della Commissione europea: riproviamo da soli.",
            _ => "Fuori dall'Unione europea: la partita IVA non si verifica online, si compra su offerta.",
        },
    };

    /// <summary>Se il conto non può accettare, il motivo e il caso. Le stesse
    /// parole del rifiuto della vendita per gli altri atti, con il caso apposito.</summary>
    private static (string Messaggio, string Caso)? PercheNoCodice(Workbench w, HttpContext ctx, Conto conto)
    {
        var rifiuto = w.Commercio.PercheNonSiVende(conto.ContoId, "accettare le condizioni");
        if (rifiuto is not null && rifiuto.Caso != "accettazione") return (rifiuto.Messaggio, rifiuto.Caso);
        if (!w.Commercio.Verifiche.Verificato(conto.ContoId))
            return ("Conferma prima il tuo indirizzo email: apri il collegamento che ti abbiamo mandato. Il codice per firmare arriva a quell'indirizzo.", "indirizzo");
        if (!ctx.RequestServices.GetRequiredService<IInvioEmail>().Configurato)
            return ("In questo momento il portale non può mandare email, quindi nemmeno il codice: riprova più tardi o scrivici.", "posta");
        return null;
    }

    public static void Mappa(
        WebApplication app,
        Func<Workbench, HttpContext, Conto?> chiedente,
        Func<Workbench, HttpContext, CancellationToken, Task<bool>> titolare,
        Func<HttpContext, string?> indirizzoPubblico)
    {
        // Le condizioni come pagina pubblica: la legge chiunque, senza accesso.
        app.MapGet("/legale/{codice:regex(^[a-z][a-z-]*$)}", (HttpContext ctx, string codice) =>
        {
            var testo = TestiLegali.Di(codice.ToLowerInvariant());
            if (testo is null) return Results.NotFound();
            // Una pagina legale: ogni volta il testo vigente.
            ctx.Response.Headers.CacheControl = "no-cache";
            return Results.Bytes(Encoding.UTF8.GetBytes(testo.Html), "text/html; charset=utf-8");
        });

        // ═══════════════════════════════════════════════════════════════════
        // Le condizioni da accettare: il testo, le caselle, lo stato del codice.
        // ═══════════════════════════════════════════════════════════════════
        app.MapGet("/api/accettazione", (Workbench w, HttpContext ctx) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            var testo = TestiLegali.Condizioni;
            var privacy = TestiLegali.Privacy;
            // I dati del cliente, letti una volta sola.
            var datiLetti = w.Commercio.ClienteDi(conto.ContoId);
            if (datiLetti is not null) w.Commercio.PartiteIva.Assicura(conto.ContoId, datiLetti);
            (string Paese, string Numero)? identita = datiLetti is null ? null : Anagrafiche.IdentitaContrattuale(datiLetti);
            var accettazione = datiLetti is null ? null
                : w.Commercio.Accettazioni.InVigore(conto.ContoId, testo.Versione, testo.Impronta, identita);
            var ultima = w.Commercio.Accettazioni.UltimaConfermata(conto.ContoId);
            var inCorso = w.Commercio.Accettazioni.InCorso(conto.ContoId);
            var perche = PercheNoCodice(w, ctx, conto);
            var serveNuova = accettazione is null;
            var perchePuoPagare = serveNuova ? w.Commercio.PercheAccettareDiNuovo(conto.ContoId, datiLetti, "comprare o attivare la prova") : null;
            return Json(new
            {
                versione = testo.Versione,
                data = testo.Data,
                impronta = testo.Impronta,
                percorso = testo.Percorso,
                documento = testo.NomeFile,
                // Le condizioni e l'informativa privacy si accettano insieme.
                privacy = new { versione = privacy.Versione, data = privacy.Data, impronta = privacy.Impronta, percorso = privacy.Percorso },
                accettata = accettazione is null ? null : new { accettazione.VersioneCondizioni, accettazione.ConfermataIl, accettazione.ImprontaCondizioni },
                // L'ultima accettata di questo conto, se quella in vigore non c'è,
                // con il motivo per cui va accettata di nuovo.
                daAccettare = accettazione is null && ultima is not null ? new { ultima.VersioneCondizioni, ultima.ConfermataIl, motivo = perchePuoPagare } : null,
                puoPagare = w.Pagamenti.Attivi && w.Pagamenti.Ammesso(conto),
                inCorso = inCorso is null ? null : new { scadeIl = inCorso.CodiceScadeIl, tentativiRimasti = AccettazioneDelPortale.CodiciPerOra - inCorso.Tentativi },
                datiFatturazione = datiLetti is not null,
                privato = datiLetti is not null && !datiLetti.Azienda,
                partitaIva = PartitaIva(w.Commercio.PartiteIva.Per(conto.ContoId, datiLetti)),
                casellaNegata = perche?.Messaggio,
                casella = perche?.Caso,
                scadeCodiceMinuti = (int)Accettazioni.DurataCodice.TotalMinutes,
                tentativiMassimi = AccettazioneDelPortale.CodiciPerOra,
                // Le clausole da approvare a parte.
                clausole = (datiLetti is null || datiLetti.Azienda ? TestiLegali.Clausole : Array.Empty<ClausolaDaApprovare>()).Select(c => new { c.Id, riferimento = c.Riferimento, titolo = c.Titolo, testo = c.Testo }).ToArray(),
            });
        });

        // ═══════════════════════════════════════════════════════════════════
        // Chiedere il codice: arriva sulla casella del conto.
        // ═══════════════════════════════════════════════════════════════════
        app.MapPost("/api/accettazione", async (Workbench w, HttpContext ctx, RichiestaDiAccettazione r, CancellationToken ct) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            // Controllato prima di mettersi a spedire codici: se il conto non può
            // accettare non c'è nessun codice da mandare.
            if (PercheNoCodice(w, ctx, conto) is { } perche) return Errore(perche.Messaggio, 409, perche.Caso);
            // Senza l'indirizzo pubblico non si mette nessun collegamento in un'email.
            var indirizzoPubblicoVero = indirizzoPubblico(ctx);
            if (indirizzoPubblicoVero is null) return Errore("In questo momento il codice non si può mandare: riprova più tardi o scrivici.", 503, "indirizzo-pubblico");
            if (Limitata(ctx, "accettazione|conto|" + conto.ContoId, CodiciPerOra, "Hai chiesto troppi codici in un'ora: aspetta un po' e riprova.") is { } rifiutata) return rifiutata;
            var cliente = w.Commercio.ClienteDi(conto.ContoId);
            // La dichiarazione vale per il tipo di cliente dei dati di fatturazione.
            if (r.Professionista != cliente!.Azienda) return Errore("La dichiarazione deve corrispondere ai dati di fatturazione: privato oppure azienda/professionista.", 400, "intestatario");
            var (nome, cognome) = Anagrafiche.IdentitaContrattuale(cliente);
            var clausole = cliente.Azienda ? TestiLegali.Clausole : Array.Empty<ClausolaDaApprovare>();
            var esito = w.Commercio.Accettazioni.Richiedi(new RichiestaAccettazione(
                conto.ContoId, conto.Email,
                cliente.Azienda ? (cliente.Nazione + " " + cliente.PartitaIva).Trim() : nome + " " + cognome,
                r.Condizioni == true, r.Privacy == true, r.Professionista == true,
                r.Versione, r.Impronta, r.Clausole,
                LimiteRichieste.Chiamante(ctx), ctx.Request.Headers.UserAgent.ToString()),
                TestiLegali.Condizioni, TestiLegali.Privacy, clausole);
            if (!esito.Fatta) return Errore(esito.Motivo, esito.Caso == "troppi-errori" ? 429 : 400, esito.Caso);

            var email = Messaggi.CodiceAccettazione(esito.Codice!, TestiLegali.Condizioni, clausole.Count, indirizzoPubblicoVero, w.Commercio.Azienda);
            var spedita = await ctx.RequestServices.GetRequiredService<IInvioEmail>()
                .InviaAsync(conto.Email, email.Oggetto, email.Testo, ct, email.Html);
            if (spedita is not null)
            {
                ctx.RequestServices.GetRequiredService<ILoggerFactory>()
                    .CreateLogger("Zalvoro.Accettazione").LogWarning("Codice dell'accettazione non spedito: {Motivo}", spedita);
                return Errore("L'email con il codice non è partita: riprova fra qualche minuto.", 502, "posta");
            }
            return Json(new
            {
                ok = true,
                email = conto.Email,
                scadeIl = esito.Accettazione!.CodiceScadeIl,
                tentativiMassimi = AccettazioneDelPortale.CodiciPerOra,
                messaggio = $"Ti abbiamo mandato il codice a {conto.Email}. Vale {(int)Accettazioni.DurataCodice.TotalMinutes} minuti.",
            });
        });

        // ═══════════════════════════════════════════════════════════════════
        // Confermare: il codice che si è letto nell'email.
        // ═══════════════════════════════════════════════════════════════════
        app.MapPost("/api/accettazione/conferma", async (Workbench w, HttpContext ctx, ConfermaDiAccettazione r, CancellationToken ct) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            if (Limitata(ctx, "accettazione-conferma|" + LimiteRichieste.Chiamante(ctx), ConfermePerOra, "Troppi tentativi da questo indirizzo: aspetta un po' e riprova.") is { } rifiutata) return rifiutata;
            var esito = w.Commercio.Accettazioni.Conferma(conto.ContoId, r.Codice, LimiteRichieste.Chiamante(ctx), ctx.Request.Headers.UserAgent.ToString());
            if (!esito.Fatta) return Results.Json(new { errore = esito.Motivo, caso = esito.Caso, tentativiRimasti = esito.TentativiRimasti }, statusCode: esito.Caso == "sbagliato" ? 400 : 409);
            var puoPagare = w.Pagamenti.Attivi && w.Pagamenti.Ammesso(conto);

            // La conferma spedita al conto, con il testo accettato.
            var indirizzoPubblicoVero = indirizzoPubblico(ctx);
            if (indirizzoPubblicoVero is not null)
            {
                var acc = esito.Accettazione!; var txt = TestiLegali.Condizioni;
                var email = Messaggi.AccettazioneConfermata(acc, txt,
                    acc.Professionista ? TestiLegali.Clausole : Array.Empty<ClausolaDaApprovare>(),
                    indirizzoPubblicoVero, w.Commercio.Azienda, puoPagare);
                var errore = await ctx.RequestServices.GetRequiredService<IInvioEmail>().InviaAsync(conto.Email, email.Oggetto, email.Testo, ct, email.Html);
                if (errore is not null) ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Zalvoro.Accettazione").LogWarning("Conferma dell'accettazione {Id} non spedita: {Motivo}", acc.AccettazioneId, errore);
            }

            return Json(new
            {
                ok = true,
                versione = esito.Accettazione!.VersioneCondizioni,
                confermataIl = esito.Accettazione.ConfermataIl,
                puoPagare,
                messaggio = puoPagare
                    ? "Condizioni accettate. Adesso puoi attivare la prova e comprare. Ti abbiamo mandato per email la conferma con il testo."
                    : "Condizioni accettate. Adesso puoi attivare la prova. Per comprare scrivici: ti mandiamo l'offerta. Ti abbiamo mandato per email la conferma con il testo.",
            });
        });

        // ═══════════════════════════════════════════════════════════════════
        // Verificare la partita IVA del conto, su richiesta del cliente.
        // ═══════════════════════════════════════════════════════════════════
        app.MapPost("/api/partita-iva/verifica", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            var cliente = w.Commercio.ClienteDi(conto.ContoId);
            if (cliente is null || !cliente.Azienda || string.IsNullOrWhiteSpace(cliente.PartitaIva))
                return Errore("Inserisci prima i dati di fatturazione con la partita IVA.", 409, "dati");
            // Un freno, perché un solo conto non martelli il servizio VIES.
            if (Limitata(ctx, "partita-iva|" + conto.ContoId, VerifichePerOra, "Hai chiesto troppe verifiche in un'ora: riproviamo comunque da soli.") is { } rifiutata) return rifiutata;
            w.Commercio.PartiteIva.Assicura(conto.ContoId, cliente);
            // Su richiesta del cliente la voce torna in attesa e si riprova subito.
            w.Commercio.PartiteIva.RimettiInAttesa(conto.ContoId);
            var verificata = await w.Commercio.PartiteIva.VerificaAsync(conto.ContoId, cliente, ctx.RequestServices.GetRequiredService<IVerificaVies>(), ct, true);
            return Json(new { partitaIva = PartitaIva(verificata) });
        });

        // ═══════════════════════════════════════════════════════════════════
        // Il registro delle accettazioni — con gli indirizzi di chi le ha
        // fatte, i momenti e la versione del testo. Lo legge solo il titolare
        // del portale: è la prova di quello che è stato accettato e quando.
        // ═══════════════════════════════════════════════════════════════════
        app.MapGet("/api/accettazioni", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            if (!await titolare(w, ctx, ct)) return Errore("Il registro delle accettazioni lo legge il titolare del portale.", 403);
            return Json(new
            {
                versione = TestiLegali.Condizioni.Versione,
                impronta = TestiLegali.Condizioni.Impronta,
                registro = w.Commercio.Accettazioni.Registro(500).Select(a => new
                {
                    a.AccettazioneId, a.Email, a.Stato,
                    a.VersioneCondizioni, a.ImprontaCondizioni, a.VersionePrivacy, a.ImprontaPrivacy, a.Professionista, clausole = a.Clausole.Count, a.ImprontaClausole, a.PartitaIva, a.Ip, a.UserAgent,
                    a.CasellaIl, a.Tentativi, a.ConfermataIl, a.IpConferma, a.UserAgentConferma,
                }).ToArray(),
            });
        });
    }

    /// <summary>Riprova la verifica della partita IVA di un conto, senza che
    /// il cliente l'abbia chiesta.</summary>
    public static Task RiprovaLaPartitaIvaAsync(Workbench w, HttpContext ctx, string contoId, CancellationToken ct) =>
        w.Commercio.PartiteIva.VerificaAsync(contoId, w.Commercio.ClienteDi(contoId), ctx.RequestServices.GetRequiredService<IVerificaVies>(), ct, false);
}

/// <summary>La richiesta del codice: la versione e l'impronta del testo letto,
/// i consensi alle condizioni e alla privacy, il tipo di cliente e le clausole
/// approvate a parte (per id).</summary>
public sealed record RichiestaDiAccettazione(string? Versione, string? Impronta, bool? Condizioni, bool? Privacy, bool? Professionista, string[]? Clausole);
