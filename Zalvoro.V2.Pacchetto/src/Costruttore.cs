using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Zalvoro.V2.Pacchetto;

/// <summary>
/// Costruisce il pacchetto: lo zip con i file del contenuto, il manifesto che li dichiara tutti
/// con il loro SHA-256 e <c>SHA256SUMS.txt</c>. Stesso contenuto, stesso zip byte per byte:
/// voci in ordine, data fissa, compressione fissa. È la forma che <see cref="Verificatore"/> rilegge.
/// </summary>
public static class Costruttore
{
    /// <summary>La data scritta su ogni voce dello zip, perché due costruzioni diano lo stesso hash.</summary>
    public static readonly DateTimeOffset DataFissa = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Il contratto del manifesto che <see cref="Verificatore"/> legge.</summary>
    private const int VersioneContratto = 1;

    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// Scrive il pacchetto in <paramref name="percorsoZip"/>. Un contenuto che non si può
    /// impacchettare (runtime minimo illeggibile, percorso di file fuori posto) dà
    /// <see cref="ArgumentException"/> e nessun file.
    /// </summary>
    public static EsitoCostruzione Costruisci(ContenutoPacchetto contenuto, string percorsoZip, string produttore)
    {
        if (!Versione.Prova(contenuto.RuntimeMinimo, out _))
            throw new ArgumentException($"'{contenuto.RuntimeMinimo}' non è una versione leggibile per il runtime minimo: usa la forma 1.0.0.");
        foreach (var percorso in contenuto.File.Keys)
            if (PercheNo(percorso) is { } motivo)
                throw new ArgumentException($"Il file «{percorso}» non può entrare nel pacchetto: {motivo}");

        var file = contenuto.File.OrderBy(f => f.Key, StringComparer.Ordinal).ToList();
        var manifest = new Manifest(
            VersioneContratto, contenuto.Progetto, contenuto.Nome, contenuto.Revisione, contenuto.RuntimeMinimo,
            produttore, contenuto.Driver, contenuto.MappingSha256, contenuto.RevisionePlc, contenuto.Lingue,
            contenuto.Ruoli, contenuto.QuantiTag, contenuto.QuantePagine, contenuto.QuantiComandi,
            contenuto.QuantiAllarmi,
            file.Select(f => new VoceAsset(f.Key, Sha256(f.Value))).ToList());
        var testoManifest = manifest.InJson();
        var somme = new StringBuilder();
        foreach (var voce in manifest.Asset.Append(new VoceAsset("manifest.json", Sha256(testoManifest)))
                     .OrderBy(v => v.Percorso, StringComparer.Ordinal))
            somme.Append(voce.Sha256).Append("  ").Append(voce.Percorso).Append('\n');

        var completo = Path.GetFullPath(percorsoZip);
        if (Path.GetDirectoryName(completo) is { Length: > 0 } cartella)
            Directory.CreateDirectory(cartella);
        using (var flusso = new FileStream(completo, FileMode.Create, FileAccess.Write))
        using (var zip = new ZipArchive(flusso, ZipArchiveMode.Create))
        {
            Scrivi(zip, "manifest.json", testoManifest);
            foreach (var (percorso, testo) in file)
                Scrivi(zip, percorso, testo);
            Scrivi(zip, "SHA256SUMS.txt", somme.ToString());
        }

        var zipScritto = File.ReadAllBytes(completo);
        return new EsitoCostruzione(completo, Convert.ToHexString(SHA256.HashData(zipScritto)).ToLowerInvariant(),
            zipScritto.LongLength, manifest);
    }

    private static void Scrivi(ZipArchive zip, string percorso, string testo)
    {
        var voce = zip.CreateEntry(percorso, CompressionLevel.Optimal);
        voce.LastWriteTime = DataFissa;
        using var scrittura = voce.Open();
        var dati = Utf8.GetBytes(testo);
        scrittura.Write(dati, 0, dati.Length);
    }

    /// <summary>Lo SHA-256 del testo in UTF-8, come lo ricalcola il verificatore.</summary>
    private static string Sha256(string testo) =>
        Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(testo))).ToLowerInvariant();

    /// <summary>Un percorso relativo con le barre in avanti, dentro lo zip e non riservato.</summary>
    private static string? PercheNo(string percorso)
    {
        if (string.IsNullOrWhiteSpace(percorso)) return "il percorso è vuoto.";
        if (percorso is "manifest.json" or "SHA256SUMS.txt") return "il nome è riservato al costruttore.";
        if (percorso.Contains('\\') || percorso.StartsWith('/') || percorso.EndsWith('/') || Path.IsPathRooted(percorso))
            return "serve un percorso relativo con le barre in avanti.";
        if (percorso.Split('/').Any(p => p is "" or "." or ".."))
            return "il percorso esce dal pacchetto o ha parti vuote.";
        return null;
    }
}
