/*
 * Exposes the customer portal's purchase endpoints and registers them on the web application
 * through Mappa. Every request first resolves the calling account through the chiedente callback,
 * or checks ownership through the titolare callback, before touching the Workbench. Sales data
 * comes from w.Commercio and payment operations from w.Pagamenti. Stripe failures are logged and
 * returned through ErroreDiStripe, so the page and the log share one reference. Amounts stay in
 * cents until E turns them into euros for the response.
 */
using System.Text.Json;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zalvoro.V2.Local;

/// <summary>Gli acquisti sul portale: il listino con i prezzi per conto, l'acquisto con Stripe,
/// lo stato di ogni acquisto, il recesso, la disdetta degli abbonamenti e, per il titolare,
/// lo stato dei pagamenti e la riconciliazione.</summary>
public static partial class AcquistiDelPortale
{
    /// <summary>Il tetto degli acquisti aperti per conto in un'ora: <c>POST /api/acquisti</c>
    /// apre una sessione Stripe a ogni chiamata.</summary>
    public const int AcquistiPerOra = 20;

    /// <summary>Il messaggio che gli endpoint danno quando i pagamenti online sono spenti:
    /// spiega, sulla pagina, il modo in cui si paga davvero, invece di lasciarla con un vuoto
    /// che sembra un errore.</summary>
    public const string PagamentiSpenti =
        "Per acquistare scrivici: ti mandiamo l'offerta, paghi con bonifico e la licenza compare qui.";

    /// <summary>Il messaggio quando manca l'indirizzo pubblico per i link di ritorno da Stripe.</summary>
    public const string IndirizzoNonConfigurato =
        "Il pagamento online non è disponibile in questo momento: riprova più tardi o scrivici.";

    /// <summary>
    /// Serializes with JsonOpts.Pretty and writes the result as text, so successful bodies follow
    /// those options rather than the framework's JSON settings that Errore uses through
    /// Results.Json.
    /// </summary>
    private static IResult Json(object o) => Results.Text(JsonSerializer.Serialize(o, JsonOpts.Pretty),
        "application/json");

    /// <summary>
    /// Every error body has the same shape, a single errore field, so the page can show any refusal
    /// the same way whatever the status code.
    /// </summary>
    private static IResult Errore(string testo, int stato) => Results.Json(new { errore = testo }, statusCode: stato);

    /// <summary>Centesimi in euro per il portale: la divisione in <c>decimal</c> per una potenza
    /// di dieci non accumula rumore, e il browser riceve già i due decimali giusti.</summary>
    private static decimal E(long centesimi) => centesimi / 100m;

    /// <summary>Un errore di Stripe: lo registra nei pagamenti, lo scrive nel log e dà alla
    /// pagina il riferimento da citare all'assistenza.</summary>
    private static IResult ErroreDiStripe(Workbench w, HttpContext ctx, string dove, StripeException ex)
    {
        // RegistraErrore produces the reference, and the log line and the response both carry it,
        // so a customer's quote can be matched to the logged Stripe message.
        var riferimento = w.Pagamenti.RegistraErrore(dove, ex.Message);
        ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Zalvoro.Pagamenti")
            .LogWarning("Stripe, {Dove} (riferimento {Riferimento}): {Motivo}", dove, riferimento, ex.Message);
        // 502 marks the failure as coming from the upstream payment service rather than from the
        // request.
        return Results.Json(new
        {
            errore = "Il pagamento non è partito: riprova fra qualche minuto o scrivici indicando il riferimento " + riferimento + ".",
            riferimento,
        }, statusCode: 502);
    }

