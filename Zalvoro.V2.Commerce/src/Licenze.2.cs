using Microsoft.Data.Sqlite;

using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Le licenze emesse, messe in scadenza e controllate.
///
/// <para>
/// Una licenza scaduta non ferma il lavoro: lo stato avvisa, e il periodo di
/// tolleranza c'è perché un abbonamento scade anche con chi lavora bene.
/// </para>
/// </summary>
public sealed class Licenze
{
    private readonly ZalvoroStore sj;
    private readonly IClock sk;

    private const string Colonne = @"licenza_id, prodotto, intestatario, emessa_il, scade_il, tolleranza_gg,
verificata_il, verificata_come, revocata_il, motivo_revoca,
conto_id, postazioni, prova, limite_progetti, edizione, limite_plc, limite_tag";

    public Licenze(ZalvoroStore store, IClock clock) { 
        sj = store;
        sk = clock; 
    }

    /// <summary>
    /// Registra una licenza. Se c'è già quella con lo stesso identificativo
    /// la aggiorna: una licenza non si duplica.
    /// </summary>
    public Licenza Registra(Licenza l)
    {
        if (!l.Prova && l.LimiteProgetti != 0)
            throw new ArgumentException(
                "Un limite di progetti vale solo per una prova di Zalvoro: una "
              + "licenza pagata non ne porta.");

        // L'edizione dipende dal prodotto: una licenza di Zalvoro non porta
        // edizione Quaravia.
        if (l.Edizione.Length > 0 && !l.Touch && !l.Scatola)
            throw new ArgumentException(
                $"Edizione «{l.Edizione}» sconosciuta: le edizioni sono " +
                "«touch» e «scatola», di Quaravia.");
        if (l.Touch && !string.Equals(l.Prodotto, "Quaravia", StringComparison.Ordinal))
            throw new ArgumentException(
                "L'edizione touch è di Quaravia: una licenza di Zalvoro non la porta.");
        if (l.Touch && l.Prova)
            throw new ArgumentException(
                "Una prova non è una licenza touch.");
        if (l.Touch ? l.LimitePlc <= 0 || l.LimiteTag <= 0 : l.LimitePlc != 0 || l.LimiteTag != 0)
            throw new ArgumentException(l.Touch
                ? "Una licenza touch porta i suoi limiti di PLC e di tag: senza, Quaravia non la userebbe."
                : "I limiti di PLC e di tag valgono solo per l'edizione touch di Quaravia.");

        // L'edizione «scatola»: di Quaravia, con scadenza e con il modulo
        // di teleassistenza.
        if (l.Scatola && !string.Equals(l.Prodotto, "Quaravia", StringComparison.Ordinal))
            throw new ArgumentException(
                "L'edizione della scatola è di Quaravia: una licenza di Zalvoro non la porta.");
        if (l.Scatola && l.Prova)
            throw new ArgumentException("Una prova non è una licenza della scatola.");
        if (l.Scatola && l.ScadeIl is null)
            throw new ArgumentException(
                "La licenza della scatola scade: si vende ad abbonamento annuale, e senza " +
                "scadenza Quaravia non la userebbe.");
        if (l.Scatola && !l.Moduli.Contains("teleassistenza", StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException(
                "La licenza della scatola porta il modulo «teleassistenza»: senza, Quaravia " +
                "non la userebbe.");
        sj.InTransazione(
            (cn, tx) =>
            {
                var esistente = Leggi(cn, tx, l.LicenzaId);
                if (esistente is not null)
                {
                    // Una prova non si cambia mai, e quella pagata non
                    // diventa una prova: le prove arrivano solo dall'area
                    // riservata del cliente.
                    if (esistente.Prova)
                        throw new LicenzaNonModificabile(
                            "Questa è una prova: non si modifica. Per dare a questo " +
                            "cliente una licenza, emettine una nuova.");
                    if (l.Prova)
                        throw new LicenzaNonModificabile(
                            "Questa è una licenza pagata: non diventa una prova. Una prova " +
                            "si attiva dall'area riservata del cliente.");
                    // L'edizione e i limiti non si cambiano: per un'altra
                    // edizione s'emette una licenza nuova.
                    if (esistente.Edizione != l.Edizione ||
                        esistente.LimitePlc != l.LimitePlc ||
                        esistente.LimiteTag != l.LimiteTag)
                        throw new LicenzaNonModificabile(
                            esistente.Touch
                                ? "Questa è una licenza Quaravia touch: l'edizione e i limiti non " +
                                  "cambiano. Per Quaravia completo emettine una nuova."
                                : esistente.Scatola
                                    ? "Questa è la licenza della scatola di teleassistenza: " +
                                      "l'edizione non cambia. Per Quaravia completo emettine una nuova."
                                    : "L'edizione di una licenza non cambia: per un'altra edizione " +
                                      "emettine una nuova.");
                }

                Scrivi(cn, tx, l);
                return true;
            });

        return l;
    }

    /// <summary>
    /// Riscrive una licenza e i suoi moduli. Li stacca e riattacca su ogni
    /// riscrittura: una licenza rinnovata con un modulo in più non li porta
    /// in doppione, e una con un modulo in meno non si trascina dietro quello
    /// tolto.
    /// </summary>
    internal static void Scrivi(SqliteConnection cn, SqliteTransaction tx, Licenza l)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO licenze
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
    postazioni = excluded.postazioni;";
        cmd.Parameters.AddWithValue("$i", l.LicenzaId);
        cmd.Parameters.AddWithValue("$p", l.Prodotto);
        cmd.Parameters.AddWithValue("$t", l.Intestatario);
        cmd.Parameters.AddWithValue("$e", l.EmessaIl.ToString("O"));
        cmd.Parameters.AddWithValue("$s", l.ScadeIl?.ToString("O") ?? "");
        cmd.Parameters.AddWithValue("$g", l.TolleranzaGiorni);
        cmd.Parameters.AddWithValue("$v", l.VerificataIl?.ToString("O") ?? "");
        cmd.Parameters.AddWithValue("$c", l.VerificataCome);
        cmd.Parameters.AddWithValue("$n", l.ContoId);
        cmd.Parameters.AddWithValue("$z", Math.Max(1, l.Postazioni));
        cmd.Parameters.AddWithValue("$pr", l.Prova ? 1 : 0);
        cmd.Parameters.AddWithValue("$lp", Math.Max(0, l.LimiteProgetti));
        cmd.Parameters.AddWithValue("$ed", l.Edizione);
        cmd.Parameters.AddWithValue("$lplc", Math.Max(0, l.LimitePlc));
        cmd.Parameters.AddWithValue("$ltag", Math.Max(0, l.LimiteTag));
        cmd.ExecuteNonQuery();
        // I moduli: si azzerano e si riscrivono, perché la lista può anche
        // restare vuota, e allora non c'è nulla da aggiungere e serve
        // cancellare quelli di una scrittura precedente.
        using (var del = cn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM moduli_licenza WHERE licenza_id = $i;";
            del.Parameters.AddWithValue("$i", l.LicenzaId);
            del.ExecuteNonQuery();
        }
        foreach (var modulo in l.Moduli)
        {
            using var mod = cn.CreateCommand();
            mod.Transaction = tx;
            mod.CommandText = @"INSERT OR IGNORE INTO moduli_licenza (licenza_id, modulo) VALUES ($i, $m);";
            mod.Parameters.AddWithValue("$i", l.LicenzaId);
            mod.Parameters.AddWithValue("$m", modulo);
            mod.ExecuteNonQuery();
        }
    }

    internal static Licenza? Leggi(SqliteConnection cn, SqliteTransaction? tx, string licenzaId)
    {
        Licenza? l;
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"SELECT licenza_id, prodotto, intestatario, emessa_il, scade_il, tolleranza_gg,
verificata_il, verificata_come, revocata_il, motivo_revoca,
conto_id, postazioni, prova, limite_progetti, edizione, limite_plc, limite_tag FROM licenze WHERE licenza_id = $i;";
            cmd.Parameters.AddWithValue("$i", licenzaId);
            using var r = cmd.ExecuteReader();
            l = r.Read() ? DallaRiga(r) : null;
        }

        if (l is null) 
            return null;

        var moduli = new List<string>();
        using var mc = cn.CreateCommand();
        mc.Transaction = tx;
        mc.CommandText = "SELECT modulo FROM moduli_licenza WHERE licenza_id = $i ORDER BY modulo;";
        mc.Parameters.AddWithValue("$i", licenzaId);
        using var mr = mc.ExecuteReader();
        while (mr.Read()) 
            moduli.Add(mr.GetString(0));

        return l with { Moduli = moduli };
    }

