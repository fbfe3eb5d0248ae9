/*
 * Encrypts JSON answers with AES-GCM under a 32-byte key and keeps them in the ai_risposte table,
 * keyed by account and request id, until they expire. PreparaRicevuta validates and encrypts the
 * answer, SalvaProntaIn writes it inside a transaction the caller supplies, and SalvaIn chains the
 * two. Leggi decrypts an unexpired row, and EliminaScaduti deletes rows whose expiry has passed.
 * Both ids are bound into the cipher as associated data, so a row moved under other ids fails to
 * decrypt. The key lives for the object's lifetime and is wiped on Dispose.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// Ricevute AI cifrate, legate a conto e richiesta e cancellate alla scadenza.
/// </summary>
public sealed class RisposteAiArchivio : IDisposable
{
    /// <summary>
    /// Each row expires 24 hours after it is saved; SalvaProntaIn uses this span to set scade_il.
    /// </summary>
    public static readonly TimeSpan Conservazione = TimeSpan.FromHours(24);
    /// <summary>
    /// The limit counts UTF-8 bytes, not characters: 16 * 1024 * 1024 = 16,777,216 bytes.
    /// </summary>
    public const int MassimoBytes = 16 * 1024 * 1024;
    private readonly ZalvoroStore _store;
    private readonly IClock _clock;
    private readonly byte[] _chiave;
    public RisposteAiArchivio(ZalvoroStore store, IClock clock, string chiaveBase64)
    {
        _store = store; _clock = clock;
        // A malformed Base64 string is reported as an InvalidOperationException instead of a
        // FormatException.
        try { _chiave = Convert.FromBase64String(chiaveBase64 ?? ""); }
        catch (FormatException) { throw new InvalidOperationException("Chiave dell'archivio AI non valida."); }
        // A 32-byte key selects AES-256; a key of any other length is zeroed before the
        // constructor throws.
        if (_chiave.Length != 32) { CryptographicOperations.ZeroMemory(_chiave); throw new InvalidOperationException("L'archivio AI richiede una chiave server AES da 32 byte."); }
    }
    /// <summary>
    /// Impronta is the SHA-256 hash of the plaintext, kept so that a later save with different
    /// content can be detected.
    /// </summary>
    public sealed record RicevutaPronta(string ContoId, string RichiestaId, byte[] Ciphertext, byte[] Nonce, byte[] Tag, byte[] Impronta);
    private sealed record Cifrata(byte[] Contenuto, byte[] Nonce, byte[] Tag, DateTimeOffset ScadeIl);
    public RicevutaPronta PreparaRicevuta(string contoId, string richiestaId, string rispostaJson)
    {
        ControllaId(contoId, richiestaId);
        var bytes = Encoding.UTF8.GetBytes(rispostaJson);
        try
        {
            // The size check runs before parsing, so oversized input is never parsed.
            if (bytes.Length > MassimoBytes) throw new ArgumentException("Risposta AI troppo grande per la ricevuta recuperabile.");
            // Only an object root is accepted: an array or scalar root throws here, and malformed
            // JSON makes Parse throw.
            using (var doc = System.Text.Json.JsonDocument.Parse(bytes)) if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) throw new ArgumentException("Risposta AI non valida.");
            var impronta = SHA256.HashData(bytes);
            // Each receipt gets a fresh random 12-byte nonce, and the ciphertext has the same
            // length as the plaintext.
            var nonce = RandomNumberGenerator.GetBytes(12); var tag = new byte[16]; var cifrato = new byte[bytes.Length];
            using var aes = new AesGcm(_chiave, tag.Length);
            // Leggi must rebuild this associated data from the same ids, or decryption fails.
            aes.Encrypt(nonce, bytes, cifrato, tag, Ambito(contoId, richiestaId));
            return new(contoId, richiestaId, cifrato, nonce, tag, impronta);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    public void SalvaProntaIn(SqliteConnection cn, SqliteTransaction tx, RicevutaPronta p)
    {
        // An existing row makes the call a no-op when its hash matches byte for byte, so retrying
        // the same answer is harmless. A different hash throws.
        using (var read = cn.CreateCommand()) { read.Transaction = tx; read.CommandText = "SELECT impronta FROM ai_risposte WHERE conto_id=$c AND richiesta_id=$r;"; read.Parameters.AddWithValue("$c", p.ContoId); read.Parameters.AddWithValue("$r", p.RichiestaId); if (read.ExecuteScalar() is byte[] vecchia) { if (!CryptographicOperations.FixedTimeEquals(vecchia, p.Impronta)) throw new InvalidOperationException("La ricevuta di una richiesta AI non può essere sostituita."); return; } }
        using var cmd = cn.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO ai_risposte(conto_id,richiesta_id,contenuto,nonce,tag,impronta,creata_il,scade_il)\nVALUES($c,$r,$v,$n,$t,$h,$q,$s);";
        // Both timestamps are stored as round-trip UTC strings from Iso.
        cmd.Parameters.AddWithValue("$c", p.ContoId); cmd.Parameters.AddWithValue("$r", p.RichiestaId); cmd.Parameters.AddWithValue("$v", p.Ciphertext); cmd.Parameters.AddWithValue("$n", p.Nonce); cmd.Parameters.AddWithValue("$t", p.Tag); cmd.Parameters.AddWithValue("$h", p.Impronta); cmd.Parameters.AddWithValue("$q", Iso(_clock.Now)); cmd.Parameters.AddWithValue("$s", Iso(_clock.Now + Conservazione)); cmd.ExecuteNonQuery();
    }
    public void SalvaIn(SqliteConnection cn, SqliteTransaction tx, string contoId, string richiestaId, string rispostaJson)
    {
        SalvaProntaIn(cn, tx, PreparaRicevuta(contoId, richiestaId, rispostaJson));
    }
    public string? Leggi(string contoId, string richiestaId)
    {
        ControllaId(contoId, richiestaId);
        // The expiry is parsed back from its stored text; a missing row gives null.
        var cifrata = _store.InLettura(cn => { using var cmd = cn.CreateCommand(); cmd.CommandText = "SELECT contenuto,nonce,tag,scade_il FROM ai_risposte WHERE conto_id=$c AND richiesta_id=$r;"; cmd.Parameters.AddWithValue("$c", contoId); cmd.Parameters.AddWithValue("$r", richiestaId); using var r = cmd.ExecuteReader(); return r.Read() ? new Cifrata((byte[])r[0], (byte[])r[1], (byte[])r[2], DateTimeOffset.Parse(r.GetString(3), CultureInfo.InvariantCulture)) : null; });
        // An expired row that is still stored is treated as absent, already at the exact ScadeIl
        // instant.
        if (cifrata == null || cifrata.ScadeIl <= _clock.Now) return null;
        var bytes = new byte[cifrata.Contenuto.Length];
        // Decrypt throws if the tag, nonce or associated data do not match.
        try { using var aes = new AesGcm(_chiave, 16); aes.Decrypt(cifrata.Nonce, cifrata.Contenuto, cifrata.Tag, bytes, Ambito(contoId, richiestaId)); return Encoding.UTF8.GetString(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    public int EliminaScaduti()
    {
        // The textual comparison orders correctly because Iso always writes UTC in one fixed-width
        // format; the method returns the number of deleted rows.
        return _store.InTransazione((cn, tx) => { using var cmd = cn.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "DELETE FROM ai_risposte WHERE scade_il<=$q;"; cmd.Parameters.AddWithValue("$q", Iso(_clock.Now)); return cmd.ExecuteNonQuery(); });
    }
    public void Dispose() => CryptographicOperations.ZeroMemory(_chiave);
    private static string Iso(DateTimeOffset q) => q.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// The NUL separator keeps "ab"+"c" and "a"+"bc" distinct, and ControllaId ensures neither id
    /// contains NUL.
    /// </summary>
    private static byte[] Ambito(string conto, string richiesta) => Encoding.UTF8.GetBytes(conto + "\0" + richiesta);
    /// <summary>
    /// Each id must be non-blank, at most 256 characters long, and free of control characters.
    /// </summary>
    private static void ControllaId(string conto, string richiesta) { if (string.IsNullOrWhiteSpace(conto) || string.IsNullOrWhiteSpace(richiesta) || conto.Length > 256 || richiesta.Length > 256 || conto.Any(char.IsControl) || richiesta.Any(char.IsControl)) throw new ArgumentException("Identificativo della ricevuta AI non valido."); }
}
