/*
 * Holds two parts of the local portal: an encrypted, time-limited store for AI command replies,
 * and the HTTP endpoints for password recovery. RisposteAiArchivio encrypts each JSON reply with
 * AES-GCM under a 32-byte server key and binds it to the account and request ids through
 * associated data. SalvaIn writes inside the caller's SQLite transaction, Leggi decrypts through
 * the store's read path, and EliminaScaduti purges rows by expiry. RecuperoDelPortale.Mappa
 * registers a request endpoint that only enqueues mail on PostaRecupero, and a confirm endpoint
 * that passes the token and new password to the workbench.
 */
namespace Zalvoro.V2.Local;

using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Engine;

/// <summary>
/// Le ricevute dei comandi AI sono cifrate con una chiave non tratta dalla
/// busta dati del backup, con AAD legato a conto e richiesta: un blocco non
/// puo diventare la risposta di un altro conto o di un'altra richiesta.
/// </summary>
public sealed class RisposteAiArchivio : System.IDisposable
{
    /// <summary>Per quanto tempo la ricevuta resta leggibile.</summary>
    public static readonly System.TimeSpan Conservazione = System.TimeSpan.FromHours(24);
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes. The limit is checked against the UTF-8 encoded reply,
    /// not its character count.
    /// </summary>
    public const int MassimoBytes = 16 * 1024 * 1024;