    private static Licenza DallaRiga(SqliteDataReader r)
        => new(
            LicenzaId: r.GetString(0),
            Prodotto: r.GetString(1),
            Intestatario: r.GetString(2),
            EmessaIl: DateTimeOffset.Parse(r.GetString(3)),
            ScadeIl: Data(r.GetString(4)),
            TolleranzaGiorni: r.GetInt32(5),
            VerificataIl: Data(r.GetString(6)),
            VerificataCome: r.GetString(7),
            RevocataIl: Data(r.GetString(8)),
            MotivoRevoca: r.GetString(9),
            Moduli: [],
            ContoId: r.GetString(10),
            Postazioni: r.GetInt32(11),
            Prova: r.GetInt32(12) != 0,
            LimiteProgetti: r.GetInt32(13),
            Edizione: r.GetString(14),
            LimitePlc: r.GetInt32(15),
            LimiteTag: r.GetInt32(16));

    /// <summary>
    /// Segna revocata. Con motivo e data: una licenza revocata non è una
    /// licenza cancellata, si dice perché.
    /// </summary>
    public void Revoca(string licenzaId, string motivo)
    {
        sj.InTransazione(
           (cn, tx) =>
           {
               using var cmd = cn.CreateCommand();
               cmd.Transaction = tx;
               cmd.CommandText = @"UPDATE licenze SET revocata_il = $q, motivo_revoca = $m WHERE licenza_id = $i;";
               cmd.Parameters.AddWithValue("$i", licenzaId);
               cmd.Parameters.AddWithValue("$m", motivo);
               cmd.Parameters.AddWithValue("$q", sk.Now.ToString("O"));
               cmd.ExecuteNonQuery(); 
               return true;
           });
    }

