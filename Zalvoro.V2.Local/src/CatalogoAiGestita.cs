/*
 * Loads an AI price list from a JSON file once, in the constructor, rejects it if it is malformed
 * or out of range, and turns each model's USD-per-million prices into euro tariffs. A model counts
 * as available only when the global switch is on, its provider is in the enabled list, that
 * provider has an API key, and the archive key decodes to 32 bytes. Attiva is fixed at
 * construction, while Disponibile and Pubblico read configuration again on every call. The
 * constructor must set Abilitata before Attiva, because Disponibile reads it.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

/// <summary>Singolo storage costo-first: Anthropic e OpenAI sono solo provider, non linee gemelle. Attivazione esplicita ed env-gated.</summary>
public sealed class CatalogoAiGestita
{
    private readonly IConfiguration _configurazione;
    public ListinoAiGestita Listino { get; }
    public bool Attiva { get; }
    public bool Abilitata { get; }
    internal string ChiaveArchivio => _configurazione["ZALVORO_AI_CACHE_KEY"] ?? "";
    /// <summary>
    /// Any provider other than "openai" gets the Anthropic key, and a named setting always wins
    /// over the environment-style variable.
    /// </summary>
    internal string Chiave(string provider) => provider == "openai"
        ? _configurazione["Zalvoro:Ai:OpenAiKey"] ?? _configurazione["OPENAI_API_KEY"] ?? ""
        : _configurazione["Zalvoro:Ai:Chiave"] ?? _configurazione["ANTHROPIC_API_KEY"] ?? "";
    /// <summary>
    /// If ProviderAbilitati is unset, only "openai" qualifies. Entries are trimmed, so "openai,
    /// anthropic" works, but the match is case-sensitive.
    /// </summary>
    public bool Disponibile(ModelloAiGestita m) => Abilitata
        && (_configurazione["Zalvoro:Ai:ProviderAbilitati"] ?? "openai").Split(',', StringSplitOptions.TrimEntries).Contains(m.Provider)
        && !string.IsNullOrWhiteSpace(Chiave(m.Provider))
        && ArchivioConfigurato;
    /// <summary>L'indirizzo dell'API del fornitore: un'impostazione, altrimenti quello pubblico.</summary>
    internal string Indirizzo(string provider) => (provider == "openai"
        ? _configurazione["Zalvoro:Ai:OpenAiIndirizzo"] ?? "https://api.openai.com/v1"
        : _configurazione["Zalvoro:Ai:AnthropicIndirizzo"] ?? "https://api.anthropic.com/v1").TrimEnd('/');
    /// <summary>Il trasporto verso i fornitori: nessun reindirizzamento, proxy o cookie.</summary>
    public static HttpClientHandler CreaTrasporto() => new()
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        UseCookies = false
    };
    /// <summary>
    /// Invalid base64 yields false instead of throwing, so a bad key only makes models unavailable.
    /// </summary>
    internal bool ArchivioConfigurato { get { try { return Convert.FromBase64String(ChiaveArchivio).Length == 32; } catch (FormatException) { return false; } } }

    public CatalogoAiGestita(IConfiguration configurazione)
    {
        _configurazione = configurazione;
        // A missing or unreadable file makes the constructor throw, so the catalogue cannot exist
        // without a price list.
        var percorso = configurazione["Zalvoro:Ai:Tariffe"] ?? Path.Combine(AppContext.BaseDirectory, "config", "ai-tariffe.json");
        var testo = File.ReadAllText(percorso);
        Listino = JsonSerializer.Deserialize<ListinoAiGestita>(testo, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Listino AI mancante.");
        // This rejects a non-positive exchange rate, which would break the divisions in Tariffa.
        // It also rejects an empty version, an empty model list and duplicate model ids.
        if (Listino.UsdPerEuro <= 0 || string.IsNullOrWhiteSpace(Listino.Versione) || Listino.Modelli.Count == 0
            || Listino.Modelli.Select(m => m.Id).Distinct().Count() != Listino.Modelli.Count)
            throw new InvalidOperationException("Listino AI non valido.");
        foreach (var m in Listino.Modelli)
        {
            Tariffa(m).Controlla();
            // Input must be 1024 to 262144 and output 1024 to 16384; a single model outside these
            // bounds fails the whole list.
            if (m.Provider is not ("anthropic" or "openai") || m.MassimoInput < 1024 || m.MassimoInput > 262144 || m.MassimoOutput < 1024 || m.MassimoOutput > 16384)
                throw new InvalidOperationException("Modello AI fuori dal perimetro qualificato.");
        }
        // Only the exact strings "true" or "1" enable it; "True" or "yes" leave it off.
        Abilitata = configurazione["Zalvoro:Ai:Attiva"] is "true" or "1";
        // This must come after Abilitata is assigned, because Disponibile reads Abilitata and
        // would otherwise always be false here.
        Attiva = Listino.Modelli.Any(Disponibile);
    }
    /// <summary>
    /// Each USD price is divided by UsdPerEuro; for example, 3 USD per million at a rate of 1.5
    /// gives 2 euro per million. Versione must parse as a date, because "T00:00:00Z" is appended to
    /// it.
    /// </summary>
    public TariffaAi Tariffa(ModelloAiGestita m) => new($"{Listino.Versione}:{m.Id}", m.Provider, m.Id,
        m.InputUsdPerMilione / Listino.UsdPerEuro, m.CacheUsdPerMilione / Listino.UsdPerEuro, m.OutputUsdPerMilione / Listino.UsdPerEuro,
        m.Fonte, DateTimeOffset.Parse(Listino.Versione + "T00:00:00Z", CultureInfo.InvariantCulture), 1.50m, m.CacheScritturaUsdPerMilione / Listino.UsdPerEuro);
    /// <summary>
    /// attiva is the value fixed at construction, but each model's disponibile is recomputed now,
    /// so the two can disagree if configuration changes.
    /// </summary>
    public object Pubblico() => new
    {
        attiva = Attiva,
        listinoVersione = Listino.Versione,
        motoriContemporanei = 10,
        euroPerLog = 0.15m,
        modelloPreferito = "gpt-6.1-sol",
        cambio = new { usdPerEuro = Listino.UsdPerEuro, data = Listino.DataCambio, fonte = Listino.FonteCambio },
        modelli = Listino.Modelli.Select(m => new { id = m.Id, nome = m.Nome, provider = m.Provider, disponibile = Disponibile(m), output = m.MassimoOutput,
            input = m.MassimoInput, sforzi = CapacitaAi.SforziResponses(m.Id), tariffa = Tariffa(m) })
    };
}