    public RisposteAiArchivio(ZalvoroStore store, IClock clock, string chiaveBase64)
    {
        _store = store;
        _clock = clock;
        try
        {
            // A malformed key is reported as InvalidOperationException, the same exception type
            // the length check below throws, so every rejected key surfaces the same way.
            _chiave = System.Convert.FromBase64String(chiaveBase64 ?? "");
        }
        catch (System.FormatException)
        {
            throw new System.InvalidOperationException("Chiave dell'archivio AI non valida.");
        }

        // AES-256 needs exactly 32 bytes. The decoded bytes are wiped before throwing, so a
        // rejected key does not stay in memory.
        if (_chiave.Length != 32)
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(_chiave);
            throw new System.InvalidOperationException("L'archivio AI richiede una chiave server AES da 32 byte.");
        }
    }

    /// <summary>
    /// Stores a reply using the caller's connection and transaction, so it commits or rolls back
    /// together with the caller's other writes. Saving is idempotent per (conto, richiesta): the
    /// same bytes again return without writing, while different bytes throw.
    /// </summary>
    public void SalvaIn(
        Microsoft.Data.Sqlite.SqliteConnection cn,
        Microsoft.Data.Sqlite.SqliteTransaction tx,
        string contoId,
        string richiestaId,
        string rispostaJson)
    {
        ControllaId(contoId, richiestaId);
        byte[] testo = System.Text.Encoding.UTF8.GetBytes(rispostaJson);
        try
        {
            if (testo.Length > MassimoBytes)
            {
                throw new System.ArgumentException("Risposta AI troppo grande per la ricevuta recuperabile.");
            }

            // The parse only validates. Input that is not JSON throws JsonException, and valid
            // JSON whose root is an array, string or number is rejected as well.
            using (System.Text.Json.JsonDocument ignored = System.Text.Json.JsonDocument.Parse(testo))
            {
                if (ignored.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    throw new System.ArgumentException("Risposta AI non valida.");
                }
            }

            // A repeated save is compared against this SHA-256 of the plaintext. FixedTimeEquals
            // does the comparison without stopping early at the first differing byte.
            byte[] impronta = System.Security.Cryptography.SHA256.HashData(testo);
            using (Microsoft.Data.Sqlite.SqliteCommand esiste = cn.CreateCommand())
            {
                esiste.Transaction = tx;
                esiste.CommandText = "SELECT impronta FROM ai_risposte WHERE conto_id=$c AND richiesta_id=$r;";
                esiste.Parameters.AddWithValue("$c", contoId);
                esiste.Parameters.AddWithValue("$r", richiestaId);
                if (esiste.ExecuteScalar() is byte[] attuale)
                {
                    if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(attuale, impronta))
                    {
                        throw new System.InvalidOperationException("La ricevuta di una richiesta AI non può essere sostituita.");
                    }

                    return;
                }
            }

            // A fresh random 12-byte nonce for every row avoids reusing a nonce under the same
            // key. The nonce and the 16-byte tag are stored next to the ciphertext, which has the
            // same length as the plaintext.
            byte[] nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
            byte[] tag = new byte[16];
            byte[] cifrato = new byte[testo.Length];
            using (System.Security.Cryptography.AesGcm aes = new System.Security.Cryptography.AesGcm(_chiave, tag.Length))
            {
                // Ambito supplies the associated data, so decrypting with another account or
                // request id fails the tag check.
                aes.Encrypt(nonce, testo, cifrato, tag, Ambito(contoId, richiestaId));
            }

            using Microsoft.Data.Sqlite.SqliteCommand cm = cn.CreateCommand();
            cm.Transaction = tx;
            cm.CommandText = "INSERT INTO ai_risposte(conto_id,richiesta_id,contenuto,nonce,tag,impronta,creata_il,scade_il)\nVALUES($c,$r,$v,$n,$t,$h,$q,$s);";
            cm.Parameters.AddWithValue("$c", contoId);
            cm.Parameters.AddWithValue("$r", richiestaId);
            cm.Parameters.AddWithValue("$v", cifrato);
            cm.Parameters.AddWithValue("$n", nonce);
            cm.Parameters.AddWithValue("$t", tag);
            cm.Parameters.AddWithValue("$h", impronta);
            cm.Parameters.AddWithValue("$q", Iso(_clock.Now));
            // Expiry is the creation time plus Conservazione, which is 24 hours later.
            cm.Parameters.AddWithValue("$s", Iso(_clock.Now + Conservazione));
            cm.ExecuteNonQuery();
        }
        finally
        {
            // The plaintext buffer is wiped on every path, including the size and JSON rejections.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(testo);
        }
    }

    /// <summary>
    /// Returns null for a missing or expired row. A row whose tag does not verify for these ids
    /// makes Decrypt throw instead of returning null.
    /// </summary>
    public string? Leggi(string contoId, string richiestaId)
    {
        ControllaId(contoId, richiestaId);
        Cifrata? cifrata = _store.InLettura(cn =>
        {
            using Microsoft.Data.Sqlite.SqliteCommand cm = cn.CreateCommand();
            cm.CommandText = "SELECT contenuto,nonce,tag,scade_il FROM ai_risposte WHERE conto_id=$c AND richiesta_id=$r;";
            cm.Parameters.AddWithValue("$c", contoId);
            cm.Parameters.AddWithValue("$r", richiestaId);
            using Microsoft.Data.Sqlite.SqliteDataReader r = cm.ExecuteReader();
            return r.Read()
                ? new Cifrata((byte[])r[0], (byte[])r[1], (byte[])r[2], System.DateTimeOffset.Parse(r.GetString(3), System.Globalization.CultureInfo.InvariantCulture))
                : null;
        });
        // Expiry is checked here against the clock, so a row already past scade_il but not yet
        // purged by EliminaScaduti still reads as null.
        if (cifrata is null || cifrata.ScadeIl <= _clock.Now)
        {
            return null;
        }

        byte[] testo = new byte[cifrata.Contenuto.Length];
        try
        {
            using System.Security.Cryptography.AesGcm aes = new System.Security.Cryptography.AesGcm(_chiave, 16);
            aes.Decrypt(cifrata.Nonce, cifrata.Contenuto, cifrata.Tag, testo, Ambito(contoId, richiestaId));
            return System.Text.Encoding.UTF8.GetString(testo);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(testo);
        }
    }

    /// <summary>
    /// Deletes, in its own store transaction, every row whose scade_il is at or before now, and
    /// returns the number of rows removed.
    /// </summary>
    public int EliminaScaduti()
    {
        return _store.InTransazione((cn, tx) =>
        {
            using Microsoft.Data.Sqlite.SqliteCommand cm = cn.CreateCommand();
            cm.Transaction = tx;
            // scade_il is compared as text. This orders correctly because Iso writes every
            // timestamp in UTC with the same round-trip format, so string order matches time
            // order.
            cm.CommandText = "DELETE FROM ai_risposte WHERE scade_il<=$q;";
            cm.Parameters.AddWithValue("$q", Iso(_clock.Now));
            return cm.ExecuteNonQuery();
        });
    }

    public void Dispose()
    {
        // Wipes the in-memory key bytes.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(_chiave);
    }

    private readonly ZalvoroStore _store;
    private readonly IClock _clock;
    private readonly byte[] _chiave;

    private sealed record Cifrata(byte[] Contenuto, byte[] Nonce, byte[] Tag, System.DateTimeOffset ScadeIl);

    private static string Iso(System.DateTimeOffset q)
    {
        return q.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Joins the ids with a NUL character. ControllaId rejects control characters, so NUL cannot
    /// appear inside either id; for example, ("a", "bc") and ("ab", "c") produce different bytes.
    /// </summary>
    private static byte[] Ambito(string conto, string richiesta)
    {
        return System.Text.Encoding.UTF8.GetBytes(conto + "\0" + richiesta);
    }

    /// <summary>
    /// Ids must be non-blank, at most 256 characters long and free of control characters. Any
    /// violation throws ArgumentException before the database or the cipher is touched.
    /// </summary>
    private static void ControllaId(string conto, string richiesta)
    {
        if (System.String.IsNullOrWhiteSpace(conto)
            || System.String.IsNullOrWhiteSpace(richiesta)
            || conto.Length > 256
            || richiesta.Length > 256
            || conto.Any(System.Char.IsControl)
            || richiesta.Any(System.Char.IsControl))
        {
            throw new System.ArgumentException("Identificativo della ricevuta AI non valido.");
        }
    }
}

