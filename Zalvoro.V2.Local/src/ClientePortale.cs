/*
 * Forwards every read and write to the portal over HTTP and keeps no data locally. AccediAsync
 * posts the credentials and takes the session token from the Set-Cookie header. LeggiAsync,
 * InviaAsync and EsciAsync then send that token back as a hand-built Cookie header. Transport
 * failures come back as results from login, read and logout, but InviaAsync lets them propagate to
 * the caller.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Zalvoro.V2.Local;

/// <summary>Il gestionale non tiene una propria copia dei dati: legge e registra sul portale. Il
/// portale è il custode unico; il gestionale non ha un "proprio database". Togliergli il
/// collegamento lo lascia cieco — corretto, non un bug: è appunto il vincolo di segretezza.</summary>
public sealed class ClientePortale
{
    HttpClient _http;

    public const string NomeCookie = "zalvoro_sessione";
    readonly string _indirizzo;

    public ClientePortale(HttpClient http, string indirizzo)
    {
        this._http = http;
        // Trimming the trailing slash lets callers pass paths that start with "/" without
        // producing a double slash.
        _indirizzo = indirizzo.TrimEnd('/');
    }

    public async Task<EsitoAccesso> AccediAsync(string email, string password, CancellationToken ct)
    {
        var corpo = JsonSerializer.Serialize(new { email, password });
        using var richiesta = new HttpRequestMessage(HttpMethod.Post, _indirizzo + "/api/accesso")
        {
            Content = new StringContent(corpo, Encoding.UTF8, "application/json")
        };
        HttpResponseMessage risposta;
        // Only transport errors and TaskCanceledException are caught, which includes an HttpClient
        // timeout; any other exception propagates.
        try { risposta = await _http.SendAsync(richiesta, ct); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Prima del primo login il gestionale non ha strumenti propri (recinto): se il
            // portale non risponde non può lavorare, e deve dirlo in chiaro
            return new EsitoAccesso(false, null, null, null,
                $"Il portale non risponde ({_indirizzo}): senza collegamento non si può entrare. {e.Message}");
        }
        using (risposta)
        {
            var testo = await risposta.Content.ReadAsStringAsync(ct);
            // The message is the JSON "errore" field, else the raw body, else the bare HTTP status
            // code.
            if (!risposta.IsSuccessStatusCode)
                return new EsitoAccesso(false, null, null, null,
                    Motivo(testo) ?? $"HTTP {(int)risposta.StatusCode}");
            // A success status with no session cookie still counts as a failed login.
            var gettone = GettoneDa(risposta);
            if (gettone is null)
                return new EsitoAccesso(false, null, null, null, "Il portale non ha aperto nessuna sessione.");
            // On success the body must be valid JSON or JsonException escapes; a missing email or
            // ruolo becomes null.
            var dati = JsonDocument.Parse(testo).RootElement;
            return new EsitoAccesso(true, gettone,
                dati.TryGetProperty("email", out var e) ? e.GetString() : null,
                dati.TryGetProperty("ruolo", out var r) ? r.GetString() : null,
                null);
        }
    }

    /// <summary>
    /// A network failure is turned into a 503 whose body carries an "errore" field, the same field
    /// Motivo reads, so callers handle it like a portal error.
    /// </summary>
    public async Task<(int stato, string testo)> LeggiAsync(string percorso, string? gettone, CancellationToken ct)
    {
        using var richiesta = new HttpRequestMessage(HttpMethod.Get, _indirizzo + percorso);
        if (gettone is not null) richiesta.Headers.Add("Cookie", NomeCookie + "=" + gettone);
        try
        {
            using var risposta = await _http.SendAsync(richiesta, ct);
            return ((int)risposta.StatusCode, await risposta.Content.ReadAsStringAsync(ct));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return (503, JsonSerializer.Serialize(new { errore = "Il portale non risponde (" + _indirizzo + "). " + e.Message }));
        }
    }

    public async Task<RispostaDelPortale> InviaAsync(string percorso, string? gettone, object corpo, CancellationToken ct)
    {
        using var richiesta = new HttpRequestMessage(HttpMethod.Post, _indirizzo + percorso)
        {
            Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json")
        };
        // Unlike LeggiAsync, there is no catch here, so network failures reach the caller as
        // exceptions.
        if (gettone is not null) richiesta.Headers.Add("Cookie", NomeCookie + "=" + gettone);
        using var risposta = await _http.SendAsync(richiesta, ct);
        return new RispostaDelPortale((int)risposta.StatusCode, await risposta.Content.ReadAsStringAsync(ct));
    }

    public async Task EsciAsync(string? gettone, CancellationToken ct)
    {
        if (gettone is null) return;
        using var richiesta = new HttpRequestMessage(HttpMethod.Post, _indirizzo + "/api/uscita");
        richiesta.Headers.Add("Cookie", NomeCookie + "=" + gettone);
        // The response is disposed without checking its status, so a rejected logout goes
        // unnoticed.
        try { (await _http.SendAsync(richiesta, ct)).Dispose(); } catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { /* ok: se il portale è già giù la sessione sparisce comunque con l'app */ }
    }

    /// <summary>
    /// For example, "zalvoro_sessione=abc; Path=/; HttpOnly" keeps the part before ';' and returns
    /// "abc". The first matching header wins, and the name match is case-sensitive.
    /// </summary>
    static string? GettoneDa(HttpResponseMessage risposta)
    {
        if (!risposta.Headers.TryGetValues("Set-Cookie", out var valori)) return null;
        foreach (var v in valori)
        {
            var coppia = v.Split(';')[0].Trim();
            if (coppia.StartsWith(NomeCookie + "=", StringComparison.Ordinal))
                return coppia[(NomeCookie.Length + 1)..];
        }
        return null;
    }

    static string? Motivo(string corpo)
    {
        // A body that is not JSON is returned as the message itself; a blank body gives null.
        try { return JsonDocument.Parse(corpo).RootElement.TryGetProperty("errore", out var e) ? e.GetString() : null; }
        catch (JsonException) { return string.IsNullOrWhiteSpace(corpo) ? null : corpo; }
    }

    /// <param name="Ok">Il portale ha aperto la sessione.</param>
    public sealed record EsitoAccesso(bool Ok, string? Gettone, string? Email, string? Ruolo, string? Errore);
}
