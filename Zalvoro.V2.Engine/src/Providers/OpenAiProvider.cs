/*
 * Sends one chat completion request to an OpenAI-style endpoint and turns the JSON reply into a
 * ModelResponse. Supports maps the chosen intensity to two things: whether a reasoning_effort is
 * sent, and how many output tokens are added. CompleteAsync uses both when it builds the body, and
 * BuildMessages converts the conversation history. After the POST, the method reads the first
 * choice's text, its tool calls, token usage and finish reason. Failures become
 * ModelProviderException, flagged transient for network errors, HTTP 5xx and 429. The only state
 * is the HttpClient, key and base URL given to the constructor.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine.Providers;

/// <summary>OpenAI Chat Completions.</summary>
public sealed class OpenAiProvider(HttpClient http, string apiKey,
    string baseUrl = "https://api.openai.com/v1") : IModelProvider
{
    public string Name => "openai";

    /// <summary>
    /// Alta and Massima both end up as "high" through Sforzo, so they differ only in extra output
    /// tokens (12,000 against 32,000). An unknown enum value returns Applied false with 0 extra
    /// tokens, so no reasoning_effort is sent for it.
    /// </summary>
    public IntensitySupport Supports(ModelIntensity intensity) => intensity switch
    {
        ModelIntensity.Rapida      => new IntensitySupport(true, "reasoning_effort=low", 0),
        ModelIntensity.Normale      => new IntensitySupport(true, "reasoning_effort=medium, più 4.000 token di margine in uscita", 4_000),
        ModelIntensity.Approfondita       => new IntensitySupport(true, "reasoning_effort=high, più 12.000 token di margine in uscita", 12_000),
        ModelIntensity.Massima    => new IntensitySupport(true, "reasoning_effort=high con 32.000 token di margine: su questo fornitore l'ultimo scatto è soltanto margine in uscita, non un grado di ragionamento diverso da «approfondita»", 32_000),
        _                         => new IntensitySupport(false, $"intensità sconosciuta ({intensity}): nessun parametro aggiunto alla chiamata", 0),
    };

    /// <summary>Il passo deciso da un'intensità concreta.</summary>
    private static string Sforzo(ModelIntensity intensity) => intensity switch
    {
        ModelIntensity.Rapida   => "low",
        ModelIntensity.Normale   => "medium",
        _                      => "high",
    };

    /// <summary>
    /// Only the first choice is read. A reply without "choices", or an empty "choices" array, makes
    /// GetProperty or the indexer throw instead of returning an empty response.
    /// </summary>
    public async Task<ModelResponse> CompleteAsync(ModelRequest request, CancellationToken ct)
    {
        // Dichiarare il supporto non basta: il grado scelto dall'utente diventa il
        // parametro vero che OpenAI legge.
        var support = Supports(request.Intensity);
        // The output limit is the request's own limit plus the intensity's extra. For example,
        // MaxOutputTokens 8,000 at Alta sends 20,000, and at Bassa it stays 8,000.
        var body = new Dictionary<string, object?>
        {
            ["model"] = request.Model,
            // L'intensità in più diventa margine di risposta: il limite basso non
            // deve tagliare uno sforzo che ha chiesto.
            ["max_completion_tokens"] = request.MaxOutputTokens + support.ExtraOutputTokens,
            ["messages"] = BuildMessages(request),
        };
        // Il grado supportato è sempre dichiarato: «approfondita» o «massima» non possono
        // arrivare alla chiamata senza effetto.
        if (support.Applied)
        {
            // Sforzo is called only when Applied is true, so its "high" fallback is never reached
            // by an unknown intensity.
            body["reasoning_effort"] = Sforzo(request.Intensity);
        }
        if (request.Tools.Count > 0)
        {
            // The "tools" key is left out entirely when there are no tools. Each description
            // starts with the tool's Effect, so the model sees what running the tool does.
            body["tools"] = request.Tools.Select(t => new
            {
                type = "function",
                function = new { name = t.Name, description = $"[effetto: {t.Effect}] {t.Description}", parameters = t.JsonSchema() },
            }).ToArray();
        }

        // TrimEnd removes a trailing slash from the base URL, so it does not produce
        // "//chat/completions".
        using var msg = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/chat/completions")
        { Content = JsonContent.Create(body, options: JsonOpts.Default) };
        msg.Headers.Add("Authorization", "Bearer " + apiKey);

        HttpResponseMessage res;
        // Only HttpRequestException is wrapped. A cancellation through ct passes through as it is.
        try { res = await http.SendAsync(msg, ct); }
        catch (HttpRequestException ex) { throw new ModelProviderException(Name, "rete: " + ex.Message, retryable: true); }

        // The body is read before the status is checked so the error message can include it, cut
        // to 500 characters plus an ellipsis.
        var raw = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            // A 429 or any 5xx status is marked transient. Other failing statuses, such as 400 or
            // 401, are not, and badRequest is always false here.
            bool retryable = (int)res.StatusCode >= 500 || (int)res.StatusCode == 429;
            throw new ModelProviderException(Name,
                $"HTTP {(int)res.StatusCode}: {(raw.Length > 500 ? raw[..500] + "…" : raw)}",
                retryable: retryable);
        }

        using var doc = JsonDocument.Parse(raw);
        var choice = doc.RootElement.GetProperty("choices")[0];
        var message = choice.GetProperty("message");
        // Content is null when the model answered only with tool calls or returned a non-string
        // value.
        var text = message.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String
            ? c.GetString() : null;
        var calls = new List<ModelToolCall>();
        if (message.TryGetProperty("tool_calls", out var tcs) && tcs.ValueKind == JsonValueKind.Array)
        {
            foreach (var tc in tcs.EnumerateArray())
            {
                var fn = tc.GetProperty("function");
                // Missing "id", "function" or "name" properties make GetProperty throw. Null
                // arguments become "{}" so that callers always get a JSON object text.
                calls.Add(new ModelToolCall(tc.GetProperty("id").GetString()!,
                    fn.GetProperty("name").GetString()!,
                    fn.GetProperty("arguments").GetString() ?? "{}"));
            }
        }
        // When "usage" or one of its fields is missing, that count stays 0.
        long inT = 0, outT = 0;
        if (doc.RootElement.TryGetProperty("usage", out var usage))
        {
            inT = usage.TryGetProperty("prompt_tokens", out var p) ? p.GetInt64() : 0;
            outT = usage.TryGetProperty("completion_tokens", out var o) ? o.GetInt64() : 0;
        }
        // A missing or null finish_reason becomes an empty string, never null.
        return new ModelResponse(text, calls, new ModelUsage(inT, outT),
            choice.TryGetProperty("finish_reason", out var fr) ? fr.GetString() ?? "" : "");
    }

    /// <summary>
    /// The system prompt always comes first, followed by the history in its original order.
    /// </summary>
    private static object[] BuildMessages(ModelRequest request)
    {
        var list = new List<object>
        {
            new { role = "system", content = request.SystemPrompt },
        };
        foreach (var m in request.Messages)
        {
            // The switch has no default, so a message whose role is not User, Assistant or Tool is
            // dropped from the request.
            switch (m.Role)
            {
                case ModelRole.User:
                    list.Add(new { role = "user", content = m.Text ?? "" });
                    break;
                case ModelRole.Assistant:
                    // An assistant turn that made tool calls keeps Text as it is, even when null,
                    // and repeats each call id. The following tool messages refer to those ids
                    // through tool_call_id.
                    if (m.ToolCalls is { Count: > 0 })
                    {
                        list.Add(new
                        {
                            role = "assistant",
                            content = m.Text,
                            tool_calls = m.ToolCalls.Select(c => new
                            {
                                id = c.CallId,
                                type = "function",
                                function = new { name = c.ToolName, arguments = c.ArgumentsJson },
                            }).ToArray(),
                        });
                    }
                    else
                    {
                        // Without tool calls, a null Text is sent as an empty string.
                        list.Add(new { role = "assistant", content = m.Text ?? "" });
                    }
                    break;
                case ModelRole.ToolResult:
                    // ToolCallId links this result to the assistant's earlier call with the same
                    // id.
                    list.Add(new { role = "tool", tool_call_id = m.ToolCallId, content = m.Text ?? "" });
                    break;
            }
        }
        return [.. list];
    }
}
