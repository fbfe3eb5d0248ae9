using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine.Providers;

/// <summary>
/// Fornitore che parla con il linguaggio di OpenAI: Chat Completions e richiesta di
/// strumenti. Il grado di intensità si traduce qui in <c>reasoning_effort</c> e in
/// token di margine in uscita, non dove si decide (<see cref="ModelIntensity"/>).
/// </summary>
public sealed class OpenAiProvider : IModelProvider
{
    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly string _baseUrl;

    /// <summary>
    /// Il «client» è il pezzo di .NET preso dall'esterno: <see cref="HttpClient"/>
    /// manda le richieste via rete e se lo mettessimo dentro ne creeremmo uno per
    /// chiamata.
    /// </summary>
    public OpenAiProvider(HttpClient http, string apiKey, string baseUrl = "https://api.openai.com/v1")
    {
        _http = http;
        _apiKey = apiKey;
        _baseUrl = baseUrl;
    }

    public string Name => "openai";

    public IntensitySupport Supports(ModelIntensity intensity) => intensity switch
    {
        ModelIntensity.Eco       => new IntensitySupport(true,  "reasoning_effort=low"),
        ModelIntensity.Rapida    => new IntensitySupport(true,  "reasoning_effort=medium, più 4.000 token di margine in uscita", ExtraOutputTokens: 4000),
        ModelIntensity.Standard  => new IntensitySupport(true,  "reasoning_effort=high, più 12.000 token di margine in uscita",   ExtraOutputTokens: 12000),
        // lo scatto in cima non cambia il grado di ragionamento, compra soltanto margine in uscita.
        ModelIntensity.Approfondita => new IntensitySupport(true, "reasoning_effort=high con 32.000 token di margine: su questo fornitore l'ultimo scatto è soltanto margine in uscita, non un grado di ragionamento diverso da «approfondita»", ExtraOutputTokens: 32000),
        _ => new IntensitySupport(false, $"intensità sconosciuta ({intensity}): nessun parametro aggiunto alla chiamata")
    };

    /// <summary>
    /// Traduce l'intensità nella parola che va in <c>reasoning_effort</c>.
    /// </summary>
    private static string Sforzo(ModelIntensity intensity) => intensity switch
    {
        ModelIntensity.Eco      => "low",
        ModelIntensity.Rapida   => "medium",
        _                       => "high"
    };

    public async Task<ModelResponse> CompleteAsync(ModelRequest request, CancellationToken ct)
    {
        var support = Supports(request.Intensity);
        // Un modello di ragionamento conta in quei token quello che spende a ragionare
        // prima di rispondere: senza il margine la risposta può uscire vuota.
        var body = new Dictionary<string, object?>
        {
            ["model"] = request.Model,
            ["max_completion_tokens"] = request.MaxOutputTokens + support.ExtraOutputTokens,
            ["messages"] = BuildMessages(request)
        };
        // L'intensità la sceglie il chiamante, non il fornitore: il grado è un fatto
        // dei dati della domanda e varia lavoro per lavoro.
        if (support.Applied)
            body["reasoning_effort"] = Sforzo(request.Intensity);
        if (request.Tools.Count > 0)
        {
            body["tools"] = request.Tools.Select(t => new
            {
                type = "function",
                function = new
                {
                    name = t.Name,
                    // L'effetto non è un commento: deve alzare la soglia di approvazione.
                    description = $"[effetto: {t.Effect}] {t.Description}",
                    parameters = t.JsonSchema()
                }
            }).ToArray();
        }

        using var msg = new HttpRequestMessage(HttpMethod.Post, _baseUrl.TrimEnd('/') + "/chat/completions");
        // Senza chiave non c'è nessun'altra condizione da mettere: cade dentro e
        // il fornitore risponde 401.
        msg.Headers.Add("Authorization", "Bearer " + _apiKey);
        msg.Content = JsonContent.Create(body, options: JsonOpts.Default);

        HttpResponseMessage res;
        try { res = await _http.SendAsync(msg, ct); }
        catch (HttpRequestException e)
        {
            throw new ModelProviderException(Name, "rete: " + e.Message, Retriable: true);
        }

        var raw = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            // 5xx e 429 si ripetono, un 4xx no.
            var retriable = (int)res.StatusCode >= 500 || (int)res.StatusCode == 429;
            throw new ModelProviderException(Name, $"HTTP {(int)res.StatusCode}: " +
                (raw.Length <= 500 ? raw : raw[..500] + "…"), retriable);
        }

        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        var choice = root.GetProperty("choices")[0];
        var message = choice.GetProperty("message");

        var text = message.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String
            ? c.GetString() : null;

        var calls = new List<ModelToolCall>();
        if (message.TryGetProperty("tool_calls", out var tcs) && tcs.ValueKind == JsonValueKind.Array)
        {
            foreach (var tc in tcs.EnumerateArray())
            {
                var fn = tc.GetProperty("function");
                calls.Add(new ModelToolCall(tc.GetProperty("id").GetString()!,
                    fn.GetProperty("name").GetString()!,
                    fn.GetProperty("arguments").GetString() ?? "{}"));
            }
        }

        long inTok = 0, outTok = 0;
        if (root.TryGetProperty("usage", out var usage))
        {
            inTok = usage.TryGetProperty("prompt_tokens", out var pt) ? pt.GetInt64() : 0;
            outTok = usage.TryGetProperty("completion_tokens", out var ct2) ? ct2.GetInt64() : 0;
        }

        return new ModelResponse(text, calls, new ModelUsage(inTok, outTok),
            choice.TryGetProperty("finish_reason", out var fr) ? fr.GetString() ?? "" : "");
    }

    private static object[] BuildMessages(ModelRequest request)
    {
        var list = new List<object> { new { role = "system", content = request.SystemPrompt } };
        foreach (var m in request.Messages)
        {
            switch (m.Role)
            {
                case ModelRole.User:
                    list.Add(new { role = "user", content = m.Text ?? "" });
                    break;
                case ModelRole.Assistant when m.ToolCalls is { Count: > 0 } calls:
                    list.Add(new
                    {
                        role = "assistant", content = m.Text,
                        tool_calls = calls.Select(c => new
                        {
                            id = c.CallId, type = "function",
                            function = new { name = c.ToolName, arguments = c.ArgumentsJson }
                        }).ToArray()
                    });
                    break;
                case ModelRole.Assistant:
                    list.Add(new { role = "assistant", content = m.Text ?? "" });
                    break;
                case ModelRole.ToolResult:
                    list.Add(new { role = "tool", tool_call_id = m.ToolCallId, content = m.Text ?? "" });
                    break;
            }
        }
        return list.ToArray();
    }
}
