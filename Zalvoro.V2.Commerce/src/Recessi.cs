/*
 * Stores each withdrawal request once per purchase as a JSON snapshot and keeps closures in a
 * separate table keyed by the same purchase. The open or closed outcome is worked out again on
 * every read. Registra fills the request from charges, invoices and customer records through
 * Completa and inserts it. On the first insert only, it closes the request if the charge is
 * already fully refunded, then queues notices to the customer and the owners. Scadenzario first
 * closes fully refunded requests and then evaluates the rest, soonest deadline first. Closures
 * come from the refund sweep, from ChiudiPerRimborsoIn and from ChiudiAMano, all through Chiudi,
 * and the first closure per purchase wins.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Le richieste di recesso del consumatore.
///
/// Non è un rimborso: è un'istanza, inviata per email, nominativa — si conserva
/// la ricevuta che prova ciò che il cliente ha detto — e che porta con sé la
/// scadenza di quattordici giorni per il rimborso. Il titolare le apre e
/// decide.
///
/// Il pagamento e l'anagrafica sono prova a posteriori, se e quando c'è.
/// Quando non si sa se chi recede sia un consumatore, il recesso non si perde:
/// si mette da parte dove il titolare può vederlo, con accanto ciò che servirebbe
/// così com'era.
/// </summary>
public sealed class Recessi
{
    /// <summary>La norma: quattordici giorni, dal pagamento.</summary>
    public const int GiorniPerRecedere = 14;
    /// <summary>I quattordici giorni concessi per restituire o rimborsare.</summary>
    public const int GiorniPerRimborsare = 14;
    /// <summary>I giorni prima della scadenza da cui parte il promemoria ai titolari.</summary>
    public const int GiorniDelPromemoria = 3;

    /// <summary>
    /// Values of RecessoValutato.Stato: the first three are open states, and Chiuso covers every
    /// closed request whatever closed it.
    /// </summary>
    public const string DaRimborsare = "da-rimborsare";
    public const string FuoriTermine = "fuori-termine";
    public const string DaValutare = "da-valutare";
    public const string Chiuso = "chiuso";
    /// <summary>
    /// Values stored in the come column of recessi_chiusi; Valutato tells the two apart when it
    /// words a closed outcome.
    /// </summary>
    public const string ChiusoDaStripe = "rimborso-stripe";
    public const string ChiusoDalTitolare = "titolare";

    private readonly ZalvoroStore store;
    private readonly IClock clock;

    public Recessi(ZalvoroStore store, IClock clock)
    {
        this.store = store;
        this.clock = clock;
        // Both tables are created only if absent, so each new instance can run this again without
        // effect; the lambda must return a value, and the row count is not used.
        store.InTransazione(
            (cn, tx) =>
            {
                using var c = cn.CreateCommand();
                c.Transaction = tx;
                c.CommandText = """
                    CREATE TABLE IF NOT EXISTS recessi_consumatori (acquisto_id TEXT PRIMARY KEY, conto_id TEXT NOT NULL, ricevuta_il TEXT NOT NULL, dati_json TEXT NOT NULL);
                    CREATE TABLE IF NOT EXISTS recessi_chiusi (acquisto_id TEXT PRIMARY KEY, chiuso_il TEXT NOT NULL, come TEXT NOT NULL, nota TEXT NOT NULL);
                    """;
                return c.ExecuteNonQuery();
            }
        );
    }

    /// <summary>Il recesso ricevuto per quell'acquisto, se c'è.</summary>
    public RichiestaRecesso? Per(string acquistoId) =>
        store.InLettura(cn =>
        {
            using var c = cn.CreateCommand();
            c.CommandText = "SELECT dati_json FROM recessi_consumatori WHERE acquisto_id=$id";
            c.Parameters.AddWithValue("$id", acquistoId);
            // A missing row gives null; the snapshot comes back exactly as stored, without
            // Completa, so its derived fields are those saved at registration.
            return c.ExecuteScalar() is string j ? JsonSerializer.Deserialize<RichiestaRecesso>(j) : null;
        });

    public IReadOnlyList<RichiestaRecesso> Elenco() =>
        store.InLettura(cn =>
        {
            using var c = cn.CreateCommand();
            // Ordered by the receipt text written in the round-trip "O" format; closures are not
            // consulted, so closed requests are listed too.
            c.CommandText = "SELECT dati_json FROM recessi_consumatori ORDER BY ricevuta_il DESC";
            using var r = c.ExecuteReader();
            var lista = new List<RichiestaRecesso>();
            while (r.Read())
                lista.Add(JsonSerializer.Deserialize<RichiestaRecesso>(r.GetString(0))!);
            return lista;
        });

    /// <summary>
    /// Lo scadenzario dei recessi: quello che c'è da decidere, con la scadenza di ciascuno
    /// — la più vicina in cima. I chiusi restano nel registro di fondo, ma non
    /// occupano lo scadenzario se non richiesti. Prima di leggere, si chiudono i
    /// recessi già rimborsati per intero.
    /// </summary>
    /// <remarks>
    /// Stati ancora aperti: chi non sia certo consumatore, chi recede oltre i
    /// quattordici dal pagamento, chi non ha pagamento da cui partire, e chi aspetta
    /// di esser rimborsato entro il termine. «Da valutare» non raccoglie un caso
    /// solo: anagrafica sconosciuta e anagrafica da azienda o professionista sono
    /// esiti diversi, e si giudicano caso per caso.
    /// </remarks>
    public IReadOnlyList<RecessoValutato> Scadenzario(bool ancheChiusi = false)
    {
        // A write transaction runs before every read, so Valutato(string), ChiudiAMano and
        // AccodaPromemoria also close fully refunded requests as a side effect.
        ChiudiGiaRimborsati();
        return Leggi(ancheChiusi);
    }

    /// <summary>
    /// Al titolare non resta da fare nulla quando il rimborso entra da Stripe:
    /// chi apre la scheda Recessi deve vedere già il recesso chiuso, se Stripe
    /// ha già rimborsato per intero.
    /// </summary>
    public int ChiudiGiaRimborsati() =>
        store.InTransazione(
            (cn, tx) =>
            {
                // The reader block ends before any insert, so closures never run while rows are
                // still being read.
                var aperti = new List<RichiestaRecesso>();
                using (var c = cn.CreateCommand())
                {
                    c.Transaction = tx;
                    c.CommandText = """
                        SELECT r.dati_json FROM recessi_consumatori r
                        WHERE NOT EXISTS (SELECT 1 FROM recessi_chiusi k WHERE k.acquisto_id=r.acquisto_id);
                        """;
                    using var r = c.ExecuteReader();
                    while (r.Read())
                        aperti.Add(JsonSerializer.Deserialize<RichiestaRecesso>(r.GetString(0))!);
                }

                var n = 0;
                foreach (var richiesta in aperti)
                {
                    // Completa returns a stored snapshot unchanged once its RimborsoEntro is set,
                    // so it only fills requests saved without one.
                    var completa = Completa(cn, tx, richiesta);
                    // Only a full refund closes a request; the note ends with "già registrato",
                    // which Valutato later uses to word the outcome as already refunded.
                    if (IncassoGiaRimborsato(cn, tx, completa) is { } incasso)
                        n += Chiudi(cn, tx, richiesta.AcquistoId, ChiusoDaStripe,
                            $"rimborso totale di {incasso} già registrato", clock.Now);
                }
                // Counts only rows actually inserted, because Chiudi returns 0 when a closure
                // already exists.
                return n;
            }
        );

    private static string? IncassoGiaRimborsato(
        SqliteConnection cn, SqliteTransaction tx, RichiestaRecesso r)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        // An empty charge id, which Completa writes when no charge existed, falls back to the
        // purchase's first charge by creation time; otherwise that exact charge is read.
        c.CommandText = string.IsNullOrEmpty(r.IncassoId)
            ? "SELECT incasso_id, totale_cent, rimborsato_cent FROM incassi WHERE acquisto_id=$a ORDER BY creato_il, rowid LIMIT 1;"
            : "SELECT incasso_id, totale_cent, rimborsato_cent FROM incassi WHERE incasso_id=$i;";
        c.Parameters.AddWithValue("$i", r.IncassoId ?? "");
        c.Parameters.AddWithValue("$a", r.AcquistoId);

        using var rd = c.ExecuteReader();
        // A full refund needs a positive total and a refunded amount of at least the total: 5000
        // of 5000 cents gives the charge id, while 3000 of 5000, or 0 of 0, gives null.
        return rd.Read() && rd.GetInt64(1) > 0 && rd.GetInt64(2) >= rd.GetInt64(1)
            ? rd.GetString(0)
            : null;
    }

    private IReadOnlyList<RecessoValutato> Leggi(bool ancheChiusi) =>
        store.InLettura(cn =>
        {
            // For open requests the closure columns are null from the LEFT JOIN; come and nota
            // then become empty strings.
            var utili = new List<(RichiestaRecesso Richiesta, string? ChiusoIl, string Come, string Nota)>();
            using (var c = cn.CreateCommand())
            {
                c.CommandText = """
                    SELECT r.dati_json, k.chiuso_il, k.come, k.nota FROM recessi_consumatori r
                    LEFT JOIN recessi_chiusi k ON k.acquisto_id=r.acquisto_id;
                    """;
                using var r = c.ExecuteReader();
                while (r.Read())
                    utili.Add((
                        JsonSerializer.Deserialize<RichiestaRecesso>(r.GetString(0))!,
                        r.IsDBNull(1) ? null : r.GetString(1),
                        r.IsDBNull(2) ? "" : r.GetString(2),
                        r.IsDBNull(3) ? "" : r.GetString(3)
                    ));
            }

            // Completa runs with no transaction here, because these reads happen outside
            // InTransazione.
            var valutati = utili.Select(x => Valutato(Completa(cn, null, x.Richiesta), x.ChiusoIl, x.Come, x.Nota)).ToList();
            // Open requests come first, soonest deadline first and ties broken by earliest
            // receipt; closed ones follow only when asked for, most recent closure first.
            var aperti = valutati.Where(x => x.Aperto)
                .OrderBy(x => x.RimborsoEntro).ThenBy(x => x.Richiesta.RicevutaIl);
            return (ancheChiusi
                    ? aperti.Concat(valutati.Where(x => !x.Aperto).OrderByDescending(x => x.ChiusoIl))
                    : aperti)
                .ToList();
        });

    /// <summary>Il recesso di uno specifico acquisto, con il suo esito, o null.</summary>
    public RecessoValutato? Valutato(string acquistoId) =>
        Scadenzario(ancheChiusi: true).FirstOrDefault(x => x.Richiesta.AcquistoId == acquistoId);

    /// <summary>
    /// L'esito di un recesso: com'è finito, se è chiuso; altrimenti che cosa
    /// resta da fare ed entro quando.
    /// </summary>
    private RecessoValutato Valutato(RichiestaRecesso r, string? chiusoIl, string come, string nota)
    {
        // A stored deadline wins, and the fallback recomputes it from the receipt day. The checks
        // below run in a fixed order: closed, then not surely a consumer, then out of term, then
        // to refund. So a late non-consumer shows as DaValutare, not FuoriTermine.
        var entro = r.RimborsoEntro ?? ScadenzaDelRimborso(r.RicevutaIl);

        // Un recesso chiuso non indica più quello che c'è da fare: segna com'è finito,
        // quando e con quale nota.
        if (chiusoIl != null)
        {
            // chiuso_il was written in the "O" format, so it parses back to the same instant.
            var qui = DateTimeOffset.Parse(chiusoIl, CultureInfo.InvariantCulture);
            // Notes from the sweep and from Registra end with "già registrato"; notes from
            // ChiudiPerRimborsoIn end with the charge reference, which selects the refund-arrived
            // wording.
            var cosa = come == ChiusoDaStripe
                ? (nota.EndsWith("già registrato", StringComparison.Ordinal)
                    ? $"già rimborsato per intero su Stripe (chiuso il {Vendite.Giorno(qui)})"
                    : $"rimborsato il {Vendite.Giorno(qui)} (rimborso arrivato da Stripe)")
                : $"chiuso dal titolare il {Vendite.Giorno(qui)}";
            return new RecessoValutato(r, Chiuso, cosa, entro, qui, come, nota);
        }

        // Null means no billing data was found, and false means a company or professional; both
        // stay open for the owner, with the refund deadline shown in case the refund is due.
        if (r.Consumatore != true)
            return new RecessoValutato(
                r, DaValutare,
                r.Consumatore == false
                    ? $"non consumatore: da valutare ({r.FonteAnagrafica}); se è dovuto, rimborso entro il {Vendite.Giorno(entro)}"
                    : $"anagrafica dell'acquisto non trovata: da valutare; se è dovuto, rimborso entro il {Vendite.Giorno(entro)}",
                entro, null, "", "");

        // Senza un pagamento registrato non si può verificare il termine.
        var entroTermine = r.EntroTermine;
        // EntroTermine is false when there is no payment date, so a request without one lands here
        // too, and the text says which of the two causes applies.
        if (entroTermine != true)
            return new RecessoValutato(
                r, FuoriTermine,
                $"fuori termine: dichiarato {(r.PagatoIl is { } pagato
                    ? $"oltre {GiorniPerRecedere} giorni dal pagamento del {Vendite.Giorno(pagato)}"
                    : "senza un pagamento registrato")}",
                entro, null, "", "");

        // An overdue request keeps the DaRimborsare state; only its text changes once the clock
        // passes the deadline, which already runs to the last second of its day.
        return new RecessoValutato(
            r, DaRimborsare,
            (clock.Now > entro ? "SCADUTO: era da rimborsare entro il " : "da rimborsare entro il ") + Vendite.Giorno(entro),
            entro, null, "", "");
    }

    public RichiestaRecesso Registra(
        Acquisto acquisto,
        Conto conto,
        string nome,
        IEnumerable<string> titolari
    )
    {
        // Only a paid purchase of the calling account qualifies, and an empty name or one over 200
        // characters is refused before anything is written.
        if (acquisto.ContoId != conto.ContoId || acquisto.PagatoIl is null)
            throw new ArgumentException("Il recesso deve riferirsi a un tuo acquisto pagato.");
        if (string.IsNullOrWhiteSpace(nome) || nome.Length > 200)
            throw new ArgumentException("Indica nome e cognome dell'intestatario.");
        var adesso = clock.Now;

        store.InTransazione(
            (cn, tx) =>
            {
                // The request is completed before the insert, so the saved JSON already carries
                // the charge, consumer status and deadlines, and later reads reuse them.
                var r = Completa(cn, tx, new RichiestaRecesso(
                    acquisto.AcquistoId, conto.ContoId, nome.Trim(), conto.Email,
                    acquisto.Codice, adesso,
                    "Comunico il recesso dal contratto relativo all'acquisto indicato, concluso come consumatore.",
                    null, null, acquisto.PagatoIl, null, null, null
                ));
                using var c = cn.CreateCommand();
                c.Transaction = tx;
                // ON CONFLICT keeps the first request for a purchase. A repeated call inserts
                // nothing and sends nothing, and it returns the stored request with its original
                // name and receipt time.
                c.CommandText =
                    "INSERT INTO recessi_consumatori VALUES ($id,$conto,$data,$json) ON CONFLICT(acquisto_id) DO NOTHING";
                c.Parameters.AddWithValue("$id", r.AcquistoId);
                c.Parameters.AddWithValue("$conto", conto.ContoId);
                c.Parameters.AddWithValue("$data", r.RicevutaIl.ToString("O"));
                c.Parameters.AddWithValue("$json", JsonSerializer.Serialize(r));

                // Appena ricevuto, la ricevuta, e — se al cliente non è rimasto
                // nulla da fare — la stessa frase che gli attende nella scheda.
                // Una ripetizione non scrive di nuovo.
                if (c.ExecuteNonQuery() == 1)
                {
                    // Despite its name, this holds the charge id of a full refund; a request for
                    // an already refunded charge is closed at once, inside the same transaction.
                    var chiusoIl = IncassoGiaRimborsato(cn, tx, r);
                    var nota = chiusoIl == null ? "" : $"rimborso totale di {chiusoIl} già registrato";
                    if (chiusoIl != null)
                        Chiudi(cn, tx, r.AcquistoId, ChiusoDaStripe, nota, adesso);

                    // Evaluated with the same closure values just written, so the notices describe
                    // what the record now shows.
                    var valutato = Valutato(r, chiusoIl == null ? null : adesso.ToString("O"), chiusoIl == null ? "" : ChiusoDaStripe, nota);
                    var dati = new Dictionary<string, string>
                    {
                        ["nome"] = r.Nome,
                        ["email"] = conto.Email,
                        ["acquisto"] = acquisto.AcquistoId,
                        ["prodotto"] = acquisto.Codice,
                        ["ricevuta"] = r.RicevutaIl.ToString("O"),
                        ["dichiarazione"] = r.Dichiarazione,
                        ["diritto"] = r.Diritto ? "si" : "no",
                        ["giaRimborsato"] = chiusoIl == null ? "no" : "si",
                        ["rimborsoEntro"] = AvvisiDiServizio.Iso(valutato.RimborsoEntro),
                    };
                    // The customer notice is keyed by the purchase alone, while owner keys add the
                    // owner id, so each recipient has its own key.
                    AvvisiDiServizio.Accoda(cn, tx, "recesso:" + acquisto.AcquistoId, "recesso-ricevuto",
                        conto.ContoId, acquisto.AcquistoId,
                        dati.Concat(new Dictionary<string, string> { ["destinatario"] = "cliente" })
                            .ToDictionary(p => p.Key, p => p.Value), adesso);

                    // Ogni titolare diverso dal cliente: chi si scrive un
                    // recesso non lo riceve, visto che è il suo.
                    foreach (var titolare in titolari.Where(t => t != conto.ContoId).Distinct())
                        AvvisiDiServizio.Accoda(cn, tx,
                            "recesso-titolare:" + acquisto.AcquistoId + ":" + titolare,
                            "recesso-ricevuto", titolare, acquisto.AcquistoId,
                            dati.Concat(new Dictionary<string, string>
                            {
                                ["destinatario"] = ChiusoDalTitolare,
                                ["stato"] = valutato.Descrizione,
                            }).ToDictionary(p => p.Key, p => p.Value), adesso);
                }
                return 0;
            }
        );
        // Read back after commit, so a repeated call returns the request stored first.
        return Per(acquisto.AcquistoId)!;
    }

    /// <summary>
    /// La chiave del promemoria di uno specifico acquisto verso uno specifico
    /// titolare.
    /// </summary>
    public static string ChiavePromemoria(string acquistoId, string titolare) =>
        $"recesso-promemoria|{acquistoId}|{titolare}";

    /// <summary>
    /// Il titolare che gestisce il recesso da sé lo chiude e mette per scritto
    /// come è stato deciso — perché un recesso aperto resterebbe nello
    /// scadenzario finché non viene segnato come fatto.
    /// </summary>
    /// <remarks>
    /// La nota non va vuota: lo scadenzario deve dire che cosa è stato deciso e
    /// che cosa si è risposto al cliente; il testo lo scrive il titolare.
    /// </remarks>
    public RecessoValutato ChiudiAMano(string acquistoId, string nota, string chiusoDa)
    {
        // A null note counts as empty, and the 500-character limit applies after trimming.
        var testo = (nota ?? "").Trim();
        if (testo.Length == 0 || testo.Length > 500)
            throw new ArgumentException("Per chiudere un recesso a mano serve una nota (al massimo 500 caratteri): che cosa è stato deciso e risposto al cliente.");

        store.InTransazione(
            (cn, tx) =>
            {
                using (var c = cn.CreateCommand())
                {
                    c.Transaction = tx;
                    // Two scalar subqueries always yield one row, so Read needs no check: a null
                    // first column means no request, and a non-null second column means it is
                    // already closed.
                    c.CommandText = """
                        SELECT (SELECT 1 FROM recessi_consumatori WHERE acquisto_id=$a),
                               (SELECT 1 FROM recessi_chiusi WHERE acquisto_id=$a);
                        """;
                    c.Parameters.AddWithValue("$a", acquistoId);
                    using var r = c.ExecuteReader();
                    r.Read();
                    if (r.IsDBNull(0))
                        throw new KeyNotFoundException("Recesso non trovato.");
                    if (!r.IsDBNull(1))
                        throw new InvalidOperationException("Questo recesso è già chiuso.");
                }
                // The closer is appended to the note in parentheses, so "rimborsato con bonifico"
                // closed by owner X is stored as "rimborsato con bonifico (X)".
                return Chiudi(cn, tx, acquistoId, ChiusoDalTitolare,
                    testo + " (" + chiusoDa + ")", clock.Now);
            });
        // Re-reads through the full schedule, which also runs the refund sweep, and returns the
        // closed outcome.
        return Valutato(acquistoId)!;
    }

    /// <summary>
    /// Chiude il recesso di un acquisto quando il motore dei rimborsi registra
    /// un rimborso totale da Stripe.
    /// </summary>
    internal static bool ChiudiPerRimborsoIn(
        SqliteConnection cn, SqliteTransaction tx, string acquistoId,
        string incassoId, string addebito, DateTimeOffset adesso)
    {
        using (var q = cn.CreateCommand())
        {
            q.Transaction = tx;
            q.CommandText = "SELECT dati_json FROM recessi_consumatori WHERE acquisto_id=$a;";
            q.Parameters.AddWithValue("$a", acquistoId);
            // With no request for the purchase there is nothing to close, and false is returned.
            if (q.ExecuteScalar() is not string j) return false;
            // Un rimborso su un incasso diverso da quello a cui il recesso si
            // riferisce non lo chiude.
            var incasso = Completa(cn, tx,
                JsonSerializer.Deserialize<RichiestaRecesso>(j)!).IncassoId;
            // An empty charge id on the request accepts a refund of any charge of that purchase.
            if (!string.IsNullOrEmpty(incasso) && incasso != incassoId) return false;
            // True only if this call inserted the closure; an existing closure keeps its first
            // note.
            return Chiudi(cn, tx, acquistoId, ChiusoDaStripe,
                $"rimborso totale di {incassoId} (addebito Stripe {addebito})", adesso) == 1;
        }
    }

    private static int Chiudi(
        SqliteConnection cn, SqliteTransaction tx, string acquistoId,
        string come, string nota, DateTimeOffset adesso)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        // The first closure per purchase wins; later attempts insert nothing and return 0, which
        // callers use as their count.
        c.CommandText =
            "INSERT INTO recessi_chiusi (acquisto_id, chiuso_il, come, nota) VALUES ($a,$q,$c,$n) ON CONFLICT(acquisto_id) DO NOTHING;";
        c.Parameters.AddWithValue("$a", acquistoId);
        c.Parameters.AddWithValue("$q", adesso.ToString("O"));
        c.Parameters.AddWithValue("$c", come);
        c.Parameters.AddWithValue("$n", nota);
        return c.ExecuteNonQuery();
    }

    /// <summary>L'incasso, il pagamento e l'anagrafica dell'acquirente. Senza transazione per la lettura.</summary>
    private static RichiestaRecesso Completa(
        SqliteConnection cn, SqliteTransaction? tx, RichiestaRecesso r)
    {
        // A set RimborsoEntro marks a request as already completed, so stored snapshots are never
        // recomputed from records that changed since.
        if (r.RimborsoEntro != null) return r;

        // L'incasso di questo acquisto: la sua fattura dice il ruolo di chi
        // compra. Il primo, nell'ordine in cui è stato creato.
        string? incassoId = null, chiaveFattura = null;
        using (var c = cn.CreateCommand())
        {
            c.Transaction = tx;
            // Takes the earliest charge by creation time, with rowid breaking ties; if there is
            // none, IncassoId ends up empty.
            c.CommandText =
                "SELECT incasso_id, chiave_fattura FROM incassi WHERE acquisto_id=$a ORDER BY creato_il, rowid LIMIT 1;";
            c.Parameters.AddWithValue("$a", r.AcquistoId);
            using var rd = c.ExecuteReader();
            if (rd.Read())
            {
                incassoId = rd.GetString(0);
                chiaveFattura = rd.GetString(1);
            }
        }

        // Pagato: quello della richiesta; in mancanza, il momento segnato sull'acquisto.
        var pagato = r.PagatoIl;
        // Registra always passes a payment time, so this fallback serves requests saved without
        // one; an empty pagato_il leaves the value null.
        if (pagato is null)
        {
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "SELECT pagato_il FROM acquisti WHERE acquisto_id=$a;";
            c.Parameters.AddWithValue("$a", r.AcquistoId);
            if (c.ExecuteScalar() is string p && p.Length > 0)
                pagato = DateTimeOffset.Parse(p, CultureInfo.InvariantCulture);
        }

        // Privato o no: prima la fattura dell'incasso, poi l'anagrafica di oggi
        // se di quell'incasso non c'è una fattura del portale.
        bool? consumatore = null;
        string fonte =
            "nessun dato di fatturazione trovato per questo acquisto";
        // The invoice of the charge takes precedence, and the account's current customer record is
        // used only when no invoice gives an answer.
        if (!string.IsNullOrEmpty(chiaveFattura))
        {
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            c.CommandText =
                "SELECT cliente_json, numero_documento FROM fatture WHERE chiave_idempotenza=$k;";
            c.Parameters.AddWithValue("$k", chiaveFattura);
            using var rd = c.ExecuteReader();
            if (rd.Read() && Anagrafiche.Da<DatiCliente>(rd.GetString(0)) is { } cliente)
            {
                // Consumer status is the inverse of the Azienda flag.
                consumatore = !cliente.Azienda;
                fonte =
                    $"anagrafica della fattura {rd.GetString(1)}: {(cliente.Azienda ? "azienda o professionista" : "privato")}";
            }
        }
        // If neither source yields data, consumatore stays null and the default source text is
        // kept, which Valutato reports as billing data not found.
        if (consumatore is null)
        {
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "SELECT dati_json FROM anagrafiche_clienti WHERE conto_id=$c;";
            c.Parameters.AddWithValue("$c", r.ContoId);
            if (Anagrafiche.Da<DatiCliente>(c.ExecuteScalar() as string) is { } cliente)
            {
                consumatore = !cliente.Azienda;
                fonte =
                    $"anagrafica di oggi, l'incasso non ha una fattura del portale: {(cliente.Azienda ? "azienda o professionista" : "privato")}";
            }
        }

        // IncassoId becomes empty rather than null when no charge exists; IncassoGiaRimborsato and
        // ChiudiPerRimborsoIn read that as no charge.
        var completa = r with
        {
            Consumatore = consumatore,
            FonteAnagrafica = fonte,
            PagatoIl = pagato,
            IncassoId = incassoId ?? "",
            // Fuori termine per chi non ha un pagamento registrato: senza il giorno
            // del pagamento non c'è termine da rispettare.
            EntroTermine = pagato is { } dataPagato && EntroIlTermine(dataPagato, r.RicevutaIl),
            // The refund deadline counts from the receipt, not from the payment.
            RimborsoEntro = ScadenzaDelRimborso(r.RicevutaIl),
        };
        return completa;
    }

    /// <summary>Il fuso in cui si ragiona sulle scadenze: Roma.</summary>
    /// <remarks>
    /// Se il fuso non si trova sul sistema, si ripiega su UTC.
    /// </remarks>
    private static readonly TimeZoneInfo Roma = TrovaRoma();

    private static TimeZoneInfo TrovaRoma()
    {
        // Europe/Rome is the IANA id; if the system cannot resolve it, UTC is used and day
        // boundaries move by one or two hours.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome"); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Utc; }
    }

    /// <summary>
    /// Takes the calendar day in Rome: 23:30 UTC on a summer evening is already the next day there.
    /// </summary>
    private static DateTime GiornoItaliano(DateTimeOffset d) =>
        TimeZoneInfo.ConvertTime(d, Roma).Date;

    /// <summary>
    /// Inclusive on calendar days: paid on Rome day D, a declaration on D+14 is in term and one on
    /// D+15 is not, whatever the hours.
    /// </summary>
    public static bool EntroIlTermine(DateTimeOffset pagato, DateTimeOffset dichiarato) =>
        GiornoItaliano(dichiarato) <= GiornoItaliano(pagato).AddDays(GiorniPerRecedere);

    /// <summary>
    /// Quattordici giorni dal recesso, fino all'ultimo secondo di quel giorno,
    /// ora di Roma.
    /// </summary>
    public static DateTimeOffset ScadenzaDelRimborso(DateTimeOffset dichiarato)
    {
        // Declared on Rome day D, the deadline is D+14 at 23:59:59 Rome time, with the offset Rome
        // has at that moment, so daylight saving is taken into account.
        var fine = GiornoItaliano(dichiarato).AddDays(GiorniPerRimborsare).AddHours(23).AddMinutes(59).AddSeconds(59);
        return new(fine, Roma.GetUtcOffset(fine));
    }

    /// <summary>
    /// Promemoria ai titolari: i recessi da rimborsare o da valutare il cui
    /// termine è entro tre giorni, perché non gli sfugga una scadenza.
    /// </summary>
    internal int AccodaPromemoria(IEnumerable<string> titolari)
    {
        var adesso = clock.Now;
        // Requests to refund or to evaluate qualify from three days before their deadline onward,
        // overdue ones included, while FuoriTermine requests never do. For example, a deadline at
        // 23:59:59 on day D+14 qualifies from 23:59:59 on D+11.
        var dovuti = Scadenzario().Where(x => x.Stato is DaRimborsare or DaValutare
            && adesso >= x.RimborsoEntro.AddDays(-GiorniDelPromemoria)).ToList();
        // Returning early avoids opening a transaction when nothing is due.
        if (dovuti.Count == 0) return 0;

        var destinatari = titolari.Distinct().ToList();
        // Every due request goes to every distinct owner, the buyer included, with a key fixed per
        // purchase and owner, so repeated runs produce the same keys. The count returned is of
        // requests, not notices.
        return store.InTransazione((cn, tx) =>
        {
            foreach (var r in dovuti)
                foreach (var titolare in destinatari)
                    AvvisiDiServizio.Accoda(cn, tx, ChiavePromemoria(r.Richiesta.AcquistoId, titolare), "recesso-promemoria",
                        titolare, r.Richiesta.AcquistoId,
                        new Dictionary<string, string>
                        {
                            ["nome"] = r.Richiesta.Nome,
                            ["email"] = r.Richiesta.Email,
                            ["acquisto"] = r.Richiesta.AcquistoId,
                            ["prodotto"] = r.Richiesta.Prodotto,
                            ["ricevuta"] = r.Richiesta.RicevutaIl.ToString("O"),
                            ["rimborsoEntro"] = AvvisiDiServizio.Iso(r.RimborsoEntro),
                            ["stato"] = r.Descrizione,
                        }, adesso);
            return dovuti.Count;
        });
    }
}