    /// <summary>
    /// Endpoints must be registered before the app starts serving. chiedente returns the calling
    /// account or null, and null becomes 401 everywhere. titolare decides the owner-only routes
    /// asynchronously. indirizzoPubblico gives the base address for Stripe return links, and null
    /// becomes 503 where a link is needed.
    /// </summary>
    public static void Mappa(WebApplication app, Func<Workbench, HttpContext, Conto?> chiedente,
        Func<Workbench, HttpContext, CancellationToken, Task<bool>> titolare, Func<HttpContext, string?> indirizzoPubblico)
    {
        /// <summary>Recesso nativo: il pulsante nel pannello del cliente.</summary>
        app.MapPost("/api/acquisti/{id}/recesso", async (Workbench w, HttpContext ctx, string id, DichiarazioneDiRecesso r, CancellationToken ct) =>
        {
            // The account is resolved before the purchase lookup, so an anonymous caller always
            // gets 401 and never learns whether the id exists.
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            var acquisto = w.Commercio.Vendite.AcquistoPerId(id);
            // Stesso messaggio per acquisto di altri o inesistente: chi scandaglia gli
            // id non capisce quali esistono.
            if (acquisto is null || acquisto.ContoId != conto.ContoId) return Errore("Acquisto non trovato.", 404);
            // The confirmation is checked only after ownership, so a foreign or unknown id answers
            // 404 even without confirmation.
            if (!r.Conferma) return Errore("Conferma la dichiarazione di recesso.", 400);
            try
            {
                // The owner account ids are collected from all accounts with role titolare and
                // passed to the registration. An ArgumentException raised while registering or
                // notifying becomes a 400 with its own message.
                var ricevuta = w.Commercio.Recessi.Registra(acquisto, conto, r.Nome ?? "",
                    w.Commercio.Conti.Elenco().Where(c => c.Ruolo == "titolare").Select(c => c.ContoId));
                // Avviso immediato al titolare.
                await AvvisiDiServizioDelPortale.GiroAsync(w, ctx.RequestServices.GetRequiredService<IInvioEmail>(),
                    indirizzoPubblico(ctx), null, ct);
                // The owner notice is awaited before the receipt is returned, so the response only
                // arrives after that round has run. indirizzoPubblico may pass null to it here.
                return Json(ricevuta);
            }
            catch (ArgumentException ex) { return Errore(ex.Message, 400); }
        });

        // La ricevuta del recesso in testo semplice, solo per il conto che l'ha chiesto.
        app.MapGet("/api/acquisti/{id}/recesso", (Workbench w, HttpContext ctx, string id) =>
        {
            // Same access rule as the POST, but a foreign or missing withdrawal answers a bare 404
            // with no body, because this route returns plain text rather than JSON.
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            var r = w.Commercio.Recessi.Per(id);
            if (r is null || r.ContoId != conto.ContoId) return Results.NotFound();
            // The instant is written with the round-trip O format, so the receipt keeps the full
            // timestamp with its offset.
            return Results.Text(
                $"Ricevuta di recesso\n{r.Nome}\n{r.Email}\nAcquisto: {r.AcquistoId}\nProdotto: {r.Prodotto}\nRicevuta il: {r.RicevutaIl:O}\n{r.Dichiarazione}\nIl rimborso deve essere gestito dal titolare: questa ricevuta non conferma un pagamento.",
                "text/plain; charset=utf-8");
        });
        // Owner-only: the whole withdrawal register across all accounts.
        app.MapGet("/api/recessi", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            // A non-owner gets 403 here, not 401, because titolare answers only yes or no.
            if (!await titolare(w, ctx, ct)) return Errore("Solo il titolare legge il registro dei recessi.", 403);
            return Json(w.Commercio.Recessi.Elenco());
        });

        /// <summary>Lo stato di un acquisto, per la pagina che rientra da Checkout.
        /// <c>PagatoIl</c> compare quando il pagamento è confermato; <c>LicenzaId</c> quando la
        /// licenza è scritta.</summary>
        app.MapGet("/api/acquisti/{id}/stato", (Workbench w, HttpContext ctx, string id) =>
        {
            // La pagina lo rilegge dopo il rientro da Stripe: nessuna risposta in cache.
            ctx.Response.Headers.CacheControl = "no-store";
            // Cache-Control is set before the checks, so even the 401 and 404 answers are not
            // cached.
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            var a = w.Commercio.Vendite.AcquistoPerId(id);
            if (a is null || a.ContoId != conto.ContoId) return Errore("Acquisto non trovato.", 404);
            // Only these four fields go out, so polling never exposes the rest of the purchase.
            return Json(new { a.AcquistoId, a.Stato, a.PagatoIl, a.LicenzaId });
        });