/// <summary>
/// L'HTTP del recupero della password, fuori dalla busta chiusa (il visitatore
/// non ha alcuna password). Il gettone nasce e muore nel banco; qui c'e solo
/// l'assorbitore con la propria finestra e il drenaggio delle email, i cui
/// indizzi spaziano persone diverse e non entrano nella busta del titolare.
/// La risposta della richiesta e identica per un indirizzo registrato e per uno
/// sconosciuto: l'HTTP non presta l'unico confronto che il banco non presta da
/// solo.
/// </summary>
public static class RecuperoDelPortale
{
    public const string Ricevuta = "Se l'indirizzo corrisponde a un conto attivo, riceverai un link per scegliere una nuova password. Controlla anche la cartella spam.";

    public sealed record Richiesta(string Email);

    public sealed record Conferma(string Gettone, string Password);

    public static void Mappa(WebApplication app, System.Func<Microsoft.AspNetCore.Http.HttpContext, string> indirizzoPubblico)
    {
        app.MapPost("/api/recupero-password/richiedi", (HttpContext ctx, Richiesta r, PostaRecupero coda,
            IInvioEmail posta, LimiteRichieste limiti) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            // Allows at most 10 requests per caller address per hour. The key prefix keeps this
            // counter separate from the per-account and confirm counters.
            if (!limiti.Chiedi("recupero-ip|" + LimiteRichieste.Chiamante(ctx), 10, System.TimeSpan.FromHours(1)).Consentito)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Troppi tentativi. Riprova più tardi." }, statusCode: 429);
            }

            // Returns 503 when mail sending is not configured or no public address is available
            // for the link. This check comes before the submitted email is examined.
            if (!posta.Configurato || indirizzoPubblico(ctx) is not { } sito)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Il recupero non è disponibile in questo momento. Riprova più tardi." }, statusCode: 503);
            }

            // The address is trimmed and lower-cased, so differently typed forms of one address
            // share the same per-account counter.
            string email = (r.Email ?? "").Trim().ToLowerInvariant();
            if (email.Length <= 254 && Conti.IndirizzoSpedibile(email))
            {
                // The per-account counter key uses the hex SHA-256 of the address rather than the
                // address itself.
                string pseudonimo = System.Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(email)));
                // Only a full queue changes the answer. An address that fails the checks, or
                // exceeds 3 requests per hour, still gets the generic Ricevuta, so the response
                // does not reveal which case occurred.
                if (limiti.Chiedi("recupero-conto|" + pseudonimo, 3, System.TimeSpan.FromHours(1)).Consentito
                    && !coda.Accoda(email, sito))
                {
                    return Microsoft.AspNetCore.Http.Results.Json(new { error = "Il servizio è occupato. Riprova tra poco." }, statusCode: 503);
                }
            }

            return Microsoft.AspNetCore.Http.Results.Json(new { riuscita = Ricevuta });
        });

        app.MapPost("/api/recupero-password/conferma", (HttpContext ctx, Conferma r, Workbench w,
            LimiteRichieste limiti) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            // Allows at most 20 confirm attempts per caller address per hour.
            if (!limiti.Chiedi("recupero-conferma|" + LimiteRichieste.Chiamante(ctx), 20, System.TimeSpan.FromHours(1)).Consentito)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Troppi tentativi. Riprova più tardi." }, statusCode: 429);
            }

            // A null password becomes an empty string. Usa returns null on success, or an error
            // message that is sent back with status 400.
            string? errore = w.Commercio.RecuperoPassword.Usa(r.Gettone, r.Password ?? "");
            return errore is null
                ? Microsoft.AspNetCore.Http.Results.Json(new { riuscita = "Password aggiornata. Accedi con la nuova password; le sessioni precedenti sono state chiuse." })
                : Microsoft.AspNetCore.Http.Results.Json(new { error = errore }, statusCode: 400);
        });
    }
}
