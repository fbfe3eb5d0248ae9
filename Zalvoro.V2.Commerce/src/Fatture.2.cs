/*
 * Keeps an invoice register and a list of suspended invoices in SQLite. The constructor creates
 * both tables. EmettiIn and SospendiIn write on a connection and transaction the caller supplies,
 * while ProssimoNumero(int), Sospese, PerChiave, PerNumero and Elenco open their own reads through
 * the store. Invoice numbers are MAX+1 within the Rome-time year, and each invoice carries an
 * idempotency key. Issuing twice with one key returns the stored row, and issuing with the key of
 * an open suspension marks that suspension resolved in the same transaction.
 */
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Fatturazione elettronica (D.P.R. 633/72, art. 21): numerazione progressiva annuale
/// senza buchi e documenti immutabili una volta emessi.
/// </summary>
/// <remarks>
/// Se la fattura non si può produrre in modo deterministico, il lotto finisce in
/// <c>fatture_sospese</c>, da risolvere a mano. Quando in seguito la fattura viene emessa
/// con la stessa chiave, la sospensione risulta risolta, senza poter emettere due volte.
/// </remarks>
public sealed class Fatture
{
    /// <summary>
    /// Runs the schema transaction and every read opened by this class; methods ending in In use
    /// the connection and transaction handed to them instead.
    /// </summary>
    private readonly ZalvoroStore _store;
    /// <summary>
    /// Source of every creata_il and risolta_il timestamp written here.
    /// </summary>
    private readonly IClock _clock;

    private const string Colonne = """
        SELECT fattura_id,anno,numero,numero_documento,conto_id,chiave_idempotenza,data,descrizione,crediti,
               imponibile,aliquota,imposta,totale,natura,riferimento_normativo,annotazione,
               azienda_json,cliente_json,note,creata_il
        FROM fatture
        """;

