/*
 * Translates interface text into a language taken from a preference file under a given root
 * directory, or from the current UI culture when that file gives none. Traduci gets the language
 * from Leggi, looks the text up in an embedded JSON catalog that is loaded once, and fills in {n}
 * placeholders. Leggi reads the file under a lock, and every language code is reduced to a
 * supported two-letter code by Normalizza.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Local;

public static partial class LinguaInterfaccia
{
    private static readonly object Serratura = new();
    public static readonly string[] Supportate = ["it", "en", "es", "de", "fr"];

    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Catalogo = new(() =>
    {
        using var stream = typeof(LinguaInterfaccia).Assembly.GetManifestResourceStream("zalvoro-lingue.json");
        // If the resource is missing, the catalog is empty, so Traduci returns every text
        // untranslated.
        return stream is null
            ? new()
            : JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream) ?? new();
    });

    public static string Traduci(string radice, string testo, params object[] valori)
    {
        var lingua = Leggi(radice);
        var traduzione = Catalogo.Value.TryGetValue(lingua, out var pezzi) && pezzi.TryGetValue(testo, out var tradotto)
            ? tradotto
            : testo;
        // A placeholder whose index is past the end of valori is left as written, so "{2}" with
        // two values stays "{2}".
        return Regex.Replace(traduzione, @"\{(\d+)\}", match =>
            int.TryParse(match.Groups[1].Value, out var indice) && indice < valori.Length
                ? Convert.ToString(valori[indice], CultureInfo.InvariantCulture) ?? ""
                : match.Value);
    }

    public static string Normalizza(string? lingua)
    {
        // "en-US" or "EN_gb" become "en", while null, empty or unsupported codes such as "pt" fall
        // back to "it".
        var neutra = (lingua ?? "").Split('-', '_')[0].ToLowerInvariant();
        return Supportate.Contains(neutra) ? neutra : "it";
    }

    public static string Leggi(string radice)
    {
        lock (Serratura)
        {
            try
            {
                var file = Path.Combine(radice, "lingua-interfaccia.json");
                if (File.Exists(file))
                    return Normalizza(JsonSerializer.Deserialize<Preferenza>(File.ReadAllText(file))?.Lingua);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
            return Normalizza(CultureInfo.CurrentUICulture.Name);
        }
    }

    public static string Istruzione(string radice)
        => "Preferred language for replies and explanations: " + Leggi(radice) +
           ". Follow an explicit language request from the user. Preserve PLC identifiers, source code, " +
           "file names, project data and quoted diagnostics exactly. This language preference grants no permissions.";

    private sealed record Preferenza(string Lingua);
}
