/*
 * Stores licences in SQLite through a shared store and judges from them whether a product may
 * still be used. Registra validates a licence and then hands it to Scrivi, which upserts the row
 * and rewrites its module list. Leggi and DallaRiga rebuild a licence from the row and its
 * modules, and Tutte loads many at once. Revoca marks a licence as revoked; RiattivaIn clears only
 * a revocation whose reason begins with "sospesa: " and logs that in the table the constructor
 * creates. Stato scores every non-revoked licence of a product with Valuta and returns the best
 * result.
 */
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// L'emissione delle licenze: la metà VENDITORE.
///
/// Qui una licenza si emette, si aggiorna, si revoca, si riattiva se era sospesa, e se ne
/// valuta il diritto d'uso.
/// </summary>
public sealed class Licenze
{
    private readonly ZalvoroStore _store;
    private readonly IClock _clock;

    /// <summary>
    /// Il registro delle riattivazioni è pronto: la sua tabella si crea una volta, alla costruzione.
    /// </summary>
    private readonly bool _registroPronto;

    /// <summary>
    /// Column list shared by Leggi and Tutte; DallaRiga reads these columns by position, so
    /// reordering or inserting a name here shifts every index there.
    /// </summary>
    private const string Colonne = """
        licenza_id, prodotto, intestatario, emessa_il, scade_il, tolleranza_gg,
        verificata_il, verificata_come, revocata_il, motivo_revoca,
        conto_id, postazioni, prova, limite_progetti, edizione, limite_plc, limite_tag
        """;

    public Licenze(ZalvoroStore store, IClock clock)
    {
        _store = store;
        _clock = clock;
        // Construction runs a write transaction, so each new instance issues the CREATE
        // statements; IF NOT EXISTS makes every run after the first leave the table and index as
        // they are.
        _registroPronto = PreparaRegistro(_store);
    }

    private static bool PreparaRegistro(ZalvoroStore store)
    {
        // The table and its index are created in one transaction, and the lambda's true becomes
        // the stored result.
        return store.InTransazione((cn, tx) =>
        {
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            c.CommandText = """
                CREATE TABLE IF NOT EXISTS licenze_riattivazioni (
                    n              INTEGER PRIMARY KEY AUTOINCREMENT,
                    licenza_id     TEXT NOT NULL,
                    riattivata_il  TEXT NOT NULL,
                    -- Chi: «contestazione dp_… respinta», l'email del titolare, la riga di comando.
                    da             TEXT NOT NULL,
                    sospesa_dal    TEXT NOT NULL,
                    motivo_sospensione TEXT NOT NULL,
                    nota           TEXT NOT NULL);
                CREATE INDEX IF NOT EXISTS ix_licenze_riattivazioni_licenza ON licenze_riattivazioni(licenza_id);
                """;
            c.ExecuteNonQuery();
            return true;
        });
    }

    /// <summary>Rimette in corsa una licenza sospesa, e ne lascia il segno.</summary>
    /// <param name="soloSeMotivo">Se dato, si riattiva SOLO una sospensione con questo motivo.</param>
    internal static bool RiattivaIn(SqliteConnection cn, SqliteTransaction tx, string licenzaId, string? soloSeMotivo, string da, string nota, DateTimeOffset adesso)
    {
        // Takes the caller's connection and transaction, so the read, the update and the log
        // insert commit or roll back together with whatever else the caller does in that
        // transaction.
        string motivo;
        string revocata;
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT revocata_il, motivo_revoca FROM licenze WHERE licenza_id=$l;";
            cmd.Parameters.AddWithValue("$l", licenzaId);
            using var r = cmd.ExecuteReader();
            // An unknown licence id is not an error here: the caller just gets false and nothing
            // is written.
            if (!r.Read())
            {
                return false;
            }
            revocata = r.GetString(0);
            motivo = r.GetString(1);
        }

