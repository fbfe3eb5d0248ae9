using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Un certificato di server OPC UA: soggetto, impronte, validità e file in cui è conservato.
/// </summary>
public sealed record CertificatoOpcUa(string Soggetto, string ImprontaSha1, string ImprontaSha256,
    DateTimeOffset ValidoDal, DateTimeOffset ValidoFino, string File)
{
    public override string ToString() =>
        $"{Soggetto} — SHA-256 {ImprontaSha256}, SHA-1 {ImprontaSha1}, valido dal {ValidoDal:yyyy-MM-dd} al {ValidoFino:yyyy-MM-dd}";
}

/// <summary>
/// Il registro dei certificati OPC UA di una postazione, diviso nelle cartelle «own», «trusted»,
/// «issuer» e «rejected».
/// </summary>
public sealed class CertificatiOpcUa
{
    private string cartella;

    public CertificatiOpcUa(string cartellaPki) =>
        cartella = cartellaPki;

    public string Cartella => cartella;
    public string Propri => Path.Combine(cartella, "own");
    public string Fidati => Path.Combine(cartella, "trusted");
    public string Autorita => Path.Combine(cartella, "issuer");
    public string Rifiutati => Path.Combine(cartella, "rejected");

    // I certificati di ogni cartella stanno nella sottocartella «certs».
    private static string Certs(string store) => Path.Combine(store, "certs");

    /// <summary>I certificati respinti e non ancora accettati.</summary>
    public IReadOnlyList<CertificatoOpcUa> InAttesa() => Elenca(Certs(Rifiutati));

    /// <summary>Quelli per cui è stata data fiducia.</summary>
    public IReadOnlyList<CertificatoOpcUa> DichiaratiFidati() => Elenca(Certs(Fidati));

    /// <summary>
    /// Il certificato proprio con la scadenza più lontana, o null se non ce n'è nessuno.
    /// </summary>
    public CertificatoOpcUa? DiQuaravia() =>
        Elenca(Certs(Propri)).OrderByDescending(c => c.ValidoFino).FirstOrDefault();

    /// <summary>
    /// Dichiara fidato il certificato in attesa con l'impronta indicata, scritta intera (SHA-1 o
    /// SHA-256): lo copia tra i fidati e toglie dai respinti tutti quelli che corrispondono.
    /// </summary>
    public CertificatoOpcUa DichiaraFidato(string impronta)
    {
        var chiave = Normalizza(impronta);
        var corrispondono = InAttesa().Where(c => Corrisponde(c, chiave)).ToList();

        if (corrispondono.Count == 0)
            throw new ArgumentException(
                $"Nessun certificato in attesa con l'impronta «{impronta}». Quelli in attesa li elenca «--certificati-opcua»; l'impronta va scritta intera (40 cifre SHA-1 o 64 SHA-256).");

        var da = corrispondono[0];
        Directory.CreateDirectory(Certs(Fidati));
        var sara = Path.Combine(Certs(Fidati), Path.GetFileName(da.File));
        File.Copy(da.File, sara, overwrite: true);
        foreach (var c in corrispondono) File.Delete(c.File);
        return da with { File = sara };
    }

    /// <summary>Toglie la fiducia ai certificati con l'impronta indicata; dice se ne ha tolto almeno uno.</summary>
    public bool TogliFiducia(string impronta)
    {
        var chiave = Normalizza(impronta);
        var tolti = DichiaratiFidati().Where(c => Corrisponde(c, chiave)).ToList();
        foreach (var c in tolti) File.Delete(c.File);
        return tolti.Count > 0;
    }

    /// <summary>
    /// Registra un certificato respinto nella cartella dei rifiutati, una sola volta per impronta.
    /// </summary>
    public CertificatoOpcUa RegistraRifiutato(X509Certificate2 certificato)
    {
        var descritto = Descrivi(certificato, "");
        var cartella = Certs(Rifiutati);
        Directory.CreateDirectory(cartella);

        // Una sola copia per impronta.
        var gia = Elenca(cartella).FirstOrDefault(c => c.ImprontaSha1 == descritto.ImprontaSha1);
        if (gia is not null) return gia;

        var file = Path.Combine(cartella, $"{NomeFile(certificato)} [{descritto.ImprontaSha1}].der");
        File.WriteAllBytes(file, certificato.RawData);
        return descritto with { File = file };
    }

