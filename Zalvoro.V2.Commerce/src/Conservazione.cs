/*
 * Deletes rows past a retention limit from the download, trial and session tables and writes an
 * audit row for each category into conservazione_registro. Esegui computes every limit from one
 * clock reading. It runs the three cleanups, each through its own InTransazione call, and then
 * passes each result to Registra. Registra can also record cleanups done elsewhere. Registro reads
 * the audit rows back, newest first. Rows are always read fully before any DELETE runs, and dates
 * are stored as UTC round-trip text.
 */
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>Una riga del registro conservazione (<c>N</c>).</summary>
public sealed record RigaConservazione(long N, DateTimeOffset EseguitaIl, string Categoria, DateTimeOffset Limite, int Righe, string Nota);
/// <summary>Una voce di pulizia eseguita.</summary>
public sealed record PuliziaConservazione(string Categoria, DateTimeOffset Limite, int Righe, string Nota = "");

/// <summary>
/// La conservazione per gestore: periodi di conservazione <em>diversi per categoria</em>. <b>La cancellazione è verificabile</b>:
/// si registra quel che è stato rimosso, con il limite e quando. Categorie previste:
/// scaricamenti (24 mesi), prove (36 mesi), sessioni (90 giorni), registro-ponte (12 mesi).
/// </summary>
public sealed class Conservazione
{
    private readonly ZalvoroStore _store;
    private readonly IClock _clock;
    public const string Scaricamenti = "scaricamenti";
    public const string Prove = "prove";
    public const string Sessioni = "sessioni";
    public const string RegistroPonte = "registro-ponte";

    public const int MesiScaricamenti = 24;
    public const int MesiProve = 36;
    public const int MesiRegistroPonte = 12;
    public const int GiorniSessioni = 90;

    public Conservazione(ZalvoroStore store, IClock clock) { _store = store; _clock = clock; }

    /// <summary>Esegue la pulizia di tutte le categorie e registra ogni esecuzione.</summary>
    public IReadOnlyList<PuliziaConservazione> Esegui()
    {
        // Reading the clock once gives all three limits the same base instant. For example,
        // downloads older than now minus 24 months go, and sessions that ended before now minus 90
        // days go.
        var ora = _clock.Now;
        var esiti = new List<PuliziaConservazione>
        {
            PulisciScaricamenti(ora.AddMonths(-MesiScaricamenti)),
            PulisciProve(ora.AddMonths(-MesiProve)),
            PulisciSessioni(ora.AddDays(-GiorniSessioni)),
        };
        // Logging starts only after all three cleanups have returned, and each audit row goes
        // through its own Registra call.
        foreach (var e in esiti) Registra(e);
        return esiti;
    }

