using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Stripe Checkout, il solo modo di toccare la carta di credito.
///
/// Zalvoro non conserva carte né addebiti: apre una sessione di pagamento e rimanda la persona a una
/// pagina di Stripe. Il segreto di Stripe non esce mai dal servitore e non finisce in nessun
/// pezzo compilato.
///
/// Il segreto è la sola configurazione che il sistema non può inventarsi: finché non c'è, il
/// pagamento resta fermo e lo si viene a dire a chi lo attiva, invece di fingere un pagamento.
/// </summary>
public sealed class Stripe
{
    private readonly HttpClient _http;
    private readonly string _chiave;
    /// <summary>L'indirizzo dell'API; i test ne passano uno proprio al costruttore.</summary>
    public const string BaseUrlPredefinito = "https://api.stripe.com/v1";
    private readonly string _baseUrl;

    public Stripe(HttpClient http, string chiaveSegreta, string baseUrl = BaseUrlPredefinito)
    {
        var errore = StripeApi.ChiaveRifiutata(chiaveSegreta);
        if (errore != null) throw new StripeException(errore);
        _http = http;
        _chiave = chiaveSegreta;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Una sessione di pagamento "Pagamento singolo".
    ///
    /// Due cifre arrivano qui, tutt'e due decise dal servitore e nient'altro: il pacchetto dà i
    /// crediti, <paramref name="centesimiTotale"/> è quanto Stripe percepisce. Il checkout non le
    /// discute ma le mette dove le hanno messe, così l'accredito al rientro dipende da un importo
    /// scelto da noi e non da uno detto dalla persona.
    ///
    /// Il conto entra in sessione sia come <c>client_reference_id</c> sia nei metadati: in caso di
    /// avvisi ripetuti, il numero della sessione Stripe resta l'identificativo unico.
    /// </summary>
    public async Task<SessionePagamento> CreaSessioneAsync(
        PacchettoCrediti pacchetto,
        long centesimiTotale,
        decimal imponibile,
        string contoId,
        string emailCliente,
        string urlRiuscita,
        string urlAnnullo,
        CancellationToken ct = default)
    {
        if (centesimiTotale <= 0)
            throw new StripeException("Importo da incassare non valido.");
        var campi = new Dictionary<string, string>
        {
            ["mode"] = "payment",
            // Il rientro dalla pagina Stripe.
            ["success_url"] = urlRiuscita,
            ["cancel_url"] = urlAnnullo,
            ["customer_email"] = emailCliente,
            ["client_reference_id"] = contoId,
            ["line_items[0][quantity]"] = "1",
            ["line_items[0][price_data][currency]"] = "eur",
            ["line_items[0][price_data][unit_amount]"] =
                centesimiTotale.ToString(CultureInfo.InvariantCulture),
            ["line_items[0][price_data][product_data][name]"] = $"Zalvoro — {pacchetto.Crediti} crediti",
            ["metadata[contoId]"] = contoId,
            ["metadata[crediti]"] = pacchetto.Crediti.ToString(CultureInfo.InvariantCulture),
            ["metadata[pacchetto]"] = pacchetto.Id,
            ["metadata[imponibile]"] = imponibile.ToString("0.00", CultureInfo.InvariantCulture),
            ["metadata[app]"] = "zalvoro-v2",
        };

        using var richiesta = new HttpRequestMessage(
            HttpMethod.Post, _baseUrl + "/checkout/sessions")
        {
            Content = new FormUrlEncodedContent(campi),
        };
        richiesta.Headers.Add("Authorization", "Bearer " + _chiave);
        // La versione è bloccata: un'API che cambia data sotto al servitore sarebbe peggio di una
        // che non cambia mai.
        richiesta.Headers.Add("Stripe-Version", "2026-03-25.dahlia");
        // Stripe ripropone la sessione già creata per quella chiave invece di aprirne una seconda:
        // il doppio clic o la ripetizione di una richiesta non fanno pagare due volte la stessa
        // ricarica. La chiave include l'importo al centesimo, così variare il pacchetto apre una
        // sessione nuova invece di riusare questa con un costo diverso. La chiave cambia ogni
        // minuto: lo stesso pacchetto ricomprato dallo stesso conto in un minuto successivo apre
        // una sessione nuova.
        richiesta.Headers.Add("Idempotency-Key",
            $"zalvoro-v2:ricarica:{contoId}:{pacchetto.Id}:{centesimiTotale}" +
            $":{DateTime.UtcNow:yyyyMMddHHmm}");
        HttpResponseMessage risposta;
        try { risposta = await _http.SendAsync(richiesta, ct); }
        catch (HttpRequestException e) { throw new StripeException("Stripe non raggiungibile: " + e.Message); }
        using var rispostaDaChiudere = risposta;

        var corpo = await risposta.Content.ReadAsStringAsync(ct);
        if (!risposta.IsSuccessStatusCode)
            throw new StripeException(
                $"Stripe ha risposto {(int)risposta.StatusCode}: {StripeApi.MessaggioDiErrore(corpo)}",
                (int)risposta.StatusCode);

        using var doc = JsonDocument.Parse(corpo);
        var id = doc.RootElement.TryGetProperty("id", out var i) ? i.GetString() : null;
        var url = doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() : null;
        if (id == null || url == null)
            throw new StripeException("Risposta di Stripe senza identificativo o indirizzo di pagamento.");
        return new SessionePagamento(id, url);
    }
}
