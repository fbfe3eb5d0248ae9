/*
 * Runs the bridge program Zalvoro.Mcp.dll as a child process and points it at an in-process
 * HttpListener that plays the service. The test then sends it JSON-RPC requests on stdin, one per
 * line. Servi records every HTTP request the bridge makes into a shared list and answers with a
 * fixed tool list or a fixed execution result. The test checks how the bridge renamed fields
 * between the MCP side and the service side. The listener is started before the process so the
 * bridge's first call finds it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Zalvoro.Programmi.Tests;

public class McpPonteTests
{
    // Il servizio finto: risponde come 013 (/api/mcp/strumenti e /api/mcp/esegui) se il gettone e' quello giusto.
    private static async Task Servi(HttpListener ascolto, string gettone, List<string> ricevuti)
    {
        // Loops until the listener is stopped: once Stop runs, GetContextAsync throws and the
        // catch ends the task with return.
        while (ascolto.IsListening)
        {
            HttpListenerContext c;
            try { c = await ascolto.GetContextAsync(); } catch (Exception) { return; }
            string corpo = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
            // The list is shared with the test method, so adds are taken under its lock; each
            // entry has the form "METHOD path body", the shape the final Assert.Contains matches.
            lock (ricevuti) ricevuti.Add($"{c.Request.HttpMethod} {c.Request.Url!.AbsolutePath} {corpo}");
            string risposta;
            // Any request whose Authorization is not exactly "Bearer " plus the token gets 401 and
            // an empty object, so a bridge that lost the token fails the later assertions.
            if (c.Request.Headers["Authorization"] != "Bearer " + gettone) { c.Response.StatusCode = 401; risposta = "{}"; }
            else if (c.Request.Url.AbsolutePath == "/api/mcp/strumenti")
                risposta = """{"strumenti":[{"nome":"leggi_tag","descrizione":"Legge un tag","effetto":"ReadOnly","schemaParametri":{"type":"object","properties":{"nome":{"type":"string"}},"required":["nome"]}}],"progetto":"p1"}""";
            else
                risposta = """{"ok":true,"esito":"Riuscito","risultatoJson":"{\"valore\":42}","motivo":null}""";
            var dati = Encoding.UTF8.GetBytes(risposta);
            c.Response.ContentType = "application/json";
            await c.Response.OutputStream.WriteAsync(dati);
            c.Response.Close();
        }
    }

    [Fact]
    public async Task IlPontePortaToolsListEToolsCallAlServizioConISuoiNomi()
    {
        int porta;
        { var t = new TcpListener(IPAddress.Loopback, 0); t.Start(); porta = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop(); }
        using var ascolto = new HttpListener();
        ascolto.Prefixes.Add($"http://127.0.0.1:{porta}/");
        ascolto.Start();
        var ricevuti = new List<string>();
        // Deliberately not awaited: the serving loop runs in the background while the bridge talks
        // to it, and it ends when ascolto.Stop runs in the finally block.
        var servizio = Servi(ascolto, "gettone-di-prova", ricevuti);

        // Uses DOTNET_HOST_PATH when set, otherwise "dotnet" from PATH, to run the bridge assembly
        // found next to the test assembly.
        var avvio = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", Path.Combine(AppContext.BaseDirectory, "Zalvoro.Mcp.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // The bridge reads the service address and token from these variables; the token must
        // match the one given to Servi or every call gets 401.
        avvio.Environment["ZALVORO_SERVIZIO"] = $"http://127.0.0.1:{porta}";
        avvio.Environment["ZALVORO_GETTONE_MCP"] = "gettone-di-prova";
        using var ponte = Process.Start(avvio)!;
        try
        {
            await ponte.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}""");
            // Each JSON-RPC response is expected as exactly one line; WaitAsync caps the wait at
            // 60 seconds so a hung bridge fails the test instead of blocking it.
            var elenco = JsonNode.Parse((await ponte.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)))!)!;
            await ponte.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","id":"b","method":"tools/call","params":{"name":"leggi_tag","arguments":{"nome":"Marcia"}}}""");
            var chiamata = JsonNode.Parse((await ponte.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)))!)!;
            // Closing stdin is the end-of-input signal; the bridge is then expected to exit on its
            // own, with code 0.
            ponte.StandardInput.Close();
            await ponte.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

            var strumento = elenco["result"]!["tools"]![0]!;
            Assert.Equal(1, (int)elenco["id"]!);
            Assert.Equal("leggi_tag", (string)strumento["name"]!);
            // The tool's schemaParametri must come out as inputSchema unchanged, compared as
            // serialized JSON text.
            Assert.Equal("""{"type":"object","properties":{"nome":{"type":"string"}},"required":["nome"]}""", strumento["inputSchema"]!.ToJsonString());

            // The string id "b" must come back as the same string, not converted or dropped.
            Assert.Equal("b", (string)chiamata["id"]!);
            Assert.False((bool)chiamata["result"]!["isError"]!);
            Assert.Equal("""{"valore":42}""", (string)chiamata["result"]!["content"]![0]!["text"]!);
            // The MCP arguments object must reach the service as a JSON string in "argomenti", and
            // the tool name must arrive as "strumento".
            Assert.Contains("""POST /api/mcp/esegui {"strumento":"leggi_tag","argomenti":"{\"nome\":\"Marcia\"}"}""", ricevuti);
            Assert.Equal(0, ponte.ExitCode);
        }
        finally
        {
            // Kills the bridge only if it is still running, for example after a timeout, so no
            // child process outlives the test.
            if (!ponte.HasExited) ponte.Kill();
            ascolto.Stop();
        }
    }
}
