namespace Zalvoro.V2.Local;

using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>Lingua dell'interfaccia e delle risposte dell'agente. Senza una preferenza salvata
/// vale la lingua di Windows, e se non è fra quelle supportate l'italiano. Il catalogo sta in
/// una risorsa incorporata.</summary>
public static class LinguaInterfaccia
{
    public static readonly string[] Supportate = new[] { "it", "en", "es", "de", "fr" };
    private static readonly object Serratura = new();

    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Catalogo = new(() =>
    {
        using var f = typeof(LinguaInterfaccia).Assembly.GetManifestResourceStream("zalvoro-lingue.json");
        return f is null ? new() : JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(f) ?? new();
    });

    /// <summary>Traduce col catalogo della lingua scelta, tenendo il testo italiano per ogni lingua
    /// o testo mancante, e poi sostituisce i segnaposto numerici {0}, {1}... coi valori passati.
    /// Un segnaposto senza valore resta com'è.</summary>
    public static string Traduci(string radice, string testo, params object[] valori)
    {
        var lingua = Leggi(radice);
        return Catalogo.Value.TryGetValue(lingua, out var t) && t.TryGetValue(testo, out var x) ? Formatta(x) : Formatta(testo);

        string Formatta(string s) => Regex.Replace(s, @"\{(\d+)\}", m =>
            int.TryParse(m.Groups[1].Value, out var i) && i < valori.Length
                ? Convert.ToString(valori[i], CultureInfo.InvariantCulture) ?? ""
                : m.Value);
    }

    public static string Normalizza(string? lingua)
    {
        var p = (lingua ?? "").Split('-', '_')[0].ToLowerInvariant();
        return Array.IndexOf(Supportate, p) >= 0 ? p : "it";
    }

    public static string Leggi(string radice)
    {
        lock (Serratura)
        {
            try
            {
                var at = Path.Combine(radice, "lingua-interfaccia.json");
                if (File.Exists(at)) return Normalizza(JsonSerializer.Deserialize<Preferenza>(File.ReadAllText(at))?.Lingua);
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
            return Normalizza(CultureInfo.CurrentUICulture.Name);
        }
    }

    public static void Salva(string radice, string lingua)
    {
        if (Array.IndexOf(Supportate, lingua) < 0) throw new ArgumentException("Unsupported language.");
        lock (Serratura)
        {
            Directory.CreateDirectory(radice);
            var at = Path.Combine(radice, "lingua-interfaccia.json");
            var tmp = at + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Preferenza(lingua)));
            File.Move(tmp, at, true);
        }
    }

    public static string Istruzione(string radice) => "Preferred language for replies and explanations: " + Leggi(radice) + ". Follow an explicit language request from the user. Preserve PLC identifiers, source code, file names, project data and quoted diagnostics exactly. This language preference grants no permissions.";

    private sealed record Preferenza(string Lingua);
}
