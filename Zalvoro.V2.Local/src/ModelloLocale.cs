/*
 * Acts as a bridge between an agent that sends Responses-style requests and a local
 * OpenAI-compatible chat completions runtime, which it only reaches on a literal loopback address.
 * Collega validates a local profile and registers a random bearer token for it, and Riconosce
 * later maps that token back to the profile; entries are only ever added, so a token stays valid
 * for the life of the instance. RispondiAsync runs Prepara to check the request against a
 * whitelist and translate it into chat messages by way of AnthropicResponses. It then sends the
 * result through InviaAsync under size and time limits, and maps the reply back with Converti.
 * VerificaAsync sends a two-round tool-call probe with fresh random values, to prove that the
 * runtime emits native tool calls and echoes tool results exactly.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Zalvoro.V2.Codex;

namespace Zalvoro.V2.Local;

public sealed class ModelloLocale
{
    /// <summary>
    /// Name under which the bridge token is handed to the provider, both as the key in Collega's
    /// dictionary and as the variable named in ProviderCodex.
    /// </summary>
    public const string VariabileGettone = "ZALVORO_LOCAL_BRIDGE_TOKEN";
    /// <summary>
    /// 8 MiB cap, used both for the serialized outgoing request and for every body read by
    /// LeggiAsync.
    /// </summary>
    public const int MassimoByte = 8 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly Func<string> _indirizzoServizio;
    /// <summary>
    /// Kept raw, next to the validated TimeoutInferenza, so that Collega can tell whether the
    /// caller supplied a timeout at all.
    /// </summary>
    private readonly TimeSpan? _timeoutInferenza;
    /// <summary>
    /// Token to profile, read by Riconosce; ordinal comparison means tokens must match byte for
    /// byte.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConfigurazioneAi> _profili = new(StringComparer.Ordinal);
    /// <summary>
    /// Profile to token, so profiles that compare equal reuse one token instead of minting a new
    /// one on every Collega call.
    /// </summary>
    private readonly ConcurrentDictionary<ConfigurazioneAi, string> _gettoni = new();
    private readonly int? _contestoToken;
    /// <summary>
    /// Supplies the bearer for managed runtimes in InviaAsync; a null delegate or a blank result
    /// makes those calls fail before anything is sent.
    /// </summary>
    private readonly Func<ConfigurazioneAi, string?>? _gettoneRuntime;

    public ModelloLocale(HttpClient http, Func<string> indirizzoServizio, TimeSpan? timeoutInferenza = null, int? contestoToken = null, Func<ConfigurazioneAi, string?>? gettoneRuntime = null)
    {
        _http = http; _indirizzoServizio = indirizzoServizio; _timeoutInferenza = timeoutInferenza; _gettoneRuntime = gettoneRuntime;
        // With no timeout given, the default is two minutes; any value outside the range accepted
        // by ValidaTimeout aborts construction.
        TimeoutInferenza = ValidaTimeout(timeoutInferenza ?? TimeSpan.FromMinutes(2));
        // Null means no context window override; zero or a negative value is rejected, while a
        // positive value becomes the fallback in Collega.
        if (contestoToken is <= 0) throw new ArgumentOutOfRangeException(nameof(contestoToken));
        _contestoToken = contestoToken;
    }
    public TimeSpan TimeoutInferenza { get; }
    private static TimeSpan ValidaTimeout(TimeSpan timeout)
    {
        // Accepted range is greater than zero up to and including one hour, so exactly 60 minutes
        // passes and 61 fails.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromHours(1)) throw new ArgumentOutOfRangeException(nameof(timeout), "Il limite di inferenza deve essere positivo e non superare un'ora.");
        return timeout;
    }

    /// <summary>
    /// Yields "" for a missing node, an object, an array or a non-string value, so every comparison
    /// against an expected string fails instead of throwing; for example, a JSON number 5 gives "".
    /// </summary>
    private static string Testo(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out string? t) ? t : "";

    /// <summary>
    /// A missing node counts as 0; a value readable as long or int is returned, and anything else,
    /// such as 1.5 or "12", throws. Negative numbers pass through here and are rejected in
    /// Converti.
    /// </summary>
    private static long Numero(JsonNode? n)
    {
        if (n is null) return 0L;
        if (n is JsonValue v && v.TryGetValue<long>(out long l)) return l;
        if (n is JsonValue w && w.TryGetValue<int>(out int i)) return i;
        throw new ErroreModelloLocale("Numero di token locale non valido.");
    }

    /// <summary>
    /// 24 random bytes become 48 lowercase hex characters; the same helper mints bridge tokens and
    /// probe values. "Bearer " plus 48 characters is 55, which is inside Riconosce's length limit.
    /// </summary>
    private static string Nonce() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>
    /// Handler meant to back the HttpClient passed to the constructor; with no proxy, loopback
    /// traffic goes straight to the runtime, and no cookies are kept between calls.
    /// </summary>
    public static HttpClientHandler CreaTrasporto() => new()
    {
        // Un server locale malevolo non deve trasformare una risposta in una richiesta
        // verso un altro host o in una sonda della rete interna.
        AllowAutoRedirect = false,
        UseProxy = false,
        UseCookies = false
    };

    /// <summary>Approva soltanto il loopback reale; un nome pubblico non entra nel profilo locale offline.</summary>
    public static bool IpLocale(IPAddress? ip)
    {
        return ip is not null && (ip.Equals(IPAddress.IPv6Loopback)
                                  || (ip.AddressFamily == AddressFamily.InterNetwork && ip.GetAddressBytes()[0] == 127)
                                  || (ip.IsIPv4MappedToIPv6 && ip.MapToIPv4().GetAddressBytes()[0] == 127));
    }

    /// <summary>
    /// Normalizes an endpoint to an absolute URL without a trailing slash, or throws. Only the
    /// bridge's own address may use localhost, which is rewritten to 127.0.0.1.
    /// </summary>
    public static string IndirizzoLocale(string indirizzo, bool accettaLocalhost = false)
    {
        if (!Uri.TryCreate(indirizzo, UriKind.Absolute, out Uri? u) || u.Scheme is not ("http" or "https") || u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0)
            throw new ErroreModelloLocale("L'endpoint locale deve essere HTTP o HTTPS sul loopback, senza credenziali, query o frammenti.");
        var m = Regex.Match(indirizzo, "^https?://(\\[[^\\]]+\\]|[^/:]+)(?::[0-9]+)?(?:/|$)", RegexOptions.IgnoreCase);
        string host = m.Success ? m.Groups[1].Value.Trim('[', ']') : "";
        if (accettaLocalhost && host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return new UriBuilder(u) { Host = "127.0.0.1" }.Uri.AbsoluteUri.TrimEnd('/');
        if (!IPAddress.TryParse(host, out IPAddress? ip) || !IpLocale(ip) || ip.IsIPv4MappedToIPv6 || !host.Equals(ip.ToString(), StringComparison.OrdinalIgnoreCase))
            throw new ErroreModelloLocale("Usa un indirizzo loopback letterale 127.x.x.x oppure [::1] per il modello locale.");
        return u.AbsoluteUri.TrimEnd('/');
    }

    /// <summary>
    /// Every public entry point passes through here. Validation errors become ErroreModelloLocale,
    /// and the profile must be in mode "locale", with no key variable and a budget of zero. Its
    /// endpoint is normalized without accepting localhost.
    /// </summary>
    private static ConfigurazioneAi Profilo(ConfigurazioneAi c)
    {
        try { c = PreferenzeAi.Valida(c); }
        catch (ArgumentException ex) { throw new ErroreModelloLocale(ex.Message); }
        if (c.Modalita != "locale" || c.VariabileChiave.Length != 0 || c.BudgetEuro != 0)
            throw new ErroreModelloLocale("Questa verifica richiede un modello locale senza chiave cloud e senza saldo AI.");
        return c with { Endpoint = IndirizzoLocale(c.Endpoint) };
    }

    public CollegamentoAiLocale Collega(ConfigurazioneAi configurazione)
    {
        ConfigurazioneAi c = Profilo(configurazione);
        // The provider points at this service's own bridge path, not at the runtime, so the agent
        // only ever talks to the bridge and the bridge forwards the traffic.
        string url = IndirizzoLocale(_indirizzoServizio(), accettaLocalhost: true) + "/api/ai/locale/v1";
        // The factory records the reverse mapping before returning, so Riconosce can resolve the
        // token as soon as it is handed out.
        string token = _gettoni.GetOrAdd(c, p => { string n = Nonce(); _profili[n] = p; return n; });
        // The context window comes from the profile, falling back to the constructor value. The
        // stream idle timeout is set only when either side gave a timeout: the inference timeout
        // plus 120000 ms, with a checked overflow, so 300 seconds gives 420000.
        return new CollegamentoAiLocale(
            new ProviderCodex("zalvoro-locale", url, VariabileGettone, null, [], ContextWindow: c.ContestoToken ?? _contestoToken,
                StreamIdleTimeoutMs: (c.TimeoutSecondi.HasValue || _timeoutInferenza.HasValue) ? checked((int)TimeoutPer(c).TotalMilliseconds + 120_000) : null),
            new Dictionary<string,string>(StringComparer.Ordinal){[VariabileGettone] = token});
    }

    /// <summary>
    /// Requires the exact, case-sensitive prefix "Bearer " and a total length under 128, then looks
    /// up what follows the 7-character prefix. On any failure it returns false and leaves c null.
    /// </summary>
    public bool Riconosce(string authorization, out ConfigurazioneAi? c)
    {
        c = null;
        return authorization.StartsWith("Bearer ", StringComparison.Ordinal) && authorization.Length < 128 && _profili.TryGetValue(authorization[7..], out c);
    }
    /// <summary>
    /// Both rounds share one two-minute budget linked to the caller's token, and each send also
    /// carries its own two-minute limit.
    /// </summary>
    public async Task VerificaAsync(ConfigurazioneAi configurazione, CancellationToken ct)
    {
        ConfigurazioneAi c = Profilo(configurazione);
        using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct); limite.CancelAfter(TimeSpan.FromMinutes(2));
        // L'identificativo non permette una risposta predeterminata: il modello deve
        // restituire esattamente il valore ottenuto dallo strumento.
        string argomento = Nonce();
        // The nonce reaches the model only through the user message, so a correct call proves that
        // the runtime passed the message context through.
        var messages = new JsonArray(new JsonObject { ["role"] = "system", ["content"] = "Call zalvoro_prova_locale exactly once with the nonce supplied by the user. After its tool result, reply with only the complete tool result, unchanged, without another call." },
                                     new JsonObject { ["role"] = "user", ["content"] = "nonce=" + argomento });
        // The schema pins the nonce with const and strict mode, and tool_choice "required" with
        // parallel calls off asks for exactly one call.
        JsonObject richiesta = new()
        {
            ["model"] = c.Modello, ["stream"] = false, ["max_tokens"] = 512, ["messages"] = messages,
            ["tools"] = new JsonArray(new JsonObject {
                ["type"] = "function", ["function"] = new JsonObject {
                    ["name"] = "zalvoro_prova_locale", ["description"] = "Innocuous local protocol test; no equipment or files are accessed.",
                    ["parameters"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["nonce"] = new JsonObject { ["type"] = "string", ["const"] = argomento } }, ["required"] = new JsonArray("nonce"), ["additionalProperties"] = false },
                    ["strict"] = true }}),
            ["tool_choice"] = "required", ["parallel_tool_calls"] = false
        };
        // Round one must end with finish reason "tool_calls" and exactly one function call with
        // the expected name and a non-empty id.
        var (raw, finish) = Messaggio(await InviaAsync(c, richiesta, limite.Token, TimeSpan.FromMinutes(2)), c.Modello);
        if (finish != "tool_calls" || raw["tool_calls"] is not JsonArray ch || ch.Count != 1 ||
            ch[0] is not JsonObject x || Testo(x["type"]) != "function" || Testo(x["function"]?["name"]) != "zalvoro_prova_locale" || Testo(x["id"]).Length == 0)
            throw new ErroreModelloLocale("Il modello locale non ha restituito una sola chiamata strumento nativa valida.");
        // The arguments are parsed strictly, so duplicate keys fail, and they must hold the single
        // property nonce with the exact value sent.
        JsonObject args = Parametri(Testo(x["function"]?["arguments"]));
        if (args.Count != 1 || Testo(args["nonce"]) != argomento)
            throw new ErroreModelloLocale("Il modello locale non ha rispettato i parametri esatti della prova.");
        // A second, independent nonce is used as the tool result, so echoing the argument or
        // guessing cannot pass round two.
        string risultato = Nonce();
        // Cloned because a JsonNode can have only one parent, and raw still belongs to the parsed
        // response.
        messages.Add(raw.DeepClone());
        messages.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = Testo(x["id"]), ["content"] = risultato });
        // The same request object is sent again, now with the assistant call and the tool result
        // appended, and further calls are forbidden.
        richiesta["tool_choice"] = "none";
        var (finale, fine) = Messaggio(await InviaAsync(c, richiesta, limite.Token, TimeSpan.FromMinutes(2)), c.Modello);
        // Round two must stop normally, carry no tool calls, and return content equal to the tool
        // result character for character.
        if (fine != "stop" || (finale["tool_calls"] as JsonArray)?.Count > 0 || Testo(finale["content"]) != risultato)
            throw new ErroreModelloLocale("Il modello locale non ha letto e restituito esattamente il risultato dello strumento.");
    }

    public async Task<JsonObject> RispondiAsync(ConfigurazioneAi c, JsonObject richiesta, CancellationToken ct)
    {
        c = Profilo(c);
        var preparata = Prepara(richiesta, c.Modello);
        // The profile cap can only lower the prepared limit; for example, 8192 requested with a
        // profile maximum of 2048 sends 2048.
        if (c.MassimoOutputToken is int massimo)
            preparata.Corpo["max_tokens"] = Math.Min(preparata.Corpo["max_tokens"]!.GetValue<int>(), massimo);
        return Converti(await InviaAsync(c, preparata.Corpo, ct), preparata);
    }
    /// <summary>
    /// The profile's seconds override the instance timeout; without them, TimeoutInferenza applies.
    /// </summary>
    private TimeSpan TimeoutPer(ConfigurazioneAi c) => c.TimeoutSecondi is int secondi ? TimeSpan.FromSeconds(secondi) : TimeoutInferenza;

    private async Task<JsonObject> InviaAsync(ConfigurazioneAi c, JsonObject richiesta, CancellationToken ct, TimeSpan? timeout = null)
    {
        using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // An explicit timeout, as used by VerificaAsync, takes precedence over the per-profile
        // value.
        limite.CancelAfter(timeout ?? TimeoutPer(c));
        using HttpRequestMessage req = new(HttpMethod.Post, c.Endpoint + "/chat/completions");
        req.Content = new StringContent(richiesta.ToJsonString(), Encoding.UTF8, "application/json");
        // Managed runtimes need a bearer obtained at call time; other local runtimes are sent
        // requests with no Authorization header.
        if (c.GestitaLocale)
        {
            string? t = _gettoneRuntime?.Invoke(c);
            if (string.IsNullOrWhiteSpace(t)) throw new ErroreModelloLocale("Il server AI gestito non è avviato o non appartiene a questa postazione. Riprendi dopo averlo avviato dalle impostazioni.");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t);
        }
        // Refuses to send if the shared client carries default headers, so no preset credentials
        // reach the runtime.
        if (_http.DefaultRequestHeaders.Any()) throw new ErroreModelloLocale("Il trasporto locale deve essere privo di intestazioni e credenziali predefinite.");
        // The limit counts UTF-8 bytes of the serialized body and is enforced rather than cutting
        // context.
        if (Encoding.UTF8.GetByteCount(richiesta.ToJsonString()) > MassimoByte)
            throw new ErroreModelloLocale("La richiesta al modello locale supera 8 MB; il contesto non viene troncato.");
        using HttpResponseMessage risposta = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, limite.Token);
        // With redirects disabled in CreaTrasporto, any 3xx arrives here as a plain response and
        // is refused.
        if ((int)risposta.StatusCode is >= 300 and < 400)
            throw new ErroreModelloLocale("Il runtime locale ha richiesto un reindirizzamento: collegamento rifiutato.");
        if (!risposta.IsSuccessStatusCode)
            throw new ErroreModelloLocale("Il runtime locale ha rifiutato la richiesta (HTTP " + (int)risposta.StatusCode + "). Nessun nuovo tentativo automatico.");
        // Because only the headers were awaited, LeggiAsync enforces the size cap while the body
        // streams, instead of after it has been buffered in full.
        await using Stream s = await risposta.Content.ReadAsStreamAsync(limite.Token);
        return await LeggiAsync(s, limite.Token);
    }

    /// <summary>
    /// Reads in 16 KiB chunks and checks the size before each write, so a body of exactly 8 MiB
    /// passes and one more byte fails. It then decodes strict UTF-8, rejects duplicate keys, and
    /// requires the root to be an object.
    /// </summary>
    public static async Task<JsonObject> LeggiAsync(Stream stream, CancellationToken ct)
    {
        using MemoryStream memoria = new();
        byte[] buffer = new byte[16 * 1024];
        int n;
        while ((n = await stream.ReadAsync(buffer, ct)) != 0)
        {
            if (memoria.Length + n > MassimoByte)
                throw new ErroreModelloLocale("Il corpo della richiesta o risposta locale supera 8 MB.");
            memoria.Write(buffer, 0, n);
        }
        try
        {
            string testo = Utf8Rigoroso.GetString(memoria.ToArray());
            ControllaJson(testo);
            // A valid root that is not an object, such as "[1]" or "null", is turned into
            // JsonException, so it gets the same message as malformed input; an empty body fails
            // parsing the same way.
            return (JsonNode.Parse(testo) as JsonObject) ?? throw new JsonException();
        }
        catch (JsonException) { throw new ErroreModelloLocale("Il corpo locale deve essere un oggetto JSON valido, senza proprietà duplicate."); }
        catch (DecoderFallbackException) { throw new ErroreModelloLocale("Il corpo locale deve usare una codifica UTF-8 valida."); }
    }

    /// <summary>
    /// With throwOnInvalidBytes, malformed byte sequences raise DecoderFallbackException instead of
    /// being replaced by U+FFFD; the identifier flag only affects encoding.
    /// </summary>
    private static readonly UTF8Encoding Utf8Rigoroso = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Parses into a JsonDocument only so the duplicate walk can run; malformed text throws
    /// JsonException here, before JsonNode parsing.
    /// </summary>
    private static void ControllaJson(string testo)
    {
        using JsonDocument doc = JsonDocument.Parse(testo);
        ControllaDuplicati(doc.RootElement);
    }

    internal static void ControllaDuplicati(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> viste = new(StringComparer.Ordinal);
            foreach (JsonProperty p in e.EnumerateObject())
            {
                if (!viste.Add(p.Name)) throw new JsonException();
                ControllaDuplicati(p.Value);
            }
        }
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in e.EnumerateArray()) ControllaDuplicati(item);
    }

    /// <summary>
    /// Tool arguments must be a JSON object string without duplicate keys; "", "null" and "[]" all
    /// end in the same ErroreModelloLocale.
    /// </summary>
    private static JsonObject Parametri(string testo)
    {
        try
        {
            ControllaJson(testo);
            return (JsonNode.Parse(testo) as JsonObject) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new ErroreModelloLocale("Il modello locale ha prodotto parametri strumento non validi.");
        }
    }

    /// <summary>
    /// Checks a chat completion: the model echoed must equal the pinned model, there must be
    /// exactly one choice, and its message must have role assistant with content that is absent,
    /// null or a single value. Returns that message and the finish reason, which is "" when absent.
    /// </summary>
    private static (JsonObject Messaggio, string Ragione) Messaggio(JsonObject raw, string modello)
    {
        if (Testo(raw["model"]) != modello || raw["choices"] is not JsonArray choices || choices.Count != 1 ||
            choices[0] is not JsonObject scelta || scelta["message"] is not JsonObject m || Testo(m["role"]) != "assistant" ||
            (m["content"] is not null && m["content"] is not JsonValue))
            throw new ErroreModelloLocale("Risposta locale non valida o modello diverso da quello fissato.");
        // An empty or non-string refusal reads as "" through Testo and is therefore not treated as
        // a refusal.
        if (m["refusal"] is not null && Testo(m["refusal"]).Length > 0) throw new ErroreModelloLocale("Il modello locale ha rifiutato la richiesta.");
        if (m["content"] is JsonValue v && !v.TryGetValue<string>(out _)) throw new ErroreModelloLocale("Il modello locale ha restituito un contenuto non testuale.");
        // I runtime OpenAi-compatibili possono anche emettere il legacy `function_call`,
        // che non ha la stessa forma e la stessa validazione nativa: meglio rifiutarlo.
        if ((m["tool_calls"] is not null and not JsonArray) || m["function_call"] is not null)
            throw new ErroreModelloLocale("Il runtime locale deve restituire le chiamate strumenti nell'elenco nativo tool_calls.");
        return (m, Testo(scelta["finish_reason"]));
    }

    /// <summary>
    /// Keeps the chat body next to the intermediate preparation, because Converti needs the latter
    /// to map names and the response back to the caller's format.
    /// </summary>
    public sealed record Preparata(JsonObject Corpo, AnthropicResponses.Preparata Originale);
    /// <summary>
    /// Validates the whole request before translating anything, so an unsupported field fails the
    /// call instead of being dropped silently.
    /// </summary>
    public static Preparata Prepara(JsonObject richiesta, string modello)
    {
        string[] ammessi = ["model","instructions","input","tools","tool_choice","parallel_tool_calls","stream",
            "store","reasoning","include","text","max_output_tokens","temperature","top_p","metadata","client_metadata","prompt_cache_key"];
        if (richiesta.Any(p => !ammessi.Contains(p.Key, StringComparer.Ordinal)))
            throw new ErroreModelloLocale("La richiesta contiene campi non supportati dal ponte locale.");
        // The model is pinned per connection; a request naming any other model is refused, even
        // one the runtime could serve.
        if (Testo(richiesta["model"]) != modello)
            throw new ErroreModelloLocale("Il modello richiesto non coincide con quello fissato per il collegamento locale.");
        // input is required: either a string or an array of items. A missing input is null,
        // matches neither shape, and is rejected.
        if (richiesta["input"] is not (JsonArray or JsonValue) || (richiesta["input"] is JsonValue iv && !iv.TryGetValue<string>(out _)))
            throw new ErroreModelloLocale("Il ponte locale richiede testo oppure il contesto completo come elenco di messaggi.");
        if (richiesta["instructions"] is not null && (richiesta["instructions"] is not JsonValue ist || !ist.TryGetValue<string>(out _)))
            throw new ErroreModelloLocale("Le istruzioni del ponte locale devono essere testuali.");
        foreach (string b in new[] { "stream", "store", "parallel_tool_calls" })
            if (richiesta[b] is not null && (richiesta[b] is not JsonValue tb || !tb.TryGetValue<bool>(out _))) throw new ErroreModelloLocale("Un'opzione booleana del ponte locale non è valida.");
        // Values must be finite numbers, with temperature in [0, 2] and top_p in [0, 1]; for
        // example, temperature 2.5 or NaN is rejected.
        foreach (string n in new[] { "temperature", "top_p" })
            if (richiesta[n] is not null &&
                (richiesta[n] is not JsonValue tn || !tn.TryGetValue<double>(out double x) || !double.IsFinite(x) || x < 0 ||
                 x > (n == "temperature" ? 2 : 1)))
                throw new ErroreModelloLocale("I parametri di campionamento locale non sono validi.");
        // Safe to read as bool here, because the loop above has already rejected non-boolean
        // values.
        if (richiesta["store"]?.GetValue<bool>() == true)
            throw new ErroreModelloLocale("Il modello locale non conserva risposte nel servizio AI.");
        foreach (string opt in new[] { "text", "reasoning", "metadata", "client_metadata" })
            if (richiesta[opt] is not null and not JsonObject) throw new ErroreModelloLocale("Le opzioni strutturate del ponte locale non sono valide.");
        // Only plain-text output is accepted: format.type may be absent or "text", and the only
        // other key allowed is verbosity.
        if (richiesta["text"] is JsonObject testo && (Testo(testo["format"]?["type"]) is not ("" or "text") ||
            testo.Any(p => p.Key is not ("format" or "verbosity"))))
            throw new ErroreModelloLocale("Il formato di risposta richiesto non è supportato dal ponte locale.");
        if (richiesta["reasoning"] is JsonObject ragionamento && ragionamento.Any(p => p.Key is not ("effort" or "summary")))
            throw new ErroreModelloLocale("Il ponte locale non supporta queste opzioni di ragionamento.");
        // The only extra content that may be requested is encrypted reasoning; any other entry
        // fails, and a non-array value is rejected on the next check.
        if (richiesta["include"] is JsonArray inc && inc.Any(n => Testo(n) != "reasoning.encrypted_content"))
            throw new ErroreModelloLocale("Il ponte locale non supporta contenuti cloud aggiuntivi.");
        if (richiesta["include"] is not null and not JsonArray) throw new ErroreModelloLocale("L'elenco di contenuti aggiuntivi del ponte locale non è valido.");
        // Records each tool's original strict flag, keyed by its name, or by namespace, newline
        // and name for nested tools, so the flag can be restored on the converted tools.
        var strictOriginali = new Dictionary<string, bool>(StringComparer.Ordinal);

        HashSet<string> nomiDichiarati = new(StringComparer.Ordinal);
        if (richiesta["tools"] is not null and not JsonArray) throw new ErroreModelloLocale("Gli strumenti locali devono essere un elenco.");
        var dichiarazioni = richiesta["tools"] as JsonArray ?? [];
        // Accepts only standard function definitions with known keys, a non-empty name free of
        // control characters, and object-valued parameters.
        void Dichiara(JsonObject tool, string ns = "")
        {
            if (Testo(tool["type"]) != "function" ||
                tool.Any(p => p.Key is not ("type" or "name" or "description" or "parameters" or "strict")))
                throw new ErroreModelloLocale("Il ponte locale supporta soltanto definizioni funzione standard; strumenti o opzioni cloud non abilitati.");
            string name = Testo(tool["name"]);
            if (name.Length == 0 || name.Any(char.IsControl) || (tool["parameters"] is not null and not JsonObject))
                throw new ErroreModelloLocale("La definizione dello strumento locale non è valida.");
            // Since control characters are banned in both names, a newline-joined key can never
            // collide with a plain tool name. A repeat inside the same namespace, or at top level,
            // is a duplicate.
            if (!nomiDichiarati.Add(ns.Length == 0 ? name : ns + "\n" + name)) throw new ErroreModelloLocale("Lo strumento locale è dichiarato più di una volta.");
            if (tool["strict"] is not null)
            {
                if (tool["strict"] is not JsonValue sv || !sv.TryGetValue<bool>(out bool strict)) throw new ErroreModelloLocale("L'opzione strict dello strumento locale non è valida.");
                strictOriginali[ns.Length == 0 ? name : ns + "\n" + name] = strict;
            }
        }
        // Namespaces nest only one level: their entries go through Dichiara, which requires type
        // "function", so a namespace inside a namespace is rejected.
        foreach (var d in dichiarazioni)
        {
            if (d is not JsonObject tool) throw new ErroreModelloLocale("Definizione dello strumento locale non valida.");
            if (Testo(tool["type"]) != "namespace") Dichiara(tool);
            else
            {
                string ns = Testo(tool["name"]);
                if (ns.Length == 0 || ns.Any(char.IsControl) || tool.Any(p => p.Key is not ("type" or "name" or "description" or "tools")) || tool["tools"] is not JsonArray nested)
                    throw new ErroreModelloLocale("Il namespace degli strumenti locali non è valido.");
                foreach (var n in nested) Dichiara(n as JsonObject ?? throw new ErroreModelloLocale("Definizione dello strumento locale non valida."), ns);
            }
        }

        HashSet<string> ammessiTesti = ["text", "input_text", "output_text"];
        // A string input has no items to check, so the loop runs over an empty array.
        foreach (var item in richiesta["input"] as JsonArray ?? [])
        {
            if (item is not JsonObject m) throw new ErroreModelloLocale("Contesto locale non valido.");
            // Encrypted reasoning from another provider cannot be replayed to a local model, so
            // such items fail even though include may ask for them.
            if (Testo(m["type"]) == "reasoning" && m["encrypted_content"] is not null)
                throw new ErroreModelloLocale("Un modello locale non può riutilizzare contenuti di ragionamento cifrati di altri fornitori.");
            // Content given as an array may hold only text block types; image or file blocks fail
            // here. Content that is not an array is not inspected by this loop.
            foreach (var b in m["content"] as JsonArray ?? [])
                if (b is not JsonObject o || !ammessiTesti.Contains(Testo(o["type"])))
                    throw new ErroreModelloLocale("Questo ponte locale accetta soltanto testo e strumenti funzione, senza immagini o contenuti cloud.");
        }

        // Defaults to 8192 when absent; the allowed range is 1 to 32768 inclusive.
        int massimo = richiesta["max_output_tokens"]?.GetValue<int>() ?? 8192;
        if (massimo is < 1 or > 32_768) throw new ErroreModelloLocale("Il limite di output locale deve essere fra 1 e 32768 token.");
        var anthropic = AnthropicResponses.Prepara(richiesta, modello, massimo);
        var chat = new JsonArray();
        // System blocks are joined with blank lines into one system message, which is omitted when
        // the joined text is empty.
        string sistema = string.Join("\n\n", (anthropic.Corpo["system"] as JsonArray ?? []).Select(s => Testo(s?["text"])));
        if (sistema.Length > 0) chat.Add(new JsonObject { ["role"] = "system", ["content"] = sistema });
        // Within each message, text is buffered, a tool result first flushes pending text and then
        // becomes its own tool message, and tool uses are gathered. For example, [text "a",
        // tool_use X] becomes one assistant message with content "a" and tool_calls [X].
        foreach (JsonObject m in anthropic.Corpo["messages"]!.AsArray())
        {
            string role = Testo(m["role"]); List<string> testi = [];
            JsonArray calls = [];
            void flush() { if (testi.Count > 0) { chat.Add(new JsonObject { ["role"] = role, ["content"] = string.Join("\n", testi) }); testi = []; } }
            foreach (JsonObject b in m["content"]!.AsArray())
                switch (Testo(b["type"])) {
                    case "text": testi.Add(Testo(b["text"])); break;
                    // Arguments travel as a JSON string, as chat completions expect; a missing
                    // input becomes "{}".
                    case "tool_use": calls.Add(new JsonObject { ["id"] = Testo(b["id"]), ["type"] = "function", ["function"] = new JsonObject { ["name"] = Testo(b["name"]), ["arguments"] = b["input"]?.ToJsonString() ?? "{}" }}); break;
                    case "tool_result": flush(); chat.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = Testo(b["tool_use_id"]), ["content"] = Testo(b["content"]) }); break;
                    default: throw new ErroreModelloLocale("Il contesto include blocchi non supportati dal modello locale.");
                }
            // With tool calls and no text, content is explicitly null rather than an empty string.
            if (calls.Count > 0) chat.Add(new JsonObject { ["role"] = "assistant", ["content"] = testi.Count == 0 ? null : JsonValue.Create(string.Join("\n", testi)), ["tool_calls"] = calls });
            else flush();
        }
        var tools = new JsonArray();
        foreach (var t in anthropic.Corpo["tools"] as JsonArray ?? [])
        {
            string nome = Testo(t?["name"]);
            var f = new JsonObject { ["name"] = nome, ["description"] = Testo(t?["description"]), ["parameters"] = t?["input_schema"]?.DeepClone() };
            // The intermediate step may rename tools, so the strict flag is found through the
            // original name recorded for this tool.
            if (strictOriginali.TryGetValue(anthropic.NomiOriginali[nome], out bool strict)) f["strict"] = strict;
            tools.Add(new JsonObject { ["type"] = "function", ["function"] = f });
        }
        var conv = new JsonObject { ["model"] = modello, ["messages"] = chat, ["max_tokens"] = massimo, ["stream"] = false };
        // parallel_tool_calls is sent only with tools and defaults to false when the caller gave
        // none.
        if (tools.Count > 0) { conv["tools"] = tools; conv["parallel_tool_calls"] = richiesta["parallel_tool_calls"]?.DeepClone() ?? false; }
        // Only the string forms "auto", "none" and "required" are passed on; an object that forces
        // a specific tool is rejected.
        if (richiesta["tool_choice"] is JsonValue tc && tc.TryGetValue<string>(out string? s) && s is "auto" or "none" or "required") conv["tool_choice"] = s;
        else if (richiesta["tool_choice"] is not null) throw new ErroreModelloLocale("La scelta dello strumento non è supportata dal ponte locale.");
        foreach (string n in new[] { "temperature", "top_p" })
            if (richiesta[n] is not null) conv[n] = richiesta[n]!.DeepClone();
        return new Preparata(conv, anthropic);
    }

    /// <summary>
    /// Maps a chat completion back to the caller's format through the intermediate response shape,
    /// enforcing that tool use agrees with what was requested.
    /// </summary>
    public static JsonObject Converti(JsonObject raw, Preparata preparata)
    {
        string modello = Testo(preparata.Corpo["model"]);
        var (m, ragione) = Messaggio(raw, modello);
        // "length" is accepted and surfaces later as an incomplete response; reasons such as
        // "content_filter" are refused.
        if (ragione is not ("stop" or "tool_calls" or "length")) throw new ErroreModelloLocale("Il runtime locale non ha concluso la risposta in modo supportato.");
        var content = new JsonArray();
        if (Testo(m["content"]).Length > 0) content.Add(new JsonObject { ["type"] = "text", ["text"] = Testo(m["content"]) });
        // The names to match are the ones in the chat body, that is, after any renaming by the
        // intermediate step.
        var dichiarati = new HashSet<string>((preparata.Corpo["tools"] as JsonArray ?? []).Select(t => Testo(t?["function"]?["name"])), StringComparer.Ordinal);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var calls = m["tool_calls"] as JsonArray ?? [];
        string scelta = Testo(preparata.Corpo["tool_choice"]);
        // When tool_choice was absent, scelta is "" and neither rule applies.
        if ((scelta == "none" && calls.Count > 0) || (scelta == "required" && calls.Count == 0))
            throw new ErroreModelloLocale("Il modello locale non ha rispettato la scelta degli strumenti richiesta dal motore.");
        // The finish reason and the presence of calls must agree; for example, "stop" with one
        // call, or "tool_calls" with none, is refused.
        if ((ragione == "tool_calls") != (calls.Count > 0)) throw new ErroreModelloLocale("Il runtime locale ha restituito una conclusione incoerente con gli strumenti.");
        // Each call needs type function, an id not repeated within this response, a declared name,
        // and arguments that parse as a JSON object.
        foreach (var call in calls)
            if (call is not JsonObject c || Testo(c["type"]) != "function" || Testo(c["id"]).Length == 0 || !ids.Add(Testo(c["id"])) ||
                !dichiarati.Contains(Testo(c["function"]?["name"]))) throw new ErroreModelloLocale("Il modello locale ha prodotto una chiamata strumento sconosciuta o non valida.");
            else content.Add(new JsonObject { ["type"] = "tool_use", ["id"] = Testo(c["id"]), ["name"] = Testo(c["function"]?["name"]),
                ["input"] = Parametri(Testo(c["function"]?["arguments"])) });
        if (content.Count == 0) throw new ErroreModelloLocale("Il modello locale ha restituito una risposta vuota.");
        // Missing counts read as 0, and a count that is neither int nor long throws inside Numero.
        long input = Numero(raw["usage"]?["prompt_tokens"]), output = Numero(raw["usage"]?["completion_tokens"]);
        if (input < 0 || output < 0) throw new ErroreModelloLocale("La ricevuta del runtime locale non è valida.");
        // A fresh id is generated, and the finish reason is mapped: tool_calls to tool_use, length
        // to max_tokens, anything else (here only stop) to end_turn.
        var converted = AnthropicResponses.Converti(new JsonObject {
                ["id"] = Guid.NewGuid().ToString("n"), ["model"] = modello,
                ["stop_reason"] = ragione == "tool_calls" ? "tool_use" : ragione == "length" ? "max_tokens" : "end_turn", ["content"] = content,
                ["usage"] = new JsonObject { ["input_tokens"] = input, ["output_tokens"] = output } },
            preparata.Originale);
        // If the runtime reported no usage, the zeros filled in above are dropped instead of being
        // reported as real counts.
        if (raw["usage"] is null) converted.Remove("usage");
        // A truncated reply is marked as having hit the output-token limit, so the caller can tell
        // it is incomplete.
        if (ragione == "length") converted["incomplete_details"] = new JsonObject { ["reason"] = "max_output_tokens" };
        return converted;
    }
}
