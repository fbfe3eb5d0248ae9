/*
 * Describes the downloadable files the local AI needs, each with a name, an HTTPS address, a byte
 * size and a SHA-256 digest, and names which of them are the model, the template and the runtime
 * archive. A catalog is either loaded from JSON through Da, which returns it only after Valida
 * passes, or taken from the built-in QwenCpu instance. Impronta hashes the identity and every
 * artifact field into one lowercase hex string, so any change to the list, including its order,
 * gives a different value.
 */
namespace Zalvoro.V2.Local;

using System.Security.Cryptography;
using System.Text;

/// <summary>Un file richiesto dal modello verificato.</summary>
public sealed record ArtefattoAiLocale(string Nome, Uri Indirizzo, long Byte, string Sha256);

/// <summary>Catalogo verificato dei file necessari all'AI locale.</summary>
public sealed record CatalogoAiLocale(
    string Identita,
    IReadOnlyList<ArtefattoAiLocale> Artefatti,
    string ModelloFile,
    string TemplateFile,
    string RuntimeZip,
    string RuntimeExe = "llama-server.exe")
{
    public const string Alias = "qwen3.5-4b-zalvoro";
    /// <summary>
    /// 8 GiB, that is 8 × 1024³ = 8,589,934,592 bytes; Valida also uses it as the largest size one
    /// artifact may declare.
    /// </summary>
    public const long SpazioLiberoMinimo = 8L * 1024 * 1024 * 1024;
    public const int Contesto = 32768;
    public const int Timeout = 600;
    public const int Output = 2048;
    /// <summary>Impronta SHA-256 dell'identità e degli artefatti del catalogo.</summary>
    public string Impronta => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{Identita}\n{string.Join("\n", Artefatti.Select(a => $"{a.Nome}|{a.Indirizzo.AbsoluteUri}|{a.Byte}|{a.Sha256}"))}"))).ToLowerInvariant();

    /// <summary>
    /// Throws ArgumentException at the first broken rule, checking the catalog as a whole first,
    /// then each artifact, then the named roles.
    /// </summary>
    public void Valida()
    {
        if (Artefatti.Count is < 3 or > 16 || Identita.Length is < 1 or > 120) throw new ArgumentException("Catalogo AI locale non valido.");
        // The same case-insensitive set catches duplicate names and later resolves the role names,
        // so "A.gguf" matches "a.GGUF".
        HashSet<string> nomi = new(StringComparer.OrdinalIgnoreCase);
        foreach (var a in Artefatti)
        {
            // "dir/x.bin" fails because Path.GetFileName returns "x.bin". Size must be between 1
            // and SpazioLiberoMinimo, and the digest 64 hex characters in either case.
            if (a.Nome is not { Length: >= 1 and <= 120 } || a.Nome != Path.GetFileName(a.Nome) || a.Nome.Contains(':') || a.Nome is "." or ".." ||
                a.Nome.Any(char.IsControl) || !nomi.Add(a.Nome) || a.Byte <= 0 || a.Byte > SpazioLiberoMinimo || a.Sha256.Length != 64 || a.Sha256.Any(c => !Uri.IsHexDigit(c)) ||
                !a.Indirizzo.IsAbsoluteUri || a.Indirizzo.Scheme != Uri.UriSchemeHttps || a.Indirizzo.UserInfo.Length > 0)
                throw new ArgumentException("Artefatto AI locale non valido.");
        }
        // RuntimeExe is not an artifact, so it gets only the length check and the bare-name check
        // below.
        if (!nomi.Contains(ModelloFile) || !nomi.Contains(TemplateFile) || !nomi.Contains(RuntimeZip) || RuntimeExe is not { Length: >= 1 and <= 120 })
            throw new ArgumentException("Catalogo AI locale incompleto.");
        if (RuntimeExe != Path.GetFileName(RuntimeExe) || RuntimeExe.Contains(':')) throw new ArgumentException("Catalogo AI locale incompleto.");
    }

    /// <summary>Il catalogo scritto in un file JSON (l'impostazione Zalvoro:Locale:Catalogo), verificato.</summary>
    public static CatalogoAiLocale Da(string percorso)
    {
        // A missing runtimeExe property takes the constructor default, and a JSON null becomes an
        // ArgumentException; read and parse errors propagate.
        var catalogo = System.Text.Json.JsonSerializer.Deserialize<CatalogoAiLocale>(File.ReadAllText(percorso),
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
            ?? throw new ArgumentException("Catalogo AI locale mancante.");
        // Callers never receive a catalog that Valida would reject.
        catalogo.Valida();
        return catalogo;
    }

    /// <summary>Catalogo predefinito: modello Qwen3.5-4B quantizzato Q4_K_M con runtime llama.cpp per CPU Windows x64.</summary>
    public static CatalogoAiLocale QwenCpu { get; } = new(
        "qwen35-4b-q4km-llama-b11429-cpu-v1",
        [
            new ArtefattoAiLocale("Qwen3.5-4B-Q4_K_M.gguf", new Uri("https://huggingface.co/unsloth/Qwen3.5-4B-GGUF/resolve/e87f176479d0855a907a41277aca2f8ee7a09523/Qwen3.5-4B-Q4_K_M.gguf"), 2_740_937_888L, "00fe7986ff5f6b463e62455821146049db6f9313603938a70800d1fb69ef11a4"),
            new ArtefattoAiLocale("chat_template.jinja", new Uri("https://huggingface.co/Qwen/Qwen3.5-4B/resolve/851bf6e806efd8d0a36b00ddf55e13ccb7b8cd0a/chat_template.jinja"), 7_756L, "a4aee8afcf2e0711942cf848899be66016f8d14a889ff9ede07bca099c28f715"),
            new ArtefattoAiLocale("LICENSE-Qwen-Apache-2.0", new Uri("https://huggingface.co/Qwen/Qwen3.5-4B/resolve/851bf6e806efd8d0a36b00ddf55e13ccb7b8cd0a/LICENSE"), 11_544L, "bbedc3fda3305820b977265f01b8619d87570a6739de3a5582c3464840f1e57a"),
            new ArtefattoAiLocale("llama-b11429-bin-win-cpu-x64.zip", new Uri("https://github.com/ggml-org/llama.cpp/releases/download/b11429/llama-b11429-bin-win-cpu-x64.zip"), 19_398_918L, "1283323272b04cd07905816a597a0da810918102de958f4ff6f7bbaa70ed2efe"),
            new ArtefattoAiLocale("LICENSE-llama-MIT", new Uri("https://raw.githubusercontent.com/ggml-org/llama.cpp/d81235049384534c167caea52b85a694f6103d14/LICENSE"), 1_078L, "94f29bbed6a22c35b992c5c6ebf0e7c92f13b836b90f36f461c9cf2f0f1d010d")
        ],
        "Qwen3.5-4B-Q4_K_M.gguf", "chat_template.jinja", "llama-b11429-bin-win-cpu-x64.zip");
}
