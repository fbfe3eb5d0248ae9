/*
 * Maps the portal's payment endpoints onto an ASP.NET Core app. Mappa receives three callbacks:
 * one resolves the signed-in account, one decides asynchronously whether the caller is the owner,
 * and one gives the public base address. Every handler starts from these callbacks. Customer
 * routes answer 401 without an account and give the same 404 for a missing purchase and for one
 * belonging to another account. Owner routes answer 403 unless the owner callback agrees. The work
 * goes to the Workbench's Commercio and Pagamenti services, and the handlers only check input,
 * turn exceptions into status codes and shape JSON, converting amounts from cents to euros with E
 * when they serialise them.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using StripeException = Zalvoro.V2.Commerce.StripeException;


namespace Zalvoro.V2.Local;

// Il negozio del portale: la persona compra già a casa sua, senza venirci a cercare. I prezzi sono pubblici,
// l'acquisto crea una sessione Stripe e una licenza compare solo dopo il pagamento confermato.

/// <summary>
/// Le superfici HTTP del portale per i pagamenti: listino, acquisto (Stripe), recesso, abbonamento (disdetta),
/// area clienti, e la riconciliazione con Stripe.
/// </summary>
public static class AcquistiDelPortale
{
    /// <summary>
    /// Acquisti aperti in un'ora da uno stesso conto. Un acquisto è una sessione Stripe aperta: un limite ampio per le persone
    /// vere che possono ritentare, prudente per uno script.
    /// </summary>
    public const int AcquistiPerOra = 20;

    /// <summary>
    /// La pagina pubblica dice invece "il pagamento online non è disponibile": parlare di licenze, ricevute e chiavi a
    /// chi non doveva nemmeno vedere il carrello confonde più di quanto informi.
    /// </summary>
    public const string PagamentiSpenti = "Per acquistare scrivici: ti mandiamo l'offerta, paghi con bonifico e la licenza compare qui.";

    /// <summary>
    /// Senza l'indirizzo pubblico del portale Stripe non può tornare alla conferma (`success_url`): l'errore si dice
    /// per quello che è, un problema temporaneo di configurazione e non una carta rifiutata. (Capitolo 197.)
    /// </summary>
    public const string IndirizzoNonConfigurato = "Il pagamento online non è disponibile in questo momento: riprova più tardi o scrivici.";

    /// <summary>
    /// Serialises through System.Text.Json with JsonOpts.Pretty and writes the text as
    /// application/json, while Errore goes through Results.Json. Successful bodies and error bodies
    /// are therefore produced by two different serialisation paths.
    /// </summary>
    private static IResult Json(object o) =>
        Results.Text(System.Text.Json.JsonSerializer.Serialize(o, JsonOpts.Pretty), "application/json");

    /// <summary>
    /// Every error has the same shape, an object with a single errore field, and only the status
    /// code differs; the 409 rejection of a sale and the Stripe errors build their own bodies with
    /// extra fields.
    /// </summary>
    private static IResult Errore(string testo, int stato) => Results.Json(new { errore = testo }, statusCode: stato);

    /// <summary>
    /// Dividing by the decimal literal 100m keeps the result exact, so 1999 cents becomes 19.99
    /// with no binary rounding; integer division would have dropped the cents.
    /// </summary>
    private static decimal E(long centesimi) => centesimi / 100m;


    // Il registro del revisore: la dichiarazione di recesso, con il termine di 14 giorni e l'esito (entro quando si
    // rimborsa, o perché non gli spetta). Lo scrive il cliente, lo legge e lo chiude il titolare: il rimborso lo firma
    // un essere umano, questo pezzo prepara la pratica.


    private static object Recesso(RecessoValutato x)
    {
        // Flattens the evaluated withdrawal into one object, merging the customer's request fields
        // with the evaluation (state, refund deadline, closure), so the owner's register and the
        // closing endpoint return the same shape.
        var r = x.Richiesta;
        return new { r.AcquistoId, r.Nome, r.Email, r.Prodotto, r.RicevutaIl, r.Consumatore, r.EntroTermine,
            r.PagatoIl, r.IncassoId, r.FonteAnagrafica, x.Stato, x.Descrizione, x.RimborsoEntro, x.Aperto, x.ChiusoIl, x.ChiusoCome, x.NotaChiusura };
    }

    // Un pagamento rifiutato o non partito non può passare in silenzio: oltre alla risposta alla persona va nei log e
    // tiene un riferimento che la persona può citare quando scrive. (Capitolo 186.)
    private static IResult ErroreDiStripe(Workbench w, HttpContext ctx, string dove, StripeException ex)
    {
        // The reference returned by RegistraErrore is written both into the log line and into the
        // 502 body. A customer who quotes it can then be matched to the logged Stripe message.
        var riferimento = w.Pagamenti.RegistraErrore(dove, ex.Message);
        ctx.RequestServices.GetRequiredService<ILoggerFactory>()
            .CreateLogger("Zalvoro.Pagamenti").LogWarning("Stripe, {Dove} (riferimento {Riferimento}): {Motivo}", dove, riferimento, ex.Message);
        // The customer sees only a generic text and the reference; the exception message stays in
        // the log and in the registered error, not in the response.
        return Results.Json(new { errore = $"Il pagamento non è partito: riprova fra qualche minuto o scrivici indicando il riferimento {riferimento}.", riferimento }, statusCode: 502);
    }

    /// <summary>Acquisto, disdetta e portale del cliente.</summary>
    public static void Mappa(WebApplication app, Func<Workbench, HttpContext, Conto?> chiedente,
        Func<Workbench, HttpContext, CancellationToken, Task<bool>> titolare, Func<HttpContext, string?> indirizzoPubblico)
    {
        // A customer declares withdrawal from one of their own purchases. Checks run in order:
        // account, then ownership, then the explicit confirmation flag, so an unconfirmed request
        // on someone else's purchase still gets 404.
        app.MapPost("/api/acquisti/{id}/recesso", async (Workbench w, HttpContext ctx, string id, DichiarazioneDiRecesso r, CancellationToken ct) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            var a = w.Commercio.Vendite.AcquistoPerId(id);
            if (a is null || a.ContoId != conto.ContoId) return Errore("Acquisto non trovato.", 404);
            if (!r.Conferma) return Errore("Conferma la dichiarazione di recesso.", 400);
            try
            {
                // Registra receives the ids of every account whose role is "titolare", read at
                // call time. A missing name is passed as an empty string, so the validation of an
                // empty name stays with Registra, which signals it through ArgumentException
                // (400).
                var ricevuta = w.Commercio.Recessi.Registra(a, conto, r.Nome ?? "",
                    w.Commercio.Conti.Elenco().Where(c => c.Ruolo == "titolare").Select(c => c.ContoId));
                // The service-notice round runs before the response is written, inside the same
                // try. An exception other than ArgumentException raised here escapes the handler
                // instead of becoming a 400.
                await AvvisiDiServizioDelPortale.GiroAsync(w, ctx.RequestServices.GetRequiredService<IInvioEmail>(), indirizzoPubblico(ctx), null, ct);
                return Json(ricevuta);
            }
            catch (ArgumentException ex) { return Errore(ex.Message, 400); }
        });
        // Returns the withdrawal receipt as plain UTF-8 text. A withdrawal that is missing or
        // belongs to another account gets a bare 404 with no errore body.
        app.MapGet("/api/acquisti/{id}/recesso", (Workbench w, HttpContext ctx, string id) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            var r = w.Commercio.Recessi.Per(id);
            if (r is null || r.ContoId != conto.ContoId) return Results.NotFound();
            // Three outcomes: with Diritto true and a deadline, the text names the date; with no
            // deadline, whatever Diritto says, the generic 14-day sentence; with a deadline but
            // Diritto false, the text says the request will be evaluated.
            var esito = r.Diritto && r.RimborsoEntro is { } e
                ? $"Recesso dichiarato entro 14 giorni dall'acquisto: il rimborso integrale è dovuto entro il {Vendite.Giorno(e)}, sullo stesso metodo di pagamento."
                : r.RimborsoEntro is null
                    ? "Per il recesso entro 14 giorni il rimborso integrale è dovuto entro 14 giorni dalla comunicazione."
                    : "La richiesta è stata ricevuta e verrà valutata: ricevi la risposta per email.";
            // RicevutaIl is printed in round-trip "O" format, so the receipt carries the full
            // timestamp with its offset.
            return Results.Text(
                $"Ricevuta di recesso\n{r.Nome}\n{r.Email}\nAcquisto: {r.AcquistoId}\nProdotto: {r.Prodotto}\nRicevuta il: {r.RicevutaIl:O}\n{r.Dichiarazione}\n{esito}\nIl rimborso deve essere gestito dal titolare: questa ricevuta non conferma un pagamento.",
                "text/plain; charset=utf-8");
        });

        // Owner only. "tutti is true" turns an absent or false query value into false, so only
        // "?tutti=true" asks Scadenzario for the wider list.
        app.MapGet("/api/recessi", async (Workbench w, HttpContext ctx, bool? tutti, CancellationToken ct) =>
        {
            if (!await titolare(w, ctx, ct))
                return Errore("Solo il titolare legge il registro dei recessi.", 403);
            // Each evaluated entry goes through Recesso, so the register and the closing response
            // share their fields.
            return Json(w.Commercio.Recessi.Scadenzario(tutti is true).Select(Recesso));
        });

        // Closing a withdrawal by hand is recorded with the caller's email, or the literal
        // "titolare" when the account callback returns null. Not found becomes 404, a state
        // conflict 409 and bad input 400.
        app.MapPost("/api/recessi/{id}/chiusura", async (Workbench w, HttpContext ctx, string id, ChiusuraDiRecesso r, CancellationToken ct) =>
        {
            if (!await titolare(w, ctx, ct))
                return Errore("Solo il titolare chiude un recesso.", 403);
            try { return Json(Recesso(w.Commercio.Recessi.ChiudiAMano(id, r.Nota, chiedente(w, ctx)?.Email ?? "titolare"))); }
            catch (KeyNotFoundException) { return Errore("Recesso non trovato.", 404); }
            catch (InvalidOperationException ex) { return Errore(ex.Message, 409); }
            catch (ArgumentException ex) { return Errore(ex.Message, 400); }
        });

        // Polled after checkout to see whether payment has arrived. no-store is set before any
        // check, so error answers are not cached either.
        app.MapGet("/api/acquisti/{id}/stato", (Workbench w, HttpContext ctx, string id) =>
        {
            // Without it a cached "pending" answer could hide the moment the licence appears.
            ctx.Response.Headers.CacheControl = "no-store";
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            var a = w.Commercio.Vendite.AcquistoPerId(id);
            if (a is null || a.ContoId != conto.ContoId) return Errore("Acquisto non trovato.", 404);
            // Exposes only state, payment time and licence id; the licence id stays empty until
            // the payment is confirmed.
            return Json(new { a.AcquistoId, a.Stato, a.PagatoIl, a.LicenzaId });
        });

        // The price list as the signed-in account sees it, with prices computed for that customer.
        app.MapGet("/api/acquisti/listino", (Workbench w, HttpContext ctx) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            var v = w.Commercio.Vendite;
            var cliente = w.Commercio.ClienteDi(conto.ContoId);
            // Payments count as on only when they are enabled globally and allowed for this
            // account. When they are off, motivo carries PagamentiSpenti; when they are on, it is
            // null.
            var pagamenti = w.Pagamenti.Attivi && w.Pagamenti.Ammesso(conto);
            // A reason not to sell to this account (for the action "comprare") is returned next to
            // the list rather than blocking it, so the page can show both.
            var rinvio = w.Commercio.PercheNonSiVende(conto.ContoId, "comprare");
            return Json(new
            {
                pagamentiAttivi = pagamenti, motivo = pagamenti ? null : PagamentiSpenti,
                datiFatturazione = cliente is not null, consumatore = cliente is { Azienda: false },
                primaDiComprare = rinvio?.Messaggio, casoPrimaDiComprare = rinvio?.Caso,
                listino = v.Listino.Versione, fineLancio = v.Listino.FineLancio, bloccoMesi = v.Listino.BloccoMesi,
                conferma = w.Pagamenti.WebhookConfigurato ? "secondi" : "minuti", // ogni quanto Stripe porta gli eventi qui
                minutiRiconciliazione = w.Pagamenti.MinutiRiconciliazione,
                voci = v.Listino.Voci
                    .Where(voce => voce.Vendibile && voce.NuoviAcquisti)
                    .Select(voce =>
                {
                    // The launch offer is evaluated first because its Disponibile flag decides
                    // whether Prezzo applies the launch price. The same lancioIn also fills the
                    // lancio block, so the two cannot disagree.
                    var lancioIn = v.Lancio(conto.ContoId, voce, null, null);
                    // Always computed for one seat. The full-price fields (ImponibilePieno and the
                    // rest) sit next to the effective ones so a discount can be shown against
                    // them.
                    var lavoro = v.Prezzo(voce, 1, cliente, lancioIn.Disponibile);
                    // A null reason means the item can be bought; a per-item reason leaves it in
                    // the list but marks it unavailable.
                    var rinvioVoce = w.Commercio.PercheNonSiVendeLaVoce(voce);
                    // L'assistenza di un abbonamento di Zalvoro parte dall'inizio del blocco; per ogni altra riga da oggi.
                    var partenza = voce is { Prodotto: "Zalvoro", Abbonamento: true } ? v.InizioBlocco(conto.ContoId) ?? w.Clock.Now : w.Clock.Now;
                    // Items that top up the AI balance get no support end date. Launch-offer
                    // fields appear only when the item defines a launch, and an empty Motivo is
                    // sent as null.
                    return new
                    {
                        voce.Codice, voce.Prodotto, voce.Nome, voce.Descrizione,
                        voce.Tipo, voce.Intervallo, voce.Postazioni, voce.PostazioniMassime,
                        voce.Moduli, voce.Edizione,
                        voce.AggiornamentiMesi, voce.TolleranzaGiorni,
                        disponibile = rinvioVoce is null, motivoNonDisponibile = rinvioVoce,
                        assistenzaFino = voce.RicaricaAi ? null : Vendite.FineAssistenza(partenza).ToString("MM/yyyy", CultureInfo.InvariantCulture),
                        rinnovoAutomatico = voce.Abbonamento, listino = E(voce.Centesimi),
                        lancio = voce.Lancio is { } lancioListino ? new
                        {
                            prezzo = E(lancioListino.Centesimi), disponibile = lancioIn.Disponibile, aggiornamentiMesi = lancioListino.AggiornamentiMesi,
                            primoMese = voce.PromoPrimoMese, bloccato = voce.LancioConBlocco,
                            mesi = lancioIn.Mesi,
                            bloccoDal = lancioIn.BloccoDal, bloccoFino = lancioIn.BloccoFino,
                            motivo = lancioIn.Motivo.Length > 0 ? lancioIn.Motivo : null
                        } : null,
                        // Il prezzo visto dal conto autenticato e alla data d'oggi, con la stessa chiamata che fa la fattura.
                        prezzo = new
                        {
                            imponibile = E(lavoro.ImponibileCent), aliquota = lavoro.Iva.Aliquota,
                            imposta = E(lavoro.ImpostaCent), totale = E(lavoro.TotaleCent),
                            imponibilePieno = E(lavoro.ImponibilePienoCent), impostaPiena = E(lavoro.ImpostaPienaCent), totalePieno = E(lavoro.TotalePienoCent)
                        },
                        fatturabile = lavoro.Iva.Automatica, nota = lavoro.Iva.Motivo ?? lavoro.Iva.Annotazione
                    };
                }).ToArray()
            });
        });

        // Opens a checkout: account, payments enabled, then the hourly per-account limit. The
        // limit key holds only the account id, so limits are per account and shared across
        // devices.
        app.MapPost("/api/acquisti", async (Workbench w, HttpContext ctx, RichiestaAcquisto r, CancellationToken ct) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            if (!w.Pagamenti.Attivi) return Errore(PagamentiSpenti, 409);
            // The limiter is asked for key "acquisti|" plus the account id, AcquistiPerOra (20)
            // per one-hour window.
            var anonimo = ctx.RequestServices.GetRequiredService<LimiteRichieste>()
                .Chiedi($"acquisti|{conto.ContoId}", AcquistiPerOra, TimeSpan.FromHours(1));
            if (!anonimo.Consentito)
            {
                // Retry-After is whole seconds rounded up and never below 1. A wait of 0.2 s sends
                // 1 and 89.5 s sends 90, so a client never retries before the window frees.
                ctx.Response.Headers.RetryAfter = Math.Max(1, (int)Math.Ceiling(anonimo.Attesa.TotalSeconds)).ToString();
                return Errore("Troppi acquisti aperti in un'ora da questo conto. Riprova più tardi.", 429);
            }
            var radice = indirizzoPubblico(ctx);
            // Without a public base address Stripe has nowhere to return to, so the request stops
            // with 503 before a session is created.
            if (radice is null) return Errore(IndirizzoNonConfigurato, 503);
            // una partita IVA rifiutata dal VIES si riprova prima dell'acquisto
            await AccettazioneDelPortale.RiprovaLaPartitaIvaAsync(w, ctx, conto.ContoId, ct);
            try
            {
                // One call returns the Stripe session, the local order and the price used; the
                // client follows sessione.Url, while the licence or AI credit waits for Stripe's
                // confirmation.
                var (sessione, ordine, prezzo) = await w.Pagamenti.AcquistaAsync(conto, r.Codice, r.Postazioni, radice, ct);
                // The note differs only for AI top-up items, which produce a balance instead of a
                // licence.
                return Json(new
                {
                    sessione.Id, sessione.Url, acquisto = ordine.AcquistoId,
                    totale = E(prezzo.TotaleCent), lancio = prezzo.Lancio,
                    nota = prezzo.Voce.RicaricaAi
                        ? "Il saldo AI e la fattura arrivano dopo il pagamento, con la conferma di Stripe."
                        : "La licenza e la fattura arrivano dopo il pagamento, con la conferma di Stripe."
                });
            }
            catch (AcquistoNonAmmessoException ex) { return Errore(ex.Message, 403); }
            catch (VenditaNonAmmessaException ex) { return Results.Json(new { errore = ex.Message, caso = ex.Rifiuto.Caso }, statusCode: 409); }
            catch (ArgumentException ex) { return Errore(ex.Message, 400); }
            catch (StripeException ex) { return ErroreDiStripe(w, ctx, "acquisto", ex); }
        });

        // The account's own purchases (at most 50, as passed to AcquistiDi) and subscriptions.
        // gestibile is true only with payments on and a Stripe customer on record, which the
        // management portal needs.
        app.MapGet("/api/acquisti", (Workbench w, HttpContext ctx) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            var v = w.Commercio.Vendite;
            // assistenzaFino is computed only for paid purchases that are not AI top-ups, from the
            // block start for Zalvoro subscriptions or otherwise from the payment date.
            // rinnovoChiuso flags a renewal price below the list price, and VAT is reckoned at the
            // next charge or, failing that, at the period end.
            return Json(new
            {
                pagamentiAttivi = w.Pagamenti.Attivi, gestibile = w.Pagamenti.Attivi && v.ClienteStripe(conto.ContoId) is not null,
                acquisti = v.AcquistiDi(conto.ContoId, 50).Select(a => new
                {
                    a.AcquistoId, a.Codice, nome = v.Listino.Voce(a.Codice)?.Nome ?? a.Codice,
                    a.Postazioni, recesso = w.Commercio.Recessi.Per(a.AcquistoId),
                    totale = E(a.TotaleCent), a.Stato, a.CreatoIl, a.PagatoIl, a.LicenzaId, a.Lancio,
                    // l'assistenza della licenza che il pagamento ha prodotto, dall'inizio del blocco per un abbonamento di Zalvoro
                    assistenzaFino = v.Listino.Voce(a.Codice)?.RicaricaAi != true && a.PagatoIl is { } pagato
                        ? Vendite.FineAssistenza(v.Listino.Voce(a.Codice) is { Prodotto: "Zalvoro", Abbonamento: true }
                            ? v.InizioBlocco(conto.ContoId) ?? pagato : pagato).ToString("MM/yyyy", CultureInfo.InvariantCulture)
                        : null
                }).ToArray(),
                abbonamenti = v.AbbonamentiDi(conto.ContoId).Select(ab =>
                {
                    var voce = v.Listino.Voce(ab.Codice);
                    return new
                    {
                        abbonamentoId = ab.AbbonamentoId, codice = ab.Codice, prodotto = voce?.Prodotto, postazioni = ab.Postazioni,
                        intervallo = voce?.Intervallo, prezzoEuro = voce is null ? (decimal?)null : E(voce.Centesimi), stato = ab.Stato,
                        finePeriodo = ab.FinePeriodo, disdetto = ab.Disdetto, licenzaId = ab.LicenzaId,
                        vendibile = w.Commercio.PercheNonSiVende(conto.ContoId, "rinnovare"),
                    };
                }).ToArray()
            });
        });

        // Cancels a subscription or withdraws a cancellation. A body without Disdici counts as
        // cancel, and false withdraws it; the response note follows the Disdetto flag returned by
        // the service.
        app.MapPost("/api/abbonamenti/{id}/disdetta", async (Workbench w, HttpContext ctx, string id, RichiestaDisdetta r, CancellationToken ct) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            if (!w.Pagamenti.Attivi) return Errore(PagamentiSpenti, 409);
            try
            {
                var ab = await w.Pagamenti.DisdettaAsync(conto, id, r.Disdici ?? true, ct);
                return Json(new { ab.AbbonamentoId, ab.Disdetto, ab.FinePeriodo,
                    nota = ab.Disdetto ? "Disdetto: l'abbonamento finisce alla fine del periodo pagato e non si rinnova. Fino ad allora la licenza vale." : "Disdetta ritirata: l'abbonamento si rinnova come prima." });
            }
            catch (KeyNotFoundException) { return Errore("Abbonamento non trovato.", 404); }
            catch (ArgumentException ex) { return Errore(ex.Message, 400); }
            catch (StripeException ex) { return ErroreDiStripe(w, ctx, "disdetta", ex); }
        });

        // Returns a Stripe customer-portal address for the account; it needs payments on and the
        // public base address, which the portal uses to send the customer back.
        app.MapPost("/api/pagamenti/gestione", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            if (!w.Pagamenti.Attivi) return Errore(PagamentiSpenti, 409);
            var radice = indirizzoPubblico(ctx);
            if (radice is null) return Errore(IndirizzoNonConfigurato, 503);
            try { return Json(new { url = await w.Pagamenti.PortaleClientiAsync(conto, radice, ct) }); }
            catch (ArgumentException ex) { return Errore(ex.Message, 400); }
            catch (StripeException ex) { return ErroreDiStripe(w, ctx, "portale clienti", ex); }
        });

        // Owner dashboard. The owner check runs before anything is read, so a non-owner never
        // causes the settings or logs to be read.
        app.MapGet("/api/pagamenti/stato", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            // Chi lo legge va riconosciuto prima di toccare il registro.
            if (!await titolare(w, ctx, ct))
                return Errore("Lo stato dei pagamenti lo legge il titolare del portale.", 403);
            var v = w.Commercio.Vendite;
            // riconciliataFinoA reads the cursor of the current mode as Unix seconds; a missing or
            // non-numeric value gives null. AcquistiPerOra is reused as the count argument for
            // reactivations, unmeasured AI requests and renewal notices, while contestations and
            // events take 50.
            return Json(new
            {
                attivi = w.Pagamenti.Attivi,
                modalita = w.Pagamenti.Attivi ? (w.Pagamenti.InProva ? "test" : "live") : "spento",
                motivo = w.Pagamenti.Spenti, webhook = w.Pagamenti.WebhookConfigurato,
                listino = v.Listino.Versione,
                // l'ora dell'ultima lettura per la modalità attiva (cursori diversi per test e reale)
                riconciliataFinoA = w.Commercio.Impostazioni.Leggi(w.Pagamenti.CursoreDellaModalita) is { } ora && long.TryParse(ora, out var secondi)
                    ? DateTimeOffset.FromUnixTimeSeconds(secondi) : (DateTimeOffset?)null,
                abbonamenti = v.AbbonamentiDi(null).Count, sospese = w.Commercio.Fatture.Sospese(true).Count,
                contestazioni = v.Contestazioni(50).Select(c => new
                {
                    c.ContestazioneId, c.IncassoId, c.Stato, c.StatoStripe,
                    importo = E(c.ImportoCent), c.Motivo, c.ApertaIl, c.ChiusaIl,
                    c.LicenzaSospesa,
                    licenzaAncoraSospesa = c.LicenzaSospesa.Length > 0 && w.Commercio.Licenze.PerId(c.LicenzaSospesa) is { Sospesa: true },
                    cliente = w.Commercio.Conti.PerId(c.ContoId)?.Email ?? c.ContoId
                }).ToArray(),
                recessiAperti = w.Commercio.Recessi.Scadenzario(false).Count,
                riattivazioni = w.Commercio.Licenze.Riattivazioni(AcquistiPerOra).Select(x => new
                {
                    x.LicenzaId, x.RiattivataIl, x.Da, x.SospesaDal, x.Nota
                }).ToArray(),
                aiNonMisurate = w.Commercio.SaldoAi.RichiesteScadute(AcquistiPerOra).Select(r => new
                {
                    r.RichiestaId, r.LavoroId, chiusaIl = r.AggiornataIl,
                    prenotatoMicroEuro = r.MassimoMicroEuro,
                    cliente = w.Commercio.Conti.PerId(r.ContoId)?.Email ?? r.ContoId,
                    nota = "costo non misurato, a carico del servizio"
                }).ToArray(),
                eventi = v.UltimiEventi(50, true).Select(e => new
                    { Id = e.EventoId, e.Tipo, e.Creato, e.Via, e.Esito, Elaborato = e.ElaboratoIl }).ToArray(),
                erroriRecenti = w.Pagamenti.ErroriRecenti.Select(e => new { e.Riferimento, e.Quando, e.Dove, e.Motivo }).ToArray(),
                avvisiRinnovo = w.Commercio.AvvisiDiRinnovo.Mandati(AcquistiPerOra).Select(x => new
                {
                    abbonamentoId = x.Item1, finePeriodo = x.Item2, email = x.Item3,
                    mandatoIl = x.Item4, esito = x.Item5
                }).ToArray()
            });
        });

        // Lo storico delle sospese, per il titolare.
        app.MapGet("/api/fatture/sospese/storico", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            // Sospese(false) here returns the history list, while the dashboard counts
            // Sospese(true).
            if (!await titolare(w, ctx, ct))
                return Errore("Le sospese le legge il titolare del portale.", 403);
            return Json(w.Commercio.Fatture.Sospese(false));
        });

        app.MapPost("/api/fatture/sospese/{id}/chiusura", async (Workbench w, HttpContext ctx, string id, ChiusuraDiSospesa r, CancellationToken ct) =>
        {
            if (!await titolare(w, ctx, ct))
                return Errore("Solo il titolare chiude una sospesa.", 403);
            // An empty or blank date is allowed and stays null; a given one must match yyyy-MM-dd
            // exactly after trimming, so a one-digit month or day is refused with 400.
            DateOnly? giorno = null;
            if (!string.IsNullOrWhiteSpace(r.Data))
            {
                if (!DateOnly.TryParseExact(r.Data.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var scelto))
                    return Errore("La data del documento va scritta AAAA-MM-GG.", 400);
                giorno = scelto;
            }
            // The closure is recorded with the caller's email, or "titolare" when the account
            // callback returns null; the exceptions map to 404, 409 and 400 as for withdrawals.
            try { return Json(w.Commercio.Fatture.ChiudiSospesa(id, r.Numero, giorno, r.Nota, chiedente(w, ctx)?.Email ?? "titolare")); }
            catch (KeyNotFoundException) { return Errore("Sospesa non trovata.", 404); }
            catch (InvalidOperationException ex) { return Errore(ex.Message, 409); }
            catch (ArgumentException ex) { return Errore(ex.Message, 400); }
        });

        app.MapPost("/api/licenze/{id}/riattivazione", async (Workbench w, HttpContext ctx, string id, RiattivazioneDiLicenza r, CancellationToken ct) =>
        {
            if (!await titolare(w, ctx, ct))
                return Errore("Solo il titolare riattiva una licenza sospesa.", 403);
            try
            {
                // The body may be null, so its note is read with a null-conditional and can reach
                // the service as null.
                var licenza = w.Commercio.Vendite.RiattivaLicenzaSospesa(id, chiedente(w, ctx)?.Email ?? "titolare", r?.Nota);
                // attiva is derived from RevocataIl being null.
                return Json(new { licenza.LicenzaId, licenza.Prodotto, licenza.Intestatario,
                    licenza.ScadeIl, attiva = licenza.RevocataIl is null, nota = "Licenza di nuovo attiva: il cliente riceve l'avviso per email." });
            }
            catch (KeyNotFoundException) { return Errore("Licenza non trovata.", 404); }
            catch (InvalidOperationException ex) { return Errore(ex.Message, 409); }
            catch (ArgumentException ex) { return Errore(ex.Message, 400); }
        });

        app.MapPost("/api/pagamenti/riconcilia", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            if (!await titolare(w, ctx, ct))
                return Errore("La riconciliazione la lancia il titolare del portale.", 403);
            // Unlike the customer routes, which send PagamentiSpenti, this answer carries the
            // Pagamenti service's own Spenti reason.
            if (!w.Pagamenti.Attivi) return Errore(w.Pagamenti.Spenti, 409);
            try
            {
                // Runs reconciliation on request and returns its counters and per-event outcomes.
                // A Stripe failure answers 502 with the exception message itself, without going
                // through ErroreDiStripe and its logged reference.
                var esito = await w.Pagamenti.RiconciliaAsync(ct);
                return Json(new { esito.Letti, esito.Nuovi, esito.Nostri, esito.Errori, esito.Dal, esito.Esiti });
            }
            catch (StripeException ex) { return Errore(ex.Message, 502); }
        });
    }
}
