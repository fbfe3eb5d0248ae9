using System;
using System.IO;

namespace Zalvoro.V2.Local;

/// <summary>
/// L'indirizzo del PORTALE al quale il banco chiede un'iscrizione.
///
/// Può essere cambiato SENZA RICOMPILARE con un valore nella
/// &lt;c&gt;configurazione.json&lt;/c&gt;.
/// </summary>
public static class IndirizzoDelPortale
{
    /// <summary>
    /// Il portale predefinito, quando nessuno ne indica un altro.
    /// </summary>
    public const string Predefinito = "https://www.licenze.example";

    /// <summary>Il nome della variabile d'ambiente del portale.</summary>
    public const string Variabile = "ZALVORO_PORTALE";

    /// <summary>Dove vive la configurazione di quest'apparecchio: una cartella
    /// dell'account, la stessa in cui stanno tutti i dati di Zalvoro.</summary>
    public static string CartellaConfigurazione
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalvoroV2");

    /// <summary>
    /// L'indirizzo scritto in &lt;c&gt;configurazione.json&lt;/c&gt;, o
    /// &lt;c&gt;null&lt;/c&gt; se il file non c'è, non si legge o non porta
    /// la voce.
    /// </summary>
    public static string? DallaConfigurazione(string cartella)
    {
        var percorso = Path.Combine(cartella, "configurazione.json");
        try
        {
            if (!File.Exists(percorso)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(percorso));
            if (doc.RootElement.TryGetProperty("portale", out var p))
                return p.ValueKind == System.Text.Json.JsonValueKind.String ? (p.GetString() ?? "").Trim() : "";
            return null;   // la voce non c'è: vale il predefinito
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or System.Text.Json.JsonException)
        {
            // Un file che non si legge non è un indirizzo scritto: è assenza.
            return null;
        }
    }

    /// <summary>
    /// Quale indirizzo prendere: quello passato in codice, poi quello della
    /// configurazione, altrimenti il predefinito.
    /// </summary>
    public static string Decidi(string? esplicito, string cartellaConfigurazione)
    {
        // Il valore passato in codice vince su tutto.
        if (esplicito != null) return Pulito(esplicito);

        var daConfigurazione = DallaConfigurazione(cartellaConfigurazione);
        return daConfigurazione != null ? Pulito(daConfigurazione) : Predefinito;
    }

    /// <summary>
    /// L'indirizzo dato, ripulito, o il predefinito se manca.
    /// </summary>
    public static string PerLaProva(string portale)
    {
        if (!string.IsNullOrWhiteSpace(portale)) return Pulito(portale);
        return Predefinito;
    }

    /// <summary>Se l'indirizzo protegge ciò che trasmette: HTTPS, oppure HTTP
    /// soltanto verso la stessa macchina.</summary>
    public static bool Cifrato(string indirizzo)
    {
        if (!Uri.TryCreate(indirizzo ?? "", UriKind.Absolute, out var u)) return false;
        if (u.Scheme == Uri.UriSchemeHttps) return true;
        // In chiaro è tollerabile solo se non esce dalla
        // stessa macchina.
        return u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;
    }

    static string Pulito(string s) => s.Trim().TrimEnd('/');
}