        // Builds the price list for the caller, with prices, launch offers and VAT computed for
        // that specific account.
        app.MapGet("/api/acquisti/listino", (Workbench w, HttpContext ctx) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            var v = w.Commercio.Vendite;
            // ClienteDi may return null. titolareClienteRegistrato is true only for a registered
            // customer that is not a company.
            var cliente = w.Commercio.ClienteDi(conto.ContoId);
            // Il pagamento si offre solo se è attivo e ammesso per questo conto.
            var attivi = w.Pagamenti.Attivi && w.Pagamenti.Ammesso(conto);
            // A null refusal means the account may buy. Otherwise its Messaggio and Caso go to the
            // page as rifiuto and caso.
            var rifiutoDelConto = w.Commercio.PercheNonSiVende(conto.ContoId, "comprare");
            return Json(new
            {
                attivi,
                motivo = attivi ? null : PagamentiSpenti,
                clienteRegistrato = cliente is not null,
                titolareClienteRegistrato = cliente is not null && !cliente.Azienda,
                rifiuto = rifiutoDelConto?.Messaggio,
                caso = rifiutoDelConto?.Caso,
                listino = v.Listino.Versione,
                inizioLancio = v.Listino.FineLancio,
                bloccoMesi = v.Listino.BloccoMesi,
                /// <summary>Come la pagina può dire l'intervallo della riconciliazione:
                /// in secondi col webhook, in minuti senza.</summary>
                frequenzaRiconciliazione = w.Pagamenti.WebhookConfigurato ? "secondi" : "minuti",
                minutiRiconciliazione = w.Pagamenti.MinutiRiconciliazione,
                voci = v.Listino.Voci.Where(voce => voce.Vendibile && voce.NuoviAcquisti).Select(voce =>
                {
                    // Il prezzo è per cliente e per conto: il prezzo di lancio a chi può
                    // ancora averlo, il listino pieno agli altri.
                    var lancio = v.Lancio(conto.ContoId, voce);
                    // The quote is computed with the fixed argument 1 and with whether the launch
                    // price is still available to this account. So the commission block shows the
                    // launch amounts to eligible accounts and the full price to the others.
                    var quota = v.Prezzo(voce, 1, cliente, lancio.Disponibile);
                    // A refusal for the item itself. vendibile is its negation, and motivo carries
                    // the refusal so the page can explain a greyed-out item.
                    var rifiuto = w.Commercio.PercheNonSiVendeLaVoce(voce);
                    // Per un abbonamento Zalvoro l'assistenza parte dall'inizio del blocco del
                    // conto, se c'è; per il resto da oggi.
                    var inizio = voce.Prodotto == "Zalvoro" && voce.Abbonamento
                        ? v.InizioBlocco(conto.ContoId) ?? w.Clock.Now
                        : w.Clock.Now;
                    /// <summary>Una ricarica AI non è una licenza: non ha un termine di
                    /// assistenza da dire, e il campo resta null.</summary>
                    var assistitoFinoA = voce.RicaricaAi ? null : Vendite.FineAssistenza(inizio).ToString("MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    // prezzo is always the full list price of the item. The launch block is null
                    // when the item has no launch, and an empty Motivo becomes null. For example,
                    // Centesimi 1999 is sent as 19.99 and launch Centesimi 999 as 9.99.
                    return new
                    {
                        voce.Codice, voce.Prodotto, voce.Nome, voce.Descrizione, voce.Tipo,
                        voce.Intervallo, voce.Postazioni, voce.PostazioniMassime, voce.Moduli, voce.Edizione,
                        voce.AggiornamentiMesi, voce.TolleranzaGiorni, vendibile = rifiuto is null, motivo = rifiuto,
                        assistitoFinoA,
                        voce.Abbonamento, prezzo = E(voce.Centesimi),
                        lancio = voce.Lancio is null ? null : new { prezzo = E(voce.Lancio.Centesimi),
                            disponibile = lancio.Disponibile, aggiornamentiMesi = voce.Lancio.AggiornamentiMesi,
                            promoPrimoMese = voce.PromoPrimoMese, conBlocco = voce.LancioConBlocco, piene = lancio.Mesi,
                            bloccoDal = lancio.BloccoDal, bloccoFino = lancio.BloccoFino,
                            motivo = lancio.Motivo.Length > 0 ? lancio.Motivo : null },
                        // Gli importi della quota, con l'IVA del cliente e a prezzo pieno.
                        commissione = new { imponibile = E(quota.ImponibileCent),
                            ivaPct = quota.Iva.Aliquota, imposta = E(quota.ImpostaCent), totale = E(quota.TotaleCent),
                            imponibilePieno = E(quota.ImponibilePienoCent),
                            impostaPiena = E(quota.ImpostaPienaCent), totalePieno = E(quota.TotalePienoCent) },
                        automatica = quota.Iva.Automatica, motivoIva = quota.Iva.Motivo ?? quota.Iva.Annotazione,
                    };
                }).ToArray(),
            });
        });

