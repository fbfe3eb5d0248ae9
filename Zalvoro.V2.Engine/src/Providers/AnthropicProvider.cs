using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine.Providers;

/// <summary>
/// Fornitore Anthropic (Messages API).
///
/// La chiave arriva dal chiamante: non è mai scritta nel programma.
/// Le chiamate usano l'`HttpClient` ricevuto.
/// </summary>
public sealed class AnthropicProvider : IModelProvider
{
    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly string _apiVersion;

    public AnthropicProvider(HttpClient http, string apiKey, string apiVersion = "2023-06-01")
    {
        _http = http;
        _apiKey = apiKey;
        _apiVersion = apiVersion;
    }

    public string Name => "anthropic";

    public IntensitySupport Supports(ModelIntensity intensity) => intensity switch
    {
        // Basso: nessun margine in più in uscita, la risposta diretta.
        ModelIntensity.Rapida => new IntensitySupport(true, "sforzo basso: risposta diretta", 0),
        // Medio: sforzo adattivo più margine in uscita perché il pensiero non tagli la risposta.
        ModelIntensity.Normale => new IntensitySupport(true, "sforzo medio, più 4.000 token di margine in uscita", 4000),
        // Alto e massimo: più sforzo adattivo e molto margine: il pensiero può ragionare a lungo.
        ModelIntensity.Approfondita => new IntensitySupport(true, "sforzo alto, più 12.000 token di margine in uscita", 12000),
        ModelIntensity.Massima => new IntensitySupport(true, "sforzo massimo, più 32.000 token di margine in uscita", 32000),
        // Un valore non previsto: nessun margine aggiunto, dichiarato.
        _ => new IntensitySupport(false, $"intensità sconosciuta ({intensity}): nessun parametro aggiunto alla chiamata", 0),
    };

    /// <summary>Come lo sforzo di ragionare si traduce sulla Messages API.</summary>
    private static string Sforzo(ModelIntensity intensity) => intensity switch
    {
        ModelIntensity.Rapida => "low",
        ModelIntensity.Normale => "medium",
        ModelIntensity.Approfondita => "high",
        ModelIntensity.Massima => "max",
        _ => "medium",
    };

    public async Task<ModelResponse> CompleteAsync(ModelRequest request, CancellationToken ct)
    {
        // L'intensità viene tradotta per la Messages API: il pensiero si adatta da solo,
        // quindi l'intensità diventa sforzo adattivo. Il margine extra in uscita va aggiunto:
        // con il pensiero inserito, lasciando max_tokens stretto la risposta verrebbe tagliata.
        var intensity = Supports(request.Intensity);
        var body = new Dictionary<string, object?>
        {
            ["model"] = request.Model,
            ["max_tokens"] = request.MaxOutputTokens + intensity.ExtraOutputTokens,
            ["system"] = request.SystemPrompt,
            ["messages"] = BuildMessages(request.Messages),
            ["thinking"] = new { type = "adaptive" },
            ["output_config"] = new { effort = Sforzo(request.Intensity) },
        };
        if (request.Tools.Count > 0)
        {
            body["tools"] = request.Tools.Select(t => new
            {
                name = t.Name,
                description = $"[effetto: {t.Effect}] {t.Description}",
                input_schema = t.JsonSchema(),
            }).ToArray();
        }
        using var msg = Prepara(body);
        var (http, testo) = await InviaAsync(msg, body, ct);
        if (!http.IsSuccessStatusCode)
        {
            // Un modello che chiede il pensiero abilitato invece di quello adattivo: si ripete
            // la chiamata una volta, con il budget di pensiero al posto dello sforzo.
            if (http.StatusCode == HttpStatusCode.BadRequest && testo.Contains("thinking.type.enabled", StringComparison.Ordinal))
            {
                body.Remove("output_config");
                body["thinking"] = intensity.ExtraOutputTokens > 0
                    ? new { type = "enabled", budget_tokens = intensity.ExtraOutputTokens }
                    : null;
                if (body["thinking"] == null) body.Remove("thinking");
                using var secondo = Prepara(body);
                (http, testo) = await InviaAsync(secondo, body, ct);
            }
            if (!http.IsSuccessStatusCode)
            {
                var retryable = (int)http.StatusCode is >= 500 or 429;
                throw new ModelProviderException(Name, $"HTTP {(int)http.StatusCode}: {Truncate(testo)}", retryable);
            }
        }
        using var doc = JsonDocument.Parse(testo);
        var root = doc.RootElement;

        string? committedText = null;
        var toolCalls = new List<ModelToolCall>();
        var reasoning = new List<string>();
        if (root.TryGetProperty("content", out var blocks) && blocks.ValueKind == JsonValueKind.Array)
        {
            foreach (var block in blocks.EnumerateArray())
            {
                var type = block.GetProperty("type").GetString();
                if (type is "thinking" or "redacted_thinking")
                {
                    // Il blocco viene conservato intero: va rimandato tale e quale, e firmato.
                    reasoning.Add(block.GetRawText());
                }
                else if (type == "text") committedText += block.GetProperty("text").GetString();
                else if (type == "tool_use")
                {
                    toolCalls.Add(new ModelToolCall(
                        block.GetProperty("id").GetString()!,
                        block.GetProperty("name").GetString()!,
                        block.GetProperty("input").GetRawText()));
                }
            }
        }

        long inputTokens = 0, outputTokens = 0;
        if (root.TryGetProperty("usage", out var u))
        {
            inputTokens = u.TryGetProperty("input_tokens", out var it) ? it.GetInt64() : 0;
            outputTokens = u.TryGetProperty("output_tokens", out var ot) ? ot.GetInt64() : 0;
        }
        var usage = new ModelUsage(inputTokens, outputTokens);
        var stopReason = root.TryGetProperty("stop_reason", out var sr) ? sr.GetString() ?? "" : "";
        return new ModelResponse(committedText, toolCalls, usage, stopReason,
            reasoning.Count == 0 ? null : "[" + string.Join(",", reasoning) + "]");
    }