        // Una revoca è definitiva: si riapre solo una SOSPENSIONE.
        if (revocata.Length == 0 || !motivo.StartsWith("sospesa: ", StringComparison.Ordinal))
        {
            return false;
        }
        // With soloSeMotivo set, the stored reason must match it exactly; for example, a licence
        // suspended with a different "sospesa: …" reason stays suspended.
        if (soloSeMotivo is not null && motivo != soloSeMotivo)
        {
            return false;
        }

        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The WHERE repeats the conditions just checked, so the row changes only if it is
            // still revoked with the same reason inside this transaction; any other count than one
            // returns false before anything is logged.
            cmd.CommandText = "UPDATE licenze SET revocata_il='', motivo_revoca='' WHERE licenza_id=$l AND revocata_il<>'' AND motivo_revoca=$m;";
            cmd.Parameters.AddWithValue("$l", licenzaId);
            cmd.Parameters.AddWithValue("$m", motivo);
            if (cmd.ExecuteNonQuery() != 1)
            {
                return false;
            }
        }
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO licenze_riattivazioni (licenza_id, riattivata_il, da, sospesa_dal, motivo_sospensione, nota)
                VALUES ($l, $q, $d, $s, $m, $n);
                """;
            cmd.Parameters.AddWithValue("$l", licenzaId);
            // sospesa_dal receives the revocation timestamp read above, so the log keeps when the
            // suspension began even though the licence row has just been cleared.
            cmd.Parameters.AddWithValue("$q", adesso.ToString("O"));
            cmd.Parameters.AddWithValue("$d", da);
            cmd.Parameters.AddWithValue("$s", revocata);
            cmd.Parameters.AddWithValue("$m", motivo);
            cmd.Parameters.AddWithValue("$n", nota);
            cmd.ExecuteNonQuery();
        }
        return true;
    }

    /// <summary>Le riattivazioni avvenute, dalla più recente: chi ha rimesso in piedi una
    /// licenza, e quando.</summary>
    public IReadOnlyList<RiattivazioneRegistrata> Riattivazioni(int quante = 100)
    {
        return _store.InLettura(cn =>
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT licenza_id, riattivata_il, da, sospesa_dal, motivo_sospensione, nota FROM licenze_riattivazioni ORDER BY n DESC LIMIT $q;";
            // The limit is clamped, so 0 or a negative number asks for one row and 5000 asks for
            // 1000; ordering by the autoincrement n gives the latest reactivations first.
            cmd.Parameters.AddWithValue("$q", Math.Clamp(quante, 1, 1000));
            var fuori = new List<RiattivazioneRegistrata>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Both timestamps are parsed back from the "O" round-trip text written by
                // RiattivaIn.
                fuori.Add(new RiattivazioneRegistrata(
                    r.GetString(0), DateTimeOffset.Parse(r.GetString(1)),
                    r.GetString(2), DateTimeOffset.Parse(r.GetString(3)),
                    r.GetString(4), r.GetString(5)));
            }
            return fuori;
        });
    }

    /// <summary>Emette una licenza e la scrive qui; una licenza già emessa si aggiorna.</summary>
    public Licenza Registra(Licenza l)
    {
        // Project limits belong only to trials: a paid licence with LimiteProgetti 3 is rejected
        // before the store is touched.
        if (!l.Prova && l.LimiteProgetti != 0)
        {
            throw new ArgumentException(
                "Un limite di progetti vale solo per una prova di Zalvoro: una licenza pagata non ne porta.");
        }

        // Any non-empty edition must be recognised by Licenza as Touch or Scatola; an empty
        // edition skips every edition rule below.
        if (l.Edizione.Length > 0 && !l.Touch && !l.Scatola)
        {
            throw new ArgumentException(
                $"Edizione «{l.Edizione}» sconosciuta: le edizioni sono «touch» e «scatola», di Quaravia.");
        }
        if (l.Touch && !string.Equals(l.Prodotto, "Quaravia", StringComparison.Ordinal))
        {
            throw new ArgumentException("L'edizione touch è di Quaravia: una licenza di Zalvoro non la porta.");
        }
        if (l.Touch && l.Prova)
        {
            throw new ArgumentException("Una prova non è una licenza touch.");
        }

        // La coppia SENZA la quale una licenza touch non funziona: un'edizione senza limiti
        // sarebbe «aperta» — e allora tanto varrebbe emetterne una di quelle che ci sono.
        if (l.Touch ? (l.LimitePlc <= 0 || l.LimiteTag <= 0) : (l.LimitePlc != 0 || l.LimiteTag != 0))
        {
            // Touch needs both limits above zero, and every other licence needs both at zero; for
            // example, touch with LimitePlc 5 and LimiteTag 0 is refused, and so is a non-touch
            // licence with LimiteTag 10.
            throw new ArgumentException(l.Touch
                ? "Una licenza touch porta i suoi limiti di PLC e di tag: senza, Quaravia non la userebbe."
                : "I limiti di PLC e di tag valgono solo per l'edizione touch di Quaravia.");
        }

        if (l.Scatola && !string.Equals(l.Prodotto, "Quaravia", StringComparison.Ordinal))
        {
            throw new ArgumentException("L'edizione della scatola è di Quaravia: una licenza di Zalvoro non la porta.");
        }
        if (l.Scatola && l.Prova)
        {
            throw new ArgumentException("Una prova non è una licenza della scatola.");
        }
        // A scatola licence must carry an expiry date; Valuta treats a licence without one as
        // valid forever.
        if (l.Scatola && l.ScadeIl is null)
        {
            throw new ArgumentException(
                "La licenza della scatola scade: è annuale, e senza scadenza Quaravia non la userebbe.");
        }
        // The module name is matched case-insensitively, so "Teleassistenza" also satisfies this
        // rule.
        if (l.Scatola && !l.Moduli.Contains("teleassistenza", StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "La licenza della scatola porta il modulo «teleassistenza»: senza, Quaravia non la userebbe.");
        }

        // Reading the existing row and writing the new one share a single transaction, so the
        // immutability checks and the upsert see the same data.
        _store.InTransazione((cn, tx) =>
        {
            // Without an existing row none of the checks below apply and the licence is inserted
            // as new.
            var gia = Leggi(cn, tx, l.LicenzaId);
            if (gia is not null)
            {
                // Una prova si crea e si lascia: non la si cambia in una licenza pagata da qui —
                // se uno chiede, si emette la licenza vera e si revoca la prova.
                if (gia.Prova)
                {
                    throw new LicenzaNonModificabile(
                        "Questa è una prova: non si modifica. Per dare a questo cliente una licenza, emettine una nuova.");
                }
                if (l.Prova)
                {
                    throw new LicenzaNonModificabile(
                        "Questa è una licenza pagata: non diventa una prova. Una prova si attiva dall'area riservata del cliente.");
                }
                // L'edizione non cambia dopo l'emissione: un'edizione diversa è un'altra licenza.
                // I limiti neppure.
                if (gia.Edizione != l.Edizione
                    || gia.LimitePlc != l.LimitePlc || gia.LimiteTag != l.LimiteTag)
                {
                    // The message depends on the stored licence's edition, not the new one.
                    throw new LicenzaNonModificabile(gia.Touch
                        ? "Questa è una licenza Quaravia touch: l'edizione e i limiti non cambiano. Per Quaravia completo emettine una nuova."
                        : gia.Scatola
                            ? "Questa è la licenza della scatola di teleassistenza: l'edizione non cambia. Per Quaravia completo emettine una nuova."
                            : "L'edizione di una licenza non cambia: per un'altra edizione emettine una nuova.");
                }
            }
            // An update keeps revocata_il and motivo_revoca as they are, so registering a revoked
            // licence again does not lift the revocation.
            Scrivi(cn, tx, l);
            return true;
        });

        return l;
    }

    internal static void Scrivi(SqliteConnection cn, SqliteTransaction tx, Licenza l)
    {
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            // On conflict only the owner, dates, verification, account and seats are replaced;
            // issue date, trial flag, edition and limits keep their first values, and the
            // revocation columns are never touched by an update.
            cmd.CommandText = """
                INSERT INTO licenze
                    (licenza_id, prodotto, intestatario, emessa_il, scade_il, tolleranza_gg,
                     verificata_il, verificata_come, revocata_il, motivo_revoca, note,
                     conto_id, postazioni, prova, limite_progetti, edizione, limite_plc, limite_tag)
                VALUES ($i, $p, $t, $e, $s, $g, $v, $c, '', '', '', $n, $z, $pr, $lp, $ed, $lplc, $ltag)
                ON CONFLICT(licenza_id) DO UPDATE SET
                    prodotto = excluded.prodotto,
                    intestatario = excluded.intestatario,
                    scade_il = excluded.scade_il,
                    tolleranza_gg = excluded.tolleranza_gg,
                    verificata_il = excluded.verificata_il,
                    verificata_come = excluded.verificata_come,
                    conto_id = excluded.conto_id,
                    postazioni = excluded.postazioni;
                """;
            cmd.Parameters.AddWithValue("$i", l.LicenzaId);
            cmd.Parameters.AddWithValue("$p", l.Prodotto);
            cmd.Parameters.AddWithValue("$t", l.Intestatario);
            cmd.Parameters.AddWithValue("$e", l.EmessaIl.ToString("O"));
            // A missing expiry or verification is stored as empty text, which Data turns back into
            // null on reading.
            cmd.Parameters.AddWithValue("$s", l.ScadeIl?.ToString("O") ?? "");
            cmd.Parameters.AddWithValue("$g", l.TolleranzaGiorni);
            cmd.Parameters.AddWithValue("$v", l.VerificataIl?.ToString("O") ?? "");
            cmd.Parameters.AddWithValue("$c", l.VerificataCome);
            cmd.Parameters.AddWithValue("$n", l.ContoId);
            // Seats are stored as at least 1 and the limits as at least 0; for example, Postazioni
            // 0 is saved as 1 and LimitePlc -2 as 0.
            cmd.Parameters.AddWithValue("$z", Math.Max(1, l.Postazioni));
            cmd.Parameters.AddWithValue("$pr", l.Prova ? 1 : 0);
            cmd.Parameters.AddWithValue("$lp", Math.Max(0, l.LimiteProgetti));
            cmd.Parameters.AddWithValue("$ed", l.Edizione);
            cmd.Parameters.AddWithValue("$lplc", Math.Max(0, l.LimitePlc));
            cmd.Parameters.AddWithValue("$ltag", Math.Max(0, l.LimiteTag));
            cmd.ExecuteNonQuery();

            // The module list is replaced as a whole: old rows are deleted and the current ones
            // inserted, so a module dropped from l.Moduli disappears.
            using var pulisci = cn.CreateCommand();
            pulisci.Transaction = tx;
            pulisci.CommandText = "DELETE FROM moduli_licenza WHERE licenza_id = $i;";
            pulisci.Parameters.AddWithValue("$i", l.LicenzaId);
            pulisci.ExecuteNonQuery();

            foreach (var modulo in l.Moduli)
            {
                using var ins = cn.CreateCommand();
                ins.Transaction = tx;
                // OR IGNORE skips any insert the table rejects as a conflict instead of failing
                // the whole transaction.
                ins.CommandText = "INSERT OR IGNORE INTO moduli_licenza (licenza_id, modulo) VALUES ($i, $m);";
                ins.Parameters.AddWithValue("$i", l.LicenzaId);
                ins.Parameters.AddWithValue("$m", modulo);
                ins.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// The transaction may be null, in which case both queries run outside one; Registra passes its
    /// own so it sees its own writes.
    /// </summary>
    internal static Licenza? Leggi(SqliteConnection cn, SqliteTransaction? tx, string licenzaId)
    {
        Licenza? fuori;
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = $"SELECT {Colonne} FROM licenze WHERE licenza_id = $i;";
            cmd.Parameters.AddWithValue("$i", licenzaId);
            using var r = cmd.ExecuteReader();
            // A missing row returns null before the module query is run.
            fuori = r.Read() ? DallaRiga(r) : null;
        }
        if (fuori is null)
        {
            return null;
        }

        var moduli = new List<string>();
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT modulo FROM moduli_licenza WHERE licenza_id = $i ORDER BY modulo;";
            cmd.Parameters.AddWithValue("$i", licenzaId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                moduli.Add(r.GetString(0));
            }
        }

        // DallaRiga leaves Moduli empty, and here it is replaced with the list sorted by name.
        return fuori with { Moduli = moduli };
    }

    /// <summary>
    /// Columns 0 to 16 follow Colonne in order; the empty array is a placeholder that Leggi and
    /// Tutte replace with the real modules.
    /// </summary>
    private static Licenza DallaRiga(SqliteDataReader r)
    {
        return new Licenza(
            r.GetString(0), r.GetString(1), r.GetString(2),
            DateTimeOffset.Parse(r.GetString(3)), Data(r.GetString(4)), r.GetInt32(5),
            Data(r.GetString(6)), r.GetString(7), Data(r.GetString(8)), r.GetString(9),
            Array.Empty<string>(), r.GetString(10), r.GetInt32(11),
            r.GetInt32(12) != 0, r.GetInt32(13), r.GetString(14),
            r.GetInt32(15), r.GetInt32(16));
    }

    /// <summary>Revoca: la copia resta, così il registro la sa dire invalida.</summary>
    public void Revoca(string licenzaId, string motivo)
    {
        _store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            // Every call overwrites the date and reason, so revoking twice keeps only the last
            // one; an unknown id updates no rows and raises nothing.
            cmd.CommandText = "UPDATE licenze SET revocata_il = $q, motivo_revoca = $m WHERE licenza_id = $i;";
            cmd.Parameters.AddWithValue("$i", licenzaId);
            cmd.Parameters.AddWithValue("$m", motivo);
            cmd.Parameters.AddWithValue("$q", _clock.Now.ToString("O"));
            cmd.ExecuteNonQuery();
            return true;
        });
    }

    public Licenza? PerId(string licenzaId)
    {
        // A plain read with no transaction.
        return _store.InLettura(cn => Leggi(cn, null, licenzaId));
    }

    public IReadOnlyList<Licenza> Tutte(string? prodotto = null)
    {
        var fuori = new List<Licenza>();

        // Le righe escono PRIMA delle letture dei moduli: altrimenti ogni licenza aprirebbe una
        // seconda connessione al database già occupato dalla prima.
        _store.InTransazione((cn, tx) =>
        {
            // Tutte, e NON solo quelle valide OGGI: la scelta la fa il chiamante.
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"""
                SELECT {Colonne}
                FROM licenze
                WHERE ($p = '' OR prodotto = $p)
                ORDER BY emessa_il DESC;
                """;
            // A null product becomes the empty text that makes the WHERE match every product; rows
            // come out newest issue first.
            cmd.Parameters.AddWithValue("$p", prodotto ?? "");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                fuori.Add(DallaRiga(r));
            }
            return true;
        });

        // Each licence then loads its modules in a separate Moduli transaction, one per licence.
        return [.. fuori.Select(l => l with { Moduli = Moduli(l.LicenzaId) })];
    }

    /// <summary>
    /// Same query as the module part of Leggi, but in its own transaction through the store.
    /// </summary>
    private IReadOnlyList<string> Moduli(string licenzaId)
    {
        var fuori = new List<string>();
        _store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT modulo FROM moduli_licenza WHERE licenza_id = $i ORDER BY modulo;";
            cmd.Parameters.AddWithValue("$i", licenzaId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                fuori.Add(r.GetString(0));
            }
            return true;
        });
        return fuori;
    }

    private static DateTimeOffset? Data(string s)
    {
        // Blank or whitespace text stands for a missing date; anything else must parse, or
        // DateTimeOffset.Parse throws.
        return string.IsNullOrWhiteSpace(s) ? null : DateTimeOffset.Parse(s);
    }

    /// <summary>
    /// Lo stato del valore per questo prodotto adesso.
    ///
    /// Ci possono essere più licenze dello stesso prodotto su un'installazione. Tra quelle non
    /// revocate vince la migliore: nessuno perde una funzione perché ne ha un'altra più stretta.
    /// </summary>
    public EsitoDiritto Stato(string prodotto, Diritto quale)
    {
        // A licence counts as revoked whenever its revocation date is set, and that includes
        // suspensions that could later be reactivated.
        var lista = Tutte(prodotto).Where(l => l.RevocataIl is null).ToList();
        if (lista.Count == 0)
        {
            // The table is read a second time only when nothing remains active; revocate[0] is the
            // most recently issued revoked licence because Tutte sorts by emessa_il descending.
            var revocate = Tutte(prodotto).Where(l => l.RevocataIl is not null).ToList();
            if (revocate.Count > 0)
            {
                return new EsitoDiritto(quale, StatoDiritto.Assente,
                    $"La licenza {prodotto} è stata revocata il {revocate[0].RevocataIl:d}: {revocate[0].MotivoRevoca}", "");
            }
            // Having no licence at all gives an unknown result rather than a refusal.
            return EsitoDiritto.Ignoto(quale,
                $"Nessuna licenza {prodotto} registrata su questa installazione: il diritto d'uso non è verificato. "
                + "Il lavoro non viene fermato, ma la verifica manca.");
        }

        // Valid ranks before Warned, which ranks before Expired; OrderBy is stable, so between
        // equal results the most recently issued licence wins.
        return lista.Select(l => (Lic: l, Es: Valuta(l, quale)))
            .OrderBy(x => x.Es.Stato switch
            {
                StatoDiritto.Valido => 0,
                StatoDiritto.InTolleranza => 1,
                StatoDiritto.Scaduto => 2,
                _ => 3,
            })
            .First().Es;
    }

    private EsitoDiritto Valuta(Licenza l, Diritto quale)
    {
        // The module and verification texts are built first because every result below repeats
        // them.
        var moduli = l.Moduli.Count == 0 ? "" : $" Moduli: {string.Join(", ", l.Moduli)}.";
        var verifica = l.VerificataIl is null
            ? " Non è mai stata verificata su questa installazione."
            : $" Verificata il {l.VerificataIl:d}"
              + (l.VerificataCome.Length > 0 ? $" ({l.VerificataCome})." : ".");

        // A licence without an expiry is always Valid, whatever the clock says.
        if (l.ScadeIl is not { } scade)
        {
            return new EsitoDiritto(quale, StatoDiritto.Valido, "",
                $"Licenza {l.Prodotto} senza scadenza, intestata a {l.Intestatario}.{moduli}{verifica}");
        }

        var adesso = _clock.Now;
        // The expiry instant itself still counts as valid.
        if (adesso <= scade)
        {
            return new EsitoDiritto(quale, StatoDiritto.Valido, "",
                $"Licenza {l.Prodotto} valida fino al {scade:d}, intestata a {l.Intestatario}.{moduli}{verifica}");
        }

        // With expiry on day D and 15 days of tolerance the grace ends on D+15: now at D+10 gives
        // Warned, D+16 gives Expired, and a tolerance of 0 leads straight to Expired.
        var fineTol = scade.AddDays(l.TolleranzaGiorni);
        if (adesso <= fineTol)
        {
            return new EsitoDiritto(quale, StatoDiritto.InTolleranza,
                $"La licenza {l.Prodotto} è scaduta il {scade:d}. Si lavora fino al {fineTol:d} grazie al "
                + "periodo di tolleranza: rinnovala prima di allora.",
                $"Intestata a {l.Intestatario}.{moduli}{verifica}");
        }

        // Past the grace period the result is Expired; revocation is never checked here because
        // Stato filters revoked licences out beforehand.
        return new EsitoDiritto(quale, StatoDiritto.Scaduto,
            $"La licenza {l.Prodotto} è scaduta il {scade:d} e anche il periodo di tolleranza "
            + $"({l.TolleranzaGiorni} giorni) è finito. Rinnovala per continuare.",
            $"Intestata a {l.Intestatario}.{moduli}{verifica}");
    }

    /// <summary>Segna la verifica fatta su questa installazione — perché una licenza non
    /// verificata mai è cosa diversa da una verificata una volta.</summary>
    public void SegnaVerificata(string licenzaId, string come)
    {
        _store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            // Each call overwrites the previous verification time and method; an unknown id
            // updates nothing and raises nothing.
            cmd.CommandText = "UPDATE licenze SET verificata_il = $q, verificata_come = $c WHERE licenza_id = $i;";
            cmd.Parameters.AddWithValue("$i", licenzaId);
            cmd.Parameters.AddWithValue("$q", _clock.Now.ToString("O"));
            cmd.Parameters.AddWithValue("$c", come);
            cmd.ExecuteNonQuery();
            return true;
        });
    }
}
