using System;
using System.Collections.Generic;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Engine.Providers;

namespace Zalvoro.V2.Local;

/// <summary>
/// I fornitori di modello che l'interfaccia offre di scegliere.
/// </summary>
public static class Fornitori
{
    /// <summary>
    /// Dove parla una casa in locale, nella forma OpenAI, quando nessuno
    /// indica un altro indirizzo.
    /// </summary>
    public const string IndirizzoLocalePredefinito = "http://127.0.0.1:1234/v1";

    /// <summary>Come si chiamano i fornitori qui, nell'ordine in cui l'interfaccia
    /// li offre.</summary>
    public static readonly IReadOnlyList<string> Nomi = new[] { "anthropic", "openai", "locale", "dimostrativo" };

    /// <summary>
    /// L'indirizzo da usare: quello CONFIGURATO se c'è, altrimenti quello della
    /// variabile d'ambiente, altrimenti quello predefinito.
    /// </summary>
    public static string IndirizzoLocale(string? configurato)
    {
        if (!string.IsNullOrWhiteSpace(configurato)) return configurato.Trim();
        return Environment.GetEnvironmentVariable("ZALVORO_MODELLO_LOCALE")
            ?? IndirizzoLocalePredefinito;
    }

    /// <summary>
    /// Costruisce il fornitore chiesto. Un provider sconosciuto non resta senza
    /// risposta: risponde un fornitore scritto che dice che nessun fornitore
    /// è stato scelto.
    /// </summary>
    public static IModelProvider Crea(
        string nome, string? chiave,
        Func<string, System.Net.Http.HttpClient> http,
        string? indirizzoLocale = null)
    {
        return (nome ?? "").Trim().ToLowerInvariant() switch
        {
            "anthropic" => new AnthropicProvider(http("anthropic"), chiave ?? "", "2023-06-01"),
            "openai" => new OpenAiProvider(http("openai"), chiave ?? "", "https://api.openai.com/v1"),
            // Una casa in locale: il suo indirizzo l'ha scelto chi l'ha
            // installata (LM Studio parla su 1234, Ollama su 11434).
            "locale" => new LocaleProvider(
                http("locale"), IndirizzoLocale(indirizzoLocale), chiave),
            "dimostrativo" => new DemoProvider(),
            _ => new ScriptedProvider((_, _) => ScriptedProvider.Say(
                    "Provider non configurato. Il motore è attivo ma nessun fornitore di modello è stato scelto: "
                    + "impostare il provider e il modello. Nessuna tariffa è preimpostata."),
                "scripted", 1000L, 200L),
        };
    }

    /// <summary>
    /// Legge la chiave di un fornitore dall'ambiente.
    /// </summary>
    public static string? ChiaveDaAmbiente(string nome) => (nome ?? "").Trim().ToLowerInvariant() switch
    {
        "anthropic" => Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"),
        "openai" => Environment.GetEnvironmentVariable("OPENAI_API_KEY"),
        // Gli altri fornitori non hanno una chiave nell'ambiente.
        _ => null,
    };
}
