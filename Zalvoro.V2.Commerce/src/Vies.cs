using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace Zalvoro.V2.Commerce;

/// <summary>Che cosa ha detto il VIES di un numero IVA.</summary>
public enum EsitoVies { Valida, NonValida, NonRisponde }

/// <summary>La risposta del VIES: l'esito, la data della consultazione che il VIES dà e un dettaglio leggibile.</summary>
public sealed record RispostaVies(EsitoVies Esito, DateTimeOffset? DataVies, string Dettaglio);

/// <summary>La verifica di un numero IVA dell'Unione sul VIES della Commissione europea.</summary>
public interface IVerificaVies
{
    Task<RispostaVies> VerificaAsync(string paese, string numero, CancellationToken ct);
}

/// <summary>
/// Il VIES attraverso la sua interfaccia REST (<c>POST {indirizzo}/check-vat-number</c> con
/// <c>countryCode</c> e <c>vatNumber</c>). L'indirizzo è un'impostazione; un VIES che non risponde in tempo,
/// o risponde con un errore, dà <see cref="EsitoVies.NonRisponde"/>, mai un no.
/// </summary>
public sealed class ViesRest : IVerificaVies
{
    /// <summary>L'indirizzo dell'interfaccia REST del VIES quando l'impostazione non ne dà un altro.</summary>
    public const string IndirizzoPredefinito = "https://ec.europa.eu/taxation_customs/vies/rest-api";

    private readonly HttpClient _http;
    private readonly string _indirizzo;
    private readonly TimeSpan _massimo;

    public ViesRest(HttpClient http, string? indirizzo, TimeSpan? massimo)
    {
        _http = http;
        _indirizzo = (string.IsNullOrWhiteSpace(indirizzo) ? IndirizzoPredefinito : indirizzo.Trim()).TrimEnd('/');
        _massimo = massimo ?? TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// Il paese e il numero come li vuole il VIES: la Grecia è «EL», il numero senza spazi, punti e trattini,
    /// in maiuscolo e senza il prefisso del paese.
    /// </summary>
    public static (string, string) PerIlVies(string paese, string numero)
    {
        var p = (paese ?? "").Trim().ToUpperInvariant();
        if (p == "GR") p = "EL";
        var n = new string((numero ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '.').ToArray()).ToUpperInvariant();
        if (p.Length > 0 && n.StartsWith(p, StringComparison.Ordinal)) n = n[p.Length..];
        else if (p == "EL" && n.StartsWith("GR", StringComparison.Ordinal)) n = n[2..];
        return (p, n);
    }

    public async Task<RispostaVies> VerificaAsync(string paese, string numero, CancellationToken ct)
    {
        var (p, n) = PerIlVies(paese, numero);
        using var tempo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        tempo.CancelAfter(_massimo);
        try
        {
            using var risposta = await _http.PostAsJsonAsync(_indirizzo + "/check-vat-number",
                new { countryCode = p, vatNumber = n }, tempo.Token);
            var testo = await risposta.Content.ReadAsStringAsync(tempo.Token);
            if (!risposta.IsSuccessStatusCode)
                return new RispostaVies(EsitoVies.NonRisponde, null, $"VIES: HTTP {(int)risposta.StatusCode}");
            using var doc = JsonDocument.Parse(testo);
            var o = doc.RootElement;
            if (o.TryGetProperty("userError", out var ue) && ue.ValueKind == JsonValueKind.String
                && ue.GetString() is { Length: > 0 } errore && errore != "VALID" && errore != "INVALID")
                return new RispostaVies(EsitoVies.NonRisponde, null, "VIES: " + errore);
            if (!o.TryGetProperty("valid", out var valida) || valida.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return new RispostaVies(EsitoVies.NonRisponde, null, "VIES: risposta senza esito");
            DateTimeOffset? data = o.TryGetProperty("requestDate", out var rd) && rd.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(rd.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;
            var nome = o.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString() : null;
            return valida.GetBoolean()
                ? new RispostaVies(EsitoVies.Valida, data, $"VIES: {p}{n} valida" + (string.IsNullOrWhiteSpace(nome) || nome == "---" ? "" : " (" + nome!.Trim() + ")"))
                : new RispostaVies(EsitoVies.NonValida, data, $"VIES: {p}{n} non valida");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new RispostaVies(EsitoVies.NonRisponde, null, "VIES: nessuna risposta entro " + (int)_massimo.TotalSeconds + " secondi");
        }
        catch (HttpRequestException e)
        {
            return new RispostaVies(EsitoVies.NonRisponde, null, "VIES: " + e.Message);
        }
        catch (JsonException)
        {
            return new RispostaVies(EsitoVies.NonRisponde, null, "VIES: risposta non leggibile");
        }
    }
}
