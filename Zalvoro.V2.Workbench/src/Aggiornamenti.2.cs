using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Local;

/// <summary>
/// Il manifesto degli aggiornamenti pubblicato accanto all'installer sul sito: dice quale versione è in distribuzione, da dove si scarica l'installer e che impronta ha, così l'app non si fida del numero che legge ma dell'impronta del file.
/// </summary>
public sealed record Manifesto(
    [property: System.Text.Json.Serialization.JsonPropertyName("versione")] string Versione,
    [property: System.Text.Json.Serialization.JsonPropertyName("url")] string Url,
    [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string Sha256,
    [property: System.Text.Json.Serialization.JsonPropertyName("byte")] long Byte = 0,
    [property: System.Text.Json.Serialization.JsonPropertyName("pubblicata")] string? Pubblicata = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("note")] string? Note = null);

/// <summary>
/// Esito del controllo: l'aggiornamento disponibile oppure il motivo per cui non c'è o non si è riusciti a leggerlo (nessuna rete, sito irraggiungibile, manifesto illeggibile). Il controllo non lancia mai un'eccezione: un workbench al lavoro non si ferma perché il sito di download è giù.
/// </summary>
public sealed record EsitoControllo(Manifesto? Nuova, string? Motivo)
{
    public bool CeNeUnaNuova => Nuova is not null;
}

/// <summary>
/// L'aggiornamento non si è potuto scaricare o verificare: è l'eccezione che arriva a chi installa.
/// </summary>
public sealed class AggiornamentoException(string message) : Exception(message);

/// <summary>
/// L'aggiornamento del workbench: interroga il manifesto sul sito e scarica l'installer verificandone l'impronta.
/// </summary>
public sealed class Aggiornamenti
{
    private static readonly JsonSerializerOptions Formato = new() { PropertyNameCaseInsensitive = true };

    public const string ManifestoPredefinito = "https://aggiornamenti.example/downloads/manifesto.json";

    private readonly HttpClient http;
    private readonly string indirizzoManifesto;

    public Aggiornamenti(HttpClient http, string indirizzoManifesto)
    {
        this.http = http;
        this.indirizzoManifesto = indirizzoManifesto;
    }

    /// <summary>
    /// Confronta due versioni secondo l'ordinamento semver: prima la parte principale (i componenti mancanti valgono 0), poi la parte di prerelease; i metadati build non contano. Una versione non valida vale come 0.
    /// </summary>
    /// <param name="a">La versione da confrontare.</param>
    /// <param name="b">La versione rispetto alla quale confrontare <paramref name="a"/>.</param>
    /// <returns>
    /// <c>0</c>, se <paramref name="a"/> e <paramref name="b"/> si equivalgono;
    /// <c>&gt; 0</c>, se <paramref name="a"/> è successiva a <paramref name="b"/>;
    /// <c>&lt; 0</c>, se <paramref name="a"/> precede <paramref name="b"/>
    /// </returns>
    public static int Confronta(string? a, string? b)
    {
        var va = LeggiVersione(a) ?? (new int[1], Array.Empty<string>());
        var vb = LeggiVersione(b) ?? (new int[1], Array.Empty<string>());

        // 1. Parte Principale.
        for (int i = 0; i < Math.Max(va.Core.Length, vb.Core.Length); ++i)
        {
            int x = i >= va.Core.Length ? 0 : va.Core[i];
            int y = i >= vb.Core.Length ? 0 : vb.Core[i];

            if (x == y) continue;
            return x.CompareTo(y);
        }

        // 2. Parte Fissa: una versione senza prerelease segue quella con prerelease.
        var labelsPreA = va.Parte;
        var labelsPreB = vb.Parte;

        if (labelsPreA.Length == 0 || labelsPreB.Length == 0)
            return (labelsPreA.Length == 0).CompareTo(labelsPreB.Length == 0);

        for (int i = 0; i < Math.Min(labelsPreA.Length, labelsPreB.Length); ++i)
        {
            string id1 = labelsPreA[i], id2 = labelsPreB[i];

            bool n1 = id1.All(x => char.IsAsciiDigit(x));
            bool n2 = id2.All(x => char.IsAsciiDigit(x));

            // Due identificativi numerici si confrontano per valore numerico
            // (la lunghezza, essendo il vincolo "nessuno zero iniziale" già
            // applicato in lettura, è equivalente al confronto
            // numerico senza la complicazione del BigInteger).
            int res = n1 && n2 ? id1.Length.CompareTo(id2.Length) : n1 == n2 ? 0 : n1 ? -1 : 1;
            if (res == 0)
                res = string.CompareOrdinal(id1, id2);

            if (res != 0) return res;
        }

        // A parità degli identificativi comuni, segue la versione che ne ha di più.
        return labelsPreA.Length.CompareTo(labelsPreB.Length);
    }

