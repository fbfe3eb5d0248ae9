using System.Security.Cryptography;
using System.Text;

namespace Zalvoro.V2.Scada;

/// <summary>
/// Il logo del progetto. Si accetta PNG, JPEG o SVG, con un limite in byte e, per PNG e JPEG, in pixel.
/// Il tipo si riconosce <b>dal contenuto</b>, non dall'estensione: un'estensione è solo un nome e un nome non è una prova.
/// L'SVG passa per <c>SvgSicuro</c> e si tiene nella sua forma ripulita.
/// </summary>
public static class Logo
{
    /// <summary>Sessantaquattro KB: un marchio di questa dimensione sta largo.</summary>
    public const int MassimoByte = 64 * 1024;
    /// <summary>Il logo è al massimo <c>960×240</c> pixel, non di più.</summary>
    public const int MassimaLarghezza = 960;
    public const int MassimaAltezza = 240;

    public const string Png = "image/png";
    public const string Jpeg = "image/jpeg";
    public const string Svg = "image/svg+xml";

    /// <summary>
    /// Il file caricato dal portale, ridotto al logo da tenere: si guarda il contenuto, lo si misura, e se è un SVG
    /// lo si ripulisce. La prima cosa che non va ferma il caricamento, col suo motivo.
    /// </summary>
    public static (LogoScada?, string Motivo) Prepara(byte[] dati)
    {
        if (dati.Length == 0) return (null, "Il file è vuoto.");
        if (dati.Length > 4 * MassimoByte)
            return (null, $"Il file è di {dati.Length / 1024} KB: il logo sta al massimo in {MassimoByte / 1024} KB.");
        var tipo = Riconosci(dati);
        var da_tenere = dati;
        int larghezza, altezza;
        switch (tipo)
        {
            case Png:
                if (!DimensioniPng(dati, out larghezza, out altezza))
                    return (null, "PNG rovinato: l'intestazione IHDR non si legge.");
                break;
            case Jpeg:
                if (!DimensioniJpeg(dati, out larghezza, out altezza))
                    return (null, "JPEG rovinato: le dimensioni non si leggono.");
                break;
            case Svg:
                var svg = SvgSicuro.Pulisci(Encoding.UTF8.GetString(dati), out var motivo_svg,
                    out larghezza, out altezza);
                if (svg is null) return (null, motivo_svg!);
                da_tenere = Encoding.UTF8.GetBytes(svg);
                break;
            default:
                return (null, "Il logo dev'essere PNG, JPEG o SVG: questo file non è nessuno dei tre (si guarda "
                    + "il contenuto, non il nome).");
        }
        if (da_tenere.Length > MassimoByte)
            return (null, $"Il logo è di {da_tenere.Length / 1024} KB: al massimo {MassimoByte / 1024} KB. "
                + "Rimpiccioliscilo o salvalo compresso.");
        // Il limite in pixel vale per PNG e JPEG, non per l'SVG.
        if (tipo != Svg && (larghezza > MassimaLarghezza || altezza > MassimaAltezza))
            return (null, $"Il logo è di {larghezza}×{altezza} pixel: al massimo {MassimaLarghezza}×{MassimaAltezza}.");
        if (larghezza < 1 || altezza < 1) return (null, "Il logo non ha dimensioni.");
        var sha = Convert.ToHexString(SHA256.HashData(da_tenere)).ToLowerInvariant();
        return (new LogoScada(tipo, larghezza, altezza, sha, Convert.ToBase64String(da_tenere)), null);
    }

