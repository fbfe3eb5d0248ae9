/*
 * Reaches the proof portal over HTTP with two JSON POSTs. One sends the license with a nonce, the
 * other the license with a project fingerprint. Each returns the status code and raw body, without
 * throwing on error codes. RispostaDelPortale pulls an "errore" string out of the body when one is
 * there.
 */
namespace Zalvoro.V2.Local;

/// <summary>Risposta del portale: il codice HTTP e il corpo, che si legge come un JSON qualunque.</summary>
public sealed record RispostaDelPortale(int Stato, string Corpo)
{
    /// <summary>Il motivo testuale di un errore, se il corpo lo dice.</summary>
    public string Errore
    {
        get
        {
            try
            {
                // A body that is not JSON gives an empty string, and so does a missing or
                // non-string "errore".
                using var doc = System.Text.Json.JsonDocument.Parse(Corpo);
                return doc.RootElement.TryGetProperty("errore", out var e)
                        && e.ValueKind == System.Text.Json.JsonValueKind.String
                    ? e.GetString() ?? ""
                    : "";
            }
            catch (System.Text.Json.JsonException) { return ""; }
        }
    }
}

/// <summary>Il portale della prova, visto dal programma, raggiunto via HTTP.</summary>
/// <remarks>
/// Due atti separati: la prova del momento, legata a un nonce, e il legame della licenza
/// all'impronta del progetto.
/// </remarks>
public sealed class PortaleDellaProvaHttp : IPortaleDellaProva
{
    private readonly System.Net.Http.HttpClient _http;
    public PortaleDellaProvaHttp(System.Net.Http.HttpClient http, string indirizzo)
    {
        _http = http;
        // Trailing slashes are trimmed, so adding a path that starts with "/" leaves a single
        // slash: "base/" plus "/api/prova/ora" becomes "base/api/prova/ora".
        Indirizzo = indirizzo.TrimEnd('/');
    }

    public string Indirizzo { get; }

    public System.Threading.Tasks.Task<RispostaDelPortale> OraAsync(string licenza, string nonce,
        System.Threading.CancellationToken ct) =>
        PostAsync("/api/prova/ora", new { licenza, nonce }, ct);

    public System.Threading.Tasks.Task<RispostaDelPortale> LegaAsync(string licenza, string improntaProgetto,
        System.Threading.CancellationToken ct) =>
        PostAsync("/api/prova/progetto", new { licenza, improntaProgetto }, ct);

    private async System.Threading.Tasks.Task<RispostaDelPortale> PostAsync(string percorso, object corpo,
        System.Threading.CancellationToken ct)
    {
        // The anonymous object is serialized with its property names as written, for example
        // licenza and nonce.
        using var richiesta = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,
            Indirizzo + percorso)
        {
            Content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(corpo),
                System.Text.Encoding.UTF8, "application/json")
        };
        using var risposta = await _http.SendAsync(richiesta, ct);
        // No success check is made, so 4xx and 5xx answers come back as responses. Transport
        // failures and cancellation surface as exceptions from SendAsync.
        var stato = (int)risposta.StatusCode;
        var dati = await risposta.Content.ReadAsStringAsync(ct);
        return new RispostaDelPortale(stato, dati);
    }
}
