// Sta al posto di un server di modelli compatibile con OpenAI (LM Studio, Ollama, il servizio OpenAI) per le prove e
// le esecuzioni locali: parla il formato «chat completions» (POST /v1/chat/completions), il formato «responses»
// (POST /v1/responses, anche in streaming SSE, quello che Codex usa con un fornitore proprio) e GET /v1/models,
// su 127.0.0.1. Non ragiona e non ha risposte preparate: decide dalla richiesta.
//   - Se la richiesta offre strumenti e l'ultimo messaggio dell'utente ne nomina uno («usa elenca_file {"area":"x"}»),
//     risponde con la chiamata a quello strumento, con gli argomenti scritti nel messaggio: l'oggetto JSON dopo il
//     nome, altrimenti le coppie chiave=valore, altrimenti {}. Con tool_choice «required» e un solo strumento offerto
//     chiama quello anche senza nome.
//   - Dopo il risultato di uno strumento risponde con quel risultato, tale e quale.
//   - Altrimenti ripete il testo dell'utente.
// I messaggi «user» che si dichiarano note («[nota del sistema…]», «<environment_context>…») non contano come
// parole dell'utente.
// I token si contano alla buona dalla lunghezza dei testi (4 caratteri l'uno); un limite di uscita più basso della
// risposta la taglia e la chiude con «length».
//
// Avvio: ModelloFinto --porta N [--modello NOME ...] [--registro FILE]  (oppure MODELLO_FINTO_PORTA).
// Zalvoro lo usa con: zalvoro --provider locale --modello-locale http://127.0.0.1:N/v1
//
// Sta anche al posto di llama.cpp «llama-server», il runtime dell'AI locale: ne accetta le opzioni (--port, --alias,
// -m, -c; le altre si ignorano), chiede il gettone di LLAMA_API_KEY come «Authorization: Bearer» e risponde a
// GET /health e GET /props (la finestra di contesto e il file del modello avuti all'avvio).
//
// E sta al posto dei server dei download dell'AI locale (GitHub, Hugging Face): con --cartella DIR serve in HTTPS
// i file di DIR (GET /<nome>) con un certificato suo per 127.0.0.1, scritto in PEM nel file di --certificato.
//   ModelloFinto --cartella DIR --porta N --certificato FILE
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string? Opzione(string nome) => args.SkipWhile(a => a != nome).Skip(1).FirstOrDefault();

var porta = int.Parse(Opzione("--porta") ?? Opzione("--port") ?? Environment.GetEnvironmentVariable("MODELLO_FINTO_PORTA") ?? "0",
    CultureInfo.InvariantCulture);
var registro = Opzione("--registro");
var modelli = args.Select((a, i) => (a, i)).Where(x => x.a is "--modello" or "--alias" && x.i + 1 < args.Length)
    .Select(x => args[x.i + 1]).DefaultIfEmpty("modello-finto").ToArray();
var cartella = Opzione("--cartella");
var gettone = Environment.GetEnvironmentVariable("LLAMA_API_KEY");

var costruttore = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
costruttore.Logging.SetMinimumLevel(LogLevel.Warning);
if (cartella is not null)
{
    // Un certificato proprio per 127.0.0.1, valido un giorno: chi scarica lo riconosce dal file PEM.
    using var chiave = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
    var domanda = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=127.0.0.1", chiave,
        System.Security.Cryptography.HashAlgorithmName.SHA256);
    var nomi = new System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder();
    nomi.AddIpAddress(System.Net.IPAddress.Loopback);
    domanda.CertificateExtensions.Add(nomi.Build());
    var certificato = domanda.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
    certificato = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(
        certificato.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pkcs12), null);
    if (Opzione("--certificato") is { } pem) File.WriteAllText(pem, certificato.ExportCertificatePem());
    costruttore.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificato));
}
var app = costruttore.Build();
app.Urls.Add($"{(cartella is null ? "http" : "https")}://127.0.0.1:{porta}");

