/*
 * Issues and redeems password-recovery links. Apri finds an active account by trimmed, lowercased
 * email, creates a random 64-hex-character token and stores only its SHA-256 hash, together with
 * the account's current password hash and an expiry 30 minutes ahead. Usa checks the token and the
 * new password first, then rereads the row inside a transaction before writing. Results are
 * messages rather than exceptions: null from Apri means no matching account, and null from Usa
 * means success.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>Recupero credenziali: token casuale breve, conservato solo come hash.</summary>
public sealed class RecuperoPassword
{
    /// <summary>Messaggio unico per link inesistente, già usato o scaduto.</summary>
    public const string LinkNonValido = "Il link non è valido o è scaduto. Richiedine uno nuovo.";
    /// <summary>Durata del token di recupero password.</summary>
    public static readonly TimeSpan Durata = TimeSpan.FromMinutes(30);
    readonly ZalvoroStore _store;
    readonly IClock _clock;

    /// <summary>Crea il servizio e verifica la tabella prima che un link possa arrivare.</summary>
    public RecuperoPassword(ZalvoroStore store, IClock clock)
    {
        _store = store; _clock = clock;
        // Creating the table in the constructor means Apri and Usa can assume it exists, and the
        // unique index on conto_id allows at most one pending link per account.
        store.InTransazione((cn, tx) =>
        {
            using var comando = cn.CreateCommand(); comando.Transaction = tx;
            comando.CommandText = """
            CREATE TABLE IF NOT EXISTS recuperi_password (
                impronta TEXT PRIMARY KEY, conto_id TEXT NOT NULL,
                password_precedente TEXT NOT NULL, scade_il TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS ix_recuperi_conto ON recuperi_password(conto_id);
            """;
            return comando.ExecuteNonQuery();
        });
    }

    /// <summary>Genera un token singolo. La password conosciuta al momento impedisce il riuso.</summary>
    public string? Apri(string email) => _store.InTransazione((cn, tx) =>
    {
        using var comando = cn.CreateCommand(); comando.Transaction = tx;
        comando.CommandText = "SELECT conto_id,impronta_password FROM conti WHERE email=$e AND attivo=1;";
        comando.Parameters.AddWithValue("$e", email.Trim().ToLowerInvariant());
        using var reader = comando.ExecuteReader();
        if (!reader.Read()) return null;
        string contoId = reader.GetString(0), precedente = reader.GetString(1);
        reader.Close();
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var scrittura = cn.CreateCommand(); scrittura.Transaction = tx;
        // Deleting first clears this account's previous link, which the unique index would
        // otherwise reject, and also prunes every expired row. The expiry strings compare
        // correctly as text because both sides are UTC in round-trip format.
        scrittura.CommandText = """
        DELETE FROM recuperi_password WHERE conto_id=$c OR scade_il<=$ora;
        INSERT INTO recuperi_password(impronta,conto_id,password_precedente,scade_il)
            VALUES($h,$c,$p,$fine);
        """;
        scrittura.Parameters.AddWithValue("$c", contoId);
        scrittura.Parameters.AddWithValue("$h", Hash(token));
        // Saving the password hash known now lets Usa refuse the link once the password has
        // changed by any other route.
        scrittura.Parameters.AddWithValue("$p", precedente);
        scrittura.Parameters.AddWithValue("$ora", _clock.Now.ToUniversalTime().ToString("O"));
        scrittura.Parameters.AddWithValue("$fine", (_clock.Now + Durata).ToUniversalTime().ToString("O"));
        scrittura.ExecuteNonQuery();
        return token;
    });

    /// <summary>Cambia la password e revoca tutte le sessioni. Il link è monouso.</summary>
    public string? Usa(string token, string nuova)
    {
        // Anything other than exactly 64 hexadecimal characters is rejected with the generic
        // message, without touching the database.
        if (token is not { Length: 64 } || !token.All(Uri.IsHexDigit)) return LinkNonValido;
        if (nuova.Length > 256) return "La password può contenere al massimo 256 caratteri.";
        string improntaToken = Hash(token);
        var dati = _store.InLettura(cn =>
        {
            using var comando = cn.CreateCommand();
            comando.CommandText = """
            SELECT c.conto_id,c.email,c.impronta_password,r.password_precedente,r.scade_il
            FROM recuperi_password r JOIN conti c ON c.conto_id=r.conto_id
            WHERE r.impronta=$h AND c.attivo=1;
            """;
            comando.Parameters.AddWithValue("$h", improntaToken);
            using var reader = comando.ExecuteReader();
            return reader.Read()
                ? (reader.GetString(0), reader.GetString(1), reader.GetString(2),
                   reader.GetString(3), DateTimeOffset.Parse(reader.GetString(4)))
                : ((string, string, string, string, DateTimeOffset)?)null;
        });
        // A missing row, a reached expiry, or a current password hash that differs from the one
        // saved at issue all give the same message, so the caller cannot tell which case occurred.
        if (dati is null || dati.Value.Item5 <= _clock.Now || dati.Value.Item3 != dati.Value.Item4)
            return LinkNonValido;
        string? errore = Password.Controlla(nuova, dati.Value.Item2);
        if (errore is not null) return errore;
        // Verifying the new password against the current hash rejects reusing the same password.
        if (Password.Verifica(nuova, dati.Value.Item3)) return "Scegli una password diversa dalla precedente.";
        string nuovaImpronta = Password.Impronta(nuova);
        // The checks are repeated inside the transaction: the row must still exist and be
        // unexpired, and the current hash must equal both the saved one and the one read earlier.
        // A use or a password change since the first read therefore fails.
        return _store.InTransazione((cn, tx) =>
        {
            using var lettura = cn.CreateCommand(); lettura.Transaction = tx;
            lettura.CommandText = """
            SELECT c.conto_id,c.impronta_password,r.password_precedente,r.scade_il
            FROM recuperi_password r JOIN conti c ON c.conto_id=r.conto_id
            WHERE r.impronta=$h AND c.attivo=1;
            """;
            lettura.Parameters.AddWithValue("$h", improntaToken);
            using var reader = lettura.ExecuteReader();
            if (!reader.Read()) return LinkNonValido;
            string contoId = reader.GetString(0), corrente = reader.GetString(1), precedente = reader.GetString(2);
            var scade = DateTimeOffset.Parse(reader.GetString(3));
            reader.Close();
            if (scade <= _clock.Now || corrente != precedente || corrente != dati.Value.Item3) return LinkNonValido;
            using var scrittura = cn.CreateCommand(); scrittura.Transaction = tx;
            // Success resets the failed-attempt counter and the lock, closes every open session of
            // the account, and deletes its link, which makes the link single-use.
            scrittura.CommandText = """
            UPDATE conti SET impronta_password=$p,tentativi_falliti=0,bloccato_fino_a=NULL WHERE conto_id=$c;
            UPDATE sessioni SET chiusa_il=$ora WHERE conto_id=$c AND chiusa_il IS NULL;
            DELETE FROM recuperi_password WHERE conto_id=$c;
            """;
            scrittura.Parameters.AddWithValue("$p", nuovaImpronta);
            scrittura.Parameters.AddWithValue("$c", contoId);
            scrittura.Parameters.AddWithValue("$ora", _clock.Now.ToString("O"));
            scrittura.ExecuteNonQuery();
            return null;
        });
    }

    /// <summary>
    /// This is the uppercase hex of SHA-256 over the UTF-8 token, and Apri and Usa must hash
    /// identically for lookups to match.
    /// </summary>
    static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
