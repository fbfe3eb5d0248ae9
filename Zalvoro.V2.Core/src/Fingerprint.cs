using System.Security.Cryptography;
using System.Text;

namespace Zalvoro.V2.Core;

/// <summary>
/// Impronte stabili: SHA-256 esadecimale delle parti, ciascuna preceduta dalla sua lunghezza,
/// così che parti diverse non diano mai la stessa impronta per semplice concatenazione.
/// </summary>
public static class Fingerprint
{
    public static string Of(params string[] parti)
    {
        var sb = new StringBuilder();
        foreach (var p in parti)
        {
            var v = p ?? "";
            sb.Append(v.Length).Append(':').Append(v).Append('|');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    /// <summary>SHA-256 esadecimale (minuscolo) del contenuto di un file.</summary>
    public static string Sha256File(string percorso)
    {
        using var flusso = File.OpenRead(percorso);
        return Convert.ToHexString(SHA256.HashData(flusso)).ToLowerInvariant();
    }

    /// <summary>SHA-256 esadecimale (minuscolo) di un testo in UTF-8.</summary>
    public static string Sha256Text(string testo) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(testo))).ToLowerInvariant();

    /// <summary>L'impronta di un'operazione: lo strumento e il bersaglio che lo strumento stesso descrive.</summary>
    public static string ForTool(string strumento, string bersaglio) => Of("strumento", strumento, bersaglio);
}
