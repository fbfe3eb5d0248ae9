using System.Net.Http;
using System.Text.Json;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

/// <summary>
/// L'accesso al portale dal terminale, e la chiamata autenticata che chiede la prova.
///
/// Chi chiama passa il suo <c>HttpClient</c> e basta.
///
/// Il gettone di sessione resta qui: si manda al portale come cookie e non si mostra.
/// </summary>
public sealed class AccessoDelTerminale
{
    private readonly HttpClient _h;
    private readonly string _portale;

    /// <summary>Il nome del cookie di sessione del portale.</summary>
    private const string Biscotto = "zalvoro_sessione";

    /// <param name="portale">La radice del portale, senza &lt;c&gt;/&lt;/c&gt; in coda.</param>
    public AccessoDelTerminale(HttpClient http, string portale)
    {
        _h = http;
        _portale = portale.TrimEnd('/');
    }

    /// <summary>
    /// Accede con l'e-mail e la password del portale: restituisce il gettone di sessione, o il motivo per cui non c'è.
    /// </summary>
    public async Task<(string gettone, string motivo)> AccediAsync(string email, string password, CancellationToken ct)
    {
        using HttpRequestMessage richiesta = new(HttpMethod.Post, _portale + "/api/accesso")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new { email, password }),
                System.Text.Encoding.UTF8,
                "application/json"),
        };

        using HttpResponseMessage risposta = await _h.SendAsync(richiesta, ct);
        string corpo = await risposta.Content.ReadAsStringAsync(ct);
        if (!risposta.IsSuccessStatusCode)
        {
            return (null, new RispostaDelPortale((int)risposta.StatusCode, corpo).Errore is { Length: > 0 } e
                ? e
                : $"Il portale ha rifiutato l'accesso (HTTP {(int)risposta.StatusCode}).");
        }

        if (risposta.Headers.TryGetValues("Set-Cookie", out IEnumerable<string> biscotti))
        {
            foreach (string biscotto in biscotti)
            {
                string tutto = biscotto.Split(';')[0].Trim();
                if (tutto.StartsWith(Biscotto + "=", StringComparison.Ordinal))
                {
                    return (tutto[(Biscotto.Length + 1)..], "");
                }
            }
        }

        return (null, "Il portale non ha aperto nessuna sessione.");
    }

    /// <param name="impronta">È quella che questa macchina usa per chiedere la prova.</param>
    public async Task<RispostaDelPortale> ChiediProvaAsync(
        string gettone, string impronta, string nomeMacchina, CancellationToken ct)
    {
        using HttpRequestMessage richiesta = new(HttpMethod.Post, _portale + "/api/mie-licenze/prova")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new { impronta, nomemacchina = nomeMacchina }),
                System.Text.Encoding.UTF8,
                "application/json"),
        };
        richiesta.Headers.Add("Cookie", Biscotto + "=" + gettone);

        using HttpResponseMessage risposta = await _h.SendAsync(richiesta, ct);
        int stato = (int)risposta.StatusCode;
        string corpo = await risposta.Content.ReadAsStringAsync(ct);
        return new RispostaDelPortale(stato, corpo);
    }

    /// <param name="gettone">
    /// Il gettone della sessione da chiudere, o <c>null</c> se non ce n'è.
    /// </param>
    public async Task EsciAsync(string gettone, CancellationToken ct)
    {
        if (gettone is null)
        {
            return;
        }

        try
        {
            using HttpRequestMessage richiesta = new(HttpMethod.Post, _portale + "/api/uscita");
            richiesta.Headers.Add("Cookie", Biscotto + "=" + gettone);
            (await _h.SendAsync(richiesta, ct)).Dispose();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.IO.IOException)
        {
            // Se l'uscita non arriva al portale, qui non c'è altro da fare.
        }
    }
}