    /// <summary>
    /// Schema creation runs in one transaction per instance; IF NOT EXISTS makes it a no-op on a
    /// database that already has the tables.
    /// </summary>
    public Fatture(ZalvoroStore store, IClock clock)
    {
        _store = store;
        _clock = clock;
        _store.InTransazione((cn, tx) =>
        {
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            // The unique index on (anno, numero) makes a second insert with the same year and
            // number fail. The one on chiave_idempotenza allows one invoice per key, and
            // ix_sospese_chiave gives the conflict target that SospendiIn's ON CONFLICT relies on.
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
                """;
            c.ExecuteNonQuery();
            // The returned value only satisfies the transaction helper and is not used.
            return 0;
        });
    }

    /// <summary>
    /// Stores amounts with two decimals and a dot whatever the thread culture, so 1234.567 becomes
    /// "1234.57"; the readers parse this text back with the invariant culture.
    /// </summary>
    private static string N(decimal d) => d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Prossimo numero libero per l'anno indicato (sola lettura).</summary>
    public int ProssimoNumero(int anno) => _store.InLettura(cn => ProssimoNumero(cn, null, anno));

    /// <summary>
    /// COALESCE turns an empty year into 0, so the first invoice of a year gets 1, and after
    /// numbers 1 to 41 the result is 42. The count restarts each year without a counter table, and
    /// tx is null when called for a plain read.
    /// </summary>
    private static int ProssimoNumero(SqliteConnection cn, SqliteTransaction? tx, int anno)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT COALESCE(MAX(numero),0)+1 FROM fatture WHERE anno=$a;";
        c.Parameters.AddWithValue("$a", anno);
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>Stringa di presentazione del numero: <c>2026/000123</c>.</summary>
    public static string Formatta(int anno, int numero) => $"{anno}/{numero:D6}";

    /// <summary>
    /// Emette una fattura dentro una transazione già aperta.
    /// Idempotente: se la chiave è già stata usata, restituisce la fattura esistente.
    /// </summary>
    public Fattura EmettiIn(SqliteConnection cn, SqliteTransaction tx,
        string contoId,
        string chiaveIdempotenza,
        DatiAzienda azienda,
        DatiCliente cliente,
        string descrizione,
        int crediti,
        decimal imponibile,
        TrattamentoIva iva,
        DateTimeOffset data)
    {
        // The key is looked up in the same transaction. When a match is found, the stored invoice
        // comes back unchanged and the arguments of this call, amounts included, are ignored.
        var giaEmessa = PerChiave(cn, tx, chiaveIdempotenza);
        if (giaEmessa != null) return giaEmessa;

        // The year and the stored date follow Rome local time: 23:30 UTC on the year's last
        // evening is already 00:30 in Rome in winter, so it is numbered in the next year.
        data = TimeZoneInfo.ConvertTime(data, TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome"));
        var anno = data.Year;
        // The number comes from rows already present; ix_fatture_numero rejects the insert if that
        // year and number are already taken.
        var numero = ProssimoNumero(cn, tx, anno);
        var imposta = Iva.Imposta(imponibile, iva.Aliquota);
        // With an imponibile of 100 and Iva.Imposta returning 22, the total is 122.
        var totale = imponibile + imposta;
        // Stamp duty is only flagged, never computed; the warning text becomes the invoice's Note.
        var nota = Iva.BolloDaVerificare(imponibile, iva.Aliquota)
            ? "Fattura senza IVA di importo superiore a 77,47 €: verificare se è dovuta l'imposta di bollo."
            : null;

        // The record is built before the insert, so the same values are returned and persisted.
        // The Guid in "n" form is 32 hex digits without dashes.
        var fattura = new Fattura(
            Guid.NewGuid().ToString("n"), anno, numero, Formatta(anno, numero), contoId,
            chiaveIdempotenza, data, descrizione, crediti, imponibile, iva.Aliquota, imposta, totale,
            iva.Natura, iva.RiferimentoNormativo, iva.Annotazione, azienda, cliente, nota, _clock.Now);

        using (var c = cn.CreateCommand())
        {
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
            c.Parameters.AddWithValue("$i", fattura.FatturaId);
            c.Parameters.AddWithValue("$an", anno);
            c.Parameters.AddWithValue("$nu", numero);
            c.Parameters.AddWithValue("$nd", fattura.NumeroDocumento);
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
            // Absent VAT fields and an absent note are bound as DBNull, so the columns hold NULL
            // and Leggi maps them back to null.
            c.Parameters.AddWithValue("$na", (object?)iva.Natura ?? DBNull.Value);
            c.Parameters.AddWithValue("$rn", (object?)iva.RiferimentoNormativo ?? DBNull.Value);
            c.Parameters.AddWithValue("$anno", (object?)iva.Annotazione ?? DBNull.Value);
            // Company and customer details are stored as JSON text inside the row, and Leggi
            // rebuilds them from it.
            c.Parameters.AddWithValue("$az", Anagrafiche.Json(azienda));
            c.Parameters.AddWithValue("$cl", Anagrafiche.Json(cliente));
            c.Parameters.AddWithValue("$no", (object?)nota ?? DBNull.Value);
            c.Parameters.AddWithValue("$ci", fattura.CreataIl.ToString("O"));
            c.ExecuteNonQuery();
        }

        // Se questa chiave era stata sospesa, risolverla.
        using (var c = cn.CreateCommand())
        {
            c.Transaction = tx;
            // Runs in the insert's transaction, so a suspension is resolved exactly when its
            // invoice commits. An already resolved suspension keeps its first timestamp, and a key
            // with no suspension updates nothing.
            c.CommandText = "UPDATE fatture_sospese SET risolta_il=$q WHERE chiave_idempotenza=$k AND risolta_il IS NULL;";
            c.Parameters.AddWithValue("$q", _clock.Now.ToString("O"));
            c.Parameters.AddWithValue("$k", chiaveIdempotenza);
            c.ExecuteNonQuery();
        }

        // The caller receives the values computed here, not a reread of the row.
        return fattura;
    }

    /// <summary>
    /// Segna una chiave come «da fatturare a mano»: il pagamento è riconosciuto
    /// e i crediti sono stati emessi, ma non si è riusciti a produrre la fattura
    /// elettronica in modo deterministico.
    /// </summary>
    public void SospendiIn(SqliteConnection cn, SqliteTransaction tx,
        string contoId, string chiaveIdempotenza, decimal imponibile, int crediti, string motivo)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        // A new key inserts a row. An existing key, whether open or already resolved, only has its
        // reason replaced; id, amount, credits, creata_il and risolta_il stay as they were, and
        // the fresh id is discarded.
        c.CommandText = """
            INSERT INTO fatture_sospese (sospesa_id,conto_id,chiave_idempotenza,imponibile,crediti,motivo,creata_il)
            VALUES ($i,$c,$k,$im,$cr,$m,$q)
            ON CONFLICT(chiave_idempotenza) DO UPDATE SET motivo=excluded.motivo;
            """;
        c.Parameters.AddWithValue("$i", Guid.NewGuid().ToString("n"));
        c.Parameters.AddWithValue("$c", contoId);
        c.Parameters.AddWithValue("$k", chiaveIdempotenza);
        c.Parameters.AddWithValue("$im", N(imponibile));
        c.Parameters.AddWithValue("$cr", crediti);
        c.Parameters.AddWithValue("$m", motivo);
        c.Parameters.AddWithValue("$q", _clock.Now.ToString("O"));
        c.ExecuteNonQuery();
    }

    /// <summary>Fatture rimaste da emettere a mano.</summary>
    public IReadOnlyList<FatturaSospesa> Sospese(bool soloAperte = true) => _store.InLettura(cn =>
    {
        var lista = new List<FatturaSospesa>();
        using var c = cn.CreateCommand();
        // Without the filter, resolved suspensions are listed too; ordering compares the stored
        // "O" text of creata_il.
        c.CommandText = "SELECT sospesa_id,conto_id,chiave_idempotenza,imponibile,crediti,motivo,creata_il,risolta_il FROM fatture_sospese "
                      + (soloAperte ? "WHERE risolta_il IS NULL " : "")
                      + "ORDER BY creata_il;";
        using var r = c.ExecuteReader();
        // A NULL risolta_il reads back as a null timestamp; amounts parse with the invariant
        // culture, matching N.
        while (r.Read())
            lista.Add(new FatturaSospesa(
                r.GetString(0), r.GetString(1), r.GetString(2),
                decimal.Parse(r.GetString(3), System.Globalization.CultureInfo.InvariantCulture),
                r.GetInt32(4), r.GetString(5),
                DateTimeOffset.Parse(r.GetString(6)),
                r.IsDBNull(7) ? null : DateTimeOffset.Parse(r.GetString(7))));
        return lista;
    });

    /// <summary>Fattura emessa per una chiave di idempotenza.</summary>
    public Fattura? PerChiave(string chiave) => _store.InLettura(cn => PerChiave(cn, null, chiave));

    /// <summary>Fattura emessa per una chiave, leggendo dentro una transazione già aperta.</summary>
    public Fattura? PerChiaveIn(SqliteConnection cn, SqliteTransaction tx, string chiave) => PerChiave(cn, tx, chiave);

    /// <summary>
    /// Trova una fattura emessa per numero di documento.
    /// </summary>
    public Fattura? PerNumero(string numeroDocumento) => _store.InLettura(cn =>
    {
        using var c = cn.CreateCommand();
        // The match is exact, so the lookup needs the padded form, such as ".../000007" rather
        // than ".../7".
        c.CommandText = """
            SELECT fattura_id,anno,numero,numero_documento,conto_id,chiave_idempotenza,data,descrizione,crediti,
                   imponibile,aliquota,imposta,totale,natura,riferimento_normativo,annotazione,
                   azienda_json,cliente_json,note,creata_il
            FROM fatture WHERE numero_documento=$n;
            """;
        c.Parameters.AddWithValue("$n", numeroDocumento);
        using var r = c.ExecuteReader();
        return r.Read() ? Leggi(r) : null;
    });

    public IReadOnlyList<Fattura> Elenco(string? contoId = null, int quante = 50) => _store.InLettura(cn =>
    {
        var lista = new List<Fattura>();
        using var c = cn.CreateCommand();
        // A null contoId covers every account; both branches list newest first, by year and then
        // by number.
        c.CommandText = contoId == null
            ? """
              SELECT fattura_id,anno,numero,numero_documento,conto_id,chiave_idempotenza,data,descrizione,crediti,
                     imponibile,aliquota,imposta,totale,natura,riferimento_normativo,annotazione,
                     azienda_json,cliente_json,note,creata_il
              FROM fatture ORDER BY anno DESC, numero DESC LIMIT $q;
              """
            : """
              SELECT fattura_id,anno,numero,numero_documento,conto_id,chiave_idempotenza,data,descrizione,crediti,
                     imponibile,aliquota,imposta,totale,natura,riferimento_normativo,annotazione,
                     azienda_json,cliente_json,note,creata_il
              FROM fatture WHERE conto_id=$c ORDER BY anno DESC, numero DESC LIMIT $q;
              """;
        if (contoId != null) c.Parameters.AddWithValue("$c", contoId);
        // The limit is clamped, so 0 returns at most one invoice and 5000 returns at most 1000.
        c.Parameters.AddWithValue("$q", Math.Clamp(quante, 1, 1000));
        using var r = c.ExecuteReader();
        while (r.Read()) lista.Add(Leggi(r));
        return lista;
    });

    /// <summary>
    /// The unique index on chiave_idempotenza means at most one row can match; tx is null for reads
    /// outside a transaction.
    /// </summary>
    private static Fattura? PerChiave(SqliteConnection cn, SqliteTransaction? tx, string chiave)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
            SELECT fattura_id,anno,numero,numero_documento,conto_id,chiave_idempotenza,data,descrizione,crediti,
                   imponibile,aliquota,imposta,totale,natura,riferimento_normativo,annotazione,
                   azienda_json,cliente_json,note,creata_il
            FROM fatture WHERE chiave_idempotenza=$k;
            """;
        c.Parameters.AddWithValue("$k", chiave);
        using var r = c.ExecuteReader();
        return r.Read() ? Leggi(r) : null;
    }

    /// <summary>
    /// Column indexes follow the SELECT lists above, so a change to their order must be mirrored
    /// here. NULL columns map to null, and the company and customer come back from their JSON text.
    /// </summary>
    private static Fattura Leggi(SqliteDataReader r) => new(
        r.GetString(0), r.GetInt32(1), r.GetInt32(2), r.GetString(3), r.GetString(4), r.GetString(5),
        DateTimeOffset.Parse(r.GetString(6)), r.GetString(7), r.GetInt32(8),
        decimal.Parse(r.GetString(9), System.Globalization.CultureInfo.InvariantCulture),
        decimal.Parse(r.GetString(10), System.Globalization.CultureInfo.InvariantCulture),
        decimal.Parse(r.GetString(11), System.Globalization.CultureInfo.InvariantCulture),
        decimal.Parse(r.GetString(12), System.Globalization.CultureInfo.InvariantCulture),
        r.IsDBNull(13) ? null : r.GetString(13),
        r.IsDBNull(14) ? null : r.GetString(14),
        r.IsDBNull(15) ? null : r.GetString(15),
        Anagrafiche.Da<DatiAzienda>(r.GetString(16)), Anagrafiche.Da<DatiCliente>(r.GetString(17)),
        r.IsDBNull(18) ? null : r.GetString(18), DateTimeOffset.Parse(r.GetString(19)));
}
