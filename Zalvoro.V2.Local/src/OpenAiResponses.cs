/*
 * Prepares a Responses-style request for forwarding and reads usage back from the reply. Prepara
 * checks the reasoning effort against the model's allowed grades, refuses references to
 * server-side conversation state, checks the tools through ControllaStrumento, and returns a deep
 * copy with fixed settings. Conteggio copies a fixed set of fields into a new object. Consumo
 * checks the reply's model and id, then builds ConsumoAi from the usage counts, each validated by
 * Numero. Request problems raise ArgumentException and reply problems raise JsonException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

public static class OpenAiResponses
{
    public static JsonObject Prepara(JsonObject richiesta, string modello, int massimoOutput)
    {
        // A null list means this model has no effort check; when there is a list, a missing effort
        // passes and only an unlisted value is refused.
        var gradi = CapacitaAi.SforziResponses(modello);
        if (gradi is not null)
        {
            var effort = richiesta["reasoning"]?["effort"]?.GetValue<string>();
            if (effort is not null && !gradi.Contains(effort))
                throw new ArgumentException("Questo modello Responses accetta intensità low, medium, high, xhigh e max.");
        }
        // These fields would make the provider supply earlier context, so the request must carry
        // the whole conversation itself.
        if (richiesta["previous_response_id"] is not null
            || richiesta["conversation"] is not null
            || richiesta["prompt"] is not null)
        {
            throw new ArgumentException("Il collegamento AI richiede il contesto completo della conversazione.");
        }
        var strumenti = richiesta["tools"]?.AsArray() ?? new JsonArray();
        foreach (var s in strumenti)
        {
            // A null element reaches ControllaStrumento as null and is rejected there because the
            // cast to JsonObject fails.
            ControllaStrumento(s!, false);
        }
        // The copy leaves the caller's object unchanged; the removals are no-ops for keys that are
        // absent.
        var clone = (JsonObject)richiesta.DeepClone();
        clone["model"] = modello;
        clone["store"] = false;
        clone["stream"] = false;
        clone["background"] = false;
        clone["service_tier"] = "default";
        clone["max_output_tokens"] = massimoOutput;
        clone.Remove("prompt_cache_retention");
        clone.Remove("cache_control");
        clone.Remove("stream_options");
        clone.Remove("metadata");
        clone.Remove("client_metadata");
        clone.Remove("user");
        clone.Remove("safety_identifier");
        clone["truncation"] = "disabled";
        return clone;
    }

    private static void ControllaStrumento(JsonNode nodo, bool figlio)
    {
        var s = nodo as JsonObject ?? throw new ArgumentException("Strumento AI non valido.");
        var tipo = s["type"]?.GetValue<string>();
        // Namespaces are opened only at top level; a namespace nested inside another is checked
        // with figlio set, fails the type test and is refused.
        if (tipo == "namespace" && !figlio)
        {
            foreach (var dentro in s["tools"]?.AsArray() ?? new JsonArray()) ControllaStrumento(dentro!, true);
            return;
        }
        if (tipo != "function" && tipo != "custom")
            throw new ArgumentException("Sono disponibili le funzioni Zalvoro; strumenti cloud aggiuntivi non tariffati non abilitati.");
    }

    public static JsonObject Conteggio(JsonObject corpo)
    {
        var conteggio = new JsonObject();
        // Each value is deep-cloned because a JsonNode can have only one parent; fields absent
        // from the body are simply left out.
        foreach (var nome in new[] { "model", "input", "instructions", "tools", "tool_choice", "parallel_tool_calls", "reasoning", "text" })
            if (corpo[nome] is { } v) conteggio[nome] = v.DeepClone();
        return conteggio;
    }

    public static long Numero(JsonNode? n, bool obbligatorio = true)
    {
        // An absent optional count reads as 0; otherwise the value must be a non-negative integer
        // that fits in a long, so 12.5, -1 or a missing required count is rejected.
        if (n is null && !obbligatorio) return 0;
        if (n is not JsonValue v || !v.TryGetValue<long>(out var x) || x < 0)
            throw new JsonException("Ricevuta AI senza consumo verificabile.");
        return x;
    }

    public static ConsumoAi Consumo(JsonObject raw, string provider, string modello)
    {
        // Non-OpenAI providers must report exactly the requested model; for "openai", a requested
        // "gpt-x" also accepts "gpt-x-snapshot", but not "gpt-xl".
        var riportato = raw["model"]?.GetValue<string>();
        // Gli snapshot OpenAI sono alias approvati di una definizione canonica.
        if (riportato != modello &&
            (provider != "openai" || riportato is null || !riportato.StartsWith(modello + "-", StringComparison.Ordinal)))
            throw new JsonException("Il modello della ricevuta non corrisponde a quello richiesto.");
        if (raw["id"] is not JsonValue id || !id.TryGetValue<string>(out var idRicevuta) || string.IsNullOrWhiteSpace(idRicevuta))
            throw new JsonException("Ricevuta AI senza identificativo.");
        var usage = raw["usage"] as JsonObject ?? throw new JsonException("Ricevuta AI priva del consumo.");
        var totale = Numero(usage["input_tokens"]);
        var output = Numero(usage["output_tokens"]);
        long cacheRead;
        long cacheWrite;
        // For "openai" the code uses input_tokens as the total and reads cache counts from
        // input_tokens_details; for other providers it adds the cache counts to it, so 100 input,
        // 400 read and 50 written give a total of 550.
        if (provider == "openai")
        {
            cacheRead = Numero(usage["input_tokens_details"]?["cached_tokens"], false);
            cacheWrite = Numero(usage["input_tokens_details"]?["cache_write_tokens"], false);
        }
        else
        {
            cacheRead = Numero(usage["cache_read_input_tokens"], false);
            cacheWrite = Numero(usage["cache_creation_input_tokens"], false);
            // checked makes an overflowing sum throw OverflowException instead of wrapping to a
            // negative total.
            totale = checked(totale + cacheRead + cacheWrite);
        }
        // The arguments go in the order total input, cache read, output, cache write.
        var consumo = new ConsumoAi(totale, cacheRead, output, cacheWrite);
        consumo.Controlla();
        return consumo;
    }
}
