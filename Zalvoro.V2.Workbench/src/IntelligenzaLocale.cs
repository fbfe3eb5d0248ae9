/*
 * Stores AI settings as JSON files under an "ai" folder: one global preferences file, plus one
 * file per conversation and an optional owner file, each named by the SHA-256 hash of the
 * conversation id. Every configuration goes through Valida both when written and when read back,
 * so a file edited by hand into an invalid state throws instead of loading. Fissa pins a
 * conversation's profile once, and the later per-conversation calls only read or narrowly amend
 * that pinned file. A single lock object serializes all file access; nested calls such as Fissa
 * calling Leggi work because C# locks are reentrant.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace Zalvoro.V2.Local;

/// <summary>
/// Valida rebuilds the record for each mode, so fields that mode does not use are reset; for
/// example an account profile keeps only Modello and gets the default 5 euro budget back.
/// </summary>
public sealed record ConfigurazioneAi(string Modalita = "account", string Modello = "", string Endpoint = "",
    string VariabileChiave = "", decimal BudgetEuro = 5m, int? ContestoToken = null, int? TimeoutSecondi = null,
    int? MassimoOutputToken = null, bool GestitaLocale = false);

public sealed class PreferenzeAi
{
    /// <summary>
    /// Web defaults mean camelCase property names in the files and case-insensitive matching when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _gate = new();
    private readonly string _radice;

    public PreferenzeAi(string radice) => _radice = Path.Combine(radice, "ai");

    public ConfigurazioneAi Leggi()
    {
        // A missing file yields the default account profile, but a file that exists and fails
        // validation throws.
        lock (_gate) return LeggiFile(Path.Combine(_radice, "preferenze.json")) ?? new ConfigurazioneAi();
    }

    public ConfigurazioneAi Salva(ConfigurazioneAi configurazione)
    {
        var c = Valida(configurazione);
        lock (_gate) Scrivi(Path.Combine(_radice, "preferenze.json"), c);
        return c;
    }

    public ConfigurazioneAi? DellaConversazione(string id)
    {
        lock (_gate) return LeggiFile(Percorso(id));
    }

    public ConfigurazioneAi Fissa(string id, bool sessionePreesistente)
    {
        lock (_gate)
        {
            var p = Percorso(id);
            // An existing pinned profile always wins, so later changes to the global preferences
            // never alter it.
            var gia = LeggiFile(p); if (gia is not null) return gia;
            // Le conversazioni create prima del profilo usano il default storico account, anche se le
            // preferenze globali erano state cambiate: non devono migrare nascostamente verso Zalvoro.
            var predefinita = sessionePreesistente ? new ConfigurazioneAi("account") : Leggi();
            Scrivi(p, predefinita);
            return predefinita;
        }
    }

    public ConfigurazioneAi AggiornaBudget(string id, decimal budgetEuro)
    {
        lock (_gate)
        {
            var corrente = LeggiFile(Percorso(id)) ?? throw new InvalidOperationException("La conversazione non ha ancora un profilo AI fissato.");
            // Only the zalvoro mode spends a budget, so changing it is refused for every other
            // mode.
            if (corrente.Modalita != "zalvoro") throw new InvalidOperationException("Il saldo Zalvoro non è usato da questa conversazione.");
            var c = Valida(corrente with { BudgetEuro = budgetEuro });
            Scrivi(Percorso(id), c);
            return c;
        }
    }

    public void FissaModelloAccount(string id, string modello)
    {
        if (string.IsNullOrWhiteSpace(modello)) return;
        lock (_gate)
        {
            // Only an existing account profile with an empty model is filled in, and only once,
            // because after that Modello is no longer empty.
            var corrente = LeggiFile(Percorso(id));
            // Non creare una configurazione per conversazioni non ancora preparate: il prossimo
            // Fissa le assegna lo scope corretto e successivamente questa risoluzione può completarsi.
            if (corrente?.Modalita == "account" && corrente.Modello is { Length: 0 }) Scrivi(Percorso(id), Valida(corrente with { Modello = modello }));
        }
    }

    // Una conversazione creata da un account non deve riaprirsi né ricevere addebiti con un altro account.
    // Alle conversazioni senza titolare registrato resta consentito l'accesso (retrocompatibilità).
    public bool TitolareCorrisponde(string id, string identita)
    {
        if (string.IsNullOrWhiteSpace(identita)) return false;
        lock (_gate)
        {
            var p = Percorso(id) + ".titolare";
            return !File.Exists(p) || File.ReadAllText(p) == Identificativo(identita.Trim().ToLowerInvariant());
        }
    }

    public void FissaTitolare(string id, string identita)
    {
        lock (_gate)
        {
            if (!TitolareCorrisponde(id, identita)) throw new InvalidOperationException("Questa conversazione usa il saldo di un altro account Zalvoro. Rientra con quell'account oppure crea una nuova conversazione.");
            var p = Percorso(id) + ".titolare"; Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            // The owner is written only when absent, so the first identity to claim a conversation
            // keeps it.
            if (!File.Exists(p)) File.WriteAllText(p, Identificativo(identita.Trim().ToLowerInvariant()));
        }
    }

    public static ConfigurazioneAi Valida(ConfigurazioneAi c)
    {
        var m = c.Modalita?.Trim().ToLowerInvariant();
        if (m is not ("account" or "api" or "zalvoro" or "locale")) throw new ArgumentException("Scegli account, API personale, AI Zalvoro o modello locale.");
        var modello = (c.Modello ?? "").Trim();
        if (m == "account")
        {
            if (modello.Length > 160 || modello.Any(char.IsControl)) throw new ArgumentException("Modello non valido.");
            return new("account", modello);
        }
        // Every mode except account must name a model of 1 to 160 characters.
        if (modello.Length is < 1 or > 160 || modello.Any(char.IsControl)) throw new ArgumentException("Indica esplicitamente il modello da usare.");
        if (m == "locale")
        {
            if (!string.IsNullOrWhiteSpace(c.VariabileChiave)) throw new ArgumentException("Il modello locale non usa chiavi cloud: lascia vuota la variabile della chiave.");
            // Null limits pass these range patterns, so unset context, timeout or output sizes
            // stay null.
            if (c.ContestoToken is < 1024 or > 1_048_576) throw new ArgumentException("Il contesto locale deve essere compreso fra 1.024 e 1.048.576 token.");
            if (c.TimeoutSecondi is < 30 or > 3600) throw new ArgumentException("Il tempo di attesa locale deve essere compreso fra 30 e 3.600 secondi.");
            // When both are set, output must be strictly below context: context 4096 with output
            // 4096 is rejected.
            if (c.MassimoOutputToken is < 128 or > 32_768 || (c.MassimoOutputToken is { } uscita && c.ContestoToken is { } contesto && uscita >= contesto)) throw new ArgumentException("La risposta massima locale deve essere fra 128 e 32.768 token e inferiore al contesto.");
            // Local profiles never carry a key variable or a budget, so those are forced to empty
            // and zero.
            return new(m, modello, EndpointLocale(c.Endpoint), "", 0m, c.ContestoToken, c.TimeoutSecondi, c.MassimoOutputToken, c.GestitaLocale);
        }
        // The rounding check rejects more than two decimals: 2.505 differs from its two-decimal
        // rounding and is refused.
        if (c.BudgetEuro <= 0 || c.BudgetEuro > 1000m || decimal.Round(c.BudgetEuro, 2) != c.BudgetEuro)
            throw new ArgumentException("Il budget deve essere compreso fra 0,01 e 1.000 euro, con al massimo due decimali.");
        if (m == "zalvoro") return new(m, modello, "", "", c.BudgetEuro);
        var endpoint = (c.Endpoint ?? "").Trim().TrimEnd('/');
        // HTTPS is accepted for any host, while plain HTTP is accepted only for a loopback
        // address.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var u) || u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0 || (u.Scheme != "https" && (u.Scheme != "http" || !u.IsLoopback)))
            throw new ArgumentException("L'endpoint Responses deve usare HTTPS, oppure HTTP su localhost, senza credenziali né query nell'indirizzo.");
        var variabile = (c.VariabileChiave ?? "").Trim();
        // An empty key variable is allowed only for a loopback endpoint; otherwise the name must
        // look like an environment variable of at most 100 characters.
        if ((variabile.Length == 0 && !u.IsLoopback) || (variabile.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(variabile, "^[A-Za-z_][A-Za-z0-9_]{0,99}$")))
            throw new ArgumentException("Indica il nome della variabile d'ambiente che contiene la chiave API; non incollare la chiave.");
        return new(m, modello, endpoint, variabile, c.BudgetEuro);
    }

    public static string EndpointLocale(string? indirizzo)
    {
        var valore = (indirizzo ?? "").Trim().TrimEnd('/');
        if (!Uri.TryCreate(valore, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https") || u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0)
            throw new ArgumentException("L'endpoint locale deve usare HTTP o HTTPS sul PC, senza credenziali, query o frammenti.");
        // The host is taken from the raw text, since Uri normalizes it and would hide how it was
        // written.
        var host = System.Text.RegularExpressions.Regex.Match(valore, @"^https?://(?<host>\[[^\]]+\]|[^/:]+)(?::[0-9]+)?(?:/.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups["host"].Value;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return new UriBuilder(u) { Host = "127.0.0.1" }.Uri.AbsoluteUri.TrimEnd('/');
        var nudo = host.Trim('[', ']');
        // An IPv4 host must be written in its canonical form, so 127.1 parses as loopback but is
        // refused because it prints as 127.0.0.1.
        if (!IPAddress.TryParse(nudo, out var ip) || !IPAddress.IsLoopback(ip) || (ip.AddressFamily == AddressFamily.InterNetwork && nudo != ip.ToString()) || (ip.AddressFamily == AddressFamily.InterNetworkV6 && !host.StartsWith('[')))
            throw new ArgumentException("Il modello locale deve ascoltare su un IP loopback letterale (127.0.0.1 o ::1), oppure localhost.");
        return u.AbsoluteUri.TrimEnd('/');
    }
    /// <summary>
    /// Produces 64 lowercase hex characters, which serve both as safe file names and as the stored
    /// owner value.
    /// </summary>
    public static string Identificativo(string valore) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(valore))).ToLowerInvariant();
    /// <summary>
    /// Hashing the id means any conversation id maps to a fixed-length name inside the
    /// conversazioni folder.
    /// </summary>
    private string Percorso(string id) => Path.Combine(_radice, "conversazioni", Identificativo(id) + ".json");
    private static ConfigurazioneAi? LeggiFile(string p) => File.Exists(p) ? Valida(JsonSerializer.Deserialize<ConfigurazioneAi>(File.ReadAllText(p), Json) ?? throw new InvalidDataException("Configurazione AI non leggibile.")) : null;
    /// <summary>
    /// Writing to a temporary file and then moving it over the target means readers see either the
    /// old file or the complete new one.
    /// </summary>
    private static void Scrivi(string p, ConfigurazioneAi c) { Directory.CreateDirectory(Path.GetDirectoryName(p)!); var t = p + ".tmp"; File.WriteAllText(t, JsonSerializer.Serialize(c, Json)); File.Move(t, p, true); }
}
