/*
 * Runs LocaleProvider against the shared model server with one request that carries a single tool
 * definition and a user message asking for that tool with a JSON argument. The reply must hold
 * exactly that one tool call, with its arguments passed through verbatim and stop reason
 * "tool_calls". The provider's check for that model must also report that it passed.
 */
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine.Providers;

namespace Zalvoro.V2.Codex.Tests;

/// <summary>Il fornitore «locale» del motore contro il sostituto del modello: la prova di disciplina e una chiamata a strumento.</summary>
[Collection("Codex")]
public sealed class ProveFornitoreLocale(ModelloInProva modello)
{
    [Fact]
    public async Task Il_fornitore_locale_passa_la_prova_e_legge_la_chiamata_a_strumento()
    {
        using var http = new HttpClient();
        var locale = new LocaleProvider(http, modello.Indirizzo);
        var strumento = new ToolDefinition("elenca_file", "Elenca i file di un'area.", EffectClass.ReadOnlyAnalysis,
            [new ToolParameter("area", "string", "L'area.", true)]);

        var risposta = await locale.CompleteAsync(new ModelRequest("modello-finto", "Sei un agente.",
            [new ModelMessage(ModelRole.User, "usa elenca_file {\"area\":\"originali\"}")], [strumento], 512),
            CancellationToken.None);

        Assert.True((await locale.EsitoDelControllo("modello-finto")).Passata);
        var chiamata = Assert.Single(risposta.ToolCalls);
        Assert.Equal("elenca_file", chiamata.ToolName);
        Assert.Equal("{\"area\":\"originali\"}", chiamata.ArgumentsJson);
        Assert.Equal("tool_calls", risposta.StopReason);
    }
}
