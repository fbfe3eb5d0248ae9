using System.Reflection;
using System.Security.Cryptography;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Lo script fisso che l'IDE esegue per conto di Zalvoro.
///
/// Vive incorporato nel programma come risorsa, non come file a fianco: cosi'
/// non puo' restare indietro rispetto al programma.
/// </summary>
public static class ScriptCodesys
{
    public const string NomeFile = "zalvoro_codesys.py";

    private const string Risorsa = "Zalvoro.V2.Tools.Codesys.zalvoro_codesys.py";

    private static readonly Lazy<byte[]> Contenuto = new(() =>
    {
        using var flusso = Assembly.GetExecutingAssembly().GetManifestResourceStream(Risorsa)
            ?? throw new InvalidOperationException(
                $"Lo script fisso per CODESYS non e' dentro Zalvoro: la costruzione e' incompleta.");
        using var copia = new MemoryStream();
        flusso.CopyTo(copia);
        return copia.ToArray();
    });

    /// <summary>Il testo dello script.</summary>
    public static string Testo =>
        System.Text.Encoding.UTF8.GetString(Contenuto.Value);

    /// <summary>L'impronta sha256 dello script incorporato, in esadecimale minuscolo.</summary>
    public static string Sha256 =>
        Convert.ToHexString(SHA256.HashData(Contenuto.Value)).ToLowerInvariant();

    /// <summary>
    /// Scrive lo script nella cartella indicata e restituisce il suo percorso.
    /// Riscrive solo se il contenuto e' cambiato.
    /// </summary>
    public static string Scrivi(string cartella)
    {
        Directory.CreateDirectory(cartella);
        var percorso = Path.Combine(cartella, NomeFile);
        var atteso = Contenuto.Value;
        if (!File.Exists(percorso)
            || !File.ReadAllBytes(percorso).AsSpan().SequenceEqual(atteso))
            File.WriteAllBytes(percorso, atteso);
        return percorso;
    }
}
