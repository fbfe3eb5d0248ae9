/*
 * Starts the local service through ServizioAvviato and drives the agent's HTTP routes. It checks
 * the status report when an api profile is set, and checks that the gate's refusal reaches the
 * HTTP answers and the agent object with the same message. Registered routes are found by listing
 * the app's endpoint data sources.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Zalvoro.V2.Codex;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local.Tests;

/// <summary>
/// L'agente Codex dalle rotte della postazione: il motore vero (npm @openai/codex), il ponte Zalvoro.Mcp del
/// sorgente e il profilo AI «api» puntato al sostituto del modello. Senza licenza il lavoro si ferma al cancello.
/// </summary>
public class AgenteCodexTests
{
    [Fact]
    public async Task LoStatoDellAgente_DiceMotoreTrovatoVersioneEProfiloApi()
    {
        await using var s = await ServizioAvviato.AvviaAsync();
        Directory.CreateDirectory(Path.Combine(s.Dati, "ai"));
        // The preferences file under the data folder sets api mode, a model name and a local
        // endpoint. The status must then report the bridge found, work allowed, an apiKey account
        // and the model name as its plan.
        File.WriteAllText(Path.Combine(s.Dati, "ai", "preferenze.json"),
            """{"modalita":"api","modello":"modello-finto","endpoint":"http://127.0.0.1:18080/v1"}""");

        var stato = await s.Http.GetFromJsonAsync<JsonElement>("/api/agente");

        Assert.True(stato.GetProperty("ponte").GetBoolean());
        // motivo is passed as the assertion message, so a failure shows the reason the agent gives
        // for not working.
        Assert.True(stato.GetProperty("puoLavorare").GetBoolean(), stato.GetProperty("motivo").GetString());
        Assert.Equal("Autenticato", stato.GetProperty("collegamento").GetString());
        Assert.True(ScopertaCodex.Utilizzabile(stato.GetProperty("versione").GetString()!));
        Assert.NotEqual("", stato.GetProperty("qualifica").GetString());
        Assert.Equal("apiKey", stato.GetProperty("conto").GetProperty("tipo").GetString());
        Assert.Equal("modello-finto", stato.GetProperty("conto").GetProperty("piano").GetString());
    }

    [Fact]
    public async Task UnTurnoDallaRottaDellAgente_SiFermaAlCancelloConLeSueParole()
    {
        await using var s = await ServizioAvviato.AvviaAsync();
        var w = s.App.Services.GetRequiredService<Workbench>();
        // The project and conversation are created through the running app's Workbench, the same
        // instance the routes resolve.
        var (progetto, _) = await w.CreaProgettoAsync("Linea 4", "ACME", "1", false, default);
        var conversazione = w.Store.CreateConversation(new Conversation(Guid.NewGuid().ToString("n"), progetto.ProjectId, "Codex", w.Clock.Now));
        var id = conversazione.ConversationId;
        // The gate is asked directly first. Its refusal message is the text each 402 error and the
        // agent's exception must carry.
        var rifiuto = w.Cancello.Giudica(progetto.ProjectId);
        Assert.NotNull(rifiuto);

        var apertura = await s.Http.PostAsJsonAsync($"/api/conversazioni/{id}/agente/apri", new { });
        var invio = await s.Http.PostAsJsonAsync($"/api/conversazioni/{id}/agente/messaggi", new { testo = "ciao" });
        Assert.Equal(HttpStatusCode.PaymentRequired, apertura.StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, invio.StatusCode);
        Assert.Equal(rifiuto!.Messaggio, (await invio.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // L'agente stesso (motore e ponte trovati) rifiuta prima di aprire il filo o mettere in coda.
        var agente = s.App.Services.GetRequiredService<ComposizioneAgente>().Agente;
        Assert.NotNull(agente);
        var errore = await Assert.ThrowsAsync<LavoroNonConsentito>(() =>
            agente!.RiceviAsync(id, "m1", "ciao", ModelIntensity.Normale, null, CancellationToken.None));
        // The exception carries the gate's text, and the queue and session store are then checked
        // to hold nothing for this conversation.
        Assert.Equal(rifiuto.Messaggio, errore.Message);
        Assert.Empty(w.Store.CodaMessaggi.Tutti(id));
        Assert.Null(w.Store.SessioniAgente.Sessione(id));
    }

    /// <summary>
    /// Interrompere il turno, rispondere alle domande del motore, decidere e seguirne gli eventi: quattro rotte
    /// dell'ospite, dietro lo stesso cancello delle altre rotte dell'agente (un percorso che non c'e' ha lo stesso 402).
    /// </summary>
    [Fact]
    public async Task LeRotteDelTurno_SonoDellOspiteESiFermanoAlCancello()
    {
        await using var s = await ServizioAvviato.AvviaAsync();
        var w = s.App.Services.GetRequiredService<Workbench>();
        var (progetto, _) = await w.CreaProgettoAsync("Linea 4", "ACME", "1", false, default);
        var id = w.Store.CreateConversation(new Conversation(Guid.NewGuid().ToString("n"), progetto.ProjectId, "Codex", w.Clock.Now)).ConversationId;
        // Each endpoint becomes "METHOD pattern", such as "POST /api/processi/{id}/interrompi",
        // using the first HTTP method in its metadata. An endpoint without method metadata yields
        // a string that starts with a space.
        var rotte = ((IEndpointRouteBuilder)s.App).DataSources.SelectMany(d => d.Endpoints).OfType<RouteEndpoint>()
            .Select(e => e.Metadata.GetMetadata<IHttpMethodMetadata>()?.HttpMethods.FirstOrDefault() + " " + e.RoutePattern.RawText).ToList();
        foreach (var (metodo, rotta) in new[] { ("POST", "interrompi"), ("POST", "domande/{idDomanda}/risposte"), ("POST", "domande/{idDomanda}/decisione"), ("GET", "stream") })
        {
            Assert.Contains(metodo + " /api/processi/{id}/" + rotta, rotte);
            // The request puts d1 in place of the question id and sends an empty JSON body for
            // POST. Each route must answer 402 with the gate's current message.
            var risposta = await s.Http.SendAsync(new HttpRequestMessage(new HttpMethod(metodo), $"/api/processi/{id}/" + rotta.Replace("{idDomanda}", "d1"))
                { Content = metodo == "POST" ? JsonContent.Create(new { }) : null });
            Assert.Equal(HttpStatusCode.PaymentRequired, risposta.StatusCode);
            Assert.Equal(w.Cancello.Giudica(progetto.ProjectId)!.Messaggio, (await risposta.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        }
    }
}