    // Restituisce null se 'versione' è null, troppo lunga
    // oppure non è una stringa di versione semantica valida o parziale.
    private static (int[] Core, string[] Parte)? LeggiVersione(string? versione)
    {
        const int lunghezzaMassima = 160;

        if (versione is null || versione.Length > lunghezzaMassima) return null;

        var match = Regex.Match(versione, """
            \A
            # Parte Principale
            # - da 1 a 4 componenti numerici, senza zeri iniziali
            (?<core>(?:0|[1-9][0-9]*)(?:\.(?:0|[1-9][0-9]*)){0,3})
            # Parte Fissa (opzionale)
            (?:-
            (?<pre>
            [0-9A-Za-z-]+
            (?:\.[0-9A-Za-z-]+)*
            ))?
            # Parte Metadati Build (opzionale)
            (?:\+
            [0-9A-Za-z-]+
            (?:\.[0-9A-Za-z-]+)*
            )?
            \z
            """,
            RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace);

        if (!match.Success) return null;

        // Trasformiamo la Parte Principale in una sequenza di identificativi a valori int.
        string[] labelsCore = match.Groups["core"].Value.Split('.');
        var numbers = new int[labelsCore.Length];
        for (int i = 0; i < labelsCore.Length; i++)
            if (!int.TryParse(labelsCore[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;

        // Trasformiamo la Parte Fissa in una sequenza di identificativi a valori string.
        string[] labelsPre = match.Groups["pre"].Success
            ? match.Groups["pre"].Value.Split('.')
            : [];

        // Un identificativo numerico di 2 o più cifre non deve iniziare con 0.
        if (labelsPre.Any(x => x.Length > 1 && x[0] == '0' && x.All(char.IsAsciiDigit)))
            return null;

        return (numbers, labelsPre);
    }

    /// <summary>
    /// Controlla se il manifesto pubblicato dichiara una versione superiore a quella in uso. Un tentativo non riuscito non lancia: il workbench continua a girare.
    /// </summary>
    public async Task<EsitoControllo> ControllaAsync(string? versioneInstallata, CancellationToken ct = default)
    {
        Manifesto? m;
        try
        {
            using var risposta = await http.GetAsync(indirizzoManifesto, ct);
            if (!risposta.IsSuccessStatusCode)
                return new(null, $"Il sito ha risposto {(int)risposta.StatusCode}.");
            var corpo = await risposta.Content.ReadAsStringAsync(ct);
            // Il BOM e la spaziatura iniziale si tolgono prima di leggere il JSON.
            m = JsonSerializer.Deserialize<Manifesto>(corpo.TrimStart('\uFEFF', ' ', '\r', '\n', '\t'), Formato);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new(null, e.Message);
        }
        if (m is null || string.IsNullOrWhiteSpace(m.Versione))
            return new(null, "Manifesto illeggibile.");
        if (LeggiVersione(m.Versione) is null)
            return new(null, "Manifesto con versione non valida.");
        if (string.IsNullOrWhiteSpace(m.Sha256) || m.Sha256.Length != 64)
            return new(null, "Manifesto senza impronta del file: non è verificabile.");
        // Un indirizzo che non è HTTPS non si segue: l'impronta non copre l'URL, e un manifesto riscritto
        // in HTTP in chiaro farebbe scaricare da un terzo — e verificare contro la stessa impronta.
        if (m.Url is null || !m.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return new(null, "Il manifesto indica un indirizzo che non è HTTPS.");
        return Confronta(m.Versione, versioneInstallata) > 0
            ? new(m, null)
            : new(null, "Già aggiornato.");
    }

    /// <summary>
    /// Scarica l'installer nella cartella indicata, ne calcola l'impronta e cancella il file se non corrisponde a quella del manifesto. Restituisce il percorso dell'installer verificato.
    /// </summary>
    public async Task<string> ScaricaAsync(Manifesto manifesto, string cartella, IProgress<int>? avanzamento = null, CancellationToken ct = default)
    {
        // La versione finisce nel nome del file: un manifesto avvelenato con un nome pieno
        // di punti e barre non deve staccarsi dalla cartella di lavoro.
        if (LeggiVersione(manifesto.Versione) is null)
            throw new AggiornamentoException("Versione dell'installer non valida.");

        Directory.CreateDirectory(cartella);
        var destinazione = Path.Combine(cartella, "Zalvoro_Setup_" + manifesto.Versione + ".exe");
        var parziale = destinazione + ".parziale";

        using (var risposta = await http.GetAsync(manifesto.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            if (!risposta.IsSuccessStatusCode)
                throw new AggiornamentoException($"Scaricamento non riuscito: il sito ha risposto {(int)risposta.StatusCode}.");
            var totale = risposta.Content.Headers.ContentLength ?? manifesto.Byte;
            await using var sorgente = await risposta.Content.ReadAsStreamAsync(ct);
            await using var file = File.Create(parziale);
            var buffer = new byte[81920];
            long scritti = 0;
            int letti;
            while ((letti = await sorgente.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, letti), ct);
                scritti += letti;
                if (totale > 0) avanzamento?.Report((int)(scritti * 100 / totale));
            }
        }

        if (!(await ImprontaAsync(parziale, ct)).Equals(manifesto.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(parziale);
            throw new AggiornamentoException("L'impronta del file scaricato non corrisponde a quella dichiarata dal sito. Il file è stato cancellato e non verrà aperto.");
        }
        File.Move(parziale, destinazione, overwrite: true);
        return destinazione;
    }

    /// <summary>
    /// L'impronta SHA-256 di un file, in esadecimale maiuscolo.
    /// </summary>
    public static async Task<string> ImprontaAsync(string percorso, CancellationToken ct = default)
    {
        await using var file = File.OpenRead(percorso);
        return Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
    }
}
