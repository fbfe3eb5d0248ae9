using System.Globalization;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>Portafoglio crediti AI scoped per conto e append-only.
/// Un saldo in campo che non corrisponde alla somma dei movimenti non "si sincronizza": è sbagliato, e lo si spiega.</summary>
public sealed class Crediti
{
    private readonly ZalvoroStore _store;
    private readonly IClock _clock;

    /// <summary>Un euro vale 100 crediti.</summary>
    public const decimal EuroPerCredito = 0.01m;

    public Crediti(ZalvoroStore store, IClock clock)
    {
        _store = store;
        _clock = clock;
        _store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS saldi (
                    conto_id TEXT PRIMARY KEY,
                    saldo INTEGER NOT NULL,
                    aggiornato_il TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS movimenti_credito (
                    movimento_id TEXT PRIMARY KEY,
                    conto_id TEXT NOT NULL,
                    tipo TEXT NOT NULL,
                    crediti INTEGER NOT NULL,
                    saldo_dopo INTEGER NOT NULL,
                    descrizione TEXT NOT NULL,
                    chiave_idempotenza TEXT NOT NULL,
                    costo_api TEXT,
                    valuta TEXT,
                    moltiplicatore TEXT,
                    creato_il TEXT NOT NULL
                );
                CREATE UNIQUE INDEX IF NOT EXISTS ix_movimenti_chiave ON movimenti_credito(chiave_idempotenza);
                CREATE INDEX IF NOT EXISTS ix_movimenti_conto ON movimenti_credito(conto_id, creato_il);
                """;
            cmd.ExecuteNonQuery();
            return 0;
        });
    }

    /// <summary>I crediti di un consumo discendono dal costo reale dell'AI Hub, in dollari.
    /// Il Moltiplicatore lega il consumo agli euro versati: non è un numero arbitrario.
    /// Non può annullare un costo reale che c'è: il consumo costa almeno un credito.</summary>
    public static int PerCosto(decimal costo, decimal moltiplicatore)
    {
        if (costo < 0) throw new ArgumentException("Il costo non può essere negativo.");
        if (costo == 0) return 0;
        var crediti = Math.Ceiling(costo * moltiplicatore / EuroPerCredito);
        return (int)Math.Max(1, Math.Min(crediti, int.MaxValue));
    }

    /// <summary>Saldo del conto letto dalla tabella dei saldi: zero se il conto non ha ancora movimenti.</summary>
    public int Saldo(string contoId) => _store.InLettura(cn => LeggiSaldo(cn, contoId));

    private static int LeggiSaldo(SqliteConnection cn, string contoId)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT saldo FROM saldi WHERE conto_id=$c;";
        cmd.Parameters.AddWithValue("$c", contoId);
        return cmd.ExecuteScalar() is long s ? (int)s : 0;
    }

    /// <summary>Il saldo rileggendo i movimenti: la fonte di verità, utile per spiegare un saldo che con la cache non quadra.</summary>
    public int SaldoDalRegistro(string contoId) => _store.InLettura(cn =>
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(SUM(crediti),0) FROM movimenti_credito WHERE conto_id=$c;";
        cmd.Parameters.AddWithValue("$c", contoId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    });

    /// <summary>Ricarica (o rimborso): entra nel registro e fa salire il saldo. Se la chiave c'è già, non riscrive e non risalda.</summary>
    public Movimento Accredita(string contoId, int crediti, TipoMovimento tipo,
        string descrizione, string chiaveIdempotenza, decimal? costoApi = null, string? valuta = null)
    {
        if (crediti <= 0) throw new ArgumentException("I crediti da accreditare devono essere positivi.");
        return Scrivi(contoId, crediti, tipo, descrizione, chiaveIdempotenza, costoApi, valuta, null, false).Movimento!;
    }

    /// <summary>Consumo: scala il saldo solo se basta, con un'unica transizione «beginImmediate».
    /// Se la chiave c'è già, riusa il movimento senza riscalare: ritornare una risposta già pagata non costa un secondo addebito.</summary>
    /// <param name="crediti">Credito del movimento: dedotto dal saldo, positivo.</param>
    /// <param name="costoApi">Costo reale dell'AI Hub a monte, in dollari: non scala il saldo, traccia il consumo.</param>
    /// <param name="moltiplicatore">Fattore di arricarimento applicato al consumo.</param>
    public EsitoAddebito Addebita(string contoId, int crediti, string descrizione, string chiaveIdempotenza,
        decimal? costoApi = null, string? valuta = null, decimal? moltiplicatore = null)
    {
        if (crediti <= 0) throw new ArgumentException("I crediti da addebitare devono essere positivi.");
        return Scrivi(contoId, -crediti, TipoMovimento.Consumo, descrizione, chiaveIdempotenza, costoApi, valuta, moltiplicatore, true);
    }

    /// <summary>Addebita un consumo sulla transazione già aperta dal chiamante, con commit atomico col motivo.
    /// «SQLite non ha transazioni annidate»: l'addebito si inserisce così nello stesso «beginImmediate» dei movimenti di valore,
    /// andando così a buon fine o in rollback insieme a loro. Mai chiamare a mano al di fuori di una transazione già aperta.</summary>
    public EsitoAddebito AddebitaConsumo(SqliteConnection cn, SqliteTransaction tx, string contoId, int crediti,
        string descrizione, string chiaveIdempotenza, decimal costoApi,
        string valuta, decimal moltiplicatore)
        => ScriviIn(cn, tx, contoId, -Math.Max(1, crediti), TipoMovimento.Consumo, descrizione, chiaveIdempotenza,
                    costoApi, valuta, moltiplicatore, false);

    /// <summary>Rettifica con segno: se negativa, segue la stessa guardia del consumo.</summary>
    public Movimento Rettifica(string contoId, int crediti, string descrizione, string chiaveIdempotenza)
    {
        var esito = Scrivi(contoId, crediti, TipoMovimento.Rettifica, descrizione, chiaveIdempotenza, null, null, null, crediti < 0);
        if (!esito.Ok) throw new InvalidOperationException(esito.Errore ?? "rettifica non applicata");
        return esito.Movimento!;
    }

    private EsitoAddebito Scrivi(string contoId, int crediti, TipoMovimento tipo,
        string descrizione, string chiave, decimal? costoApi, string? valuta, decimal? moltiplicatore, bool guardia)
        => _store.InTransazione((cn, tx) =>
            ScriviIn(cn, tx, contoId, crediti, tipo, descrizione, chiave, costoApi, valuta, moltiplicatore, guardia));

    /// <summary>Transizione sul contesto già in transazione: cassa e movimento nello stesso «beginImmediate»,
    /// così un consumo non può pagare un lavoro e poi non lasciarne traccia.</summary>
    public EsitoAddebito ScriviIn(SqliteConnection cn, SqliteTransaction tx, string contoId, int crediti,
        TipoMovimento tipo, string descrizione, string chiave, decimal? costoApi, string? valuta,
        decimal? moltiplicatore, bool guardia)
    {
        var ora = _clock.Now;
        var gia = PerChiave(cn, chiave);
        if (gia is not null) return new EsitoAddebito(true, LeggiSaldo(cn, contoId), 0, gia, null);

        var saldo = LeggiSaldo(cn, contoId);
        if (guardia && saldo + crediti < 0)
            return new EsitoAddebito(false, saldo, -(saldo + crediti), null,
                                     $"Crediti insufficienti: servono {-crediti}, disponibili {saldo}.");

        var nuovoSaldo = saldo + crediti;

        using (var up = cn.CreateCommand())
        {
            up.Transaction = tx;
            up.CommandText = """
                INSERT INTO saldi (conto_id,saldo,aggiornato_il) VALUES ($c,$s,$q)
                ON CONFLICT(conto_id) DO UPDATE SET saldo=excluded.saldo, aggiornato_il=excluded.aggiornato_il;
                """;
            up.Parameters.AddWithValue("$c", contoId);
            up.Parameters.AddWithValue("$s", nuovoSaldo);
            up.Parameters.AddWithValue("$q", ora.ToString("O"));
            up.ExecuteNonQuery();
        }

        var movimento = new Movimento(
            Guid.NewGuid().ToString("n"), contoId, tipo, crediti, nuovoSaldo,
            descrizione, chiave, costoApi, valuta, moltiplicatore, ora);

        using (var ins = cn.CreateCommand())
        {
            ins.Transaction = tx;
            ins.CommandText = """
                INSERT INTO movimenti_credito
                    (movimento_id,conto_id,tipo,crediti,saldo_dopo,descrizione,chiave_idempotenza,costo_api,valuta,moltiplicatore,creato_il)
                VALUES ($i,$c,$t,$k,$s,$d,$x,$a,$v,$m,$q);
                """;
            ins.Parameters.AddWithValue("$i", movimento.MovimentoId);
            ins.Parameters.AddWithValue("$c", contoId);
            ins.Parameters.AddWithValue("$t", tipo.ToString());
            ins.Parameters.AddWithValue("$k", crediti);
            ins.Parameters.AddWithValue("$s", nuovoSaldo);
            ins.Parameters.AddWithValue("$d", descrizione);
            ins.Parameters.AddWithValue("$x", chiave);
            ins.Parameters.AddWithValue("$a", (object?)costoApi?.ToString(CultureInfo.InvariantCulture) ?? DBNull.Value);
            ins.Parameters.AddWithValue("$v", (object?)valuta ?? DBNull.Value);
            ins.Parameters.AddWithValue("$m", (object?)moltiplicatore?.ToString(CultureInfo.InvariantCulture) ?? DBNull.Value);
            ins.Parameters.AddWithValue("$q", ora.ToString("O"));
            ins.ExecuteNonQuery();
        }

        return new EsitoAddebito(true, nuovoSaldo, 0, movimento, null);
    }

    public Movimento? PerChiave(string chiave) => _store.InLettura(cn => PerChiave(cn, chiave));

    private static Movimento? PerChiave(SqliteConnection cn, string chiave)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = Colonne + " WHERE chiave_idempotenza=$x;";
        cmd.Parameters.AddWithValue("$x", chiave);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Leggi(r) : null;
    }

    public IReadOnlyList<Movimento> Ultimi(string contoId, int quanti = 20) => _store.InLettura(cn =>
    {
        var out_ = new List<Movimento>();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = Colonne + """
             WHERE conto_id=$c ORDER BY creato_il DESC, rowid DESC LIMIT $n;
            """;
        cmd.Parameters.AddWithValue("$c", contoId);
        cmd.Parameters.AddWithValue("$n", Math.Clamp(quanti, 1, 500));
        using var r = cmd.ExecuteReader();
        while (r.Read()) out_.Add(Leggi(r));
        return out_;
    });

    private const string Colonne = """
        SELECT movimento_id,conto_id,tipo,crediti,saldo_dopo,descrizione,chiave_idempotenza,costo_api,valuta,moltiplicatore,creato_il
        FROM movimenti_credito
        """;

    private static Movimento Leggi(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), Enum.Parse<TipoMovimento>(r.GetString(2)), r.GetInt32(3),
        r.GetInt32(4), r.GetString(5), r.GetString(6),
        r.IsDBNull(7) ? null : decimal.Parse(r.GetString(7), CultureInfo.InvariantCulture),
        r.IsDBNull(8) ? null : r.GetString(8),
        r.IsDBNull(9) ? null : decimal.Parse(r.GetString(9), CultureInfo.InvariantCulture),
        DateTimeOffset.Parse(r.GetString(10)));
}