if (cartella is not null)
    app.MapGet("/{nome}", (string nome) =>
    {
        var file = Path.Combine(cartella, nome);
        return nome != Path.GetFileName(nome) || !File.Exists(file)
            ? Results.NotFound()
            : Results.File(Path.GetFullPath(file), "application/octet-stream");
    });

// Come llama-server con una chiave: ogni richiesta, tranne /health, porta «Bearer <chiave>».
if (!string.IsNullOrEmpty(gettone))
    app.Use(async (ctx, prossimo) =>
    {
        if (ctx.Request.Path != "/health" && ctx.Request.Headers.Authorization.ToString() != "Bearer " + gettone)
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(Errore("chiave API mancante o sbagliata"));
            return;
        }
        await prossimo();
    });
app.MapGet("/health", () => Results.Json(new { status = "ok" }));
app.MapGet("/props", () => Results.Json(new
{
    default_generation_settings = new { n_ctx = int.Parse(Opzione("-c") ?? "4096", CultureInfo.InvariantCulture) },
    model_path = Opzione("-m") is { } m ? Path.GetFullPath(m) : "",
}));

var serratura = new object();
void Annota(string percorso, string corpo)
{
    if (registro is null) return;
    lock (serratura) File.AppendAllText(registro, $"--- {DateTime.UtcNow:O} {percorso}\n{corpo}\n");
}

app.MapGet("/v1/models", () => Results.Json(new
{
    @object = "list",
    data = modelli.Select(m => new { id = m, @object = "model", created = 0, owned_by = "modello-finto" }),
}));

app.MapPost("/v1/chat/completions", async (HttpRequest req) =>
{
    var corpo = await new StreamReader(req.Body).ReadToEndAsync();
    Annota("/v1/chat/completions", corpo);
    if (JsonNode.Parse(corpo) is not JsonObject r || r["messages"] is not JsonArray messaggi)
        return Results.Json(Errore("il corpo deve avere «messages»"), statusCode: 400);

    var conversazione = new List<Voce>();
    foreach (var m in messaggi.OfType<JsonObject>())
        conversazione.Add(new Voce(Testo(m["role"]), Contenuto(m["content"])));
    var strumenti = (r["tools"] as JsonArray ?? []).Select(t => new Strumento(Testo(t?["function"]?["name"]), null))
        .Where(s => s.Nome.Length > 0).ToList();
    var limite = (int?)Numero(r["max_completion_tokens"]) ?? (int?)Numero(r["max_tokens"]);
    var d = Decidi(conversazione, Imposti(strumenti, r["tool_choice"]), Scelta(r["tool_choice"]), limite);

    var messaggio = new JsonObject { ["role"] = "assistant", ["content"] = d.Testo };
    if (d.Chiamata is { } ch)
        messaggio["tool_calls"] = new JsonArray(new JsonObject
        {
            ["id"] = "call_" + Id(), ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = ch.Strumento.Nome, ["arguments"] = ch.Argomenti },
        });
    var ingresso = Token(corpo);
    return Results.Json(new JsonObject
    {
        ["id"] = "chatcmpl-" + Id(), ["object"] = "chat.completion",
        ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["model"] = Testo(r["model"]) is { Length: > 0 } mod ? mod : modelli[0],
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0, ["message"] = messaggio,
            ["finish_reason"] = d.Chiamata is not null ? "tool_calls" : d.Tagliata ? "length" : "stop",
        }),
        ["usage"] = new JsonObject
        {
            ["prompt_tokens"] = ingresso, ["completion_tokens"] = d.Token, ["total_tokens"] = ingresso + d.Token,
        },
    });
});

// Il conteggio dei token d'ingresso di una richiesta Responses, alla stessa buona maniera delle risposte.
app.MapPost("/v1/responses/input_tokens", async (HttpRequest req) =>
{
    var corpo = await new StreamReader(req.Body).ReadToEndAsync();
    Annota("/v1/responses/input_tokens", corpo);
    return JsonNode.Parse(corpo) is JsonObject
        ? Results.Json(new { @object = "response.input_tokens", input_tokens = Token(corpo) })
        : Results.Json(Errore("il corpo deve essere un oggetto JSON"), statusCode: 400);
});

