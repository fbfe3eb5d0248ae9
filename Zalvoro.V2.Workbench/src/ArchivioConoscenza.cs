/*
 * Keeps the local side of knowledge sharing in the store's conoscenza_* tables: draft lessons per
 * project, recorded corrections, and a queue of entries for automatic sending. Writes go through
 * store.InTransazione and lists through store.InLettura. Esegui runs parameterised statements on
 * the given transaction, and LeggiBozze turns rows back into records. Inserts use ON CONFLICT ...
 * DO NOTHING, so saving the same item again keeps the stored copy instead of adding another.
 * Queuing depends on the conoscenza_scelta row with id 1.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// La parte locale della conoscenza sulle tabelle conoscenza_* del banco: le bozze di una
/// commessa, le correzioni verificate, e la coda delle schede per l'invio automatico (che parte
/// solo con una partecipazione attiva). La parte del portale è ConoscenzaStore del motore.
/// </summary>
public sealed class ArchivioConoscenza(ZalvoroStore store)
{
    public BozzaConoscenza SalvaBozza(string progetto, LezioneTecnica lezione, string provaLocale, DateTimeOffset ora)
    {
        // The fingerprint identifies the lesson within a project: saving the same lesson twice
        // hits the (progetto_id, impronta) conflict, and the first row keeps its id and creation
        // time.
        var impronta = lezione.Impronta();
        return store.InTransazione((cn, tx) =>
        {
            Esegui(cn, tx, """
                INSERT INTO conoscenza_bozze (id, progetto_id, lezione, impronta, prova_locale, creata_il, contributo_id)
                VALUES ($id, $p, $l, $i, $prova, $ora, NULL) ON CONFLICT(progetto_id, impronta) DO NOTHING;
                """, ("$id", Guid.NewGuid().ToString("N")), ("$p", progetto), ("$l", JsonSerializer.Serialize(lezione, JsonOpts.Default)),
                ("$i", impronta), ("$prova", provaLocale), ("$ora", ora.ToString("O")));
            // Reading back inside the same transaction returns the stored row, whether it was just
            // inserted or was already there; Single relies on the conflict target allowing one row
            // per project and fingerprint.
            return LeggiBozze(cn, tx, "progetto_id=$p AND impronta=$i", ("$p", progetto), ("$i", impronta)).Single();
        });
    }

    public IReadOnlyList<BozzaConoscenza> Bozze(string progetto) =>
        store.InLettura(cn => LeggiBozze(cn, null, "progetto_id=$p", ("$p", progetto)));

    /// <summary>
    /// Matches on both project and id, so an id belonging to another project changes nothing.
    /// </summary>
    public void SegnaInvio(string progetto, string id, string contributoId) => store.InTransazione((cn, tx) =>
        Esegui(cn, tx, "UPDATE conoscenza_bozze SET contributo_id=$c WHERE progetto_id=$p AND id=$id;",
            ("$c", contributoId), ("$p", progetto), ("$id", id)));

    /// <summary>Mette la scheda in coda per l'invio automatico; falso se la partecipazione non è attiva.</summary>
    public bool Accoda(BozzaConoscenza bozza, EsperienzaTecnica esperienza, DateTimeOffset ora) => store.InTransazione((cn, tx) =>
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT adesione_id FROM conoscenza_scelta WHERE id=1 AND attiva=1;";
        // A missing row, an inactive one, a non-text value or an empty id all mean no active
        // participation, and nothing is queued.
        if (c.ExecuteScalar() is not string adesione || adesione.Length == 0) return false;
        // Each draft is queued at most once: a repeat hits the bozza_id conflict, leaves the
        // existing entry and its state untouched, and still returns true. New entries start as
        // 'attesa' with riprova_il set to now.
        Esegui(cn, tx, """
            INSERT INTO conoscenza_coda (bozza_id, adesione_id, esperienza, stato, riprova_il, nota)
            VALUES ($b, $a, $e, 'attesa', $ora, NULL) ON CONFLICT(bozza_id) DO NOTHING;
            """, ("$b", bozza.Id), ("$a", adesione), ("$e", JsonSerializer.Serialize(esperienza, JsonOpts.Default)), ("$ora", ora.ToString("O")));
        return true;
    });

    public IReadOnlyList<CorrezioneLocale> Correzioni(string progetto) => store.InLettura(cn =>
    {
        using var c = cn.CreateCommand();
        c.CommandText = """
            SELECT id, progetto_id, task_id, dettagli, prodotto, versione, provenienza, stato, motivo, bozza_id
            FROM conoscenza_correzioni WHERE progetto_id=$p ORDER BY creata_il DESC, rowid DESC;
            """;
        c.Parameters.AddWithValue("$p", progetto);
        using var r = c.ExecuteReader();
        var l = new List<CorrezioneLocale>();
        while (r.Read())
            l.Add(new CorrezioneLocale(r.GetString(0), r.GetString(1), r.GetString(2),
                JsonSerializer.Deserialize<CorrezioneTecnica>(r.GetString(3), JsonOpts.Default)!, r.GetString(4), r.GetString(5),
                r.GetString(6), r.GetString(7), r.GetString(8), r.IsDBNull(9) ? null! : r.GetString(9)));
        return (IReadOnlyList<CorrezioneLocale>)l;
    });

    /// <summary>Registra una correzione; la stessa (stessa attività, stessa impronta) resta una sola.</summary>
    public CorrezioneLocale SalvaCorrezione(CorrezioneLocale c, DateTimeOffset ora)
    {
        var dettagli = JsonSerializer.Serialize(c.Dettagli, JsonOpts.Default);
        // The fingerprint is the lowercase SHA-256 hex of the serialized details, product, version
        // and origin joined with newlines. Stato, Motivo and BozzaId are left out, so resaving a
        // correction that differs only in those keeps the stored row as it was.
        var impronta = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", dettagli, c.Prodotto, c.Versione, c.Provenienza)))).ToLowerInvariant();
        store.InTransazione((cn, tx) => Esegui(cn, tx, """
            INSERT INTO conoscenza_correzioni (id, progetto_id, task_id, dettagli, prodotto, versione, provenienza, stato, motivo, bozza_id, impronta, creata_il)
            VALUES ($id, $p, $t, $d, $prod, $v, $prov, $s, $m, $b, $i, $ora) ON CONFLICT(progetto_id, task_id, impronta) DO NOTHING;
            """, ("$id", c.Id), ("$p", c.ProgettoId), ("$t", c.TaskId), ("$d", dettagli), ("$prod", c.Prodotto), ("$v", c.Versione),
            ("$prov", c.Provenienza), ("$s", c.Stato), ("$m", c.Motivo), ("$b", c.BozzaId), ("$i", impronta), ("$ora", ora.ToString("O"))));
        // Rereads the project's corrections and returns the newest one matching task, origin,
        // details, product and version, which after a conflict is the earlier row; if none
        // compares equal, the argument itself is returned.
        return Correzioni(c.ProgettoId).FirstOrDefault(x => x.TaskId == c.TaskId && x.Provenienza == c.Provenienza
            && x.Dettagli == c.Dettagli && x.Prodotto == c.Prodotto && x.Versione == c.Versione) ?? c;
    }

    private static List<BozzaConoscenza> LeggiBozze(SqliteConnection cn, SqliteTransaction? tx, string dove, params (string, object)[] valori)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        // The dove text is appended to the query as is, so callers pass conditions that refer to
        // parameters bound from valori.
        c.CommandText = "SELECT id, progetto_id, lezione, impronta, prova_locale, creata_il, contributo_id FROM conoscenza_bozze WHERE "
                        + dove + " ORDER BY creata_il DESC, rowid DESC;";
        foreach (var (n, v) in valori) c.Parameters.AddWithValue(n, v);
        using var r = c.ExecuteReader();
        var l = new List<BozzaConoscenza>();
        while (r.Read())
            l.Add(new BozzaConoscenza(r.GetString(0), r.GetString(1), JsonSerializer.Deserialize<LezioneTecnica>(r.GetString(2), JsonOpts.Default)!,
                r.GetString(3), r.GetString(4), DateTimeOffset.Parse(r.GetString(5)), r.IsDBNull(6) ? null! : r.GetString(6)));
        return l;
    }

    /// <summary>
    /// Null values are bound as DBNull so that SQL NULL is written; the result is the affected row
    /// count.
    /// </summary>
    internal static int Esegui(SqliteConnection cn, SqliteTransaction tx, string sql, params (string Nome, object? Valore)[] valori)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = sql;
        foreach (var (n, v) in valori) c.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return c.ExecuteNonQuery();
    }
}