    /// <summary>
    /// Ricontrolla un logo già scritto nel tema: base64 leggibile, sha256 giusto, e preparato da capo deve venire
    /// uguale a come è dichiarato.
    /// </summary>
    public static IReadOnlyList<Difetto> Difetti(LogoScada logo)
    {
        byte[] byte_;
        try { byte_ = Convert.FromBase64String(logo.Base64 ?? ""); }
        catch (FormatException) { return new[] { new Difetto("logo", "Il logo non è base64 leggibile.") }; }
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(byte_)), logo.Sha256, StringComparison.OrdinalIgnoreCase))
            return new[] { new Difetto("logo", "Il logo non corrisponde al suo sha256: è stato cambiato dopo.") };
        var (rifatto, motivo) = Prepara(byte_);
        if (rifatto is null) return new[] { new Difetto("logo", motivo) };
        if (rifatto.Tipo != logo.Tipo || rifatto.Larghezza != logo.Larghezza || rifatto.Altezza != logo.Altezza)
            return new[]
            {
                new Difetto("logo", $"Il logo dichiara {logo.Tipo} {logo.Larghezza}×{logo.Altezza} ed è "
                    + $"{rifatto.Tipo} {rifatto.Larghezza}×{rifatto.Altezza}."),
            };
        // Un SVG che non è nella forma ripulita è stato cambiato dopo: non lo accetto.
        if (rifatto.Base64 != logo.Base64)
            return new[] { new Difetto("logo", "L'SVG del logo non è nella forma ripulita: è stato cambiato dopo la pulizia, non lo accetto.") };
        return Array.Empty<Difetto>();
    }

    /// <summary>Il tipo dal contenuto: la firma di PNG e JPEG, e per l'SVG <c>&lt;?xml</c>, <c>&lt;svg</c> o un commento all'inizio.</summary>
    public static string? Riconosci(byte[] d)
    {
        if (d.Length >= 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47
            && d[4] == 0x0D && d[5] == 0x0A && d[6] == 0x1A && d[7] == 0x0A) return Png;
        if (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return Jpeg;
        var inizio = Encoding.UTF8.GetString(d, 0, Math.Min(d.Length, 512)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        return inizio.StartsWith("<?xml", StringComparison.Ordinal)
            || inizio.StartsWith("<svg", StringComparison.Ordinal)
            || inizio.StartsWith("<!--", StringComparison.Ordinal) ? Svg : null;
    }

    /// <summary>Le dimensioni di un PNG dall'intestazione <c>IHDR</c> (che viene sempre prima di ogni altro blocco).</summary>
    static bool DimensioniPng(byte[] d, out int larghezza, out int altezza)
    {
        larghezza = altezza = 0;
        if (d.Length < 24 || d[12] != 0x49 || d[13] != 0x48 || d[14] != 0x44 || d[15] != 0x52) return false;
        larghezza = (int)Math.Min(int.MaxValue, (uint)d[16] << 24 | (uint)d[17] << 16 | (uint)d[18] << 8 | d[19]);
        altezza = (int)Math.Min(int.MaxValue, (uint)d[20] << 24 | (uint)d[21] << 16 | (uint)d[22] << 8 | d[23]);
        return true;
    }

    /// <summary>Le dimensioni di un JPEG dal blocco <c>SOFn</c>: si salta un blocco alla volta fino ad arrivarci.</summary>
    static bool DimensioniJpeg(byte[] d, out int larghezza, out int altezza)
    {
        larghezza = altezza = 0;
        var i = 2;
        while (i + 3 < d.Length)
        {
            if (d[i] != 0xFF) return false;
            var marcatore = d[i + 1];
            if (marcatore == 0xFF) { i++; continue; }
            // Marcatori senza lunghezza: da saltare a due byte.
            if (marcatore is 0x01 or 0xD8 or >= 0xD0 and <= 0xD7) { i += 2; continue; }
            if (marcatore is 0xD9 or 0xDA) return false;
            var lunghezza = (d[i + 2] << 8) | d[i + 3];
            if (lunghezza < 2) return false;
            // SOF0..SOF15 meno i tre che non sono frame: lì stanno altezza e larghezza.
            if (marcatore is >= 0xC0 and <= 0xCF
                    && marcatore is not 0xC4 and not 0xC8 and not 0xCC)
            {
                if (i + 8 >= d.Length) return false;
                altezza = (d[i + 5] << 8) | d[i + 6];
                larghezza = (d[i + 7] << 8) | d[i + 8];
                return true;
            }
            i += 2 + lunghezza;
        }
        return false;
    }
}
