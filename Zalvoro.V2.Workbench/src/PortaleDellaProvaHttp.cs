using System.Net.Http.Json;
using System.Text.Json;
using System.Text;

namespace Zalvoro.V2.Local;

/// <summary>
/// Il parlare al portale via rete. Due domande, tutte POST con un corpo JSON. Di quello che il portale ha
/// risposto non si interpreta il contenuto: si restituiscono il codice HTTP e il corpo, e stabilire il
/// significato è compito di chi lo chiama.
/// </summary>
public sealed class PortaleDellaProvaHttp : IPortaleDellaProva
{
    private readonly HttpClient _http;

    public PortaleDellaProvaHttp(HttpClient http, string indirizzo)
    {
        _http = http;
        Indirizzo = indirizzo.TrimEnd('/');
    }

    public string Indirizzo { get; }

    public Task<RispostaDelPortale> OraAsync(string licenza, string nonce, CancellationToken ct)
        => PostAsync("/api/prova/ora", new { licenza, nonce }, ct);

    // Lega la licenza all'impronta del progetto.
    public Task<RispostaDelPortale> LegaAsync(string licenza, string improntaProgetto, CancellationToken ct)
        => PostAsync("/api/prova/progetto", new { licenza, impronta_di_progetto = improntaProgetto }, ct);

    private async Task<RispostaDelPortale> PostAsync(string percorso, object corpo, CancellationToken ct)
    {
        using var forma = new HttpRequestMessage(HttpMethod.Post, Indirizzo + percorso)
        {
            Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json"),
        };
        using var risposta = await _http.SendAsync(forma, ct);
        int stato = (int)risposta.StatusCode;
        string testo = await risposta.Content.ReadAsStringAsync(ct);
        return new RispostaDelPortale(stato, testo);
    }
}
