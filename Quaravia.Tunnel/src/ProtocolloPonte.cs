using System.Security.Cryptography;

namespace Quaravia.Tunnel;

/// <summary>
/// Le regole comuni fra il ponte del portale, la postazione e il tecnico: i tempi, gli
/// indirizzi WebSocket del ponte, la forma del codice e l'identificativo di una postazione permanente.
/// </summary>
public static class ProtocolloPonte
{
    /// <summary>Quanto vale il codice a nove cifre dato alla postazione.</summary>
    public static readonly TimeSpan ValiditaCodice = TimeSpan.FromMinutes(10);

    /// <summary>Quanto puo' durare al massimo una sessione incrociata dal ponte.</summary>
    public static readonly TimeSpan DurataMassimaSessione = TimeSpan.FromHours(8);

    /// <summary>Ogni quanto il ponte manda il battito «vivo» allo sportello permanente.</summary>
    public static readonly TimeSpan IntervalloVivo = TimeSpan.FromSeconds(30);

    /// <summary>Le cifre esadecimali dell'identificativo di una postazione permanente.</summary>
    private const int CifreId = 32;

    /// <summary>
    /// L'indirizzo WebSocket di un percorso del ponte sul portale: http diventa ws, https diventa wss;
    /// host, porta e percorso di base del portale restano.
    /// </summary>
    public static Uri Indirizzo(Uri portale, string percorso)
    {
        var schema = portale.Scheme switch
        {
            "https" or "wss" => "wss",
            "http" or "ws" => "ws",
            _ => throw new ArgumentException($"Il portale «{portale}» non e' un indirizzo http o https.", nameof(portale)),
        };
        var b = new UriBuilder(portale)
        {
            Scheme = schema,
            Port = portale.IsDefaultPort ? -1 : portale.Port,
            Path = portale.AbsolutePath.TrimEnd('/') + "/" + percorso.TrimStart('/'),
            Query = "",
            Fragment = "",
        };
        return b.Uri;
    }

    /// <summary>Solo le cifre del testo: «123 456-789» diventa «123456789». Null vale come vuoto.</summary>
    public static string SoloCifre(string? testo)
        => testo is null ? "" : new string(testo.Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// L'identificativo di una postazione permanente: le prime 32 cifre esadecimali (minuscole)
    /// dello SHA-256 della sua chiave pubblica (SubjectPublicKeyInfo).
    /// </summary>
    public static string IdDaChiave(byte[] chiavePubblica)
        => Convert.ToHexStringLower(SHA256.HashData(chiavePubblica))[..CifreId];

    /// <summary>Ha la forma di <see cref="IdDaChiave"/>: 32 cifre esadecimali minuscole.</summary>
    public static bool IdPostazioneValido(string? id)
        => id is { Length: CifreId } && id.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');
}
