using System.Text.Json;

namespace Zalvoro.V2.Pacchetto;

/// <summary>Un file del pacchetto come lo dichiara il manifesto: percorso nello zip e SHA-256 del testo.</summary>
public sealed record VoceAsset(string Percorso, string Sha256);

/// <summary>
/// Il manifesto (<c>manifest.json</c>): che cosa contiene il pacchetto, per quale runtime e con
/// quali driver, e l'elenco chiuso dei suoi file con il loro hash.
/// </summary>
public sealed record Manifest(
    int VersioneContratto,
    string Progetto,
    string Nome,
    string Revisione,
    string RuntimeMinimo,
    string Produttore,
    IReadOnlyList<string> Driver,
    string MappingSha256,
    string RevisionePlc,
    IReadOnlyList<string> Lingue,
    IReadOnlyList<string> Ruoli,
    int QuantiTag,
    int QuantePagine,
    int QuantiComandi,
    int QuantiAllarmi,
    IReadOnlyList<VoceAsset> Asset)
{
    internal static readonly JsonSerializerOptions Opzioni = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>Il testo di <c>manifest.json</c>.</summary>
    internal string InJson() => JsonSerializer.Serialize(this, Opzioni);

    /// <summary>
    /// Legge il manifesto; <c>null</c> se il testo è il JSON <c>null</c>. Gli elenchi assenti
    /// diventano vuoti, così i controlli li trovano vuoti invece di cadere.
    /// </summary>
    public static Manifest DaJson(string json)
    {
        var m = JsonSerializer.Deserialize<Manifest>(json, Opzioni);
        return m is null ? null! : m with
        {
            Driver = m.Driver ?? [],
            Lingue = m.Lingue ?? [],
            Ruoli = m.Ruoli ?? [],
            Asset = m.Asset ?? [],
        };
    }
}
