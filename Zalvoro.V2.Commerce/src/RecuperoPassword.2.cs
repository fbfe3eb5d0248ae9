/*
 * Issues one-time password reset links and redeems them. Apri finds an active account by
 * normalised email and creates a random token. It stores only the token's SHA-256 hash, with the
 * account, its current password hash and an expiry 30 minutes ahead, and returns the raw token or
 * null. Usa checks the token's shape and finds the row by hash. It rejects the link if it has
 * expired or the password changed since issue, then validates the new password. In one transaction
 * it writes the new hash, clears the lockout, closes open sessions and deletes the account's reset
 * rows, returning null on success or an Italian message.
 */
using System.Security.Cryptography;
using System.Text;

namespace Zalvoro.V2.Commerce;

public sealed class RecuperoPassword
{
    /// <summary>
    /// Returned for malformed, unknown, expired and superseded tokens alike, so the caller cannot
    /// tell which case occurred.
    /// </summary>
    public const string LinkNonValido = "Il link non è valido o è scaduto. Richiedine uno nuovo.";
    public static readonly TimeSpan Durata = TimeSpan.FromMinutes(30);
    private readonly Zalvoro.V2.Engine.ZalvoroStore _store;
    private readonly Zalvoro.V2.Engine.IClock _clock;
    public RecuperoPassword(Zalvoro.V2.Engine.ZalvoroStore store,Zalvoro.V2.Engine.IClock clock)
    {
        _store=store;_clock=clock;
        // The unique index on conto_id allows at most one pending link per account, which is why
        // Apri deletes before it inserts.
        store.InTransazione((cn,tx)=>{using var cmd=cn.CreateCommand();cmd.Transaction=tx;
            cmd.CommandText="""
            CREATE TABLE IF NOT EXISTS recuperi_password (
                impronta TEXT PRIMARY KEY, conto_id TEXT NOT NULL,
                password_precedente TEXT NOT NULL, scade_il TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS ix_recuperi_conto ON recuperi_password(conto_id);
            """;return cmd.ExecuteNonQuery();});
    }
    public string? Apri(string email)=>_store.InTransazione((cn,tx)=>{using var cmd=cn.CreateCommand();cmd.Transaction=tx;
        cmd.CommandText="SELECT conto_id,impronta_password FROM conti WHERE email=$e AND attivo=1;";
        cmd.Parameters.AddWithValue("$e",email.Trim().ToLowerInvariant());
        using var reader=cmd.ExecuteReader();if(!reader.Read())return null;
        // The reader is closed before the second command runs on the same connection and
        // transaction.
        var id=reader.GetString(0);var password=reader.GetString(1);reader.Close();
        // 32 random bytes become 64 uppercase hex characters, which is exactly the shape Usa
        // accepts.
        var token=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var upsert=cn.CreateCommand();upsert.Transaction=tx;
        // Removes the account's earlier link, which invalidates it, along with expired links of
        // every account, before inserting the new row.
        upsert.CommandText="DELETE FROM recuperi_password WHERE conto_id=$c OR scade_il<=$ora;\nINSERT INTO recuperi_password(impronta,conto_id,password_precedente,scade_il)\n    VALUES($h,$c,$p,$fine);";
        upsert.Parameters.AddWithValue("$c",id);upsert.Parameters.AddWithValue("$h",Hash(token));
        // Times are stored as UTC round-trip strings, so comparing them as text with
        // scade_il<=$ora follows chronological order.
        upsert.Parameters.AddWithValue("$p",password);upsert.Parameters.AddWithValue("$ora",_clock.Now.ToUniversalTime().ToString("O"));
        upsert.Parameters.AddWithValue("$fine",(_clock.Now+Durata).ToUniversalTime().ToString("O"));upsert.ExecuteNonQuery();
        return token;});
    public string? Usa(string token,string nuova)
    {
        if(token is null || token.Length != 64 || !token.All(Uri.IsHexDigit))return LinkNonValido;
        if(nuova.Length>256)return "La password può contenere al massimo 256 caratteri.";
        return _store.InTransazione((cn,tx)=>{using var cmd=cn.CreateCommand();cmd.Transaction=tx;
            cmd.CommandText="""
            SELECT c.conto_id,c.email,c.impronta_password,r.password_precedente,r.scade_il
            FROM recuperi_password r JOIN conti c ON c.conto_id=r.conto_id
            WHERE r.impronta=$h AND c.attivo=1;
            """;
            cmd.Parameters.AddWithValue("$h",Hash(token));using var reader=cmd.ExecuteReader();
            if(!reader.Read())return LinkNonValido;
            var id=reader.GetString(0);var email=reader.GetString(1);
            var corrente=reader.GetString(2);var precedente=reader.GetString(3);
            var scade=DateTimeOffset.Parse(reader.GetString(4));reader.Close();
            // A mismatch means the password changed after the link was issued, for example through
            // another reset, so the old link no longer works.
            if(scade<=_clock.Now || corrente != precedente)return LinkNonValido;
            var controllo=Password.Controlla(nuova,email);if(controllo is not null)return controllo;
            // Checks the new password against the current hash, so it cannot be reset to the same
            // value.
            if(Password.Verifica(nuova,corrente))return "Scegli una password diversa dalla precedente.";
            using var update=cn.CreateCommand();update.Transaction=tx;
            // Resets failed attempts and lockout, ends every open session and deletes the
            // account's reset rows, so the token cannot be used twice.
            update.CommandText="""
            UPDATE conti SET impronta_password=$p,tentativi_falliti=0,bloccato_fino_a=NULL WHERE conto_id=$c;
            UPDATE sessioni SET chiusa_il=$ora WHERE conto_id=$c AND chiusa_il IS NULL;
            DELETE FROM recuperi_password WHERE conto_id=$c;
            """;
            update.Parameters.AddWithValue("$p",Password.Impronta(nuova));
            update.Parameters.AddWithValue("$c",id);
            update.Parameters.AddWithValue("$ora",_clock.Now.ToString("O"));
            update.ExecuteNonQuery();return null;});
    }
    /// <summary>
    /// Usa hashes the presented token the same way, so lookups match rows without the raw token
    /// ever being stored.
    /// </summary>
    private static string Hash(string token)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
