/*
 * Mirrors the price list onto Stripe. Each object is read from Stripe, compared with the list, and
 * then created, replaced or left alone. SincronizzaAsync sets the order for each entry on sale:
 * product, regular price, launch price or coupon, then archiving of stale prices; the VAT rate and
 * the portal configuration come last. Every step returns an outcome word and a report line, and
 * Conta tallies them into the result. Objects are recognised by metadata app=zalvoro-v2, and one
 * that lacks it raises an exception instead of being changed. With crea false, the public lookups
 * only check and never write.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Zalvoro.V2.Commerce;

/// <summary>Il catalogo Zalvoro su Stripe: i prodotti, i prezzi, gli sconti di lancio, l'IVA,
/// il portale dei clienti e il webhook.</summary>
/// <remarks>
/// Il listino è la fonte di verità: Stripe ne è la copia. Un prezzo su Stripe non si modifica:
/// se ne crea uno nuovo, la chiave passa al nuovo e il vecchio si archivia.
/// </remarks>
public sealed class CatalogoStripe
{
    /// <summary>
    /// Every read and write to Stripe goes through this client.
    /// </summary>
    private readonly StripeApi _api;
    /// <summary>
    /// Supplies the entries, the version stamped into metadata and idempotency keys, and the
    /// default number of coupon months.
    /// </summary>
    private readonly Listino _listino;

    public CatalogoStripe(StripeApi api, Listino listino)
    {
        _api = api;
        _listino = listino;
    }

    /// <summary>
    /// Shorthand for one field of a query or form body; bracketed keys such as metadata[app] follow
    /// Stripe's nested parameter notation.
    /// </summary>
    private static KeyValuePair<string, string> P(string k, string v) => new(k, v);

    /// <summary>
    /// An object counts as ours only when metadata.app holds exactly this marker; any other value
    /// makes it foreign.
    /// </summary>
    private static bool Nostro(JsonElement o) =>
        Vendite.S(o, "metadata", "app") == "zalvoro-v2";

    /// <summary>Porta le voci in vendita del catalogo su Stripe: creando il mancante,
    /// aggiornando ciò che differisce, lasciando in pace ciò che coincide.</summary>
    public async Task<EsitoSincronizzazione> SincronizzaAsync(CancellationToken ct = default)
    {
        var righe = new List<string>();
        int creati = 0, aggiornati = 0, invariati = 0;
        // Tallies by outcome word: "creato" counts as created, "aggiornato" as updated, and
        // anything else, including the coupon's "già creato" line tagged "invariato", as
        // unchanged.
        void Conta(string esito, string riga)
        {
            righe.Add(riga);
            if (esito == "creato") creati++;
            else if (esito == "aggiornato") aggiornati++;
            else invariati++;
        }

        foreach (var v in _listino.Voci)
        {
            if (!v.NuoviAcquisti) continue; // le voci non più in vendita restano su Stripe come sono
            var (pc, prd) = await ProdottoAsync(v, ct);
            Conta(pc, prd);
            // With crea true a missing or differing price is replaced rather than reported. The id
            // may be null only if the response carries none.
            var (e, pr, id) = await PrezzoAsync(v, crea: true, ct);
            Conta(e, pr);
            // I prezzi attivi che non sono più in vigore si archiviano.
            var inVigore = new HashSet<string>(StringComparer.Ordinal) { id ?? "" };
            // Only one-off items get a separate launch price.
            if (v.Lancio is not null && !v.Abbonamento)
            {
                var (el, pl, idl) = await PrezzoLancioAsync(v, crea: true, ct);
                Conta(el, pl);
                inVigore.Add(idl ?? "");
            }
            // Il lancio di un abbonamento è un coupon sul prezzo pieno.
            if (v.LancioConBlocco && v.Vendibile)
            {
                // Always priced for one seat. The months are 1 for a first-month promo, otherwise
                // the list's block length. Coupons are not prices, so nothing is added to
                // inVigore.
                var (ec, pc2, _) = await CouponAsync(v, postazioni: 1, mesi: v.PromoPrimoMese ? 1 : _listino.BloccoMesi, ct);
                Conta(ec, pc2);
            }
            // Runs after the prices above so that inVigore holds the ids just resolved. Any other
            // active price of ours on the product is deactivated, including a launch-type price
            // left on a subscription, and each such price counts as updated.
            foreach (var r in await ArchiviaVecchiAsync(v, inVigore, ct)) Conta("aggiornato", r);
        }

        // L'aliquota IVA ordinaria.
        var (ea, pa, _) = await AliquotaAsync(22m, crea: true, ct);
        Conta(ea, pa);
        // Il portale clienti, con la disdetta a fine periodo.
        var (ep, pp, _) = await ConfigurazionePortaleAsync(crea: true, ct);
        Conta(ep, pp);
        return new EsitoSincronizzazione(righe, creati, aggiornati, invariati);
    }

    private async Task<(string Esito, string Riga)> ProdottoAsync(VoceListino v, CancellationToken ct)
    {
        // The product id is derived from the entry, so the same code always maps to the same
        // Stripe product.
        var id = NomiStripe.Prodotto(v);
        JsonElement? esistente = null;
        // Only a 404 means "absent"; any other Stripe error propagates and stops the whole sync.
        try { esistente = await _api.GetAsync("/products/" + id, null, ct); }
        catch (StripeException ex) when (ex.Stato == 404) { /* non c'è: si crea */ }

        var corpo = new List<KeyValuePair<string, string>>
        {
            P("name", v.Nome),
            P("metadata[app]", "zalvoro-v2"),
            P("metadata[codice]", v.Codice),
            P("metadata[listino]", _listino.Versione),
        };
        if (v.Descrizione.Length > 0) corpo.Add(P("description", v.Descrizione));

        if (esistente is null)
        {
            // Il prodotto si crea con l'id dichiarato: stesso codice del catalogo, stesso prodotto Stripe.
            corpo.Add(P("id", id));
            // The idempotency key includes the list version, so a retried creation within the same
            // version replays the first request.
            await _api.PostAsync("/products", corpo,
                StripeApi.Idempotenza("zalvoro-v2", "prodotto", id, _listino.Versione), ct);
            return ("creato", $"prodotto {id}: creato");
        }

        var p = esistente.Value;
        // Throwing here aborts the sync at the first foreign product, before any of its prices are
        // touched.
        if (!Nostro(p))
            throw new StripeException(
                $"Il prodotto {id} esiste ma non porta metadata[app]=zalvoro-v2: non lo tocco. Va guardato a mano.");

        // Counts as unchanged only when name, description (a missing one is treated as empty),
        // active state and stamped version all match. Because the version is compared, publishing
        // a new list version alone marks every product as updated.
        var gia = Vendite.S(p, "name") == v.Nome
                  && (Vendite.S(p, "description") ?? "") == v.Descrizione
                  && p.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True
                  && Vendite.S(p, "metadata", "listino") == _listino.Versione;
        if (gia) return ("invariato", $"prodotto {id}: invariato");
        corpo.Add(P("active", "true")); // un prodotto ritirato torna in vendita
        // Updates by id with the same fields plus active=true, with no idempotency key.
        await _api.PostAsync("/products/" + id, corpo, null, ct);
        return ("aggiornato", $"prodotto {id}: aggiornato");
    }

    /// <summary>Il prezzo a regime della voce, cercato per lookup_key.</summary>
    public Task<(string Esito, string Riga, string? Id)> PrezzoAsync(VoceListino v, bool crea,
        CancellationToken ct = default) =>
        PrezzoConChiaveAsync(v, NomiStripe.ChiavePrezzo(v), v.Centesimi, "listino", crea, ct);

    /// <summary>Il prezzo di lancio di un articolo una tantum.</summary>
    public Task<(string Esito, string Riga, string? Id)> PrezzoLancioAsync(VoceListino v, bool crea,
        CancellationToken ct = default) =>
        v.Lancio?.Chiave is { Length: > 0 } ch
            ? PrezzoConChiaveAsync(v, ch, v.Lancio.Centesimi, "lancio", crea, ct)
            : throw new ArgumentException($"«{v.Codice}» non ha un prezzo di lancio suo: il lancio di un abbonamento è un coupon.");

    /// <summary>
    /// Looks up the price currently holding the key and keeps the first match. The key is meant to
    /// sit on one price at a time, since creation transfers it.
    /// </summary>
    private async Task<(string Esito, string Riga, string? Id)> PrezzoConChiaveAsync(VoceListino v, string chiave,
        long centesimi, string tipo, bool crea, CancellationToken ct)
    {
        var trovati = await _api.GetAsync("/prices",
            new[] { P("lookup_keys[]", chiave), P("limit", "10") }, ct);
        JsonElement? attuale = null;
        if (trovati.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0)
            attuale = data[0];

        // Unchanged only when ours and matching in amount, currency, product, tax behaviour,
        // active state and interval. The stamped version is not compared, so a new list version
        // does not by itself create new prices.
        if (attuale is { } a && Nostro(a) && Coincide(a, v, centesimi))
            return ("invariato", $"prezzo {chiave}: {Importo(v, centesimi)} invariato", Vendite.S(a, "id"));

        // The check-only mode distinguishes a missing price from a differing one. A foreign holder
        // of the key also gets the "differs" message.
        if (!crea)
            throw new StripeException(attuale is null
                ? $"Il prezzo «{chiave}» non è su Stripe: il catalogo va sincronizzato (--stripe sincronizza)."
                : $"Il prezzo «{chiave}» su Stripe non è quello del listino ({Importo(v, centesimi)}): il catalogo va sincronizzato (--stripe sincronizza).");

        // Refuses to take a key away from a price that is not ours.
        if (attuale is { } a0 && !Nostro(a0))
            throw new StripeException($"La chiave di prezzo {chiave} è di un prezzo senza i nostri metadati: non la tocco.");

        var corpo = new List<KeyValuePair<string, string>>
        {
            P("product", NomiStripe.Prodotto(v)),
            P("currency", "eur"),
            P("unit_amount", centesimi.ToString(CultureInfo.InvariantCulture)),
            P("tax_behavior", "exclusive"), // Zalvoro scrive i prezzi imponibili e l'IVA si aggiunge
            P("lookup_key", chiave),
            P("transfer_lookup_key", "true"), // la chiave può passare al prezzo nuovo lasciando libero il vecchio
            P("nickname", v.Nome + " — " + (tipo == "lancio" ? "lancio, " : "") + Importo(v, centesimi)),
            P("metadata[app]", "zalvoro-v2"),
            P("metadata[codice]", v.Codice),
            P("metadata[tipo]", tipo),
            P("metadata[listino]", _listino.Versione),
        };
        // Only subscriptions get recurring[interval]. A null IntervalloStripe makes a one-off
        // price, which Coincide also matches against a missing interval.
        if (v.IntervalloStripe is { } iv) corpo.Add(P("recurring[interval]", iv));

        // The key combines lookup key, amount, interval or "una-tantum", and version. A retry with
        // identical parameters replays the request instead of creating a duplicate.
        var nuovo = await _api.PostAsync("/prices", corpo,
            StripeApi.Idempotenza("zalvoro-v2", "prezzo", chiave, centesimi.ToString(CultureInfo.InvariantCulture),
                v.IntervalloStripe ?? "una-tantum", _listino.Versione), ct);

        // The old price lost its key to the new one via transfer_lookup_key and is now
        // deactivated. For example, going from 4900 to 5900 cents on the same key creates a 5900
        // price, archives the 4900 one and reports updated.
        if (attuale is { } vecchio)
        {
            var id = Vendite.S(vecchio, "id");
            // If the response returns the same id, nothing is archived and the step is reported as
            // created.
            if (id is not null && id != Vendite.S(nuovo, "id"))
            {
                await _api.PostAsync("/prices/" + id, new[] { P("active", "false") }, null, ct);
                return ("aggiornato", $"prezzo {chiave}: {Importo(v, centesimi)} nuovo, il precedente archiviato",
                    Vendite.S(nuovo, "id"));
            }
        }
        return ("creato", $"prezzo {chiave}: {Importo(v, centesimi)} creato", Vendite.S(nuovo, "id"));
    }

    /// <summary>Archivia i prezzi attivi su Stripe che portano il nostro codice ma non sono più in vigore.</summary>
    private async Task<List<string>> ArchiviaVecchiAsync(VoceListino v, IReadOnlySet<string> inVigore,
        CancellationToken ct)
    {
        var righe = new List<string>();
        // Scans only active prices attached to this entry's product.
        foreach (var p in await _api.ElencaAsync("/prices",
                     new[] { P("product", NomiStripe.Prodotto(v)), P("active", "true") }, ct: ct))
        {
            // Foreign prices on the product are left untouched.
            if (!Nostro(p)) continue;
            var id = Vendite.S(p, "id");
            if (id is null || inVigore.Contains(id)) continue;
            await _api.PostAsync("/prices/" + id, new[] { P("active", "false") }, null, ct);
            righe.Add($"prezzo vecchio {id} ({Vendite.S(p, "lookup_key") ?? "senza chiave"}, {Vendite.L(p, "unit_amount")} centesimi): archiviato");
        }
        return righe;
    }

    private static bool Coincide(JsonElement p, VoceListino v, long centesimi)
    {
        // Checks run from cheapest to most specific. An inactive price that still holds the key
        // fails at the active check, so a fresh one is created.
        if (Vendite.L(p, "unit_amount") != centesimi) return false;
        if (Vendite.S(p, "currency") != "eur") return false;
        if (Vendite.S(p, "product") != NomiStripe.Prodotto(v)) return false;
        if (Vendite.S(p, "tax_behavior") != "exclusive") return false;
        if (!p.TryGetProperty("active", out var a) || a.ValueKind != JsonValueKind.True) return false;
        return Vendite.S(p, "recurring", "interval") == v.IntervalloStripe;
    }

    /// <summary>
    /// Formats cents for display with Italian separators, e.g. 4900 gives "49,00 € + IVA " followed
    /// by the entry's recurrence text.
    /// </summary>
    private static string Importo(VoceListino v, long centesimi) =>
        (centesimi / 100m).ToString("0.00", CultureInfo.GetCultureInfo("it-IT")) + " € + IVA " + v.Ricorrenza;

    /// <summary>Il coupon del lancio di un abbonamento: la differenza fra prezzo pieno e prezzo di
    /// lancio per le postazioni, ripetuta per i mesi di lancio se mensile, altrimenti una volta.</summary>
    /// <remarks>
    /// Il nome si accorcia a 40 caratteri. Un coupon con lo stesso id va bene solo se coincide
    /// con il listino: non si modifica.
    /// </remarks>
    public async Task<(string Esito, string Riga, string Id)> CouponAsync(VoceListino v,
        int postazioni, int mesi, CancellationToken ct = default)
    {
        // Only entries whose launch is sold as a coupon get one; for them v.Lancio is relied on
        // below.
        if (!v.LancioConBlocco) throw new ArgumentException($"«{v.Codice}» non ha un lancio a coupon.");
        // A repeating coupon is used only for monthly plans without the first-month promo. Yearly
        // plans and the promo get a one-time coupon.
        var mensile = v.Intervallo == "mese" && !v.PromoPrimoMese;
        // The 1–24 month range is enforced only for repeating coupons.
        if (mensile && mesi is < 1 or > 24)
            throw new ArgumentException($"Coupon di lancio per {mesi} mesi: fra 1 e 24.");
        var id = NomiStripe.CouponLancio(v, postazioni, mesi);
        var l = v.Lancio!;
        // Example: full price 2900, launch 1900, 3 seats gives 3000 cents off per invoice.
        var sconto = (v.Centesimi - l.Centesimi) * postazioni; // lo sconto di lancio, per tutte le postazioni
        try
        {
            // Expanding applies_to makes the product list available to CouponDiverso.
            var trovato = await _api.GetAsync("/coupons/" + id, new[] { P("expand[]", "applies_to") }, ct);
            if (!Nostro(trovato)) throw new StripeException($"Il coupon {id} esiste ma non è di Zalvoro: non lo uso.");
            // An existing coupon is never edited. Any mismatch stops with the first difference
            // found.
            var diversi = CouponDiverso(trovato, v, sconto, mesi);
            if (diversi is not null)
                throw new StripeException($"Il coupon {id} su Stripe non è quello del listino ({diversi}): non lo uso. " +
                                          "Va cancellato su Stripe e ricreato dalla sincronizzazione.");
            return ("invariato", $"coupon {id}: invariato", id);
        }
        catch (StripeException ex) when (ex.Stato == 404) { }

        // Launch price per seat, trimming zero decimals: 1900 gives "19" and 1950 gives "19,5".
        var soldi = (l.Centesimi / 100m).ToString("0.##", CultureInfo.GetCultureInfo("it-IT"));
        var corpo = new List<KeyValuePair<string, string>>
        {
            P("id", id),
            P("amount_off", sconto.ToString(CultureInfo.InvariantCulture)),
            P("currency", "eur"),
            P("name", Taglia(!v.PromoPrimoMese
                ? (mensile ? $"Lancio {soldi} € a postazione, {mesi} {(mesi == 1 ? "mese" : "mesi")}" : "Lancio " + soldi + " € a postazione, primo anno")
                : "Primo mese " + soldi + " € a postazione", 40)),
            P("applies_to[products][0]", NomiStripe.Prodotto(v)),
            P("metadata[app]", "zalvoro-v2"),
            P("metadata[codice]", v.Codice),
            P("metadata[postazioni]", postazioni.ToString(CultureInfo.InvariantCulture)),
            P("metadata[listino]", _listino.Versione),
        };
        // Mirrors the duration rule that CouponDiverso checks, so a coupon created here later
        // compares equal.
        if (mensile)
        {
            corpo.Add(P("duration", "repeating"));
            corpo.Add(P("duration_in_months", mesi.ToString(CultureInfo.InvariantCulture)));
        }
        else corpo.Add(P("duration", "once"));

        // The idempotency key is the coupon id alone, so identical retries replay the same
        // creation.
        try
        {
            await _api.PostAsync("/coupons", corpo,
                StripeApi.Idempotenza("zalvoro-v2", "coupon", id), ct);
        }
        catch (StripeException ex) when (ex.Codice == "resource_already_exists")
        {
            // If the id was taken between the read and this write, it is reported as already
            // created without re-comparing its contents.
            return ("invariato", $"coupon {id}: già creato", id);
        }
        return ("creato", $"coupon {id}: creato", id);
    }

    /// <summary>Che cosa del coupon esistente differisce dal listino; &lt;see langword="null"/&gt; se coincide.</summary>
    private static string? CouponDiverso(JsonElement c, VoceListino v, long sconto, int mesi)
    {
        // Returns a description of the first mismatch only, in the order amount, currency,
        // duration, months, products.
        if (Vendite.L(c, "amount_off") != sconto) return $"sconto {Vendite.L(c, "amount_off")} invece di {sconto} centesimi";
        // The currency check ignores case.
        if (!string.Equals(Vendite.S(c, "currency"), "eur", StringComparison.OrdinalIgnoreCase))
            return "valuta " + Vendite.S(c, "currency");
        if (v.Intervallo == "mese" && !v.PromoPrimoMese)
        {
            if (Vendite.S(c, "duration") != "repeating") return $"durata «{Vendite.S(c, "duration")}» invece di «repeating»";
            if (Vendite.L(c, "duration_in_months") != mesi) return $"{Vendite.L(c, "duration_in_months")} mesi invece di {mesi}";
        }
        else if (Vendite.S(c, "duration") != "once") return $"durata «{Vendite.S(c, "duration")}» invece di «once»";
        // A missing or unexpanded applies_to yields an empty list, which then fails the
        // single-product check.
        var prodotti = c.TryGetProperty("applies_to", out var a) && a.ValueKind == JsonValueKind.Object &&
                       a.TryGetProperty("products", out var pr) && pr.ValueKind == JsonValueKind.Array
            ? pr.EnumerateArray().Select(x => x.GetString()).ToList()
            : new List<string?>();
        // The coupon must apply to exactly one product, this entry's own.
        if (prodotti.Count != 1 || prodotti[0] != NomiStripe.Prodotto(v))
            return $"prodotti [{string.Join(", ", prodotti)}] invece di [{NomiStripe.Prodotto(v)}]";
        return null;
    }

    /// <summary>
    /// Keeps the first n characters, e.g. a 45-character name becomes 40.
    /// </summary>
    private static string Taglia(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>L'aliquota IVA ordinaria (22%), non inclusa nei prezzi.</summary>
    public async Task<(string Esito, string Riga, string? Id)> AliquotaAsync(decimal percentuale, bool crea,
        CancellationToken ct = default)
    {
        // Any active rate of ours with the same percentage that is exclusive of price is reused.
        // The first one found wins.
        foreach (var r in await _api.ElencaAsync("/tax_rates", new[] { P("active", "true") }, ct: ct))
        {
            if (!Nostro(r)) continue;
            // A missing or non-numeric percentage becomes -1, which never equals a requested rate.
            var pct = r.TryGetProperty("percentage", out var pc) && pc.ValueKind == JsonValueKind.Number ? pc.GetDecimal() : -1m;
            var inc = r.TryGetProperty("inclusive", out var ic) && ic.ValueKind == JsonValueKind.True;
            if (pct == percentuale && !inc)
                return ("invariato", "aliquota IVA 22%: invariata", Vendite.S(r, "id"));
        }
        if (!crea)
            throw new StripeException(
                $"L'aliquota IVA del {percentuale:0.##}% non è su Stripe: il catalogo va sincronizzato (--stripe sincronizza).");

        // The idempotency key is the formatted percentage, so 22m gives "22" and repeated creation
        // of the same rate is replayed.
        var nuova = await _api.PostAsync("/tax_rates",
            new[]
            {
                P("display_name", "IVA"),
                P("description", "IVA 22%, Italia"),
                P("percentage", percentuale.ToString("0.##", CultureInfo.InvariantCulture)),
                P("inclusive", "false"),
                P("country", "IT"),
                P("jurisdiction", "IT"),
                P("tax_type", "vat"),
                P("metadata[app]", "zalvoro-v2"),
            },
            StripeApi.Idempotenza("zalvoro-v2", "aliquota", percentuale.ToString("0.##", CultureInfo.InvariantCulture)), ct);
        return ("creato", "aliquota IVA 22%: creata", Vendite.S(nuova, "id"));
    }

    /// <summary>La configurazione del portale clienti di Stripe: il cliente aggiorna la carta, scarica
    /// le fatture e disdice l'abbonamento a fine periodo.</summary>
    public async Task<(string Esito, string Riga, string? Id)> ConfigurazionePortaleAsync(bool crea,
        CancellationToken ct = default)
    {
        var configurazioni = await _api.ElencaAsync("/billing_portal/configurations",
            new[] { P("active", "true") }, ct: ct);
        // FirstOrDefault yields a default JsonElement with an Undefined kind when none matches,
        // which is why the kind is tested next.
        var nostra = configurazioni.FirstOrDefault(Nostro);
        // Any active configuration of ours counts as unchanged. Its features are not compared with
        // the ones below.
        if (nostra.ValueKind == JsonValueKind.Object)
            return ("invariato", "portale clienti: configurazione di Zalvoro invariata", Vendite.S(nostra, "id"));
        if (!crea)
            throw new StripeException(
                "La configurazione del portale clienti di Zalvoro non è su Stripe: il catalogo va sincronizzato (--stripe sincronizza).");

        // Customer details and plan changes are off. Cancellation takes effect at period end, with
        // no proration.
        var nuova = await _api.PostAsync("/billing_portal/configurations",
            new[]
            {
                P("business_profile[headline]", "Zalvoro: carta di pagamento e disdetta dell'abbonamento"),
                P("features[payment_method_update][enabled]", "true"),
                P("features[invoice_history][enabled]", "true"),
                P("features[customer_update][enabled]", "false"),
                P("features[subscription_update][enabled]", "false"),
                P("features[subscription_cancel][enabled]", "true"),
                P("features[subscription_cancel][mode]", "at_period_end"),
                P("features[subscription_cancel][proration_behavior]", "none"),
                P("metadata[app]", "zalvoro-v2"),
            },
            StripeApi.Idempotenza("zalvoro-v2", "portale-clienti", "1"), ct);
        return ("creato", "portale clienti: configurazione di Zalvoro creata", Vendite.S(nuova, "id"));
    }

    /// <summary>Registra il webhook su Stripe; solo la creazione restituisce il segreto di firma.</summary>
    public async Task<(bool Creato, string Id, string? Segreto, string Riga)> WebhookAsync(string url,
        CancellationToken ct = default)
    {
        // Rejects relative, malformed or non-https addresses before any call to Stripe.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "https")
            throw new ArgumentException("L'indirizzo del webhook è un https:// pubblico, per esempio https://portale.example/api/stripe/avvisi.");

        // Se c'è già un endpoint nostro verso lo stesso indirizzo, non se ne crea un secondo.
        foreach (var e in await _api.ElencaAsync("/webhook_endpoints", ct: ct))
            if (Nostro(e) && string.Equals(Vendite.S(e, "url"), url, StringComparison.Ordinal))
                return (false, Vendite.S(e, "id") ?? "", null,
                    $"Esiste già l'endpoint di Zalvoro {Vendite.S(e, "id")} verso {url}: non ne creo un secondo. " +
                    "Se il segreto è perso, rigeneralo dalla dashboard di Stripe (Developers → Webhooks → Roll secret).");

        // The API version is pinned here, so the payloads this endpoint receives keep one shape.
        var corpo = new List<KeyValuePair<string, string>>
        {
            P("url", url),
            P("api_version", "2026-03-25.dahlia"),
            P("description", "Zalvoro V2: acquisti, abbonamenti, rimborsi"),
            P("metadata[app]", "zalvoro-v2"),
        };
        // Subscribes to each event in Vendite.EventiAscoltati, one repeated enabled_events[] field
        // apiece.
        foreach (var t in Vendite.EventiAscoltati) corpo.Add(P("enabled_events[]", t));

        // Keyed by URL, so a retry after a lost response replays the same creation instead of
        // adding an endpoint.
        var nuova = await _api.PostAsync("/webhook_endpoints", corpo,
            StripeApi.Idempotenza("zalvoro-v2", "webhook", url), ct);
        // The secret is read from the creation response. A later run finds the endpoint at the
        // loop above and returns a null secret, so the caller must keep this one.
        return (true, Vendite.S(nuova, "id") ?? "", Vendite.S(nuova, "secret"),
            $"Endpoint {Vendite.S(nuova, "id")} creato verso {url}.");
    }
}
