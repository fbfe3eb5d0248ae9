/*
 * Tests the Anthropic, OpenAI-compatible and local providers against a fake HttpMessageHandler.
 * Each test records what the provider sends, answers with fixed JSON, and checks the tool call
 * parsed from it. The local provider must send a probe request carrying its own test tool before
 * the real request.
 */
using System.Net;
using System.Text;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine.Providers;

namespace Zalvoro.V2.Engine.Tests;

/// <summary>Ogni fornitore HTTP manda la sua richiesta al gestore dato al suo HttpClient e legge la chiamata a strumento.</summary>
public class FornitoriTests
{
    /// <summary>
    /// Records each request with its body text and answers 200 with whatever the given function
    /// builds from them, so a test can change the reply based on what was sent.
    /// </summary>
    private sealed class Gestore(Func<HttpRequestMessage, string, string> risponde) : HttpMessageHandler
    {
        public readonly List<(HttpRequestMessage Richiesta, string Corpo)> Ricevute = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var corpo = await request.Content!.ReadAsStringAsync(ct);
            Ricevute.Add((request, corpo));
            return new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new StringContent(risponde(request, corpo), Encoding.UTF8, "application/json") };
        }
    }

    private static readonly ToolDefinition Eco = new("eco", "Ripete il testo.", EffectClass.ReadOnlyAnalysis,
        [new ToolParameter("testo", "string", "Il testo", true)]);

    /// <summary>
    /// Holds one user message and the single eco tool; the local test later changes only Model.
    /// </summary>
    private static ModelRequest Richiesta() => new("modello", "sei un agente",
        [new ModelMessage(ModelRole.User, "ripeti ciao")], [Eco], 1000);

    /// <summary>
    /// In a triple-dollar raw string only {{{...}}} interpolates, so the JSON braces stay literal.
    /// The reply asks for the named tool with arguments {"testo":"ciao"} and reports 12 and 5
    /// tokens.
    /// </summary>
    private static string RispostaChat(string strumento) => $$$"""
        {"choices":[{"finish_reason":"tool_calls","message":{"content":null,
          "tool_calls":[{"id":"call_1","type":"function","function":{"name":"{{{strumento}}}","arguments":"{\"testo\":\"ciao\"}"}}]}}],
         "usage":{"prompt_tokens":12,"completion_tokens":5}}
        """;

    [Fact]
    public async Task Anthropic()
    {
        var gestore = new Gestore((_, _) => """
            {"content":[{"type":"text","text":"eseguo"},{"type":"tool_use","id":"tu_1","name":"eco","input":{"testo":"ciao"}}],
             "stop_reason":"tool_use","usage":{"input_tokens":12,"output_tokens":5}}
            """);
        var r = await new AnthropicProvider(new HttpClient(gestore), "chiave").CompleteAsync(Richiesta(), default);

        var (richiesta, corpo) = Assert.Single(gestore.Ricevute);
        Assert.Equal("/v1/messages", richiesta.RequestUri!.AbsolutePath);
        Assert.Equal("chiave", richiesta.Headers.GetValues("x-api-key").Single());
        // "input_schema" in the body shows the tool definitions are sent in the messages format.
        // The tool_use block becomes the single ToolCall, and its input object becomes
        // ArgumentsJson.
        Assert.Contains("\"input_schema\"", corpo);
        var chiamata = Assert.Single(r.ToolCalls);
        Assert.Equal(("tu_1", "eco"), (chiamata.CallId, chiamata.ToolName));
        Assert.Equal("ciao", System.Text.Json.JsonDocument.Parse(chiamata.ArgumentsJson).RootElement.GetProperty("testo").GetString());
        Assert.Equal(new ModelUsage(12, 5), r.Usage);
    }

    [Fact]
    public async Task OpenAi()
    {
        var gestore = new Gestore((_, _) => RispostaChat("eco"));
        var r = await new OpenAiProvider(new HttpClient(gestore), "chiave", "http://127.0.0.1:9/v1").CompleteAsync(Richiesta(), default);

        var (richiesta, corpo) = Assert.Single(gestore.Ricevute);
        Assert.Equal("http://127.0.0.1:9/v1/chat/completions", richiesta.RequestUri!.ToString());
        Assert.Equal("Bearer chiave", richiesta.Headers.Authorization!.ToString());
        // Here the arguments string comes back exactly as in the reply, and finish_reason comes
        // back as StopReason.
        Assert.Contains("\"function\"", corpo);
        var chiamata = Assert.Single(r.ToolCalls);
        Assert.Equal(("call_1", "eco", """{"testo":"ciao"}"""), (chiamata.CallId, chiamata.ToolName, chiamata.ArgumentsJson));
        Assert.Equal("tool_calls", r.StopReason);
    }

    [Fact]
    public async Task LocaleProvaLaDisciplinaPrimaDelLavoro()
    {
        // The fake returns the probe tool only when the body carries it and lacks "altro". So the
        // first request is the probe and passes, and the second is the real one and gets eco. For
        // model "altro" the probe gets eco instead, so CompleteAsync throws.
        var gestore = new Gestore((_, corpo) =>
            RispostaChat(corpo.Contains(LocaleProvider.StrumentoDiProva) && !corpo.Contains("\"altro\"") ? LocaleProvider.StrumentoDiProva : "eco"));
        var locale = new LocaleProvider(new HttpClient(gestore), "http://127.0.0.1:9/v1");
        var r = await locale.CompleteAsync(Richiesta(), default);

        Assert.Equal(2, gestore.Ricevute.Count);
        Assert.Contains(LocaleProvider.StrumentoDiProva, gestore.Ricevute[0].Corpo);
        Assert.Equal("eco", Assert.Single(r.ToolCalls).ToolName);
        // Un altro modello sullo stesso fornitore fa la sua prova, e questo non la passa.
        await Assert.ThrowsAsync<ModelProviderException>(() => locale.CompleteAsync(Richiesta() with { Model = "altro" }, default));
    }
}