        // The steps run in order: access, payments on, hourly limit, public address, VAT number
        // retry, then the Stripe session. Each early exit avoids the more costly steps after it.
        app.MapPost("/api/acquisti", async (Workbench w, HttpContext ctx, RichiestaAcquisto r, CancellationToken ct) =>
        {
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            // This checks only that payments are on. Whether they are allowed for this account is
            // not checked here.
            if (!w.Pagamenti.Attivi) return Errore(PagamentiSpenti, 409);
            /// <summary>Un tetto per conto: chi crea sessioni senza pagare lascia acquisti
            /// in stato <c>pending</c>.</summary>
            var limite = ctx.RequestServices.GetRequiredService<LimiteRichieste>();
            // The key is per account, so each account has its own window of AcquistiPerOra, which
            // is 20 per hour.
            var esito = limite.Chiedi("acquisti|" + conto.ContoId, AcquistiPerOra, TimeSpan.FromHours(1));
            if (!esito.Consentito)
            {
                // Retry-After is rounded up to whole seconds and is never below 1. For example, a
                // wait of 90.2 s gives 91, and a wait of 0.3 s or zero gives 1.
                ctx.Response.Headers.RetryAfter = Math.Max(1, (int)Math.Ceiling(esito.Attesa.TotalSeconds)).ToString();
                return Errore("Troppi acquisti aperti in un'ora da questo conto. Riprova più tardi.", 429);
            }
            // Checked before the session, because Stripe needs the return links built from this
            // base.
            var radice = indirizzoPubblico(ctx);
            if (radice is null) return Errore(IndirizzoNonConfigurato, 503);
            /// <summary>Partita IVA riprovata prima del prezzo.</summary>
            await AccettazioneDelPortale.RiprovaLaPartitaIvaAsync(w, ctx, conto.ContoId, ct);
            try
            {
                // The session URL is where the page sends the customer. The purchase id is what
                // the page polls later on the stato route.
                var (sessione, acquisto, quota) =
                    await w.Pagamenti.AcquistaAsync(conto, r.Codice, r.Postazioni, radice, ct);
                return Json(new
                {
                    sessioneId = sessione.Id, url = sessione.Url, acquistoId = acquisto.AcquistoId,
                    totale = E(quota.TotaleCent), promo = quota.Lancio,
                    messaggio = quota.Voce.RicaricaAi
                        ? "Il saldo AI e la fattura arrivano dopo il pagamento, con la conferma di Stripe."
                        : "La licenza e la fattura arrivano dopo il pagamento, con la conferma di Stripe.",
                });
            }
            /// <summary>403, non 409: non è un conflitto che si risolve riprovando, porta
            /// all'assistenza.</summary>
            catch (AcquistoNonAmmessoException ex) { return Errore(ex.Message, 403); }
            /// <summary>Una voce che non si vende: alla pagina va anche il caso del rifiuto.</summary>
            catch (VenditaNonAmmessaException ex)
            {
                // Unlike the other errors, the body adds caso next to errore, so the page can tell
                // the refusal case apart from the text.
                return Results.Json(new { errore = ex.Message, caso = ex.Rifiuto.Caso }, statusCode: 409);
            }
            catch (ArgumentException ex) { return Errore(ex.Message, 400); }
            /// <summary>Il riferimento di <c>ErroreDiStripe</c> è quello registrato nei
            /// pagamenti, da citare all'assistenza.</summary>
            catch (StripeException ex) { return ErroreDiStripe(w, ctx, "acquisto", ex); }
        });

