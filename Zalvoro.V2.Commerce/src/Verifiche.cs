using System.Security.Cryptography;
using System.Text;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>L'esito dell'uso di un collegamento di conferma dell'indirizzo.</summary>
/// <param name="Riuscita">Il collegamento era buono.</param>
/// <param name="GiaFatta">L'indirizzo era già confermato prima.</param>
/// <param name="Errore">Il motivo, se non è riuscita.</param>
/// <param name="ContoId">Il conto confermato.</param>
public sealed record EsitoVerifica(bool Riuscita, bool GiaFatta, string? Errore, string ContoId);

/// <summary>
/// La conferma dell'indirizzo email di un conto: un collegamento monouso che vale 24 ore. Del gettone si tiene
/// solo l'impronta; l'ultimo avviato annulla quelli di prima.
/// </summary>
public sealed class Verifiche
{
    public const string LinkNonValido = "Il collegamento di conferma non è valido o è scaduto. Chiedine uno nuovo dall'area riservata.";
    /// <summary>Quanto vale un collegamento di conferma.</summary>
    public static readonly TimeSpan Durata = TimeSpan.FromHours(24);
    readonly ZalvoroStore _store;
    readonly IClock _clock;

    public Verifiche(ZalvoroStore store, IClock clock)
    {
        _store = store; _clock = clock;
        store.InTransazione((cn, tx) =>
        {
            using var comando = cn.CreateCommand(); comando.Transaction = tx;
            comando.CommandText = """
            CREATE TABLE IF NOT EXISTS verifiche_email (
                conto_id TEXT PRIMARY KEY, impronta TEXT NOT NULL DEFAULT '',
                scade_il TEXT NOT NULL DEFAULT '', verificata_il TEXT NOT NULL DEFAULT ''
            );
            """;
            return comando.ExecuteNonQuery();
        });
    }

    /// <summary>Se l'indirizzo del conto è confermato.</summary>
    public bool Verificato(string contoId) => _store.InLettura(cn =>
    {
        using var c = cn.CreateCommand();
        c.CommandText = "SELECT verificata_il FROM verifiche_email WHERE conto_id=$c;";
        c.Parameters.AddWithValue("$c", contoId);
        return c.ExecuteScalar() is string v && v.Length > 0;
    });

    /// <summary>Avvia la conferma: il gettone del collegamento da spedire; <c>null</c> se l'indirizzo è già confermato.</summary>
    public string? AvviaVerifica(string contoId) => _store.InTransazione((cn, tx) =>
    {
        using (var c = cn.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "SELECT verificata_il FROM verifiche_email WHERE conto_id=$c;";
            c.Parameters.AddWithValue("$c", contoId);
            if (c.ExecuteScalar() is string v && v.Length > 0) return null;
        }
        var gettone = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var scrivi = cn.CreateCommand();
        scrivi.Transaction = tx;
        scrivi.CommandText = """
            INSERT INTO verifiche_email (conto_id, impronta, scade_il, verificata_il) VALUES ($c, $h, $s, '')
            ON CONFLICT(conto_id) DO UPDATE SET impronta=excluded.impronta, scade_il=excluded.scade_il;
            """;
        scrivi.Parameters.AddWithValue("$c", contoId);
        scrivi.Parameters.AddWithValue("$h", Impronta(gettone));
        scrivi.Parameters.AddWithValue("$s", (_clock.Now + Durata).ToUniversalTime().ToString("O"));
        scrivi.ExecuteNonQuery();
        return gettone;
    });

    /// <summary>Un collegamento nuovo al posto del precedente, che non vale più.</summary>
    public string? RinviaVerifica(string contoId) => AvviaVerifica(contoId);

    /// <summary>Usa il gettone del collegamento: alla prima volta conferma l'indirizzo.</summary>
    public EsitoVerifica Usa(string gettone)
    {
        if (gettone is null || gettone.Length != 64 || !gettone.All(Uri.IsHexDigit))
            return new EsitoVerifica(false, false, LinkNonValido, "");
        return _store.InTransazione((cn, tx) =>
        {
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "SELECT conto_id, scade_il, verificata_il FROM verifiche_email WHERE impronta=$h;";
            c.Parameters.AddWithValue("$h", Impronta(gettone.ToUpperInvariant()));
            using var r = c.ExecuteReader();
            if (!r.Read()) return new EsitoVerifica(false, false, LinkNonValido, "");
            var contoId = r.GetString(0);
            var scade = DateTimeOffset.Parse(r.GetString(1));
            var gia = r.GetString(2).Length > 0;
            r.Close();
            if (gia) return new EsitoVerifica(true, true, null, contoId);
            if (scade <= _clock.Now) return new EsitoVerifica(false, false, LinkNonValido, contoId);
            using var u = cn.CreateCommand();
            u.Transaction = tx;
            u.CommandText = "UPDATE verifiche_email SET verificata_il=$q WHERE conto_id=$c AND verificata_il='';";
            u.Parameters.AddWithValue("$q", _clock.Now.ToUniversalTime().ToString("O"));
            u.Parameters.AddWithValue("$c", contoId);
            u.ExecuteNonQuery();
            return new EsitoVerifica(true, false, null, contoId);
        });
    }

    static string Impronta(string gettone) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(gettone)));
}
