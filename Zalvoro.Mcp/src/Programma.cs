/*
 * Bridges a client that speaks line-delimited JSON-RPC 2.0 on standard input and output to a local
 * HTTP service that holds the tools. Main reads one request per line and runs each on its own
 * task, so slow tool runs never hold back later requests. Handshake, ping and empty resource and
 * prompt listings are answered locally, while tools/list and tools/call go to the service through
 * Strumenti and Esegui. Running requests are kept by id in a shared dictionary so a cancellation
 * notification can stop them. Every reply goes out through Scrivi, whose lock keeps concurrent
 * lines whole.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalvoro.V2.Mcp;

// ───────────────────────────────────────────────────────────────────────
// Ponte MCP: parla JSON-RPC 2.0 via stdio con il client e
// accede agli strumenti di Zalvoro tramite il servizio HTTP locale, con
// autorizzazione bearer. Nessuna dipendenza oltre il runtime: il
// protocollo stdio MCP è «JSON-RPC delimitato da newline».
//
// Avvio: ZALVORO_SERVIZIO=http://127.0.0.1:PORTA ZALVORO_GETTONE_MCP=...
// dotnet zalvoro-mcp.dll (lo fa Zalvoro, iniettando la propria config MCP)
// ───────────────────────────────────────────────────────────────────────
public static class Programma
{
    /// <summary>
    /// Environment variable names read in Main; the first two are required, and the third
    /// optionally turns on the trace file.
    /// </summary>
    private const string VariabileServizio = "ZALVORO_SERVIZIO";
    private const string VariabileGettone = "ZALVORO_GETTONE_MCP";
    private const string VariabileRegistro = "ZALVORO_PONTE_REGISTRO";

    /// <summary>Traccia diagnostica del ponte (tempi e id delle richieste).</summary>
    private static string? _registro;

    /// <summary>
    /// Appends one timestamped line only when a trace path was set; an I/O failure is swallowed so
    /// tracing cannot fail a request, but other exception types are not caught here.
    /// </summary>
    private static void Annota(string riga)
    {
        if (_registro == null) return;
        try
        {
            File.AppendAllText(_registro,
                $"{DateTimeOffset.Now:HH:mm:ss.fff}  {riga}{Environment.NewLine}");
        }
        catch (IOException) { }
    }
    /// <summary>
    /// Used whenever a JsonNode tree becomes text, both for outgoing HTTP bodies and for replies;
    /// the relaxed encoder writes accented letters as they are instead of as escape sequences.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        // Niente escape di ogni lettera accentata (puro rumore in output).
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // Synchronized non serve: la scrittura passa da un lock esplicito
    // (Penna), perché più richieste possono finire nello stesso istante.
    private static readonly object Penna = new();

    // Un solo stdout, un solo filo logico: le risposte di richieste
    // concorrenti non si mescolano.
    private static readonly Stream Uscita = Console.OpenStandardOutput();

    /// <summary>
    /// Returns 2 when configuration is missing, and 0 once input ends and every started request has
    /// replied or been abandoned.
    /// </summary>
    public static async Task<int> Main()
    {
        var servizio = Environment.GetEnvironmentVariable(VariabileServizio);
        var gettone = Environment.GetEnvironmentVariable(VariabileGettone);
        // Both values are needed before anything else: without the address nothing can be
        // forwarded, and without the token no Authorization header can be set.
        if (string.IsNullOrWhiteSpace(servizio) || string.IsNullOrWhiteSpace(gettone))
        {
            await Console.Error.WriteLineAsync(
                "Ponte MCP di Zalvoro: mancano ZALVORO_SERVIZIO e/o " +
                "ZALVORO_GETTONE_MCP. Questo processo lo avvia Zalvoro; non " +
                "va lanciato a mano.");
            return 2;
        }
        // The trace path is read only after the checks, so a missing-configuration failure writes
        // to standard error alone.
        _registro = Environment.GetEnvironmentVariable(VariabileRegistro);
        Annota("ponte avviato · servizio " + servizio);

        using var rete = new HttpClient
        {
            BaseAddress = new Uri(servizio.TrimEnd('/') + "/"),
            // Un margine ampio per le operazioni lunghe ⇒ timeout 50 min.
            Timeout = TimeSpan.FromMinutes(50),
        };
        rete.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", gettone);

        var ingresso = Console.OpenStandardInput();
        // Decodes UTF-8 without expecting a byte order mark; each line must hold one complete
        // message.
        using var lettore = new StreamReader(ingresso, new UTF8Encoding(false));

        // Ogni richiesta si serve nella sua attività e scrive la propria
        // risposta quando è pronta: il client può mandare lavori in
        // parallelo (tool di lungo tempo e interrogazioni) senza che
        // quelli si blocchino a vicenda. Una richiesta arrivata dopo di
        // altre si serve anche se le precedenti non sono ancora finite.
        //
        // Le richieste in corso si indicizzano per id, perché
        // notifications/cancelled può arrivare a metà lavoro e va letta
        // condizionando il traguardo già partito: senza, un toolset in
        // esecuzione resterebbe legato al timeout massimo
        // anche se la chat ha mollato da tempo.
        var inVolo = new ConcurrentDictionary<string, CancellationTokenSource>(StringComparer.Ordinal);
        // Started request tasks. Finished ones are pruned as new requests arrive, and the rest are
        // awaited together when input closes.
        var lavori = new List<Task>();
        string? riga;

        // ReadLineAsync returns null at end of input, which ends the loop; blank lines, unparsable
        // lines and JSON that is not an object are skipped with no reply.
        while ((riga = await lettore.ReadLineAsync()) != null)
        {
            if (riga.Trim().Length == 0) continue;

            JsonObject? m;
            try { m = JsonNode.Parse(riga) as JsonObject; }
            catch (JsonException) { continue; }
            if (m == null) continue;

            var metodo = m["method"]?.GetValue<string>();
            var id = m["id"];

            // A message without an id is a notification and never gets a reply. Only cancellation
            // is acted on, and a requestId that is unknown or already finished is ignored.
            if (id == null)
            {
                // notifications/cancelled ⇒ interrompe il traguardo in corso
                if (metodo != "notifications/cancelled") continue;
                var chiavePersa = ChiaveId(m["params"]?["requestId"]);
                if (chiavePersa == null) continue;
                if (!inVolo.TryRemove(chiavePersa, out var annullabile)) continue;
                Annota("notifications/cancelled per " + chiavePersa);
                // Any exception from Cancel is swallowed, for instance when the request's own task
                // has just disposed the source.
                try { annullabile.Cancel(); } catch { }
                continue;
            }
            // A request with an id but no method gets no reply at all.
            if (metodo == null) continue;

            lavori.RemoveAll(t => t.IsCompleted);
            // Cloned because a JsonNode can have only one parent, and the id will be placed into a
            // reply object built on another thread.
            var idClonato = id.DeepClone();
            var chiave = ChiaveId(idClonato);

            var cts = new CancellationTokenSource();
            // Registering before the task starts lets a cancellation that arrives right after the
            // request still find it.
            if (chiave != null) inVolo[chiave] = cts;

            lavori.Add(Task.Run(async () =>
            {
                JsonNode? risultato = null;
                (int Codice, string Messaggio)? errore = null;
                try
                {
                    switch (metodo)
                    {
                        case "initialize":
                            // Echoes the client's protocol version when given, otherwise a fixed
                            // default, and advertises only the tools capability; the server
                            // version uses the assembly version's first three parts.
                            risultato = new JsonObject
                            {
                                ["protocolVersion"] =
                                    m["params"]?["protocolVersion"]?.GetValue<string>() ?? "2025-06-18",
                                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                                ["serverInfo"] = new JsonObject
                                {
                                    ["name"] = "zalvoro",
                                    ["version"] =
                                        typeof(Programma).Assembly.GetName().Version?.ToString(3) ?? "0",
                                },
                            };
                            break;

                        case "ping":
                            risultato = new JsonObject();
                            break;

                        case "tools/list":
                            Annota("tools/list: chiedo l'elenco a Zalvoro");
                            var strumenti = await Strumenti(rete, cts.Token);
                            Annota($"tools/list: {strumenti.Count} strumenti da Zalvoro");
                            risultato = new JsonObject { ["tools"] = strumenti };
                            break;

                        case "tools/call":
                            // Tool failures reported by the service come back as a normal result
                            // with isError set, not as a JSON-RPC error.
                            risultato = await Esegui(rete, m["params"], cts.Token);
                            break;

                        // Zalvoro non espone risorse né prompt come MCP: risposte
                        // vuote ma valide.
                        case "resources/list":
                            risultato = new JsonObject { ["resources"] = new JsonArray() };
                            break;
                        case "resources/templates/list":
                            risultato = new JsonObject { ["resourceTemplates"] = new JsonArray() };
                            break;
                        case "prompts/list":
                            risultato = new JsonObject { ["prompts"] = new JsonArray() };
                            break;

                        default:
                            // -32601 is the JSON-RPC code for an unknown method.
                            errore = (-32601, "Il ponte di Zalvoro non gestisce «" + metodo + "».");
                            break;
                    }
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    // Il richiedente ha detto di abbandonare: nessuna risposta.
                    return;
                }
                catch (HttpRequestException ex)
                {
                    // Raised for connection failures, and in Strumenti for a non-success status
                    // through EnsureSuccessStatusCode.
                    errore = (-32000, "Zalvoro non risponde sul servizio locale: " + ex.Message);
                }
                catch (TaskCanceledException)
                {
                    // The filtered catch above takes only cancellations the client asked for, so a
                    // TaskCanceledException here comes from the 50-minute HttpClient timeout or
                    // another cancellation.
                    errore = (-32000, "Zalvoro non ha risposto in tempo. L'operazione può essere ancora in corso: non viene ripetuta da sola.");
                }
                catch (Exception ex)
                {
                    // -32603 is the internal-error code; the innermost exception's message is
                    // reported, for example a parse failure on a service body.
                    errore = (-32603, ex.GetBaseException().Message);
                }
                finally
                {
                    // Runs on every path, including abandonment, so the dictionary never keeps a
                    // disposed source; after a cancellation the main loop has usually removed the
                    // entry already.
                    if (chiave != null) inVolo.TryRemove(chiave, out _);
                    cts.Dispose();
                }

                // Exactly one of error or result is sent, with the id the client used; a
                // successful case that left no result still sends an empty object.
                var risposta = errore is { } e
                    ? new JsonObject
                    {
                        ["jsonrpc"] = "2.0",
                        ["id"] = idClonato,
                        ["error"] = new JsonObject { ["code"] = e.Codice, ["message"] = e.Messaggio },
                    }
                    : new JsonObject
                    {
                        ["jsonrpc"] = "2.0",
                        ["id"] = idClonato,
                        ["result"] = risultato ?? new JsonObject(),
                    };

                Scrivi(risposta);
            }));
        }

        // Waits for requests still running when input closes, so their replies are written before
        // the process exits.
        await Task.WhenAll(lavori);
        return 0;
    }

    /// <summary>
    /// Chiave stabile per un id MCP. Un intero e una stringa uguale in
    /// apparenza non coincidono nel protocollo (schema json-rpc), quindi
    /// il formato di JSON resta parte dell'identità.
    /// </summary>
    private static string? ChiaveId(JsonNode? nodo)
    {
        // Example: id 7 gives n:7 and the string "7" gives s:7, so the two never collide; a value
        // such as 7.5 fits neither pattern and falls back to its raw JSON text.
        switch (nodo)
        {
            case JsonValue v when v.TryGetValue<long>(out var n):
                return "n:" + n;
            case JsonValue v when v.TryGetValue<string>(out var s):
                return "s:" + s;
            case null:
                return null;
            default:
                return nodo.ToJsonString();
        }
    }

    private static async Task<JsonArray> Strumenti(HttpClient rete, CancellationToken ct)
    {
        // Cancelling ct also aborts the HTTP call; a non-success status throws
        // HttpRequestException.
        var r = await rete.GetAsync("api/mcp/strumenti", ct);
        r.EnsureSuccessStatusCode();
        var contenuto = await r.Content.ReadAsStringAsync(ct);
        // A body without a strumenti array yields an empty tool list rather than an error.
        var dati = JsonNode.Parse(contenuto)?["strumenti"]?.AsArray();

        // Nomi, descrizioni e schemi arrivano già da Zalvoro;
        // qui si aggiunge solo il formato del protocollo.
        var elenco = new JsonArray();
        foreach (var s in dati ?? new JsonArray())
        {
            if (s == null) continue;
            // A missing name or description becomes an empty string, and a missing schema becomes
            // the minimal object schema, so every entry has the three fields the protocol expects.
            elenco.Add(new JsonObject
            {
                ["name"] = s["nome"]?.GetValue<string>() ?? "",
                ["description"] = s["descrizione"]?.GetValue<string>() ?? "",
                ["inputSchema"] = s["schemaParametri"]?.DeepClone() ?? new JsonObject { ["type"] = "object" },
            });
        }
        return elenco;
    }

    private static async Task<JsonObject> Esegui(HttpClient rete, JsonNode? p, CancellationToken ct)
    {
        var nome = p?["name"]?.GetValue<string>() ?? "";
        // Arguments default to an empty object; the clone detaches them from the request tree.
        var argomenti = p?["arguments"]?.DeepClone() ?? new JsonObject();

        // The arguments are sent as a JSON string inside the body, not as a nested object.
        var richiesta = new JsonObject
        {
            ["strumento"] = nome,
            ["argomenti"] = argomenti.ToJsonString(Json),
        };
        // The status code is not checked here; the outcome is read from the body's ok field.
        var risposta = await rete.PostAsync(
            "api/mcp/esegui",
            new StringContent(richiesta.ToJsonString(Json), Encoding.UTF8, "application/json"),
            ct);

        var corpo = await risposta.Content.ReadAsStringAsync(ct);
        var esito = JsonNode.Parse(corpo);

        // A missing ok counts as failure. If risultato or motivo is present but not a JSON string,
        // GetValue throws and the request ends as an internal error.
        var ok = esito?["ok"]?.GetValue<bool>() ?? false;
        var testo = ok
            ? (esito?["risultatoJson"]?.GetValue<string>() ?? "{}")
            : (esito?["motivo"]?.GetValue<string>() ?? "operazione non riuscita");

        // The text is wrapped as the single text item of the content array.
        return new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = testo }),
            ["isError"] = !ok,
        };
    }

    /// <summary>Serializza, scrive una riga e pulisce il buffer di un tratto.</summary>
    private static void Scrivi(JsonObject o)
    {
        // Serialization runs outside the lock, so the lock is held only for the write; JSON always
        // escapes newlines inside strings, so the appended newline is the only line break in each
        // message.
        var dati = Encoding.UTF8.GetBytes(o.ToJsonString(Json) + "\n");
        lock (Penna)
        {
            Uscita.Write(dati, 0, dati.Length);
            // Flushing each reply at once makes it reach the client without waiting for later
            // output.
            Uscita.Flush();
        }
    }
}