        /// <summary>I propri acquisti, con lo stato e l'eventuale recesso di ciascuno, e i
        /// propri abbonamenti.</summary>
        app.MapGet("/api/acquisti", (Workbench w, HttpContext ctx) =>
        {
            // Lists the caller's purchases and subscriptions, each purchase with its withdrawal
            // and its end of free assistance.
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            var v = w.Commercio.Vendite;
            // portaleAperto needs both payments on and a Stripe customer for the account. Without
            // the customer there is no portal to open.
            return Json(new
            {
                pagamentiAttivi = w.Pagamenti.Attivi,
                portaleAperto = w.Pagamenti.Attivi && v.ClienteStripe(conto.ContoId) is not null,
                acquisti = v.AcquistiDi(conto.ContoId, 50).Select(a =>
                {
                    // Null when the purchase has no withdrawal. It is serialized as recesso: null.
                    var recesso = w.Commercio.Recessi.Per(a.AcquistoId);
                    /// <summary>Fine dell'assistenza gratuita di questo acquisto: dal pagamento o,
                    /// per un abbonamento Zalvoro, dall'inizio del blocco del conto. Null per le
                    /// ricariche AI e per gli acquisti non pagati.</summary>
                    var voce = v.Listino.Voce(a.Codice);
                    // Stays null unless the purchase is paid and is not an AI top-up.
                    string? assistito = null;
                    // A code missing from the price list gives a null voce. null != true is true,
                    // so a paid purchase of an unknown code still gets a date counted from its
                    // payment.
                    if (voce?.RicaricaAi != true && a.PagatoIl is DateTimeOffset pagato)
                    {
                        // For example, a paid Zalvoro subscription on an account with a block
                        // start counts from that start. Without a block start it falls back to the
                        // payment instant, and other items always count from payment.
                        var inizio = voce is not null && voce.Prodotto == "Zalvoro" && voce.Abbonamento
                            ? v.InizioBlocco(conto.ContoId) ?? pagato
                            : pagato;
                        assistito = Vendite.FineAssistenza(inizio).ToString("MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // The product name falls back to the raw code when the item is no longer in
                    // the price list.
                    return new { a.AcquistoId, a.Codice, prodotto = v.Listino.Voce(a.Codice)?.Nome ?? a.Codice,
                        a.Postazioni, recesso, totale = E(a.TotaleCent), a.Stato, a.CreatoIl, a.PagatoIl,
                        a.LicenzaId, a.Lancio,
                        assistito };
                }).ToArray(),
                abbonamenti = v.AbbonamentiDi(conto.ContoId).Select(a => AbbonamentoDelPortale(w, conto, a)).ToArray(),
            });
        });

        /// <summary>Disdetta di un abbonamento a fine periodo; con <c>Disdici</c> a <c>false</c>
        /// la disdetta si ritira. Senza il campo si disdice.</summary>
        app.MapPost("/api/abbonamenti/{id}/disdetta", async (Workbench w, HttpContext ctx, string id, RichiestaDisdetta r, CancellationToken ct) =>
        {
            // Cancels at period end, or withdraws the cancellation, for one of the caller's
            // subscriptions.
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            // Refused with the transfer message while payments are off, because the change goes
            // through Stripe.
            if (!w.Pagamenti.Attivi) return Errore(PagamentiSpenti, 409);
            try
            {
                // Disdici is nullable, so a missing field counts as true and the request cancels.
                // Only an explicit false withdraws the cancellation.
                var a = await w.Pagamenti.DisdettaAsync(conto, id, r.Disdici ?? true, ct);
                // The text shown follows the Disdetto state returned by the operation, not the
                // requested flag.
                return Json(new { a.AbbonamentoId, a.Disdetto, a.FinePeriodo,
                    esito = a.Disdetto ? "Disdetto: l'abbonamento finisce alla fine del periodo pagato e non si rinnova. Fino ad allora la licenza vale."
                                       : "Disdetta ritirata: l'abbonamento si rinnova come prima." });
            }
            catch (KeyNotFoundException) { return Errore("Abbonamento non trovato.", 404); }
            catch (ArgumentException ex) { return Errore(ex.Message, 400); }
            catch (StripeException ex) { return ErroreDiStripe(w, ctx, "disdetta", ex); }
        });

        /// <summary>Il portale clienti di Stripe, aperto con una sessione per il conto che lo
        /// chiede: senza pagamenti attivi la pagina riceve il motivo come per gli altri rifiuti.</summary>
        app.MapPost("/api/pagamenti/gestione", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            // Opens a Stripe customer portal session for the caller, with the same access, payment
            // and address gates as checkout.
            var conto = chiedente(w, ctx);
            if (conto is null) return Errore("Serve l'accesso.", 401);
            if (!w.Pagamenti.Attivi) return Errore(PagamentiSpenti, 409);
            var radice = indirizzoPubblico(ctx);
            if (radice is null) return Errore(IndirizzoNonConfigurato, 503);
            // Only the URL goes back. An ArgumentException becomes 400, and a Stripe error goes
            // through ErroreDiStripe with its own reference.
            try { return Json(new { url = await w.Pagamenti.PortaleClientiAsync(conto, radice, ct) }); }
            catch (ArgumentException ex) { return Errore(ex.Message, 400); }
            catch (StripeException ex) { return ErroreDiStripe(w, ctx, "portale clienti", ex); }
        });

        /// <summary>Una pagina per capire come stanno i pagamenti senza aprire la dashboard:
        /// modalità, webhook, cursore degli eventi, abbonamenti, fatture sospese, ultimi eventi,
        /// errori recenti e avvisi di rinnovo mandati. La legge solo il titolare.</summary>
        app.MapGet("/api/pagamenti/stato", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            // Owner-only health view of payments.
            if (!await titolare(w, ctx, ct))
                return Errore("Lo stato dei pagamenti lo legge il titolare del portale.", 403);
            var v = w.Commercio.Vendite;
            // The cursor setting is keyed by the current mode. A numeric value is read as Unix
            // seconds and sent as an instant, and a missing or non-numeric value gives null.
            var cursore = w.Commercio.Impostazioni.Leggi(w.Pagamenti.CursoreDellaModalita);
            return Json(new
            {
                // `Spenti` è la motivazione già pronta: lo stesso messaggio che legge chi
                // vuole comprare, senza una seconda formulazione.
                attivi = w.Pagamenti.Attivi,
                modalita = w.Pagamenti.Attivi ? (w.Pagamenti.InProva ? "test" : "live") : "spento",
                spiegazione = w.Pagamenti.Spenti,
                webhook = w.Pagamenti.WebhookConfigurato,
                listino = v.Listino.Versione,
                cursore = long.TryParse(cursore, out var c)
                    ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeSeconds(c) : null,
                abbonamentiInRosso = v.AbbonamentiDi(null).Count,
                acquistiInAperto = w.Commercio.Fatture.Sospese(true).Count,
                eventi = v.UltimiEventi(50, true).Select(e => new { e.Id, e.Tipo, e.Quando, e.Esito, e.Modalita, e.Elaborato }).ToArray(),
                errori = w.Pagamenti.ErroriRecenti.Select(e => new { e.Riferimento, e.Quando, e.Dove, e.Motivo }).ToArray(),
                rinnovi = w.Commercio.AvvisiDiRinnovo.Mandati(AcquistiPerOra)
                    .Select(x => new { id = x.Item1, inviatoIl = x.Item2, tipo = x.Item3, scadenza = x.Item4, esito = x.Item5 }).ToArray(),
            });
        });

        /// <summary>La riconciliazione su richiesta: chi ha appena pagato e non vede la licenza
        /// non deve aspettare che passino i minuti.</summary>
        app.MapPost("/api/pagamenti/riconcilia", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            // Owner-only manual reconciliation.
            if (!await titolare(w, ctx, ct))
                return Errore("La riconciliazione la lancia il titolare del portale.", 403);
            // Refused with the payment service's own off explanation, the same text the status
            // view shows.
            if (!w.Pagamenti.Attivi) return Errore(w.Pagamenti.Spenti, 409);
            try
            {
                // Awaited in the request, so the owner gets the counts and outcomes of this run
                // directly.
                var r = await w.Pagamenti.RiconciliaAsync(ct);
                return Json(new { r.Letti, r.Nuovi, r.Nostri, r.Errori, r.Dal, r.Esiti });
            }
            catch (StripeException ex) { return Errore(ex.Message, 502); }
        });
    }
}