    public static CertificatoOpcUa Descrivi(X509Certificate2 c, string file) => new(
        c.Subject,
        Convert.ToHexString(c.GetCertHash(HashAlgorithmName.SHA1)),
        Convert.ToHexString(c.GetCertHash(HashAlgorithmName.SHA256)),
        new DateTimeOffset(c.NotBefore.ToUniversalTime(), TimeSpan.Zero),
        new DateTimeOffset(c.NotAfter.ToUniversalTime(), TimeSpan.Zero),
        file);

    private static IReadOnlyList<CertificatoOpcUa> Elenca(string cartella)
    {
        if (!Directory.Exists(cartella)) return [];

        var trovati = new List<CertificatoOpcUa>();
        foreach (var file in Directory.GetFiles(cartella).Order(StringComparer.Ordinal))
        {
            try
            {
                using var c = X509CertificateLoader.LoadCertificateFromFile(file);
                trovati.Add(Descrivi(c, file));
            }
            catch (CryptographicException) { }
        }

        return trovati;
    }

    private static string Normalizza(string impronta)
    {
        var grezzo = new string((impronta ?? "").Where(char.IsAsciiHexDigit).ToArray()).ToUpperInvariant();
        return grezzo.Length is not (40 or 64)
            ? throw new ArgumentException(
                $"«{impronta}» non è un'impronta intera: servono 40 cifre esadecimali (SHA-1) o 64 (SHA-256). Un pezzo di impronta non basta: due certificati diversi possono cominciare allo stesso modo.")
            : grezzo;
    }

    private static bool Corrisponde(CertificatoOpcUa c, string chiave) =>
        string.Equals(c.ImprontaSha1, chiave, StringComparison.Ordinal) ||
        string.Equals(c.ImprontaSha256, chiave, StringComparison.Ordinal);

    private static string NomeFile(X509Certificate2 c)
    {
        var nome = new string((c.GetNameInfo(X509NameType.SimpleName, false) ?? "server")
            .Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '_')
            .ToArray());
        return nome.Length == 0 ? "server" : nome[..Math.Min(nome.Length, 60)];
    }

    internal static string Data(DateTimeOffset d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/// <summary>
/// I tempi con cui il driver parla ai server OPC UA.
/// </summary>
public sealed record TempiOpcUa(
    TimeSpan Richiesta,
    TimeSpan Collegamento,
    TimeSpan KeepAlive,
    TimeSpan Riconnessione,
    TimeSpan RiconnessioneMassima,
    TimeSpan AttesaFraTentativi)
{
    /// <summary>I tempi predefiniti.</summary>
    public static readonly TempiOpcUa Predefiniti = new(
        Richiesta: TimeSpan.FromSeconds(5),
        Collegamento: TimeSpan.FromSeconds(10),
        KeepAlive: TimeSpan.FromSeconds(5),
        Riconnessione: TimeSpan.FromSeconds(1),
        RiconnessioneMassima: TimeSpan.FromSeconds(15),
        AttesaFraTentativi: TimeSpan.FromSeconds(5));
}

/// <summary>
/// La credenziale, utente e password, con cui il driver si identifica a un server.
/// </summary>
public sealed class CredenzialeOpcUa
{
    public CredenzialeOpcUa(string utente, string password)
    {
        Utente = utente;
        Password = password;
    }

    public string Utente { get; }

    public string Password { get; }

    public override string ToString() => $"credenziale OPC UA dell'utente «{Utente}» (password non mostrata)";
}

/// <summary>
/// La cartella dei certificati di una postazione e la funzione che dà, per un server, la credenziale
/// con cui identificarsi, se ce n'è una.
/// </summary>
public sealed record PostazioneOpcUa(string CartellaCertificati, Func<string, CredenzialeOpcUa?> Credenziale);

/// <summary>
/// Un guasto dello strato OPC UA.
/// </summary>
public class OpcUaDriverException : Exception
{
    private bool esitoIgnoto;

    public OpcUaDriverException(string message, bool esitoIgnoto = false) : base(message) =>
        this.esitoIgnoto = esitoIgnoto;

    /// <summary>
    /// Vero quando l'operazione è andata storta ma il suo esito sulla macchina non è noto.
    /// </summary>
    public bool EsitoIgnoto => esitoIgnoto;
}

/// <summary>
/// Il server è stato respinto perché il suo certificato non è fidato.
/// </summary>
public sealed class CertificatoNonFidatoException : OpcUaDriverException
{
    public CertificatoNonFidatoException(string message, CertificatoOpcUa certificato, string errore)
        : base(message) { Certificato = certificato; Errore = errore; }

    /// <summary>Il certificato del server respinto.</summary>
    public CertificatoOpcUa Certificato { get; }

    /// <summary>L'errore con cui il collegamento è fallito.</summary>
    public string Errore { get; }
}
