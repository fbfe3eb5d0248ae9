// Sta al posto dell'API di Stripe (https://api.stripe.com/v1) per le prove e le esecuzioni locali del portale.
// Un servizio di fatturazione finto su 127.0.0.1: tiene in memoria ciò che gli si manda (prodotti, prezzi, coupon,
// aliquote, clienti, sessioni di pagamento, webhook, abbonamenti…) e lo rilegge, ma non incassa mai nulla: ogni
// sessione di pagamento resta «unpaid», nessun evento di pagamento nasce qui. Solo un test può mandare al portale
// un avviso firmato che dice pagato.
// Come Stripe: gli elenchi si filtrano (lookup_keys[], types[], created[gte], campi annidati), una chiave di prezzo
// passa al prezzo nuovo con transfer_lookup_key, e la sessione di pagamento porta valuta e importi calcolati dalle
// righe, dai coupon e dalle aliquote.
//
// Avvio: SostitutoStripe [--porta N]  (oppure la variabile SOSTITUTO_STRIPE_PORTA; 0 = una porta libera).
// Il portale lo usa con l'indirizzo di base http://127.0.0.1:N/v1 e una chiave sk_test_… qualsiasi.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

var porta = args.SkipWhile(a => a != "--porta").Skip(1).FirstOrDefault()
    ?? Environment.GetEnvironmentVariable("SOSTITUTO_STRIPE_PORTA") ?? "0";
var costruttore = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
costruttore.Logging.SetMinimumLevel(LogLevel.Warning);
var app = costruttore.Build();
app.Urls.Add($"http://127.0.0.1:{int.Parse(porta, CultureInfo.InvariantCulture)}");

var raccolte = new ConcurrentDictionary<string, List<JsonObject>>(StringComparer.Ordinal);
var idempotenza = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
var chiusa = new object();
var prefissi = new Dictionary<string, string>
{
    ["products"] = "prod", ["prices"] = "price", ["coupons"] = "co", ["tax_rates"] = "txr", ["customers"] = "cus",
    ["webhook_endpoints"] = "we", ["checkout/sessions"] = "cs_test", ["billing_portal/sessions"] = "bps",
    ["billing_portal/configurations"] = "bpc", ["subscriptions"] = "sub", ["invoices"] = "in",
    ["payment_intents"] = "pi", ["charges"] = "ch", ["disputes"] = "dp", ["events"] = "evt", ["invoice_payments"] = "inpay",
};

IResult Errore(int stato, string messaggio, string codice) =>
    Results.Json(new { error = new { message = messaggio, code = codice, type = "invalid_request_error" } }, statusCode: stato);

bool Autorizzata(HttpRequest r) =>
    r.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ", StringComparison.Ordinal)
    && (a[7..].StartsWith("sk_test_", StringComparison.Ordinal) || a[7..].StartsWith("rk_test_", StringComparison.Ordinal));

