/*
 * Translates a Responses-style request into an Anthropic Messages body and translates the
 * provider's reply back, working entirely on in-memory JsonNode trees. Prepara builds the body
 * along with a map from each tool name it sent to that tool's original name. Converti needs that
 * same Preparata to restore namespaced tool names from the reply. Thinking blocks survive a round
 * trip by being base64-wrapped into the encrypted_content of reasoning items and unwrapped by the
 * next Prepara. Eventi replays a finished response as a series of streaming events.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Zalvoro.V2.Local;

public static class AnthropicResponses {
  /// <summary>
  /// Corpo is the body ready to send. NomiOriginali maps each sent tool name to the name it came
  /// from, where a namespaced name is stored as namespace, newline, name.
  /// </summary>
  public sealed record Preparata(JsonObject Corpo, IReadOnlyDictionary<string, string> NomiOriginali);

  /// <summary>
  /// A JSON string yields its value, any other node yields its JSON text, and null yields the empty
  /// string, so callers can compare fields without null checks.
  /// </summary>
  private static string Testo(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToJsonString() ?? "";

  private static JsonNode Copia(JsonNode n) => n.DeepClone();

  public static Preparata Prepara(JsonObject risposta, string modello, int massimoOutput) {
    // Server-side chaining is refused because the full history has to be rebuilt into messages
    // below.
    if (risposta["previous_response_id"] != null || risposta["conversation"] != null) throw new ArgumentException("Il collegamento AI richiede il contesto completo della conversazione.");
    var originali = new Dictionary<string, string>(StringComparer.Ordinal);
    var tools = new JsonArray();
    foreach (var x in risposta["tools"]?.AsArray() ?? []) {
      if (x is not JsonObject o) throw new ArgumentException("Strumento AI non valido.");
      // A namespace entry is flattened: each of its inner tools is added with the namespace name
      // attached.
      if (Testo(o["type"]) == "namespace") {
        foreach (var f in o["tools"]?.AsArray() ?? []) {
          if (f?.AsObject() is not JsonObject fo) throw new ArgumentException("Strumento AI non valido.");
          AggiungiStrumento(fo, Testo(o["name"]));
        }
        continue;
      }
      AggiungiStrumento(o, null);
    }
    var system = new JsonArray();
    if (!string.IsNullOrWhiteSpace(Testo(risposta["instructions"]))) system.Add(new JsonObject { ["type"] = "text", ["text"] = Testo(risposta["instructions"]) });
    var messages = new JsonArray();
    // When input is not an array, its text becomes a single user message.
    var input = risposta["input"] as JsonArray ?? [new JsonObject { ["role"] = "user", ["content"] = Testo(risposta["input"]) }];
    foreach (var x in input) {
      if (x is not JsonObject o) throw new ArgumentException("Contesto AI non valido.");
      var tipo = Testo(o["type"]);
      if (tipo == "function_call") {
        // The arguments arrive as a JSON string and must parse to an object to become the tool_use
        // input.
        var args = JsonNode.Parse(Testo(o["arguments"]));
        if (args is not JsonObject) throw new ArgumentException("Parametri dello strumento non validi.");
        Aggiungi("assistant", new JsonObject { ["type"] = "tool_use", ["id"] = Testo(o["call_id"]), ["name"] = NomeTool(Testo(o["name"]), Testo(o["namespace"])), ["input"] = args });
      } else if (tipo == "function_call_output") {
        Aggiungi("user", new JsonObject { ["type"] = "tool_result", ["tool_use_id"] = Testo(o["call_id"]), ["content"] = Testo(o["output"]) });
      } else if (tipo == "reasoning") {
        var firma = Testo(o["encrypted_content"]);
        // Reasoning items without this prefix were not produced by Converti and are skipped
        // silently.
        if (!firma.StartsWith("zalvoro-anthropic-v1:", StringComparison.Ordinal)) continue;
        var blocco = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(firma["zalvoro-anthropic-v1:".Length..]))) as JsonObject;
        // Only thinking and redacted_thinking blocks are replayed; any other decoded payload is
        // dropped.
        if (blocco is { } && Testo(blocco["type"]) is "thinking" or "redacted_thinking") Aggiungi("assistant", blocco);
      } else if (tipo.Length > 0 && tipo != "message") {
        throw new ArgumentException("Tipo di contenuto AI non supportato: " + tipo);
      } else {
        var ruolo = Testo(o["role"]);
        if (ruolo is not "user" and not "assistant" and not "system" and not "developer") throw new ArgumentException("Ruolo AI non supportato.");
        // A plain-string content field is wrapped as a single input_text part.
        foreach (var c in o["content"] as JsonArray ?? [new JsonObject { ["type"] = "input_text", ["text"] = Testo(o["content"]) }]) {
          if (c is not JsonObject co) throw new ArgumentException("Contenuto AI non valido.");
          var ct = Testo(co["type"]);
          if (ct is "input_text" or "output_text" or "text") {
            if (!string.IsNullOrEmpty(Testo(co["text"]))) {
              var testo = new JsonObject { ["type"] = "text", ["text"] = Testo(co["text"]) };
              // System and developer text goes into the top-level system array wherever it appears
              // in the input. Empty text is never added.
              if (ruolo is "system" or "developer") system.Add(testo);
              else Aggiungi(ruolo, testo);
            }
          } else if (ct == "input_image" && ruolo == "user") {
            var url = Testo(co["image_url"]);
            var fine = url.IndexOf(',');
            if (fine < 0 || !url.StartsWith("data:image/", StringComparison.Ordinal) || !url[..fine].EndsWith(";base64", StringComparison.Ordinal)) throw new ArgumentException("Le immagini per l'AI gestita devono essere allegate alla richiesta.");
            // For "data:image/png;base64,AAAA", fine is 21, so url[5..14] yields "image/png". The
            // data after the comma is passed on unchanged.
            var tipoImmagine = url[5..(fine - 7)];
            if (tipoImmagine is not "image/png" and not "image/jpeg" and not "image/webp" and not "image/gif") throw new ArgumentException("Formato immagine non supportato.");
            Aggiungi("user", new JsonObject { ["type"] = "image", ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = tipoImmagine, ["data"] = url[(fine + 1)..] } });
          } else throw new ArgumentException("Contenuto non supportato dal collegamento AI gestito: " + ct);
        }
      }
    }
    if (messages.Count == 0) throw new ArgumentException("Manca il messaggio per l'AI.");
    // The last message must be user content or a tool result, because consecutive blocks with the
    // same role are merged by Aggiungi.
    if (Testo(messages[^1]?["role"]) == "assistant") throw new ArgumentException("La richiesta deve terminare con il messaggio o il risultato di uno strumento.");
    // Cache markers go on the last tool, the last system block and the last content block of the
    // final message.
    if (tools.LastOrDefault() is JsonObject ultimo) ultimo["cache_control"] = new JsonObject { ["type"] = "ephemeral" };
    if (system.LastOrDefault() is JsonObject sys) sys["cache_control"] = new JsonObject { ["type"] = "ephemeral" };
    if (messages[^1]?["content"]?.AsArray().LastOrDefault() is JsonObject cm) cm["cache_control"] = new JsonObject { ["type"] = "ephemeral" };
    // Effort mapping: low or minimal becomes low, medium stays medium, and anything else,
    // including a missing value, becomes high.
    var effort = Testo(risposta["reasoning"]?["effort"]);
    var corpo = new JsonObject {
      ["model"] = modello,
      ["max_tokens"] = massimoOutput,
      ["messages"] = messages,
      ["thinking"] = new JsonObject { ["type"] = "adaptive" },
      ["output_config"] = new JsonObject { ["effort"] = effort is "low" or "minimal" ? "low" : effort == "medium" ? "medium" : "high" }
    };
    if (system.Count > 0) corpo["system"] = system;
    if (tools.Count > 0) corpo["tools"] = tools;
    return new Preparata(corpo, originali);

    // Local helpers capture originali, tools and messages, so they only work inside one Prepara
    // call.
    string NomeTool(string nome, string? ns = null) {
      // The newline fails the character check below, so a non-empty namespace always leads to a
      // hashed name.
      if (!string.IsNullOrEmpty(ns)) nome = ns + "\n" + nome;
      string estesa;
      // Names of 1 to 64 ASCII letters, digits, hyphens or underscores are sent as they are.
      // Repeating a name just overwrites the same map entry.
      if (nome.Length is > 0 and <= 64 && nome.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) {
        originali[nome] = nome;
        return nome;
      }
      // Prefix plus 40 lowercase hex characters of the SHA-256 gives 48 characters, which stays
      // within the 64 limit. The same input always maps to the same name.
      estesa = "zalvoro_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(nome)))[..40].ToLowerInvariant();
      originali[estesa] = nome;
      return estesa;
    }

    void AggiungiStrumento(JsonObject t, string? ns = null) {
      if (Testo(t["type"]) != "function") throw new ArgumentException("Questo collegamento supporta gli strumenti funzione Zalvoro; strumenti cloud aggiuntivi non abilitati.");
      // A tool without parameters gets an empty object schema.
      tools.Add(new JsonObject { ["name"] = NomeTool(Testo(t["name"]), ns), ["description"] = Testo(t["description"]), ["input_schema"] = t["parameters"]?.DeepClone() ?? new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() } });
    }

    void Aggiungi(string ruolo, JsonNode contenuto) {
      // Consecutive blocks with the same role are appended to the previous message instead of
      // opening a new one.
      if (messages.LastOrDefault() is JsonObject o && Testo(o["role"]) == ruolo) o["content"]!.AsArray().Add(contenuto);
      else messages.Add(new JsonObject { ["role"] = ruolo, ["content"] = new JsonArray(contenuto) });
    }
  }

  public static JsonObject Converti(JsonObject messaggio, Preparata preparata) {
    // Only these four stop reasons are accepted, and content must be an array.
    if (Testo(messaggio["stop_reason"]) is not "end_turn" and not "tool_use" and not "stop_sequence" and not "max_tokens" || messaggio["content"] is not JsonArray) throw new JsonException("Risposta Anthropic non conclusa o non supportata.");
    var item = new JsonArray();
    var ordine = 0;
    var id = Testo(messaggio["id"]);
    foreach (var x in messaggio["content"]?.AsArray() ?? []) {
      if (x is not JsonObject c) throw new JsonException("Contenuto Anthropic non valido.");
      var tipo = Testo(c["type"]);
      // The counter advances for every block, so ids follow content order: item_msg_0, item_msg_1,
      // and so on.
      var itemId = $"item_{id}_{ordine++}";
      if (tipo is not "tool_use" and not "text" and not "thinking" and not "redacted_thinking") throw new JsonException("Contenuto Anthropic non supportato.");
      if (tipo == "tool_use") {
        var nome = Testo(c["name"]);
        // Unknown names fall back to themselves. A stored namespace is split off at the first
        // newline and returned in its own field.
        var estesa = preparata.NomiOriginali.GetValueOrDefault(nome, nome);
        var spazio = estesa.IndexOf('\n');
        // Missing input becomes "{}".
        var testo = new JsonObject { ["id"] = itemId, ["type"] = "function_call", ["status"] = "completed", ["call_id"] = Testo(c["id"]), ["name"] = spazio < 0 ? estesa : estesa[(spazio + 1)..], ["arguments"] = c["input"]?.ToJsonString() ?? "{}" };
        if (spazio >= 0) testo["namespace"] = estesa[..spazio];
        item.Add(testo);
      } else if (tipo == "text") {
        item.Add(new JsonObject { ["id"] = itemId, ["type"] = "message", ["status"] = "completed", ["role"] = "assistant", ["content"] = new JsonArray { new JsonObject { ["type"] = "output_text", ["text"] = Testo(c["text"]), ["annotations"] = new JsonArray() } } });
      } else if (tipo is "thinking" or "redacted_thinking") {
        // The whole block, including its signature, is serialized to JSON and base64-encoded
        // behind the prefix that Prepara looks for.
        item.Add(new JsonObject { ["id"] = itemId, ["type"] = "reasoning", ["summary"] = new JsonArray(), ["encrypted_content"] = "zalvoro-anthropic-v1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(c.ToJsonString())) });
      }
    }
    var usage = messaggio["usage"] ?? throw new InvalidOperationException("Il fornitore non ha comunicato il consumo.");
    // A missing counter counts as zero.
    long N(string n) => usage[n]?.GetValue<long>() ?? 0;
    // Cache reads and writes count as input. For example, 100 + 900 + 50 gives 1050, and with 200
    // output tokens the total is 1250.
    var input = N("input_tokens") + N("cache_read_input_tokens") + N("cache_creation_input_tokens");
    return new JsonObject {
      ["id"] = "resp_" + id,
      ["object"] = "response",
      ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
      ["model"] = messaggio["model"]?.DeepClone(),
      ["status"] = Testo(messaggio["stop_reason"]) == "max_tokens" ? "incomplete" : "completed",
      ["output"] = item,
      ["usage"] = new JsonObject { ["input_tokens"] = input, ["output_tokens"] = N("output_tokens"), ["total_tokens"] = input + N("output_tokens"), ["input_tokens_details"] = new JsonObject { ["cached_tokens"] = N("cache_read_input_tokens") }, ["output_tokens_details"] = new JsonObject { ["reasoning_tokens"] = 0 } }
    };
  }

  public static IEnumerable<JsonObject> Eventi(JsonObject response) {
    // Work on a deep clone, because the created event must show empty output, in_progress status
    // and no usage without altering the caller's object.
    var all = (JsonObject)response.DeepClone();
    all["output"] = new JsonArray();
    all["status"] = "in_progress";
    all.Remove("usage");
    yield return new JsonObject { ["type"] = "response.created", ["response"] = all };
    var index = 0;
    // Each item yields an added event with its payload emptied, then its full text as one delta
    // and a done event, and finally the complete item.
    foreach (var x in response["output"]!.AsArray()) {
      var copy = (JsonObject)x!.DeepClone();
      var tipo = Testo(copy["type"]);
      var id = Testo(copy["id"]);
      var add = (JsonObject)copy.DeepClone();
      if (tipo == "function_call") add["arguments"] = "";
      if (tipo == "custom_tool_call") add["input"] = "";
      if (tipo == "message") add["content"] = new JsonArray();
      yield return new JsonObject { ["type"] = "response.output_item.added", ["output_index"] = index, ["item"] = add };
      if (tipo == "function_call") yield return new JsonObject { ["type"] = "response.function_call_arguments.delta", ["output_index"] = index, ["item_id"] = id, ["delta"] = Testo(copy["arguments"]) };
      if (tipo == "function_call") yield return new JsonObject { ["type"] = "response.function_call_arguments.done", ["output_index"] = index, ["item_id"] = id, ["arguments"] = Testo(copy["arguments"]) };
      if (tipo == "custom_tool_call") {
        yield return new JsonObject { ["type"] = "response.custom_tool_call_input.delta", ["output_index"] = index, ["item_id"] = id, ["delta"] = Testo(copy["input"]) };
        yield return new JsonObject { ["type"] = "response.custom_tool_call_input.done", ["output_index"] = index, ["item_id"] = id, ["input"] = Testo(copy["input"]) };
      }
      if (tipo == "message") {
        yield return new JsonObject { ["type"] = "response.content_part.added", ["output_index"] = index, ["item_id"] = id, ["content_index"] = 0, ["part"] = new JsonObject { ["type"] = "output_text", ["text"] = "", ["annotations"] = new JsonArray() } };
        yield return new JsonObject { ["type"] = "response.output_text.delta", ["output_index"] = index, ["item_id"] = id, ["content_index"] = 0, ["delta"] = Testo(copy["content"]?[0]?["text"]) };
      }
      // The index increases only after an item is done, so all events for the same item share one
      // output_index.
      yield return new JsonObject { ["type"] = "response.output_item.done", ["output_index"] = index++, ["item"] = copy };
    }
    // The final event carries a fresh clone of the whole response, and its type follows the
    // response status.
    yield return new JsonObject { ["type"] = Testo(response["status"]) == "incomplete" ? "response.incomplete" : "response.completed", ["response"] = response.DeepClone() };
  }
}