    /// <summary>Registra il risultato di una pulizia (anche fatta da fuori, es. il registro del ponte) perché sia <em>verificabile</em>.</summary>
    public void Registra(PuliziaConservazione e) => _store.InTransazione((cn, tx) =>
    {
        using var cmd = cn.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO conservazione_registro (eseguita_il, categoria, limite, righe, nota)
            VALUES ($q, $c, $l, $r, $n);
            """;
        // The logged execution time is read again here, so it can be slightly later than the
        // instant used to compute the limits.
        cmd.Parameters.AddWithValue("$q", Iso(_clock.Now));
        cmd.Parameters.AddWithValue("$c", e.Categoria);
        cmd.Parameters.AddWithValue("$l", Iso(e.Limite));
        cmd.Parameters.AddWithValue("$r", e.Righe);
        cmd.Parameters.AddWithValue("$n", e.Nota);
        return cmd.ExecuteNonQuery();
    });

    /// <summary>Il registro delle pulizie (<c>N</c>), dalla più recente.</summary>
    public IReadOnlyList<RigaConservazione> Registro(int quante = 200) => _store.InLettura(cn =>
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT n, eseguita_il, categoria, limite, righe, nota FROM conservazione_registro ORDER BY n DESC LIMIT $q;";
        // Clamping keeps the LIMIT between 1 and 5000: a request of 0 or less reads 1 row, and
        // 10000 reads 5000.
        cmd.Parameters.AddWithValue("$q", Math.Clamp(quante, 1, 5000));
        using var r = cmd.ExecuteReader();
        var elenco = new List<RigaConservazione>();
        while (r.Read())
        {
            elenco.Add(new(
                r.GetInt64(0),
                Data(r.GetString(1)).Value,
                r.GetString(2),
                Data(r.GetString(3)).Value,
                r.GetInt32(4),
                r.GetString(5)));
        }
        return elenco;
    });

    private PuliziaConservazione PulisciScaricamenti(DateTimeOffset limite) =>
        _store.InTransazione((cn, tx) =>
        {
            // A row whose date is empty or unparseable makes Data return null, so the filter keeps
            // it. The key n keeps its original type as an object and goes straight into the $k
            // parameter.
            var ids = Righe(cn, tx, "SELECT n, quando FROM download_registro;")
                .Where(x => Data(x.Quando) is { } d && d < limite).Select(x => x.Chiave).ToList();
            // Each expired row is deleted with its own DELETE inside the shared transaction.
            foreach (var k in ids) Esegui(cn, tx, "DELETE FROM download_registro WHERE n=$k;", k);
            return new PuliziaConservazione(Scaricamenti, limite, ids.Count);
        });

    private PuliziaConservazione PulisciProve(DateTimeOffset limite) =>
        _store.InTransazione((cn, tx) =>
        {
            // Trials are keyed by licenza_id and aged by creata_il.
            var ids = Righe(cn, tx, "SELECT licenza_id, creata_il FROM prove_zalvoro;")
                .Where(x => Data(x.Quando) is { } d && d < limite).Select(x => x.Chiave).ToList();
            foreach (var id in ids)
            {
                // La prova scaduta decade: via l'attivazione e i moduli, poi la prova (solo se prova=1).
                Esegui(cn, tx, "DELETE FROM attivazioni WHERE licenza_id=$k AND licenza_id IN (SELECT licenza_id FROM licenze WHERE prova=1);", id);
                Esegui(cn, tx, "DELETE FROM moduli_licenza WHERE licenza_id=$k AND licenza_id IN (SELECT licenza_id FROM licenze WHERE prova=1);", id);
                Esegui(cn, tx, "DELETE FROM avvisi_email WHERE riferimento=$k AND tipo='prova-in-scadenza';", id);
                Esegui(cn, tx, "DELETE FROM prove_zalvoro WHERE licenza_id=$k;", id);
                // The licence row is removed last because the two DELETEs above find their rows
                // through the prova=1 subquery on licenze. Deleting it earlier would leave
                // activations and modules behind. The prove_zalvoro row goes whatever the prova
                // flag is.
                Esegui(cn, tx, "DELETE FROM licenze WHERE licenza_id=$k AND prova=1;", id);
            }
            // The count is the number of expired trials, not the number of rows removed from the
            // related tables. The note is filled in only when at least one trial went.
            return new PuliziaConservazione(Prove, limite, ids.Count,
                ids.Count > 0 ? "con la licenza di prova, i moduli e l'attivazione (codice macchina)" : "");
        });

    private PuliziaConservazione PulisciSessioni(DateTimeOffset limite) =>
        _store.InTransazione((cn, tx) =>
        {
            // Si tocca ciò che è finito davvero: la sessione ancora valida non si strappa.
            var scadute = new List<string>();
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT impronta_gettone, scade_il, chiusa_il FROM sessioni;";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var scade = Data(r.GetString(1));
                    var chiusa = r.IsDBNull(2) ? (DateTimeOffset?)null : Data(r.GetString(2));
                    // The session ends at the earlier of its close and expiry times. If it expires
                    // on day 100 but was closed on day 10, it ends on day 10. A missing close time
                    // uses expiry, and a missing expiry uses the close time.
                    var fine = chiusa is { } c && (scade is null || c < scade.Value) ? chiusa : scade;
                    // When neither date is known, fine is null and the session is kept.
                    if (fine is { } f && f < limite) scadute.Add(r.GetString(0));
                }
            }
            // The DELETEs run after the reader's using block has disposed it.
            foreach (var g in scadute) Esegui(cn, tx, "DELETE FROM sessioni WHERE impronta_gettone=$k;", g);
            return new PuliziaConservazione(Sessioni, limite, scadute.Count);
        });

    // Si leggono le righe <em>prima</em> di cancellarle: il lettore è chiuso quando partono le DELETE.
    private static List<(object Chiave, string Quando)> Righe(SqliteConnection cn, SqliteTransaction tx, string sql)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        // A NULL date becomes an empty string, which Data turns into null, so callers keep that
        // row.
        var elenco = new List<(object, string)>();
        while (r.Read()) elenco.Add((r.GetValue(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        return elenco;
    }

    private static void Esegui(SqliteConnection cn, SqliteTransaction tx, string sql, object chiave)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // Every DELETE passed to this helper must name its key $k.
        cmd.Parameters.AddWithValue("$k", chiave);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Writing in UTC with the "O" format gives text that Data parses back to the same instant.
    /// </summary>
    private static string Iso(DateTimeOffset d) => d.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// AssumeUniversal reads text without an offset as UTC. A parse failure gives null instead of
    /// throwing.
    /// </summary>
    private static DateTimeOffset? Data(string testo) =>
        DateTimeOffset.TryParse(testo, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
}
