/*
 * Launches the compiled MCP bridge as a child process that speaks JSON-RPC over standard input and
 * output, pointed at a real service running as a workstation without a license.
 * ConLaPostazioneAsync prepares a project, a conversation and a running task, then hands the
 * service address and workbench to each test. The test opens a binding to get a token, and
 * ParlaAlPonteAsync writes the request lines, closes input and indexes the response lines by id.
 * The tests compare the tool list with the workbench definitions, check that the license gate
 * blocks a call, and check that reopening a binding voids the earlier token.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local.Tests;

/// <summary>Il ponte Zalvoro.Mcp avviato come lo avvia un client MCP, davanti al servizio vero (postazione, senza licenza).</summary>
public class McpServizioTests
{
    private static string Radice()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d is not null && !File.Exists(Path.Combine(d.FullName, "Directory.Build.props"))) d = d.Parent;
        return d!.FullName;
    }

    private static string Ponte => Path.Combine(Radice(), "Zalvoro.Mcp", "bin",
        typeof(McpServizioTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "Configurazione").Value!, "net10.0", "Zalvoro.Mcp.dll");

    /// <summary>
    /// The service address and the token reach the bridge only through the ZALVORO_SERVIZIO and
    /// ZALVORO_GETTONE_MCP environment variables.
    /// </summary>
    private static async Task<Dictionary<int, JsonNode>> ParlaAlPonteAsync(string servizio, string gettone, params string[] righe)
    {
        var avvio = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        avvio.ArgumentList.Add(Ponte);
        avvio.Environment["ZALVORO_SERVIZIO"] = servizio;
        avvio.Environment["ZALVORO_GETTONE_MCP"] = gettone;
        using var ponte = Process.Start(avvio)!;
        try
        {
            foreach (var r in righe) await ponte.StandardInput.WriteLineAsync(r);
            // Closing standard input signals that no more requests will come; the bridge must then
            // finish and exit with code 0.
            ponte.StandardInput.Close();
            // Output is read to the end within 120 seconds and the exit awaited within 30; a
            // timeout throws, and the finally block kills the process tree.
            var uscita = await ponte.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(120));
            await ponte.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(0, ponte.ExitCode);
            // Each non-empty line is parsed as one JSON-RPC response and keyed by its numeric id,
            // so assertions do not depend on output order.
            return uscita.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(r => JsonNode.Parse(r)!)
                .ToDictionary(r => (int)r["id"]!);
        }
        finally
        {
            // Only when the bridge is still running, for example after a timeout or a failed
            // assertion, is its whole tree killed.
            if (!ponte.HasExited) ponte.Kill(true);
        }
    }

    /// <summary>Il servizio in postazione su 127.0.0.1 e una porta libera, con una commessa e la conversazione
    /// su cui l'agente aprirebbe il legame MCP (una conversazione con la sua attività in corso).</summary>
    private static async Task ConLaPostazioneAsync(Func<string, Workbench, Project, Conversation, AgentTask, Task> prova)
    {
        await using var s = await ServizioAvviato.AvviaAsync();
        var w = s.App.Services.GetRequiredService<Workbench>();
        var (progetto, _) = await w.CreaProgettoAsync("Linea 4", "ACME", "1", false, default);
        var ora = w.Clock.Now;
        var conversazione = w.Store.CreateConversation(new Conversation(Guid.NewGuid().ToString("n"), progetto.ProjectId, "Ponte", ora));
        // A Running task with no stop reason, an empty field and default budget limits, attached
        // to the new conversation and project.
        var attivita = w.Store.CreateTask(new AgentTask(Guid.NewGuid().ToString("n"), conversazione.ConversationId,
            progetto.ProjectId, "Ponte", AgentTaskStatus.Running, StopReason.None, "", BudgetLimits.Default, ora, ora));
        await prova(s.Indirizzo, w, progetto, conversazione, attivita);
    }

    // Il gettone si prende come lo consegna l'agente aprendo la conversazione (AgenteDiLavoro.ApriAsync →
    // Workbench.Mcp.Apri): la rotta che lo fa (/api/conversazioni/{id}/agente/apri) risponde 402 senza licenza,
    // e qui la licenza non c'è; il gettone non esce dal processo del servizio se non verso il ponte.
    [Fact]
    public async Task IlPonteElencaGliStrumentiDelServizioEIlCancelloFermaLaChiamata() =>
        await ConLaPostazioneAsync(async (indirizzo, w, progetto, conversazione, attivita) =>
        {
            // Apri binds project, conversation, task, user and tenant, and returns the token the
            // bridge presents to the service.
            var legame = w.Mcp.Apri(progetto.ProjectId, conversazione.ConversationId, attivita.TaskId,
                w.Options.UserId, w.Options.TenantId);

            // Three requests with ids 1, 2 and 3: the MCP initialize handshake, the tool list, and
            // a call to elenca_documenti with no arguments.
            var risposte = await ParlaAlPonteAsync(indirizzo, legame.Gettone,
                """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"prova","version":"1"}}}""",
                """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
                """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"elenca_documenti","arguments":{}}}""");

            Assert.Equal("zalvoro", (string)risposte[1]["result"]!["serverInfo"]!["name"]!);
            var strumenti = risposte[2]["result"]!["tools"]!.AsArray();
            var definizioni = w.ToolsFor(progetto.ProjectId).Definitions;
            Assert.NotEmpty(definizioni);
            // Names and input schemas must match the workbench definitions in the same order; each
            // schema is reparsed and reserialized so formatting cannot cause a mismatch.
            Assert.Equal(definizioni.Select(d => d.Name), strumenti.Select(t => (string)t!["name"]!));
            Assert.Equal(definizioni.Select(d => JsonNode.Parse(d.JsonSchema().GetRawText())!.ToJsonString()),
                strumenti.Select(t => t!["inputSchema"]!.ToJsonString()));

            // Giudica returns the refusal for this unlicensed project, and the tool result must be
            // an error whose text starts with that refusal's message.
            var rifiuto = w.Cancello.Giudica(progetto.ProjectId);
            Assert.NotNull(rifiuto);
            Assert.True((bool)risposte[3]["result"]!["isError"]!);
            Assert.StartsWith(rifiuto!.Messaggio, (string)risposte[3]["result"]!["content"]![0]!["text"]!);
        });

    [Fact]
    public async Task IlGettoneDiPrimaNonValePiuQuandoLaConversazioneSiRiapre() =>
        await ConLaPostazioneAsync(async (indirizzo, w, progetto, conversazione, attivita) =>
        {
            var vecchio = w.Mcp.Apri(progetto.ProjectId, conversazione.ConversationId, attivita.TaskId,
                w.Options.UserId, w.Options.TenantId);
            // Opening again for the same task replaces the first binding; its return value is not
            // needed.
            w.Mcp.Apri(progetto.ProjectId, conversazione.ConversationId, attivita.TaskId,
                w.Options.UserId, w.Options.TenantId);

            var risposte = await ParlaAlPonteAsync(indirizzo, vecchio.Gettone, """{"jsonrpc":"2.0","id":1,"method":"tools/list"}""");

            // The service answers the old token with 401, and the bridge reports it as a JSON-RPC
            // error with code -32000 whose message contains that status.
            Assert.Equal(-32000, (int)risposte[1]["error"]!["code"]!);
            Assert.Contains("401", (string)risposte[1]["error"]!["message"]!);
        });
}