app.MapPost("/v1/responses", async (HttpRequest req, HttpResponse res) =>
{
    var corpo = await new StreamReader(req.Body).ReadToEndAsync();
    Annota("/v1/responses", corpo);
    if (JsonNode.Parse(corpo) is not JsonObject r)
    {
        res.StatusCode = 400;
        await res.WriteAsJsonAsync(Errore("il corpo deve essere un oggetto JSON"));
        return;
    }

    var conversazione = new List<Voce>();
    if (Testo(r["instructions"]) is { Length: > 0 } istruzioni) conversazione.Add(new Voce("system", istruzioni));
    if (r["input"] is JsonValue soloTesto) conversazione.Add(new Voce("user", Testo(soloTesto)));
    foreach (var voce in (r["input"] as JsonArray ?? []).OfType<JsonObject>())
    {
        var tipo = Testo(voce?["type"]);
        if (tipo is "" or "message")
            conversazione.Add(new Voce(Testo(voce?["role"]), Contenuto(voce?["content"])));
        else if (tipo is "function_call_output" or "custom_tool_call_output")
            conversazione.Add(new Voce("tool", Contenuto(voce?["output"])));
    }
    var strumenti = new List<Strumento>();
    foreach (var t in (r["tools"] as JsonArray ?? []).OfType<JsonObject>())
    {
        if (Testo(t["type"]) == "function") strumenti.Add(new Strumento(Testo(t["name"]), null));
        else if (Testo(t["type"]) == "namespace")
            foreach (var dentro in (t["tools"] as JsonArray ?? []).OfType<JsonObject>())
                strumenti.Add(new Strumento(Testo(dentro["name"]), Testo(t["name"])));
    }
    strumenti.RemoveAll(s => s.Nome.Length == 0);
    var d = Decidi(conversazione, Imposti(strumenti, r["tool_choice"]), Scelta(r["tool_choice"]),
        (int?)Numero(r["max_output_tokens"]));

    var idRisposta = "resp_" + Id();
    var modello = Testo(r["model"]) is { Length: > 0 } mod ? mod : modelli[0];
    JsonObject item;
    if (d.Chiamata is { } ch)
    {
        item = new JsonObject
        {
            ["type"] = "function_call", ["id"] = "fc_" + Id(), ["call_id"] = "call_" + Id(),
            ["name"] = ch.Strumento.Nome, ["arguments"] = ch.Argomenti, ["status"] = "completed",
        };
        if (ch.Strumento.Spazio is { } spazio) item["namespace"] = spazio;
    }
    else
        item = new JsonObject
        {
            ["type"] = "message", ["id"] = "msg_" + Id(), ["role"] = "assistant", ["status"] = "completed",
            ["content"] = new JsonArray(new JsonObject
            {
                ["type"] = "output_text", ["text"] = d.Testo ?? "", ["annotations"] = new JsonArray(),
            }),
        };
    var ingresso = Token(corpo);
    JsonObject Risposta(string stato, bool conUscita)
    {
        var o = new JsonObject
        {
            ["id"] = idRisposta, ["object"] = "response", ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["status"] = stato, ["model"] = modello,
            ["output"] = conUscita ? new JsonArray(item.DeepClone()) : new JsonArray(),
        };
        if (stato != "in_progress")
            o["usage"] = new JsonObject
            {
                ["input_tokens"] = ingresso, ["input_tokens_details"] = new JsonObject { ["cached_tokens"] = 0 },
                ["output_tokens"] = d.Token, ["output_tokens_details"] = new JsonObject { ["reasoning_tokens"] = 0 },
                ["total_tokens"] = ingresso + d.Token,
            };
        if (stato == "incomplete") o["incomplete_details"] = new JsonObject { ["reason"] = "max_output_tokens" };
        return o;
    }
    var statoFinale = d.Tagliata ? "incomplete" : "completed";

    if (r["stream"]?.GetValue<bool>() != true)
    {
        await res.WriteAsync(Risposta(statoFinale, true).ToJsonString(), Encoding.UTF8);
        return;
    }

    res.ContentType = "text/event-stream";
    res.Headers.CacheControl = "no-cache";
    var numero = 0;
    async Task Evento(string tipo, JsonObject dati)
    {
        dati["type"] = tipo;
        dati["sequence_number"] = numero++;
        await res.WriteAsync($"event: {tipo}\ndata: {dati.ToJsonString()}\n\n", Encoding.UTF8);
        await res.Body.FlushAsync();
    }
    await Evento("response.created", new JsonObject { ["response"] = Risposta("in_progress", false) });
    var aperto = item.DeepClone().AsObject();
    aperto["status"] = "in_progress";
    if (d.Chiamata is null) aperto["content"] = new JsonArray();
    else aperto["arguments"] = "";
    await Evento("response.output_item.added", new JsonObject { ["output_index"] = 0, ["item"] = aperto });
    if (d.Chiamata is { } chiamata)
        await Evento("response.function_call_arguments.delta", new JsonObject
        {
            ["item_id"] = Testo(item["id"]), ["output_index"] = 0, ["delta"] = chiamata.Argomenti,
        });
    else
        await Evento("response.output_text.delta", new JsonObject
        {
            ["item_id"] = Testo(item["id"]), ["output_index"] = 0, ["content_index"] = 0, ["delta"] = d.Testo ?? "",
        });
    await Evento("response.output_item.done", new JsonObject { ["output_index"] = 0, ["item"] = item.DeepClone() });
    await Evento(d.Tagliata ? "response.incomplete" : "response.completed",
        new JsonObject { ["response"] = Risposta(statoFinale, true) });
});