// Il corpo application/x-www-form-urlencoded di Stripe in un oggetto: «a[b][0][c]=v» diventa {"a":{"b":[{"c":"v"}]}}.
JsonObject DaModulo(IFormCollection modulo)
{
    var radice = new JsonObject();
    foreach (var (chiave, valori) in modulo)
    {
        var pezzi = chiave.Replace("]", "").Split('[');
        // Come Stripe: i metadati restano testo, gli altri numeri e vero/falso tornano numeri e vero/falso.
        JsonNode? Valore() => pezzi[0] != "metadata" && !pezzi.Contains("metadata") && long.TryParse(valori.ToString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? JsonValue.Create(n)
            : pezzi[0] != "metadata" && valori.ToString() is "true" or "false" ? JsonValue.Create(valori.ToString() == "true") : JsonValue.Create(valori.ToString());
        JsonNode nodo = radice;
        for (var i = 0; i < pezzi.Length; i++)
        {
            var p = pezzi[i];
            var ultimo = i == pezzi.Length - 1;
            var figlio = !ultimo ? (pezzi[i + 1].Length == 0 || pezzi[i + 1].All(char.IsAsciiDigit) ? (JsonNode)new JsonArray() : new JsonObject()) : null;
            if (nodo is JsonArray lista)
            {
                var indice = p.Length == 0 ? lista.Count : int.Parse(p, CultureInfo.InvariantCulture);
                while (lista.Count <= indice) lista.Add(ultimo ? null : figlio!.DeepClone());
                if (ultimo) lista[indice] = Valore();
                nodo = lista[indice]!;
            }
            else if (nodo is JsonObject oggetto)
            {
                if (ultimo) oggetto[p] = Valore();
                else oggetto[p] ??= figlio;
                if (!ultimo) nodo = oggetto[p]!;
            }
        }
    }
    return radice;
}

void Unisci(JsonObject dentro, JsonObject nuovo)
{
    foreach (var (k, v) in nuovo.ToList())
        if (v is JsonObject o && dentro[k] is JsonObject gia) Unisci(gia, o);
        else dentro[k] = v?.DeepClone();
}

List<JsonObject> Raccolta(string nome) => raccolte.GetOrAdd(nome, _ => []);

(string Raccolta, string? Id, string? Azione) Percorso(string resto)
{
    var pezzi = resto.Trim('/').Split('/');
    var doppio = pezzi.Length >= 2 && prefissi.ContainsKey(pezzi[0] + "/" + pezzi[1]);
    var nome = doppio ? pezzi[0] + "/" + pezzi[1] : pezzi[0];
    var dopo = pezzi.Skip(doppio ? 2 : 1).ToArray();
    return (nome, dopo.ElementAtOrDefault(0), dopo.ElementAtOrDefault(1));
}

long Adesso() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

JsonObject? Trova(string raccolta, string? id) => id is null ? null : Raccolta(raccolta).FirstOrDefault(o => (string?)o["id"] == id);

// Come Stripe all'apertura della sessione: valuta e importi dalle righe (prezzo del catalogo o price_data), lo sconto
// dei coupon e l'imposta delle aliquote (esclusa dal prezzo), arrotondati al centesimo. Chiamata sotto il lucchetto.
void Totali(JsonObject sessione)
{
    long parziale = 0, sconto = 0, imposta = 0;
    string? valuta = null;
    var coupon = (sessione["discounts"] as JsonArray)?.Select(d => Trova("coupons", d?["coupon"]?.ToString())).FirstOrDefault(c => c is not null);
    foreach (var riga in (sessione["line_items"] as JsonArray ?? []).OfType<JsonObject>())
    {
        var prezzo = riga["price_data"] as JsonObject ?? Trova("prices", riga["price"]?.ToString());
        valuta ??= prezzo?["currency"]?.ToString();
        var importo = (prezzo?["unit_amount"]?.GetValue<long>() ?? 0) * (riga["quantity"]?.GetValue<long>() ?? 1);
        var meno = coupon?["percent_off"] is { } percento ? (long)Math.Round(importo * double.Parse(percento.ToString(), CultureInfo.InvariantCulture) / 100, MidpointRounding.AwayFromZero)
            : Math.Min(importo, coupon?["amount_off"]?.GetValue<long>() ?? 0);
        var aliquote = (riga["tax_rates"] as JsonArray ?? []).Select(t => Trova("tax_rates", t?.ToString())?["percentage"]?.ToString()).OfType<string>();
        imposta += aliquote.Sum(a => (long)Math.Round((importo - meno) * double.Parse(a, CultureInfo.InvariantCulture) / 100, MidpointRounding.AwayFromZero));
        parziale += importo;
        sconto += meno;
    }
    sessione["currency"] = valuta;
    sessione["amount_subtotal"] = parziale;
    sessione["amount_total"] = parziale - sconto + imposta;
    sessione["total_details"] = new JsonObject { ["amount_discount"] = sconto, ["amount_tax"] = imposta, ["amount_shipping"] = 0 };
}

// Un filtro d'elenco come li legge Stripe: «lookup_keys[]=a&lookup_keys[]=b» (uno dei valori del campo al singolare),
// «created[gte]=N» (confronto numerico), «payment[type]=x» (campo annidato), altrimenti uguaglianza del campo.
bool Filtra(JsonObject o, string chiave, Microsoft.Extensions.Primitives.StringValues valori)
{
    if (chiave.EndsWith("[]", StringComparison.Ordinal))
    {
        var campo = chiave[..^2];
        campo = campo.EndsWith('s') ? campo[..^1] : campo;
        return valori.Contains(o[campo]?.ToString());
    }
    var pezzi = chiave.Replace("]", "").Split('[');
    if (pezzi.Length == 2 && pezzi[1] is "gte" or "gt" or "lte" or "lt")
    {
        if (o[pezzi[0]]?.GetValue<long>() is not { } n || !long.TryParse(valori.ToString(), out var limite)) return false;
        return pezzi[1] switch { "gte" => n >= limite, "gt" => n > limite, "lte" => n <= limite, _ => n < limite };
    }
    JsonNode? nodo = o;
    foreach (var p in pezzi) nodo = (nodo as JsonObject)?[p];
    return nodo?.ToString() == valori.ToString();
}

app.MapGet("/v1/account", (HttpRequest r) => !Autorizzata(r) ? Errore(401, "Invalid API Key provided.", "api_key_invalid")
    : Results.Json(new { id = "acct_sostituto", @object = "account", country = "IT", default_currency = "eur",
        charges_enabled = false, settings = new { dashboard = new { display_name = "Sostituto di Stripe" } } }));

app.MapMethods("/v1/{**resto}", ["GET", "POST", "DELETE"], async (HttpRequest r, string resto) =>
{
    if (!Autorizzata(r)) return Errore(401, "Invalid API Key provided.", "api_key_invalid");
    var (nome, id, azione) = Percorso(resto);
    var oggetto = prefissi.TryGetValue(nome, out var prefisso) ? nome.Replace("/", ".").TrimEnd('s') : null;
    if (prefisso is null) return Errore(404, $"Unrecognized request URL ({r.Method}: /v1/{resto}).", "resource_missing");
    var lista = Raccolta(nome);

    if (r.Method == "GET" && id is null)
    {
        var limite = int.TryParse(r.Query["limit"], out var l) ? Math.Clamp(l, 1, 100) : 10;
        JsonObject[] tutti;
        lock (chiusa) tutti = lista.ToArray();
        var dopo = r.Query["starting_after"].ToString();
        var da = dopo.Length == 0 ? 0 : Array.FindIndex(tutti, o => (string?)o["id"] == dopo) + 1;
        var filtri = r.Query.Where(q => q.Key is not ("limit" or "starting_after") && !q.Key.StartsWith("expand", StringComparison.Ordinal)).ToList();
        var scelti = tutti.Skip(da).Where(o => filtri.All(f => Filtra(o, f.Key, f.Value))).ToArray();
        return Results.Json(new JsonObject
        {
            ["object"] = "list", ["url"] = "/v1/" + nome, ["has_more"] = scelti.Length > limite,
            ["data"] = new JsonArray(scelti.Take(limite).Select(o => (JsonNode)o.DeepClone()).ToArray()),
        });
    }

    JsonObject? trovato;
    lock (chiusa) trovato = id is null ? null : lista.FirstOrDefault(o => (string?)o["id"] == id);
    if (r.Method == "GET")
        return trovato is null ? Errore(404, $"No such {oggetto}: '{id}'", "resource_missing") : Results.Json(trovato);

    if (r.Method == "DELETE")
    {
        if (trovato is null) return Errore(404, $"No such {oggetto}: '{id}'", "resource_missing");
        lock (chiusa)
        {
            if (nome == "subscriptions") { trovato["status"] = "canceled"; trovato["canceled_at"] = Adesso(); return Results.Json(trovato); }
            lista.Remove(trovato);
        }
        return Results.Json(new { id, @object = oggetto, deleted = true });
    }

    var campi = r.HasFormContentType ? DaModulo(await r.ReadFormAsync()) : new JsonObject();
    campi.Remove("expand");
    var chiave = r.Headers["Idempotency-Key"].ToString();
    if (chiave.Length > 0 && idempotenza.TryGetValue(chiave, out var giaFatto))
        return Results.Content(giaFatto, "application/json");

    JsonObject risultato;
    lock (chiusa)
    {
        if (id is not null)
        {
            if (trovato is null) return Errore(404, $"No such {oggetto}: '{id}'", "resource_missing");
            if (azione == "expire") { trovato["status"] = "expired"; }
            else Unisci(trovato, campi);
            risultato = trovato;
        }
        else
        {
            if (nome == "coupons" && campi["id"] is { } propria && lista.Any(o => (string?)o["id"] == propria.ToString()))
                return Errore(400, "Coupon already exists.", "resource_already_exists");
            risultato = new JsonObject { ["id"] = campi["id"]?.ToString() ?? prefisso + "_" + Guid.NewGuid().ToString("n")[..24],
                ["object"] = oggetto, ["created"] = Adesso(), ["livemode"] = false };
            Unisci(risultato, campi);
            switch (nome)
            {
                case "checkout/sessions":
                    // La sessione si apre e resta da pagare: qui non si paga mai.
                    risultato["status"] = "open";
                    risultato["payment_status"] = "unpaid";
                    risultato["url"] = $"{r.Scheme}://{r.Host}/pagamento/{risultato["id"]}";
                    Totali(risultato);
                    break;
                case "prices" when risultato["transfer_lookup_key"]?.ToString() == "true" && risultato["lookup_key"] is { } chiaveNuova:
                    // La chiave passa al prezzo nuovo: quello vecchio resta senza.
                    foreach (var vecchio in lista.Where(o => o["lookup_key"]?.ToString() == chiaveNuova.ToString()))
                        vecchio.Remove("lookup_key");
                    risultato.Remove("transfer_lookup_key");
                    risultato["active"] ??= true;
                    break;
                case "billing_portal/sessions":
                    risultato["url"] = $"{r.Scheme}://{r.Host}/gestione/{risultato["id"]}";
                    break;
                case "products": case "prices": case "tax_rates": case "billing_portal/configurations":
                    risultato["active"] ??= true;
                    break;
                case "webhook_endpoints":
                    risultato["secret"] = "whsec_" + Guid.NewGuid().ToString("n");
                    risultato["status"] = "enabled";
                    break;
            }
            lista.Add(risultato);
        }
    }
    var testo = risultato.ToJsonString();
    if (chiave.Length > 0) idempotenza[chiave] = testo;
    return Results.Content(testo, "application/json");
});

// La pagina di pagamento: dice soltanto che qui non si paga.
app.MapGet("/pagamento/{id}", (string id) => Results.Content(
    $"<!DOCTYPE html><meta charset=\"utf-8\"><title>Sostituto di Stripe</title><p>Sessione {System.Net.WebUtility.HtmlEncode(id)}: " +
    "questo è il sostituto locale di Stripe. Qui non si paga: la sessione resta da pagare.</p>", "text/html; charset=utf-8"));

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("SostitutoStripe in ascolto su " + string.Join(", ", app.Urls) + "/v1"));
app.Run();
