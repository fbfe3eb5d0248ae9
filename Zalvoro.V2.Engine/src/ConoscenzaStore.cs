/*
 * The portal side of the shared knowledge, over the conoscenza_* tables (M021, M022): accounts that
 * join automatic sharing with a bearer token whose SHA-256 alone is stored, contributions that an
 * account sends and the owner reviews, the published catalogue read page by page, and one feedback
 * per account on each published lesson. Every write runs in one transaction of the shared store.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Conoscenza condivisa sul portale: adesioni, contributi, revisione del titolare, catalogo delle
/// lezioni pubblicate e riscontri.
/// </summary>
public sealed class ConoscenzaStore
{
    /// <summary>Voci per pagina del catalogo e degli elenchi.</summary>
    public const int Pagina = 50;

    private static readonly string[] Esiti = ["utile", "non_applicabile", "errata"];
    private static readonly string[] Decisioni = ["pubblicata", "rifiutata"];

    private readonly ZalvoroStore store;

    public ConoscenzaStore(ZalvoroStore store) => this.store = store;

    /// <summary>L'adesione all'invio automatico: il gettone torna una volta sola, nel database resta la sua impronta.</summary>
    public AdesioneConoscenza Aderisci(string contoId, bool accetto, string versione, DateTimeOffset ora)
    {
        if (!accetto || string.IsNullOrWhiteSpace(versione))
            throw new ConoscenzaException("Per partecipare serve accettare la versione corrente dell'informativa.");
        var id = Guid.NewGuid().ToString("N");
        var gettone = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        store.InTransazione((cn, tx) =>
        {
            Esegui(cn, tx, """
                INSERT INTO conoscenza_adesioni (id, conto_id, impronta_gettone, versione, accettata_il, revocata_il)
                VALUES ($id, $conto, $impronta, $versione, $ora, NULL);
                """, ("$id", id), ("$conto", contoId), ("$impronta", Impronta(gettone)), ("$versione", versione),
                ("$ora", ora.ToString("O")));
            return 0;
        });
        return new AdesioneConoscenza(id, contoId, gettone, versione);
    }

    /// <summary>Revoca l'adesione del gettone; un gettone sconosciuto o già revocato non cambia nulla.</summary>
    public void RevocaAdesione(string? gettone, DateTimeOffset ora)
    {
        if (string.IsNullOrEmpty(gettone)) return;
        store.InTransazione((cn, tx) => Esegui(cn, tx,
            "UPDATE conoscenza_adesioni SET revocata_il=$ora WHERE impronta_gettone=$impronta AND revocata_il IS NULL;",
            ("$ora", ora.ToString("O")), ("$impronta", Impronta(gettone))));
    }

    /// <summary>Il conto titolare di un'adesione attiva, o null.</summary>
    public string? ContoAdesione(string? gettone)
    {
        if (string.IsNullOrEmpty(gettone)) return null;
        return store.InLettura(cn =>
        {
            using var c = cn.CreateCommand();
            c.CommandText = "SELECT conto_id FROM conoscenza_adesioni WHERE impronta_gettone=$impronta AND revocata_il IS NULL;";
            c.Parameters.AddWithValue("$impronta", Impronta(gettone));
            return c.ExecuteScalar() as string;
        });
    }

    /// <summary>Contributo inviato da un conto con il suo consenso: entra in revisione. Lo stesso testo due volte non crea un doppione.</summary>
    public ContributoConoscenza Invia(string contoId, LezioneTecnica lezione, bool consenso, string versioneConsenso, DateTimeOffset ora)
    {
        if (!consenso || string.IsNullOrWhiteSpace(versioneConsenso))
            throw new ConoscenzaException("Serve il consenso alla condivisione, nella versione corrente.");
        return Inserisci(contoId, lezione.Controllata(), versioneConsenso, ora);
    }

    /// <summary>Scheda tecnica inviata con il gettone di un'adesione attiva, col consenso dato all'adesione.</summary>
    public ContributoConoscenza InviaAutomatico(string? gettone, EsperienzaTecnica esperienza, DateTimeOffset ora)
    {
        var (contoId, versione) = store.InLettura(cn =>
        {
            using var c = cn.CreateCommand();
            c.CommandText = "SELECT conto_id, versione FROM conoscenza_adesioni WHERE impronta_gettone=$impronta AND revocata_il IS NULL;";
            c.Parameters.AddWithValue("$impronta", Impronta(gettone ?? ""));
            using var r = c.ExecuteReader();
            return r.Read() ? (r.GetString(0), r.GetString(1)) : ((string?)null, "");
        });
        if (contoId is null) throw new ConoscenzaException("Partecipazione non attiva.");
        return Inserisci(contoId, esperienza.Lezione(), versione, ora);
    }

    private ContributoConoscenza Inserisci(string contoId, LezioneTecnica lezione, string versioneConsenso, DateTimeOffset ora)
    {
        var impronta = lezione.Impronta();
        return store.InTransazione((cn, tx) =>
        {
            // Stesso conto e stessa impronta: è un invio ripetuto, si restituisce la ricevuta di prima.
            if (Leggi(cn, tx, "WHERE conto_id=$conto AND impronta=$impronta", long.MaxValue, 1,
                    ("$conto", contoId), ("$impronta", impronta)).FirstOrDefault() is { } gia)
                return gia;
            var id = Guid.NewGuid().ToString("N");
            Esegui(cn, tx, """
                INSERT INTO conoscenza_contributi (id, conto_id, lezione, impronta, stato, creato_il, pubblicato_il,
                    nota_revisione, consenso_versione, consenso_il)
                VALUES ($id, $conto, $lezione, $impronta, 'in_revisione', $ora, NULL, '', $versione, $ora);
                """, ("$id", id), ("$conto", contoId), ("$lezione", JsonSerializer.Serialize(lezione, JsonOpts.Default)),
                ("$impronta", impronta), ("$ora", ora.ToString("O")), ("$versione", versioneConsenso));
            Registra(cn, tx, id, contoId, "in_revisione", impronta, "", ora);
            return Leggi(cn, tx, "WHERE id=$id", long.MaxValue, 1, ("$id", id)).Single();
        });
    }

    /// <summary>
    /// Contributi dal più recente, con numero minore di <paramref name="prima"/>: di un conto o di
    /// tutti (null), in uno stato o in tutti (null).
    /// </summary>
    public IReadOnlyList<ContributoConoscenza> Elenca(string? contoId, string? stato, long prima)
        => store.InLettura(cn => Leggi(cn, null,
            "WHERE ($conto IS NULL OR conto_id=$conto) AND ($stato IS NULL OR stato=$stato)", prima, Pagina,
            ("$conto", contoId), ("$stato", stato)));

    /// <summary>Il conto ritira un suo contributo: esce dal catalogo. Falso se non è suo o non esiste.</summary>
    public bool Ritira(string id, string contoId, DateTimeOffset ora)
        => store.InTransazione((cn, tx) =>
        {
            var c = Leggi(cn, tx, "WHERE id=$id AND conto_id=$conto", long.MaxValue, 1, ("$id", id), ("$conto", contoId)).FirstOrDefault();
            if (c is null) return false;
            if (c.Stato == "ritirata") return true;
            Esegui(cn, tx, "UPDATE conoscenza_contributi SET stato='ritirata' WHERE id=$id;", ("$id", id));
            Registra(cn, tx, id, contoId, "ritirata", c.Impronta, "ritirato da chi l'ha inviato", ora);
            return true;
        });

    /// <summary>
    /// Decisione del titolare su un contributo, riferita all'impronta che ha letto: pubblicata
    /// (solo dopo il controllo del testo) o rifiutata.
    /// </summary>
    public void Revisiona(string id, string impronta, string decisione, string nota, string contoId, bool controllata, DateTimeOffset ora)
    {
        if (!Decisioni.Contains(decisione))
            throw new ConoscenzaException("Decisione ammessa: pubblicata o rifiutata.");
        if (decisione == "pubblicata" && !controllata)
            throw new ConoscenzaException("Prima di pubblicare, conferma di aver controllato il testo.");
        store.InTransazione((cn, tx) =>
        {
            var c = Leggi(cn, tx, "WHERE id=$id", long.MaxValue, 1, ("$id", id)).FirstOrDefault()
                    ?? throw new ConoscenzaException("Contributo sconosciuto.");
            if (c.Impronta != impronta)
                throw new ConoscenzaException("Il testo del contributo non è quello revisionato.");
            if (c.Stato == "ritirata")
                throw new ConoscenzaException("Il contributo è stato ritirato da chi l'ha inviato.");
            Esegui(cn, tx, """
                UPDATE conoscenza_contributi SET stato=$stato, nota_revisione=$nota,
                    pubblicato_il=CASE WHEN $stato='pubblicata' THEN $ora ELSE pubblicato_il END
                WHERE id=$id;
                """, ("$stato", decisione), ("$nota", nota ?? ""), ("$ora", ora.ToString("O")), ("$id", id));
            Registra(cn, tx, id, contoId, decisione, impronta, nota ?? "", ora);
            return 0;
        });
    }

    /// <summary>Il riscontro di un conto su una lezione pubblicata: uno per conto, l'ultimo vale.</summary>
    public void Riscontro(string id, string impronta, string contoId, string esito, DateTimeOffset ora)
    {
        if (!Esiti.Contains(esito))
            throw new ConoscenzaException("Riscontro ammesso: utile, non_applicabile o errata.");
        store.InTransazione((cn, tx) =>
        {
            var c = Leggi(cn, tx, "WHERE id=$id", long.MaxValue, 1, ("$id", id)).FirstOrDefault();
            if (c is null || c.Stato != "pubblicata" || c.Impronta != impronta)
                throw new ConoscenzaException("Lezione non pubblicata o testo diverso da quello consultato.");
            Esegui(cn, tx, """
                INSERT INTO conoscenza_riscontri (contributo_id, conto_id, esito, istante) VALUES ($id, $conto, $esito, $ora)
                ON CONFLICT(contributo_id, conto_id) DO UPDATE SET esito=excluded.esito, istante=excluded.istante;
                """, ("$id", id), ("$conto", contoId), ("$esito", esito), ("$ora", ora.ToString("O")));
            return 0;
        });
    }

    /// <summary>Le lezioni pubblicate con numero maggiore di <paramref name="dopo"/>; Dopo è null all'ultima pagina.</summary>
    public PaginaConoscenza Catalogo(long dopo) => store.InLettura(cn =>
    {
        using var c = cn.CreateCommand();
        c.CommandText = """
            SELECT k.numero, k.id, k.impronta, k.lezione, k.pubblicato_il,
                   (SELECT COUNT(*) FROM conoscenza_riscontri r WHERE r.contributo_id=k.id AND r.esito='utile'),
                   (SELECT COUNT(*) FROM conoscenza_riscontri r WHERE r.contributo_id=k.id AND r.esito='non_applicabile'),
                   (SELECT COUNT(*) FROM conoscenza_riscontri r WHERE r.contributo_id=k.id AND r.esito='errata')
            FROM conoscenza_contributi k
            WHERE k.stato='pubblicata' AND k.numero>$dopo
            ORDER BY k.numero LIMIT $quante;
            """;
        c.Parameters.AddWithValue("$dopo", dopo);
        c.Parameters.AddWithValue("$quante", Pagina + 1);
        var lezioni = new List<LezionePubblicata>();
        using var r = c.ExecuteReader();
        while (r.Read())
            lezioni.Add(new LezionePubblicata(r.GetInt64(0), r.GetString(1), r.GetString(2),
                JsonSerializer.Deserialize<LezioneTecnica>(r.GetString(3), JsonOpts.Default)!,
                DateTimeOffset.Parse(r.GetString(4)), r.GetInt32(5), r.GetInt32(6), r.GetInt32(7)));
        // Una voce in più della pagina dice che ce n'è un'altra.
        if (lezioni.Count <= Pagina) return new PaginaConoscenza(lezioni, null);
        lezioni.RemoveAt(Pagina);
        return new PaginaConoscenza(lezioni, lezioni[^1].Numero);
    });

    private static List<ContributoConoscenza> Leggi(SqliteConnection cn, SqliteTransaction? tx, string condizione,
        long prima, int quante, params (string Nome, object? Valore)[] parametri)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = $"""
            SELECT k.id, k.lezione, k.impronta, k.stato, k.creato_il, COALESCE(k.nota_revisione,''), k.numero,
                   (SELECT COUNT(*) FROM conoscenza_riscontri r WHERE r.contributo_id=k.id AND r.esito='errata')
            FROM conoscenza_contributi k {condizione} AND k.numero<$prima
            ORDER BY k.numero DESC LIMIT $quante;
            """;
        foreach (var (nome, valore) in parametri) c.Parameters.AddWithValue(nome, valore ?? DBNull.Value);
        c.Parameters.AddWithValue("$prima", prima);
        c.Parameters.AddWithValue("$quante", quante);
        var lista = new List<ContributoConoscenza>();
        using var r = c.ExecuteReader();
        while (r.Read())
            lista.Add(new ContributoConoscenza(r.GetString(0),
                JsonSerializer.Deserialize<LezioneTecnica>(r.GetString(1), JsonOpts.Default)!, r.GetString(2),
                r.GetString(3), DateTimeOffset.Parse(r.GetString(4)), r.GetString(5), r.GetInt64(6), r.GetInt32(7)));
        return lista;
    }

    private static void Registra(SqliteConnection cn, SqliteTransaction tx, string id, string attore, string stato,
        string impronta, string nota, DateTimeOffset ora)
        => Esegui(cn, tx, """
            INSERT INTO conoscenza_revisioni (contributo_id, attore, stato, impronta, nota, istante)
            VALUES ($id, $attore, $stato, $impronta, $nota, $ora);
            """, ("$id", id), ("$attore", attore), ("$stato", stato), ("$impronta", impronta), ("$nota", nota),
            ("$ora", ora.ToString("O")));

    private static int Esegui(SqliteConnection cn, SqliteTransaction tx, string sql, params (string Nome, object? Valore)[] parametri)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = sql;
        foreach (var (nome, valore) in parametri) c.Parameters.AddWithValue(nome, valore ?? DBNull.Value);
        return c.ExecuteNonQuery();
    }

    private static string Impronta(string gettone)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(gettone))).ToLowerInvariant();
}
