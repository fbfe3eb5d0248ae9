using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine.Providers;

/// <summary>
/// Fornitore di modelli che fa chiamare tutto al portale: niente chiave sulla macchina, niente modello
/// in casa, e il conto passa dal conto del cliente. Dal punto di vista del motore conta
/// una sola cosa: resta un <see cref="IModelProvider"/> come gli altri, e l'attività continua a essere
/// un'unica traccia — la chiamata al modello avviene fuori e quel che torna si registra qui, come
/// sempre. Su <c>CostIsAuthoritative</c> il motore non prova neppure a calcolarsi il costo: si piega
/// sul numero del portale, che è l'unico autorizzato.
/// </summary>
public sealed class FornitorePortale : IModelProvider
{
    public const string NomeCookie = "zalvoro_sessione";

    private readonly HttpClient _http;
    private readonly Func<string?> _gettone;
    private readonly string _indirizzo;

    // Ciò che il portale dice sul supporto all'intensità: da interrogarsi sulla prima risposta, che è
    // l'unico punto in cui è noto. Finché non c'è, "non noto" — mai "no".
    private IntensitySupport? _ultimoSupporto;

    public FornitorePortale(HttpClient http, string indirizzoPortale, Func<string?> gettone)
    {
        _http = http;
        _indirizzo = indirizzoPortale.TrimEnd('/');
        _gettone = gettone;
    }

    public string Name => "portale";

    public IntensitySupport Supports(ModelIntensity intensity) => _ultimoSupporto
        ?? new IntensitySupport(false,
            "L'intensità viene inoltrata al portale. Che cosa ne faccia lo dice il portale stesso alla prima risposta: finché non ne arriva una, non è noto.");

    public async Task<ModelResponse> CompleteAsync(ModelRequest request, CancellationToken ct)
    {
        var gettone = _gettone();
        if (string.IsNullOrWhiteSpace(gettone))
            throw new ModelProviderException(Name,
                "Serve l'accesso al portale: il lavoro consuma crediti e va addebitato a un conto.",
                retryable: false);

        var identita = string.IsNullOrWhiteSpace(request.IdentitaOperazione)
            ? Guid.NewGuid().ToString("n")
            : request.IdentitaOperazione!;

        var corpo = JsonSerializer.Serialize(new { richiesta = request, identita },
            JsonOpts.Pretty);

        using var messaggio = new HttpRequestMessage(HttpMethod.Post, _indirizzo + "/api/modello")
        {
            Content = new StringContent(corpo, Encoding.UTF8, "application/json")
        };
        messaggio.Headers.Add("Cookie", NomeCookie + "=" + gettone);

        HttpResponseMessage risposta;
        try
        {
            risposta = await _http.SendAsync(messaggio, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Senza il portale il lavoro non parte e non finge di farlo.
            throw new ModelProviderException(Name,
                "Il portale non risponde (" + _indirizzo + "): senza collegamento il lavoro non parte. " + e.Message,
                retryable: true);
        }

        using (risposta)
        {
            var testo = await risposta.Content.ReadAsStringAsync(ct);

            if (!risposta.IsSuccessStatusCode)
            {
                var motivo = Motivo(testo) ?? $"HTTP {(int)risposta.StatusCode}";
                throw risposta.StatusCode switch
                {
                    HttpStatusCode.Unauthorized =>
                        new ModelProviderException(Name, "L'accesso al portale non è più valido: rientra. " + motivo, false),
                    HttpStatusCode.PaymentRequired =>
                        new ModelProviderException(Name, motivo, false),
                    _ => new ModelProviderException(Name, motivo,
                        retryable: (int)risposta.StatusCode >= 500)
                };
            }

            EsitoModello? esito = null;
            try { esito = JsonSerializer.Deserialize<EsitoModello>(testo, JsonOpts.Pretty); }
            catch (JsonException) { }
            if (esito is null)
                throw new ModelProviderException(Name, "Il portale ha risposto qualcosa che non si legge.", false);

            if (esito.Intensita is { } i)
                _ultimoSupporto = new IntensitySupport(i.Applied, i.Note, i.ExtraOutputTokens);

            SaldoConosciuto = esito.Saldo;

            return esito.Risposta
                ?? throw new ModelProviderException(Name, "Il portale non ha restituito nessuna risposta del modello.", false);
        }
    }

    /// <summary>L'ultimo saldo visto, per mostrarlo ad altissima frequenza: locale, senza chiamata.</summary>
    public int? SaldoConosciuto { get; private set; }

    private static string? Motivo(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            return doc.RootElement.TryGetProperty("errore", out var e) ? e.GetString() : null;
        }
        catch (JsonException) { return string.IsNullOrWhiteSpace(corpo) ? null : corpo; }
    }

    private sealed record EsitoModello(
        ModelResponse Risposta,
        int Saldo,
        decimal? CostoApi,
        string Valuta,
        SupportoIntensita? Intensita);

    private sealed record SupportoIntensita(bool Applied, string Note, int ExtraOutputTokens);
}