    /// <summary>
    /// Una licenza per il suo identificativo, con i moduli che porta; null se
    /// non c'è.
    /// </summary>
    public Licenza? PerId(string licenzaId)
        => sj.InLettura(cn => Leggi(cn, null, licenzaId));

    /// <summary>
    /// Tutte le licenze registrate su questa installazione, nell'ordine più
    /// recente prima.
    /// </summary>
    public IReadOnlyList<Licenza> Tutte(string? prodotto = null)
    {
        var fuori = new List<Licenza>();
        sj.InTransazione(
            (cn, tx) =>
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"SELECT licenza_id, prodotto, intestatario, emessa_il, scade_il, tolleranza_gg,
verificata_il, verificata_come, revocata_il, motivo_revoca,
conto_id, postazioni, prova, limite_progetti, edizione, limite_plc, limite_tag
FROM licenze
WHERE ($p = '' OR prodotto = $p)
ORDER BY emessa_il DESC;";
                cmd.Parameters.AddWithValue("$p", prodotto ?? "");
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    fuori.Add(DallaRiga(r));
                return true;
            });
        // I moduli si leggono dopo, fuori dalla transazione che ha letto le
        // licenze.
        return [.. fuori.Select(l => l with { Moduli = Moduli(l.LicenzaId) })];
    }

    private IReadOnlyList<string> Moduli(string licenzaId)
    {
        var fuori = new List<string>();
        sj.InTransazione(
            (cn, tx) =>
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT modulo FROM moduli_licenza WHERE licenza_id = $i ORDER BY modulo;";
                cmd.Parameters.AddWithValue("$i", licenzaId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    fuori.Add(r.GetString(0));
                return true;
            });
        return fuori;
    }

    private static DateTimeOffset? Data(string s) 
        => string.IsNullOrWhiteSpace(s) ? null : DateTimeOffset.Parse(s);

    /// <summary>
    /// Lo stato di un diritto per un prodotto.
    ///
    /// Senza alcuna licenza il diritto è ignoto, ma il lavoro non si ferma.
    /// Se sono tutte revocate si dice quando e perché. Fra le licenze non
    /// revocate vince quella nello stato migliore: valida, poi in tolleranza,
    /// poi scaduta.
    /// </summary>
    public EsitoDiritto Stato(string prodotto, Diritto quale)
    {
        var tenute = Tutte(prodotto)
            .Where(l => l.RevocataIl is null)
            .ToList();
        if (tenute.Count == 0)
        {
            var revocate = Tutte(prodotto)
                .Where(l => l.RevocataIl is not null)
                .ToList();
            if (revocate.Count == 0)
                return EsitoDiritto.Ignoto(quale,
                    $"Nessuna licenza {prodotto} registrata su questa installazione: il " +
                    $"diritto d'uso non è verificato. Il lavoro non viene fermato, ma la " +
                    $"verifica manca.");

            return new EsitoDiritto(quale, StatoDiritto.Revocato,
                $"La licenza {prodotto} è stata revocata il {revocate[0].RevocataIl:d}: " +
                revocate[0].MotivoRevoca, "");
        }

        return tenute
            .Select(l => (Licenza: l, Esito: Valuta(l, quale)))
            .OrderBy(x => x.Esito.Stato switch
            {
                StatoDiritto.Valido => 0,
                StatoDiritto.ScadutaInTolleranza => 1,
                StatoDiritto.Scaduta => 2,
                _ => 3
            })
            .First().Esito;
    }

    private EsitoDiritto Valuta(Licenza l, Diritto quale)
    {
        var moduli = l.Moduli.Count == 0 ? "" : " Moduli: " + string.Join(", ", l.Moduli) + ".";
        var verificata = l.VerificataIl is null
            ? " Non è mai stata verificata su questa installazione."
            : $" Verificata il {l.VerificataIl:d}" +
              (l.VerificataCome.Length > 0 ? " (" + l.VerificataCome + ")." : ".");

        if (l.ScadeIl is not { } scade)
        {
            return new EsitoDiritto(quale, StatoDiritto.Valido, "",
                $"Licenza {l.Prodotto} senza scadenza, intestata a {l.Intestatario}.{moduli}{verificata}");
        }

        var ora = sk.Now;
        if (ora <= scade)
        {
            return new EsitoDiritto(quale, StatoDiritto.Valido, "",
                $"Licenza {l.Prodotto} valida fino al {scade:d}, intestata a {l.Intestatario}.{moduli}{verificata}");
        }

        // Il periodo di tolleranza: un abbonamento scade anche con chi
        // lavora bene. Avvisa, non blocca.
        var finisce = scade.AddDays(l.TolleranzaGiorni);
        if (ora <= finisce)
        {
            return new EsitoDiritto(quale, StatoDiritto.ScadutaInTolleranza,
                $"La licenza {l.Prodotto} è scaduta il {scade:d}. Si lavora fino al {finisce:d} " +
                $"grazie al periodo di tolleranza: rinnovala prima di allora.",
                $"Intestata a {l.Intestatario}.{moduli}{verificata}");
        }

        return new EsitoDiritto(quale, StatoDiritto.Scaduta,
            $"La licenza {l.Prodotto} è scaduta il {scade:d} e anche il periodo di tolleranza " +
            $"({l.TolleranzaGiorni} giorni) è finito. Rinnovala per continuare.",
            $"Intestata a {l.Intestatario}.{moduli}{verificata}");
    }

    /// <summary>
    /// Segna quando e come la licenza è stata verificata su questa
    /// installazione.
    /// </summary>
    public void SegnaVerificata(string licenzaId, string come)
    {
        sj.InTransazione(
            (cn, tx) =>
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"UPDATE licenze SET verificata_il = $q, verificata_come = $c WHERE licenza_id = $i;";
                cmd.Parameters.AddWithValue("$i", licenzaId);
                cmd.Parameters.AddWithValue("$q", sk.Now.ToString("O"));
                cmd.Parameters.AddWithValue("$c", come);
                cmd.ExecuteNonQuery();
                return true;
            });
    }
}