app.Run();

static JsonObject Errore(string messaggio) => new()
{
    ["error"] = new JsonObject { ["message"] = messaggio, ["type"] = "invalid_request_error" },
};

static string Id() => Guid.NewGuid().ToString("n")[..24];

static string Testo(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

static long? Numero(JsonNode? n) => n is JsonValue v && v.TryGetValue<long>(out var l) ? l : null;

static int Token(string s) => Math.Max(1, (s.Length + 3) / 4);

// Un contenuto è un testo, o un elenco di parti con un campo «text» (text, input_text, output_text).
static string Contenuto(JsonNode? n) => n switch
{
    JsonValue v => Testo(v),
    JsonArray parti => string.Join("\n", parti.Select(p => p is JsonValue ? Testo(p) : Testo(p?["text"]))
        .Where(t => t.Length > 0)),
    JsonObject o => o.ToJsonString(),
    _ => "",
};

// «auto», «none», «required»; un oggetto che nomina una funzione vale «required».
static string Scelta(JsonNode? n) => n is JsonObject ? "required" : Testo(n) is { Length: > 0 } s ? s : "auto";

// Un tool_choice che nomina una funzione lascia offerta soltanto quella.
static List<Strumento> Imposti(List<Strumento> strumenti, JsonNode? scelta)
{
    if (scelta is not JsonObject o) return strumenti;
    var nome = Testo(o["function"]?["name"]) is { Length: > 0 } n ? n : Testo(o["name"]);
    return nome.Length == 0 ? strumenti : strumenti.Where(s => s.Nome == nome).ToList();
}

static Decisione Decidi(List<Voce> tutta, List<Strumento> strumenti, string scelta, int? limite)
{
    // Un messaggio «user» che si dichiara nota, fra parentesi quadre o in un'etichetta («[nota del sistema…]» di
    // Zalvoro, «<environment_context>» di Codex), non è parola dell'utente: si salta.
    var conversazione = tutta.Where(v => v.Ruolo != "user" || v.Testo.TrimStart() is not ['[' or '<', ..]).ToList();
    var ultima = conversazione.LastOrDefault(v => v.Ruolo is "user" or "tool" or "assistant");
    string testo;
    if (ultima?.Ruolo == "tool")
    {
        testo = ultima.Testo;
    }
    else
    {
        var utente = conversazione.LastOrDefault(v => v.Ruolo == "user")?.Testo ?? "";
        if (strumenti.Count > 0 && scelta != "none")
        {
            var (nominato, dopo) = Nominato(utente, strumenti);
            if (nominato is not null)
                return Chiama(nominato, Argomenti(utente[dopo..]));
            if (scelta == "required" && strumenti.Count == 1)
                return Chiama(strumenti[0], Argomenti(utente));
        }
        testo = utente;
    }
    var token = Token(testo);
    if (limite is int max && max > 0 && token > max)
        return new Decisione(testo[..Math.Min(testo.Length, max * 4)], null, max, true);
    return new Decisione(testo, null, token, false);

    static Decisione Chiama(Strumento s, string argomenti) =>
        new(null, new Chiamata(s, argomenti), Token(s.Nome + argomenti), false);
}

// Lo strumento nominato per primo nel testo, come parola intera: il nome pieno, o la parte dopo l'ultimo «__»
// (Codex chiama «mcp__zalvoro__elenca_file» ciò che l'utente chiama «elenca_file»). Dà anche dove finisce il nome.
static (Strumento?, int) Nominato(string testo, List<Strumento> strumenti)
{
    (Strumento? s, int inizio, int fine) migliore = (null, int.MaxValue, 0);
    foreach (var s in strumenti)
    {
        var corto = s.Nome.Contains("__") ? s.Nome[(s.Nome.LastIndexOf("__", StringComparison.Ordinal) + 2)..] : s.Nome;
        foreach (var nome in new[] { s.Nome, corto }.Where(n => n.Length > 0).Distinct())
        {
            var m = Regex.Match(testo, $@"(?<![\w.]){Regex.Escape(nome)}(?!\w)");
            if (m.Success && (m.Index < migliore.inizio || m.Index == migliore.inizio && m.Length > migliore.fine - migliore.inizio))
                migliore = (s, m.Index, m.Index + m.Length);
        }
    }
    return (migliore.s, migliore.fine);
}

// Gli argomenti scritti dopo il nome: il primo oggetto JSON ben formato, altrimenti le coppie chiave=valore
// (parola="ok", area=originali), altrimenti {}.
static string Argomenti(string resto)
{
    for (var i = resto.IndexOf('{'); i >= 0; i = resto.IndexOf('{', i + 1))
    {
        var fine = FineOggetto(resto, i);
        if (fine < 0) continue;
        try
        {
            if (JsonNode.Parse(resto[i..(fine + 1)]) is JsonObject o) return o.ToJsonString();
        }
        catch (JsonException) { }
    }
    var coppie = new JsonObject();
    foreach (Match m in Regex.Matches(resto, @"(?<![\w])([A-Za-z_]\w*)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s,;]+))"))
    {
        var valore = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value
            : m.Groups[4].Value.TrimEnd('.', ')', '»');
        coppie[m.Groups[1].Value] = valore;
    }
    return coppie.ToJsonString();
}

// Dove si chiude la graffa aperta in «inizio», saltando le stringhe; -1 se non si chiude.
static int FineOggetto(string s, int inizio)
{
    int profondita = 0;
    bool inStringa = false;
    for (var i = inizio; i < s.Length; i++)
    {
        var c = s[i];
        if (inStringa)
        {
            if (c == '\\') i++;
            else if (c == '"') inStringa = false;
        }
        else if (c == '"') inStringa = true;
        else if (c == '{') profondita++;
        else if (c == '}' && --profondita == 0) return i;
    }
    return -1;
}

record Voce(string Ruolo, string Testo);
record Strumento(string Nome, string? Spazio);
record Chiamata(Strumento Strumento, string Argomenti);
record Decisione(string? Testo, Chiamata? Chiamata, int Token, bool Tagliata);
