/*
 * Prices licence sales and turns verified Stripe webhook events into changes on purchases,
 * subscriptions, licences, receipts and invoices. On the pricing side, Prezzo computes cents with
 * VAT, and Lancio and PrezzoDelRinnovo decide whether a launch price applies from the account's
 * lock start, which InizioBlocco reads. On the event side, Applica is the entry point: it checks
 * the event, skips events already recorded in eventi_stripe, and sends each type to a handler. All
 * handlers share one SQLite connection and transaction, plus an Uscita that carries the
 * subscription to close on Stripe. Handlers record an incasso keyed by session or invoice id, then
 * either issue the invoice through FatturaDellIncasso or park it with Sospendi. After that they
 * apply refunds that were waiting for that incasso. Disputes keep their own table and only move
 * forward through their stages.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// All database work goes through _store: public members open their own read or transaction, while
/// private helpers take the open connection and transaction so several of them run inside one
/// atomic unit. Timestamps come from _clock and are stored as round-trip "O" strings, then parsed
/// back with the invariant culture.
/// </summary>
public sealed class Vendite {
    /// <summary>
    /// Every public method opens either InLettura or InTransazione on this store. The helpers
    /// receive cn/tx so an event's effects and its eventi_stripe row commit together.
    /// </summary>
    private readonly ZalvoroStore _store;
    private readonly IClock _clock;
    /// <summary>
    /// Supplies company data, customer data per account, invoices, AI balance, service notices,
    /// accounts and VAT-number checks; every invoice and suspended item goes through its Fatture.
    /// </summary>
    private readonly Commercio _commercio;

    /// <summary>
    /// The permission name quoted to owners whenever a dispute cannot be re-read from Stripe;
    /// RegistraContestazioneNonRiletta uses it as both the notice key and the text.
    /// </summary>
    public const string PermessoContestazioni = "Disputes: Read";

    /// <summary>
    /// RiattivaSospesa clears a subscription note only when the note starts with this text, which
    /// is how the note written when a dispute opens begins.
    /// </summary>
    private const string NotaDiSospensione = "Pagamento contestato";

    /// <summary>Colonne nell'ordine letto da <c>Cont</c>.</summary>
    private const string ColonneContestazione = """
        contestazione_id, addebito_id, pagamento_id, incasso_id, conto_id, acquisto_id, licenza_sospesa, importo_cent, motivo,
        stato, stato_stripe, aperta_il, chiusa_il
        """;

    /// <summary>Colonne nell'ordine letto da <c>Acq</c>.</summary>
    private const string ColonneAcquisto = """
        acquisto_id, conto_id, codice, postazioni, imponibile_cent, aliquota, imposta_cent, totale_cent, lancio,
        sessione_id, stato, abbonamento_id, pagamento_id, licenza_id, creato_il, pagato_il
        """;

    /// <summary>
    /// Column order read positionally by Abb; AbbonamentoDellaLicenza spells out the same list
    /// inline, so both must change together.
    /// </summary>
    private const string ColonneAbbonamento = """
        abbonamento_id, conto_id, acquisto_id, codice, licenza_id, postazioni, stato, disdetto, fine_periodo, nota, aggiornato_il
        """;

    /// <summary>Durata del periodo di assistenza, in anni. La licenza è perpetua, l'assistenza no.</summary>
    public const int AnniDiAssistenza = 5;

    /// <summary>
    /// Settable, so every pricing, launch and voce lookup reads whatever list is current at call
    /// time; the codes of subscription voci are rebuilt from it on each query.
    /// </summary>
    public Listino Listino { get; set; }

    /// <summary>
    /// Defaults the price list to Listino.Predefinito when none is passed. It creates only the
    /// contestazioni table and its index; the other tables read here are expected to exist.
    /// </summary>
    public Vendite(ZalvoroStore store, IClock clock, Commercio commercio, Listino? listino = null) {
        _store = store;
        _clock = clock;
        _commercio = commercio;
        Listino = listino ?? Listino.Predefinito;
        // IF NOT EXISTS makes repeated construction harmless. licenza_sospesa and chiusa_il
        // default to '' so the readers can always use GetString; Data turns '' into null.
        _store.InTransazione((cn, tx) => Esegui(cn, tx, """
            CREATE TABLE IF NOT EXISTS contestazioni (
                contestazione_id TEXT PRIMARY KEY,
                addebito_id      TEXT NOT NULL,
                pagamento_id     TEXT NOT NULL,
                incasso_id       TEXT NOT NULL,
                conto_id         TEXT NOT NULL,
                acquisto_id      TEXT NOT NULL,
                -- La licenza che QUESTA contestazione ha sospeso; vuota se non ne ha sospesa nessuna.
                licenza_sospesa  TEXT NOT NULL DEFAULT '',
                importo_cent     INTEGER NOT NULL,
                motivo           TEXT NOT NULL,
                -- aperta | richiesta | vinta | persa | chiusa
                stato            TEXT NOT NULL,
                stato_stripe     TEXT NOT NULL,
                aperta_il        TEXT NOT NULL,
                chiusa_il        TEXT NOT NULL DEFAULT '');
            CREATE INDEX IF NOT EXISTS ix_contestazioni_incasso ON contestazioni(incasso_id);
            """));
    }

    /// <summary>È un evento di contestazione presso la banca.</summary>
    public static bool DiContestazione(string tipo)
        => tipo?.StartsWith("charge.dispute.", StringComparison.Ordinal) ?? false;

    /// <summary>
    /// Prices a voce for a seat count. List and charged amounts are both computed so the caller can
    /// show the discount. Example: Centesimi 1000, launch 800, 3 seats, with lancio → imponibile
    /// 2400, list 3000; VAT on each is Iva.Imposta on 24.00 and 30.00 euro, scaled back to cents.
    /// </summary>
    public PrezzoVendita Prezzo(VoceListino voce, int postazioni, DatiCliente? cliente, bool lancio) {
        var azienda = _commercio.Azienda;
        // One-off voci always price one unit whatever is asked. Subscriptions take the seat count
        // but never less than 1, so 0 or a negative count is charged as 1.
        int n = voce.Abbonamento ? Math.Max(1, postazioni) : 1;
        // The launch price needs both the caller's request and a launch price on the voce; asking
        // for launch on a voce without one silently prices at list.
        bool dallancio = lancio && voce.Lancio != null;
        // Without company data, or without the customer's billing data, a fallback treatment at
        // rate 22 carries the message why the sale cannot start. A price can still be shown, but
        // no invoice can follow. Otherwise Iva.Per decides rate and treatment.
        var iva = azienda == null
            ? new TrattamentoIva(22m, null, null, null, false, "Dati dell'azienda non configurati: la fattura non può essere emessa, e la vendita non parte.")
            : cliente == null
                ? new TrattamentoIva(22m, null, null, null, false, "Prima di pagare servono i dati di fatturazione: senza, la fattura non si può emettere.")
                : Iva.Per(azienda, cliente);
        // Converts cents to euro, lets Iva.Imposta compute the tax, and rounds back to whole cents
        // away from zero. A half cent therefore always rounds up in magnitude.
        long IvaSu(long imponibile)
            => (long)Math.Round(Iva.Imposta((decimal)imponibile / 100, iva.Aliquota) * 100, MidpointRounding.AwayFromZero);
        long imponibileListino = voce.Centesimi * n;
        long imponibile = (dallancio ? voce.Lancio!.Centesimi : voce.Centesimi) * n;
        long ivaTotale = IvaSu(imponibile);
        long ivaListino = IvaSu(imponibileListino);
        return new PrezzoVendita(voce, n, dallancio, iva,
            imponibile, ivaTotale, imponibile + ivaTotale,
            imponibileListino, ivaListino, imponibileListino + ivaListino);
    }

    /// <summary>
    /// Decides whether the account may buy this voce at launch price and for how many monthly
    /// renewals. The result carries availability, a month count, the lock start and end, a reason
    /// for the customer, and the seats still allowed after the launch. alle overrides the clock;
    /// inizioInSospeso is an activation not yet recorded.
    /// </summary>
    public LancioDelConto Lancio(string contoId, VoceListino voce, DateTimeOffset? inizioInSospeso = null, DateTimeOffset? alle = null) {
        // An empty reason means there is nothing to tell the customer, for example a voce that
        // never had a launch price.
        LancioDelConto No(string perche) => new LancioDelConto(false, 0, null, null, perche, 0);

        if (voce.Lancio == null) return No("");
        var adesso = alle ?? _clock.Now;

        // First-month promotion: refused if the account already has a paid activation or one
        // pending, or if the same customer (matched by tax identifiers) has a paid activation on
        // another account. Otherwise it grants exactly one discounted month.
        if (voce.PromoPrimoMese) {
            if (InizioBlocco(contoId) is not null || inizioInSospeso is not null)
                return No("La promozione primo mese è riservata alla prima attivazione a pagamento del conto.");
            if (ClienteGiaAttivato(contoId) is { } altroConto)
                return No("Il prezzo di benvenuto è già stato usato per " + altroConto + ".");
            return new LancioDelConto(true, 1, null, null, "", 0);
        }

        // Once the launch window has closed, and if no end date is configured, there is simply no
        // launch. With an end date, accounts whose lock began by that date may still add seats at
        // launch price through LancioDopoLaFine.
        if (!Listino.LancioAperto(adesso)) {
            if (Listino.FineLancio is not { } fine) return No("");
            return LancioDopoLaFine(contoId, voce, adesso, fine)
                ?? No("Il prezzo di lancio si comprava fino al " + Giorno(fine) + ".");
        }
        // While the launch is open, a one-off voce always gets the launch price with no month
        // count, since there is nothing to renew.
        if (!voce.Abbonamento) return new LancioDelConto(true, 0, null, null, "", 0);

        // The lock starts at the earliest of the recorded first paid activation and the pending
        // start passed by the caller, so a checkout in progress already counts.
        var blocco = InizioBlocco(contoId);
        if (inizioInSospeso is { } sospeso && (blocco is null || sospeso < blocco))
            blocco = sospeso;

        // With no lock yet, a monthly voce gets the full BloccoMesi renewals at launch price;
        // other intervals get 0 months but still get the price.
        if (blocco is null)
            return new LancioDelConto(true, voce.Intervallo == "mese" ? Listino.BloccoMesi : 0, null, null, "", 0);
        // The lock lasts BloccoMesi months from its start. With 12 months, a lock started on the
        // 10th of a month ends on the 10th of the same month a year later, and from that instant
        // on the launch price is refused with both dates in the message.
        var fineBlocco = blocco.Value.AddMonths(Listino.BloccoMesi);
        if (adesso >= fineBlocco)
            return new LancioDelConto(false, 0, blocco.Value, fineBlocco,
                "Il prezzo di lancio del tuo conto è finito il " + Giorno(fineBlocco) + ", dodici mesi dopo la prima attivazione a pagamento.", 0);

        // Inside the lock, monthly voci get only the renewals left before the lock ends, as
        // counted by MesiFinoA.
        return new LancioDelConto(true, voce.Intervallo == "mese" ? MesiFinoA(adesso, fineBlocco, Listino.BloccoMesi) : 0, blocco.Value, fineBlocco, "", 0);
    }

    /// <summary>
    /// After the launch end, only lock-enabled subscriptions of the main product qualify. The
    /// account's lock must have started no later than the launch end and still be running. Seats
    /// bought at launch price and paid by the end, minus seats in live launch subscriptions, gives
    /// the seats that may still be reactivated at launch price.
    /// </summary>
    private LancioDelConto? LancioDopoLaFine(string contoId, VoceListino voce, DateTimeOffset adesso, DateTimeOffset fineLancio) {
        if (!voce.LancioConBlocco || voce.Prodotto != "Zalvoro") return null;
        if (InizioBlocco(contoId) is not { } inizio || inizio > fineLancio) return null;
        var fine = inizio.AddMonths(Listino.BloccoMesi);
        if (adesso >= fine) return null;

        var codici = Listino.Voci
            .Where(v => v.Abbonamento && v.Prodotto == "Zalvoro")
            .Select(v => v.Codice)
            .ToHashSet();
        // Both counts are read in one read so they come from the same database view.
        var (acquisti, gia) = _store.InLettura(cn => {
            int contati = 0;
            using (var cmd = cn.CreateCommand()) {
                // contati sums the seats of paid launch purchases whose code is a subscription
                // voce and whose payment time is on or before the launch end. Purchases paid later
                // never add allowance.
                cmd.CommandText = """
                    SELECT codice, postazioni, pagato_il FROM acquisti WHERE conto_id=$c AND lancio=1 AND stato=$p AND pagato_il<>'';
                    """;
                cmd.Parameters.AddWithValue("$c", contoId);
                cmd.Parameters.AddWithValue("$p", "pagato");
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    if (codici.Contains(reader.GetString(0))
                        && DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture) <= fineLancio)
                        contati += reader.GetInt32(1);
            }
            int attive = 0;
            using (var cmd = cn.CreateCommand()) {
                // attive sums the seats of launch subscriptions still live: not cancelled at
                // period end and not in the 'canceled' or 'incomplete_expired' states. The code
                // check runs in memory against the listino set.
                cmd.CommandText = """
                    SELECT b.codice, b.postazioni FROM abbonamenti b JOIN acquisti a ON a.acquisto_id=b.acquisto_id
                    WHERE b.conto_id=$c AND a.lancio=1 AND b.disdetto=0 AND b.stato NOT IN ('canceled', 'incomplete_expired');
                    """;
                cmd.Parameters.AddWithValue("$c", contoId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) if (codici.Contains(reader.GetString(0))) attive += reader.GetInt32(1);
            }
            return (contati, attive);
        });

        // Example: 5 seats bought before the end and 3 still live in subscriptions → 2 seats may
        // be reactivated at launch price, returned in the last field. Cancelling a subscription
        // frees its seats.
        int rimanenti = acquisti - gia;
        // All launch seats are already in use, or the count went negative: the price is refused,
        // and the message says the lock holds only for seats activated by the launch end.
        if (rimanenti <= 0) {
            return new LancioDelConto(false, 0, inizio, fine,
                $"Il prezzo di lancio si comprava fino al {Giorno(fineLancio)}. Lo tengono fino al {Giorno(fine)} le postazioni " +
                "attivate entro quella data, anche passando all'annuale; una postazione aggiunta dopo paga il listino.", 0);
        }

        return new LancioDelConto(true, voce.Intervallo == "mese" ? MesiFinoA(adesso, fine, Listino.BloccoMesi) : 0, inizio, fine,
            "", rimanenti);
    }

    /// <summary>
    /// Il prezzo di un rinnovo come lo si emetterebbe oggi: nullo se l'abbonamento è chiuso, disdetto o senza
    /// fine periodo. Il prezzo di lancio resta solo se l'acquisto era di lancio e il rinnovo cade ancora nel blocco.
    /// </summary>
    public PrezzoVendita? PrezzoDelRinnovo(Abbonamento abbonamento) {
        // Returns null for closed, cancelled-at-period-end or period-less subscriptions, and when
        // the voce has left the list, so callers can tell that no renewal will be issued.
        string stato = abbonamento.Stato;
        if (stato == "canceled" || stato == "incomplete_expired" || abbonamento.Disdetto || abbonamento.FinePeriodo is not { } fine)
            return null;
        var voce = Listino.Voce(abbonamento.Codice);
        if (voce == null) return null;
        // The launch price survives only for a non-promo, lock-enabled monthly voce whose original
        // purchase was at launch price, and only when the current period ends before the lock
        // does. Example: a 12-month lock and a period ending one day before its end keeps the
        // launch price; ending one day after does not.
        bool sopravvissuto = !voce.PromoPrimoMese && voce.LancioConBlocco && voce.Intervallo == "mese"
            && AcquistoPerId(abbonamento.AcquistoId) is { Lancio: true }
            && InizioBlocco(abbonamento.ContoId) is { } blocco
            && fine < blocco.AddMonths(Listino.BloccoMesi);
        // Priced with the account's customer data as it is today, so a changed VAT position shows
        // up in the renewal estimate.
        return Prezzo(voce, abbonamento.Postazioni, _commercio.ClienteDi(abbonamento.ContoId), sopravvissuto);
    }

    public bool LancioDisponibile(string contoId, VoceListino voce) => Lancio(contoId, voce).Disponibile;

    /// <summary>
    /// Counts how many monthly dates starting at adesso fall before fino, capped at massimo.
    /// Example: adesso on the 10th, fino 81 days later, massimo 12 → offsets 0, 1 and 2 are before
    /// fino, offset 3 is not → 3. If adesso is at or after fino the result is 0.
    /// </summary>
    public static int MesiFinoA(DateTimeOffset adesso, DateTimeOffset fino, int massimo) {
        int mesi = 0;
        while (mesi < massimo && adesso.AddMonths(mesi) < fino) mesi++;
        return mesi;
    }

    /// <summary>Quando il conto ha pagato la prima attivazione fra gli abbonamenti del listino.</summary>
    public DateTimeOffset? InizioBlocco(string contoId)
        => _store.InLettura(cn => InizioBlocco(cn, null, contoId));

    /// <summary>
    /// Finds the earliest payment time among the account's paid or refunded purchases whose code is
    /// a subscription voce of the main product in the current list. Refunded purchases still count,
    /// so a refund never restarts the lock. A code dropped from the list stops counting.
    /// </summary>
    private DateTimeOffset? InizioBlocco(SqliteConnection cn, SqliteTransaction? tx, string contoId) {
        var attivazioni = Listino.Voci.Where(v => v.Abbonamento && v.Prodotto == "Zalvoro").Select(v => v.Codice).ToHashSet();
        DateTimeOffset? inizio = null;
        using (var cmd = cn.CreateCommand()) {
            cmd.Transaction = tx;
            cmd.CommandText = """
                SELECT codice, pagato_il FROM acquisti WHERE conto_id=$c AND pagato_il<>'' AND stato IN ($p, $r);
                """;
            cmd.Parameters.AddWithValue("$c", contoId);
            cmd.Parameters.AddWithValue("$p", "pagato");
            cmd.Parameters.AddWithValue("$r", "rimborsato");
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) {
                if (!attivazioni.Contains(reader.GetString(0))) continue;
                // pagato_il is written with "O", so parsing with the invariant culture recovers
                // the exact instant and offset for the comparison.
                var quando = DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture);
                if (inizio == null || quando < inizio.Value) inizio = quando;
            }
        }
        return inizio;
    }

    /// <summary>
    /// Builds the identity keys used to recognise one customer across accounts: one for the VAT
    /// number (as normalised by PartiteIva.Chiave) and one for the tax code. Each key is paired
    /// with the wording shown to users. A null customer gives an empty list, and ClienteGiaAttivato
    /// then reports nothing.
    /// </summary>
    public static IReadOnlyList<(string Chiave, string Parola)> NumeriDelCliente(DatiCliente? c) {
        var nomiStrani = new List<(string Chiave, string Parola)>();
        if (c == null) return nomiStrani;
        // The country is trimmed and upper-cased, and a null country becomes empty, so "it " and
        // "IT" match the same way.
        string nazione = (c.Nazione ?? "").Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(c.PartitaIva)) {
            var (famiglia, pezzo) = PartiteIva.Chiave(c);
            if (pezzo.Length > 0) nomiStrani.Add(("IVA:" + famiglia + ":" + pezzo, "questa partita IVA"));
        }
        // Only letters and digits are kept, upper-cased, so spaces, dots and case never hide a
        // match between two records of the same tax code.
        string cf = new string((c.CodiceFiscale ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (cf.Length > 0) {
            nomiStrani.Add(("CF:" + cf, "questo codice fiscale"));
            // Un codice fiscale di undici cifre di un cliente italiano è anche una partita IVA.
            if (nazione == "IT" && cf.Length == 11 && cf.All(char.IsAsciiDigit)
                && !nomiStrani.Any(x => x.Chiave == "IVA:IT:" + cf))
                nomiStrani.Add(("IVA:IT:" + cf, "questa partita IVA"));
        }
        // Iterates over a copy because the loop appends. Every Italian VAT key gets a matching CF
        // key, so a VAT number on one account matches an eleven-digit tax code on another.
        foreach (var (chiave, _) in nomiStrani.ToList()) {
            if (chiave.StartsWith("IVA:IT:", StringComparison.Ordinal) && !nomiStrani.Any(x => x.Chiave == "CF:" + chiave[7..]))
                nomiStrani.Add(("CF:" + chiave[7..], "questa partita IVA"));
        }
        return nomiStrani;
    }

    /// <summary>Se lo stesso cliente ha già un acquisto pagato su un altro conto, dice con quale riferimento lo si è riconosciuto.</summary>
    public string? ClienteGiaAttivato(string contoId) {
        // Returns the wording of the first identifier shared with another account that has a paid
        // activation. It returns null when this account has no identifiers or no match, which
        // Lancio treats as "never activated elsewhere".
        var miei = NumeriDelCliente(_commercio.ClienteDi(contoId));
        if (miei.Count == 0) return null;
        return _store.InLettura(cn => AltroContoDelCliente(cn, null, contoId, miei) is { } trovato ? trovato.Parola : null);
    }

    /// <summary>
    /// Looks for another account with a paid or refunded activation of the main product whose
    /// customer data shares one of miei's keys. finoA drops purchases paid after that instant, so a
    /// later purchase elsewhere cannot taint an earlier one. It returns the other account, its
    /// earliest matching purchase and the wording.
    /// </summary>
    private (string ContoId, string AcquistoId, string Parola)? AltroContoDelCliente(
        SqliteConnection cn, SqliteTransaction? tx, string contoId,
        IReadOnlyList<(string Chiave, string Parola)> miei, DateTimeOffset? finoA = null) {
        if (miei.Count == 0) return null;
        var codici = Listino.Voci.Where(v => v.Abbonamento && v.Prodotto == "Zalvoro").Select(v => v.Codice).ToHashSet();
        // Rows come sorted by pagato_il, and TryAdd keeps only the first row seen per account, so
        // each account maps to its earliest qualifying purchase in text order.
        var piuVecchio = new Dictionary<string, (string AcquistoId, string Quando)>(StringComparer.Ordinal);
        using (var cmd = cn.CreateCommand()) {
            cmd.Transaction = tx;
            cmd.CommandText = """
                SELECT conto_id, acquisto_id, codice, pagato_il FROM acquisti WHERE conto_id<>$c AND pagato_il<>'' AND stato IN ($p, $r) ORDER BY pagato_il;
                """;
            cmd.Parameters.AddWithValue("$c", contoId);
            cmd.Parameters.AddWithValue("$p", "pagato");
            cmd.Parameters.AddWithValue("$r", "rimborsato");
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) {
                if (!codici.Contains(reader.GetString(2))) continue;
                if (finoA is { } limite && DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture) > limite) continue;
                piuVecchio.TryAdd(reader.GetString(0), (reader.GetString(1), reader.GetString(3)));
            }
        }
        foreach (var (altroConto, (acquistoPrima, _)) in piuVecchio) {
            var dati = new List<string>();
            using (var cmd = cn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    SELECT dati_json FROM anagrafiche_clienti WHERE conto_id=$c
                    UNION ALL SELECT cliente_json FROM fatture WHERE conto_id=$c;
                    """;
                cmd.Parameters.AddWithValue("$c", altroConto);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) dati.Add(reader.GetString(0));
            }
            // Distinct skips parsing identical JSON twice. The match returned is the first of
            // miei's keys found in any of that account's records.
            foreach (var json in dati.Distinct()) {
                var altri = NumeriDelCliente(Anagrafiche.Da<DatiCliente>(json));
                foreach (var (chiave, parola) in miei)
                    if (altri.Any(x => x.Chiave == chiave)) return (altroConto, acquistoPrima, parola);
            }
        }
        return null;
    }

    /// <summary>
    /// Open purchases of an account, oldest first. With ancheSenzaLancio the $t=1 test makes every
    /// open purchase match; otherwise only launch-priced ones do.
    /// </summary>
    public IReadOnlyList<Acquisto> AcquistiApertiConLancio(string contoId, bool ancheSenzaLancio = false)
        => _store.InLettura(cn => {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {ColonneAcquisto} FROM acquisti WHERE conto_id=$c AND ($t=1 OR lancio=1) AND stato=$a ORDER BY creato_il;";
            cmd.Parameters.AddWithValue("$c", contoId);
            cmd.Parameters.AddWithValue("$t", ancheSenzaLancio ? 1 : 0);
            cmd.Parameters.AddWithValue("$a", "aperto");
            var lista = new List<Acquisto>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) lista.Add(Acq(reader));
            return (IReadOnlyList<Acquisto>)lista;
        });

    /// <summary>Checkout scaduto: l'acquisto non resta «aperto» per anni a tramandare un prezzo già superato.</summary>
    public void SegnaAbbandonato(string acquistoId)
        => _store.InTransazione((cn, tx) => Esegui(cn, tx, "UPDATE acquisti SET stato=$b WHERE acquisto_id=$i AND stato=$a;",
            ("$b", "abbandonato"), ("$i", acquistoId), ("$a", "aperto")));

    /// <summary>
    /// Forces the subscription to 'canceled' and clears the cancel-at-period-end flag, so
    /// SegnaDisdetta's transition check and PrezzoDelRinnovo both see it as closed.
    /// </summary>
    public void SegnaChiuso(string abbonamentoId, string nota)
        => _store.InTransazione((cn, tx) => Esegui(cn, tx, """
            UPDATE abbonamenti SET stato='canceled', disdetto=0, nota=$n, aggiornato_il=$q WHERE abbonamento_id=$i;
            """, ("$n", nota), ("$q", _clock.Now.ToString("O")), ("$i", abbonamentoId)));

    /// <summary>
    /// Changes only the note and the update time; state, seats and period are untouched.
    /// </summary>
    public void AnnotaAbbonamento(string abbonamentoId, string nota)
        => _store.InTransazione((cn, tx) => Esegui(cn, tx, """
            UPDATE abbonamenti SET nota=$n, aggiornato_il=$q WHERE abbonamento_id=$i;
            """, ("$n", nota), ("$q", _clock.Now.ToString("O")), ("$i", abbonamentoId)));

    /// <summary>
    /// Creates the purchase in state "aperto", freezing the seats, amounts, rate and launch flag
    /// from the price at that moment. Session, subscription, payment and licence ids start empty,
    /// and later updates test them against ''. pagato_il is not written here; the payment handlers
    /// fill it only while it is still empty.
    /// </summary>
    public Acquisto NuovoAcquisto(string contoId, PrezzoVendita prezzo) {
        var a = new Acquisto(Guid.NewGuid().ToString("n"), contoId, prezzo.Voce.Codice, prezzo.Postazioni,
            prezzo.ImponibileCent, prezzo.Iva.Aliquota, prezzo.ImpostaCent, prezzo.TotaleCent, prezzo.Lancio,
            "", "aperto", "", "", "", _clock.Now, null);
        _store.InTransazione((cn, tx) => {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO acquisti (acquisto_id, conto_id, codice, postazioni, imponibile_cent, aliquota,
                    imposta_cent, totale_cent, lancio, stato, creato_il)
                VALUES ($i, $c, $k, $p, $im, $al, $ip, $to, $l, $s, $q);
                """;
            cmd.Parameters.AddWithValue("$i", a.AcquistoId);
            cmd.Parameters.AddWithValue("$c", contoId);
            cmd.Parameters.AddWithValue("$k", a.Codice);
            cmd.Parameters.AddWithValue("$p", a.Postazioni);
            cmd.Parameters.AddWithValue("$im", a.ImponibileCent);
            // The rate is stored as invariant text with two decimals, which Acq reads back with
            // decimal.Parse in the same culture.
            cmd.Parameters.AddWithValue("$al", a.Aliquota.ToString("0.00", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$ip", a.ImpostaCent);
            cmd.Parameters.AddWithValue("$to", a.TotaleCent);
            cmd.Parameters.AddWithValue("$l", a.Lancio ? 1 : 0);
            cmd.Parameters.AddWithValue("$s", a.Stato);
            cmd.Parameters.AddWithValue("$q", a.CreatoIl.ToString("O"));
            return cmd.ExecuteNonQuery();
        });
        // Returns the in-memory record; PagatoIl is null until a payment event updates the row.
        return a;
    }

    /// <summary>
    /// Links the checkout session only while the purchase is still open; an abandoned or paid
    /// purchase keeps its session id.
    /// </summary>
    public void LegaSessione(string acquistoId, string sessioneId)
        => _store.InTransazione((cn, tx) => Esegui(cn, tx, "UPDATE acquisti SET sessione_id=$s WHERE acquisto_id=$i AND stato=$a;",
            ("$s", sessioneId), ("$i", acquistoId), ("$a", "aperto")));

    public Acquisto? AcquistoPerId(string acquistoId)
        => _store.InLettura(cn => LeggiAcquisto(cn, null, acquistoId));

    /// <summary>
    /// Newest first. The requested count is clamped to 1..500, so 0 or a huge value cannot remove
    /// the limit.
    /// </summary>
    public IReadOnlyList<Acquisto> AcquistiDi(string contoId, int quanti = 50)
        => _store.InLettura(cn => {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {ColonneAcquisto} FROM acquisti WHERE conto_id=$c ORDER BY creato_il DESC LIMIT $q;";
            cmd.Parameters.AddWithValue("$c", contoId);
            cmd.Parameters.AddWithValue("$q", Math.Clamp(quanti, 1, 500));
            var lista = new List<Acquisto>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) lista.Add(Acq(reader));
            return (IReadOnlyList<Acquisto>)lista;
        });

    /// <summary>
    /// A null account lists every subscription in the store, most recently updated first.
    /// </summary>
    public IReadOnlyList<Abbonamento> AbbonamentiDi(string? contoId)
        => _store.InLettura(cn => {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = contoId == null
                ? $"SELECT {ColonneAbbonamento} FROM abbonamenti ORDER BY aggiornato_il DESC;"
                : $"SELECT {ColonneAbbonamento} FROM abbonamenti WHERE conto_id=$c ORDER BY aggiornato_il DESC;";
            if (contoId != null) cmd.Parameters.AddWithValue("$c", contoId);
            var lista = new List<Abbonamento>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) lista.Add(Abb(reader));
            return (IReadOnlyList<Abbonamento>)lista;
        });

    public Abbonamento? AbbonamentoPerId(string abbonamentoId)
        => _store.InLettura(cn => LeggiAbbonamento(cn, null, abbonamentoId));

    /// <summary>
    /// LeggiIncasso returns null for an empty id without querying.
    /// </summary>
    public Incasso? IncassoPerId(string incassoId)
        => _store.InLettura(cn => LeggiIncasso(cn, null, "incasso_id", incassoId));

    public Incasso? IncassoPerPagamento(string pagamentoId)
        => _store.InLettura(cn => LeggiIncasso(cn, null, "pagamento_id", pagamentoId));

    /// <summary>Il cliente Stripe di un conto: uno per conto, e si riusa.</summary>
    public string? ClienteStripe(string contoId)
        => _store.InLettura(cn => {
            // ExecuteScalar returns null when the account has no row, and the cast turns that into
            // null.
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT cliente_id FROM stripe_clienti WHERE conto_id=$c;";
            cmd.Parameters.AddWithValue("$c", contoId);
            return cmd.ExecuteScalar() as string;
        });

    public void RegistraClienteStripe(string contoId, string clienteId)
        => _store.InTransazione((cn, tx) => RegistraCliente(cn, tx, contoId, clienteId));

    /// <summary>
    /// INSERT OR IGNORE keeps the first customer id ever recorded for an account; a later,
    /// different id from an event is silently ignored.
    /// </summary>
    private int RegistraCliente(SqliteConnection cn, SqliteTransaction? tx, string contoId, string clienteId)
        => Esegui(cn, tx, "INSERT OR IGNORE INTO stripe_clienti (conto_id, cliente_id, creato_il) VALUES ($c, $k, $q);",
            ("$c", contoId), ("$k", clienteId), ("$q", _clock.Now.ToString("O")));

    /// <summary>
    /// <paramref name="finePeriodo"/> nullo lascia com'è la scadenza; una disdetta nuova accoda l'avviso di servizio.
    /// </summary>
    public void SegnaDisdetta(string abbonamentoId, bool disdetto, DateTimeOffset? finePeriodo)
        => _store.InTransazione((cn, tx) => {
            // The row is read before the update so the notice is queued only on the step from not
            // cancelled to cancelled, not on repeats. An empty $f keeps the stored period end.
            var prima = LeggiAbbonamento(cn, tx, abbonamentoId);
            var n = Esegui(cn, tx, """
                UPDATE abbonamenti SET disdetto=$d, fine_periodo=CASE WHEN $f='' THEN fine_periodo ELSE $f END, aggiornato_il=$q WHERE abbonamento_id=$i;
                """, ("$d", disdetto ? 1 : 0), ("$f", finePeriodo?.ToString("O") ?? ""), ("$q", _clock.Now.ToString("O")), ("$i", abbonamentoId));
            // An unknown id updates no row and queues nothing; a new end date takes precedence
            // over the stored one for the notice.
            if (disdetto && prima is { Disdetto: false })
                AccodaDisdetta(cn, tx, prima, finePeriodo ?? prima.FinePeriodo);
            return n;
        });

    /// <summary>
    /// Queues the cancellation notice for the account, keyed by subscription and end date through
    /// ChiaveDisdetta. The voce name falls back to the code when the voce has left the list, and a
    /// missing end becomes an empty string.
    /// </summary>
    private void AccodaDisdetta(SqliteConnection cn, SqliteTransaction? tx, Abbonamento ab,
        DateTimeOffset? fine) {
        var dati = new Dictionary<string, string> {
            ["voce"] = Listino.Voce(ab.Codice)?.Nome ?? ab.Codice,
            ["postazioni"] = ab.Postazioni.ToString(CultureInfo.InvariantCulture),
            ["fine"] = fine == null ? "" : AvvisiDiServizio.Iso(fine.Value),
        };
        AvvisiDiServizio.Accoda(cn, tx, AvvisiDiServizio.ChiaveDisdetta(ab.AbbonamentoId, fine), "disdetta",
            ab.ContoId, ab.AbbonamentoId, dati, _clock.Now, fine);
    }

    /// <summary>Più recenti prima; <paramref name="soloNostri"/> toglie gli eventi che non riguardano questo portale.</summary>
    public IReadOnlyList<(string EventoId, string Tipo, DateTimeOffset Creato, string Via, bool Nostro, string Esito, DateTimeOffset ElaboratoIl)>
        UltimiEventi(int quanti = 100, bool soloNostri = true)
        => _store.InLettura(cn => {
            // The filter is fixed text chosen by the flag, never caller input. The limit is
            // clamped to 1..1000. creato is stored as Unix seconds, and elaborato_il as round-trip
            // text.
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"""
                SELECT evento_id, tipo, creato, via, nostro, esito, elaborato_il FROM eventi_stripe {(soloNostri ? "WHERE nostro=1 " : "")}ORDER BY creato DESC LIMIT $q;
                """;
            cmd.Parameters.AddWithValue("$q", Math.Clamp(quanti, 1, 1000));
            var lista = new List<(string, string, DateTimeOffset, string, bool, string, DateTimeOffset)>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) lista.Add((reader.GetString(0), reader.GetString(1), DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(2)),
                reader.GetString(3), reader.GetInt32(4) != 0, reader.GetString(5), DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture)));
            return (IReadOnlyList<(string EventoId, string Tipo, DateTimeOffset Creato, string Via, bool Nostro, string Esito, DateTimeOffset ElaboratoIl)>)lista;
        });

    /// <summary>Controllo fuori transazione; <c>Applica</c> riverifica.</summary>
    public bool EventoGiaElaborato(string eventoId)
        => _store.InLettura(cn => LeggiEvento(cn, null, eventoId) != null);

    /// <summary>
    /// INSERT OR IGNORE means the first recorded outcome of an event id is the one kept.
    /// </summary>
    public void RegistraEvento(string id, string tipo, long creato, string via, bool nostro, string esito)
        => _store.InTransazione((cn, tx) => ScriviEvento(cn, tx, id, tipo, creato, via, nostro, esito));

    /// <summary>Un acquisto del portale, riconosciuto <i>prima</i> di chiedere nulla a Stripe.</summary>
    public static bool DiUnAcquisto(JsonElement evento) {
        // Recognises a portal checkout from the unverified payload alone: the type must be a
        // completed session and metadata.acquisto must be a non-empty string.
        if (S(evento, ["type"]) != "checkout.session.completed") return false;
        return Oggetto(evento) is { } o && S(o, ["metadata", "acquisto"]) is { Length: > 0 };
    }

    // ---- Eventi Stripe ---------------------------------------------------------------------------------------

    /// <summary>
    /// Applica un evento <b>riverificato da Stripe</b>. Idempotente: lo stesso evento non si conta mai due volte.
    /// </summary>
    public EsitoEvento Applica(JsonElement evento, string via, DatiRisolti? risolti = null, bool produzione = false) {
        // An event needs both an id and a type. Without them nothing is written, not even the
        // eventi_stripe row.
        if (S(evento, ["id"]) is not { } id || S(evento, ["type"]) is not { } tipo)
            return new EsitoEvento(false, false, false, "Evento senza identificativo o tipo.");
        // An event whose livemode does not match the configured mode is rejected before any read.
        if (!StripeApi.EventoNellaModalita(evento, produzione))
            return new EsitoEvento(false, false, false, "Evento Stripe rifiutato: livemode non corrisponde alla modalità test/produzione configurata.");
        if (Oggetto(evento) is not { } o)
            return new EsitoEvento(false, false, false, "Evento senza oggetto.");
        // A missing or zero created time falls back to the clock, which then dates notes, disputes
        // and notice validity.
        long creato = L(evento, ["created"]) ?? 0;
        var quando = creato > 0 ? DateTimeOffset.FromUnixTimeSeconds(creato) : _clock.Now;
        // The purchase, company, customer, email and VAT check are read outside the transaction
        // through public readers. The handlers re-read the purchase inside the transaction before
        // writing.
        var contesto = Contesto(tipo, o);
        var uscita = new Uscita();
        // La lista dei titolari si legge fuori dalla transazione: serve solo alle contestazioni.
        IReadOnlyList<string> titolari = DiContestazione(tipo) ? _commercio.AvvisiDiServizio.Titolari() : [];
        return _store.InTransazione((cn, tx) => {
            // The duplicate check runs again inside the transaction, so two deliveries of the same
            // event cannot both apply. The third field marks the result as already handled.
            if (LeggiEvento(cn, tx, id) is { } gia)
                return new EsitoEvento(true, gia.Nostro, true, "Evento già elaborato: " + gia.Esito);
            // Each handler returns whether the event concerns this portal and the outcome text.
            // Unknown types fall through with no effect but are still recorded.
            var (nostro, esito) = tipo switch {
                "checkout.session.completed" => SessioneCompletata(cn, tx, o, contesto, risolti, uscita),
                "invoice.paid" => FatturaPagata(cn, tx, o, contesto, risolti, uscita),
                "invoice.payment_failed" => PagamentoNonRiuscito(cn, tx, o, quando),
                "customer.subscription.updated" or "customer.subscription.deleted" =>
                    AbbonamentoCambiato(cn, tx, o, tipo.EndsWith("deleted", StringComparison.Ordinal), risolti, quando),
                "charge.refunded" => Rimborso(cn, tx, o, risolti, uscita),
                "charge.dispute.created" or "charge.dispute.updated" or "charge.dispute.closed" =>
                    Contestazione(cn, tx, o, tipo.EndsWith("closed", StringComparison.Ordinal), risolti, uscita, quando, titolari),
                _ => (false, $"Evento «{tipo}» non ascoltato: nessun effetto."),
            };
            // The event row is written in the same transaction as its effects, so a failure rolls
            // back both and a retry applies the event afresh.
            ScriviEvento(cn, tx, id, tipo, creato, via, nostro, esito);
            // The subscription to close and the reason travel back to the caller, which does the
            // Stripe call after the commit.
            return new EsitoEvento(true, nostro, false, esito, uscita.DaChiudere, uscita.PercheChiudere);
        });
    }

    /// <summary>L'acquisto del portale a cui si riferisce una sessione o una fattura, col suo cliente.</summary>
    private ContestoEvento Contesto(string tipo, JsonElement o) {
        // The purchase id comes from the session metadata, or for invoices from the subscription
        // metadata under parent; other event types get an empty context.
        string? acquisto = tipo switch {
            "checkout.session.completed" => S(o, ["metadata", "acquisto"]),
            "invoice.paid" => S(o, ["parent", "subscription_details", "metadata", "acquisto"]),
            _ => null,
        };
        var a = acquisto is { Length: > 0 } ? AcquistoPerId(acquisto) : null;
        // An unknown or missing purchase yields a context with no purchase, no customer and empty
        // email, which the handlers report as not theirs.
        if (a == null) return new ContestoEvento(null, null, null, "");
        var c = _commercio.ClienteDi(a.ContoId);
        // The email falls back to empty when the account is gone, and Intestatario then uses a
        // generic holder name.
        return new ContestoEvento(a, _commercio.Azienda, c,
            _commercio.Conti.PerId(a.ContoId)?.Email ?? "", _commercio.PartiteIva.Per(a.ContoId, c));
    }

    (bool, string) SessioneCompletata(SqliteConnection cn, SqliteTransaction? tx, JsonElement o,
        ContestoEvento c, DatiRisolti? risolti, Uscita uscita) {
        // Sessions without this app's metadata belong to another product on the same Stripe
        // account and are recorded as not ours.
        if (S(o, ["metadata", "app"]) != "zalvoro-v2") return (false, "Sessione di un altro prodotto del conto Stripe: nessun effetto.");
        if (c.Acquisto is not { } a) return (false, "Acquisto «" + S(o, ["metadata", "acquisto"]) + "» sconosciuto su questo portale: nessun effetto.");
        var acquisto = LeggiAcquisto(cn, tx, a.AcquistoId)!;
        // If the account in the metadata differs from the purchase's account, the event counts as
        // ours but changes nothing; an operator must look at it.
        if (S(o, ["metadata", "contoId"]) is { } cov && cov != acquisto.ContoId)
            return (true, "Sessione " + S(o, ["id"]) + ": il conto dei metadati non è quello dell'acquisto. Nessun effetto: va guardata a mano.");
        string id = S(o, ["id"]) ?? "";
        // A completed but unpaid session never issues a licence; the payment status is quoted in
        // the outcome.
        if (S(o, ["payment_status"]) != "paid")
            return (true, $"Sessione {id} completata ma non pagata ({S(o, ["payment_status"]) ?? "stato assente"}): nessuna licenza.");
        // The Stripe customer is recorded before the mode checks, so it is kept even when nothing
        // else happens.
        if (S(o, ["customer"]) is { Length: > 0 } cliente) RegistraCliente(cn, tx, acquisto.ContoId, cliente);
        var voce = Listino.Voce(acquisto.Codice);
        // An AI top-up bought through anything other than a one-off payment is refused with no
        // balance or licence.
        if (voce != null && voce.RicaricaAi && S(o, ["mode"]) != "payment")
            return (true, "Una ricarica AI richiede un pagamento una tantum: nessun saldo o licenza emesso.");
        // In subscription mode the purchase turns paid only if still open, and keeps its first
        // payment time. The subscription row is created, while licence and invoice wait for
        // invoice.paid. LancioGiaUsato adds a warning when the launch price was not due.
        if (S(o, ["mode"]) == "subscription") {
            // Licenza e fattura arrivano con la fattura pagata dell'abbonamento.
            string sub = S(o, ["subscription"]) ?? "";
            Esegui(cn, tx, """
                UPDATE acquisti SET stato=CASE WHEN stato=$ap THEN $pa ELSE stato END,
                    pagato_il=CASE WHEN pagato_il='' THEN $q ELSE pagato_il END,
                    sessione_id=$s, abbonamento_id=$b WHERE acquisto_id=$i;
                """, ("$ap", "aperto"), ("$pa", "pagato"), ("$q", _clock.Now.ToString("O")), ("$s", id), ("$b", sub), ("$i", acquisto.AcquistoId));
            AssicuraAbbonamento(cn, tx, sub, acquisto, "active");
            var ab = LeggiAbbonamento(cn, tx, sub);
            string esitoSub = ab?.LicenzaId is { Length: > 0 }
                ? $"Abbonamento {sub} pagato: la licenza {ab.LicenzaId} c'è già."
                : "Abbonamento " + sub + " pagato: la licenza e la fattura arrivano con la fattura pagata di Stripe.";
            return (true, esitoSub + LancioGiaUsato(cn, tx, acquisto));
        }
        // A one-off session is recorded as an incasso under the session id, so a second event for
        // the same session issues nothing.
        if (LeggiIncasso(cn, tx, "incasso_id", id) is { } gia0)
            return (true, $"Sessione {id} già incassata: licenza {gia0.LicenzaId}, nessun doppione.");
        // If the voce has left the list, the payment is parked for manual licence and invoice, and
        // the purchase row is left as it was.
        if (voce is null) {
            _commercio.Fatture.SospendiIn(cn, tx, acquisto.ContoId, "stripe:" + id, Euro(acquisto.ImponibileCent), 0,
                "Voce «" + acquisto.Codice + "» non più nel listino: licenza e fattura da fare a mano.");
            return (true, "Voce «" + acquisto.Codice + "» non più nel listino: incasso fra le sospese, licenza da emettere a mano.");
        }
        // A voce that is no longer sellable is parked with its reason, and the purchase is marked
        // paid with its payment intent so refunds can find it; no licence is issued.
        if (!voce.Vendibile) {
            _commercio.Fatture.SospendiIn(cn, tx, acquisto.ContoId, "stripe:" + id, Euro(acquisto.ImponibileCent), 0,
                $"«{voce.Nome}» pagata ma non si vende dal portale: {voce.MotivoNonVendibile} " +
                "Nessuna licenza emessa: rimborsare il cliente o emettere a mano licenza e fattura.");
            Esegui(cn, tx, "UPDATE acquisti SET stato=$pa, pagato_il=$q, sessione_id=$s, pagamento_id=$p WHERE acquisto_id=$i;",
                ("$pa", "pagato"), ("$q", _clock.Now.ToString("O")), ("$s", id), ("$p", S(o, ["payment_intent"]) ?? ""), ("$i", acquisto.AcquistoId));
            return (true, "«" + voce.Nome + "» non si vende dal portale: incasso fra le sospese, nessuna licenza emessa.");
        }
        if (voce.RicaricaAi) return RicaricaAiPagata(cn, tx, o, c, acquisto, voce, risolti, uscita);
        var adesso = _clock.Now;
        // Una licenza per acquisto, col numero di postazioni della voce.
        var licenza = new Licenza(Guid.NewGuid().ToString("n"), voce.Prodotto, Intestatario(c), adesso, null,
            voce.TolleranzaGiorni, adesso, "venduta sul portale", null, "", voce.Moduli, acquisto.ContoId, voce.Postazioni, false, 0,
            voce.Edizione, voce.Edizione == "touch" ? 1 : 0, voce.Edizione == "touch" ? 1000 : 0);
        Licenze.Scrivi(cn, tx, licenza);
        // Totals come from the session. The taxable amount is the total minus Stripe's tax, and
        // missing amounts count as 0.
        long totale = L(o, ["amount_total"]) ?? 0, imposta = L(o, ["total_details", "amount_tax"]) ?? 0;
        string pagamento = S(o, ["payment_intent"]) ?? "";
        string chiave = "stripe:" + id;
        // FatturaDellIncasso either issues the invoice or parks it. Either way the incasso is
        // written next and the purchase is updated.
        string fattura = FatturaDellIncasso(cn, tx, acquisto.ContoId, chiave, totale - imposta, imposta, totale, DescrizioneUnaTantum(voce, licenza.LicenzaId, adesso), c, acquisto, S(o, ["currency"]), risolti?.PaeseCarta);
        ScriviIncasso(cn, tx, id, acquisto, pagamento, licenza.LicenzaId, totale, imposta, chiave);
        Esegui(cn, tx, """
            UPDATE acquisti SET stato=$pa, pagato_il=$q, sessione_id=$s, pagamento_id=$p, licenza_id=$l
            WHERE acquisto_id=$i;
            """, ("$pa", "pagato"), ("$q", adesso.ToString("O")), ("$s", id), ("$p", pagamento), ("$l", licenza.LicenzaId), ("$i", acquisto.AcquistoId));
        // Refunds that arrived before this payment are applied only now, because they need the
        // incasso row just written.
        string arrivati = RimborsiInAttesa(cn, tx, LeggiIncasso(cn, tx, "incasso_id", id)!, pagamento, "", uscita);
        return (true, $"{licenza.NomeCompleto} a {licenza.Postazioni} postazion{(licenza.Postazioni == 1 ? "e" : "i")} " +
                      $"emessa sul conto (licenza {licenza.LicenzaId}). {fattura}{arrivati}");
    }

    (bool, string) RicaricaAiPagata(SqliteConnection cn, SqliteTransaction? tx, JsonElement o, ContestoEvento c, Acquisto a, VoceListino voce, DatiRisolti? risolti, Uscita uscita) {
        string sessione = S(o, ["id"]) ?? "", pagamento = S(o, ["payment_intent"]) ?? "";
        long totale = L(o, ["amount_total"]) ?? 0, imposta = L(o, ["total_details", "amount_tax"]) ?? 0;
        string chiave = "stripe:" + sessione;
        // All checks must pass. Example: a voce of 2000 cents with purchase imponibile 2000, tax
        // 440 and total 2440 is valid only if the session is a one-off payment in "eur" with
        // amount_total 2440 and amount_tax 440, and its id matches any session already linked.
        bool valido = sessione.Length > 0 && pagamento.Length > 0 && S(o, ["mode"]) == "payment"
            && S(o, ["currency"]) == "eur" && totale == a.TotaleCent && imposta == a.ImpostaCent && totale - imposta == a.ImponibileCent
            && a.ImponibileCent == voce.Centesimi && (a.SessioneId.Length == 0 || a.SessioneId == sessione);
        // A valid top-up gets its invoice. An invalid one is parked, with a taxable amount that
        // never goes below 0, and no balance is credited.
        string fattura = valido ? FatturaDellIncasso(cn, tx, a.ContoId, chiave, a.ImponibileCent, imposta, totale, voce.Nome + ", consumo AI a tariffario, ricarica facoltativa senza rinnovo automatico", c, a, S(o, ["currency"]), risolti?.PaeseCarta) :
            Sospendi(cn, tx, a.ContoId, chiave, Euro(Math.Max(0, totale - imposta)), "Ricarica AI: importo, valuta o riferimento Stripe non corrispondono all'acquisto. Nessun saldo accreditato; verificare o rimborsare.");
        // The incasso is written either way, with an empty licence, so refunds and disputes can
        // still find the payment.
        ScriviIncasso(cn, tx, sessione, a, pagamento, "", totale, imposta, chiave);
        if (valido) _commercio.SaldoAi.AccreditaAcquistoIn(cn, tx, a.ContoId, sessione, a.ImponibileCent);
        // The purchase is marked paid even when invalid, since money was collected.
        Esegui(cn, tx, "UPDATE acquisti SET stato=$s,pagato_il=$q,sessione_id=$cs,pagamento_id=$p WHERE acquisto_id=$a;",
            ("$s", "pagato"), ("$q", _clock.Now.ToString("O")), ("$cs", sessione), ("$p", pagamento), ("$a", a.AcquistoId));
        string arrivati = RimborsiInAttesa(cn, tx, LeggiIncasso(cn, tx, "incasso_id", sessione)!, pagamento, "", uscita);
        return (true, (valido ? $"Accreditati {Euro(a.ImponibileCent):0.00} € di saldo AI. " : "Saldo AI non accreditato. ") + fattura + arrivati);
    }

    /// <summary>
    /// Un avvertimento, se un acquisto a prezzo di lancio o con la promozione primo mese non ne aveva diritto:
    /// aperto dopo la fine del lancio o del blocco, o da un conto (o un cliente) che aveva già comprato.
    /// </summary>
    string LancioGiaUsato(SqliteConnection cn, SqliteTransaction? tx, Acquisto a) {
        // Only launch-priced purchases of lock-enabled voci are checked; any other purchase
        // returns no warning.
        if (!a.Lancio || Listino.Voce(a.Codice) is not { LancioConBlocco: true } voce) return "";
        // A non-promo purchase created after the launch end is accepted only if the account's lock
        // started by that end and the purchase was created inside the lock.
        if (!voce.PromoPrimoMese && Listino.FineLancio is { } fineLancio && a.CreatoIl > fineLancio) {
            if (InizioBlocco(cn, tx, a.ContoId) is not { } inizio || !(inizio <= fineLancio && a.CreatoIl < inizio.AddMonths(Listino.BloccoMesi)))
                return $" Attenzione: l'acquisto {a.AcquistoId} ha il prezzo di lancio ma è stato aperto dopo la fine del lancio ({Giorno(fineLancio)}).";
        }
        // Finds the earliest other paid or refunded activation on the same account, ignoring this
        // purchase itself.
        var codici = Listino.Voci.Where(v => v.Abbonamento && v.Prodotto == "Zalvoro").Select(v => v.Codice).ToHashSet();
        (string AcquistoId, DateTimeOffset Quando)? primo = null;
        using (var cmd = cn.CreateCommand()) {
            cmd.Transaction = tx;
            cmd.CommandText = """
                SELECT acquisto_id, codice, pagato_il FROM acquisti WHERE conto_id=$c AND acquisto_id<>$i AND pagato_il<>'' AND stato IN ($p, $r);
                """;
            cmd.Parameters.AddWithValue("$c", a.ContoId);
            cmd.Parameters.AddWithValue("$i", a.AcquistoId);
            cmd.Parameters.AddWithValue("$p", "pagato");
            cmd.Parameters.AddWithValue("$r", "rimborsato");
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) {
                if (!codici.Contains(reader.GetString(1))) continue;
                var quando = DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture);
                if (primo is null || quando < primo.Value.Quando) primo = (reader.GetString(0), quando);
            }
        }
        // No earlier activation here: non-promo purchases are fine. A promo purchase is then
        // checked against other accounts up to its own payment time; on a match, the
        // list-versus-welcome difference is parked per purchase. Example: list 3000, welcome 100,
        // 2 seats → 5800 cents, shown as 58.00 plus VAT.
        if (primo is not { } precedente) {
            if (!voce.PromoPrimoMese) return "";
            var pagatoIl = LeggiAcquisto(cn, tx, a.AcquistoId)?.PagatoIl ?? _clock.Now;
            if (AltroContoDelCliente(cn, tx, a.ContoId, NumeriDelCliente(LeggiCliente(cn, tx, a.ContoId)), pagatoIl) is not { } altro) return "";
            // Turns the identifier wording into its "same" form for the message, for example
            // "questa partita IVA" into "stessa partita IVA".
            string stesso = altro.Parola.Replace("quest", "stess");
            long differenza = Math.Max(0, voce.Centesimi - voce.Lancio!.Centesimi) * Math.Max(1, a.Postazioni);
            Sospendi(cn, tx, a.ContoId, "promozione:doppia:" + a.AcquistoId, Euro(differenza),
                $"Promozione usata due volte dallo stesso cliente: differenza da regolare a mano. L'acquisto {a.AcquistoId} ha pagato il " +
                $"primo mese al prezzo di benvenuto, ma lo stesso cliente ({stesso}) aveva già un acquisto Zalvoro pagato su un altro conto " +
                $"({altro.AcquistoId}). Licenza e fattura sono state emesse per l'incasso avvenuto; la differenza con il prezzo pieno è di {Euro(differenza):0.00} € + IVA.");
            return $" Attenzione: l'acquisto {a.AcquistoId} ha la promozione primo mese ma lo stesso cliente ({stesso}) " +
                   $"aveva già un acquisto Zalvoro pagato su un altro conto ({altro.AcquistoId}): differenza fra le sospese, da regolare a mano.";
        }
        // A promo purchase on an account that already had a paid activation gets only a warning;
        // nothing is parked.
        if (voce.PromoPrimoMese)
            return $" Attenzione: l'acquisto {a.AcquistoId} ha la promozione primo mese ma il conto aveva già un acquisto Zalvoro pagato ({precedente.AcquistoId}).";
        // The lock runs from the earliest earlier activation; a launch purchase created at or
        // after its end gets a warning naming that purchase.
        var fineBlocco = precedente.Quando.AddMonths(Listino.BloccoMesi);
        return a.CreatoIl >= fineBlocco
            ? $" Attenzione: l'acquisto {a.AcquistoId} ha il prezzo di lancio ma è stato aperto dopo la fine del blocco del conto " +
              $"({Giorno(fineBlocco)}, dodici mesi dall'acquisto {precedente.AcquistoId})."
            : "";
    }

    (bool, string) FatturaPagata(SqliteConnection cn, SqliteTransaction? tx, JsonElement o, ContestoEvento c, DatiRisolti? risolti, Uscita uscita) {
        // Invoices without this app's metadata under parent.subscription_details belong to another
        // product and are recorded as not ours.
        if (S(o, ["parent", "subscription_details", "metadata", "app"]) != "zalvoro-v2") return (false, "Fattura di un altro prodotto del conto Stripe: nessun effetto.");
        if (c.Acquisto is not { } a) return (false, "Acquisto «" + S(o, ["parent", "subscription_details", "metadata", "acquisto"]) + "» sconosciuto su questo portale: nessun effetto.");
        var acquisto = LeggiAcquisto(cn, tx, a.AcquistoId)!;
        string fattura = S(o, ["id"]) ?? "";
        // The subscription id comes from the invoice, falling back to the one already stored on
        // the purchase.
        string sub = S(o, ["parent", "subscription_details", "subscription"]) ?? acquisto.AbbonamentoId;
        var voce = Listino.Voce(acquisto.Codice);
        // A subscription invoice on a one-off voce issues nothing; a voce no longer sellable goes
        // to AbbonamentoNonVendibile.
        if (voce != null && !voce.Abbonamento) return (true, "La fattura di abbonamento non corrisponde al tipo di acquisto: nessuna licenza o saldo AI emesso.");
        if (voce != null && !voce.Vendibile) return AbbonamentoNonVendibile(cn, tx, o, acquisto, voce, fattura, sub, risolti, uscita);
        // Il periodo pagato si legge dalle righe: il primo inizio e l'ultima fine.
        DateTimeOffset? da = null, fine = null;
        int postazioni = 0;
        if (o.TryGetProperty("lines", out var linee) && linee.TryGetProperty("data", out var dati) && dati.ValueKind == JsonValueKind.Array)
            foreach (var r in dati.EnumerateArray()) {
                if (L(r, ["period", "start"]) is { } s) {
                    var d = DateTimeOffset.FromUnixTimeSeconds(s);
                    if (da == null || d < da) da = d;
                }
                if (L(r, ["period", "end"]) is { } x) {
                    var d = DateTimeOffset.FromUnixTimeSeconds(x);
                    if (fine == null || d > fine) fine = d;
                }
                // Seats are the largest quantity among lines with non-negative amounts, so a
                // credit line for removed seats never sets the count.
                if ((L(r, ["amount"]) ?? 0) >= 0 && L(r, ["quantity"]) is { } q && q > postazioni) postazioni = (int)q;
            }
        // An invoice with no period on its lines changes nothing, and nothing is extended.
        if (fine == null) return (true, $"Fattura {fattura} senza periodo nelle righe: niente allungato. Va guardata a mano.");
        // With no usable quantity, the seat count falls back to the purchase's.
        if (postazioni <= 0) postazioni = acquisto.Postazioni;
        // Same update as a completed subscription session: each CASE writes only when the field is
        // still at its initial value, so replays change nothing.
        Esegui(cn, tx, """
            UPDATE acquisti SET stato=CASE WHEN stato=$ap THEN $pa ELSE stato END,
                pagato_il=CASE WHEN pagato_il='' THEN $q ELSE pagato_il END,
                abbonamento_id=CASE WHEN abbonamento_id='' THEN $b ELSE abbonamento_id END
            WHERE acquisto_id=$i;
            """, ("$ap", "aperto"), ("$pa", "pagato"), ("$q", _clock.Now.ToString("O")), ("$b", sub), ("$i", acquisto.AcquistoId));
        if (S(o, ["customer"]) is { Length: > 0 } cliente) RegistraCliente(cn, tx, acquisto.ContoId, cliente);
        AssicuraAbbonamento(cn, tx, sub, acquisto, "active");
        var ab = LeggiAbbonamento(cn, tx, sub)!;
        // A renewal is an invoice ending at or after the stored period end, or any invoice when no
        // end is stored yet. Example: stored end in May and an invoice ending in April → not a
        // renewal, and seats and period stay as they are.
        bool rinnovato = ab.FinePeriodo is not { } prima || fine.Value >= prima;
        // The subscription's licence wins; the purchase's licence is used for the first invoice,
        // before the subscription row has one.
        string licenzaId = ab.LicenzaId.Length > 0 ? ab.LicenzaId : acquisto.LicenzaId;
        DateTimeOffset? chiusaIl = null;
        string statoRevoca = "";
        bool sospesa = false;
        string cosa;
        if (licenzaId.Length > 0 && Licenze.Leggi(cn, tx, licenzaId) is { } trovata) {
            // A licence revoked for good is not extended. The subscription is asked to close
            // unless already cancelled, with a reason only when the revocation came from a
            // dispute.
            if (trovata.RevocataIl is { } ra && !trovata.Sospesa) {
                chiusaIl = ra;
                statoRevoca = $"revocata dal {Giorno(ra)} ({trovata.MotivoRevoca})";
                cosa = $"La licenza {trovata.LicenzaId} è {statoRevoca}: non si allunga.";
                // Licenza revocata: l'abbonamento va chiuso su Stripe, se non lo è già.
                if (ab.Stato != "canceled") {
                    uscita.DaChiudere = sub;
                    if (trovata.MotivoRevoca.StartsWith("contestazione", StringComparison.Ordinal))
                        uscita.PercheChiudere = "Contestazione del pagamento accolta: licenza revocata";
                }
            } else {
                // Una licenza sospesa per contestazione si allunga lo stesso, ma resta sospesa.
                sospesa = trovata.Sospesa;
                // The expiry is never shortened: the later of the current and the invoiced end is
                // kept. Seats change only on a real renewal.
                var fineLic = trovata.ScadeIl is { } f && f > fine.Value ? f : fine.Value;
                int nuovePostazioni = rinnovato ? postazioni : trovata.Postazioni;
                Licenze.Scrivi(cn, tx, trovata with { ScadeIl = fineLic, Postazioni = nuovePostazioni });
                // The message says whether anything moved, or whether the invoice covered a period
                // already passed.
                cosa = (fineLic != trovata.ScadeIl || rinnovato)
                    ? $"Licenza {trovata.LicenzaId} allungata al {Giorno(fineLic)} ({nuovePostazioni} postazion{(nuovePostazioni == 1 ? "e" : "i")})."
                    : $"Fattura di un periodo già superato: la licenza {trovata.LicenzaId} resta al {Giorno(fineLic)} ({nuovePostazioni} postazion{(nuovePostazioni == 1 ? "e" : "i")}).";
                if (sospesa) cosa += " Resta sospesa per la contestazione del pagamento ancora aperta: l'abbonamento non si chiude, e se la contestazione viene respinta la licenza torna attiva con questa scadenza.";
            }
        } else if (voce is null) {
            cosa = $"Voce «{acquisto.Codice}» non più nel listino: la licenza va emessa a mano.";
        } else {
            var adesso = _clock.Now;
            var nuova = new Licenza(Guid.NewGuid().ToString("n"), voce.Prodotto, Intestatario(c), adesso, fine.Value,
                voce.TolleranzaGiorni, adesso, "venduta sul portale", null, "", voce.Moduli, acquisto.ContoId, postazioni, false, 0,
                voce.Edizione, 0, 0);
            Licenze.Scrivi(cn, tx, nuova);
            licenzaId = nuova.LicenzaId;
            cosa = $"Licenza {nuova.NomeCompleto} {licenzaId} emessa sul conto, valida fino al {Giorno(fine.Value)} " +
                $"più {voce.TolleranzaGiorni} giorni di tolleranza.";
        }
        // The licence is set only if empty. Seats, period and state change only on a renewal, and
        // the state returns to active only if no revocation stopped the extension and the
        // subscription is not cancelled.
        Esegui(cn, tx, """
            UPDATE abbonamenti SET licenza_id=CASE WHEN licenza_id='' THEN $l ELSE licenza_id END,
                postazioni=CASE WHEN $u=1 THEN $p ELSE postazioni END,
                fine_periodo=CASE WHEN $u=1 THEN $f ELSE fine_periodo END,
                stato=CASE WHEN $u=1 AND $r=0 AND stato<>'canceled' THEN 'active' ELSE stato END,
                aggiornato_il=$q WHERE abbonamento_id=$b;
            """,
            ("$l", licenzaId), ("$p", postazioni), ("$f", fine.Value.ToString("O")), ("$q", _clock.Now.ToString("O")),
            ("$u", rinnovato ? 1 : 0), ("$r", chiusaIl != null ? 1 : 0), ("$b", sub));
        Esegui(cn, tx, "UPDATE acquisti SET licenza_id=CASE WHEN licenza_id='' THEN $l ELSE licenza_id END WHERE acquisto_id=$i;",
            ("$l", licenzaId), ("$i", acquisto.AcquistoId));
        long incassato = L(o, ["amount_paid"]) ?? 0;
        // Registrata una sola volta, anche se Stripe la rimandasse.
        if (LeggiIncasso(cn, tx, "incasso_id", fattura) != null)
            return (true, cosa + " La fattura " + fattura + " era già registrata: nessun doppione.");
        // A zero-amount invoice still extends the licence, but records no receipt and issues no
        // invoice.
        if (incassato <= 0) return (true, cosa + " Fattura " + fattura + " a importo zero: niente incassato, nessuna fattura.");
        // A missing total falls back to the amount paid, and a missing pre-tax total to the total,
        // giving zero tax.
        long totale = L(o, ["total"]) ?? incassato, imponibile = L(o, ["total_excluding_tax"]) ?? totale;
        long imposta = totale - imponibile;
        string chiave = "stripe:" + fattura;
        string servizio = voce?.Nome ?? acquisto.Codice;
        // Support is counted from the account's lock start for the main product, else from the
        // purchase's payment time, else from now.
        var inizioBlocco = voce?.Prodotto == "Zalvoro" ? InizioBlocco(cn, tx, acquisto.ContoId) : null;
        var cominciaIl = inizioBlocco ?? LeggiAcquisto(cn, tx, acquisto.AcquistoId)?.PagatoIl ?? _clock.Now;
        string descrizione = $"{servizio}, {postazioni} postazion{(postazioni == 1 ? "e" : "i")}, " +
            $"dal {Giorno(da ?? fine.Value)} al {Giorno(fine.Value)}, {Assistenza(cominciaIl)}";
        // A revoked licence, or a payment that differs from the total, parks the invoice for
        // manual handling; only a full payment on a usable licence is invoiced automatically.
        string esito = chiusaIl != null
            ? Sospendi(cn, tx, acquisto.ContoId, chiave, Euro(imponibile),
                $"Fattura Stripe {fattura}: incassati {Euro(incassato):0.00} € per {descrizione}, ma la licenza {licenzaId} è {statoRevoca}. " +
                "Nessuna fattura automatica per un servizio che il cliente non ha: rimborsare l'incasso, oppure riattivare la licenza ed emettere la fattura a mano. " +
                "Il portale chiede a Stripe di chiudere l'abbonamento.")
            : incassato != totale
                // Incassato meno del totale (credito del cliente o pagamento parziale): niente fattura automatica.
                ? Sospendi(cn, tx, acquisto.ContoId, chiave, Euro(imponibile), $"Fattura Stripe {fattura}: incassati {Euro(incassato):0.00} € su un totale di {Euro(totale):0.00} €. " +
                    "Credito del cliente o pagamento parziale: la fattura va emessa a mano.")
                : FatturaDellIncasso(cn, tx, acquisto.ContoId, chiave, imponibile, imposta, totale, descrizione, c, acquisto, S(o, ["currency"]), risolti?.PaeseCarta);
        // The payment intent of the invoice comes from data resolved by the caller; empty when
        // unknown.
        string pagamento = risolti?.PagamentoDellaFattura ?? "";
        ScriviIncasso(cn, tx, fattura, acquisto, pagamento, licenzaId, incassato, imposta, chiave);
        // A renewal collected while the licence is suspended by a dispute notifies every owner,
        // keyed by the invoice id.
        if (sospesa) AvvisaTitolari(cn, tx, LeggiTitolari(cn, tx), "rinnovo-con-contestazione", fattura, fattura,
            new() { ["importo"] = Importo(incassato), ["cliente"] = c.Email.Length > 0 ? c.Email : acquisto.ContoId, ["licenza"] = licenzaId, ["incasso"] = fattura });
        // Records the paid AI period for main-product subscriptions with a real span. The last
        // argument is true only when the invoice was issued automatically in euro.
        if (voce != null && voce.Prodotto == "Zalvoro" && voce.Abbonamento && da is { } inizioPeriodo && inizioPeriodo < fine.Value) {
            _commercio.SaldoAi.PeriodoPagatoIn(cn, tx, acquisto.ContoId, fattura, sub, inizioPeriodo, fine.Value, postazioni,
                chiusaIl == null && incassato == totale && S(o, ["currency"]) == "eur");
        }
        // Refunds waiting on this payment intent or this invoice id are applied now that the
        // receipt exists.
        string rimborsati = RimborsiInAttesa(cn, tx, LeggiIncasso(cn, tx, "incasso_id", fattura)!, pagamento, fattura, uscita);
        // The launch check runs only on the invoice that created the subscription.
        string affiliato = S(o, ["billing_reason"]) == "subscription_create" ? LancioGiaUsato(cn, tx, acquisto) : "";
        return (true, $"{cosa} {esito}{rimborsati}{affiliato}");
    }

    /// <summary>
    /// Un abbonamento fatturato su una voce che non si vende dal portale: incasso fra le sospese, nessuna
    /// licenza, e l'abbonamento va chiuso su Stripe.
    /// </summary>
    (bool, string) AbbonamentoNonVendibile(SqliteConnection cn, SqliteTransaction? tx, JsonElement o,
        Acquisto a, VoceListino voce, string fattura, string sub, DatiRisolti? risolti, Uscita uscita) {
        // The purchase and the subscription row are recorded as for a sellable voce, so later
        // events still find them.
        Esegui(cn, tx, """
            UPDATE acquisti SET stato=CASE WHEN stato=$ap THEN $pa ELSE stato END,
                pagato_il=CASE WHEN pagato_il='' THEN $q ELSE pagato_il END,
                abbonamento_id=CASE WHEN abbonamento_id='' THEN $b ELSE abbonamento_id END
            WHERE acquisto_id=$i;
            """, ("$ap", "aperto"), ("$pa", "pagato"), ("$q", _clock.Now.ToString("O")), ("$b", sub), ("$i", a.AcquistoId));
        AssicuraAbbonamento(cn, tx, sub, a, "active");
        // Closing is requested on every delivery while the subscription is not cancelled, even
        // when the invoice was already recorded.
        if (LeggiAbbonamento(cn, tx, sub) is { Stato: not "canceled" })
            uscita.DaChiudere = sub;
        // An invoice already recorded is not parked or recorded twice.
        if (LeggiIncasso(cn, tx, "incasso_id", fattura) != null)
            return (true, $"«{voce.Nome}» non si vende dal portale: la fattura {fattura} era già registrata, nessun doppione.");
        long incassato = L(o, ["amount_paid"]) ?? 0;
        if (incassato <= 0) return (true, $"«{voce.Nome}» non si vende dal portale: fattura {fattura} a importo zero, nessuna licenza.");
        long totale = L(o, ["total"]) ?? incassato, imponibile = L(o, ["total_excluding_tax"]) ?? totale;
        string chiave = "stripe:" + fattura;
        Sospendi(cn, tx, a.ContoId, chiave, Euro(imponibile),
            $"«{voce.Nome}» pagata ma non si vende dal portale: {voce.MotivoNonVendibile} " +
            "Nessuna licenza emessa: rimborsare il cliente o emettere a mano licenza e fattura. " +
            "Il portale chiede a Stripe di chiudere l'abbonamento.");
        // The receipt has no licence; its tax is total minus pre-tax total.
        ScriviIncasso(cn, tx, fattura, a, risolti?.PagamentoDellaFattura ?? "", "", incassato, totale - imponibile, chiave);
        return (true, $"«{voce.Nome}» non si vende dal portale: incasso fra le sospese, nessuna licenza emessa; l'abbonamento va chiuso su Stripe.");
    }

    (bool, string) PagamentoNonRiuscito(SqliteConnection cn, SqliteTransaction? tx, JsonElement o, DateTimeOffset quando) {
        // Only invoices with this app's metadata and a known subscription are handled; the
        // subscription state is left as it is.
        string? sub = S(o, ["parent", "subscription_details", "subscription"]);
        if (S(o, ["parent", "subscription_details", "metadata", "app"]) != "zalvoro-v2" || sub == null || LeggiAbbonamento(cn, tx, sub) is not { } ab)
            return (false, "Pagamento non riuscito di un altro prodotto, o di un abbonamento sconosciuto qui: nessun effetto.");
        // Stripe's attempt count is quoted in the note, and 0 is shown when it is missing.
        long tentativo = L(o, ["attempt_count"]) ?? 0;
        string provaDi = L(o, ["next_payment_attempt"]) is { } n
            ? "Stripe riprova il " + Giorno(DateTimeOffset.FromUnixTimeSeconds(n)) + "."
            : "Stripe non riprova più: l'abbonamento resta non pagato o si chiude, secondo le impostazioni del conto Stripe.";
        // Lo stato dell'abbonamento non si tocca: si aggiorna solo la nota, e la licenza vale fino a fine periodo più tolleranza.
        string nota = $"Pagamento non riuscito il {Giorno(quando)} (tentativo {tentativo}). {provaDi} " +
                      "La licenza vale fino alla fine del periodo pagato più la tolleranza, e niente di più.";
        // Only the note and update time change, so the licence keeps running on its expiry plus
        // tolerance.
        Esegui(cn, tx, "UPDATE abbonamenti SET nota=$n, aggiornato_il=$q WHERE abbonamento_id=$b;", ("$n", nota), ("$q", _clock.Now.ToString("O")), ("$b", ab.AbbonamentoId));
        // The failure notice is keyed by invoice id, and an invoice without an id queues none. The
        // shown licence end is the expiry plus tolerance days, with negative tolerance treated as
        // 0; for example, expiry plus 7 days. The notice stays valid from the event time for
        // AvvisiDiServizio.ValiditaPagamento.
        string chiave = S(o, ["id"]) ?? "";
        if (chiave.Length > 0) AvvisiDiServizio.Accoda(cn, tx, AvvisiDiServizio.ChiavePagamento(chiave), "pagamento-non-riuscito", ab.ContoId, ab.AbbonamentoId,
            new Dictionary<string, string> {
                ["fattura"] = chiave, ["voce"] = Listino.Voce(ab.Codice)?.Nome ?? ab.Codice, ["postazioni"] = ab.Postazioni.ToString(CultureInfo.InvariantCulture),
                ["riprova"] = L(o, ["next_payment_attempt"]) is { } p ? AvvisiDiServizio.Iso(DateTimeOffset.FromUnixTimeSeconds(p)) : "",
                ["fineLicenza"] = ab.LicenzaId.Length > 0 && Licenze.Leggi(cn, tx, ab.LicenzaId) is { } q && q.ScadeIl is { } r ? AvvisiDiServizio.Iso(r.AddDays(Math.Max(0, q.TolleranzaGiorni))) : "",
            }, _clock.Now, quando + AvvisiDiServizio.ValiditaPagamento);
        return (true, "Abbonamento " + ab.AbbonamentoId + ": " + nota);
    }

    (bool, string) AbbonamentoCambiato(SqliteConnection cn, SqliteTransaction? tx, JsonElement evento, bool terminato, DatiRisolti? risolti, DateTimeOffset quando) {
        // The event object is the subscription itself, so its id is the subscription id used as
        // the key.
        string sub = S(evento, ["id"]) ?? "";
        // Lo stato attuale riletto da Stripe, se è lo stesso abbonamento, vale più dell'evento.
        var abbonamento = risolti?.AbbonamentoAttuale is { } attuale && S(attuale, ["id"]) == sub ? attuale : evento;
        // A "canceled" status counts as terminated even on an update event.
        terminato = terminato || S(abbonamento, ["status"]) == "canceled";
        var ab0 = LeggiAbbonamento(cn, tx, sub);
        // An unknown subscription is adopted only when its metadata names this app and a known
        // purchase; anything else has no effect.
        if (ab0 == null) {
            if (S(abbonamento, ["metadata", "app"]) == "zalvoro-v2" && S(abbonamento, ["metadata", "acquisto"]) is { } aid
                && LeggiAcquisto(cn, tx, aid) is { } acquistoNoto) {
                AssicuraAbbonamento(cn, tx, sub, acquistoNoto, S(abbonamento, ["status"]) ?? "");
                ab0 = LeggiAbbonamento(cn, tx, sub);
            } else return (false, "Abbonamento di un altro prodotto, o sconosciuto qui: nessun effetto.");
        }
        var ab = ab0!;
        // A terminated subscription is always "canceled"; otherwise Stripe's status, or the stored
        // one when missing.
        string stato = terminato ? "canceled" : S(abbonamento, ["status"]) ?? ab.Stato;
        // Only a JSON true sets cancel-at-period-end; a missing property or null counts as false.
        bool disdetto = abbonamento.TryGetProperty("cancel_at_period_end", out var cae) && cae.ValueKind == JsonValueKind.True;
        DateTimeOffset? fine = null;
        // The period end is the latest current_period_end across items. With none, the empty
        // parameter keeps the stored end.
        if (abbonamento.TryGetProperty("items", out var items) && items.TryGetProperty("data", out var dati) && dati.ValueKind == JsonValueKind.Array)
            foreach (var r in dati.EnumerateArray())
                if (L(r, ["current_period_end"]) is { } fpe
                    && (fine is null || DateTimeOffset.FromUnixTimeSeconds(fpe) > fine))
                    fine = DateTimeOffset.FromUnixTimeSeconds(fpe);
        // The end time shown comes from ended_at, then canceled_at, then the event time.
        var finito = (L(abbonamento, ["ended_at"]) ?? L(abbonamento, ["canceled_at"])) is { } finitoIl
            ? DateTimeOffset.FromUnixTimeSeconds(finitoIl) : quando;
        // A pending cancellation gets its note. An active subscription keeps its note, except a
        // leftover cancellation note, which is cleared. A terminated one gets the end note.
        string nota = !terminato
            ? (disdetto ? ("Disdetto: finisce alla fine del periodo pagato" + (fine is { } f0 ? ", il " + Giorno(f0) : "") + ", e non si rinnova.")
                        : ab.Nota.StartsWith("Disdetto", StringComparison.Ordinal) ? "" : ab.Nota)
            : $"Abbonamento terminato il {Giorno(finito)}. La licenza vale fino alla fine del periodo pagato più la tolleranza.";
        Esegui(cn, tx, """
            UPDATE abbonamenti SET stato=$s, disdetto=$d, fine_periodo=CASE WHEN $f='' THEN fine_periodo ELSE $f END,
                nota=$n, aggiornato_il=$q WHERE abbonamento_id=$b;
            """, ("$s", stato), ("$d", disdetto ? 1 : 0), ("$f", fine?.ToString("O") ?? ""), ("$n", nota), ("$q", _clock.Now.ToString("O")), ("$b", sub));
        // The cancellation notice is queued only on the step from not cancelled to cancelled and
        // only while still running.
        if (disdetto && !terminato && !ab.Disdetto) AccodaDisdetta(cn, tx, ab, fine ?? ab.FinePeriodo);
        return (true, $"Abbonamento {sub}: stato «{stato}»{(disdetto ? ", disdetto a fine periodo" : "")}. " +
                      $"La licenza non cambia: vale fino alla fine del periodo pagato più la tolleranza.");
    }

    /// <summary>
    /// Un rimborso segna l'incasso e mette la nota di credito fra le sospese. Un rimborso arrivato prima del suo
    /// incasso resta in attesa e si applica quando l'incasso arriva.
    /// </summary>
    (bool, string) Rimborso(SqliteConnection cn, SqliteTransaction? tx, JsonElement o, DatiRisolti? risolti, Uscita uscita) {
        // The event object is the charge, so its id is the charge id that keys waiting refunds and
        // parked items.
        string addebito = S(o, ["id"]) ?? "";
        string? pagamento = S(o, ["payment_intent"]);
        // The receipt is found by payment intent first, then by the invoice the caller resolved
        // for that payment.
        var incasso = pagamento is { Length: > 0 } ? LeggiIncasso(cn, tx, "pagamento_id", pagamento) : null;
        if (incasso == null && risolti?.FatturaDelPagamento is { Length: > 0 } fatturaPag)
            incasso = LeggiIncasso(cn, tx, "incasso_id", fatturaPag);
        // amount_refunded is the cumulative amount on the charge; ApplicaRimborso turns it into an
        // increment.
        long appena = L(o, ["amount_refunded"]) ?? 0;
        if (incasso == null) {
            // A refund of a known purchase that arrived before its receipt waits in
            // rimborsi_in_attesa. The upsert keeps the largest cumulative amount seen while not
            // yet applied, so out-of-order events cannot lower it.
            if (risolti?.AcquistoDelRimborso is { Length: > 0 } a && LeggiAcquisto(cn, tx, a) is { } diAcquisto) {
                Esegui(cn, tx, """
                    INSERT INTO rimborsi_in_attesa (addebito_id, pagamento_id, fattura_id, acquisto_id, rimborsato_cent, totale, creato_il)
                    VALUES ($a, $p, $f, $q, $r, $t, $c)
                    ON CONFLICT(addebito_id) DO UPDATE SET
                        rimborsato_cent=MAX(rimborsato_cent, excluded.rimborsato_cent), totale=excluded.totale
                    WHERE applicato_il='';
                    """, ("$a", addebito), ("$p", pagamento ?? ""), ("$f", risolti.FatturaDelPagamento ?? ""),
                    ("$q", diAcquisto.AcquistoId), ("$r", appena), ("$t", L(o, ["amount"]) ?? 0), ("$c", _clock.Now.ToString("O")));
                return (true, $"Rimborso di {Euro(appena):0.00} € (addebito {addebito}) arrivato prima del suo incasso " +
                    $"(acquisto {diAcquisto.AcquistoId}): in attesa. Quando l'incasso arriva, il rimborso si applica.");
            }
            return (false, "Rimborso di un pagamento che non è una vendita di questo portale: nessun effetto.");
        }
        // Fills in the payment intent on a receipt found by invoice, so later events can find it
        // directly.
        if (incasso.PagamentoId.Length == 0 && pagamento is { Length: > 0 }) Esegui(cn, tx, "UPDATE incassi SET pagamento_id=$p WHERE incasso_id=$i;", ("$p", pagamento), ("$i", incasso.IncassoId));
        // Full means Stripe flags the charge as refunded, or the cumulative amount reaches the
        // receipt total.
        bool tutto = o.TryGetProperty("refunded", out var r) && r.ValueKind == JsonValueKind.True || appena >= incasso.TotaleCent;
        return ApplicaRimborso(cn, tx, incasso, addebito, appena, tutto, uscita);
    }

    /// <summary>Segna il rimborso e decide se revocare la licenza: solo per un rimborso totale dell'ultimo incasso.</summary>
    (bool, string) ApplicaRimborso(SqliteConnection cn, SqliteTransaction? tx, Incasso incasso,
        string addebito, long rimborsato, bool tutto, Uscita uscita) {
        // Works from the cumulative amount. Example: receipt 12200, 5000 already refunded, event
        // 8000 → increment 3000 and the stored amount becomes 8000. A replay of the same 8000
        // gives 0 and changes nothing.
        long incrementale = rimborsato - incasso.RimborsatoCent;
        if (incrementale <= 0) return (true, "Rimborso di " + incasso.IncassoId + " già registrato: nessun effetto.");
        Esegui(cn, tx, "UPDATE incassi SET rimborsato_cent=$r WHERE incasso_id=$i;", ("$r", rimborsato), ("$i", incasso.IncassoId));
        // A withdrawal for this purchase is closed only on a full refund.
        bool recessoChiuso = tutto && Recessi.ChiudiPerRimborsoIn(cn, tx, incasso.AcquistoId, incasso.IncassoId, addebito, _clock.Now);
        var fattura = _commercio.Fatture.PerChiaveIn(cn, tx, incasso.ChiaveFattura);
        long imponibileIncasso = incasso.TotaleCent - incasso.ImpostaCent;
        // The increment's taxable share, pro rata to the receipt. Example: total 12200 with tax
        // 2200 → taxable 10000, and 3000 refunded → 3000 × 10000 / 12200 = 2459.0…, rounded to
        // 2459.
        long imponibileRimborso = incasso.TotaleCent == 0 ? 0 : (long)Math.Round(incrementale * (decimal)imponibileIncasso / incasso.TotaleCent, MidpointRounding.AwayFromZero);
        var acquistoIncasso = LeggiAcquisto(cn, tx, incasso.AcquistoId);
        var voceIncasso = acquistoIncasso is not null ? Listino.Voce(acquistoIncasso.Codice) : null;
        if (voceIncasso?.RicaricaAi is true || voceIncasso?.Prodotto == "Zalvoro" && voceIncasso.Abbonamento) {
            // The AI balance gets the cumulative taxable amount refunded, not the increment, plus
            // whether the refund is full.
            long imponibileRestituito = incasso.TotaleCent == 0 ? 0 : (long)Math.Round(rimborsato * (decimal)imponibileIncasso / incasso.TotaleCent, MidpointRounding.AwayFromZero);
            _commercio.SaldoAi.RimborsoIn(cn, tx, incasso.ContoId, incasso.IncassoId, imponibileRestituito, tutto, "rimborso");
            // A fully refunded AI top-up marks its purchase refunded.
            if (tutto && voceIncasso.RicaricaAi) Esegui(cn, tx, "UPDATE acquisti SET stato=$s WHERE acquisto_id=$i;", ("$s", "rimborsato"), ("$i", incasso.AcquistoId));
        }
        // A licence with no subscription has only this receipt, so it counts as the last one.
        var ab = incasso.LicenzaId.Length == 0 ? null : AbbonamentoDellaLicenza(cn, tx, incasso.LicenzaId);
        bool ultimoIncasso = ab == null || UltimoIncassoDellaLicenza(cn, tx, incasso.LicenzaId) == incasso.IncassoId;
        // The licence is revoked only on a full refund of its latest receipt; refunding an older
        // period leaves it to the owner.
        bool revoca = tutto && incasso.LicenzaId.Length > 0 && ultimoIncasso;
        string sulla = fattura != null ? "sulla fattura " + fattura.NumeroDocumento + " del " + Giorno(fattura.Data) : "su un incasso che era già fra le sospese";
        string parziale = !tutto ? " Rimborso parziale: la licenza resta valida."
            : revoca || incasso.LicenzaId.Length == 0 ? ""
            : " Rimborso totale di un periodo già superato: la licenza copre anche i periodi pagati dopo e resta valida. " +
              "Decide il titolare: revocarla (e rimborsare anche il resto) o lasciarla.";
        // The key includes the cumulative amount, so each further partial refund parks its own
        // credit note.
        Sospendi(cn, tx, incasso.ContoId, "stripe:rimborso:" + addebito + ":" + rimborsato, Euro(imponibileRimborso),
            $"Rimborso di {Euro(incrementale):0.00} € (addebito Stripe {addebito}) {sulla}. " +
            $"Il modulo delle fatture non emette note di credito: la nota di credito va emessa a mano.{parziale}");
        string fatto = "";
        // Revocation also marks the purchase refunded, notes the subscription and asks Stripe to
        // close it if still open.
        if (revoca) {
            RevocaDefinitiva(cn, tx, incasso.LicenzaId, $"rimborsata ({addebito})");
            Esegui(cn, tx, "UPDATE acquisti SET stato=$r WHERE acquisto_id=$i;", ("$r", "rimborsato"), ("$i", incasso.AcquistoId));
            fatto = " Licenza " + incasso.LicenzaId + " revocata.";
            if (ab != null) {
                Esegui(cn, tx, "UPDATE abbonamenti SET nota=$n, aggiornato_il=$q WHERE abbonamento_id=$b;",
                    ("$n", "Rimborsato il " + Giorno(_clock.Now) + ": licenza revocata, e l'abbonamento si chiude su Stripe."), ("$q", _clock.Now.ToString("O")), ("$b", ab.AbbonamentoId));
                if (ab.Stato != "canceled") { uscita.DaChiudere = ab.AbbonamentoId; fatto += " L'abbonamento " + ab.AbbonamentoId + " va chiuso su Stripe."; }
            }
        } else if (tutto && !ultimoIncasso) fatto = " Periodo già superato: la licenza resta, decide il titolare (vedi la sospesa).";
        return (true, $"Rimborso di {Euro(incrementale):0.00} € su {incasso.IncassoId}: nota di credito fra le sospese.{fatto}{(recessoChiuso ? " Il recesso del cliente per questo acquisto è chiuso: il rimborso è arrivato." : "")}");
    }

    public ContestazioneRegistrata? ContestazionePerId(string id)
        => _store.InLettura(cn => LeggiContestazione(cn, null, id));

    /// <summary>
    /// Newest first; the count is clamped to 1..1000.
    /// </summary>
    public IReadOnlyList<ContestazioneRegistrata> Contestazioni(int quante = 100)
        => _store.InLettura(cn => {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT {ColonneContestazione} FROM contestazioni ORDER BY aperta_il DESC LIMIT $q;";
            cmd.Parameters.AddWithValue("$q", Math.Clamp(quante, 1, 1000));
            var lista = new List<ContestazioneRegistrata>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) lista.Add(Cont(reader));
            return (IReadOnlyList<ContestazioneRegistrata>)lista;
        });

    /// <summary>Il motivo scritto sulla licenza sospesa da una contestazione: la riattivazione lo riconosce.</summary>
    public static string MotivoSospensione(string contestazioneId)
        => "sospesa: pagamento contestato presso la banca (contestazione " + contestazioneId + "; condizioni, art. 26.1 c)";

    /// <summary>
    /// Una contestazione di pagamento presso la banca: aperta sospende la licenza dell'incasso, persa la revoca,
    /// vinta o chiusa senza riaddebito la riattiva. Tocca solo la licenza dell'incasso contestato.
    /// </summary>
    (bool, string) Contestazione(SqliteConnection cn, SqliteTransaction? tx, JsonElement o, bool chiusura, DatiRisolti? risolti, Uscita uscita, DateTimeOffset quando, IReadOnlyList<string> titolari) {
        // The event object is the Stripe dispute; one without an id is ignored and recorded as not
        // ours.
        string id = S(o, ["id"]) ?? "";
        if (id.Length == 0) return (false, "Contestazione senza identificativo: nessun effetto.");
        string addebito = S(o, ["charge"]) ?? "";
        string pagamento = S(o, ["payment_intent"]) ?? "";
        long importo = L(o, ["amount"]) ?? 0;
        string motivo = S(o, ["reason"]) ?? "";
        string statoStripe = S(o, ["status"]) ?? "";
        // The stored dispute, if any, decides replays and blocks moving backwards.
        var precedente = LeggiContestazione(cn, tx, id);
        // The receipt is found by payment intent, then by the resolved invoice, then by the
        // receipt an earlier event of this dispute recorded.
        var incasso = pagamento.Length > 0 ? LeggiIncasso(cn, tx, "pagamento_id", pagamento) : null;
        if (incasso == null && risolti?.FatturaDelPagamento is { Length: > 0 } fatturaPag)
            incasso = LeggiIncasso(cn, tx, "incasso_id", fatturaPag);
        if (incasso == null && precedente?.IncassoId is { Length: > 0 } vecchio) incasso = LeggiIncasso(cn, tx, "incasso_id", vecchio);
        // Maps Stripe's status to a local stage. Any other status becomes empty, unless this is a
        // closing event or a closed warning, which becomes "chiusa".
        string stato = statoStripe switch {
            "needs_response" or "under_review" => ContestazioneRegistrata.Aperta,
            "warning_needs_response" or "warning_under_review" => ContestazioneRegistrata.Richiesta,
            "won" => ContestazioneRegistrata.Vinta,
            "lost" => ContestazioneRegistrata.Persa,
            _ when chiusura || statoStripe == "warning_closed" => ContestazioneRegistrata.Chiusa,
            _ => "",
        };
        // Without a receipt, a dispute on a known purchase is parked and owners are notified, but
        // no licence is touched.
        if (incasso == null) {
            if (risolti?.AcquistoDelRimborso is { Length: > 0 } a && LeggiAcquisto(cn, tx, a) is { } diAcquisto) {
                Sospendi(cn, tx, diAcquisto.ContoId, "stripe:contestazione:" + id + ":senza-incasso", Euro(importo),
                    $"Contestazione {id} (stato «{statoStripe}») su un pagamento dell'acquisto {diAcquisto.AcquistoId} il cui incasso qui non è " +
                    "registrato: nessuna licenza sospesa in automatico. Va guardata a mano, dalla dashboard di Stripe.");
                AvvisaTitolari(cn, tx, titolari, "contestazione-aperta", id + "|senza-incasso", id,
                    new() { ["importo"] = Importo(importo), ["incasso"] = "non registrato", ["cliente"] = diAcquisto.ContoId, ["motivo"] = motivo,
                        ["effetto"] = "L'incasso di questo pagamento non è registrato sul portale: nessuna licenza è stata sospesa. Va guardata a mano." });
                return (true, $"Contestazione {id} su un pagamento dell'acquisto {diAcquisto.AcquistoId} senza incasso registrato: fra le sospese, da guardare a mano.");
            }
            return (false, "Contestazione di un pagamento che non è una vendita di questo portale: nessun effetto.");
        }
        string chiaveInSospeso = "stripe:contestazione:" + id;                        // la contestazione vera
        string chiavePrimaMossa = "stripe:contestazione:" + id + ":richiesta";        // la domanda di informazioni
        string chiaveStato = "stripe:contestazione:" + id + ":stato-sconosciuto";     // uno stato nuovo da guardare a mano
        string chiaveChiusa = "stripe:contestazione:" + id + ":chiusa";               // l'esito
        // A dispute already won, lost or closed ignores every later event.
        if (precedente is { Finita: true })
            return (true, $"Contestazione {id} già chiusa ({precedente.Stato}): l'evento con lo stato «{statoStripe}» non cambia niente.");
        // The same stage again is a replay and has no effect.
        if (precedente?.Stato == stato)
            return (true, $"Contestazione {id} già registrata ({precedente.Stato}): nessun effetto.");
        // Stages only move forward. Example: a late "richiesta" (step 1) after "aperta" (step 2)
        // is ignored.
        if (precedente != null && stato.Length > 0 && Passo(stato) < Passo(precedente.Stato))
            return (true, $"Contestazione {id} già «{precedente.Stato}»: l'evento in ritardo con lo stato «{statoStripe}» non la riporta indietro.");

        // Uno stato che il portale non conosce non tocca la licenza: lo si mette fra le sospese, da guardare a mano.
        if (stato.Length == 0) {
            // An unknown status touches no licence: it is parked under its own key and owners are
            // notified.
            Sospendi(cn, tx, incasso.ContoId, chiaveStato, Euro(importo),
                $"Contestazione {id} su {incasso.IncassoId} con uno stato che il portale non conosce («{statoStripe}»): nessun effetto " +
                "automatico. Va guardata a mano, dalla dashboard di Stripe.");
            AvvisaTitolari(cn, tx, titolari, "contestazione-aperta", id + "|stato-sconosciuto", id,
                new() { ["importo"] = Importo(importo), ["incasso"] = incasso.IncassoId, ["cliente"] = LeggiEmail(cn, tx, incasso.ContoId), ["motivo"] = motivo,
                    ["effetto"] = "Stripe la dà nello stato «" + statoStripe + "», che il portale non conosce: nessun effetto automatico sulla licenza. Va guardata a mano." });
            return (true, $"Contestazione {id}: stato «{statoStripe}» non previsto, fra le sospese, da guardare a mano.");
        }

        string nomeCliente = LeggiEmail(cn, tx, incasso.ContoId);
        var fatturaIncasso = _commercio.Fatture.PerChiaveIn(cn, tx, incasso.ChiaveFattura);
        string riferimento = fatturaIncasso != null ? "fattura " + fatturaIncasso.NumeroDocumento + " del " + Giorno(fatturaIncasso.Data) : "incasso senza fattura del portale";
        long imponibile = incasso.TotaleCent - incasso.ImpostaCent;
        // The bank's share is capped at what is still unrefunded, never below 0. Example: total
        // 12200, 2200 refunded, disputed 12200 → 10000 counted, and the taxable part is 10000 ×
        // 10000 / 12200 → 8197.
        long nelCampo = Math.Max(0, Math.Min(importo, incasso.TotaleCent - incasso.RimborsatoCent));
        long imponibileBanca = incasso.TotaleCent == 0 ? 0 : (long)Math.Round(nelCampo * (decimal)imponibile / incasso.TotaleCent, MidpointRounding.AwayFromZero);
        var ab = incasso.LicenzaId.Length == 0 ? null : AbbonamentoDellaLicenza(cn, tx, incasso.LicenzaId);
        bool ultimoIncasso = ab == null || UltimoIncassoDellaLicenza(cn, tx, incasso.LicenzaId) == incasso.IncassoId;
        // The licence this dispute suspended is carried over from the stored record; it is empty
        // until a suspension succeeds.
        string licenzaSospesa = precedente?.LicenzaSospesa ?? "";

        // Una fase nuova chiude le sospese delle fasi precedenti.
        _commercio.Fatture.SuperaIn(cn, tx, "stripe:contestazione:" + id + ":senza-incasso");
        // Earlier parked items of this dispute are superseded by the new stage; the
        // information-request item stays only while still at that stage.
        _commercio.Fatture.SuperaIn(cn, tx, chiaveStato);
        if (stato != ContestazioneRegistrata.Richiesta) _commercio.Fatture.SuperaIn(cn, tx, chiavePrimaMossa);
        // The upsert keeps the first opening time, licence and closing time, and refreshes only
        // stage, Stripe status, amount and reason.
        Esegui(cn, tx, """
            INSERT INTO contestazioni (contestazione_id, addebito_id, pagamento_id, incasso_id, conto_id, acquisto_id, importo_cent,
                motivo, stato, stato_stripe, aperta_il)
            VALUES ($i, $a, $p, $n, $c, $q, $m, $r, $s, $ss, $d)
            ON CONFLICT(contestazione_id) DO UPDATE SET stato=excluded.stato, stato_stripe=excluded.stato_stripe,
                importo_cent=excluded.importo_cent, motivo=excluded.motivo;
            """, ("$i", id), ("$a", addebito), ("$p", pagamento), ("$n", incasso.IncassoId), ("$c", incasso.ContoId), ("$q", incasso.AcquistoId),
            ("$m", importo), ("$r", motivo), ("$s", stato), ("$ss", statoStripe), ("$d", quando.ToString("O")));

        // Una richiesta di informazioni non è ancora un riaddebito: la licenza resta valida.
        if (stato == ContestazioneRegistrata.Richiesta) {
            Sospendi(cn, tx, incasso.ContoId, chiavePrimaMossa, Euro(imponibileBanca), $"Contestazione {id}: la banca chiede informazioni su {Euro(importo):0.00} € di {incasso.IncassoId} ({riferimento}), " +
                $"motivo «{motivo}». Non è ancora un riaddebito: la licenza resta valida. Rispondere dalla dashboard di Stripe{Entro(o)}: se la richiesta diventa una contestazione, la licenza si sospende.");
            AvvisaTitolari(cn, tx, titolari, "contestazione-aperta", id + "|richiesta", id,
                new() { ["importo"] = Importo(importo), ["incasso"] = incasso.IncassoId, ["cliente"] = nomeCliente, ["motivo"] = motivo,
                    ["rispondiEntro"] = ScadenzaRisposta(o), ["effetto"] = "Per ora è una richiesta di informazioni della banca, non un riaddebito: la licenza resta valida." });
            return (true, $"Contestazione {id}: richiesta di informazioni della banca su {incasso.IncassoId}, fra le sospese. La licenza resta valida.");
        }
        // An opened dispute suspends the licence only when this receipt is its latest; an older
        // period is left to the owner.
        if (stato == ContestazioneRegistrata.Aperta) {
            string effetto = "Nessuna licenza è legata a questo incasso.";
            if (incasso.LicenzaId.Length > 0 && !ultimoIncasso)
                effetto = "L'incasso è di un periodo già superato: la licenza " + incasso.LicenzaId + " copre anche i periodi pagati dopo e resta valida. Decide il titolare se sospenderla.";
            else if (incasso.LicenzaId.Length > 0) {
                // The suspension writes revocata_il with the dispute's reason only if the licence
                // is not already revoked. One updated row proves this dispute suspended it, and
                // that is recorded on the dispute.
                if (Esegui(cn, tx, "UPDATE licenze SET revocata_il=$q, motivo_revoca=$m WHERE licenza_id=$l AND revocata_il='';",
                        ("$q", _clock.Now.ToString("O")), ("$m", MotivoSospensione(id)), ("$l", incasso.LicenzaId)) == 1) {
                    licenzaSospesa = incasso.LicenzaId;
                    Esegui(cn, tx, "UPDATE contestazioni SET licenza_sospesa=$l WHERE contestazione_id=$i;", ("$l", licenzaSospesa), ("$i", id));
                    effetto = "La licenza " + incasso.LicenzaId + " è sospesa finché la contestazione è aperta (condizioni, artt. 7.6 e 26.1 c): non è revocata. " +
                              "Il cliente è avvisato per email, con il motivo. Se la contestazione viene respinta torna attiva da sola.";
                    if (ab != null) Esegui(cn, tx, "UPDATE abbonamenti SET nota=$n, aggiornato_il=$q WHERE abbonamento_id=$b;",
                        ("$n", "Pagamento contestato il " + Giorno(quando) + ": la licenza è sospesa finché la contestazione è aperta (condizioni, artt. 7.6 e 26.1 c). Se la contestazione viene respinta torna attiva per il periodo pagato."), ("$q", _clock.Now.ToString("O")), ("$b", ab.AbbonamentoId));
                    var acquistoSospeso = LeggiAcquisto(cn, tx, incasso.AcquistoId);
                    string voceSospesa = acquistoSospeso is null ? "" : Listino.Voce(acquistoSospeso.Codice)?.Nome ?? acquistoSospeso.Codice;
                    // The customer's notice is keyed by dispute id and names the voce, amount and
                    // payment time.
                    AvvisiDiServizio.Accoda(cn, tx, "licenza-sospesa|" + id, "licenza-sospesa", incasso.ContoId, id,
                        new Dictionary<string, string> { ["licenza"] = incasso.LicenzaId, ["importo"] = Importo(importo), ["voce"] = voceSospesa, ["pagato"] = AvvisiDiServizio.Iso(incasso.CreatoIl) },
                        _clock.Now, null);
                } else
                    effetto = Licenze.Leggi(cn, tx, incasso.LicenzaId) is { Sospesa: true }
                        ? "La licenza " + incasso.LicenzaId + " è già sospesa per un'altra contestazione: resta sospesa."
                        : "La licenza " + incasso.LicenzaId + " era già revocata: niente da sospendere.";
            }
            // The parked item under the main key waits for the outcome; a later "persa", "vinta"
            // or "chiusa" stage supersedes it.
            Sospendi(cn, tx, incasso.ContoId, chiaveInSospeso, Euro(imponibileBanca), $"Contestazione {id} aperta il {Giorno(quando)}: il cliente contesta presso la banca {Euro(importo):0.00} € di {incasso.IncassoId} ({riferimento}), motivo «{motivo}». " +
                $"{effetto} Rispondere dalla dashboard di Stripe{Entro(o)}. " + "Nessuna nota di credito finché la contestazione non è chiusa.");
            AvvisaTitolari(cn, tx, titolari, "contestazione-aperta", id, id,
                new() { ["importo"] = Importo(importo), ["incasso"] = incasso.IncassoId, ["cliente"] = nomeCliente, ["motivo"] = motivo,
                    ["rispondiEntro"] = ScadenzaRisposta(o), ["effetto"] = effetto });
            return (true, $"Contestazione {id} aperta su {incasso.IncassoId}: incasso fra le sospese. {effetto}");
        }
        // A lost dispute is stamped closed at the event time.
        if (stato == ContestazioneRegistrata.Persa) {
            Esegui(cn, tx, "UPDATE contestazioni SET chiusa_il=$q WHERE contestazione_id=$i;", ("$q", quando.ToString("O")), ("$i", id));
            string revoca = "Nessuna licenza è legata a questo incasso.";
            bool revocata = false;
            string successivi = "";
            // The licence is revoked if this dispute suspended it or the receipt is its latest;
            // RevocaDefinitiva also turns a suspension into a revocation.
            if (incasso.LicenzaId.Length > 0 && (licenzaSospesa == incasso.LicenzaId || ultimoIncasso)) {
                revocata = RevocaDefinitiva(cn, tx, incasso.LicenzaId, $"contestazione {id} accolta il {Giorno(quando)} (condizioni, art. 7.6)");
                revoca = revocata
                    ? "La licenza " + incasso.LicenzaId + " è revocata (condizioni, art. 7.6)."
                    : "La licenza " + incasso.LicenzaId + " era già revocata.";
                // I rinnovi incassati dopo quello contestato vanno valutati a mano.
                var dopo = IncassiSuccessivi(cn, tx, incasso);
                if (dopo.Count > 0) successivi = " Rinnovi incassati dopo quello contestato: " + string.Join(", ", dopo.Select(x => x.IncassoId + " (" + Importo(x.Incassato - x.Rimborsato) + " €)")) + ": da valutare il rimborso a mano.";
            } else if (incasso.LicenzaId.Length > 0) revoca = "L'incasso è di un periodo già superato: la licenza " + incasso.LicenzaId + " copre anche i periodi pagati dopo e resta valida. Decide il titolare se revocarla.";
            // Only an actual revocation marks the purchase refunded and asks Stripe to close the
            // subscription.
            if (revocata) {
                Esegui(cn, tx, "UPDATE acquisti SET stato=$r WHERE acquisto_id=$i;", ("$r", "rimborsato"), ("$i", incasso.AcquistoId));
                if (ab != null) {
                    Esegui(cn, tx, "UPDATE abbonamenti SET nota=$n, aggiornato_il=$q WHERE abbonamento_id=$b;",
                        ("$n", "Contestazione del pagamento accolta il " + Giorno(quando) + ": licenza revocata (condizioni, art. 7.6), e l'abbonamento si chiude su Stripe."), ("$q", _clock.Now.ToString("O")), ("$b", ab.AbbonamentoId));
                    if (ab.Stato != "canceled") { uscita.DaChiudere = ab.AbbonamentoId; uscita.PercheChiudere = "Contestazione del pagamento accolta il " + Giorno(quando) + ": licenza revocata"; revoca += " L'abbonamento " + ab.AbbonamentoId + " va chiuso su Stripe."; }
                }
            }
            var acquistoContestato = LeggiAcquisto(cn, tx, incasso.AcquistoId);
            var voceContestata = acquistoContestato is not null ? Listino.Voce(acquistoContestato.Codice) : null;
            // The AI balance loses the taxable share of what is refunded plus disputed, capped at
            // the receipt total; a top-up lost in full is marked refunded.
            if (voceContestata?.RicaricaAi is true || voceContestata?.Prodotto == "Zalvoro" && voceContestata.Abbonamento) {
                long cumulato = Math.Min(incasso.TotaleCent, incasso.RimborsatoCent + importo);
                long daRevocare = incasso.TotaleCent == 0 ? 0 : (long)Math.Round(cumulato * (decimal)imponibile / incasso.TotaleCent, MidpointRounding.AwayFromZero);
                _commercio.SaldoAi.RimborsoIn(cn, tx, incasso.ContoId, incasso.IncassoId, daRevocare, cumulato >= incasso.TotaleCent, "contestazione");
                if (voceContestata.RicaricaAi && cumulato >= incasso.TotaleCent)
                    Esegui(cn, tx, "UPDATE acquisti SET stato=$s WHERE acquisto_id=$i;", ("$s", "rimborsato"), ("$i", incasso.AcquistoId));
            }
            _commercio.Fatture.SuperaIn(cn, tx, chiaveInSospeso);
            // The lost outcome is parked under its own key with the bank's taxable share, for a
            // manual credit note.
            Sospendi(cn, tx, incasso.ContoId, chiaveChiusa, Euro(imponibileBanca), $"Contestazione {id} persa il {Giorno(quando)}: la banca ha restituito al cliente {Euro(importo):0.00} € di {incasso.IncassoId} ({riferimento}). {revoca} Il modulo delle fatture non emette note di credito: la nota di credito " +
                $"va emessa a mano.{successivi}");
            AvvisaTitolari(cn, tx, titolari, "contestazione-chiusa", id, id,
                new() { ["importo"] = Importo(importo), ["incasso"] = incasso.IncassoId, ["cliente"] = nomeCliente, ["esito"] = "persa", ["esitoEn"] = "lost", ["effetto"] = revoca + " La nota di credito va emessa a mano." + successivi });
            return (true, $"Contestazione {id} persa su {incasso.IncassoId}: nota di credito fra le sospese. {revoca}{successivi}");
        }
        if (stato == ContestazioneRegistrata.Vinta) {
            Esegui(cn, tx, "UPDATE contestazioni SET chiusa_il=$q WHERE contestazione_id=$i;", ("$q", quando.ToString("O")), ("$i", id));
            // The licence is reactivated only if its revocation reason is this dispute's exact
            // suspension text, so a licence revoked for another reason stays revoked.
            bool riattivata = incasso.LicenzaId.Length > 0 && RiattivaSospesa(cn, tx, incasso.LicenzaId, MotivoSospensione(id),
                "contestazione " + id + " respinta", $"contestazione {id} chiusa il {Giorno(quando)} a favore del venditore",
                "licenza-riattivata|" + id, "la contestazione del pagamento è stata respinta");
            string vinta = riattivata
                ? "contestazione vinta: licenza " + incasso.LicenzaId + " riattivata, nessuna nota di credito. Il cliente è avvisato per email."
                : "contestazione vinta: nessuna licenza era sospesa da questa contestazione, niente da riattivare. Nessuna nota di credito.";
            _commercio.Fatture.SuperaIn(cn, tx, chiaveInSospeso);
            AvvisaTitolari(cn, tx, titolari, "contestazione-chiusa", id, id,
                new() { ["importo"] = Importo(importo), ["incasso"] = incasso.IncassoId, ["cliente"] = nomeCliente, ["esito"] = "vinta", ["esitoEn"] = "won", ["daChiudere"] = "no",
                    ["effetto"] = $"L'incasso {incasso.IncassoId} ({riferimento}) resta. " + char.ToUpperInvariant(vinta[0]) + vinta[1..] });
            return (true, $"Contestazione {id} vinta su {incasso.IncassoId}: {vinta}");
        }
        // Any remaining stage is "chiusa": stamped closed, and the open item superseded.
        Esegui(cn, tx, "UPDATE contestazioni SET chiusa_il=$q WHERE contestazione_id=$i;", ("$q", quando.ToString("O")), ("$i", id));
        _commercio.Fatture.SuperaIn(cn, tx, chiaveInSospeso);
        // True only if the licence is currently suspended with this dispute's own reason.
        bool sospesaQui = incasso.LicenzaId.Length > 0 && Licenze.Leggi(cn, tx, incasso.LicenzaId) is { } licenza
            && licenza.MotivoRevoca == MotivoSospensione(id);
        // Chiusura senza riaddebito: la licenza sospesa da questa contestazione torna attiva.
        if (statoStripe == "warning_closed") {
            // A closed warning with no chargeback reactivates the licence this dispute suspended.
            string senza = sospesaQui && RiattivaSospesa(cn, tx, incasso.LicenzaId, MotivoSospensione(id),
                    "contestazione " + id + " chiusa senza riaddebito", $"contestazione {id} chiusa il {Giorno(quando)} senza riaddebito",
                    "licenza-riattivata|" + id, "la contestazione del pagamento si è chiusa senza riaddebito")
                ? "Chiusa senza riaddebito: licenza " + incasso.LicenzaId + " riattivata, nessuna nota di credito. Il cliente è avvisato per email."
                : "Chiusa senza riaddebito: nessuna licenza era sospesa, niente da fare. Nessuna nota di credito.";
            AvvisaTitolari(cn, tx, titolari, "contestazione-chiusa", id, id,
                new() { ["importo"] = Importo(importo), ["incasso"] = incasso.IncassoId, ["cliente"] = nomeCliente, ["esito"] = "chiusa senza riaddebito",
                        ["esitoEn"] = "closed without a chargeback", ["daChiudere"] = "no", ["effetto"] = senza });
            return (true, $"Contestazione {id} chiusa su {incasso.IncassoId} senza riaddebito. {senza}");
        }
        // Esito sconosciuto: la sospensione, se c'è, resta e la decide il titolare.
        Sospendi(cn, tx, incasso.ContoId, chiaveChiusa, Euro(imponibileBanca), $"Contestazione {id} chiusa il {Giorno(quando)} con uno stato che il portale non conosce («{statoStripe}») su {incasso.IncassoId} ({riferimento}). " +
            (sospesaQui ? "La licenza " + incasso.LicenzaId + " resta sospesa: guardare l'esito sulla dashboard di Stripe, poi riattivarla («--licenze riattiva», o dal pannello) oppure revocarla."
                        : "Nessuna licenza è sospesa da questa contestazione: guardare l'esito sulla dashboard di Stripe."));
        // Owners learn the unknown outcome; any suspension stays until someone reactivates or
        // revokes the licence.
        AvvisaTitolari(cn, tx, titolari, "contestazione-chiusa", id, id,
            new() { ["importo"] = Importo(importo), ["incasso"] = incasso.IncassoId, ["cliente"] = nomeCliente, ["esito"] = "chiusa con lo stato «" + statoStripe + "»", ["esitoEn"] = "closed with status " + statoStripe,
                ["effetto"] = sospesaQui ? "Il portale non conosce questo stato: la licenza " + incasso.LicenzaId + " resta sospesa finché non la riattivi o la revochi." : "Il portale non conosce questo stato: nessun effetto automatico." });
        return (true, $"Contestazione {id} chiusa su {incasso.IncassoId} con lo stato «{statoStripe}», che il portale non conosce" +
            (sospesaQui ? $": la licenza {incasso.LicenzaId} resta sospesa, decide il titolare." : ": nessun effetto sulla licenza."));
    }

    /// <summary>Avvisa i titolari che alla chiave Stripe manca un permesso.</summary>
    public void AvvisaPermessoMancante(string permesso, string cosa, string cosaEn, string effetto)
        => _store.InTransazione((cn, tx) => {
            // One notice per owner, keyed by the permission name.
            AvvisaTitolari(cn, tx, LeggiTitolari(cn, tx), "stripe-permesso-mancante", permesso, permesso,
                new() { ["permesso"] = permesso, ["cosa"] = cosa, ["cosaEn"] = cosaEn, ["effetto"] = effetto });
            return 0;
        });

    /// <summary>
    /// Una contestazione che non si è potuta rileggere da Stripe: l'evento si registra senza effetti e i titolari
    /// vengono avvisati del permesso mancante.
    /// </summary>
    public EsitoEvento RegistraContestazioneNonRiletta(JsonElement evento, string via, bool produzione = false) {
        // Records a dispute event whose object could not be re-read; the same id, type and mode
        // checks as Applica come first.
        string? id = S(evento, ["id"]);
        string? tipo = S(evento, ["type"]);
        if (id == null || tipo == null) return new EsitoEvento(false, false, false, "Evento senza identificativo o tipo.");
        if (!StripeApi.EventoNellaModalita(evento, produzione))
            return new EsitoEvento(false, false, false, "Evento Stripe rifiutato: livemode non corrisponde alla modalità test/produzione configurata.");
        // "?" stands in the messages when the object or its id is missing.
        string contestazione = Oggetto(evento) is { } o ? S(o, ["id"]) ?? "?" : "?";
        string esito = $"Contestazione {contestazione} non riletta: permesso mancante sulla chiave di Stripe ({PermessoContestazioni}). " +
            "Non si è potuto stabilire se riguarda una vendita di questo portale: nessun effetto. Va guardata dalla dashboard di Stripe.";
        return _store.InTransazione((cn, tx) => {
            // A replayed event returns the stored outcome and notifies no one again.
            if (LeggiEvento(cn, tx, id) is { } gia)
                return new EsitoEvento(true, gia.Nostro, true, "Evento già elaborato: " + gia.Esito);
            // Recorded as not ours, since there is no way to tell whether it concerns this portal.
            ScriviEvento(cn, tx, id, tipo, L(evento, ["created"]) ?? 0, via, false, esito);
            AvvisaTitolari(cn, tx, LeggiTitolari(cn, tx), "stripe-permesso-mancante", PermessoContestazioni, PermessoContestazioni,
                new() { ["permesso"] = PermessoContestazioni, ["cosa"] = "una contestazione di pagamento", ["cosaEn"] = "a payment dispute",
                        ["effetto"] = "La contestazione " + contestazione + " (e ogni altra, finché il permesso manca) non si è potuta rileggere: il portale non sa se riguarda Zalvoro, e non ha sospeso né revocato niente." });
            return new EsitoEvento(true, false, false, esito);
        });
    }

    /// <summary>
    /// Order of dispute stages: request before open, and every finished or unknown stage last.
    /// </summary>
    private static int Passo(string stato) => stato switch {
        ContestazioneRegistrata.Richiesta => 1,
        ContestazioneRegistrata.Aperta => 2,
        _ => 3,
    };

    /// <summary>Revoca definitiva: vale anche su una licenza soltanto sospesa.</summary>
    bool RevocaDefinitiva(SqliteConnection cn, SqliteTransaction? tx, string licenzaId, string motivo)
        => Esegui(cn, tx, """
            UPDATE licenze SET revocata_il=CASE WHEN revocata_il='' THEN $q ELSE revocata_il END, motivo_revoca=$m
            WHERE licenza_id=$l AND (revocata_il='' OR motivo_revoca LIKE $s);
            """, ("$q", _clock.Now.ToString("O")), ("$m", motivo), ("$l", licenzaId), ("$s", "sospesa: %")) == 1;

    /// <summary>
    /// Lifts a suspension through Licenze.RiattivaIn, limited to the given reason when one is
    /// passed. On success it clears a leftover dispute note on the subscription and queues the
    /// customer notice. Returns false when nothing was reactivated.
    /// </summary>
    bool RiattivaSospesa(SqliteConnection cn, SqliteTransaction? tx, string licenzaId, string? soloSeMotivo,
        string da, string nota, string chiaveAvviso, string percheAlCliente) {
        // When the reactivation did not happen, no note or notice is touched.
        if (!Licenze.RiattivaIn(cn, tx, licenzaId, soloSeMotivo, da, nota, _clock.Now)) return false;
        var licenzaRiattivata = Licenze.Leggi(cn, tx, licenzaId);
        var abbonamentoDiLicenza = AbbonamentoDellaLicenza(cn, tx, licenzaId);
        // La nota di sospensione sull'abbonamento non vale più.
        if (abbonamentoDiLicenza is { } && abbonamentoDiLicenza.Nota.StartsWith(NotaDiSospensione, StringComparison.Ordinal))
            Esegui(cn, tx, "UPDATE abbonamenti SET nota='', aggiornato_il=$q WHERE abbonamento_id=$b;",
                ("$q", _clock.Now.ToString("O")), ("$b", abbonamentoDiLicenza.AbbonamentoId));
        // Il cliente viene avvisato della riattivazione.
        if (licenzaRiattivata!.ContoId.Length > 0) AvvisiDiServizio.Accoda(cn, tx, chiaveAvviso, "licenza-riattivata", licenzaRiattivata.ContoId, licenzaId,
            new Dictionary<string, string> { ["licenza"] = licenzaId, ["voce"] = abbonamentoDiLicenza is { } mioAb ? Listino.Voce(mioAb.Codice)?.Nome ?? mioAb.Codice : licenzaRiattivata.NomeCompleto,
                ["postazioni"] = licenzaRiattivata.Postazioni.ToString(CultureInfo.InvariantCulture), ["scade"] = licenzaRiattivata.ScadeIl is { } d ? AvvisiDiServizio.Iso(d) : "",
                ["perche"] = percheAlCliente }, _clock.Now, null);
        // The notice goes out only when the licence belongs to an account; the voce name comes
        // from the subscription when there is one.
        return true;
    }

    /// <summary>
    /// Riattiva a mano una licenza sospesa, non revocata in via definitiva. Non tocca la scadenza.
    /// </summary>
    public Licenza RiattivaLicenzaSospesa(string licenzaId, string da, string nota) {
        // The note is trimmed, null becomes empty, and more than 500 characters is rejected before
        // any database work.
        string testo = (nota ?? "").Trim();
        if (testo.Length > 500) throw new ArgumentException("La nota è al massimo di 500 caratteri.");
        return _store.InTransazione((cn, tx) => {
            var l = Licenze.Leggi(cn, tx, licenzaId)
                ?? throw new KeyNotFoundException("Licenza non trovata.");
            // An active licence and a licence revoked for good are both refused; only a suspended
            // one passes.
            if (l.RevocataIl is null) throw new InvalidOperationException("Questa licenza non è sospesa: è già attiva.");
            if (!l.Sospesa)
                throw new InvalidOperationException("Questa licenza è revocata in via definitiva (" + l.MotivoRevoca + "): non si riattiva. Se va ridata al cliente, emettine una nuova.");
            // The notice key includes the current time, so each manual reactivation queues its own
            // notice.
            if (!RiattivaSospesa(cn, tx, licenzaId, null, da, testo, $"licenza-riattivata|{licenzaId}|{_clock.Now:O}", "la sospensione è stata tolta"))
                throw new InvalidOperationException("La licenza non si è potuta riattivare: non era più sospesa.");
            return Licenze.Leggi(cn, tx, licenzaId)!;
        });
    }

    /// <summary>Incassi di una licenza dopo quello dato, per il controllo a mano delle revoche per contestazione.</summary>
    static List<(string IncassoId, long Incassato, long Rimborsato)> IncassiSuccessivi(SqliteConnection cn, SqliteTransaction? tx, Incasso incasso) {
        // Later receipts of the same licence: created after this one, or at the same instant but
        // inserted later, judged by rowid.
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT incasso_id, totale_cent, rimborsato_cent FROM incassi
            WHERE licenza_id=$l AND incasso_id<>$i
              AND (creato_il > $c OR (creato_il = $c AND rowid > (SELECT rowid FROM incassi WHERE incasso_id=$i)))
            ORDER BY creato_il, rowid;
            """;
        cmd.Parameters.AddWithValue("$l", incasso.LicenzaId);
        cmd.Parameters.AddWithValue("$i", incasso.IncassoId);
        cmd.Parameters.AddWithValue("$c", incasso.CreatoIl.ToString("O"));
        var lista = new List<(string, long, long)>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) lista.Add((reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2)));
        return lista;
    }

    /// <summary>
    /// Owner accounts in creation order, read inside the caller's transaction.
    /// </summary>
    static IReadOnlyList<string> LeggiTitolari(SqliteConnection cn, SqliteTransaction? tx) {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT conto_id FROM conti WHERE ruolo='titolare' ORDER BY creato_il;";
        var lista = new List<string>();
        using (var reader = cmd.ExecuteReader()) while (reader.Read()) lista.Add(reader.GetString(0));
        return lista;
    }

    /// <summary>Un avviso per ogni titolare.</summary>
    void AvvisaTitolari(SqliteConnection cn, SqliteTransaction? tx, IReadOnlyList<string> titolari, string tipo, string chiave, string riferimento, Dictionary<string, string> dati) {
        // Every owner gets a separate notice whose key ends with the owner's account id.
        foreach (var titolare in titolari)
            AvvisiDiServizio.Accoda(cn, tx, $"{tipo}|{chiave}|{titolare}", tipo, titolare, riferimento, dati, _clock.Now, null);
    }

    /// <summary>Entro quando rispondere alla banca, da scrivere nella sospesa.</summary>
    static string Entro(JsonElement o) => L(o, ["evidence_details", "due_by"]) is long t && t > 0 ? " entro il " + Giorno(DateTimeOffset.FromUnixTimeSeconds(t)) : "";

    /// <summary>La stessa scadenza in forma leggibile a una macchina, per gli avvisi.</summary>
    static string ScadenzaRisposta(JsonElement o)
        => L(o, ["evidence_details", "due_by"]) is long t && t > 0 ? AvvisiDiServizio.Iso(DateTimeOffset.FromUnixTimeSeconds(t)) : "";

    /// <summary>
    /// Euro amount with two decimals in Italian format, for example 12345 cents → "123,45".
    /// </summary>
    static string Importo(long centesimi) => Euro(centesimi).ToString("0.00", CultureInfo.GetCultureInfo("it-IT"));

    /// <summary>
    /// Falls back to the account id when the account or its email is missing.
    /// </summary>
    static string LeggiEmail(SqliteConnection cn, SqliteTransaction? tx, string contoId) {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT email FROM conti WHERE conto_id=$c;";
        cmd.Parameters.AddWithValue("$c", contoId);
        return cmd.ExecuteScalar() as string ?? contoId;
    }

    /// <summary>
    /// Null when the account has no customer record; otherwise whatever Anagrafiche.Da makes of the
    /// JSON.
    /// </summary>
    static DatiCliente? LeggiCliente(SqliteConnection cn, SqliteTransaction? tx, string contoId) {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT dati_json FROM anagrafiche_clienti WHERE conto_id=$c;";
        cmd.Parameters.AddWithValue("$c", contoId);
        return Anagrafiche.Da<DatiCliente>(cmd.ExecuteScalar() as string);
    }

    static ContestazioneRegistrata? LeggiContestazione(SqliteConnection cn, SqliteTransaction? tx, string id) {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT contestazione_id, addebito_id, pagamento_id, incasso_id, conto_id, acquisto_id, licenza_sospesa, importo_cent, motivo,
            stato, stato_stripe, aperta_il, chiusa_il FROM contestazioni WHERE contestazione_id=$i;
            """;
        cmd.Parameters.AddWithValue("$i", id);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Cont(reader) : null;
    }

    /// <summary>
    /// Reads the columns in ColonneContestazione's order; an empty chiusa_il becomes null.
    /// </summary>
    static ContestazioneRegistrata Cont(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetInt64(7), r.GetString(8),
        r.GetString(9), r.GetString(10), DateTimeOffset.Parse(r.GetString(11), CultureInfo.InvariantCulture), Data(r.GetString(12)));

    /// <summary>
    /// Only the first subscription pointing at the licence is used.
    /// </summary>
    static Abbonamento? AbbonamentoDellaLicenza(SqliteConnection cn, SqliteTransaction? tx, string licenzaId) {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT abbonamento_id, conto_id, acquisto_id, codice, licenza_id, postazioni, stato, disdetto, fine_periodo, nota, aggiornato_il FROM abbonamenti WHERE licenza_id=$l LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$l", licenzaId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Abb(reader) : null;
    }

    /// <summary>L'ultimo incasso registrato su una licenza.</summary>
    static string? UltimoIncassoDellaLicenza(SqliteConnection cn, SqliteTransaction? tx, string licenzaId) {
        // The latest receipt by creation time, with the later-inserted row winning a tie; null
        // when the licence has none.
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT incasso_id FROM incassi WHERE licenza_id=$l ORDER BY creato_il DESC, rowid DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$l", licenzaId);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Applica i rimborsi arrivati prima dell'incasso a cui si riferiscono.</summary>
    string RimborsiInAttesa(SqliteConnection cn, SqliteTransaction? tx, Incasso incasso, string pagamento,
        string fattura, Uscita uscita) {
        // Waiting refunds that match the payment intent or the invoice id, oldest first. Empty ids
        // never match, thanks to the <>'' guards.
        var inAttesa = new List<(string Addebito, long Appena, long Totale)>();
        using (var cmd = cn.CreateCommand()) {
            cmd.Transaction = tx;
            cmd.CommandText = """
                SELECT addebito_id, rimborsato_cent, totale FROM rimborsi_in_attesa
                WHERE applicato_il='' AND ((pagamento_id<>'' AND pagamento_id=$p) OR (fattura_id<>'' AND fattura_id=$f))
                ORDER BY creato_il;
                """;
            cmd.Parameters.AddWithValue("$p", pagamento);
            cmd.Parameters.AddWithValue("$f", fattura);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) inAttesa.Add((reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2)));
        }
        string fatto = "";
        foreach (var (addebito, appena, totale) in inAttesa) {
            // The receipt is re-read on each pass because the previous refund raised its refunded
            // amount.
            var aggiornato = LeggiIncasso(cn, tx, "incasso_id", incasso.IncassoId)!;
            // Full when the cumulative amount covers the receipt total, or the charge total
            // recorded with the refund.
            bool tutto = appena >= aggiornato.TotaleCent || (totale > 0 && appena >= totale);
            string esito = ApplicaRimborso(cn, tx, aggiornato, addebito, appena, tutto, uscita).Item2;
            // Marked applied so it is never applied twice, and the waiting-refund upsert no longer
            // touches it.
            Esegui(cn, tx, "UPDATE rimborsi_in_attesa SET applicato_il=$q WHERE addebito_id=$a;", ("$q", _clock.Now.ToString("O")), ("$a", addebito));
            fatto += " Rimborso arrivato prima: " + esito;
        }
        return fatto;
    }

    /// <summary>
    /// La fattura di un incasso del portale: emessa in automatico solo se valuta, dati fiscali e IVA tornano;
    /// altrimenti l'incasso va fra le sospese con il motivo.
    /// </summary>
    string FatturaDellIncasso(SqliteConnection cn, SqliteTransaction? tx, string contoId, string chiave,
        long imponibileCent, long impostaCent, long totaleCent, string descrizione, ContestoEvento c, Acquisto a,
        string? valuta, string? paeseCarta) {
        // Each check below parks the invoice under chiave with the reason instead of issuing it;
        // only the final step issues one.
        decimal euro = Euro(imponibileCent);
        // Any currency other than euro, or none at all, goes to manual handling.
        if (!string.Equals(valuta, "eur", StringComparison.OrdinalIgnoreCase))
            return Sospendi(cn, tx, contoId, chiave, euro, "Incasso in «" + (valuta ?? "valuta non dichiarata") + "», non in euro: la fattura va emessa a mano, con il cambio del giorno. Il portale non inventa un cambio.");
        if (c.Azienda == null) return Sospendi(cn, tx, contoId, chiave, euro, "Dati dell'azienda non configurati: la fattura non è stata emessa.");
        if (c.Cliente == null) return Sospendi(cn, tx, contoId, chiave, euro, "Dati fiscali del cliente mancanti: la fattura non è stata emessa.");
        var iva = Iva.Per(c.Azienda, c.Cliente);
        // A VAT treatment that cannot be automated parks the invoice with the treatment's own
        // reason.
        if (!iva.Automatica) return Sospendi(cn, tx, contoId, chiave, euro, iva.Motivo!);
        // Senza IVA per un cliente estero solo se il paese della carta conferma quello dichiarato.
        string nazione = (c.Cliente.Nazione ?? "").Trim().ToUpperInvariant();
        // A foreign customer whose VAT treatment has zero rate and nature N2.1 needs the card
        // country to match the declared country before the invoice is issued automatically.
        if (nazione != "IT" && iva.Aliquota == 0m && iva.Natura == "N2.1") {
            string carta = (paeseCarta ?? "").Trim().ToUpperInvariant();
            if (carta != nazione)
                return Sospendi(cn, tx, contoId, chiave, euro, "Cliente dichiarato in " + nazione + ", " +
                    (carta.Length == 0 ? "ma il paese della carta non si è potuto leggere da Stripe" : "ma la carta è emessa in " + carta) +
                    ": senza riscontro del paese la fattura senza IVA non si emette in automatico. Verificare paese e " +
                    "partita IVA (VIES) ed emettere la fattura a mano, con o senza IVA.");
        }
        // Commercio may still require a manual invoice for this customer, treatment, amount or VAT
        // check.
        if (_commercio.PercheFatturaAMano(c.Cliente, iva, euro, c.PartitaIva) is { } damano)
            return Sospendi(cn, tx, contoId, chiave, euro, damano);
        // The tax is recomputed on today's data and must equal what Stripe collected to the cent;
        // otherwise the invoice is parked, quoting the rate used at purchase.
        decimal imposta = Iva.Imposta(euro, iva.Aliquota);
        if (imposta != Euro(impostaCent))
            return Sospendi(cn, tx, contoId, chiave, euro, $"IVA incassata da Stripe {Euro(impostaCent):0.00} € su {euro:0.00} €, ma quella dovuta oggi è {imposta:0.00} € ({iva.Aliquota:0.##}%): l'anagrafica o l'aliquota sono cambiate dopo l'acquisto " +
                $"(acquisto {a.AcquistoId}, IVA allora {a.Aliquota:0.##}%). La fattura va emessa a mano.");
        var f = _commercio.Fatture.EmettiIn(cn, tx, contoId, chiave, c.Azienda, c.Cliente, descrizione, 0, euro, iva, _clock.Now);
        return $"Fattura {f.NumeroDocumento} emessa per € {f.Totale:0.00}.";
    }

    /// <summary>
    /// Parks an invoice under the given key with zero tax and returns the message that handlers
    /// append to their outcome.
    /// </summary>
    string Sospendi(SqliteConnection cn, SqliteTransaction? tx, string contoId, string chiave, decimal imponibile, string motivo) {
        _commercio.Fatture.SospendiIn(cn, tx, contoId, chiave, imponibile, 0, motivo);
        return "Fattura NON emessa, fra le sospese: " + motivo;
    }

    /// <summary>Registra l'abbonamento dell'evento, se non c'è ancora.</summary>
    void AssicuraAbbonamento(SqliteConnection cn, SqliteTransaction? tx, string sub, Acquisto a, string stato) {
        // An empty subscription id writes nothing; an existing row is never overwritten, so only
        // the first state and licence stick.
        if (sub.Length == 0) return;
        Esegui(cn, tx, """
            INSERT INTO abbonamenti (abbonamento_id, conto_id, acquisto_id, codice, licenza_id, postazioni, stato, aggiornato_il)
            VALUES ($b, $c, $a, $k, $l, $p, $s, $q)
            ON CONFLICT(abbonamento_id) DO NOTHING;
            """, ("$b", sub), ("$c", a.ContoId), ("$a", a.AcquistoId), ("$k", a.Codice), ("$l", a.LicenzaId), ("$p", a.Postazioni), ("$s", stato), ("$q", _clock.Now.ToString("O")));
    }

    /// <summary>
    /// INSERT OR IGNORE keeps the first receipt for an id; the refunded amount is not set here.
    /// </summary>
    void ScriviIncasso(SqliteConnection cn, SqliteTransaction? tx, string id, Acquisto a, string pagamento,
        string licenzaId, long totale, long imposta, string chiave)
        => Esegui(cn, tx, """
            INSERT OR IGNORE INTO incassi (incasso_id, conto_id, acquisto_id, pagamento_id, licenza_id, totale_cent,
                imposta_cent, chiave_fattura, creato_il)
            VALUES ($i, $c, $a, $p, $l, $t, $m, $k, $q);
            """, ("$i", id), ("$c", a.ContoId), ("$a", a.AcquistoId), ("$p", pagamento), ("$l", licenzaId), ("$t", totale), ("$m", imposta), ("$k", chiave), ("$q", _clock.Now.ToString("O")));

    /// <summary>
    /// Null when the event was never recorded; otherwise whether it was ours and its outcome.
    /// </summary>
    static EventoLetto? LeggiEvento(SqliteConnection cn, SqliteTransaction? tx, string id) {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT nostro, esito FROM eventi_stripe WHERE evento_id=$i;";
        cmd.Parameters.AddWithValue("$i", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? new EventoLetto(r.GetInt32(0) != 0, r.GetString(1)) : null;
    }

    /// <summary>
    /// Shared by Applica and RegistraEvento; a second write for the same id is ignored.
    /// </summary>
    int ScriviEvento(SqliteConnection cn, SqliteTransaction? tx, string id, string tipo, long creato, string via, bool nostro, string esito)
        => Esegui(cn, tx, """
            INSERT OR IGNORE INTO eventi_stripe (evento_id, tipo, creato, via, nostro, esito, elaborato_il)
            VALUES ($i, $t, $c, $v, $n, $e, $q);
            """, ("$i", id), ("$t", tipo), ("$c", creato), ("$v", via), ("$n", nostro ? 1 : 0), ("$e", esito), ("$q", _clock.Now.ToString("O")));

    static Acquisto? LeggiAcquisto(SqliteConnection cn, SqliteTransaction? tx, string id) {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"SELECT {ColonneAcquisto} FROM acquisti WHERE acquisto_id=$i;";
        cmd.Parameters.AddWithValue("$i", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Acq(r) : null;
    }

    /// <summary>
    /// Reads the columns in ColonneAcquisto's order; an empty pagato_il becomes a null PagatoIl.
    /// </summary>
    static Acquisto Acq(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetInt64(4),
        decimal.Parse(r.GetString(5), CultureInfo.InvariantCulture), r.GetInt64(6), r.GetInt64(7), r.GetInt32(8) != 0,
        r.GetString(9), r.GetString(10), r.GetString(11), r.GetString(12), r.GetString(13),
        DateTimeOffset.Parse(r.GetString(14), CultureInfo.InvariantCulture), Data(r.GetString(15)));

    static Abbonamento? LeggiAbbonamento(SqliteConnection cn, SqliteTransaction? tx, string id) {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"SELECT {ColonneAbbonamento} FROM abbonamenti WHERE abbonamento_id=$i;";
        cmd.Parameters.AddWithValue("$i", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Abb(r) : null;
    }

    /// <summary>
    /// The disdetto integer becomes a bool, and an empty fine_periodo becomes null.
    /// </summary>
    static Abbonamento Abb(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
        r.GetString(4), r.GetInt32(5), r.GetString(6), r.GetInt32(7) != 0, Data(r.GetString(8)), r.GetString(9),
        DateTimeOffset.Parse(r.GetString(10), CultureInfo.InvariantCulture));

    /// <summary>
    /// Only "pagamento_id" selects that column; every other value falls back to incasso_id, so the
    /// interpolated name is always one of the two. An empty value returns null without querying.
    /// </summary>
    static Incasso? LeggiIncasso(SqliteConnection cn, SqliteTransaction? tx, string colonna, string valore) {
        if (valore.Length == 0) return null;
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"""
            SELECT incasso_id, conto_id, acquisto_id, pagamento_id, licenza_id, totale_cent, imposta_cent,
                   rimborsato_cent, chiave_fattura, creato_il
            FROM incassi WHERE {(colonna == "pagamento_id" ? "pagamento_id" : "incasso_id")}=$v LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$v", valore);
        using var r = cmd.ExecuteReader();
        return r.Read() ? new Incasso(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
            r.GetInt64(5), r.GetInt64(6), r.GetInt64(7), r.GetString(8), DateTimeOffset.Parse(r.GetString(9), CultureInfo.InvariantCulture)) : null;
    }

    /// <summary>
    /// Runs a statement with the given parameters in the caller's transaction and returns the
    /// number of rows changed, which the suspension and revocation checks rely on.
    /// </summary>
    static int Esegui(SqliteConnection cn, SqliteTransaction? tx, string sql, params (string Nome, object? Valore)[] parametri) {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (nome, valore) in parametri) cmd.Parameters.AddWithValue(nome, valore);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Per-event output filled by handlers: the subscription to close on Stripe and an optional
    /// reason. Applica returns both after the commit.
    /// </summary>
    private sealed class Uscita {
        public string? DaChiudere;
        public string? PercheChiudere;
    }

    /// <summary>
    /// Name, plus a seat count unless the name already mentions seats, plus the first 8 characters
    /// of the licence id and the support end. Example: 3 seats on a name without "postazion" adds
    /// ", 3 postazioni".
    /// </summary>
    public static string DescrizioneUnaTantum(VoceListino voce, string licenzaId, DateTimeOffset acquisto)
        => voce.Nome
            + (voce.Postazioni > 1 && !voce.Nome.Contains("postazion", StringComparison.OrdinalIgnoreCase) ? $", {voce.Postazioni} postazioni" : "")
            + ", licenza perpetua " + licenzaId[..Math.Min(8, licenzaId.Length)] + ", " + Assistenza(acquisto);

    /// <summary>La fine dell'assistenza, <see cref="AnniDiAssistenza"/> anni dopo, nel fuso di Roma.</summary>
    public static DateTimeOffset FineAssistenza(DateTimeOffset dal)
        => TimeZoneInfo.ConvertTime(dal, Roma).AddYears(AnniDiAssistenza);

    /// <summary>
    /// Month and year of the support end, for example a purchase in March gives "03/" and the year
    /// five later.
    /// </summary>
    public static string Assistenza(DateTimeOffset dal) => "assistenza di sicurezza fino a " + FineAssistenza(dal).ToString("MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// The customer's company name, then the account email, then a generic text.
    /// </summary>
    static string Intestatario(ContestoEvento c) => c.Cliente?.Denominazione is { Length: > 0 } d ? d : c.Email.Length > 0 ? c.Email : "cliente del portale";

    /// <summary>
    /// Built once per event outside the transaction; every field is null or empty when the purchase
    /// is unknown.
    /// </summary>
    private sealed record ContestoEvento(Acquisto? Acquisto, DatiAzienda? Azienda, DatiCliente? Cliente, string Email, PartitaIvaVerificata? PartitaIva = null);
    private sealed record EventoLetto(bool Nostro, string Esito);

    /// <summary>Una contestazione di pagamento registrata, con la licenza che ha sospeso.</summary>
    public sealed record ContestazioneRegistrata(string ContestazioneId, string AddebitoId, string PagamentoId, string IncassoId,
        string ContoId, string AcquistoId, string LicenzaSospesa, long ImportoCent,
        string Motivo, string Stato, string StatoStripe, DateTimeOffset ApertaIl, DateTimeOffset? ChiusaIl) {
        /// <summary>
        /// The local dispute stages stored in contestazioni.stato.
        /// </summary>
        public const string Aperta = "aperta";
        public const string Richiesta = "richiesta";
        public const string Vinta = "vinta";
        public const string Persa = "persa";
        public const string Chiusa = "chiusa";

        /// <summary>
        /// Won, lost and closed are final; Contestazione ignores any event after them.
        /// </summary>
        public bool Finita => Stato is Vinta or Persa or Chiusa;
    }

    // ---- Tabelle & lettura ------------------------------------------------------------------------------------

    static DateTimeOffset? Data(string? s) => string.IsNullOrWhiteSpace(s) ? null : DateTimeOffset.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Exact decimal division, so 12345 cents → 123.45 with no binary rounding.
    /// </summary>
    static decimal Euro(long centesimi) => (decimal)centesimi / 100;

    static TimeZoneInfo TrovaRoma() {
        // Nome IANA del fuso; se il sistema non lo conosce si ripiega su UTC.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome"); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Utc; }
    }

    /// <summary>
    /// Resolved once per process; UTC when the system lacks the zone.
    /// </summary>
    static readonly TimeZoneInfo Roma = TrovaRoma();

    /// <summary>Il giorno di una data, nel fuso di Roma.</summary>
    public static string Giorno(DateTimeOffset d)
    {
        // A UTC instant near midnight may fall on the next day in Rome, and this is the day that
        // shows.
        return TimeZoneInfo.ConvertTime(d, Roma).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>L'oggetto dell'evento (<c>data.object</c>).</summary>
    static JsonElement? Oggetto(JsonElement evento)
        => evento.TryGetProperty("data", out var dati) && dati.TryGetProperty("object", out var o) && o.ValueKind == JsonValueKind.Object
            ? o : null;

    /// <summary>
    /// Walks the path through objects and returns the final value only if it is a string. A missing
    /// step, a non-object step or any other type gives null.
    /// </summary>
    public static string? S(JsonElement e, params string[] percorso) {
        foreach (var p in percorso) { if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(p, out e)) return null; }
        return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    }

    /// <summary>
    /// Same walk as S, but returns the final value only if it is a number that fits in 64 bits.
    /// </summary>
    public static long? L(JsonElement e, params string[] percorso) {
        foreach (var p in percorso) { if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(p, out e)) return null; }
        return e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : null;
    }
    /// <summary>
    /// The event types Applica handles, matching its switch.
    /// </summary>
    public static readonly IReadOnlyList<string> EventiAscoltati =
    [
        "checkout.session.completed", "invoice.paid", "invoice.payment_failed", "customer.subscription.updated", "customer.subscription.deleted", "charge.refunded",
        "charge.dispute.created", "charge.dispute.updated", "charge.dispute.closed",
    ];
}