    private HttpRequestMessage Prepara(Dictionary<string, object?> body)
    {
        var msg = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages")
        {
            Content = JsonContent.Create(body, options: JsonOpts.Default),
        };
        msg.Headers.Add("x-api-key", _apiKey);
        msg.Headers.Add("anthropic-version", _apiVersion);
        return msg;
    }

    private async Task<(HttpResponseMessage Risposta, string Testo)> InviaAsync(
        HttpRequestMessage msg, Dictionary<string, object?> body, CancellationToken ct)
    {
        HttpResponseMessage http;
        try
        {
            http = await _http.SendAsync(msg, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new ModelProviderException(Name, $"rete: {ex.Message}", true);
        }
        var testo = await http.Content.ReadAsStringAsync(ct);
        return (http, testo);
    }

    private static object[] BuildMessages(IReadOnlyList<ModelMessage> messages)
    {
        var outList = new List<object>();
        foreach (var m in messages)
        {
            switch (m.Role)
            {
                case ModelRole.User:
                    outList.Add(new { role = "user", content = new object[] { new { type = "text", text = m.Text ?? "" } } });
                    break;
                case ModelRole.Assistant:
                    var blocks = new List<object>();
                    // I blocchi di pensiero vanno prima del testo, come sono usciti,
                    // e sono rimandati tali e quali, firmati: senza di loro la catena di
                    // ragionamento si interromperebbe alla chiamata successiva.
                    if (!string.IsNullOrWhiteSpace(m.ReasoningJson))
                        foreach (var b in JsonDocument.Parse(m.ReasoningJson).RootElement.EnumerateArray())
                            blocks.Add(b.Clone());
                    if (!string.IsNullOrEmpty(m.Text)) blocks.Add(new { type = "text", text = m.Text });
                    if (m.ToolCalls != null)
                    {
                        foreach (var call in m.ToolCalls)
                        {
                            blocks.Add(new
                            {
                                type = "tool_use",
                                id = call.CallId,
                                name = call.ToolName,
                                input = JsonDocument.Parse(string.IsNullOrWhiteSpace(call.ArgumentsJson) ? "{}" : call.ArgumentsJson).RootElement,
                            });
                        }
                    }
                    if (blocks.Count == 0) blocks.Add(new { type = "text", text = "" });
                    outList.Add(new { role = "assistant", content = blocks.ToArray() });
                    break;
                case ModelRole.ToolResult:
                    outList.Add(new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new
                            {
                                type = "tool_result",
                                tool_use_id = m.ToolCallId,
                                content = m.Text ?? "",
                                is_error = m.ToolFailed,
                            },
                        },
                    });
                    break;
            }
        }
        return outList.ToArray();
    }

    private static string Truncate(string s) => s.Length <= 500 ? s : s[..500] + "…";
}
