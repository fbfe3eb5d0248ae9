/*
 * Maps a provider name, trimmed and compared in lowercase, to a model provider instance, and tells
 * which names read an access key from the environment. Crea asks the supplied factory for an
 * HttpClient under the same lowercase name, so each provider can get its own configured client;
 * the local provider gets its address from IndirizzoLocale. Any unrecognised name, including null
 * or empty, gives a scripted provider that only replies with a not-configured message.
 */
using System.Net.Http;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine.Providers;

namespace Zalvoro.V2.Local;

/// <summary>
/// Quali fornitori di modello Zalvoro sa usare, e come crearli.
///
/// I nomi ammessi stanno qui e non sparsi, perché alcuni fornitori hanno una chiave
/// d'ambiente («openai», «anthropic») e un provider locale non la vuole, e la differenza
/// non deve saperla chi crea e chi riceve.
/// </summary>
public static class Fornitori {

    /// <summary>Dove sta un modello locale se né la configurazione né l'ambiente lo nominano.</summary>
    public const string IndirizzoLocalePredefinito = "http://127.0.0.1:1234/v1";

    /// <summary>
    /// L'indirizzo da dare al provider locale: quello della configurazione
    /// se c'è, altrimenti quello della variabile d'ambiente, altrimenti il
    /// predefinito. Un valore vuoto o di soli spazi vale come non scelto.
    /// </summary>
    public static string IndirizzoLocale(string? configurato) {
        if (!string.IsNullOrWhiteSpace(configurato)) return configurato.Trim();
        // The default applies only when the variable is not set at all.
        return Environment.GetEnvironmentVariable("ZALVORO_MODELLO_LOCALE") ?? IndirizzoLocalePredefinito;
    }

    /// <summary>
    /// The dimostrativo provider needs neither client nor key. For the two hosted providers a
    /// missing key becomes an empty string, while the local provider receives the key as it is,
    /// possibly null.
    /// </summary>
    public static IModelProvider Crea(
        string nome, string? chiave, Func<string, HttpClient> http,
        string? indirizzoLocale = null) =>
        (nome ?? "").Trim().ToLowerInvariant() switch {
            "anthropic" => new AnthropicProvider(http("anthropic"), chiave ?? "", "2023-06-01"),
            "openai" => new OpenAiProvider(http("openai"), chiave ?? "", "https://api.openai.com/v1"),
            "locale" => new LocaleProvider(http("locale"), IndirizzoLocale(indirizzoLocale), chiave),
            "dimostrativo" => new DemoProvider(),
            _ => new ScriptedProvider(
                (_, _) => ScriptedProvider.Say(
                    "Provider non configurato. Il motore è attivo ma nessun fornitore di modello è stato scelto: impostare il provider e il modello. Nessuna tariffa è preimpostata."),
                "scripted", 1000, 200),
        };

    /// <summary>
    /// Da dove un provider prende la sua chiave di accesso: dalle variabili d'ambiente
    /// per «anthropic» e «openai»; gli altri non ne hanno.
    /// </summary>
    public static string? ChiaveDaAmbiente(string nome) =>
        (nome ?? "").Trim().ToLowerInvariant() switch {
            "anthropic" => Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"),
            "openai" => Environment.GetEnvironmentVariable("OPENAI_API_KEY"),
            _ => null,
        };

    /// <summary>
    /// The names Crea recognises; a name outside this list reaches the fallback branch in Crea.
    /// </summary>
    public static readonly IReadOnlyList<string> Nomi =
        ["anthropic", "openai", "locale", "dimostrativo"];
}
