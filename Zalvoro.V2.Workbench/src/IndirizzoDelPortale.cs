/*
 * Resolves the portal address from an explicit value, then from the configuration file in the
 * user's local application data, then from a built-in default; it also checks whether an address
 * is encrypted or on the local machine. Every chosen value goes through Pulito, which trims spaces
 * and trailing slashes. A null explicit value means nothing was chosen, while an empty one is
 * kept, so a caller can ask for no portal at all.
 */
using System.Text.Json;

namespace Zalvoro.V2.Local;

/// <summary>
/// L'indirizzo del portale di Zalvoro. Non si sceglie in nessuna finestra: si prende
/// da un valore esplicito, dalla configurazione che l'ufficio ha disposto, o per una
/// prova da chi la lancia; altrimenti vale il predefinito.
/// </summary>
public static class IndirizzoDelPortale {
    public const string Predefinito = "https://www.servizio-aggiornamenti.example";

    public const string Variabile = "ZALVORO_PORTALE";

    /// <summary>
    /// La cartella di configurazione di Zalvoro, nei dati locali dell'utente.
    /// </summary>
    public static string CartellaConfigurazione =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoroV2");

    /// <summary>
    /// La voce «portale» della configurazione: null se il file non c'è o non la
    /// contiene, altrimenti quello che ci sta («» se non è un testo) — e anche un file
    /// scritto male non rovina il passaggio: conta come se non ci fosse, e decide il
    /// predefinito.
    /// </summary>
    public static string? DallaConfigurazione(string cartella) {
        // The file is only looked for in the given folder, under the fixed name
        // configurazione.json.
        var percorso = Path.Combine(cartella, "configurazione.json");
        try {
            if (!File.Exists(percorso)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(percorso));
            return doc.RootElement.TryGetProperty("portale", out var p)
                ? (p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "").Trim() : "")
                : null;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    /// <summary>
    /// Qual è l'indirizzo del portale: quello esplicito se c'è (anche «», portale non
    /// disponibile), quello della configurazione se c'è, altrimenti il predefinito.
    /// </summary>
    public static string Decidi(string? esplicito, string cartellaConfigurazione) {
        // An explicit empty or blank string comes back empty after Pulito; it is not replaced by
        // the default.
        if (esplicito != null) return Pulito(esplicito);
        var dalla = DallaConfigurazione(cartellaConfigurazione);
        // An empty configured value also comes back empty; only a missing file, a missing key or
        // an unreadable file gives the default.
        if (dalla == null) return Predefinito;
        return Pulito(dalla);
    }

    /// <summary>
    /// L'indirizzo di una prova che non legge la configurazione: quello passato,
    /// oppure il predefinito se è vuoto.
    /// </summary>
    public static string PerLaProva(string? portale) {
        // Unlike Decidi, a blank value here means the default.
        if (!string.IsNullOrWhiteSpace(portale)) return Pulito(portale);
        return Predefinito;
    }

    /// <summary>
    /// Vero per un indirizzo HTTPS, o per un indirizzo HTTP sul proprio computer
    /// (loopback); falso per tutto il resto.
    /// </summary>
    public static bool Cifrato(string? indirizzo) {
        // Relative or unparsable strings, null and empty included, give false; plain http passes
        // only when the host is loopback.
        if (!Uri.TryCreate(indirizzo ?? "", UriKind.Absolute, out var u)) return false;
        if (u.Scheme == Uri.UriSchemeHttps) return true;
        return u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;
    }

    private static string Pulito(string s) => s.Trim().TrimEnd('/');
}
