/*
 * Sells licences, subscriptions and AI top-ups through Stripe and records every step in SQLite.
 * Prezzo computes net and VAT at the applied price and at the regular price. Lancio decides
 * whether the launch price applies, using a twelve-month block that starts at the account's oldest
 * paid Zalvoro subscription purchase. NuovoAcquisto opens an order row and LegaSessione binds it
 * to a checkout session. Applica then takes each Stripe event, skips it if already in
 * eventi_stripe, and in one transaction routes it to a handler that updates acquisti, abbonamenti,
 * incassi and licenze, issues or suspends the invoice, and applies refunds, including ones that
 * arrived before their payment. A subscription the caller must close on Stripe comes back through
 * the Uscita holder.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>Il lato dei soldi e delle licenze del portale: prezzi e lancio,
/// acquisti, abbonamenti, e gli eventi Stripe che li incassano, li fatturano
/// e li rimborsano.</summary>
public sealed class Vendite
{
    /// <summary>
    /// Reads go through InLettura and writes through InTransazione. The private helpers take the
    /// open connection and transaction, so one Stripe event's effects all commit or roll back
    /// together.
    /// </summary>
    private readonly ZalvoroStore _store;
    private readonly IClock _clock;
    private readonly Commercio _commercio;

    /// <summary>
    /// Acq reads these columns by position, 0 to 15. Adding, removing or reordering a name here
    /// means changing the indexes in Acq as well. The embedded line break is only whitespace inside
    /// the SQL.
    /// </summary>
    private const string ColonneAcquisto = "acquisto_id, conto_id, codice, postazioni, imponibile_cent, aliquota, imposta_cent, totale_cent, lancio,\r\nsessione_id, stato, abbonamento_id, pagamento_id, licenza_id, creato_il, pagato_il";
    /// <summary>
    /// Abb reads these eleven columns by position in this exact order, so the two must change
    /// together.
    /// </summary>
    private const string ColonneAbbonamento = "abbonamento_id, conto_id, acquisto_id, codice, licenza_id, postazioni, stato, disdetto, fine_periodo, nota, aggiornato_il";

    /// <summary>
    /// Used by FineAssistenza to add years to the Rome-time start date printed on invoices.
    /// </summary>
    public const int AnniDiAssistenza = 5;

    /// <summary>
    /// Settable at runtime. Every launch, block and code lookup below reads it at call time, so a
    /// swapped price list takes effect on the next call.
    /// </summary>
    public Listino Listino { get; set; }

    public Vendite(ZalvoroStore store, IClock clock, Commercio commercio, Listino? listino = null)
    {
        _store = store;
        _clock = clock;
        _commercio = commercio;
        // With no price list passed in, the built-in default list is used.
        Listino = listino ?? Listino.Predefinito;
    }

    // ────────────────────────────────────────────────────────────────────
    //  Prezzo e lancio
    // ────────────────────────────────────────────────────────────────────

    /// <summary>Il prezzo di una voce con l'IVA del cliente: imponibile e imposta
    /// al prezzo applicato e al prezzo regolare.</summary>
    public PrezzoVendita Prezzo(VoceListino voce, int postazioni, DatiCliente? cliente, bool lancio)
    {
        // Company data is read on every call, so a configuration change shows up in the next quote
        // without rebuilding this object.
        var dati = _commercio.Azienda;
        // A subscription is charged per seat, with at least one seat; 0 or negative seats count as
        // 1. A one-off item ignores postazioni and is priced once.
        var fattore = voce.Abbonamento ? Math.Max(1, postazioni) : 1;
        // Asking for the launch price has no effect when the item has no launch price configured.
        var lancioSpettante = lancio && voce.Lancio is not null;
        // Without company or customer data, a placeholder 22% treatment is built with a message
        // saying why no invoice can be issued. The quote still shows figures, but the sale cannot
        // go ahead.
        var iva = dati is null
            ? new TrattamentoIva(22m, null, null, null, false,
                "Dati dell'azienda non configurati: la fattura non può essere emessa, e la vendita non parte.")
            : cliente is null
                ? new TrattamentoIva(22m, null, null, null, false,
                    "Prima di pagare servono i dati di fatturazione: senza, la fattura non si può emettere.")
                : Iva.Per(dati, cliente);
        // Turns a euro net amount into VAT cents, rounding halves away from zero. For example, a
        // tax of 2.715 € becomes 272 cents.
        long n(decimal euro) =>
            (long)Math.Round(Iva.Imposta(euro, iva.Aliquota) * 100m, MidpointRounding.AwayFromZero);
        // imponibile is always the regular price and di is the price actually applied. Example:
        // regular 1000 cents, launch 700, 3 seats gives imponibile 3000 and di 2100.
        var imponibile = voce.Centesimi * fattore;
        var di = (lancioSpettante ? voce.Lancio!.Centesimi : voce.Centesimi) * fattore;
        var dIva = n(di / 100m);
        var ordIva = n(imponibile / 100m);
        // Argument order is item, factor, launch flag, VAT treatment, then applied net, VAT and
        // gross, then regular net, VAT and gross.
        return new PrezzoVendita(voce, fattore, lancioSpettante, iva,
            di, dIva, di + dIva, imponibile, ordIva, imponibile + ordIva);
    }
    /// <summary>Il lancio di questo conto per la voce: disponibilità e fine del
    /// blocco dodici mesi.
    ///
    /// <paramref name="alle"/> è il riferimento del tempo: passarlo vuol dire
    /// chiedere «in quel momento». <c>null</c> è «adesso».</summary>
    public LancioDelConto Lancio(string contoId, VoceListino voce,
        DateTimeOffset? inizioInSospeso = null, DateTimeOffset? alle = null)
    {
        // Every refusal has zero months, no dates and zero carried-over seats. Only the reason
        // changes.
        LancioDelConto No(string perche) => new(false, 0, null, null, perche, 0);
        // An item with no launch price returns an empty reason, so callers show nothing instead of
        // an explanation.
        if (voce.Lancio is null) return No("");
        // alle lets callers and tests ask about a past or future moment. Everything below uses
        // adesso, never the clock directly.
        var adesso = alle ?? _clock.Now;
        // Promo primo mese: una per conto, e se la prende il primo acquisto a
        // pagamento — incluso quello che sta per pagare. Gli acquisti abbandonati
        // non contano.
        if (voce.PromoPrimoMese)
        {
            // The promo goes only to an account with no paid block and no pending order that would
            // start one. The 1 is the single discounted month.
            if (InizioBlocco(contoId) is null && inizioInSospeso is null)
                return new LancioDelConto(true, 1, null, null, "", 0);
            return No("La promozione primo mese è riservata alla prima attivazione a pagamento del conto.");
        }
        // Once launch has closed, only seats bought within the account's block before the end date
        // keep the price. With no end date configured there is nothing to carry over.
        if (!Listino.LancioAperto(adesso))
        {
            if (Listino.FineLancio is not { } fineLancio)
                return No("");
            // Finito il lancio, lo tengono solo le postazioni comprate a lancio
            // nel blocco del conto aperto prima della fine (vedi LancioDopoLaFine).
            if (LancioDopoLaFine(contoId, voce, adesso, fineLancio) is { } fuori)
                return fuori;
            return No($"Il prezzo di lancio si comprava fino al {Giorno(fineLancio)}.");
        }
        // During launch a one-off item always gets the launch price; the block rule applies only
        // to subscriptions.
        if (!voce.Abbonamento)
            return new LancioDelConto(true, 0, null, null, "", 0);
        // L'abbonamento ha un blocco di dodici mesi per conto, dalla prima
        // attivazione a pagamento (o dall'acquisto in sospeso, se è prima):
        // dentro il blocco vale il lancio, fuori il prezzo regolare.
        var inizio = InizioBlocco(contoId);
        // A pending order older than the stored block start moves the start back, so the months
        // are counted from the earlier date.
        if (inizioInSospeso is { } quando && (inizio is null || quando < inizio))
            inizio = quando;
        // No block yet: the full block of BloccoMesi months is offered for a monthly plan, and 0
        // months for other intervals.
        if (inizio is not { } da)
            return new LancioDelConto(true, voce.Intervallo == "mese" ? Listino.BloccoMesi : 0,
                null, null, "", 0);
        // AddMonths clamps the day to the end of the month. A start on 29 Feb with 12 months ends
        // on 28 Feb the next year.
        var finoA = da.AddMonths(Listino.BloccoMesi);
        // The end instant itself is already outside the block.
        if (adesso >= finoA)
            return new LancioDelConto(false, 0, da, finoA,
                $"Il prezzo di lancio del tuo conto è finito il {Giorno(finoA)}, " +
                "dodici mesi dopo la prima attivazione a pagamento.", 0);
        // Only monthly plans report how many discounted months are left; yearly plans report 0.
        var mesi = voce.Intervallo == "mese" ? MesiFinoA(adesso, finoA, Listino.BloccoMesi) : 0;
        return new LancioDelConto(true, mesi, da, finoA, "", 0);
    }

    /// <summary>
    /// Returns null to mean no carry-over applies, so Lancio falls back to its generic
    /// launch-closed message. A non-null result is either a grant with spare seats or a refusal
    /// that explains the block.
    /// </summary>
    private LancioDelConto? LancioDopoLaFine(string contoId, VoceListino voce, DateTimeOffset adesso, DateTimeOffset fineLancio)
    {
        // Only Zalvoro items whose launch is tied to the block can keep the price after the end.
        if (!voce.LancioConBlocco || voce.Prodotto != "Zalvoro")
            return null;
        var inizio = InizioBlocco(contoId);
        // The block must have started no later than the launch end, and it must still be running
        // now.
        if (inizio is not { } da || da > fineLancio) return null;
        var finoA = da.AddMonths(Listino.BloccoMesi);
        if (adesso >= finoA) return null;
        // Codes of every Zalvoro subscription item in the current list. Purchases of any of these
        // plans count together, so seats bought on the monthly plan also cover the yearly one.
        var codici = Listino.Voci.Where(v => v.Abbonamento && v.Prodotto == "Zalvoro")
            .Select(v => v.Codice).ToHashSet();
        // comprate is the seats bought at launch price and paid by the end date. usate is the
        // seats that live launch subscriptions carry now. Their difference is what can still be
        // bought at launch price.
        var (comprate, usate) = _store.InLettura(cn =>
        {
            // Contano le postazioni comprate a lancio e pagate entro la fine del
            // lancio (pagato_il, non creato_il: sessioni abbandonate o aperte
            // non allungano la finestra).
            int c = 0;
            using (var cmd = cn.CreateCommand())
            {
                // Only paid rows with a payment date count. The date is compared in C# because it
                // is stored as ISO text.
                cmd.CommandText = "SELECT codice, postazioni, pagato_il FROM acquisti WHERE conto_id=$c AND lancio=1 AND stato=$p AND pagato_il<>'';";
                cmd.Parameters.AddWithValue("$c", contoId);
                cmd.Parameters.AddWithValue("$p", "pagato");
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    if (codici.Contains(r.GetString(0))
                        && DateTimeOffset.Parse(r.GetString(2), CultureInfo.InvariantCulture) <= fineLancio)
                        c += r.GetInt32(1);
            }
            int u = 0;
            using (var cmd = cn.CreateCommand())
            {
                // Le postazioni che gli abbonamenti nati a lancio portano oggi,
                // cambi di postazioni compresi.
                cmd.CommandText = "SELECT b.codice, b.postazioni FROM abbonamenti b JOIN acquisti a ON a.acquisto_id=b.acquisto_id\r\nWHERE b.conto_id=$c AND a.lancio=1 AND b.disdetto=0 AND b.stato NOT IN ('canceled', 'incomplete_expired');";
                cmd.Parameters.AddWithValue("$c", contoId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    if (codici.Contains(r.GetString(0)))
                        u += r.GetInt32(1);
            }
            return (c, u);
        });
        // Example: 5 seats bought at launch and 3 still in use leaves 2, which go in the last
        // field of the result. 0 or fewer means any new seat pays the list price.
        var restanti = comprate - usate;
        if (restanti <= 0)
            return new LancioDelConto(false, 0, da, finoA,
                $"Il prezzo di lancio si comprava fino al {Giorno(fineLancio)}. " +
                "Lo tengono fino al " + Giorno(finoA) + " le postazioni " +
                "attivate entro quella data, anche passando all'annuale; una postazione aggiunta dopo paga il listino.", 0);
        // The last argument is the number of seats still buyable at launch price.
        return new LancioDelConto(true,
            voce.Intervallo == "mese" ? MesiFinoA(adesso, finoA, Listino.BloccoMesi) : 0,
            da, finoA, "", restanti);
    }

    /// <summary>Il prezzo di un rinnovo: <c>null</c> se l'abbonamento non è
    /// rinnovabile, o finisce con la disdetta.</summary>
    public PrezzoVendita? PrezzoDelRinnovo(Abbonamento b)
    {
        // A renewal has no price once the subscription is canceled, has expired incomplete, is set
        // to end at period end, or has no known period end.
        if (b.Stato == "canceled" || b.Stato == "incomplete_expired"
            || b.Disdetto || b.FinePeriodo is not { } finePeriodo)
            return null;
        // A code dropped from the price list also gives null, because there is nothing to price.
        var voce = Listino.Voce(b.Codice);
        if (voce is null) return null;
        // Il lancio vale per il rinnovo mensile di un acquisto fatto a lancio,
        // finché la fine del periodo resta dentro il blocco dodici mesi del conto.
        var lanciDelBlocco = !voce.PromoPrimoMese
            && voce.LancioConBlocco && voce.Intervallo == "mese" && AcquistoPerId(b.AcquistoId) is { Lancio: true }
            && InizioBlocco(b.ContoId) is { } prima && finePeriodo < prima.AddMonths(Listino.BloccoMesi);
        // Seats come from the subscription row, so seat changes since purchase are priced. Prezzo
        // still drops the launch flag if the item has no launch price.
        return Prezzo(voce, b.Postazioni, _commercio.ClienteDi(b.ContoId), lanciDelBlocco);
    }

    /// <summary>Disponibile adesso: vedi <see cref="Lancio(string,VoceListino,DateTimeOffset?,DateTimeOffset?)"/>.</summary>
    public bool LancioDisponibile(string contoId, VoceListino voce)
        => Lancio(contoId, voce).Disponibile;

    /// <summary>Quanti mesi, a partire da <paramref name="adesso"/>, cominciano
    /// prima di <paramref name="fino"/>, al massimo <paramref name="massimo"/>.</summary>
    public static int MesiFinoA(DateTimeOffset adesso, DateTimeOffset fino, int massimo)
    {
        // Counts month starts from adesso that fall before fino, up to massimo. Example: adesso 15
        // Jan, fino 10 Apr gives 15 Jan, 15 Feb and 15 Mar, so 3.
        var n = 0;
        while (n < massimo && adesso.AddMonths(n) < fino) n++;
        return n;
    }

    /// <summary>La data dell'attivazione a pagamento più vecchia del conto: quel
    /// giorno comincia il blocco dodici mesi. Conta ogni abbonamento Zalvoro pagato,
    /// anche rimborsato dopo. Gli acquisti aperti o abbandonati non bloccano
    /// niente.</summary>
    public DateTimeOffset? InizioBlocco(string contoId)
        => _store.InLettura(cn => InizioBlocco(cn, null, contoId));

    /// <summary>
    /// Shared by the public overload and by event handlers inside a transaction. tx is null when it
    /// runs on a read connection.
    /// </summary>
    private DateTimeOffset? InizioBlocco(SqliteConnection cn, SqliteTransaction? tx, string contoId)
    {
        // The codes are built from the price list in memory, so a plan removed from the list no
        // longer counts toward the block.
        var codici = Listino.Voci.Where(v => v.Abbonamento && v.Prodotto == "Zalvoro")
            .Select(v => v.Codice).ToHashSet();
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        // Refunded purchases count too, so a refund does not reset the block. Rows with no payment
        // date are skipped.
        cmd.CommandText = "SELECT codice, pagato_il FROM acquisti WHERE conto_id=$c AND pagato_il<>'' AND stato IN ($p, $r);";
        cmd.Parameters.AddWithValue("$c", contoId);
        cmd.Parameters.AddWithValue("$p", "pagato");
        cmd.Parameters.AddWithValue("$r", "rimborsato");
        DateTimeOffset? primo = null;
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (codici.Contains(r.GetString(0)))
            {
                var pagato = DateTimeOffset.Parse(r.GetString(1), CultureInfo.InvariantCulture);
                // Keeps the earliest instant. With no matching row the result stays null, meaning
                // the block has not started.
                if (primo is null || pagato < primo)
                    primo = pagato;
            }
        return primo;
    }

    // ────────────────────────────────────────────────────────────────────
    //  Acquisti: il registro degli ordini del portale
    // ────────────────────────────────────────────────────────────────────

    /// <summary>Gli acquisti ancora aperti a prezzo di lancio di un conto;
    /// <paramref name="ancheSenzaLancio"/> per averli tutti.</summary>
    public IReadOnlyList<Acquisto> AcquistiApertiConLancio(string contoId, bool ancheSenzaLancio = false)
        => _store.InLettura<IReadOnlyList<Acquisto>>(cn =>
        {
            using var cmd = cn.CreateCommand();
            // The $t parameter switches the launch filter off: with $t=1 the OR is always true and
            // every open order of the account is returned, oldest first.
            cmd.CommandText = $"SELECT {ColonneAcquisto} FROM acquisti WHERE conto_id=$c AND ($t=1 OR lancio=1) AND stato=$a ORDER BY creato_il;";
            cmd.Parameters.AddWithValue("$c", contoId);
            cmd.Parameters.AddWithValue("$t", ancheSenzaLancio ? 1 : 0);
            cmd.Parameters.AddWithValue("$a", "aperto");
            var righe = new List<Acquisto>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) righe.Add(Acq(r));
            return righe;
        });

    /// <summary>Chiude una riga ancora <c>aperto</c> senza pagamento.
    /// <c>pagato</c> non si tocca. <c>abbandonato</c> non chiude la promozione
    /// primo mese: i blocchi contano solo acquisti pagati.</summary>
    public void SegnaAbbandonato(string acquistoId)
        => _store.InTransazione((cn, tx) => Esegui(cn, tx,
            "UPDATE acquisti SET stato=$b WHERE acquisto_id=$i AND stato=$a;",
            ("$b", "abbandonato"), ("$i", acquistoId), ("$a", "aperto")));

    /// <summary>Chiude un abbonamento del portale a mano. La nota spiega perché
    /// è chiuso.</summary>
    public void SegnaChiuso(string abbonamentoId, string nota)
        => _store.InTransazione((cn, tx) => Esegui(cn, tx,
            "UPDATE abbonamenti SET stato='canceled', disdetto=0, nota=$n, aggiornato_il=$q WHERE abbonamento_id=$i;",
            ("$n", nota), ("$q", _clock.Now.ToString("O")), ("$i", abbonamentoId)));

    /// <summary>Scrive la nota di un abbonamento.</summary>
    public void AnnotaAbbonamento(string abbonamentoId, string nota)
        => _store.InTransazione((cn, tx) => Esegui(cn, tx,
            "UPDATE abbonamenti SET nota=$n, aggiornato_il=$q WHERE abbonamento_id=$i;",
            ("$n", nota), ("$q", _clock.Now.ToString("O")), ("$i", abbonamentoId)));

    /// <summary>Apre l'ordine prima del pagamento. Senza, la fattura del cliente
    /// non sarebbe legabile a nulla e il rimborso non avrebbe niente a cui
    /// risalire.</summary>
    public Acquisto NuovoAcquisto(string contoId, PrezzoVendita prezzo)
    {
        // The id is a 32-character hex Guid. Session, subscription, payment and licence start
        // empty and are filled in by LegaSessione and by the Stripe events.
        var acquisto = new Acquisto(
            AcquistoId: Guid.NewGuid().ToString("n"), ContoId: contoId,
            Codice: prezzo.Voce.Codice, Postazioni: prezzo.Postazioni,
            ImponibileCent: prezzo.ImponibileCent, Aliquota: prezzo.Iva.Aliquota,
            ImpostaCent: prezzo.ImpostaCent, TotaleCent: prezzo.TotaleCent,
            Lancio: prezzo.Lancio, SessioneId: "",
            Stato: "aperto", AbbonamentoId: "", PagamentoId: "", LicenzaId: "",
            CreatoIl: _clock.Now, PagatoIl: null);
        _store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            // Columns not listed here are filled by the table's defaults. The readers below use
            // GetString on them.
            cmd.CommandText = """
                INSERT INTO acquisti (acquisto_id, conto_id, codice, postazioni, imponibile_cent, aliquota,
                    imposta_cent, totale_cent, lancio, stato, creato_il)
                VALUES ($i, $c, $k, $p, $im, $al, $ip, $to, $l, $s, $q);
                """;
            cmd.Parameters.AddWithValue("$i", acquisto.AcquistoId);
            cmd.Parameters.AddWithValue("$c", contoId);
            cmd.Parameters.AddWithValue("$k", acquisto.Codice);
            cmd.Parameters.AddWithValue("$p", acquisto.Postazioni);
            cmd.Parameters.AddWithValue("$im", acquisto.ImponibileCent);
            // The rate is stored as invariant text with two decimals, for example 22m becomes
            // "22.00". Acq parses it back with the same culture.
            cmd.Parameters.AddWithValue("$al", acquisto.Aliquota.ToString("0.00", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$ip", acquisto.ImpostaCent);
            cmd.Parameters.AddWithValue("$to", acquisto.TotaleCent);
            cmd.Parameters.AddWithValue("$l", acquisto.Lancio ? 1 : 0);
            cmd.Parameters.AddWithValue("$s", acquisto.Stato);
            cmd.Parameters.AddWithValue("$q", acquisto.CreatoIl.ToString("O"));
            return cmd.ExecuteNonQuery();
        });
        return acquisto;
    }

    /// <summary>Lega l'ordine ancora aperto alla sessione Stripe appena creata.</summary>
    public void LegaSessione(string acquistoId, string sessioneId)
        => _store.InTransazione((cn, tx) => Esegui(cn, tx,
            "UPDATE acquisti SET sessione_id=$s WHERE acquisto_id=$i AND stato=$a;",
            ("$s", sessioneId), ("$i", acquistoId), ("$a", "aperto")));

    /// <summary>
    /// Reads with a null transaction on a read connection. Event handlers use LeggiAcquisto with
    /// their own transaction instead.
    /// </summary>
    public Acquisto? AcquistoPerId(string acquistoId)
        => _store.InLettura(cn => LeggiAcquisto(cn, null, acquistoId));

    /// <summary>Gli ultimi acquisti di un conto, i più nuovi per primi.</summary>
    public IReadOnlyList<Acquisto> AcquistiDi(string contoId, int quanti = 50)
        => _store.InLettura<IReadOnlyList<Acquisto>>(cn =>
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {ColonneAcquisto} FROM acquisti WHERE conto_id=$c ORDER BY creato_il DESC LIMIT $q;";
            cmd.Parameters.AddWithValue("$c", contoId);
            // The limit is kept between 1 and 500. A request for 0 returns one row, and a request
            // for 10000 returns 500.
            cmd.Parameters.AddWithValue("$q", Math.Clamp(quanti, 1, 500));
            var righe = new List<Acquisto>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) righe.Add(Acq(r));
            return righe;
        });

    // ────────────────────────────────────────────────────────────────────
    //  Abbonamenti
    // ────────────────────────────────────────────────────────────────────

    public IReadOnlyList<Abbonamento> AbbonamentiDi(string? contoId)
        => _store.InLettura<IReadOnlyList<Abbonamento>>(cn =>
        {
            using var cmd = cn.CreateCommand();
            // A null account lists every subscription on the portal, most recently updated first.
            cmd.CommandText = contoId is null
                ? $"SELECT {ColonneAbbonamento} FROM abbonamenti ORDER BY aggiornato_il DESC;"
                : $"SELECT {ColonneAbbonamento} FROM abbonamenti WHERE conto_id=$c ORDER BY aggiornato_il DESC;";
            if (contoId is not null) cmd.Parameters.AddWithValue("$c", contoId);
            var righe = new List<Abbonamento>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) righe.Add(Abb(r));
            return righe;
        });

    /// <summary>
    /// Reads on a read connection. Handlers inside Applica use LeggiAbbonamento with their
    /// transaction.
    /// </summary>
    public Abbonamento? AbbonamentoPerId(string abbonamentoId)
        => _store.InLettura(cn => LeggiAbbonamento(cn, null, abbonamentoId));

    /// <summary>L'incasso con quell'id: l'id della sessione Stripe per le
    /// vendite una tantum, l'id della fattura Stripe per gli abbonamenti.</summary>
    public Incasso? IncassoPerId(string incassoId)
        => _store.InLettura(cn => LeggiIncasso(cn, null, "incasso_id", incassoId));

    /// <summary>
    /// Looks the payment up by its Stripe payment reference instead of by incasso id. An empty
    /// value gives null without querying.
    /// </summary>
    public Incasso? IncassoPerPagamento(string pagamentoId)
        => _store.InLettura(cn => LeggiIncasso(cn, null, "pagamento_id", pagamentoId));

    /// <summary>Il cliente Stripe registrato per un conto, o <c>null</c>.</summary>
    public string? ClienteStripe(string contoId)
        => _store.InLettura(cn =>
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT cliente_id FROM stripe_clienti WHERE conto_id=$c;";
            cmd.Parameters.AddWithValue("$c", contoId);
            // ExecuteScalar returns null when there is no row, so the cast gives null for an
            // account with no Stripe customer.
            return cmd.ExecuteScalar() as string;
        });

    /// <summary>
    /// Runs the same insert that the event handlers use, but in its own transaction.
    /// </summary>
    public void RegistraClienteStripe(string contoId, string clienteId)
        => _store.InTransazione((cn, tx) => RegistraCliente(cn, tx, contoId, clienteId));

    /// <summary>
    /// INSERT OR IGNORE leaves any existing row in place on a uniqueness conflict, so the same
    /// customer arriving on many events never fails the event's transaction.
    /// </summary>
    private int RegistraCliente(SqliteConnection cn, SqliteTransaction tx, string contoId, string clienteId)
        => Esegui(cn, tx, "INSERT OR IGNORE INTO stripe_clienti (conto_id, cliente_id, creato_il) VALUES ($c, $k, $q);",
            ("$c", contoId), ("$k", clienteId), ("$q", _clock.Now.ToString("O")));

    /// <summary>Imposta o leva la disdetta a fine periodo. <c>finePeriodo</c> è
    /// la fine del periodo pagato; <c>null</c> la lascia com'è.</summary>
    public void SegnaDisdetta(string abbonamentoId, bool disdetto, DateTimeOffset? finePeriodo)
        => _store.InTransazione((cn, tx) =>
        {
            // The previous state is read before the update, so only a change from not cancelled to
            // cancelled queues a notice.
            var prima = LeggiAbbonamento(cn, tx, abbonamentoId);
            // An empty $f keeps the stored fine_periodo. This is how a null finePeriodo leaves the
            // date unchanged.
            var fatto = Esegui(cn, tx,
                "UPDATE abbonamenti SET disdetto=$d, fine_periodo=CASE WHEN $f='' THEN fine_periodo ELSE $f END, aggiornato_il=$q WHERE abbonamento_id=$i;",
                ("$d", disdetto ? 1 : 0), ("$f", finePeriodo?.ToString("O") ?? ""),
                ("$q", _clock.Now.ToString("O")), ("$i", abbonamentoId));
            // Una disdetta nuova mette in coda l'avviso di disdetta.
            if (disdetto && prima is not null && !prima.Disdetto)
                AccodaDisdetta(cn, tx, prima, finePeriodo ?? prima.FinePeriodo);
            return fatto;
        });

    /// <summary>
    /// The queue key is built from the subscription id and the end date. The notice data holds the
    /// item name, or the raw code if the item is no longer listed.
    /// </summary>
    private void AccodaDisdetta(SqliteConnection cn, SqliteTransaction tx, Abbonamento ab, DateTimeOffset? fine)
        => AvvisiDiServizio.Accoda(cn, tx, AvvisiDiServizio.ChiaveDisdetta(ab.AbbonamentoId, fine),
            "disdetta", ab.ContoId, ab.AbbonamentoId, new Dictionary<string, string>
            {
                ["voce"] = Listino.Voce(ab.Codice)?.Nome ?? ab.Codice,
                ["postazioni"] = ab.Postazioni.ToString(CultureInfo.InvariantCulture),
                ["fine"] = fine is { } f ? AvvisiDiServizio.Iso(f) : "",
            }, _clock.Now,
            fine);

    // ────────────────────────────────────────────────────────────────────
    //  Incassi: il registro degli eventi Stripe elaborati
    // ────────────────────────────────────────────────────────────────────

    public IReadOnlyList<(string EventoId, string Tipo, DateTimeOffset Creato,
        string Via, bool Nostro, string Esito, DateTimeOffset ElaboratoIl)>
        UltimiEventi(int quanti = 100, bool soloNostri = true)
        => _store.InLettura<IReadOnlyList<(string, string, DateTimeOffset, string, bool, string, DateTimeOffset)>>(cn =>
        {
            using var cmd = cn.CreateCommand();
            // soloNostri limits the list to events a handler accepted. Newest first by Stripe's
            // creation time in Unix seconds; the limit is kept between 1 and 1000.
            cmd.CommandText = "SELECT evento_id, tipo, creato, via, nostro, esito, elaborato_il FROM eventi_stripe "
                + (soloNostri ? "WHERE nostro=1 " : "")
                + "ORDER BY creato DESC LIMIT $q;";
            cmd.Parameters.AddWithValue("$q", Math.Clamp(quanti, 1, 1000));
            var righe = new List<(string, string, DateTimeOffset, string, bool, string, DateTimeOffset)>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                righe.Add((r.GetString(0), r.GetString(1), DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(2)),
                    r.GetString(3), r.GetInt32(4) != 0, r.GetString(5),
                    DateTimeOffset.Parse(r.GetString(6), CultureInfo.InvariantCulture)));
            return righe;
        });

    /// <summary>Un evento (<c>evt_...</c>) già registrato.</summary>
    public bool EventoGiaElaborato(string eventoId)
        => _store.InLettura(cn => LeggiEvento(cn, null, eventoId) is not null);

    /// <summary>
    /// Writes the event row without applying any effect. INSERT OR IGNORE in ScriviEvento keeps the
    /// first record if the id is already there.
    /// </summary>
    public void RegistraEvento(string id, string tipo, long creato, string via, bool nostro, string esito)
        => _store.InTransazione((cn, tx) => ScriviEvento(cn, tx, id, tipo, creato, via, nostro, esito));

    /// <summary>Solo le sessioni completate che nominano un acquisto del portale.</summary>
    public static bool DiUnAcquisto(JsonElement evento)
        => S(evento, "type") == "checkout.session.completed"
           && Oggetto(evento) is { } o && S(o, "metadata", "acquisto") is { Length: > 0 };

    /// <param name="risolti">Quello che si è letto da Stripe per questo evento;
    /// con <c>null</c> non si legge nulla.</param>
    /// <param name="produzione">Se il portale è in produzione: gli eventi di
    /// un'altra modalità (test/produzione) si rifiutano.</param>
    public EsitoEvento Applica(JsonElement evento, string via, DatiRisolti? risolti = null, bool produzione = false)
    {
        // The order of the checks matters. Id and type come first, then test/live mode, then the
        // data object. A rejected event is not written, so it can be delivered again later.
        var id = S(evento, "id");
        var tipo = S(evento, "type");
        if (id is null || tipo is null)
            return new EsitoEvento(false, false, false, "Evento senza identificativo o tipo.", null);
        if (!StripeApi.EventoNellaModalita(evento, produzione))
            return new EsitoEvento(false, false, false,
                "Evento Stripe rifiutato: livemode non corrisponde alla modalità test/produzione configurata.", null);
        if (Oggetto(evento) is not { } o)
            return new EsitoEvento(false, false, false, "Evento senza oggetto.", null);

        // A missing created time is stored as 0, and the dates written in notes fall back to the
        // current clock.
        var creato = L(evento, "created") ?? 0;
        var quando = creato > 0 ? DateTimeOffset.FromUnixTimeSeconds(creato) : _clock.Now;
        // Il contesto di un acquisto si risolve una volta per evento, fuori dalla
        // transazione.
        var contesto = Contesto(tipo, o);
        // Handlers that need a subscription closed on Stripe put its id here. It goes back to the
        // caller after commit, and Stripe is never called from inside the transaction.
        var uscita = new Uscita();
        return _store.InTransazione((cn, tx) =>
        {
            // L'evento e il suo effetto sono una transazione sola: se l'effetto
            // si rompe, l'evento non risulta elaborato.
            var gia = LeggiEvento(cn, tx, id);
            // A duplicate delivery runs no handler. It returns the stored outcome, with the third
            // flag set, as already processed.
            if (gia is not null)
                return new EsitoEvento(true, gia.Nostro, true, "Evento già elaborato: " + gia.Esito, null);

            // Each handler returns whether the event belongs to this portal, and a text outcome.
            // The flag is stored as nostro, and UltimiEventi filters on it.
            var (accettato, esito) = tipo switch
            {
                "checkout.session.completed" => SessioneCompletata(cn, tx, o, contesto, risolti, uscita),
                "invoice.paid" => FatturaPagata(cn, tx, o, contesto, risolti, uscita),
                "invoice.payment_failed" => PagamentoNonRiuscito(cn, tx, o, quando),
                "customer.subscription.updated" or "customer.subscription.deleted" =>
                    AbbonamentoCambiato(cn, tx, o, tipo.EndsWith("deleted", StringComparison.Ordinal), risolti, quando),
                "charge.refunded" => Rimborso(cn, tx, o, risolti, uscita),
                _ => (false, $"Evento «{tipo}» non ascoltato: nessun effetto."),
            };
            // Writing the event row in the same transaction means that if a handler throws, the
            // event stays unrecorded and Stripe's retry runs it again.
            ScriviEvento(cn, tx, id, tipo, creato, via, accettato, esito);
            return new EsitoEvento(true, accettato, false, esito, uscita.DaChiudere);
        });
    }

    /// <summary>L'acquisto che l'evento nomina, con i dati del conto e
    /// dell'azienda che servono a fatturarlo.</summary>
    private ContestoEvento Contesto(string tipo, JsonElement o)
    {
        // Checkout sessions carry the purchase id in their own metadata. Invoices carry it in the
        // parent subscription's metadata. Every other event type gets an empty context.
        var id = tipo switch
        {
            "checkout.session.completed" => S(o, "metadata", "acquisto"),
            "invoice.paid" => S(o, "parent", "subscription_details", "metadata", "acquisto"),
            _ => null,
        };
        var a = id is { Length: > 0 } ? AcquistoPerId(id) : null;
        // An unknown or empty purchase id gives a context with no purchase, company, customer or
        // VAT number. The handlers treat this as not ours.
        if (a is null) return new ContestoEvento(null, null, null, "", null);
        var cliente = _commercio.ClienteDi(a.ContoId);
        // The account email is used as the licence holder when the customer has no company name. A
        // missing account gives an empty string.
        return new ContestoEvento(a, _commercio.Azienda, cliente,
            _commercio.Conti.PerId(a.ContoId)?.Email ?? "",
            _commercio.PartiteIva.Per(a.ContoId, cliente));
    }

    /// <summary>Una sessione di pagamento completata. Il portale riconosce le
    /// sue per <c>metadata.app</c>.</summary>
    private (bool, string) SessioneCompletata(
        SqliteConnection cn, SqliteTransaction tx, JsonElement o,
        ContestoEvento c, DatiRisolti? risolti, Uscita uscita)
    {
        // Sessions from other products on the same Stripe account are recognised by the metadata
        // tag and left untouched.
        if (S(o, "metadata", "app") != "zalvoro-v2")
            return (false, "Sessione di un altro prodotto del conto Stripe: nessun effetto.");
        if (c.Acquisto is not { } a)
            return (false, $"Acquisto «{S(o, "metadata", "acquisto")}» sconosciuto su questo portale: nessun effetto.");
        // The purchase was found in Contesto, hence the "!". The row is read again here so later
        // steps see its state within this transaction.
        var acquisto = LeggiAcquisto(cn, tx, a.AcquistoId)!;
        // Una sessione col conto dei metadati diverso da quello dell'acquisto non
        // incassa nulla.
        if (S(o, "metadata", "contoId") is { } contoMeta && contoMeta != acquisto.ContoId)
            return (true, $"Sessione {S(o, "id")}: il conto dei metadati non è quello dell'acquisto. Nessun effetto: va guardata a mano.");
        var sessioneId = S(o, "id") ?? "";
        // Completed but unpaid sessions issue nothing, and a later event has to carry the payment.
        if (S(o, "payment_status") != "paid")
            return (true, $"Sessione {sessioneId} completata ma non pagata ({S(o, "payment_status") ?? "stato assente"}): nessuna licenza.");
        // The Stripe customer is recorded as soon as a paid session names one, before any branch
        // below.
        if (S(o, "customer") is { Length: > 0 } clienteStripe)
            RegistraCliente(cn, tx, acquisto.ContoId, clienteStripe);
        var voce = Listino.Voce(acquisto.Codice);
        // Una ricarica AI si paga solo una tantum.
        if (voce is not null && voce.RicaricaAi && S(o, "mode") != "payment")
            return (true, "Una ricarica AI richiede un pagamento una tantum: nessun saldo o licenza emesso.");

        // The CASE expressions move only open rows to paid and set the payment date only once, so
        // replays or out-of-order invoices keep the first values.
        if (S(o, "mode") == "subscription")
        {
            // Abbonamento: la licenza arriva con la prima fattura pagata, non
            // qui. Qui basta segnare l'acquisto.
            var sub = S(o, "subscription") ?? "";
            Esegui(cn, tx, """
                UPDATE acquisti SET stato=CASE WHEN stato=$ap THEN $pa ELSE stato END,
                    pagato_il=CASE WHEN pagato_il='' THEN $q ELSE pagato_il END,
                    sessione_id=$s, abbonamento_id=$b WHERE acquisto_id=$i;
                """, ("$ap", "aperto"), ("$pa", "pagato"), ("$q", _clock.Now.ToString("O")),
                ("$s", sessioneId), ("$b", sub), ("$i", acquisto.AcquistoId));
            // Creates the subscription row as active if this session is the first news of it. If
            // invoice.paid already created it, the row is left as is.
            AssicuraAbbonamento(cn, tx, sub, acquisto, "active");
            var ab = LeggiAbbonamento(cn, tx, sub);
            // The launch check is appended so that a launch price used without the right to it
            // shows up in the outcome text.
            return (true, $"Abbonamento {sub} pagato: " +
                (ab is { LicenzaId.Length: > 0 }
                    ? $"la licenza {ab.LicenzaId} c'è già."
                    : "la licenza e la fattura arrivano con la fattura pagata di Stripe.") + LancioGiaUsato(cn, tx, acquisto));
        }

        // For one-off sales the session id is the incasso id, so a second event for the same
        // session finds it and issues no second licence.
        var giaIncassato = LeggiIncasso(cn, tx, "incasso_id", sessioneId);
        if (giaIncassato is not null)
            return (true, $"Sessione {sessioneId} già incassata: licenza {giaIncassato.LicenzaId}, nessun doppione.");
        // An item no longer in the price list cannot be licensed automatically. The net amount
        // goes among the suspended invoices, and the order itself is left unchanged.
        if (voce is null)
        {
            _commercio.Fatture.SospendiIn(cn, tx, acquisto.ContoId, "stripe:" + sessioneId,
                Euro(acquisto.ImponibileCent), 0,
                $"Voce «{acquisto.Codice}» non più nel listino: licenza e fattura da fare a mano.");
            return (true, $"Voce «{acquisto.Codice}» non più nel listino: incasso fra le sospese, licenza da emettere a mano.");
        }
        // A known but unsellable item is marked paid so the block and history see the payment, but
        // no licence is issued.
        if (voce is { Vendibile: false })
        {
            _commercio.Fatture.SospendiIn(cn, tx, acquisto.ContoId, "stripe:" + sessioneId,
                Euro(acquisto.ImponibileCent), 0,
                $"«{voce.Nome}» pagata ma non si vende dal portale: {voce.MotivoNonVendibile} " +
                "Nessuna licenza emessa: rimborsare il cliente o emettere a mano licenza e fattura.");
            Esegui(cn, tx,
                "UPDATE acquisti SET stato=$pa, pagato_il=$q, sessione_id=$s, pagamento_id=$p WHERE acquisto_id=$i;",
                ("$pa", "pagato"), ("$q", _clock.Now.ToString("O")), ("$s", sessioneId),
                ("$p", S(o, "payment_intent") ?? ""), ("$i", acquisto.AcquistoId));
            return (true, $"«{voce.Nome}» non si vende dal portale: incasso fra le sospese, nessuna licenza emessa.");
        }
        if (voce.RicaricaAi)
            return RicaricaAiPagata(cn, tx, o, c, acquisto, voce, risolti, uscita);

        var quando = _clock.Now;
        // A one-off licence has no expiry date, so it is perpetual. The touch edition gets the two
        // non-zero trailing values; every other edition gets zeros.
        var licenza = new Licenza(
            Guid.NewGuid().ToString("n"), voce.Prodotto, Intestatario(c),
            quando, null, voce.TolleranzaGiorni, quando,
            "venduta sul portale", null, "",
            voce.Moduli, acquisto.ContoId, voce.Postazioni, false, 0, voce.Edizione,
            voce.Edizione == "touch" ? 1 : 0, voce.Edizione == "touch" ? 1000 : 0);
        Licenze.Scrivi(cn, tx, licenza);

        // Il totale di Stripe è la verità: imponibile e IVA si ricavano da
        // quello.
        var totale = L(o, "amount_total") ?? 0;
        var tax = L(o, "total_details", "amount_tax") ?? 0;
        var paymentIntent = S(o, "payment_intent") ?? "";
        var chiaveFattura = "stripe:" + sessioneId;
        var fattura = FatturaDellIncasso(cn, tx, acquisto.ContoId, chiaveFattura,
            totale - tax, tax, totale, DescrizioneUnaTantum(voce, licenza.LicenzaId, quando),
            c, acquisto, S(o, "currency"), risolti?.PaeseCarta);
        // The incasso is written before reading back pending refunds, because RimborsiInAttesa
        // applies them against this row.
        ScriviIncasso(cn, tx, sessioneId, acquisto, paymentIntent, licenza.LicenzaId,
            totale, tax, chiaveFattura);
        Esegui(cn, tx, """
            UPDATE acquisti SET stato=$pa, pagato_il=$q, sessione_id=$s, pagamento_id=$p, licenza_id=$l
            WHERE acquisto_id=$i;
            """, ("$pa", "pagato"), ("$q", quando.ToString("O")), ("$s", sessioneId),
            ("$p", paymentIntent), ("$l", licenza.LicenzaId), ("$i", acquisto.AcquistoId));
        // The incasso is read back so refunds that arrived earlier, matched by payment intent, are
        // applied inside this same transaction.
        var rimborso = RimborsiInAttesa(cn, tx, LeggiIncasso(cn, tx, "incasso_id", sessioneId), paymentIntent, "", uscita);
        return (true,
            $"{licenza.NomeCompleto} a {licenza.Postazioni} postazion{(licenza.Postazioni == 1 ? "e" : "i")} " +
            $"emessa sul conto (licenza {licenza.LicenzaId}). {fattura}{rimborso}");
    }

    private (bool, string) RicaricaAiPagata(
        SqliteConnection cn, SqliteTransaction tx, JsonElement o, ContestoEvento c,
        Acquisto a, VoceListino voce, DatiRisolti? risolti, Uscita uscita)
    {
        var sessioneId = S(o, "id") ?? "";
        var paymentIntent = S(o, "payment_intent") ?? "";
        var totale = L(o, "amount_total") ?? 0;
        var tax = L(o, "total_details", "amount_tax") ?? 0;
        var chiaveFattura = "stripe:" + sessioneId;
        // Importo, valuta e riferimenti di Stripe devono corrispondere
        // all'acquisto; se no l'incasso va fra le sospese e nessun saldo viene
        // accreditato.
        var imponibileLocale = a.ImponibileCent;
        // Every Stripe figure must match the order. Example: order gross 12200, tax 2200, net
        // 10000 and item price 10000, with Stripe total 12200 and tax 2200, is coherent. Any
        // drift, such as an item price changed since ordering, is not.
        bool Coerente() => sessioneId.Length > 0
            && paymentIntent.Length > 0
            && S(o, "mode") == "payment"
            && S(o, "currency") == "eur"
            && totale == a.TotaleCent
            && tax == a.ImpostaCent
            && totale - tax == a.ImponibileCent
            && imponibileLocale == voce.Centesimi
            && (a.SessioneId.Length == 0 || a.SessioneId == sessioneId);
        var coerente = Coerente();
        // If anything does not match, nothing is invoiced automatically. The suspended amount is
        // the Stripe net, never below zero.
        var fattura = coerente
            ? FatturaDellIncasso(cn, tx, a.ContoId, chiaveFattura, a.ImponibileCent, tax, totale,
                $"{voce.Nome}, consumo AI a tariffario, ricarica facoltativa senza rinnovo automatico",
                c, a, S(o, "currency"), risolti?.PaeseCarta)
            : Sospendi(cn, tx, a.ContoId, chiaveFattura,
                Euro(Math.Max(0, totale - tax)),
                "Ricarica AI: importo, valuta o riferimento Stripe non corrispondono all'acquisto. " +
                "Nessun saldo accreditato; verificare o rimborsare.");
        // The incasso is recorded even when incoherent, so later refunds can find it. It has no
        // licence, since a top-up issues none.
        ScriviIncasso(cn, tx, sessioneId, a, paymentIntent, "", totale, tax, chiaveFattura);
        // The balance is credited only on a coherent payment, for the order's net cents keyed by
        // session.
        if (coerente)
            _commercio.SaldoAi.AccreditaAcquistoIn(cn, tx, a.ContoId, sessioneId, a.ImponibileCent);
        // The order is marked paid whether or not the payment was coherent, so it no longer shows
        // as open.
        Esegui(cn, tx, "UPDATE acquisti SET stato=$s,pagato_il=$q,sessione_id=$cs,pagamento_id=$p WHERE acquisto_id=$a;",
            ("$s", "pagato"), ("$q", _clock.Now.ToString("O")), ("$cs", sessioneId), ("$p", paymentIntent), ("$a", a.AcquistoId));
        // I rimborsi arrivati prima dell'incasso si applicano ora che l'incasso
        // c'è.
        var rimborso = RimborsiInAttesa(cn, tx,
            LeggiIncasso(cn, tx, "incasso_id", sessioneId), paymentIntent, "", uscita);
        return (true, (coerente
            ? $"Accreditati {Euro(a.ImponibileCent):0.00} € di saldo AI. "
            : "Saldo AI non accreditato. ") + fattura + rimborso);
    }

    /// <summary>Un avviso, da accodare all'esito, se un acquisto pagato a lancio
    /// (o con la promozione primo mese) non ne aveva diritto; altrimenti "".</summary>
    private string LancioGiaUsato(SqliteConnection cn, SqliteTransaction tx, Acquisto a)
    {
        // Only launch-priced orders of block-tied items are checked. Anything else returns an
        // empty warning. These checks only add text and never change what was charged.
        if (!a.Lancio || Listino.Voce(a.Codice) is not { LancioConBlocco: true } voce) return "";
        // Aperto dopo la fine del lancio: va bene solo dentro un blocco del conto
        // cominciato prima della fine.
        if (!voce.PromoPrimoMese && Listino.FineLancio is { } fineLancio && a.CreatoIl > fineLancio)
        {
            if (InizioBlocco(cn, tx, a.ContoId) is not { } inizio
                || !(inizio <= fineLancio && a.CreatoIl < inizio.AddMonths(Listino.BloccoMesi)))
                return $" Attenzione: l'acquisto {a.AcquistoId} ha il prezzo di lancio ma è stato aperto dopo la fine del lancio ({Giorno(fineLancio)}).";
        }
        var codici = Listino.Voci.Where(v => v.Abbonamento && v.Prodotto == "Zalvoro")
            .Select(v => v.Codice).ToHashSet();
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        // Looks for other paid or refunded purchases of the account. Whether their code is a
        // Zalvoro subscription is checked in C# against the current list.
        cmd.CommandText = "SELECT acquisto_id, codice, pagato_il FROM acquisti WHERE conto_id=$c AND acquisto_id<>$i AND pagato_il<>'' AND stato IN ($p, $r);";
        cmd.Parameters.AddWithValue("$c", a.ContoId);
        cmd.Parameters.AddWithValue("$i", a.AcquistoId);
        cmd.Parameters.AddWithValue("$p", "pagato");
        cmd.Parameters.AddWithValue("$r", "rimborsato");
        (string Id, DateTimeOffset Pagato)? primo = null;
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
                if (codici.Contains(r.GetString(1)))
                {
                    var pagato = DateTimeOffset.Parse(r.GetString(2), CultureInfo.InvariantCulture);
                    if (primo is null || pagato < primo.Value.Pagato)
                        primo = (r.GetString(0), pagato);
                }
        }
        // With no earlier Zalvoro purchase, this order is the first, and both the promo and the
        // launch price were due.
        if (primo is not { } precedente) return "";
        if (voce.PromoPrimoMese)
            return $" Attenzione: l'acquisto {a.AcquistoId} ha la promozione primo mese ma il conto aveva già un acquisto Zalvoro pagato ({precedente.Id}).";
        // The block runs from the earliest other payment. Example: paid 1 Mar, 12 months, so an
        // order created on or after 1 Mar the next year gets the warning.
        var fineBlocco = precedente.Pagato.AddMonths(Listino.BloccoMesi);
        return a.CreatoIl >= fineBlocco
            ? $" Attenzione: l'acquisto {a.AcquistoId} ha il prezzo di lancio ma è stato aperto dopo la fine del blocco del conto " +
              $"({Giorno(fineBlocco)}, dodici mesi dall'acquisto {precedente.Id})."
            : "";
    }

    /// <summary>Una fattura di abbonamento pagata: emette o allunga la licenza,
    /// aggiorna l'abbonamento e fattura l'incasso.</summary>
    private (bool, string) FatturaPagata(SqliteConnection cn, SqliteTransaction tx, JsonElement o,
        ContestoEvento c, DatiRisolti? risolti, Uscita uscita)
    {
        // Invoices of other products on the same Stripe account are recognised by the subscription
        // metadata tag and ignored.
        if (S(o, "parent", "subscription_details", "metadata", "app") != "zalvoro-v2")
            return (false, "Fattura di un altro prodotto del conto Stripe: nessun effetto.");
        if (c.Acquisto is not { } a)
            return (false, $"Acquisto «{S(o, "parent", "subscription_details", "metadata", "acquisto")}» sconosciuto su questo portale: nessun effetto.");
        var acquisto = LeggiAcquisto(cn, tx, a.AcquistoId)!;
        var fattura = S(o, "id") ?? "";
        // The subscription id comes from the invoice, falling back to the one stored on the
        // purchase by the checkout event.
        var sub = S(o, "parent", "subscription_details", "subscription") ?? acquisto.AbbonamentoId;
        var voce = Listino.Voce(acquisto.Codice);
        // An invoice for a one-off or top-up item issues nothing. A missing item falls through and
        // is handled when the licence is chosen below.
        if (voce is not null && !voce.Abbonamento)
            return (true, "La fattura di abbonamento non corrisponde al tipo di acquisto: nessuna licenza o saldo AI emesso.");
        if (voce is { Vendibile: false })
            return AbbonamentoNonVendibile(cn, tx, o, acquisto, voce, fattura, sub, risolti, uscita);
        // Il periodo e il numero di postazioni della fattura, dalle righe.
        DateTimeOffset? daIl = null, finoA = null;
        var postazioni = 0;
        // The period is the earliest start and latest end across the lines. Seats are the highest
        // quantity among lines with a non-negative amount. Example: a line with 3 seats for 3000
        // and a line with 5 seats for -1000 gives 3.
        if (o.TryGetProperty("lines", out var linee) && linee.TryGetProperty("data", out var dati)
            && dati.ValueKind == JsonValueKind.Array)
            foreach (var riga in dati.EnumerateArray())
            {
                if (L(riga, "period", "start") is { } s)
                {
                    var inizio = DateTimeOffset.FromUnixTimeSeconds(s);
                    if (daIl is null || inizio < daIl) daIl = inizio;
                }
                if (L(riga, "period", "end") is { } e)
                {
                    var fine = DateTimeOffset.FromUnixTimeSeconds(e);
                    if (finoA is null || fine > finoA) finoA = fine;
                }
                if ((L(riga, "amount") ?? 0) >= 0 && L(riga, "quantity") is { } q && q > postazioni)
                    postazioni = (int)q;
            }
        // Without a period end there is nothing to extend, so the event is recorded as accepted
        // and left for manual review.
        if (finoA is null)
            return (true, $"Fattura {fattura} senza periodo nelle righe: niente allungato. Va guardata a mano.");
        // A quantity missing from the lines falls back to the seats on the purchase.
        if (postazioni <= 0) postazioni = acquisto.Postazioni;
        // The same first-write-wins update as the checkout path: the invoice can arrive before the
        // session event and still mark the order paid.
        Esegui(cn, tx, """
            UPDATE acquisti SET stato=CASE WHEN stato=$ap THEN $pa ELSE stato END,
                pagato_il=CASE WHEN pagato_il='' THEN $q ELSE pagato_il END,
                abbonamento_id=CASE WHEN abbonamento_id='' THEN $b ELSE abbonamento_id END
            WHERE acquisto_id=$i;
            """, ("$ap", "aperto"), ("$pa", "pagato"), ("$q", _clock.Now.ToString("O")),
            ("$b", sub), ("$i", acquisto.AcquistoId));
        if (S(o, "customer") is { Length: > 0 } clienteStripe)
            RegistraCliente(cn, tx, acquisto.ContoId, clienteStripe);
        // The subscription row must exist before it is read back on the next line, hence the "!"
        // there.
        AssicuraAbbonamento(cn, tx, sub, acquisto, "active");
        // Una fattura di un periodo già superato non aggiorna postazioni e
        // fine periodo.
        var prima = LeggiAbbonamento(cn, tx, sub)!;
        // An invoice for an older period does not roll back seats or period end. Example: stored
        // end 1 May and invoice ending 1 Apr gives rinnova false.
        var rinnova = prima.FinePeriodo is not { } finePrima || finoA.Value >= finePrima;
        // La licenza si cerca sull'abbonamento, poi sull'acquisto.
        var licenzaId = prima.LicenzaId.Length > 0 ? prima.LicenzaId : acquisto.LicenzaId;
        DateTimeOffset? revocataIl = null;
        string esito;
        // The licence found through the subscription or purchase is extended. A new licence is
        // issued only when there is none and the item is still listed.
        if (licenzaId.Length > 0 && Licenze.Leggi(cn, tx, licenzaId) is { } esistente)
        {
            // A revoked licence, such as one revoked after a refund, is not extended, and the
            // subscription is handed back for closing unless it is already canceled.
            if (esistente.RevocataIl is { } revocata)
            {
                // Una licenza revocata non si allunga, e l'abbonamento va chiuso.
                revocataIl = revocata;
                esito = $"La licenza {esistente.LicenzaId} è revocata dal {Giorno(revocata)}: non si allunga.";
                if (prima.Stato != "canceled")
                    uscita.DaChiudere = sub;
            }
            else
            {
                // The licence keeps the later of its current expiry and the invoice end, so a late
                // older invoice never shortens it. A licence with no expiry date takes the invoice
                // end.
                var scade = esistente.ScadeIl is { } scadeIl && scadeIl > finoA.Value ? scadeIl : finoA.Value;
                var posti = rinnova ? postazioni : esistente.Postazioni;
                Licenze.Scrivi(cn, tx, esistente with { ScadeIl = scade, Postazioni = posti });
                esito = scade != esistente.ScadeIl || rinnova
                    ? $"Licenza {esistente.LicenzaId} allungata al {Giorno(scade)} ({posti} postazion{(posti == 1 ? "e" : "i")})."
                    : $"Fattura di un periodo già superato: la licenza {esistente.LicenzaId} resta al {Giorno(scade)} ({posti} postazion{(posti == 1 ? "e" : "i")}).";
            }
        }
        else if (voce is null)
        {
            esito = $"Voce «{acquisto.Codice}» non più nel listino: la licenza va emessa a mano.";
        }
        else
        {
            var quando = _clock.Now;
            // A subscription licence expires at the invoice end. The two trailing values are 0
            // here, unlike the touch edition of a one-off sale.
            var licenza = new Licenza(
                Guid.NewGuid().ToString("n"), voce.Prodotto, Intestatario(c),
                quando, finoA, voce.TolleranzaGiorni, quando,
                "venduta sul portale", null, "",
                voce.Moduli, acquisto.ContoId, postazioni, false, 0, voce.Edizione, 0, 0);
            Licenze.Scrivi(cn, tx, licenza);
            licenzaId = licenza.LicenzaId;
            esito = $"Licenza {licenza.NomeCompleto} {licenzaId} emessa sul conto, valida fino al {Giorno(finoA.Value)} " +
                $"più {voce.TolleranzaGiorni} giorni di tolleranza.";
        }
        // The licence id is written only if empty. Seats, period end and state change only when
        // rinnova. State becomes active only if the licence is not revoked and the row is not
        // canceled.
        Esegui(cn, tx, """
            UPDATE abbonamenti SET licenza_id=CASE WHEN licenza_id='' THEN $l ELSE licenza_id END,
                postazioni=CASE WHEN $u=1 THEN $p ELSE postazioni END,
                fine_periodo=CASE WHEN $u=1 THEN $f ELSE fine_periodo END,
                stato=CASE WHEN $u=1 AND $r=0 AND stato<>'canceled' THEN 'active' ELSE stato END,
                aggiornato_il=$q WHERE abbonamento_id=$b;
            """, ("$l", licenzaId), ("$p", postazioni), ("$f", finoA.Value.ToString("O")),
            ("$q", _clock.Now.ToString("O")), ("$u", rinnova ? 1 : 0), ("$r", revocataIl.HasValue ? 1 : 0),
            ("$b", sub));
        // The purchase gets the same licence id only if it had none, so purchase, subscription and
        // incasso all point at one licence.
        Esegui(cn, tx, "UPDATE acquisti SET licenza_id=CASE WHEN licenza_id='' THEN $l ELSE licenza_id END WHERE acquisto_id=$i;",
            ("$l", licenzaId), ("$i", acquisto.AcquistoId));

        var pagato = L(o, "amount_paid") ?? 0;
        // The invoice id is the incasso id for subscriptions, so a repeated invoice extends the
        // licence idempotently but is not invoiced twice.
        if (LeggiIncasso(cn, tx, "incasso_id", fattura) is not null)
            return (true, $"{esito} La fattura {fattura} era già registrata: nessun doppione.");
        if (pagato <= 0)
            return (true, $"{esito} Fattura {fattura} a importo zero: niente incassato, nessuna fattura.");
        // Missing totals fall back to the amount paid, and missing net falls back to the total,
        // which makes the tax 0.
        var totale = L(o, "total") ?? pagato;
        var imponibile = L(o, "total_excluding_tax") ?? totale;
        var imposta = totale - imponibile;
        var chiave = "stripe:" + fattura;
        var nome = voce?.Nome ?? acquisto.Codice;
        // Support starts at the account's block for Zalvoro, otherwise at the purchase's payment
        // date, otherwise now.
        var inizioAssistenza = (voce?.Prodotto == "Zalvoro" ? InizioBlocco(cn, tx, acquisto.ContoId) : null)
            ?? LeggiAcquisto(cn, tx, acquisto.AcquistoId)?.PagatoIl ?? _clock.Now;
        var descrizione = $"{nome}, {postazioni} postazion{(postazioni == 1 ? "e" : "i")}, " +
            $"dal {Giorno(daIl ?? finoA.Value)} al {Giorno(finoA.Value)}, {Assistenza(inizioAssistenza)}";
        string esitoFattura;
        // Money arrived for a revoked licence. The amount is suspended instead of invoiced, with
        // instructions to refund or reactivate.
        if (revocataIl is { } revocataDal)
            esitoFattura = Sospendi(cn, tx, acquisto.ContoId, chiave, Euro(imponibile),
                $"Fattura Stripe {fattura}: incassati {Euro(pagato):0.00} € per {descrizione}, ma la licenza {licenzaId} è revocata " +
                $"dal {Giorno(revocataDal)} per un rimborso. Nessuna fattura automatica per un servizio che il cliente non ha: " +
                "rimborsare l'incasso, oppure riattivare la licenza ed emettere la fattura a mano. Il portale chiede a Stripe di chiudere l'abbonamento.");
        else if (pagato == totale)
            esitoFattura = FatturaDellIncasso(cn, tx, acquisto.ContoId, chiave, imponibile, imposta, totale, descrizione,
                c, acquisto, S(o, "currency"), risolti?.PaeseCarta);
        else
            esitoFattura = Sospendi(cn, tx, acquisto.ContoId, chiave, Euro(imponibile),
                $"Fattura Stripe {fattura}: incassati {Euro(pagato):0.00} € su un totale di {Euro(totale):0.00} €. " +
                "Credito del cliente o pagamento parziale: la fattura va emessa a mano.");
        // The payment reference comes only from data fetched from Stripe. Without it the incasso
        // has an empty payment id, which Rimborso fills in later.
        var pagamento = risolti?.PagamentoDellaFattura ?? "";
        ScriviIncasso(cn, tx, fattura, acquisto, pagamento, licenzaId, pagato, imposta, chiave);
        // The AI allowance for the paid period is recorded only for a Zalvoro subscription with a
        // valid period. The last flag is true only when the licence is not revoked, the invoice
        // was paid in full, and the currency is EUR.
        if (voce is not null && voce.Prodotto == "Zalvoro" && voce.Abbonamento && daIl is { } dal && dal < finoA.Value)
            _commercio.SaldoAi.PeriodoPagatoIn(cn, tx, acquisto.ContoId, fattura, sub, dal, finoA.Value, postazioni,
                revocataIl is null && pagato == totale && S(o, "currency") == "eur");
        var rimborso = RimborsiInAttesa(cn, tx, LeggiIncasso(cn, tx, "incasso_id", fattura), pagamento, fattura, uscita);
        // The launch check runs only on the invoice that created the subscription, so renewals do
        // not repeat the warning.
        var lancio = S(o, "billing_reason") == "subscription_create" ? LancioGiaUsato(cn, tx, acquisto) : "";
        return (true, $"{esito} {esitoFattura}{rimborso}{lancio}");
    }

    /// <summary>La fattura pagata di un abbonamento a una voce che il portale
    /// non vende: nessuna licenza, incasso fra le sospese, e l'abbonamento va
    /// chiuso su Stripe.</summary>
    private (bool, string) AbbonamentoNonVendibile(
        SqliteConnection cn, SqliteTransaction tx, JsonElement o,
        Acquisto a, VoceListino voce, string fattura, string sub,
        DatiRisolti? risolti, Uscita uscita)
    {
        // The order is marked paid as in FatturaPagata, so the history shows the payment even
        // though nothing is licensed.
        Esegui(cn, tx, """
            UPDATE acquisti SET stato=CASE WHEN stato=$ap THEN $pa ELSE stato END,
                pagato_il=CASE WHEN pagato_il='' THEN $q ELSE pagato_il END,
                abbonamento_id=CASE WHEN abbonamento_id='' THEN $b ELSE abbonamento_id END
            WHERE acquisto_id=$i;
            """, ("$ap", "aperto"), ("$pa", "pagato"), ("$q", _clock.Now.ToString("O")),
            ("$b", sub), ("$i", a.AcquistoId));
        AssicuraAbbonamento(cn, tx, sub, a, "active");
        // A subscription to an item not sold on the portal is always handed back for closing,
        // unless it is already canceled.
        if (LeggiAbbonamento(cn, tx, sub) is { } ab && ab.Stato != "canceled")
            uscita.DaChiudere = sub;
        // The invoice id stays the dedupe key, so replays do not suspend the same amount twice.
        if (LeggiIncasso(cn, tx, "incasso_id", fattura) is not null)
            return (true, $"«{voce.Nome}» non si vende dal portale: la fattura {fattura} era già registrata, nessun doppione.");
        var totale = L(o, "amount_paid") ?? 0;
        if (totale <= 0)
            return (true, $"«{voce.Nome}» non si vende dal portale: fattura {fattura} a importo zero, nessuna licenza.");
        // Tax is gross minus net, and both fall back to the amount paid when Stripe omits them.
        var lordo = L(o, "total") ?? totale;
        var imponibile = L(o, "total_excluding_tax") ?? lordo;
        var chiave = "stripe:" + fattura;
        Sospendi(cn, tx, a.ContoId, chiave, Euro(imponibile),
            $"«{voce.Nome}» pagata ma non si vende dal portale: {voce.MotivoNonVendibile} Nessuna licenza emessa: " +
            "rimborsare il cliente o emettere a mano licenza e fattura. Il portale chiede a Stripe di chiudere l'abbonamento.");
        ScriviIncasso(cn, tx, fattura, a, risolti?.PagamentoDellaFattura ?? "", "", totale,
            lordo - imponibile, chiave);
        return (true, $"«{voce.Nome}» non si vende dal portale: incasso fra le sospese, nessuna licenza emessa; l'abbonamento va chiuso su Stripe.");
    }

    /// <summary>Un tentativo di pagamento respinto: il portale lo annota
    /// sull'abbonamento e mette in coda l'avviso al cliente. La licenza non
    /// cambia.</summary>
    private (bool, string) PagamentoNonRiuscito(SqliteConnection cn, SqliteTransaction tx, JsonElement o, DateTimeOffset quando)
    {
        // Applies only to this portal's subscriptions that already have a row. A failure for an
        // unknown subscription is not ours.
        var sub = S(o, "parent", "subscription_details", "subscription");
        if (S(o, "parent", "subscription_details", "metadata", "app") != "zalvoro-v2"
            || sub is null || LeggiAbbonamento(cn, tx, sub) is not { } abb)
            return (false, "Pagamento non riuscito di un altro prodotto, o di un abbonamento sconosciuto qui: nessun effetto.");
        // The attempt count shows 0 when Stripe omits it. A missing next attempt means Stripe will
        // not retry.
        var tentativo = L(o, "attempt_count") ?? 0;
        var riprova = L(o, "next_payment_attempt") is { } prossimo
            ? "Stripe riprova il " + Giorno(DateTimeOffset.FromUnixTimeSeconds(prossimo)) + "."
            : "Stripe non riprova più: l'abbonamento resta non pagato o si chiude, secondo le impostazioni del conto Stripe.";
        var nota = $"Pagamento non riuscito il {Giorno(quando)} (tentativo {tentativo}). {riprova} " +
                   "La licenza vale fino alla fine del periodo pagato più la tolleranza, e niente di più.";
        // The note replaces the previous one, and the licence is not touched, as the summary
        // states.
        Esegui(cn, tx, "UPDATE abbonamenti SET nota=$n, aggiornato_il=$q WHERE abbonamento_id=$b;",
            ("$n", nota), ("$q", _clock.Now.ToString("O")), ("$b", abb.AbbonamentoId));
        var fatturaId = S(o, "id") ?? "";
        // Without an invoice id no notice is queued, since the notice key is built from it.
        if (fatturaId.Length > 0)
        {
            var dati = new Dictionary<string, string>
            {
                ["fattura"] = fatturaId,
                ["voce"] = Listino.Voce(abb.Codice)?.Nome ?? abb.Codice,
                ["postazioni"] = abb.Postazioni.ToString(CultureInfo.InvariantCulture),
                ["riprova"] = L(o, "next_payment_attempt") is { } n ? AvvisiDiServizio.Iso(DateTimeOffset.FromUnixTimeSeconds(n)) : "",
                ["fineLicenza"] = abb.LicenzaId.Length > 0 && Licenze.Leggi(cn, tx, abb.LicenzaId) is { ScadeIl: { } fine } l ? AvvisiDiServizio.Iso(fine.AddDays(Math.Max(0, l.TolleranzaGiorni))) : "",
            };
            // One notice per invoice, valid for ValiditaPagamento after the event time.
            AvvisiDiServizio.Accoda(cn, tx, AvvisiDiServizio.ChiavePagamento(fatturaId),
                "pagamento-non-riuscito", abb.ContoId,
                abb.AbbonamentoId, dati, _clock.Now, quando + AvvisiDiServizio.ValiditaPagamento);
        }
        return (true, $"Abbonamento {abb.AbbonamentoId}: {nota}");
    }

    /// <summary>Cambio dell'abbonamento: stato, disdetta a fine periodo e fine
    /// del periodo segnati dal portale, <strong>licenza lasciata com'è</strong> —
    /// vale fino alla fine del periodo pagato più la tolleranza. Se Stripe ha
    /// già fornito lo stato attuale dell'abbonamento, si usa quello.</summary>
    private (bool, string) AbbonamentoCambiato(SqliteConnection cn, SqliteTransaction tx,
        JsonElement evento, bool terminato, DatiRisolti? risolti, DateTimeOffset quando)
    {
        var abId = S(evento, "id") ?? "";
        // The freshly fetched subscription is used only if its id matches the event, so stale
        // event data never overrides current state.
        var ab = risolti?.AbbonamentoAttuale is { } attuale && S(attuale, "id") == abId ? attuale : evento;
        // Stripe's canceled status counts as terminated even on an update event.
        terminato = terminato || S(ab, "status") == "canceled";
        var prima = LeggiAbbonamento(cn, tx, abId);
        // A subscription first seen through this event is created from its metadata, if the tag
        // and the purchase match. Otherwise the event is not ours.
        if (prima is null)
        {
            if (S(ab, "metadata", "app") != "zalvoro-v2"
                || S(ab, "metadata", "acquisto") is not { } acquistoId
                || LeggiAcquisto(cn, tx, acquistoId) is not { } acquisto)
                return (false, "Abbonamento di un altro prodotto, o sconosciuto qui: nessun effetto.");
            AssicuraAbbonamento(cn, tx, abId, acquisto, S(ab, "status") ?? "");
            prima = LeggiAbbonamento(cn, tx, abId)!;
        }
        // A missing status keeps the stored state, while termination always forces canceled.
        var stato = terminato ? "canceled" : S(ab, "status") ?? prima.Stato;
        var disdetto = ab.TryGetProperty("cancel_at_period_end", out var cape) && cape.ValueKind == JsonValueKind.True;
        DateTimeOffset? finePeriodo = null;
        // The period end is the latest current_period_end across the subscription items. Without
        // any, the stored end stays, through the empty $f.
        if (ab.TryGetProperty("items", out var items) && items.TryGetProperty("data", out var voci)
            && voci.ValueKind == JsonValueKind.Array)
            foreach (var item in voci.EnumerateArray())
                if (L(item, "current_period_end") is { } fine)
                {
                    var f = DateTimeOffset.FromUnixTimeSeconds(fine);
                    if (finePeriodo is null || f > finePeriodo) finePeriodo = f;
                }
        // The date printed for termination is ended_at, then canceled_at, then the event time.
        var finito = (L(ab, "ended_at") ?? L(ab, "canceled_at")) is { } t
            ? DateTimeOffset.FromUnixTimeSeconds(t) : quando;
        // Withdrawing a cancellation clears a note that started with "Disdetto". Any other note
        // stays.
        var nota = terminato
            ? $"Abbonamento terminato il {Giorno(finito)}. La licenza vale fino alla fine del periodo pagato più la tolleranza."
            : disdetto
                ? "Disdetto: finisce alla fine del periodo pagato" + (finePeriodo is { } fp ? ", il " + Giorno(fp) : "") + ", e non si rinnova."
                : prima.Nota.StartsWith("Disdetto", StringComparison.Ordinal) ? "" : prima.Nota;
        Esegui(cn, tx, """
            UPDATE abbonamenti SET stato=$s, disdetto=$d, fine_periodo=CASE WHEN $f='' THEN fine_periodo ELSE $f END,
                nota=$n, aggiornato_il=$q WHERE abbonamento_id=$b;
            """, ("$s", stato), ("$d", disdetto ? 1 : 0), ("$f", finePeriodo?.ToString("O") ?? ""),
            ("$n", nota), ("$q", _clock.Now.ToString("O")), ("$b", abId));
        // A notice is queued only when the cancellation is new and the subscription is not
        // terminated, the same rule as SegnaDisdetta.
        if (disdetto && !terminato && !prima.Disdetto)
            AccodaDisdetta(cn, tx, prima, finePeriodo ?? prima.FinePeriodo);
        return (true, $"Abbonamento {abId}: stato «{stato}»{(disdetto ? ", disdetto a fine periodo" : "")}. " +
            "La licenza non cambia: vale fino alla fine del periodo pagato più la tolleranza.");
    }

    /// <summary>Un addebito rimborsato. Se l'incasso non c'è ancora ma
    /// l'acquisto sì, il rimborso resta in attesa dell'incasso.</summary>
    private (bool, string) Rimborso(SqliteConnection cn, SqliteTransaction tx, JsonElement o, DatiRisolti? risolti, Uscita uscita)
    {
        var addebito = S(o, "id") ?? "";
        var pagamento = S(o, "payment_intent");
        // The refund is matched first by payment intent, then by the invoice that Stripe data
        // links to the payment.
        var incasso = pagamento is { Length: > 0 } ? LeggiIncasso(cn, tx, "pagamento_id", pagamento) : null;
        if (incasso is null && risolti?.FatturaDelPagamento is { Length: > 0 } fatturaDelPagamento)
            incasso = LeggiIncasso(cn, tx, "incasso_id", fatturaDelPagamento);
        var rimborsato = L(o, "amount_refunded") ?? 0;
        // With no incasso yet, the refund is parked only if Stripe data names one of this portal's
        // purchases.
        if (incasso is null)
        {
            if (risolti?.AcquistoDelRimborso is { Length: > 0 } acquistoId
                && LeggiAcquisto(cn, tx, acquistoId) is { } acquisto)
            {
                // Upsert on the charge: the refunded amount only grows, keeping the larger
                // cumulative value, and already-applied rows are never changed.
                Esegui(cn, tx, """
                    INSERT INTO rimborsi_in_attesa (addebito_id, pagamento_id, fattura_id, acquisto_id, rimborsato_cent, totale, creato_il)
                    VALUES ($a, $p, $f, $q, $r, $t, $c)
                    ON CONFLICT(addebito_id) DO UPDATE SET
                        rimborsato_cent=MAX(rimborsato_cent, excluded.rimborsato_cent), totale=excluded.totale
                    WHERE applicato_il='';
                    """, ("$a", addebito), ("$p", pagamento ?? ""), ("$f", risolti.FatturaDelPagamento ?? ""),
                    ("$q", acquisto.AcquistoId), ("$r", rimborsato), ("$t", L(o, "amount") ?? 0),
                    ("$c", _clock.Now.ToString("O")));
                return (true, $"Rimborso di {Euro(rimborsato):0.00} € (addebito {addebito}) arrivato prima del suo incasso " +
                    $"(acquisto {acquisto.AcquistoId}): in attesa. Quando l'incasso arriva, il rimborso si applica.");
            }
            // A refund of anything else is recorded as not ours.
            return (false, "Rimborso di un pagamento che non è una vendita di questo portale: nessun effetto.");
        }
        // Fills in the payment id on an incasso written without one, so later refunds match it
        // directly.
        if (incasso.PagamentoId.Length == 0 && pagamento is { Length: > 0 })
            Esegui(cn, tx, "UPDATE incassi SET pagamento_id=$p WHERE incasso_id=$i;",
                ("$p", pagamento), ("$i", incasso.IncassoId));
        // Full refund if Stripe says so or the cumulative amount reaches the incasso total.
        var tutto = (o.TryGetProperty("refunded", out var refunded) && refunded.ValueKind == JsonValueKind.True)
            || rimborsato >= incasso.TotaleCent;
        return ApplicaRimborso(cn, tx, incasso, addebito, rimborsato, tutto, uscita);
    }

    /// <summary>Applica la parte nuova di un rimborso: nota di credito fra le
    /// sospese, storno del saldo AI e, per un rimborso totale dell'ultimo
    /// incasso della licenza, revoca della licenza.</summary>
    private (bool, string) ApplicaRimborso(SqliteConnection cn, SqliteTransaction tx, Incasso incasso,
        string addebito, long rimborsato, bool tutto, Uscita uscita)
    {
        // Stripe's amount is cumulative, so only the part beyond what is already recorded is new.
        // Example: 3000 recorded and 5000 now gives 2000; a repeat of 5000 gives 0 and no effect.
        var nuovo = rimborsato - incasso.RimborsatoCent;
        if (nuovo <= 0)
            return (true, $"Rimborso di {incasso.IncassoId} già registrato: nessun effetto.");
        // The cumulative amount is stored before anything else, so a replay finds it already
        // applied.
        Esegui(cn, tx, "UPDATE incassi SET rimborsato_cent=$r WHERE incasso_id=$i;",
            ("$r", rimborsato), ("$i", incasso.IncassoId));
        var fattura = _commercio.Fatture.PerChiaveIn(cn, tx, incasso.ChiaveFattura);
        var imponibile = incasso.TotaleCent - incasso.ImpostaCent;
        // Net share of the new part, rounded away from zero. Example: 2000 of a 12200 total with
        // 10000 net gives 1639.34, so 1639.
        var imponibileNuovo = incasso.TotaleCent == 0 ? 0
            : (long)Math.Round((decimal)nuovo * imponibile / incasso.TotaleCent, MidpointRounding.AwayFromZero);
        var voce = LeggiAcquisto(cn, tx, incasso.AcquistoId) is { } acquisto ? Listino.Voce(acquisto.Codice) : null;
        // For AI top-ups and Zalvoro subscriptions, the balance gets the cumulative net refunded,
        // not the delta, with the full-refund flag.
        if (voce is not null && (voce.RicaricaAi || voce.Prodotto == "Zalvoro" && voce.Abbonamento))
        {
            var imponibileRimborsato = incasso.TotaleCent == 0 ? 0
                : (long)Math.Round((decimal)rimborsato * imponibile / incasso.TotaleCent, MidpointRounding.AwayFromZero);
            _commercio.SaldoAi.RimborsoIn(cn, tx, incasso.ContoId, incasso.IncassoId, imponibileRimborsato, tutto);
            if (tutto && voce.RicaricaAi)
                Esegui(cn, tx, "UPDATE acquisti SET stato=$s WHERE acquisto_id=$i;",
                    ("$s", "rimborsato"), ("$i", incasso.AcquistoId));
        }
        // Revocation happens only on a full refund of a licence's most recent incasso, or of a
        // licence with no subscription. Refunding an old period leaves the licence valid.
        var abbonamento = incasso.LicenzaId.Length == 0 ? null : AbbonamentoDellaLicenza(cn, tx, incasso.LicenzaId);
        var ultimo = abbonamento is null || UltimoIncassoDellaLicenza(cn, tx, incasso.LicenzaId) == incasso.IncassoId;
        var revoca = tutto && incasso.LicenzaId.Length > 0 && ultimo;
        var dove = fattura is not null
            ? "sulla fattura " + fattura.NumeroDocumento + " del " + Giorno(fattura.Data)
            : "su un incasso che era già fra le sospese";
        var notaLicenza = !tutto
            ? " Rimborso parziale: la licenza resta valida."
            : revoca || incasso.LicenzaId.Length == 0
                ? ""
                : " Rimborso totale di un periodo già superato: la licenza copre anche i periodi pagati dopo e resta valida. Decide il titolare: revocarla (e rimborsare anche il resto) o lasciarla.";
        // The key includes the cumulative amount, so each partial refund step becomes its own
        // suspended credit note.
        Sospendi(cn, tx, incasso.ContoId, $"stripe:rimborso:{addebito}:{rimborsato}", Euro(imponibileNuovo),
            $"Rimborso di {Euro(nuovo):0.00} € (addebito Stripe {addebito}) {dove}. " +
            "Il modulo delle fatture non emette note di credito: la nota di credito va emessa a mano." + notaLicenza);
        var effetto = "";
        if (revoca)
        {
            // The revocation date is set only if the licence is not already revoked, which keeps
            // the first reason.
            Esegui(cn, tx, "UPDATE licenze SET revocata_il=$q, motivo_revoca=$m WHERE licenza_id=$l AND revocata_il='';",
                ("$q", _clock.Now.ToString("O")), ("$m", "rimborsata (" + addebito + ")"), ("$l", incasso.LicenzaId));
            Esegui(cn, tx, "UPDATE acquisti SET stato=$r WHERE acquisto_id=$i;",
                ("$r", "rimborsato"), ("$i", incasso.AcquistoId));
            effetto = " Licenza " + incasso.LicenzaId + " revocata.";
            if (abbonamento is not null)
            {
                Esegui(cn, tx, "UPDATE abbonamenti SET nota=$n, aggiornato_il=$q WHERE abbonamento_id=$b;",
                    ("$n", "Rimborsato il " + Giorno(_clock.Now) + ": licenza revocata, e l'abbonamento si chiude su Stripe."),
                    ("$q", _clock.Now.ToString("O")), ("$b", abbonamento.AbbonamentoId));
                if (abbonamento.Stato != "canceled")
                {
                    // Handed back so the caller closes the subscription on Stripe after commit.
                    uscita.DaChiudere = abbonamento.AbbonamentoId;
                    effetto += " L'abbonamento " + abbonamento.AbbonamentoId + " va chiuso su Stripe.";
                }
            }
        }
        else if (tutto && !ultimo)
        {
            effetto = " Periodo già superato: la licenza resta, decide il titolare (vedi la sospesa).";
        }
        return (true, $"Rimborso di {Euro(nuovo):0.00} € su {incasso.IncassoId}: nota di credito fra le sospese.{effetto}");
    }

    private static Abbonamento? AbbonamentoDellaLicenza(SqliteConnection cn, SqliteTransaction? tx, string licenzaId)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        // The first subscription that carries this licence. Only used to tell whether the licence
        // is subscription-based.
        cmd.CommandText = $"SELECT {ColonneAbbonamento} FROM abbonamenti WHERE licenza_id=$l LIMIT 1;";
        cmd.Parameters.AddWithValue("$l", licenzaId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Abb(r) : null;
    }

    private static string? UltimoIncassoDellaLicenza(SqliteConnection cn, SqliteTransaction? tx, string licenzaId)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        // rowid breaks ties when two incassi share a timestamp, so the last one written wins.
        cmd.CommandText = "SELECT incasso_id FROM incassi WHERE licenza_id=$l ORDER BY creato_il DESC, rowid DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$l", licenzaId);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Applica i rimborsi arrivati prima dell'incasso, per pagamento o
    /// per fattura.</summary>
    private string RimborsiInAttesa(SqliteConnection cn, SqliteTransaction tx, Incasso? incasso,
        string pagamento, string fattura, Uscita uscita)
    {
        var attesi = new List<(string Addebito, long Rimborsato, long Totale)>();
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Matches only on non-empty ids, so an empty payment or invoice argument cannot match
            // rows where that field is also empty.
            cmd.CommandText = """
                SELECT addebito_id, rimborsato_cent, totale FROM rimborsi_in_attesa
                WHERE applicato_il='' AND ((pagamento_id<>'' AND pagamento_id=$p) OR (fattura_id<>'' AND fattura_id=$f))
                ORDER BY creato_il;
                """;
            cmd.Parameters.AddWithValue("$p", pagamento);
            cmd.Parameters.AddWithValue("$f", fattura);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                attesi.Add((r.GetString(0), r.GetInt64(1), r.GetInt64(2)));
        }
        var esito = "";
        foreach (var (addebito, rimborsato, totale) in attesi)
        {
            // The incasso is read again on each pass because ApplicaRimborso updates
            // rimborsato_cent, and the next parked refund must see that.
            var attuale = LeggiIncasso(cn, tx, "incasso_id", incasso!.IncassoId)!;
            // Full if the amount reaches the incasso total, or the charge total recorded with the
            // parked refund.
            var tutto = rimborsato >= attuale.TotaleCent || totale > 0 && rimborsato >= totale;
            var applicato = ApplicaRimborso(cn, tx, attuale, addebito, rimborsato, tutto, uscita).Item2;
            // Marked applied in the same transaction, so the row is never applied twice.
            Esegui(cn, tx, "UPDATE rimborsi_in_attesa SET applicato_il=$q WHERE addebito_id=$a;",
                ("$q", _clock.Now.ToString("O")), ("$a", addebito));
            esito += " Rimborso arrivato prima: " + applicato;
        }
        return esito;
    }

    /// <summary>Emette la fattura di un incasso, o la mette fra le sospese se
    /// non si può emettere in automatico.</summary>
    private string FatturaDellIncasso(SqliteConnection cn, SqliteTransaction tx, string contoId, string chiave,
        long imponibileCent, long impostaCent, long totaleCent, string descrizione,
        ContestoEvento c, Acquisto a, string? valuta, string? paeseCarta)
    {
        var imponibile = Euro(imponibileCent);
        // Any currency other than euro is suspended, including a missing one. No exchange rate is
        // applied.
        if (!string.Equals(valuta, "eur", StringComparison.OrdinalIgnoreCase))
            return Sospendi(cn, tx, contoId, chiave, imponibile,
                "Incasso in «" + (valuta ?? "valuta non dichiarata") + "», non in euro: la fattura va emessa a mano, con il cambio del giorno. Il portale non inventa un cambio.");
        if (c.Azienda is null)
            return Sospendi(cn, tx, contoId, chiave, imponibile, "Dati dell'azienda non configurati: la fattura non è stata emessa.");
        if (c.Cliente is null)
            return Sospendi(cn, tx, contoId, chiave, imponibile, "Dati fiscali del cliente mancanti: la fattura non è stata emessa.");
        // The VAT treatment is recomputed from current data. If it cannot be applied
        // automatically, its reason becomes the suspension reason.
        var iva = Iva.Per(c.Azienda, c.Cliente);
        if (!iva.Automatica)
            return Sospendi(cn, tx, contoId, chiave, imponibile, iva.Motivo);
        var nazione = (c.Cliente.Nazione ?? "").Trim().ToUpperInvariant();
        // Senza IVA per un cliente estero solo se il paese della carta conferma
        // quello dichiarato.
        if (nazione != "IT" && iva.Aliquota == 0m && iva.Natura == "N2.1")
        {
            var paese = (paeseCarta ?? "").Trim().ToUpperInvariant();
            if (paese != nazione)
                return Sospendi(cn, tx, contoId, chiave, imponibile,
                    "Cliente dichiarato in " + nazione + ", " +
                    (paese.Length == 0 ? "ma il paese della carta non si è potuto leggere da Stripe" : "ma la carta è emessa in " + paese) +
                    ": senza riscontro del paese la fattura senza IVA non si emette in automatico. Verificare paese e partita IVA (VIES) ed emettere la fattura a mano, con o senza IVA.");
        }
        if (_commercio.PercheFatturaAMano(c.Cliente, iva, imponibile, c.PartitaIva) is { } perche)
            return Sospendi(cn, tx, contoId, chiave, imponibile, perche);
        // The recomputed tax must match what Stripe collected to the cent, so a change of rate or
        // customer data after ordering goes to manual invoicing.
        var dovuta = Iva.Imposta(imponibile, iva.Aliquota);
        if (dovuta != Euro(impostaCent))
            return Sospendi(cn, tx, contoId, chiave, imponibile,
                $"IVA incassata da Stripe {Euro(impostaCent):0.00} € su {imponibile:0.00} €, ma quella dovuta oggi è {dovuta:0.00} € ({iva.Aliquota:0.##}%): l'anagrafica o l'aliquota sono cambiate dopo l'acquisto " +
                $"(acquisto {a.AcquistoId}, IVA allora {a.Aliquota:0.##}%). La fattura va emessa a mano.");
        // Only this call issues an invoice. Every other branch of this method suspends it.
        var emessa = _commercio.Fatture.EmettiIn(cn, tx, contoId, chiave, c.Azienda, c.Cliente, descrizione, 0,
            imponibile, iva, _clock.Now);
        return $"Fattura {emessa.NumeroDocumento} emessa per € {emessa.Totale:0.00}.";
    }

    private string Sospendi(SqliteConnection cn, SqliteTransaction tx, string contoId, string chiave,
        decimal imponibile, string motivo)
    {
        // Suspended with the net amount, zero in the second amount argument, and the reason. The
        // returned text goes into the event outcome.
        _commercio.Fatture.SospendiIn(cn, tx, contoId, chiave, imponibile, 0, motivo);
        return "Fattura NON emessa, fra le sospese: " + motivo;
    }

    private void AssicuraAbbonamento(SqliteConnection cn, SqliteTransaction tx, string sub, Acquisto a, string stato)
    {
        // An empty subscription id is a no-op. An existing row is never overwritten, so state set
        // by other events survives.
        if (sub.Length == 0) return;
        Esegui(cn, tx, """
            INSERT INTO abbonamenti (abbonamento_id, conto_id, acquisto_id, codice, licenza_id, postazioni, stato, aggiornato_il)
            VALUES ($b, $c, $a, $k, $l, $p, $s, $q)
            ON CONFLICT(abbonamento_id) DO NOTHING;
            """, ("$b", sub), ("$c", a.ContoId), ("$a", a.AcquistoId), ("$k", a.Codice),
            ("$l", a.LicenzaId), ("$p", a.Postazioni), ("$s", stato), ("$q", _clock.Now.ToString("O")));
    }

    /// <summary>
    /// INSERT OR IGNORE keeps the first incasso for an id, and callers check for it first to report
    /// duplicates.
    /// </summary>
    private void ScriviIncasso(SqliteConnection cn, SqliteTransaction tx, string id, Acquisto a,
        string pagamento, string licenzaId, long totale, long imposta, string chiave)
        => Esegui(cn, tx, """
            INSERT OR IGNORE INTO incassi (incasso_id, conto_id, acquisto_id, pagamento_id, licenza_id, totale_cent,
                imposta_cent, chiave_fattura, creato_il)
            VALUES ($i, $c, $a, $p, $l, $t, $m, $k, $q);
            """, ("$i", id), ("$c", a.ContoId), ("$a", a.AcquistoId), ("$p", pagamento),
            ("$l", licenzaId), ("$t", totale), ("$m", imposta), ("$k", chiave),
            ("$q", _clock.Now.ToString("O")));

    // ────────────────────────────────────────────────────────────────────
    //  Registro degli eventi
    // ────────────────────────────────────────────────────────────────────
    private static EventoLetto? LeggiEvento(SqliteConnection cn, SqliteTransaction? tx, string id)
    {
        // Returns whether the stored event was ours, and its outcome. Null means it was never
        // recorded.
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT nostro, esito FROM eventi_stripe WHERE evento_id=$i;";
        cmd.Parameters.AddWithValue("$i", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? new EventoLetto(r.GetInt32(0) != 0, r.GetString(1)) : null;
    }

    /// <summary>
    /// INSERT OR IGNORE keeps the first record if two deliveries of the same id race.
    /// </summary>
    private int ScriviEvento(SqliteConnection cn, SqliteTransaction? tx, string id, string tipo,
        long creato, string via, bool nostro, string esito)
        => Esegui(cn, tx, """
            INSERT OR IGNORE INTO eventi_stripe (evento_id, tipo, creato, via, nostro, esito, elaborato_il)
            VALUES ($i, $t, $c, $v, $n, $e, $q);
            """, ("$i", id), ("$t", tipo), ("$c", creato), ("$v", via), ("$n", nostro ? 1 : 0),
            ("$e", esito), ("$q", _clock.Now.ToString("O")));

    // ────────────────────────────────────────────────────────────────────
    //  Letture
    // ────────────────────────────────────────────────────────────────────
    private static Acquisto? LeggiAcquisto(SqliteConnection cn, SqliteTransaction? tx, string id)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"SELECT {ColonneAcquisto} FROM acquisti WHERE acquisto_id=$i;";
        cmd.Parameters.AddWithValue("$i", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Acq(r) : null;
    }

    /// <summary>
    /// Reads by position in ColonneAcquisto order. A blank pagato_il becomes a null payment date
    /// through Data.
    /// </summary>
    private static Acquisto Acq(SqliteDataReader r) => new(
        AcquistoId: r.GetString(0), ContoId: r.GetString(1), Codice: r.GetString(2),
        Postazioni: r.GetInt32(3), ImponibileCent: r.GetInt64(4),
        Aliquota: decimal.Parse(r.GetString(5), CultureInfo.InvariantCulture), ImpostaCent: r.GetInt64(6),
        TotaleCent: r.GetInt64(7), Lancio: r.GetInt32(8) != 0, SessioneId: r.GetString(9),
        Stato: r.GetString(10), AbbonamentoId: r.GetString(11), PagamentoId: r.GetString(12),
        LicenzaId: r.GetString(13), CreatoIl: DateTimeOffset.Parse(r.GetString(14), CultureInfo.InvariantCulture),
        PagatoIl: Data(r.GetString(15)));
    private static Abbonamento? LeggiAbbonamento(SqliteConnection cn, SqliteTransaction? tx, string id)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"SELECT {ColonneAbbonamento} FROM abbonamenti WHERE abbonamento_id=$i;";
        cmd.Parameters.AddWithValue("$i", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Abb(r) : null;
    }

    /// <summary>
    /// Positional reader matching ColonneAbbonamento, with an empty fine_periodo read as null.
    /// </summary>
    private static Abbonamento Abb(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
        r.GetInt32(5), r.GetString(6), r.GetInt32(7) != 0, Data(r.GetString(8)), r.GetString(9),
        DateTimeOffset.Parse(r.GetString(10), CultureInfo.InvariantCulture));

    private static Incasso? LeggiIncasso(SqliteConnection cn, SqliteTransaction? tx, string colonna, string valore)
    {
        // An empty id gives null without a query, so unset payment or invoice references never
        // match anything.
        if (valore.Length == 0) return null;
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        // The column name is not taken from the argument. Anything other than "pagamento_id"
        // selects incasso_id, and only the value is a parameter.
        cmd.CommandText = $"""
            SELECT incasso_id, conto_id, acquisto_id, pagamento_id, licenza_id, totale_cent, imposta_cent,
                   rimborsato_cent, chiave_fattura, creato_il
            FROM incassi WHERE {(colonna == "pagamento_id" ? "pagamento_id" : "incasso_id")}=$v LIMIT 1;
            """; cmd.Parameters.AddWithValue("$v", valore);
        using var r = cmd.ExecuteReader();
        return r.Read() ? new Incasso(r.GetString(0), r.GetString(1), r.GetString(2),
            r.GetString(3), r.GetString(4), r.GetInt64(5), r.GetInt64(6),
            r.GetInt64(7), r.GetString(8), DateTimeOffset.Parse(r.GetString(9), CultureInfo.InvariantCulture)) : null;
    }

    /// <summary>
    /// Binds each name and value pair as given and returns the affected row count. Some callers use
    /// that count, others ignore it.
    /// </summary>
    private static int Esegui(SqliteConnection cn, SqliteTransaction? tx, string sql, params (string, object)[] parametri)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (nome, valore) in parametri)
            cmd.Parameters.AddWithValue(nome, valore);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>La riga di fattura di una licenza perpetua.</summary>
    public static string DescrizioneUnaTantum(VoceListino voce, string licenzaId, DateTimeOffset acquisto)
        => voce.Nome
           + (voce.Postazioni > 1 && !voce.Nome.Contains("postazion", StringComparison.OrdinalIgnoreCase)
               ? $", {voce.Postazioni} postazioni" : "")
           + ", licenza perpetua " + licenzaId.Substring(0, Math.Min(8, licenzaId.Length))
           + ", " + Assistenza(acquisto);

    /// <summary>La fine dell'assistenza di sicurezza: cinque anni dall'ora di
    /// Roma di <paramref name="dal"/>.</summary>
    public static DateTimeOffset FineAssistenza(DateTimeOffset dal)
        => TimeZoneInfo.ConvertTime(dal, Roma).AddYears(AnniDiAssistenza);

    /// <summary>
    /// On a host without that time zone, Rome dates fall back to UTC.
    /// </summary>
    private static TimeZoneInfo TrovaRoma()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome"); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Utc; }
    }

    /// <summary>Il testo dell'assistenza di sicurezza, per la fattura.</summary>
    public static string Assistenza(DateTimeOffset dal)
        => "assistenza di sicurezza fino a " +
           FineAssistenza(dal).ToString("MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>L'intestatario della licenza: la ragione sociale se c'è,
    /// altrimenti l'email del conto.</summary>
    private static string Intestatario(ContestoEvento c) =>
        c.Cliente?.Denominazione is {Length: > 0} n ? n :
        c.Email is {Length: > 0} e ? e : "cliente del portale";

    /// <summary>
    /// Cents to euros with exact decimal division, for example 12345 becomes 123.45.
    /// </summary>
    private static decimal Euro(long centesimi) => centesimi / 100m;

    /// <summary>
    /// Blank or whitespace text reads as no date.
    /// </summary>
    private static DateTimeOffset? Data(string s)
        => string.IsNullOrWhiteSpace(s) ? null
         : DateTimeOffset.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Il giorno, nell'ora di Roma.</summary>
    public static string Giorno(DateTimeOffset d)
        => TimeZoneInfo.ConvertTime(d, Roma).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only an object under data.object counts. Any other shape gives null and Applica rejects the
    /// event.
    /// </summary>
    private static JsonElement? Oggetto(JsonElement evento)
        => evento.TryGetProperty("data", out var d) && d.TryGetProperty("object", out var o)
           && o.ValueKind == JsonValueKind.Object ? o : null;

    /// <summary>La stringa al percorso, o <c>null</c>.</summary>
    public static string? S(JsonElement e, params string[] percorso)
    {
        // Each step needs an object that has the property. Any missing step or non-string leaf
        // gives null.
        foreach (var nome in percorso)
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(nome, out e))
                return null;
        return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    }

    /// <summary>Il numero intero al percorso, o <c>null</c>.</summary>
    public static long? L(JsonElement e, params string[] percorso)
    {
        foreach (var nome in percorso)
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(nome, out e))
                return null;
        // Non-integer numbers, numbers beyond the long range, and non-numbers all give null.
        return e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var n) ? n : null;
    }

    /// <summary>
    /// The same six types that Applica's switch handles. Any other type is recorded with no effect.
    /// </summary>
    public static readonly IReadOnlyList<string> EventiAscoltati =
    [
        "checkout.session.completed", "invoice.paid", "invoice.payment_failed",
        "customer.subscription.updated", "customer.subscription.deleted", "charge.refunded",
    ];

    /// <summary>
    /// Built once, and used by Giorno and FineAssistenza for every date shown or invoiced.
    /// </summary>
    private static readonly TimeZoneInfo Roma = TrovaRoma();

    /// <summary>
    /// A mutable holder passed into the handlers, since they return a tuple and can only report a
    /// subscription to close by setting this field.
    /// </summary>
    private sealed class Uscita
    {
        public string? DaChiudere;
    }

    /// <summary>
    /// Filled by Contesto outside the transaction. The VAT number is optional.
    /// </summary>
    private sealed record ContestoEvento(Acquisto? Acquisto, DatiAzienda? Azienda,
        DatiCliente? Cliente, string Email, PartitaIvaVerificata? PartitaIva = null);
    /// <summary>
    /// What a stored event row keeps: whether it was ours, and its outcome text.
    /// </summary>
    private sealed record EventoLetto(bool Nostro, string Esito);
}
