/*
 * Keeps the invoice register in SQLite. The constructor creates the tables; EmettiIn and
 * SospendiIn write inside a transaction the caller owns, and the query methods read through the
 * store's read helper. Invoices are numbered per year as MAX+1 and carry an idempotency key, so a
 * repeated issue returns the stored row. A suspended invoice shares that key: issuing an invoice,
 * or calling SuperaIn, with the same key resolves it, while ChiudiSospesa resolves it by hand and
 * records the declared document in a side table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

// ---------------------------------------------------------------------------
//  Le fatture di Zalvoro.
//
//  Zalvoro NON calcola l'imposta di bollo: quando una fattura ha IVA a zero e
//  imponibile oltre 77,47 € la segnaliamo nelle note, perché si verifichi se
//  il bollo è dovuto.
//
//  Una fattura emessa non si cancella: si emette la successiva. La numerazione
//  e' per anno, ininterrotta, e non la resetti mai.
// ---------------------------------------------------------------------------

public sealed class Fatture {
    /// <summary>
    /// Runs every transaction and read opened by this class; the methods ending in In instead use
    /// the connection and transaction handed to them.
    /// </summary>
    private readonly ZalvoroStore _store;
    /// <summary>
    /// Source of every creata_il, risolta_il and chiusa_il stamp, and of "today" when a manual
    /// closure date is checked.
    /// </summary>
    private readonly IClock _clock;

    /// <summary>
    /// Upper bound, after trimming, on the manual document number accepted by ChiudiSospesa.
    /// </summary>
    public const int LunghezzaNumeroDocumento = 40;

    /// <summary>
    /// Upper bound, after trimming, on the closing note; unlike the number, the note may span
    /// several lines.
    /// </summary>
    public const int LunghezzaNotaChiusura = 500;

    /// <summary>
    /// Shared projection for suspended invoices, whose column order is what LeggiSospesa reads by
    /// index. The trailing space lets callers append WHERE or ORDER BY directly. The LEFT JOIN
    /// keeps suspensions with no manual closure, and their c. columns come back NULL.
    /// </summary>
    private const string ColonneSospesa =
        "SELECT s.sospesa_id,s.conto_id,s.chiave_idempotenza,s.imponibile,s.crediti,s.motivo,s.creata_il,s.risolta_il,"
        + "c.numero_documento,c.data_documento,c.nota,c.chiusa_da,c.chiusa_il "
        + "FROM fatture_sospese s LEFT JOIN sospese_chiuse_a_mano c ON c.sospesa_id=s.sospesa_id ";

    public Fatture(ZalvoroStore store, IClock clock) {
        _store = store;
        _clock = clock;
        // Schema creation runs once per instance in a single transaction. IF NOT EXISTS makes it a
        // no-op on a database that already has the tables, and the returned 0 is unused.
        _store.InTransazione(static (cn, tx) => {
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            // The unique index on (anno, numero) makes a second insert with the same year and
            // number fail, and the one on chiave_idempotenza stops two invoices from sharing a
            // key.
            c.CommandText = """
                CREATE TABLE IF NOT EXISTS fatture (
                    fattura_id TEXT PRIMARY KEY,
                    anno INTEGER NOT NULL,
                    numero INTEGER NOT NULL,
                    numero_documento TEXT NOT NULL,
                    conto_id TEXT NOT NULL,
                    chiave_idempotenza TEXT NOT NULL,
                    data TEXT NOT NULL,
                    descrizione TEXT NOT NULL,
                    crediti INTEGER NOT NULL,
                    imponibile TEXT NOT NULL,
                    aliquota TEXT NOT NULL,
                    imposta TEXT NOT NULL,
                    totale TEXT NOT NULL,
                    natura TEXT,
                    riferimento_normativo TEXT,
                    annotazione TEXT,
                    azienda_json TEXT NOT NULL,
                    cliente_json TEXT NOT NULL,
                    note TEXT,
                    creata_il TEXT NOT NULL
                );
                CREATE UNIQUE INDEX IF NOT EXISTS ix_fatture_numero ON fatture(anno, numero);
                CREATE UNIQUE INDEX IF NOT EXISTS ix_fatture_chiave ON fatture(chiave_idempotenza);
                CREATE INDEX IF NOT EXISTS ix_fatture_conto ON fatture(conto_id, data);

                CREATE TABLE IF NOT EXISTS fatture_sospese (
                    sospesa_id TEXT PRIMARY KEY,
                    conto_id TEXT NOT NULL,
                    chiave_idempotenza TEXT NOT NULL,
                    imponibile TEXT NOT NULL,
                    crediti INTEGER NOT NULL,
                    motivo TEXT NOT NULL,
                    creata_il TEXT NOT NULL,
                    risolta_il TEXT
                );
                CREATE UNIQUE INDEX IF NOT EXISTS ix_sospese_chiave ON fatture_sospese(chiave_idempotenza);

                -- Le sospese chiuse dal titolare, con il documento che ha emesso a mano. Una tabella a
                -- parte, e non colonne in più: fatture_sospese nasce qui e non da una migrazione, e
                -- un database già in uso non riceverebbe le colonne nuove.
                CREATE TABLE IF NOT EXISTS sospese_chiuse_a_mano (
                    sospesa_id TEXT PRIMARY KEY,
                    numero_documento TEXT NOT NULL,
                    data_documento TEXT NOT NULL,
                    nota TEXT NOT NULL,
                    chiusa_da TEXT NOT NULL,
                    chiusa_il TEXT NOT NULL
                );
                """;
            c.ExecuteNonQuery();
            return 0;
        });
    }

    /// <summary>
    /// Formats amounts for storage with two decimals and a dot, whatever the thread culture. For
    /// example, 1234.567 becomes "1234.57", and the readers parse this text back with the invariant
    /// culture.
    /// </summary>
    private static string N(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);

    public int ProssimoNumero(int anno) => _store.InLettura(cn => ProssimoNumero(cn, null, anno));
    /// <summary>
    /// Takes MAX(numero)+1 within the year, and COALESCE turns an empty year into 0. So the first
    /// invoice of a year gets 1, and after numbers 1 to 41 the result is 42. The sequence restarts
    /// for each year without any counter table.
    /// </summary>
    private static int ProssimoNumero(SqliteConnection cn, SqliteTransaction? tx, int anno) {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT COALESCE(MAX(numero),0)+1 FROM fatture WHERE anno=$a;";
        c.Parameters.AddWithValue("$a", anno);
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>
    /// Builds the document number as year, slash and number padded to six digits. Number 7 gives
    /// ".../000007", while 1234567 keeps all seven digits because D6 only pads.
    /// </summary>
    public static string Formatta(int anno, int numero) => $"{anno}/{numero:D6}";

    // ---- Emissione -------------------------------------------

    public Fattura EmettiIn(SqliteConnection cn, SqliteTransaction tx,
        string contoId, string chiaveIdempotenza,
        DatiAzienda azienda, DatiCliente cliente,
        string descrizione, int crediti, decimal imponibile,
        TrattamentoIva iva, DateTimeOffset data) {

        // Stessa chiave: la fattura e' gia' emessa, e si restituisce quella.
        Fattura? doppione = PerChiave(cn, tx, chiaveIdempotenza);
        // When a match is found, the stored invoice comes back as it is and nothing is written.
        // The arguments of this call, amounts included, are ignored.
        if (doppione is not null) return doppione;

        // The year and the stored date follow Rome local time. A moment at 23:30 UTC on the year's
        // last evening is already 00:30 in Rome in winter, so it is numbered in the next year.
        data = TimeZoneInfo.ConvertTime(data, TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome"));
        int anno = data.Year;
        // The number is derived from the rows already present; ix_fatture_numero rejects the
        // insert if the same year and number are already taken.
        int numero = ProssimoNumero(cn, tx, anno);
        decimal imposta = Iva.Imposta(imponibile, iva.Aliquota);
        // The total is the taxable amount plus the tax from Iva.Imposta: with an imponibile of 100
        // and an imposta of 22, the total is 122.
        decimal totale = imponibile + imposta;

        // Il bollo non si calcola: si segnala soltanto.
        string? segnalazione = Iva.BolloDaVerificare(imponibile, iva.Aliquota)
            ? "Fattura senza IVA di importo superiore a 77,47 €: verificare se è dovuta l'imposta di bollo."
            : null;

        // The record is built before the insert, so the same values are both returned and
        // persisted. These include a fresh Guid id in "n" form, which is 32 hex digits with no
        // dashes. CreataIl is the clock time, while Data is the issue moment in Rome time.
        var f = new Fattura(
            FatturaId: Guid.NewGuid().ToString("n"),
            Anno: anno, Numero: numero, NumeroDocumento: Formatta(anno, numero),
            ContoId: contoId, ChiaveIdempotenza: chiaveIdempotenza,
            Data: data, Descrizione: descrizione, Crediti: crediti,
            Imponibile: imponibile, Aliquota: iva.Aliquota, Imposta: imposta, Totale: totale,
            Natura: iva.Natura, RiferimentoNormativo: iva.RiferimentoNormativo,
            Annotazione: iva.Annotazione, Azienda: azienda, Cliente: cliente,
            Note: segnalazione, CreataIl: _clock.Now);

        using var c = cn.CreateCommand();
        c.Transaction = tx;
        // The parameter named $anno binds the annotazione column, not the year; the year goes
        // through $an.
        c.CommandText = """
            INSERT INTO fatture
                (fattura_id,anno,numero,numero_documento,conto_id,chiave_idempotenza,data,descrizione,crediti,
                 imponibile,aliquota,imposta,totale,natura,riferimento_normativo,annotazione,
                 azienda_json,cliente_json,note,creata_il)
            VALUES ($i,$an,$nu,$nd,$c,$k,$d,$de,$cr,$im,$al,$ip,$to,$na,$rn,$anno,$az,$cl,$no,$ci);
            """;
        c.Parameters.AddWithValue("$i", f.FatturaId);
        c.Parameters.AddWithValue("$an", anno);
        c.Parameters.AddWithValue("$nu", numero);
        c.Parameters.AddWithValue("$nd", f.NumeroDocumento);
        c.Parameters.AddWithValue("$c", contoId);
        c.Parameters.AddWithValue("$k", chiaveIdempotenza);
        // The "O" round-trip format keeps the Rome offset, so Leggi restores the same local
        // moment.
        c.Parameters.AddWithValue("$d", data.ToString("O"));
        c.Parameters.AddWithValue("$de", descrizione);
        c.Parameters.AddWithValue("$cr", crediti);
        c.Parameters.AddWithValue("$im", N(imponibile));
        c.Parameters.AddWithValue("$al", N(iva.Aliquota));
        c.Parameters.AddWithValue("$ip", N(imposta));
        c.Parameters.AddWithValue("$to", N(totale));
        // Absent VAT fields and an absent note are bound as DBNull, so their columns hold NULL and
        // the readers map them back to null.
        c.Parameters.AddWithValue("$na", (object?)iva.Natura ?? DBNull.Value);
        c.Parameters.AddWithValue("$rn", (object?)iva.RiferimentoNormativo ?? DBNull.Value);
        c.Parameters.AddWithValue("$anno", (object?)iva.Annotazione ?? DBNull.Value);
        // Company and customer details are stored as JSON text inside the invoice row, and Leggi
        // rebuilds them from that text.
        c.Parameters.AddWithValue("$az", Anagrafiche.Json(azienda));
        c.Parameters.AddWithValue("$cl", Anagrafiche.Json(cliente));
        c.Parameters.AddWithValue("$no", (object?)segnalazione ?? DBNull.Value);
        c.Parameters.AddWithValue("$ci", f.CreataIl.ToString("O"));
        c.ExecuteNonQuery();

        // La sospesa con la stessa chiave, se aperta, e' risolta da questa fattura.
        using var r = cn.CreateCommand();
        r.Transaction = tx;
        // This runs in the same transaction as the insert, so a suspension is resolved exactly
        // when its invoice is committed. A suspension that is already resolved keeps its first
        // timestamp.
        r.CommandText = "UPDATE fatture_sospese SET risolta_il=$q WHERE chiave_idempotenza=$k AND risolta_il IS NULL;";
        r.Parameters.AddWithValue("$q", _clock.Now.ToString("O"));
        r.Parameters.AddWithValue("$k", chiaveIdempotenza);
        r.ExecuteNonQuery();

        // The returned record carries the values computed here rather than a reread of the row.
        return f;
    }

    // ---- Sospese ---------------------------------------------

    /// Registra una fattura sospesa. Se la chiave c'e' gia' e la sospesa e' ancora aperta,
    /// si aggiorna soltanto il motivo: la data di creazione resta quella della prima.
    public void SospendiIn(SqliteConnection cn, SqliteTransaction tx,
        string contoId, string chiaveIdempotenza, decimal imponibile, int crediti,
        string motivo) {
        // A new key inserts a row with a fresh id. An existing key changes only the reason,
        // leaving the id, amount, credits and creation time as they were. If the existing
        // suspension is already resolved, the WHERE clause turns the statement into a no-op, so a
        // resolved key is never reopened.
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
            INSERT INTO fatture_sospese (sospesa_id,conto_id,chiave_idempotenza,imponibile,crediti,motivo,creata_il)
            VALUES ($i,$c,$k,$im,$cr,$m,$q)
            ON CONFLICT(chiave_idempotenza) DO UPDATE SET motivo=excluded.motivo
            WHERE fatture_sospese.risolta_il IS NULL;
            """;
        // This id is discarded when the key already exists.
        c.Parameters.AddWithValue("$i", Guid.NewGuid().ToString("n"));
        c.Parameters.AddWithValue("$c", contoId);
        c.Parameters.AddWithValue("$k", chiaveIdempotenza);
        c.Parameters.AddWithValue("$im", N(imponibile));
        c.Parameters.AddWithValue("$cr", crediti);
        c.Parameters.AddWithValue("$m", motivo);
        c.Parameters.AddWithValue("$q", _clock.Now.ToString("O"));
        c.ExecuteNonQuery();
    }

    /// Le sospese in ordine di creazione; di norma solo quelle ancora aperte.
    public IReadOnlyList<FatturaSospesa> Sospese(bool soloAperte = true) =>
        _store.InLettura(cn => {
            var elenco = new List<FatturaSospesa>();
            using var c = cn.CreateCommand();
            // Without the filter, resolved suspensions are listed too; the ordering compares the
            // stored "O" text of creata_il.
            c.CommandText = ColonneSospesa + (soloAperte ? "WHERE s.risolta_il IS NULL " : "")
                + "ORDER BY s.creata_il;";
            using var r = c.ExecuteReader();
            while (r.Read()) elenco.Add(LeggiSospesa(r));
            return elenco;
        });

    /// <summary>
    /// Columns 0 to 7 come from fatture_sospese and 8 to 12 from the joined closure. A NULL
    /// numero_documento means there is no manual closure row, so Chiusura is null. An empty
    /// data_documento, written when the owner gave no number, is read back as a null date.
    /// </summary>
    private static FatturaSospesa LeggiSospesa(SqliteDataReader r) =>
        new(SospesaId: r.GetString(0), ContoId: r.GetString(1),
            ChiaveIdempotenza: r.GetString(2),
            Imponibile: decimal.Parse(r.GetString(3), CultureInfo.InvariantCulture),
            Crediti: r.GetInt32(4), Motivo: r.GetString(5),
            CreataIl: DateTimeOffset.Parse(r.GetString(6), CultureInfo.InvariantCulture),
            RisoltaIl: r.IsDBNull(7) ? null : DateTimeOffset.Parse(r.GetString(7), CultureInfo.InvariantCulture),
            Chiusura: r.IsDBNull(8) ? null
                : new ChiusuraSospesa(r.GetString(8),
                    r.GetString(9).Length == 0 ? null
                        : DateOnly.ParseExact(r.GetString(9), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    r.GetString(10), r.GetString(11),
                    DateTimeOffset.Parse(r.GetString(12), CultureInfo.InvariantCulture)));

    /// Una sospesa per identificativo, con la sua eventuale chiusura a mano.
    public FatturaSospesa? SospesaPerId(string sospesaId) =>
        _store.InLettura(cn => {
            using var c = cn.CreateCommand();
            c.CommandText = ColonneSospesa + "WHERE s.sospesa_id=$i;";
            c.Parameters.AddWithValue("$i", sospesaId);
            using var r = c.ExecuteReader();
            // An unknown id yields null.
            return r.Read() ? LeggiSospesa(r) : null;
        });

    /// Chiudere a mano una sospesa: il titolare dichiara il documento emesso a mano, con
    /// numero e data, oppure lascia vuoto il numero e spiega nella nota il perché.
    /// Una sospesa gia' chiusa non si chiude una seconda volta.
    public FatturaSospesa ChiudiSospesa(string sospesaId, string? numeroDocumento,
        DateOnly? dataDocumento, string? nota, string chiusaDa) {
        // Both inputs are trimmed before every check, so "  A-12 " is stored as "A-12", and a note
        // of only spaces counts as empty.
        var numero = (numeroDocumento ?? "").Trim();
        var testo = (nota ?? "").Trim();
        // The number must fit on one line: any control character, newline included, is rejected,
        // as is a length over 40.
        if (numero.Length > LunghezzaNumeroDocumento
            || numero.Any(char.IsControl))
            throw new ArgumentException(
                $"Il numero del documento è al massimo di {LunghezzaNumeroDocumento} caratteri, su una riga.");
        // The note may contain line breaks, but other control characters, such as a tab, are
        // rejected. Its trimmed length must not exceed 500.
        if (testo.Length > LunghezzaNotaChiusura
            || testo.Any(c => char.IsControl(c) && c is not ('\n' or '\r')))
            throw new ArgumentException(
                $"La nota è al massimo di {LunghezzaNotaChiusura} caratteri.");

        // At least one of the number or the note is required; a note alone closes the suspension
        // without a document.
        if (numero.Length == 0 && testo.Length == 0)
            throw new ArgumentException(
                "Per chiudere una sospesa servono il numero e la data del documento emesso a mano; se un documento non serve, lascia vuoto il numero e scrivi nella nota il perché.");
        // With a number, the date is mandatory, must not be later than today and must have a year
        // of at least 2000. Without a number, any date given is dropped and an empty string is
        // stored.
        if (numero.Length > 0) {
            if (dataDocumento is not { } d)
                throw new ArgumentException(
                    "Con il numero del documento serve la sua data (AAAA-MM-GG).");
            // Today is taken in Rome local time, the zone EmettiIn uses for invoice dates. Just
            // after midnight in Rome, a document dated that day is accepted even though UTC is
            // still on the previous day.
            var oggiRoma = DateOnly.FromDateTime(
                TimeZoneInfo.ConvertTime(_clock.Now,
                    TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome")).Date);
            if (d > oggiRoma || d.Year < 2000)
                throw new ArgumentException(
                    $"La data del documento ({d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}) non può essere nel futuro.");
        } else {
            dataDocumento = null;
        }

        // All validation happens before this point, so bad input never opens a transaction.
        return _store.InTransazione((cn, tx) => {
            using (var c = cn.CreateCommand()) {
                c.Transaction = tx;
                // This check runs inside the transaction. An unknown id raises
                // KeyNotFoundException. A suspension resolved by any path, including EmettiIn or
                // SuperaIn, raises InvalidOperationException quoting the day it was resolved.
                c.CommandText = "SELECT risolta_il FROM fatture_sospese WHERE sospesa_id=$i;";
                c.Parameters.AddWithValue("$i", sospesaId);
                using var r = c.ExecuteReader();
                if (!r.Read()) throw new KeyNotFoundException("Sospesa non trovata.");
                if (!r.IsDBNull(0))
                    throw new InvalidOperationException(
                        "Questa sospesa è già chiusa dal " + Vendite.Giorno(
                            DateTimeOffset.Parse(r.GetString(0), CultureInfo.InvariantCulture))
                        + ": non si chiude due volte.");
            }
            // One timestamp serves as both risolta_il and chiusa_il, so the two rows agree on when
            // the closure happened.
            var adesso = _clock.Now.ToString("O");
            using (var c = cn.CreateCommand()) {
                c.Transaction = tx;
                // The risolta_il IS NULL guard keeps this update from overwriting an earlier
                // resolution.
                c.CommandText = "UPDATE fatture_sospese SET risolta_il=$q "
                    + "WHERE sospesa_id=$i AND risolta_il IS NULL;";
                c.Parameters.AddWithValue("$q", adesso);
                c.Parameters.AddWithValue("$i", sospesaId);
                c.ExecuteNonQuery();
            }
            using (var c = cn.CreateCommand()) {
                c.Transaction = tx;
                // sospesa_id is this table's primary key, so a suspension has at most one manual
                // closure row.
                c.CommandText = """
                    INSERT INTO sospese_chiuse_a_mano (sospesa_id,numero_documento,data_documento,nota,chiusa_da,chiusa_il)
                    VALUES ($i,$n,$d,$t,$c,$q);
                    """;
                c.Parameters.AddWithValue("$i", sospesaId);
                c.Parameters.AddWithValue("$n", numero);
                // An empty string, not NULL, marks a missing date, which suits the NOT NULL
                // column; LeggiSospesa turns it back into null.
                c.Parameters.AddWithValue("$d", dataDocumento?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
                c.Parameters.AddWithValue("$t", testo);
                c.Parameters.AddWithValue("$c", chiusaDa);
                c.Parameters.AddWithValue("$q", adesso);
                c.ExecuteNonQuery();
            }
            // The row is read back inside the same transaction, so the caller receives the joined
            // record with its new closure; the row was found by the check above.
            using var letta = cn.CreateCommand();
            letta.Transaction = tx;
            letta.CommandText = ColonneSospesa + "WHERE s.sospesa_id=$i;";
            letta.Parameters.AddWithValue("$i", sospesaId);
            using var r2 = letta.ExecuteReader();
            r2.Read();
            return LeggiSospesa(r2);
        });
    }

    /// Chiude, nella transazione del chiamante, la sospesa ancora aperta con la chiave data.
    internal void SuperaIn(SqliteConnection cn, SqliteTransaction tx, string chiaveIdempotenza) {
        // Resolves without writing a closure row, so the suspension later reads with RisoltaIl set
        // and Chiusura null, unlike one closed by hand. An unknown or already resolved key changes
        // nothing.
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "UPDATE fatture_sospese SET risolta_il=$q WHERE chiave_idempotenza=$k AND risolta_il IS NULL;";
        c.Parameters.AddWithValue("$q", _clock.Now.ToString("O"));
        c.Parameters.AddWithValue("$k", chiaveIdempotenza);
        c.ExecuteNonQuery();
    }

    // ---- Consultazione ---------------------------------------

    public Fattura? PerChiave(string chiave) => _store.InLettura(cn => PerChiave(cn, null, chiave));

    /// <summary>
    /// Same lookup as PerChiave, run on the connection the caller passes in.
    /// </summary>
    public Fattura? PerChiaveIn(SqliteConnection cn, SqliteTransaction tx, string chiave) =>
        PerChiave(cn, tx, chiave);

    /// <summary>
    /// Matches the stored document number exactly, so the lookup needs the padded form, for example
    /// ".../000007" rather than ".../7".
    /// </summary>
    public Fattura? PerNumero(string numeroDocumento) =>
        _store.InLettura(cn => {
            using var c = cn.CreateCommand();
            c.CommandText = Colonne + " WHERE numero_documento=$n;";
            c.Parameters.AddWithValue("$n", numeroDocumento);
            using var r = c.ExecuteReader();
            return r.Read() ? Leggi(r) : null;
        });

    /// <summary>
    /// Lists newest first, by year and then by number, and a null contoId covers every account.
    /// quante is clamped to 1 to 1000, so 0 returns one invoice and 5000 returns at most 1000.
    /// </summary>
    public IReadOnlyList<Fattura> Elenco(string? contoId = null, int quante = 50) =>
        _store.InLettura(cn => {
            var elenco = new List<Fattura>();
            using var c = cn.CreateCommand();
            c.CommandText = contoId is null
                ? Colonne + " ORDER BY anno DESC, numero DESC LIMIT $q;"
                : Colonne + " WHERE conto_id=$c ORDER BY anno DESC, numero DESC LIMIT $q;";
            if (contoId is not null) c.Parameters.AddWithValue("$c", contoId);
            c.Parameters.AddWithValue("$q", Math.Clamp(quante, 1, 1000));
            using var r = c.ExecuteReader();
            while (r.Read()) elenco.Add(Leggi(r));
            return elenco;
        });

    /// <summary>
    /// The unique index on chiave_idempotenza means at most one row can match.
    /// </summary>
    private static Fattura? PerChiave(SqliteConnection cn, SqliteTransaction? tx, string chiave) {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = Colonne + " WHERE chiave_idempotenza=$k;";
        c.Parameters.AddWithValue("$k", chiave);
        using var r = c.ExecuteReader();
        return r.Read() ? Leggi(r) : null;
    }

    /// <summary>
    /// The column order must match the indexes used in Leggi; callers append their clauses after it
    /// with a leading space.
    /// </summary>
    private const string Colonne =
        """
        SELECT fattura_id,anno,numero,numero_documento,conto_id,chiave_idempotenza,data,descrizione,crediti,
               imponibile,aliquota,imposta,totale,natura,riferimento_normativo,annotazione,
               azienda_json,cliente_json,note,creata_il
        FROM fatture
        """;

    /// <summary>
    /// Amounts are parsed with the invariant culture, matching N. The NULL columns map to null, and
    /// the company and customer are rebuilt from their JSON text.
    /// </summary>
    private static Fattura Leggi(SqliteDataReader r) => new(
        FatturaId: r.GetString(0), Anno: r.GetInt32(1), Numero: r.GetInt32(2),
        NumeroDocumento: r.GetString(3), ContoId: r.GetString(4),
        ChiaveIdempotenza: r.GetString(5), Data: DateTimeOffset.Parse(r.GetString(6)),
        Descrizione: r.GetString(7), Crediti: r.GetInt32(8),
        Imponibile: decimal.Parse(r.GetString(9), CultureInfo.InvariantCulture),
        Aliquota: decimal.Parse(r.GetString(10), CultureInfo.InvariantCulture),
        Imposta: decimal.Parse(r.GetString(11), CultureInfo.InvariantCulture),
        Totale: decimal.Parse(r.GetString(12), CultureInfo.InvariantCulture),
        Natura: r.IsDBNull(13) ? null : r.GetString(13),
        RiferimentoNormativo: r.IsDBNull(14) ? null : r.GetString(14),
        Annotazione: r.IsDBNull(15) ? null : r.GetString(15),
        Azienda: Anagrafiche.Da<DatiAzienda>(r.GetString(16))!,
        Cliente: Anagrafiche.Da<DatiCliente>(r.GetString(17))!,
        Note: r.IsDBNull(18) ? null : r.GetString(18),
        CreataIl: DateTimeOffset.Parse(r.GetString(19)));
}
