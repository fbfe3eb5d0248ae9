using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Chiamate generiche all'API di Stripe: lettura, scrittura ed eliminazione di oggetti, elenchi a
/// pagine, con la chiave segreta, la versione fissata e le chiavi di idempotenza.
/// </summary>
public sealed class StripeApi
{
    public const string BaseUrlPredefinito = "https://api.stripe.com/v1";

    /// <summary>La versione dell'API mandata con ogni chiamata.</summary>
    public const string VersioneApi = "2026-03-25.dahlia";

    private readonly HttpClient _http;
    private readonly string _chiave;
    private readonly string _base;

    public StripeApi(HttpClient http, string chiave, string baseUrl = BaseUrlPredefinito, bool produzione = false)
    {
        var errore = ChiaveRifiutata(chiave, produzione);
        if (errore != null) throw new StripeException(errore);
        _http = http;
        _chiave = chiave.Trim();
        _base = baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// La modalità richiesta: assente o <c>test</c> restano in prova, <c>live</c> passa ai
    /// pagamenti veri. Qualunque altra cosa si rifiuta: una modalità scritta male non deve lasciare
    /// un incasso vero silenziosamente.
    /// </summary>
    public static bool ModalitaLive(string? modalita) => (modalita ?? "").Trim().ToLowerInvariant() switch
    {
        "" or "test" => false,
        "live" => true,
        _ => throw new ArgumentException("Modalità Stripe non valida: usare test oppure live."),
    };

    /// <summary>
    /// Perché una chiave non va bene, oppure <c>null</c> se va. Si accettano la chiave segreta
    /// (<c>sk_…</c>) e quella ristretta (<c>rk_…</c>) della modalità giusta: in produzione solo
    /// quelle <c>_live</c>, mai una di prova.
    /// </summary>
    public static string? ChiaveRifiutata(string? chiave, bool produzione = false)
    {
        var valore = (chiave ?? "").Trim();
        if (valore.Length == 0) return "Chiave Stripe non configurata.";
        var prefisso = produzione ? "live" : "test";
        if (valore.StartsWith($"sk_{prefisso}_", StringComparison.Ordinal)
            || valore.StartsWith($"rk_{prefisso}_", StringComparison.Ordinal)) return null;
        return produzione
            ? "Modalità live: serve una chiave segreta di produzione (sk_live_… o rk_live_…)."
            : "Chiave Stripe rifiutata: in modalità test non si fanno pagamenti reali. " +
              "Usare una chiave di prova (sk_test_… o rk_test_…).";
    }

    /// <summary>
    /// Un avviso appartiene a una modalità, e non si può mischiare: un evento di prova arrivato con
    /// una chiave di produzione, o uno di produzione arrivato in prova, non deve far partire nulla.
    /// Stripe racconta la modalità di ogni evento in <c>livemode</c>; un evento che non la dice
    /// vale solo in prova.
    /// </summary>
    public static bool EventoNellaModalita(JsonElement evento, bool produzione)
        => evento.TryGetProperty("livemode", out var live)
            ? live.ValueKind == (produzione ? JsonValueKind.True : JsonValueKind.False)
            : !produzione;

    // ---------------------------------------------------------------- risposte

    /// <summary>Il messaggio di Stripe dentro un corpo d'errore; se non c'è, un'etichetta breve.
    /// Mai il corpo intero.</summary>
    public static string MessaggioDiErrore(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.TryGetProperty("error", out var errore) &&
                errore.TryGetProperty("message", out var messaggio) &&
                messaggio.GetString() is { Length: >0 } testo)
            {
                return testo.Length <= 400 ? testo : testo[..400] + "…";
            }
        }
        catch (JsonException) { }
        return "risposta senza messaggio";
    }

    /// <summary>Il codice macchina (<c>error.code</c>) se Stripe ne ha mandato uno.
    /// <see cref="MessaggioDiErrore"/> è per persone: il codice va confrontato invece che letto.</summary>
    private static string? CodiceDiErrore(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            return doc.RootElement.TryGetProperty("error", out var errore) &&
                errore.TryGetProperty("code", out var codice)
                ? codice.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Legge un oggetto Stripe e ritorna il suo JSON. I parametri vanno nella query string.
    /// </summary>
    public Task<JsonElement> GetAsync(string percorso,
        IEnumerable<KeyValuePair<string, string>>? parametri = null,
        CancellationToken ct = default)
    {
        var coda = parametri is null ? "" : string.Join("&", parametri
            .Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
        return InviaAsync(
            HttpMethod.Get, coda.Length == 0 ? percorso : percorso + "?" + coda,
            null, null, ct);
    }

    /// <summary>Crea o modifica un oggetto Stripe con campi form. A parità di chiave di
    /// idempotenza Stripe ripropone la stessa risposta.</summary>
    public Task<JsonElement> PostAsync(string percorso,
        IEnumerable<KeyValuePair<string, string>> campi,
        string? chiaveIdempotenza = null, CancellationToken ct = default)
        => InviaAsync(HttpMethod.Post, percorso,
            new FormUrlEncodedContent(campi), chiaveIdempotenza, ct);

    /// <summary>Elimina un oggetto Stripe. Non ha campi.</summary>
    public Task<JsonElement> DeleteAsync(string percorso, CancellationToken ct = default)
        => InviaAsync(HttpMethod.Delete, percorso, null, null, ct);

    private async Task<JsonElement> InviaAsync(HttpMethod metodo, string percorso,
        HttpContent? corpo, string? chiaveIdempotenza, CancellationToken ct)
    {
        using var richiesta = new HttpRequestMessage(metodo,
            _base + (percorso.StartsWith('/') ? percorso : "/" + percorso))
        {
            Content = corpo,
        };
        HttpResponseMessage risposta;
        try
        {
            richiesta.Headers.Add("Authorization", "Bearer " + _chiave);
            richiesta.Headers.Add("Stripe-Version", VersioneApi);
            if (!string.IsNullOrEmpty(chiaveIdempotenza))
                richiesta.Headers.Add("Idempotency-Key", chiaveIdempotenza);
            try { risposta = await _http.SendAsync(richiesta, ct); }
            catch (HttpRequestException e) { throw new StripeException("Stripe non raggiungibile: " + e.Message); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new StripeException("Stripe non ha risposto in tempo.");
            }

            using (risposta)
            {
                var testoRisposta = await risposta.Content.ReadAsStringAsync(ct);
                if (!risposta.IsSuccessStatusCode)
                    throw new StripeException(
                        $"Stripe ha risposto {(int)risposta.StatusCode}: {MessaggioDiErrore(testoRisposta)}",
                        (int)risposta.StatusCode, CodiceDiErrore(testoRisposta));

                try
                {
                    using var doc = JsonDocument.Parse(testoRisposta);
                    return doc.RootElement.Clone();
                }
                catch (JsonException)
                {
                    throw new StripeException("Risposta di Stripe illeggibile.", (int)risposta.StatusCode);
                }
            }
        }
        finally
        {
            richiesta?.Dispose();
        }
    }

    /// <summary>
    /// Elenca tutte le pagine di un oggetto Stripe seguendo <c>has_more</c>/<c>starting_after</c>.
    /// Una pagina sola lascia voci fuori appena la lista cresce; se ne leggono quante servono, ma
    /// <paramref name="massimo"/> resta il freno contro una lista che Stripe non finisce mai.
    /// </summary>
    public async Task<List<JsonElement>> ElencaAsync(string percorso,
        IEnumerable<KeyValuePair<string, string>>? parametri = null,
        int massimo = 10_000, CancellationToken ct = default)
    {
        var fuori = new List<JsonElement>();
        string? dopo = null;
        while (fuori.Count < massimo)
        {
            var coda = new List<KeyValuePair<string, string>>(parametri ?? [])
            {
                new("limit", "100"),
            };
            if (dopo != null) coda.Add(new("starting_after", dopo));
            var pagina = await GetAsync(percorso, coda, ct);
            if (!pagina.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                break;
            foreach (var item in data.EnumerateArray()) fuori.Add(item);
            if (!pagina.TryGetProperty("has_more", out var piu) || piu.ValueKind != JsonValueKind.True
                || data.GetArrayLength() == 0)
                break;
            dopo = data[data.GetArrayLength() - 1].GetProperty("id").GetString();
        }
        return fuori;
    }

    /// <summary>
    /// Chiave di idempotenza per i passi che si possono ripetere. Stripe tiene le chiavi 24 ore e,
    /// a parità di chiave e di <em>parametri</em>, ripropone la risposta di allora senza rifare la
    /// chiamata: è ciò che rende sicuro ripetere un passo a metà. I parametri devono quindi
    /// restare identici tra una ripetizione e l'altra: nessun marcatore temporale.
    /// </summary>
    public static string Idempotenza(params string[] pezzi)
    {
        var chiave = $"{string.Join(":", pezzi)}";
        if (chiave.Length <= 200) return chiave;
        // Oltre i 200 caratteri la chiave si accorcia con un'impronta: resta deterministica,
        // e dunque ancora buona per riprendere un passo a metà.
        var codice = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(chiave)))[..32];
        return chiave[..160] + ":" + codice;
    }
}
