/*
 * Opens hosted Stripe checkout pages for licence purchases, applies Stripe events to the sales
 * ledger, and replays recent events so that missed notifications still take effect. A purchase
 * runs through eligibility and VAT checks, then takes per-customer semaphores. Under those locks
 * it settles the launch price, fetches catalogue ids and opens a session bound to a new purchase
 * record. Incoming notifications pass signature, mode and JSON checks in AvvisoAsync before
 * ElaboraAsync skips known events, enriches new ones through RisolviAsync, applies them and closes
 * subscriptions the ledger asks to close. RiconciliaAsync lists events from a stored cursor,
 * rewrites events from other API versions into the pinned one, feeds them to ElaboraAsync in
 * creation order and moves the cursor no further than the first failure.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

// La riscossione delle licenze Zalvoro. La carta resta su Stripe: la pagina di
// pagamento è Stripe Checkout, ospitata, e il sito non raccoglie nessun dato di
// carta. L'avviso di Stripe conferma il pagamento; la riconciliazione riprende gli
// avvisi persi.
public sealed class PagamentiStripe
{
    // Un oggetto HttpClient per chiamata aprirebbe una connessione per ciascuna e le
    // lascerebbe in TIME_WAIT: dopo un po' finiscono le porte e nessuna chiamata a
    // Stripe parte più.
    private static readonly System.Net.Http.HttpClient Condiviso =
        new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Gives access to the sales ledger, accounts, settings, customer data and AI balance; every
    /// decision on prices, events and cursors goes through it.
    /// </summary>
    private Commercio commercio;
    private IClock orologio;
    /// <summary>
    /// Handed to every StripeApi built by Api(); RegistraErrore also uses it to mask the key inside
    /// logged messages.
    /// </summary>
    private string _chiave;
    /// <summary>
    /// Checked by FirmaStripe.Verifica on every notification; a blank value makes
    /// WebhookConfigurato false.
    /// </summary>
    private string _segretoWebhook;
    /// <summary>
    /// Live flag: it picks the cursor key and the livemode events must match, lifts the test-mode
    /// purchase restriction, and refuses credit top-ups.
    /// </summary>
    private bool _produzione;
    /// <summary>
    /// A factory rather than a client, so PerLeProve can replace it; Api() calls it each time a
    /// StripeApi is built.
    /// </summary>
    private Func<System.Net.Http.HttpClient> _http = () => Condiviso;
    /// <summary>
    /// Newest entry first, trimmed to 50, and always accessed under a lock on the list itself.
    /// </summary>
    private readonly LinkedList<ErroreStripe> _errori;
    /// <summary>
    /// One single-slot semaphore per gate key ("conto:", "piva:" or "cf:" plus a value), created on
    /// first use and kept for later purchases.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _porte;

    /// <summary>
    /// Settings key under which the reconciliation cursor is stored as Unix seconds; live mode
    /// appends ".live" to it.
    /// </summary>
    public const string ChiaveCursore = "stripe.riconciliazione";

    /// <summary>Nelle prove il backend Stripe è una spina: niente rete.</summary>
    public void PerLeProve(Func<System.Net.Http.HttpClient> http) => _http = http;
    public PagamentiStripe(Commercio commercio, IClock orologio, string chiave,
                           string segretoWebhook, bool produzione = false, string? indirizzo = null)
    {
        this.commercio = commercio; this.orologio = orologio;
        _chiave = chiave; _segretoWebhook = segretoWebhook; _produzione = produzione;
        _indirizzo = string.IsNullOrWhiteSpace(indirizzo) ? StripeApi.BaseUrlPredefinito : indirizzo.Trim();
        _errori = new LinkedList<ErroreStripe>();
        _porte = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
    }

    // In produzione il cursore ha il suo nome, così passare da una modalità
    // all'altra non sgambetta il cursore dell'altra.
    public string CursoreDellaModalita => _produzione ? ChiaveCursore + ".live" : ChiaveCursore;

    /// <summary>
    /// Non-null when StripeApi refuses the key for the configured mode. Most public entry points
    /// throw it as a StripeException, while AvvisoAsync answers 503 in live mode instead.
    /// </summary>
    public string? Spenti => StripeApi.ChiaveRifiutata(_chiave, _produzione);
    public bool Attivi => Spenti is null;
    // Senza segreto di firma un avviso non è verificabile: il portale lo rifiuta
    // anziché crederci.
    public bool WebhookConfigurato => !string.IsNullOrWhiteSpace(_segretoWebhook);

    /// <summary>I conti che in prova possono comprare, oltre al titolare.</summary>
    public IReadOnlySet<string> ContiDiProva { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public int MinutiRiconciliazione { get; set; }

    // In prova compra solo il titolare o un conto dell'insieme.
    public bool InProva => Attivi && !_produzione;
    /// <summary>
    /// Outside test mode every account passes. In test mode only the "titolare" role passes, or an
    /// account whose trimmed email is in ContiDiProva, compared without regard to case.
    /// </summary>
    public bool Ammesso(Conto conto) => !InProva
        || conto.Ruolo == "titolare" || ContiDiProva.Contains(conto.Email.Trim());

    /// <summary>
    /// A fresh wrapper on every call, over whatever client _http returns, against the v1 REST base.
    /// </summary>
    private StripeApi Api() => new(_http(), _chiave, _indirizzo, _produzione);

    /// <summary>L'indirizzo dell'API di Stripe (Zalvoro:Stripe:Indirizzo), predefinito quello di Stripe.</summary>
    private readonly string _indirizzo;

    /// <summary>
    /// The catalogue resolves Stripe ids (prices, launch prices, tax rates, coupons, portal
    /// configuration) for items in the ledger's price list.
    /// </summary>
    private CatalogoStripe Catalogo() => new(Api(), commercio.Vendite.Listino);

    // Registro degli errori di Stripe: al cliente va solo il riferimento, il motivo
    // resta nel registro.
    public string RegistraErrore(string dove, string motivo)
    {
        // Four random bytes become eight upper-case hex digits after "P-"; only this reference
        // reaches the customer.
        var riferimento = "P-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        // La chiave di Stripe entra nella richiesta HTTP: se il trasporto fallisce la
        // riga di errore può riportarla. Nel registro non entra.
        var sicura = _chiave is { Length: > 0 } k ? motivo.Replace(k, "[chiave]", StringComparison.Ordinal) : motivo;
        // The list is read by ErroriRecenti and written from concurrent requests, so both sides
        // lock on it.
        lock (_errori)
        {
            _errori.AddFirst(new ErroreStripe(riferimento, orologio.Now, dove, sicura));
            while (_errori.Count > 50) _errori.RemoveLast();
        }
        return riferimento;
    }

    /// <summary>
    /// Returns a snapshot copy taken under the lock, newest first, so callers never enumerate the
    /// live list.
    /// </summary>
    public IReadOnlyList<ErroreStripe> ErroriRecenti { get { lock (_errori) return [.. _errori]; } }

    // La prima riconciliazione, senza cursore, guarda indietro di tre giorni.
    public static readonly TimeSpan PrimaFinestra = TimeSpan.FromDays(3);
    // Le pagine di pagamento scadono un'ora dopo essere aperte; Stripe non accetta
    // una scadenza a meno di 30 minuti.
    public static readonly TimeSpan DurataPagina = TimeSpan.FromHours(1);
    /// <summary>
    /// One minute above Stripe's 30-minute floor, so the time taken to compute the expiry and send
    /// the request cannot push a page under it.
    /// </summary>
    public static readonly TimeSpan DurataMinimaPagina = TimeSpan.FromMinutes(31);
    // Ogni riconciliazione riparte un'ora prima del cursore.
    public static readonly TimeSpan Sovrapposizione = TimeSpan.FromHours(1);
    // Stripe conserva gli eventi per trenta giorni: più indietro non si legge.
    public static readonly TimeSpan ConservazioneEventi = TimeSpan.FromDays(29);

    // --- acquisto ---

    public async Task<(SessionePagamento sessione, Acquisto acquisto, PrezzoVendita prezzo)> AcquistaAsync(
        Conto conto, string codice, int? postazioni, string radice, CancellationToken ct = default)
    {
        // Checks run from the cheapest to the costliest, all before any Stripe call: key,
        // test-mode admission, account block, price list, the item's own rule, AI prerequisite,
        // seat count and VAT.
        if (Spenti is { } motivo) throw new StripeException(motivo);
        if (!Ammesso(conto))
            throw new AcquistoNonAmmessoException(
                "Per acquistare scrivici: ti mandiamo l'offerta, paghi con bonifico e la licenza compare nell'area riservata.");
        if (commercio.PercheNonSiVende(conto.ContoId, "comprare") is { } rifiuto)
            throw new VenditaNonAmmessaException(rifiuto);
        var v = commercio.Vendite;
        var voce = v.Listino.Voce(codice) ?? throw new ArgumentException(
            $"«{codice}» non è nel listino. Disponibili: {string.Join(", ", v.Listino.Voci.Where(x => x.Vendibile && x.NuoviAcquisti).Select(x => x.Codice))}.");
        if (commercio.PercheNonSiVendeLaVoce(voce) is { } fuoriProposta)
            throw new ArgumentException(fuoriProposta);
        // Senza abbonamento Zalvoro pagato le ricariche non partono: la ricarica compra
        // crediti, e i crediti in un conto senza Zalvoro non hanno a chi servire.
        if (voce.RicaricaAi && !commercio.SaldoAi.HaAbbonamentoZalvoroPagatoAttivo(conto.ContoId))
            throw new ArgumentException(
                "Per ricaricare il saldo AI serve un abbonamento Zalvoro attivo.");
        // Gli abbonamenti si comprano da 1 al massimo di postazioni della voce.
        var quante = postazioni ?? 1;
        // For a subscription with PostazioniMassime 5, a null count becomes 1 and passes, while 0
        // or 6 are refused; other items skip this bound.
        if (voce.Abbonamento && (quante < 1 || quante > voce.PostazioniMassime))
            throw new ArgumentException($"Da qui si comprano da 1 a {voce.PostazioniMassime} postazioni per volta. Per di più, scrivici.");
        var cliente = commercio.ClienteDi(conto.ContoId);
        // The price is computed here only to read its VAT decision, and it is computed again under
        // the locks once the launch price is known.
        var iva = v.Prezzo(voce, quante, cliente, false).Iva;
        if (!iva.Automatica)
            throw new ArgumentException(iva.Motivo ?? "L'IVA di questa vendita non si può determinare: la vendita non parte.");

        // Creation time of the oldest launch page already paid; it is passed back into Lancio so
        // that a paid page counts toward the account's launch.
        DateTimeOffset? inSospeso = null;
        // Due acquisti sullo stesso conto, o sulla stessa partita IVA o lo stesso
        // codice fiscale, non passano insieme: chi legge prima di scrivere lascerebbe
        // entrambi a prezzo di lancio. Un lucchetto per porta, preso sempre nello
        // stesso ordine.
        var porte = new List<string> { "conto:" + conto.ContoId };
        if (cliente is not null)
        {
            // Only letters and digits are kept, in upper case, so "ab-12 34.56" and "AB123456"
            // fall on the same gate.
            var piva = new string((cliente.PartitaIva ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            var cf = new string((cliente.CodiceFiscale ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            // Codes shorter than eight characters get no gate. A tax code equal to the VAT number
            // is not added again, because waiting twice on the same single-slot semaphore would
            // never return.
            if (piva.Length >= 8) porte.Add("piva:" + piva);
            if (cf.Length >= 8 && cf != piva) porte.Add("cf:" + cf);
        }
        // An ordinal sort gives every caller the same acquisition order, so two purchases sharing
        // two gates cannot each hold one and wait for the other.
        porte.Sort(StringComparer.Ordinal);
        var acquisite = new List<SemaphoreSlim>(porte.Count);
        try
        {
            foreach (var porta in porte)
            {
                // The semaphore joins acquisite only after WaitAsync completes, so a cancellation
                // while waiting releases only the gates actually held.
                var m = _porte.GetOrAdd(porta, static _ => new SemaphoreSlim(1, 1));
                await m.WaitAsync(ct);
                acquisite.Add(m);
            }
            var api = Api();
            // Launch availability is read only after the gates are held, so a concurrent purchase
            // for the same customer has already finished writing.
            var lancio = v.Lancio(conto.ContoId, voce);
            // Prima le pagine a prezzo di lancio ancora aperte: si chiudono, e una già
            // pagata conta per il lancio del conto.
            if (lancio.Disponibile && voce.LancioConBlocco)
            {
                // Runs only when launch pricing is still available and the item blocks on launch
                // pages; it expires this account's open launch pages and reports the oldest one
                // that was paid.
                if (await PagineConLancioAsync(conto, api, ct, voce.PromoPrimoMese) is { } sospeso)
                {
                    inSospeso = sospeso;
                    lancio = v.Lancio(conto.ContoId, voce, sospeso);
                }
            }
            // La pagina dura un'ora; a prezzo di lancio non oltre la fine del lancio, e
            // se fino ad allora resta meno del minimo il prezzo è quello di dopo.
            var scade = orologio.Now + DurataPagina;
            // With the clock at 10:00 and the launch ending at 10:40, the page would expire at
            // 11:00, but it expires at 10:40 because 40 minutes is not below 31. If the launch
            // ends at 10:20, only 20 minutes remain, so the price is recomputed as of one second
            // after the end.
            if (!voce.PromoPrimoMese && lancio.Disponibile
                && v.Listino.FineLancio is { } finePrezzo && v.Listino.LancioAperto(orologio.Now) && scade > finePrezzo)
            {
                if (finePrezzo - orologio.Now >= DurataMinimaPagina) scade = finePrezzo;
                else lancio = v.Lancio(conto.ContoId, voce, inSospeso, finePrezzo.AddSeconds(1));
            }
            // Il prezzo di lancio vale per un numero limitato di postazioni: le altre si
            // comprano a parte, a listino.
            if (lancio.Disponibile && lancio.PostazioniMassime > 0 && quante > lancio.PostazioniMassime)
                throw new ArgumentException(
                    $"Il prezzo di lancio resta per {lancio.PostazioniMassime} postazion" +
                    $"{(lancio.PostazioniMassime == 1 ? "e" : "i")}, " +
                    $"quelle attivate entro il {Vendite.Giorno((DateTimeOffset)v.Listino.FineLancio!)}: " +
                    "compra quelle in questo acquisto e le altre, a listino, in un acquisto a parte.");
            // The final price carries the launch flag; its seat count is what goes on the line
            // item and in the metadata.
            var prezzo = v.Prezzo(voce, quante, cliente, lancio.Disponibile);
            var catalogo = Catalogo();
            // A one-time launch purchase uses its own Stripe launch price, while subscriptions
            // keep the list price and get the discount through the coupon below; the third tuple
            // element is the Stripe id.
            var (_, _, prezzoId) = prezzo.Lancio && !voce.Abbonamento
                ? await catalogo.PrezzoLancioAsync(voce, false, ct)
                : await catalogo.PrezzoAsync(voce, false, ct);
            // Solo l'aliquota ordinaria ha la sua aliquota su Stripe: le altre fermano
            // la vendita.
            string? aliquota = null;
            // A zero rate adds no tax rate to the line; only a positive rate needs a Stripe tax
            // rate, and only 22 has one.
            if (prezzo.Iva.Aliquota > 0)
            {
                if (prezzo.Iva.Aliquota != 22m)
                    throw new ArgumentException($"Aliquota del {prezzo.Iva.Aliquota:0.##}% non prevista: la vendita non parte.");
                aliquota = (await catalogo.AliquotaAsync(prezzo.Iva.Aliquota, false, ct)).Item3;
            }
            // Per gli abbonamenti il prezzo di lancio passa da un coupon sui mesi del lancio.
            string? coupon = null;
            // The coupon depends on the seat count and the launch months, so the catalogue
            // resolves a coupon for that combination.
            if (prezzo.Lancio && voce.Abbonamento)
                coupon = (await catalogo.CouponAsync(voce, prezzo.Postazioni, lancio.Mesi, ct)).Item3;
            // The Stripe customer is resolved before the purchase record exists, so a failure here
            // leaves no record behind.
            var customer = await ClienteStripeAsync(conto, cliente, ct);
            // The record is created before the session so that its id can go into the return URLs,
            // the metadata and the idempotency key.
            var acquisto = v.NuovoAcquisto(conto.ContoId, prezzo);
            var dati = new List<KeyValuePair<string, string>>
            {
                new("mode", voce.Abbonamento ? "subscription" : "payment"),
                new("customer", customer),
                new("client_reference_id", conto.ContoId),
                new("success_url", radice + "/?acquisto=ok&riferimento=" + acquisto.AcquistoId),
                new("cancel_url", radice + "/?acquisto=annullato&riferimento=" + acquisto.AcquistoId),
                new("expires_at", scade.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)),
                new("locale", "it"),
                new("payment_method_types[0]", "card"),
                new("adaptive_pricing[enabled]", "false"),
                new("line_items[0][price]", prezzoId),
                new("line_items[0][quantity]", prezzo.Postazioni.ToString(CultureInfo.InvariantCulture)),
            };
            if (aliquota is not null)
                dati.Add(new("line_items[0][tax_rates][0]", aliquota));
            if (coupon is not null)
                dati.Add(new("discounts[0][coupon]", coupon));
            // Each metadata pair is written twice: once on the session, and once on the
            // subscription or payment that outlives it.
            foreach (var (chiave, valore) in new Dictionary<string, string>
                { ["app"] = "zalvoro-v2", ["acquisto"] = acquisto.AcquistoId,
                  ["contoId"] = conto.ContoId, ["codice"] = voce.Codice,
                  ["postazioni"] = prezzo.Postazioni.ToString(CultureInfo.InvariantCulture) })
            {
                dati.Add(new("metadata[" + chiave + "]", valore));
                // I metadata della sessione non passano alla sottoscrizione (né al
                // pagamento), e senza questi il primo rinnovo non saprebbe che licenza
                // firmare.
                dati.Add(new((voce.Abbonamento ? "subscription_data[metadata][" : "payment_intent_data[metadata][")
                    + chiave + "]", valore));
            }
            // The idempotency key derives from the purchase id, so a repeated POST for this same
            // purchase returns the same session instead of opening a second one.
            var sessione = await api.PostAsync("/checkout/sessions", dati,
                StripeApi.Idempotenza("zalvoro-v2", "acquisto", acquisto.AcquistoId), ct);
            var id = Vendite.S(sessione, "id");
            var indirizzo = Vendite.S(sessione, "url");
            // Without an id the session cannot be bound, and without a URL the customer has
            // nowhere to go, so either gap stops the purchase before LegaSessione.
            if (id is null || indirizzo is null)
                throw new StripeException("Risposta di Stripe senza identificativo o indirizzo di pagamento.");
            // Binding the session id to the purchase is what later lets PagineConLancioAsync, and
            // the events from this session, find the record.
            v.LegaSessione(acquisto.AcquistoId, id);
            return (new(id, indirizzo), acquisto, prezzo);
        }
        finally
        {
            // Releases run in reverse order of acquisition and only over semaphores actually
            // acquired, even when an exception or cancellation ends the purchase early.
            for (var i = acquisite.Count - 1; i >= 0; i--) acquisite[i].Release();
        }
    }

    // Chiude le pagine a prezzo di lancio ancora aperte del conto e dice da quando ce
    // n'è una pagata.
    private async Task<DateTimeOffset?> PagineConLancioAsync(Conto conto, StripeApi api, CancellationToken ct, bool primoMese = false)
    {
        var v = commercio.Vendite;
        DateTimeOffset? pagata = null;
        // The ledger supplies the account's open launch purchases; primoMese selects the
        // first-month promotion set instead of the launch-blocking one.
        foreach (var x in v.AcquistiApertiConLancio(conto.ContoId, primoMese))
        {
            var voce = v.Listino.Voce(x.Codice);
            // Only subscription items of the main product count here; every other item is skipped
            // untouched.
            if (voce is not { Abbonamento: true, Prodotto: "Zalvoro" }) continue;
            if (!primoMese && !voce.LancioConBlocco) continue;
            // A purchase with no session id never reached Stripe, so it is marked abandoned
            // without any call.
            if (x.SessioneId.Length == 0) { v.SegnaAbbandonato(x.AcquistoId); continue; }
            var porta = "/checkout/sessions/" + Uri.EscapeDataString(x.SessioneId);
            var stato = Vendite.S(await api.GetAsync(porta, null, ct), "status");
            // Una pagina ancora aperta si fa scadere subito.
            if (stato == "open")
            {
                // If expiring fails with 400, the status is read again, so a page that closed in
                // between is judged by its real state.
                try { stato = Vendite.S(await api.PostAsync(porta + "/expire", [], null, ct), "status"); }
                catch (StripeException e) when (e.Stato == 400) { stato = Vendite.S(await api.GetAsync(porta, null, ct), "status"); }
            }
            if (stato == "complete")
            {
                // Conta la pagata più vecchia.
                if (pagata is null || x.CreatoIl < pagata.Value) pagata = x.CreatoIl;
                continue;
            }
            // Una pagina né pagata né scaduta ferma l'acquisto del primo mese.
            if (stato == "expired") v.SegnaAbbandonato(x.AcquistoId);
            else if (primoMese) throw new StripeException("La pagina precedente non è stata chiusa: riprova dopo la conferma del pagamento.");
        }
        return pagata;
    }

    private async Task<string> ClienteStripeAsync(Conto conto, DatiCliente? dati, CancellationToken ct)
    {
        // An account reuses its recorded Stripe customer, so only its first payment creates one.
        var gia = commercio.Vendite.ClienteStripe(conto.ContoId);
        if (gia != null) return gia;
        var form = new List<KeyValuePair<string, string>>
        {
            new("email", conto.Email),
            new("preferred_locales[0]", "it"),
            new("metadata[app]", "zalvoro-v2"),
            new("metadata[contoId]", conto.ContoId),
        };
        if (dati?.Denominazione is { Length: > 0 } nome) form.Add(new("name", nome));
        // Keyed on the account id, so two concurrent first purchases for one account send the same
        // idempotent request and get the same customer back.
        var cliente = Vendite.S(await Api().PostAsync("/customers", form,
            StripeApi.Idempotenza("zalvoro-v2", "cliente", conto.ContoId), ct), "id")
            ?? throw new StripeException("Risposta di Stripe senza identificativo del cliente.");
        commercio.Vendite.RegistraClienteStripe(conto.ContoId, cliente);
        // Returns what the ledger holds after registering, falling back to the id just received.
        return commercio.Vendite.ClienteStripe(conto.ContoId) ?? cliente;
    }

    // --- portale Stripe: dove si gestiscono gli abbonamenti ---

    // Metodi di pagamento, fatture e disdetta stanno tutti sul portale clienti,
    // mantenuto da Stripe. Il conto deve avere già una relazione con Stripe.
    public async Task<string> PortaleClientiAsync(Conto conto, string radice, CancellationToken ct = default)
    {
        if (Spenti is { } motivo) throw new StripeException(motivo);
        // The portal needs an existing Stripe customer, which exists only after the account's
        // first checkout.
        var cliente = commercio.Vendite.ClienteStripe(conto.ContoId)
            ?? throw new ArgumentException("Nessun pagamento fatto da questo conto: non c'è niente da gestire su Stripe.");
        // The portal configuration comes from the catalogue, so every session uses the same one.
        var configurazione = (await Catalogo().ConfigurazionePortaleAsync(false, ct)).Item3;
        return Vendite.S(await Api().PostAsync("/billing_portal/sessions",
            [new("customer", cliente), new("configuration", configurazione),
             new("return_url", radice + "/?pagamenti=tornato"), new("locale", "it")], null, ct), "url")
            ?? throw new StripeException("Risposta di Stripe senza indirizzo del portale clienti.");
    }

    /// <summary>La disdetta di un abbonamento a fine periodo, o il ripensamento:
    /// Stripe smette o riprende di rinnovarlo.</summary>
    public async Task<Abbonamento> DisdettaAsync(Conto conto, string abbonamentoId, bool disdici, CancellationToken ct = default)
    {
        if (Spenti is { } motivo) throw new StripeException(motivo);
        var dati = commercio.Vendite.AbbonamentoPerId(abbonamentoId);
        // An id that belongs to another account gets the same not-found answer as an unknown id.
        if (dati is null || dati.ContoId != conto.ContoId) throw new KeyNotFoundException("Abbonamento non trovato.");
        if (dati.Stato == "canceled") throw new ArgumentException("L'abbonamento è già terminato.");
        // Only cancel_at_period_end changes: true stops renewal at the period end, false undoes a
        // pending stop.
        var t = await Api().PostAsync("/subscriptions/" + Uri.EscapeDataString(abbonamentoId),
            [new("cancel_at_period_end", disdici ? "true" : "false")], null, ct);
        DateTimeOffset? periodoFine = null;
        // The period end comes from the current_period_end of the subscription's items; with
        // several items the last one read wins.
        if (t.TryGetProperty("items", out var items) && items.TryGetProperty("data", out var voci)
            && voci.ValueKind == JsonValueKind.Array)
            foreach (var v in voci.EnumerateArray())
                if (Vendite.L(v, "current_period_end") is { } fine)
                    periodoFine = DateTimeOffset.FromUnixTimeSeconds(fine);
        // The flag saved is the one Stripe reports back, not the one requested, so the ledger
        // mirrors Stripe.
        var rinnovoAlBordo = t.TryGetProperty("cancel_at_period_end", out var c) && c.ValueKind == JsonValueKind.True;
        commercio.Vendite.SegnaDisdetta(abbonamentoId, rinnovoAlBordo, periodoFine);
        // Re-read from the ledger so the caller sees the record as SegnaDisdetta left it.
        return commercio.Vendite.AbbonamentoPerId(abbonamentoId)!;
    }

    // --- avviso di Stripe ---

    public async Task<(int stato, string esito)> AvvisoAsync(
        string corpo, string? firma, CancellationToken ct = default)
    {
        // The signature is checked against the raw body before anything is parsed; any mismatch,
        // or a blank secret, answers 400 with the reason.
        if (!FirmaStripe.Verifica(corpo, firma, _segretoWebhook, orologio.Now, out var perche))
            return (400, perche!);
        // In produzione con una chiave non accettata non si elabora nulla: Stripe
        // rimanda l'avviso.
        if (_produzione && Attivi is false) return (503, "Configurazione Stripe live incompleta: avviso da riprovare.");
        JsonElement evento;
        // Cloning lets the element outlive the document, which the using block disposes right
        // away.
        try { using (var documento = JsonDocument.Parse(corpo)) evento = documento.RootElement.Clone(); }
        catch (JsonException) { return (400, "Avviso illeggibile: non è JSON valido."); }
        try
        {
            // With an inactive key in test mode, events are still applied with no Api, so
            // RisolviAsync is skipped and nothing is read back from Stripe.
            var esito = await ElaboraAsync(evento, "avviso", Attivi ? Api() : null, ct);
            // A refused event answers 400 rather than a retryable status.
            return (esito.Accettato ? 200 : 400, esito.Esito);
        }
        catch (StripeException d)
        {
            // Non 200: Stripe lo rimanda, e la riconciliazione lo riprende.
            var rif = RegistraErrore("avviso", d.Message);
            // Only the reference is returned; the Stripe message stays in the error log.
            return (503, "Evento non elaborato: Stripe non ha risposto a una domanda che serviva " +
                "(riferimento " + rif + "). Stripe lo rimanda, e la riconciliazione lo riprende.");
        }
    }

    // Un evento già visto non si elabora due volte: Stripe rimanda gli stessi avvisi
    // finché non ottiene un 200, e in più la riconciliazione li rilegge tutti.
    public async Task<EsitoEvento> ElaboraAsync(JsonElement evento, string via,
        StripeApi? api, CancellationToken ct = default)
    {
        var v = commercio.Vendite;
        var id = Vendite.S(evento, "id");
        var tipo = Vendite.S(evento, "type");
        // Both fields are needed: the id makes events unique and the type decides how one is
        // handled.
        if (id is null || tipo is null) return new EsitoEvento(false, false, false, "Evento senza identificativo o tipo.", null, null);
        // An event whose livemode differs from the configured mode is refused before anything is
        // recorded.
        if (!StripeApi.EventoNellaModalita(evento, _produzione))
            return new EsitoEvento(false, false, false, "Evento Stripe rifiutato: livemode non corrisponde alla modalità test/produzione configurata.", null, null);
        // I crediti AI: sessione one-time con l'importo nei metadata. Riceverla due
        // volte non deve registrarla due volte.
        if (tipo == "checkout.session.completed" && !Vendite.DiUnAcquisto(evento))
        {
            // Whether the event was seen is read once, before anything is written, so the same
            // flag drives both the record and the reply.
            var giaV = v.EventoGiaElaborato(id);
            var obj = evento.TryGetProperty("data", out var dat) && dat.TryGetProperty("object", out var o) ? o : default;
            var cid = obj.ValueKind == JsonValueKind.Object ? Vendite.S(obj, "metadata", "contoId") : null;
            // A top-up must carry the app tag, a non-empty credit amount and an account id that
            // exists; anything else falls to the no-effect branch.
            var conto = obj.ValueKind == JsonValueKind.Object
                        && Vendite.S(obj, "metadata", "app") == "zalvoro-v2"
                        && Vendite.S(obj, "metadata", "crediti") is { Length: > 0 }
                        && cid is { Length: > 0 }
                        && commercio.Conti.PerId(cid) is not null;
            if (!conto)
            {
                // Foreign sessions are still recorded and accepted, so Stripe stops resending them
                // and reconciliation skips them.
                if (!giaV) v.RegistraEvento(id, tipo, Vendite.L(evento, "created") ?? 0, via, false,
                                "Sessione che non è una ricarica di un conto di questo portale (non è di Zalvoro): nessun effetto.");
                return new EsitoEvento(true, false, giaV, giaV ? "Evento già elaborato." : "Sessione che non è una ricarica di un conto di questo portale (non è di Zalvoro): nessun effetto.", null, null);
            }
            // In production a top-up is refused as not accepted, so the notification answers 400.
            if (_produzione) return new EsitoEvento(false, false, false, "Le ricariche di crediti non sono abilitate in produzione.", null, null);
            string nuovo;
            commercio.AccreditaDaAvviso(evento.GetRawText(), out nuovo);
            if (!giaV) { v.RegistraEvento(id, tipo, Vendite.L(evento, "created") ?? 0, via, true, nuovo); }
            return new EsitoEvento(true, true, giaV, nuovo, null, null);
        }
        // A known event is passed to Applica without resolved data, and its result is the reply.
        if (v.EventoGiaElaborato(id)) return v.Applica(evento, via, null, _produzione);
        DatiRisolti? risolti;
        // Resolving calls Stripe; with no Api the event is applied only from its own contents.
        try { risolti = api is null ? null : await RisolviAsync(evento, tipo, api, ct); }
        catch (StripeException d) when (Vendite.DiContestazione(tipo) && PermessoMancante(d))
        {
            // Le contestazioni hanno il loro permesso: senza, l'evento si registra
            // senza rileggerlo.
            RegistraErrore("contestazione", d.Message);
            // The dispute is recorded as not read back, so a key without the dispute permission
            // still records disputes.
            return v.RegistraContestazioneNonRiletta(evento, via, _produzione);
        }
        var esito = v.Applica(evento, via, risolti, _produzione);
        var perChiudere = esito.AbbonamentoDaChiudere;
        // A closing is requested by the ledger, for example after a refund, and runs only when an
        // Api is present.
        if (perChiudere != null && api != null)
        {
            // The note from the closing is added to a copy of the result, with the original
            // outcome text first.
            var fatto = esito with { };
            var vecchio = esito.Esito;
            var nota = await ChiudiAbbonamentoAsync(api, perChiudere, esito.PercheChiudere, ct);
            fatto = fatto with { Esito = vecchio + " " + nota };
            esito = fatto;
        }
        return esito;
    }

    private async Task<string> ChiudiAbbonamentoAsync(StripeApi api, string sub,
        string? perche, CancellationToken ct)
    {
        var v = commercio.Vendite;
        var percorso = "/subscriptions/" + Uri.EscapeDataString(sub);
        var motivo = perche ?? "Rimborsato il " + Vendite.Giorno(orologio.Now) + ": licenza revocata";
        try
        {
            // The status is read before deleting, so an already canceled subscription is not
            // deleted a second time.
            var stato = Vendite.S(await api.GetAsync(percorso, null, ct), "status");
            if (stato != "canceled")
                stato = Vendite.S(await api.DeleteAsync(percorso, ct), "status");
            // The ledger marks it closed only after Stripe confirms the status, either by the read
            // or by the delete.
            v.SegnaChiuso(sub, motivo + " e abbonamento chiuso su Stripe, nessun addebito in più.");
            return $"Abbonamento {sub} chiuso su Stripe ({stato}).";
        }
        catch (StripeException e) when (e.Stato == 404)
        {
            // A 404 means Stripe no longer has the subscription, so it is marked closed with a
            // note saying so.
            v.SegnaChiuso(sub, motivo + "; l'abbonamento su Stripe non c'è più.");
            return $"Abbonamento {sub} non trovato su Stripe: niente da chiudere.";
        }
        catch (StripeException e)
        {
            // Any other failure leaves the subscription open in the ledger with a note saying it
            // must be closed by hand, and returns the log reference.
            var riferimento = RegistraErrore("chiusura dell'abbonamento", e.Message);
            v.AnnotaAbbonamento(sub, motivo + ". L'abbonamento su Stripe non si è potuto chiudere e va chiuso a mano " +
                "dalla dashboard: fino ad allora Stripe può addebitare.");
            return $"Abbonamento {sub} NON chiuso su Stripe (riferimento {riferimento}): va chiuso a mano.";
        }
    }

    /// <summary>
    /// Stripe answers 403 when the key lacks a permission; callers use this test only for disputes.
    /// </summary>
    private static bool PermessoMancante(StripeException ex) => ex.Stato == 403;
    private static async Task<JsonElement?> LeggiONulla(StripeApi api, string percorso,
        IEnumerable<KeyValuePair<string, string>>? parametri, CancellationToken ct)
    {
        // Only 404 becomes null; every other error propagates to the caller.
        try { return await api.GetAsync(percorso, parametri, ct); }
        catch (StripeException e) when (e.Stato == 404) { return null; }
    }

    // Il paese della carta, letto dal pagamento: non è quello dell'indirizzo del
    // cliente.
    private static async Task<string?> PaeseCartaAsync(StripeApi api, string pagamento, CancellationToken ct)
    {
        // Expanding latest_charge brings the charge with the payment intent, so one request yields
        // the card's country.
        var p = await LeggiONulla(api, "/payment_intents/" + Uri.EscapeDataString(pagamento),
            [new("expand[]", "latest_charge")], ct);
        // A null result means either the payment is gone or its latest charge carries no card
        // country.
        return p is null ? null : Vendite.S(p.Value, "latest_charge", "payment_method_details", "card", "country");
    }

    /// <summary>
    /// Reads from Stripe what an event lacks: a payment intent, an invoice, the current
    /// subscription, a purchase id or a card country, each in its own position of DatiRisolti.
    /// </summary>
    private async Task<DatiRisolti?> RisolviAsync(JsonElement evento, string tipo,
        StripeApi api, CancellationToken ct)
    {
        var obj = evento.GetProperty("data").GetProperty("object");
        // Pagamento di una sessione: il pagamento si legge dalla sessione.
        if (tipo == "checkout.session.completed")
        {
            // Only tagged sessions carrying a payment intent are resolved, and only the card
            // country is filled in; other sessions go on to the later checks.
            if (Vendite.S(obj, "metadata", "app") == "zalvoro-v2")
            {
                var pi = Vendite.S(obj, "payment_intent");
                if (pi is { Length: > 0 })
                    return new DatiRisolti(null, null, null, null, await PaeseCartaAsync(api, pi, ct));
            }
        }
        // Pagamento di un rinnovo: si legge dai pagamenti della fattura.
        if (tipo == "invoice.paid")
        {
            // The tag is read from the invoice's subscription metadata, which AcquistaAsync copied
            // through subscription_data.
            if (Vendite.S(obj, "parent", "subscription_details", "metadata", "app") == "zalvoro-v2")
            {
                var fattura = Vendite.S(obj, "id");
                // The first invoice payment that has a payment intent gives both the intent and
                // its card country; at most ten payments are listed.
                if (fattura is not null)
                    foreach (var pag in Dati(await api.GetAsync("/invoice_payments",
                        [new("invoice", fattura), new("limit", "10")], ct)))
                    {
                        var pi = Vendite.S(pag, "payment", "payment_intent");
                        if (pi is { Length: > 0 })
                            return new DatiRisolti(pi, null, null,
                                null, await PaeseCartaAsync(api, pi, ct));
                    }
                // A tagged invoice with no payment intent resolves to nothing rather than falling
                // through to the later checks.
                return null;
            }
        }
        // Modifica o fine di un abbonamento: si rilegge l'abbonamento com'è ora su Stripe.
        if (tipo == "customer.subscription.updated" || tipo == "customer.subscription.deleted")
        {
            if (Vendite.S(obj, "metadata", "app") == "zalvoro-v2")
            {
                // The subscription is read as it is on Stripe now; a 404 leaves that position
                // null.
                var sub = Vendite.S(obj, "id");
                if (sub is { Length: > 0 })
                    return new DatiRisolti(null, null,
                        await LeggiONulla(api, "/subscriptions/" + Uri.EscapeDataString(sub), null, ct), null, null);
            }
        }
        // I rimborsi portano solo l'identificativo del pagamento: se l'incasso non è
        // noto si risale all'acquisto dal pagamento o dalla fattura del rinnovo.
        if (tipo == "charge.refunded" || Vendite.DiContestazione(tipo))
        {
            var rimborsato = Vendite.S(obj, "payment_intent");
            // The lookup runs only when the ledger has no collection recorded for this payment
            // intent.
            if (rimborsato is { Length: > 0 } && commercio.Vendite.IncassoPerPagamento(rimborsato) is null)
            {
                var pagamento = await LeggiONulla(api, "/payment_intents/" +
                    Uri.EscapeDataString(rimborsato), null, ct);
                // One-time purchases carry the purchase id in the payment intent metadata, copied
                // there by payment_intent_data at checkout.
                if (pagamento is { } p && Vendite.S(p, "metadata", "app") == "zalvoro-v2"
                    && Vendite.S(p, "metadata", "acquisto") is { Length: > 0 } a)
                    return new DatiRisolti(null, null, null, a, null);
                // Otherwise the renewal is traced through the invoice payments that used this
                // payment intent.
                var ops = await api.GetAsync("/invoice_payments",
                    [new("payment[type]", "payment_intent"),
                     new("payment[payment_intent]", rimborsato), new("limit", "10")], ct);
                foreach (var op in Dati(ops))
                {
                    var fat = Vendite.S(op, "invoice");
                    if (fat is null || fat.Length == 0) continue;
                    // An invoice the ledger already knows as a collection is enough, and Stripe is
                    // not asked for it.
                    if (commercio.Vendite.IncassoPerId(fat) is not null)
                        return new DatiRisolti(null, fat, null, null, null);
                    var fattura = await LeggiONulla(api, "/invoices/" + Uri.EscapeDataString(fat), null, ct);
                    // An unknown invoice counts only if its subscription metadata carries the app
                    // tag, and the purchase id is taken from the same place.
                    if (fattura is { } f && Vendite.S(f, "parent", "subscription_details",
                                                       "metadata", "app") == "zalvoro-v2")
                        return new DatiRisolti(null, fat, null,
                            Vendite.S(f, "parent", "subscription_details",
                                      "metadata", "acquisto"), null);
                }
            }
        }
        // Events of every other type, and events that no branch matched, are applied without
        // resolved data.
        return null;
    }

    /// <summary>
    /// A missing or non-array "data" yields an empty sequence, so listing loops simply do nothing.
    /// </summary>
    private static IEnumerable<JsonElement> Dati(JsonElement lista)
        => lista.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Array
            ? d.EnumerateArray() : [];

    // --- riconciliazione ---

    public async Task<EsitoRiconciliazione> RiconciliaAsync(CancellationToken ct = default)
    {
        if (Spenti is { } motivo) throw new StripeException(motivo);
        var api = Api();
        var adesso = orologio.Now;
        // NumberStyles.None accepts digits only, so a blank, negative or damaged value counts as
        // no cursor.
        var cursore = long.TryParse(commercio.Impostazioni.Leggi(CursoreDellaModalita),
                                     NumberStyles.None, CultureInfo.InvariantCulture, out var c)
            ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeSeconds(c) : null;
        // With a cursor at 12:00 the listing starts at 11:00; with no cursor it starts three days
        // before now.
        var dal = cursore is { } cu ? cu - Sovrapposizione : adesso - PrimaFinestra;
        // Stripe conserva gli eventi per trenta giorni: più indietro non si legge.
        if (dal < adesso - ConservazioneEventi) dal = adesso - ConservazioneEventi;
        var parametri = new List<KeyValuePair<string, string>>
            { new("created[gte]", dal.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)) };
        // Only the event types the ledger listens to are requested.
        foreach (var tipo in Vendite.EventiAscoltati)
            parametri.Add(new("types[]", tipo));
        var errori = new List<string>();
        List<JsonElement> eventi;
        try
        {
            // The listing stops at 20000 events.
            eventi = await api.ElencaAsync("/events", parametri, 20000, ct);
        }
        catch (StripeException d) when (PermessoMancante(d))
        {
            // Una chiave senza il permesso delle contestazioni legge comunque gli
            // altri eventi.
            eventi = await api.ElencaAsync("/events",
                parametri.Where(p => p.Key != "types[]" || !Vendite.DiContestazione(p.Value)).ToList(),
                20000, ct);
            var rifC = RegistraErrore("riconciliazione: contestazioni", d.Message);
            commercio.Vendite.AvvisaPermessoMancante("Disputes: Read",
                "gli eventi delle contestazioni di pagamento", "payment dispute events",
                "La riconciliazione ha letto gli altri eventi (acquisti, rinnovi, rimborsi) ma non le contestazioni: finché il permesso manca arrivano solo dal webhook, se l'endpoint le riceve.");
            errori.Add($"Contestazioni non lette: alla chiave di Stripe manca il permesso «Disputes: Read» (riferimento {rifC}). " +
                        "Gli altri eventi sono stati letti.");
        }
        // Events are sorted by creation time, then by id, so events from the same second are
        // always applied in the same order.
        var ordinati = eventi
            .OrderBy(e => Vendite.L(e, "created") ?? 0)
            .ThenBy(e => Vendite.S(e, "id"), StringComparer.Ordinal).ToList();
        int nuovi = 0, nostri = 0;
        var esiti = new List<string>();
        long? primoGuasto = null;
        // ultimo starts at the stored cursor, or at 0 when none exists, and only moves forward.
        var ultimo = cursore?.ToUnixTimeSeconds() ?? 0L;
        foreach (var letto in ordinati)
        {
            var id = Vendite.S(letto, "id") ?? "";
            var creato = Vendite.L(letto, "created") ?? 0;
            // An event already recorded still moves ultimo forward, so the cursor passes over it.
            if (commercio.Vendite.EventoGiaElaborato(id))
            {
                ultimo = Math.Max(ultimo, creato);
                continue;
            }
            try
            {
                // Un evento di un'altra versione dell'API si rilegge in quella del
                // portale; se per una contestazione manca il permesso, l'evento si
                // registra com'è.
                var (rendibile, nonFissato) = await NellaVersioneFissataAsync(letto, api, ct);
                if (nonFissato is not null)
                {
                    RegistraErrore("riconciliazione: rilettura di una contestazione", nonFissato);
                    // When the object has an id, a status and a payment intent, the event is
                    // applied as it arrived with a warning; otherwise it is recorded as not read
                    // back.
                    if (!BastaCosiComE(rendibile))
                    {
                        var es = commercio.Vendite.RegistraContestazioneNonRiletta(rendibile, "riconciliazione", _produzione);
                        // Only a dispute not already recorded counts as new and is reported.
                        if (!es.GiaElaborato)
                        {
                            nuovi++;
                            errori.Add(id + ": " + es.Esito);
                        }
                        ultimo = Math.Max(ultimo, creato);
                        continue;
                    }
                    commercio.Vendite.AvvisaPermessoMancante("Disputes: Read",
                        "una contestazione di pagamento", "a payment dispute",
                        "L'evento è stato elaborato com'è arrivato da Stripe, senza rileggerlo nella versione dell'API che il portale usa.");
                }
                var esito = await ElaboraAsync(rendibile, "riconciliazione", api, ct);
                // An event refused by ElaboraAsync is reported and the cursor moves past it, so a
                // later run will not retry it.
                if (!esito.Accettato) { errori.Add(id + ": " + esito.Esito); ultimo = Math.Max(ultimo, creato); continue; }
                nuovi++;
                // Nostro marks events that belong to this app; only those get a summary line.
                if (esito.Nostro)
                {
                    nostri++;
                    esiti.Add($"{id} ({Vendite.S(letto, "type")}): {esito.Esito}");
                }
                ultimo = Math.Max(ultimo, creato);
            }
            catch (Exception e) when (
                e is StripeException or InvalidOperationException or ArgumentException
                     or System.Text.Json.JsonException or Microsoft.Data.Sqlite.SqliteException)
            {
                // The first exception stops the run, and primoGuasto remembers that event's
                // creation time.
                errori.Add(id + ": " + e.Message);
                primoGuasto = creato;
                break;
            }
        }
        // Il cursore non salta un evento rimasto a metà: al giro dopo si rifà da lì.
        var cursoreNuovo = primoGuasto is { } p ? Math.Min(p, ultimo) : ultimo;
        // Events at 100, 200 and 300 with a failure at 200 leave ultimo at 100, so the cursor
        // becomes 100 and the next run starts an hour before it; 0 is never written.
        if (cursoreNuovo > 0)
            commercio.Impostazioni.Scrivi(CursoreDellaModalita, cursoreNuovo.ToString(CultureInfo.InvariantCulture), adesso);
        // Letti counts every listed event, including ones skipped as already recorded.
        return new(ordinati.Count, nuovi, nostri, errori, dal, esiti);
    }

    // Un evento scritto in un'altra versione dell'API si rilegge nella versione del
    // portale, sostituendo l'oggetto dell'evento. Se per una contestazione manca il
    // permesso, l'evento torna com'è insieme al motivo.
    private static async Task<(JsonElement evento, string? nonFissato)> NellaVersioneFissataAsync(
        JsonElement evento, StripeApi api, CancellationToken ct)
    {
        var versione = Vendite.S(evento, "api_version");
        // Events with no version, or already on the pinned version, are returned unchanged.
        if (string.IsNullOrEmpty(versione) || versione == "2026-03-25.dahlia")
            return (evento, null);
        string? id = null;
        if (evento.TryGetProperty("data", out var dato) && dato.TryGetProperty("object", out var o))
            id = Vendite.S(o, "id");
        // Without an object id nothing can be re-read, so the event stays as it is.
        if (string.IsNullOrEmpty(id)) return (evento, null);
        var tipo = Vendite.S(evento, "type");
        // The object type is mapped to its REST path; types outside this table keep their original
        // contents.
        var percorso = tipo switch
        {
            "checkout.session.completed" => "/checkout/sessions/",
            "invoice.paid" or "invoice.payment_failed" => "/invoices/",
            "customer.subscription.updated" or "customer.subscription.deleted" => "/subscriptions/",
            "charge.refunded" => "/charges/",
            "charge.dispute.created" or "charge.dispute.updated" or "charge.dispute.closed" => "/disputes/",
            _ => null,
        };
        if (percorso is null) return (evento, null);
        JsonElement? ora;
        // A 404 leaves the original event. For disputes, a 403 returns the event with the message,
        // and any other error propagates.
        try { ora = await LeggiONulla(api, percorso + Uri.EscapeDataString(id), null, ct); }
        catch (StripeException e) when (Vendite.DiContestazione(tipo) && PermessoMancante(e))
        { return (evento, e.Message); }
        if (ora is not { } l) return (evento, null);
        // Only data.object is replaced, by the object as it is now on Stripe rather than as it was
        // when the event was created, and the version is stamped as pinned.
        var jo = JsonNode.Parse(evento.GetRawText())!.AsObject();
        jo["data"]!.AsObject()["object"] = JsonNode.Parse(l.GetRawText());
        jo["api_version"] = "2026-03-25.dahlia";
        // The rewritten JSON is parsed again and cloned, so the element outlives the document
        // disposed at the end of the method.
        using var t = JsonDocument.Parse(jo.ToJsonString());
        return (t.RootElement.Clone(), null);
    }

    /// <summary>
    /// True when the event's object has a non-empty id, status and payment_intent; RiconciliaAsync
    /// then applies such a dispute without re-reading it.
    /// </summary>
    private static bool BastaCosiComE(JsonElement evento)
    {
        if (evento.TryGetProperty("data", out var d) && d.TryGetProperty("object", out var o)
            && o.ValueKind == JsonValueKind.Object
            && Vendite.S(o, "id") is { Length: > 0 }
            && Vendite.S(o, "status") is { Length: > 0 }
            && Vendite.S(o, "payment_intent") is { Length: > 0 }) return true;
        return false;
    }
}
