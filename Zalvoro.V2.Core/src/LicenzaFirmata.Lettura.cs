using System.Security.Cryptography;
using System.Text.Json;

namespace Zalvoro.V2.Core;

/// <summary>
/// La lettura del testo firmato: <c>base64url(json).base64url(firma)</c>.
/// </summary>
/// <remarks>
/// Qui si divide il testo e si controlla la firma; il contenuto lo guardano i chiamanti.
/// </remarks>
public static partial class LicenzaFirmata
{
    /// <summary>
    /// Controlla la firma: se non è di chi dice di essere, non vale nient'altro.
    /// </summary>
    private static (byte[]? Dati, string Errore) DatiFirmati(
        string testo, string chiavePubblicaPem, string? cosa = null)
    {
        if (string.IsNullOrWhiteSpace(testo))
            return (null, cosa is null ? "nessuna licenza: il file è vuoto o non c'è" : cosa + " è vuota");

        var pezzi = testo.Trim().Split('.');
        if (pezzi.Length != 2) return (null, (cosa ?? "la licenza") + " non è nella forma attesa (corpo.firma)");

        byte[] dati, firma;
        try { dati = DaBase64Url(pezzi[0]); firma = DaBase64Url(pezzi[1]); }
        catch (Exception) { return (null, (cosa ?? "la licenza") + " è illeggibile: non è base64url"); }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(Pem(chiavePubblicaPem).AsSpan());
            if (!ecdsa.VerifyData(dati, firma, HashAlgorithmName.SHA256))
                return (null, cosa is null
                    ? "la firma non torna: questa licenza non è stata emessa da noi, oppure è stata modificata"
                    : "la firma non torna: " + cosa + " non viene dal nostro portale, " +
                          "oppure è stata modificata");
        }
        catch (Exception e)
        {
            return (null, "la firma non si è potuta controllare: " + e.GetBaseException().Message);
        }

        return (dati, "");
    }

    private static string Base64Url(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] DaBase64Url(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(t.PadRight(t.Length + (4 - t.Length % 4) % 4, '='));
    }
}
