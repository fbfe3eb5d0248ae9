/*
 * Acts as a stdio bridge: reads one JSON-RPC request per line from standard input and answers
 * handshake, ping and empty resource/prompt listings locally. Tool listing and tool calls are
 * forwarded over HTTP, with a bearer token, to the service whose base address and token come from
 * environment variables. Requests are handled strictly one after another, so a slow tool call
 * delays every later line. Main sets `_registro` before any logging, and `Json` is shared by
 * request bodies and responses. All writes to standard output go through `Scrivi` under the
 * `Penna` lock.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalvoro.V2.Mcp;

/// <summary>
/// Ponte di Zalvoro verso MCP. Questo eseguibile è quello che i client MCP
/// lanciano come processo parlando MCP su stdio.
///
/// NON è un secondo motore: traduce i turni JSON-RPC in una chiamata HTTP
/// autenticata al servizio locale di Zalvoro.
/// </summary>
public static class Programma
{
    /// <summary>
    /// Both this and the token variable must be non-blank, or Main exits with code 2 before reading
    /// any input.
    /// </summary>
    private const string VariabileServizio = "ZALVORO_SERVIZIO";
    private const string VariabileGettone  = "ZALVORO_GETTONE_MCP";

    /// <summary>
    /// Registro diagnostico, spento se la variabile non è impostata.
    /// Va su file e non su stdout, che è il canale dei messaggi.
    /// </summary>
    private const string VariabileRegistro = "ZALVORO_PONTE_REGISTRO";
    private static string? _registro;

    /// <summary>
    /// Does nothing until Main has read the log path; an IOException while appending is swallowed,
    /// so logging cannot stop the message loop.
    /// </summary>
    private static void Annota(string riga)
    {
        if (_registro is null) { return; }
        try
        {
            File.AppendAllText(
                _registro, $"{DateTimeOffset.Now:HH:mm:ss.fff}  {riga}{Environment.NewLine}");
        }
        catch (IOException) { }
    }

    public static async Task<int> Main()
    {
        var servizio = Environment.GetEnvironmentVariable(VariabileServizio);
        var gettone = Environment.GetEnvironmentVariable(VariabileGettone);
        // An exit code of 2 distinguishes a missing configuration from the normal end of input,
        // which returns 0.
        if (string.IsNullOrWhiteSpace(servizio) || string.IsNullOrWhiteSpace(gettone))
        {
            await Console.Error.WriteLineAsync(
                "Ponte MCP di Zalvoro: mancano ZALVORO_SERVIZIO e/o ZALVORO_GETTONE_MCP. " +
                "Questo processo lo avvia Zalvoro; non va lanciato a mano.");
            return 2;
        }

        _registro = Environment.GetEnvironmentVariable(VariabileRegistro);
        Annota("ponte avviato · servizio " + servizio);

        using var rete = new HttpClient
        {
            BaseAddress = new Uri(servizio.TrimEnd('/') + "/"),
            // Un limite stretto qui troncherebbe una risposta che Zalvoro sta
            // continuando a produrre.
            Timeout = TimeSpan.FromMinutes(15)
        };
        rete.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", gettone);

        // UTF8 e senza BOM.
        using var lettore = new StreamReader(
            Console.OpenStandardInput(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        // The loop ends only when standard input closes and ReadLineAsync returns null.
        while (await lettore.ReadLineAsync() is { } riga)
        {
            if (riga.Trim().Length == 0) { continue; }

            JsonObject? richiesta;
            // Malformed JSON and valid JSON that is not an object (an array, a number) are both
            // dropped without any reply.
            try { richiesta = JsonNode.Parse(riga) as JsonObject; }
            catch (JsonException) { continue; }
            if (richiesta is null) { continue; }

            var metodo = richiesta["method"]?.GetValue<string>();
            var id = richiesta["id"];

            // Le notifiche (initialized, cancelled…) non hanno `id` e non
            // vogliono risposta: vanno lette e basta.
            if (id is null || metodo is null) { continue; }

            // At most one of these is set; if neither is, the reply carries an empty result
            // object.
            JsonNode? risultato = null;
            (int codice, string messaggio)? errore = null;

            try
            {
                switch (metodo)
                {
                    case "initialize":
                        risultato = new JsonObject
                        {
                            ["protocolVersion"] = richiesta["params"]?["protocolVersion"]?.GetValue<string>()
                                                  ?? "2025-06-18",
                            ["capabilities"]    = new JsonObject { ["tools"] = new JsonObject() },
                            ["serverInfo"]      = new JsonObject
                            {
                                ["name"]    = "zalvoro",
                                ["version"] = typeof(Programma).Assembly.GetName().Version?.ToString(3) ?? "0"
                            }
                        };
                        break;
                    case "ping":
                        risultato = new JsonObject();
                        break;
                    case "tools/list":
                        Annota("tools/list: chiedo l'elenco a Zalvoro");
                        var strumenti = await Strumenti(rete);
                        Annota($"tools/list: {strumenti.Count} strumenti da Zalvoro");
                        risultato = new JsonObject { ["tools"] = strumenti };
                        break;
                    case "tools/call":
                        risultato = await Esegui(rete, richiesta["params"]);
                        break;

                    // Zalvoro non espone risorse né prompt via MCP: rispondiamo
                    // da vuoti invece di un errore.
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
                        errore = (-32601, $"Il ponte di Zalvoro non gestisce «{metodo}».");
                        break;
                }
            }
            catch (HttpRequestException fallimento)
            {
                errore = (-32000,
                    "Zalvoro non risponde sul servizio locale: " + fallimento.Message);
            }
            catch (TaskCanceledException)
            {
                errore = (-32000,
                    "Zalvoro non ha risposto in tempo. L'operazione può essere ancora in corso: " +
                    "non viene ripetuta da sola.");
            }
            catch (Exception fallimento)
            {
                // GetBaseException unwraps nested exceptions so the client sees the innermost
                // message.
                errore = (-32603, fallimento.GetBaseException().Message);
            }

            // The id is cloned because a JsonNode can belong to only one parent, and the original
            // still belongs to the request object.
            var risposta = errore is { } e
                ? new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["id"]      = id.DeepClone(),
                    ["error"]   = new JsonObject { ["code"] = e.codice, ["message"] = e.messaggio }
                }
                : new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["id"]      = id.DeepClone(),
                    ["result"]  = risultato ?? new JsonObject()
                };

            Scrivi(risposta);
        }

        return 0;
    }

    /// <summary>
    /// A non-success status throws in EnsureSuccessStatusCode, and Main turns that into error
    /// -32000.
    /// </summary>
    private static async Task<JsonArray> Strumenti(HttpClient rete)
    {
        using var risposta = await rete.GetAsync("api/mcp/strumenti");
        risposta.EnsureSuccessStatusCode();
        var corpo = JsonNode.Parse(await risposta.Content.ReadAsStringAsync());
        // A body with no "strumenti" array yields an empty tool list rather than an error.
        var elenco = corpo?["strumenti"]?.AsArray() ?? new JsonArray();

        // Tradotti nella forma che MCP si aspetta.
        var fuori = new JsonArray();
        // Each entry is renamed from the service's fields (nome, descrizione, schema) to MCP's
        // name, description and inputSchema. Null entries are skipped. A missing schema becomes
        // {"type":"object"}, and the schema is cloned so it can be attached to the new object.
        foreach (var strumento in elenco)
        {
            if (strumento is null) { continue; }
            fuori.Add(new JsonObject
            {
                ["name"]        = strumento["nome"]?.GetValue<string>() ?? "",
                ["description"] = strumento["descrizione"]?.GetValue<string>() ?? "",
                ["inputSchema"] = strumento["schema"]?.DeepClone() ?? new JsonObject { ["type"] = "object" }
            });
        }
        return fuori;
    }

    /// <summary>
    /// Unlike Strumenti, the HTTP status is not checked: the body is parsed whatever the status. A
    /// body without a true "ok" counts as a failure.
    /// </summary>
    private static async Task<JsonObject> Esegui(HttpClient rete, JsonNode? parametri)
    {
        var nome = parametri?["name"]?.GetValue<string>() ?? "";
        var argomenti = parametri?["arguments"]?.DeepClone() ?? new JsonObject();

        // The arguments are sent as a JSON string nested inside the JSON body, not as an object.
        var corpo = new JsonObject
        {
            ["strumento"] = nome,
            ["argomenti"] = argomenti.ToJsonString(Json)
        };

        using var risposta = await rete.PostAsync(
            "api/mcp/esegui",
            new StringContent(corpo.ToJsonString(Json), Encoding.UTF8, "application/json"));

        var esito = JsonNode.Parse(await risposta.Content.ReadAsStringAsync());
        var riuscita = esito?["ok"]?.GetValue<bool>() ?? false;
        // For example, {"ok":false,"motivo":"x"} produces a text item "x" with isError true, while
        // {"ok":true} with no "risultato" produces "{}".
        var testo = riuscita
            ? esito?["risultato"]?.GetValue<string>() ?? "{}"
            : esito?["motivo"]?.GetValue<string>() ?? "operazione non riuscita";

        // Un errore dello strumento non è un errore del protocollo: il modello
        // deve poterlo leggere e rimediare, quindi torna come risultato segnato.
        return new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject
            {
                ["type"] = "text",
                ["text"] = testo
            }),
            ["isError"] = !riuscita
        };
    }

    /// <summary>
    /// UnsafeRelaxedJsonEscaping non è un vezzo: senza, un accento diventa
    /// «\u00E8» e il testo che torna al modello si allunga per niente.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// The lock, together with a single Write of the whole buffer followed by Flush, keeps each
    /// response intact on one line and delivers it at once.
    /// </summary>
    private static readonly object Penna = new();
    private static readonly Stream Uscita = Console.OpenStandardOutput();

    private static void Scrivi(JsonObject o)
    {
        // Serialisation is not indented, and the encoder still escapes control characters inside
        // strings, so each response is exactly one line ending in "\n".
        var dati = Encoding.UTF8.GetBytes(o.ToJsonString(Json) + "\n");
        lock (Penna) { Uscita.Write(dati, 0, dati.Length); Uscita.Flush(); }
    }
}
