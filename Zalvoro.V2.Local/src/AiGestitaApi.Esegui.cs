/*
 * Handles one managed-AI request from login to stored answer. It authenticates the account by
 * token and reads the JSON body with a size cap. It then resolves the model from the catalog and
 * takes the work, budget and request-id headers. A request id that is already settled returns the
 * stored response with no new charge. Otherwise it builds the provider body, has the provider
 * count input tokens, and reserves the worst-case cost before marking the request sent and
 * forwarding it. Settlement of the measured usage and saving of the response happen together, and
 * any outcome after sending that cannot be confirmed is marked uncertain instead of being
 * cancelled.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

/// <summary>
/// La richiesta dell'AI gestita, nel formato Responses: prenota dal saldo AI del conto il costo
/// massimo (token in ingresso contati dal fornitore, uscita al massimo del listino), la inoltra al
/// fornitore, liquida il costo misurato dalla ricevuta e conserva la risposta cifrata.
/// </summary>
public static partial class AiGestitaApi
{
    /// <summary>L'intestazione con il lavoro (la conversazione) a cui si addebita.</summary>
    public const string IntestazioneLavoro = "X-Zalvoro-Work-Id";
    /// <summary>L'intestazione con il budget del lavoro, in euro.</summary>
    public const string IntestazioneBudget = "X-Zalvoro-Budget-Eur";
    /// <summary>L'identificativo scelto dal chiamante per ripetere la stessa richiesta.</summary>
    public const string IntestazioneRichiesta = "X-Zalvoro-Request-Id";

    /// <summary>
    /// Every failure goes out through Errore with an HTTP status: 401 with no account, 503 when
    /// inactive, 413 for an oversized body, 400 for bad input, 402 for insufficient balance, 409
    /// for a duplicate in flight, 410 when a stored answer is gone, and 502 for provider trouble.
    /// </summary>
    private static async Task<IResult> EseguiAsync(HttpContext ctx, Workbench w, CatalogoAiGestita catalogo,
        IHttpClientFactory fabbrica, CancellationToken ct)
    {
        Conto? conto = w.Commercio.Conti.DaGettone(Gettone(ctx));
        if (conto is null) return Errore("Serve l'accesso.", 401);
        if (!catalogo.Attiva) return Errore("L'AI gestita non è attiva su questo portale.", 503);

        JsonObject corpo;
        try
        {
            using var memoria = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int n;
            // The size check runs before each write, so memory never holds more than MassimoCorpo.
            // A body exactly at the limit passes; one more byte returns 413 before any parsing.
            while ((n = await ctx.Request.Body.ReadAsync(buffer, ct)) > 0)
            {
                if (memoria.Length + n > MassimoCorpo) return Errore("Richiesta AI troppo grande.", 413);
                memoria.Write(buffer, 0, n);
            }
            // Valid JSON that is not an object, such as an array or a number, is turned into a
            // JsonException so it gets the same 400.
            corpo = JsonNode.Parse(memoria.ToArray()) as JsonObject ?? throw new JsonException();
        }
        catch (JsonException) { return Errore("Il corpo della richiesta deve essere un oggetto JSON.", 400); }

        // Streaming is on only when "stream" is the boolean true. A string "true" or a missing
        // field means a plain response.
        bool streaming = corpo["stream"] is JsonValue sv && sv.TryGetValue<bool>(out var s) && s;
        // A missing or non-string "model" becomes an empty id, which then appears as is in the
        // not-available message.
        string idModello = corpo["model"] is JsonValue mv && mv.TryGetValue<string>(out var ms) ? ms : "";
        ModelloAiGestita? modello = catalogo.Listino.Modelli.FirstOrDefault(m => m.Id == idModello);
        if (modello is null || !catalogo.Disponibile(modello))
            return Errore("Modello AI non disponibile: " + idModello, 400, "modello_non_disponibile");

        string lavoro = ctx.Request.Headers[IntestazioneLavoro].ToString().Trim();
        if (lavoro.Length == 0) return Errore("Manca il lavoro a cui addebitare la richiesta.", 400);
        // Parsing uses the invariant culture, so the dot is the decimal separator. The accepted
        // range is from one micro-euro (0.000001) up to 1000 euro, both inclusive.
        if (!decimal.TryParse(ctx.Request.Headers[IntestazioneBudget].ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var budgetEuro)
            || budgetEuro < 0.000001m || budgetEuro > 1000m)
            return Errore("Il budget del lavoro deve essere positivo, fino a 1.000 euro.", 400);
        // A caller-chosen id lets a retry find the earlier reservation. Without one, each call
        // gets a fresh GUID and can never match a previous request.
        string richiestaId = ctx.Request.Headers[IntestazioneRichiesta].ToString().Trim() is { Length: > 0 } scelto
            ? scelto : Guid.NewGuid().ToString("n");

        // La stessa richiesta già liquidata: la risposta conservata, senza un secondo addebito.
        if (w.Commercio.SaldoAi.Richiesta(conto.ContoId, richiestaId) is { Stato: RichiestaSaldoAi.Liquidata })
        {
            // Only a settled request reaches this point. If nothing is stored for it, the answer
            // is 410 and nothing is charged again or refunded.
            using var archivio = new RisposteAiArchivio(w.Store, w.Clock, catalogo.ChiaveArchivio);
            return archivio.Leggi(conto.ContoId, richiestaId) is { } conservata
                ? await Restituisci(ctx, JsonNode.Parse(conservata) as JsonObject, streaming)
                : Errore("La risposta di questa richiesta non è più conservata.", 410);
        }

        // Il corpo per il fornitore e quello per contare i token in ingresso.
        JsonObject inoltro;
        JsonObject conteggio;
        AnthropicResponses.Preparata? anthropic = null;
        try
        {
            // Any provider other than "openai" takes the Anthropic path, which keeps its prepared
            // state for converting the reply later.
            if (modello.Provider == "openai")
            {
                inoltro = OpenAiResponses.Prepara(corpo, modello.Id, modello.MassimoOutput);
                conteggio = OpenAiResponses.Conteggio(inoltro);
            }
            else
            {
                anthropic = AnthropicResponses.Prepara(corpo, modello.Id, modello.MassimoOutput);
                inoltro = anthropic.Corpo;
                // The count body is a deep copy without max_tokens. This leaves inoltro untouched
                // both for forwarding and for the hash taken below.
                conteggio = (JsonObject)inoltro.DeepClone();
                conteggio.Remove("max_tokens");
            }
        }
        catch (Exception e) when (e is ArgumentException or JsonException or FormatException or InvalidOperationException)
        {
            // Preparation errors hand their own message to the caller as a 400 before any provider
            // call.
            return Errore(e.Message, 400, "richiesta_non_valida");
        }

        TariffaAi tariffa = catalogo.Tariffa(modello);
        HttpClient http = fabbrica.CreateClient("zalvoro-ai");
        long ingresso;
        try
        {
            // Nothing is reserved yet, so every failure in this block returns 502 with no charge
            // to undo.
            string percorsoConteggio = modello.Provider == "openai" ? "/responses/input_tokens" : "/messages/count_tokens";
            using var risposta = await http.SendAsync(Richiesta(catalogo, modello.Provider, percorsoConteggio, conteggio), ct);
            if (!risposta.IsSuccessStatusCode)
                return Errore("Il fornitore AI non ha contato la richiesta (HTTP " + (int)risposta.StatusCode + ").", 502);
            var contati = JsonNode.Parse(await risposta.Content.ReadAsStringAsync(ct));
            // The count is taken from the "input_tokens" field of the provider's reply.
            ingresso = OpenAiResponses.Numero(contati?["input_tokens"]);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or InvalidOperationException
                                      || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Cancellation through the caller's token is not caught and propagates. A cancellation
            // not caused by ct, such as an HTTP timeout, becomes this 502.
            return Errore("Il fornitore AI non è raggiungibile. Nessun costo addebitato.", 502);
        }

        // Il massimo: tutto l'ingresso al prezzo più alto fra ingresso e scrittura in cache, più
        // l'uscita massima del listino.
        long massimo = Math.Max(
            tariffa.CostoMicroEuro(new ConsumoAi(ingresso, 0, modello.MassimoOutput)),
            tariffa.CacheScritturaEuroPerMilione is null ? 0
                : tariffa.CostoMicroEuro(new ConsumoAi(ingresso, 0, modello.MassimoOutput, ingresso)));
        // The lowercase hex SHA-256 of the exact forwarded body is passed along with the
        // reservation.
        string impronta = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(inoltro.ToJsonString()))).ToLowerInvariant();
        EsitoPrenotazioneAi prenotazione;
        try
        {
            // Math.Max(1, …) reserves at least one micro-euro even when the computed maximum is
            // zero. The cast to long truncates any budget fraction below one micro-euro.
            prenotazione = w.Commercio.SaldoAi.Prenota(conto.ContoId, lavoro, richiestaId, Math.Max(1, massimo),
                (long)(budgetEuro * SaldoAi.MicroEuroPerEuro), impronta, tariffa);
        }
        catch (ArgumentException e) { return Errore(e.Message, 400); }
        if (!prenotazione.Ok) return Errore(prenotazione.Motivo, 402, "saldo_ai_insufficiente");
        // Inviata must succeed before sending. When it returns false, the same request id is
        // refused with 409 and no second provider call is made.
        if (!w.Commercio.SaldoAi.Inviata(conto.ContoId, richiestaId))
            return Errore("La richiesta AI è già in corso o conclusa.", 409);

        // Da qui la richiesta è uscita: un esito sconosciuto resta «incerto», mai annullato.
        JsonObject grezza;
        try
        {
            string percorso = modello.Provider == "openai" ? "/responses" : "/messages";
            // From here the body may have reached the provider, which is why the failures below
            // mark the request uncertain instead of releasing it.
            using var risposta = await http.SendAsync(Richiesta(catalogo, modello.Provider, percorso, inoltro), ct);
            string testo = await risposta.Content.ReadAsStringAsync(ct);
            if (!risposta.IsSuccessStatusCode)
            {
                // A non-success status means the provider answered with a refusal, so the
                // reservation is recorded as rejected with no charge.
                w.Commercio.SaldoAi.RifiutataDalFornitore(conto.ContoId, richiestaId);
                return await Fallimento(ctx, streaming, "Il fornitore AI ha rifiutato la richiesta (HTTP " + (int)risposta.StatusCode + "). Nessun costo addebitato.", 502);
            }
            grezza = JsonNode.Parse(testo) as JsonObject ?? throw new JsonException("Ricevuta AI non valida.");
        }
        catch (Exception e) when (e is HttpRequestException or JsonException || e is OperationCanceledException)
        {
            w.Commercio.SaldoAi.Incerta(conto.ContoId, richiestaId);
            return await Fallimento(ctx, streaming, "Esito della richiesta AI sconosciuto: il costo verrà riconciliato.", 502);
        }

        JsonObject risultato;
        ConsumoAi consumo;
        try
        {
            // Usage is read from the raw provider receipt, before any conversion to the Responses
            // format.
            consumo = OpenAiResponses.Consumo(grezza, modello.Provider, modello.Id);
            // Only Anthropic replies are converted back into the Responses shape, using the state
            // saved by Prepara.
            risultato = anthropic is null ? grezza : AnthropicResponses.Converti(grezza, anthropic);
            string rispostaJson = risultato.ToJsonString();
            using var archivio = new RisposteAiArchivio(w.Store, w.Clock, catalogo.ChiaveArchivio);
            // The settlement records the provider's response id. The archive write receives the
            // settlement's connection and transaction, so the stored answer is written inside that
            // same call.
            w.Commercio.SaldoAi.Liquida(conto.ContoId, richiestaId, consumo, grezza["id"]!.GetValue<string>(),
                (cn, tx) => archivio.SalvaIn(cn, tx, conto.ContoId, richiestaId, rispostaJson));
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException)
        {
            w.Commercio.SaldoAi.Incerta(conto.ContoId, richiestaId);
            return await Fallimento(ctx, streaming, "Ricevuta del fornitore AI non verificabile: il costo verrà riconciliato.", 502);
        }
        // Echoing the request id lets a caller that did not choose one retry later and get the
        // stored answer.
        ctx.Response.Headers[IntestazioneRichiesta] = richiestaId;
        return await Restituisci(ctx, risultato, streaming);
    }

    /// <summary>La chiamata al fornitore, con la sua chiave e le sue intestazioni.</summary>
    private static HttpRequestMessage Richiesta(CatalogoAiGestita catalogo, string provider, string percorso, JsonObject corpo)
    {
        // The URL is the provider's base address from the catalog followed by the given path, and
        // the body is always sent as UTF-8 JSON.
        var richiesta = new HttpRequestMessage(HttpMethod.Post, catalogo.Indirizzo(provider) + percorso)
        {
            Content = new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // OpenAI authenticates with a bearer key. Every other provider gets the x-api-key header
        // plus a fixed anthropic-version header.
        if (provider == "openai")
            richiesta.Headers.Authorization = new AuthenticationHeaderValue("Bearer", catalogo.Chiave(provider));
        else
        {
            richiesta.Headers.Add("x-api-key", catalogo.Chiave(provider));
            richiesta.Headers.Add("anthropic-version", "2023-06-01");
        }
        return richiesta;
    }
}
