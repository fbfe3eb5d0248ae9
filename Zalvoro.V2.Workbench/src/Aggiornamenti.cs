/*
 * Decides whether a newer installer exists and downloads it without running it. ControllaAsync
 * fetches the manifest over the injected HttpClient and parses it with Leggi. It then checks the
 * version, fingerprint length, HTTPS address and signature, and uses Confronta so that only a
 * strictly newer version is reported. ScaricaAsync repeats the version and signature checks on
 * whatever manifest it is given, reuses a matching file already in the folder, and otherwise
 * streams into a .parziale file under a byte cap, renaming it only after its SHA-256 matches. Both
 * rely on the public key fixed at construction, and LeggiVersione is the single parser behind
 * comparison, validation and the file name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Zalvoro.V2.Local;

/// <summary>Il manifesto pubblicato sul sito: la versione dell'installer, da dove scaricarlo e
/// l'impronta del file. E' l'unica cosa che Zalvoro si fida a leggere dal web prima di scaricare un eseguibile.</summary>
public sealed record Manifesto(
    [property: JsonPropertyName("versione")] string Versione,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("byte")] long Byte = 0,
    [property: JsonPropertyName("pubblicata")] string? Pubblicata = null,
    [property: JsonPropertyName("note")] string? Note = null,
    [property: JsonPropertyName("firma")] string? Firma = null);

/// <summary>L'esito del controllo: la versione nuova, oppure il perchè non c'è (già aggiornato,
/// manifesto illeggibile, sito non raggiungibile). Chi lo chiama decide come dirlo all'utente.</summary>
public sealed record EsitoControllo(Manifesto? Nuova, string? Motivo)
{
    public bool CeNeUnaNuova => Nuova is not null;
}

/// <summary>Un upgrade scaricato non corrisponde a quello che il sito aveva dichiarato.</summary>
public sealed class AggiornamentoException : Exception
{
    public AggiornamentoException(string message) : base(message) { }
}

/// <summary>
/// Aggiornamenti: capisce se c'è un Zalvoro più recente di quello installato e lo scarica, senza
/// mai mandarlo in esecuzione da solo.
///
/// Si fida di una cosa sola: un manifesto pubblicato FIRMATO (<see cref="FirmaAggiornamento"/>) a un
/// indirizzo in HTTPS, col file di cui dichiara l'impronta. Una versione più recente non basta: senza
/// firma valida non viene proposta nè scaricata. Il file scaricato viene confrontato con l'impronta del
/// manifesto e buttato se non corrisponde. Si scarica l'installer, non si riscrive il Zalvoro vecchio.
/// </summary>
public sealed class Aggiornamenti
{
    /// <summary>
    /// Injected client used both for the manifest request and for the installer download.
    /// </summary>
    private HttpClient http;
    /// <summary>
    /// Address fetched by ControllaAsync; ScaricaAsync downloads from the manifest's own Url
    /// instead.
    /// </summary>
    private string indirizzoManifesto;

    /// <summary>Il manifesto di Zalvoro.</summary>
    public const string ManifestoPredefinito = "https://www.portale.example/downloads/zalvoro.json";

    /// <summary>
    /// Case-insensitive matching lets a manifest whose keys are cased differently, such as
    /// "Versione", still bind to the record.
    /// </summary>
    private static readonly JsonSerializerOptions Formato = new() { PropertyNameCaseInsensitive = true };

    /// <summary>La chiave pubblica di firma di questa copia. In produzione c'è quella di Zalvoro; nei test si
    /// mette quella di un generatore di prova, e da quel punto in poi la verifica è la stessa.</summary>
    private readonly string _chiavePubblica;

    public Aggiornamenti(HttpClient http, string indirizzoManifesto, string? chiavePubblica = null)
    {
        this.http = http;
        this.indirizzoManifesto = indirizzoManifesto;
        // A null argument selects the built-in key; any key passed in replaces it for both
        // ControllaAsync and ScaricaAsync.
        _chiavePubblica = chiavePubblica ?? "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEu+ZRSAYesm1L5+qf64ubDu6TWO4E\nDzl7ASTBHjFgdax8V2B3bb/gsXY4orMeWk7mFTRL+izuc5vJ1eKtO07H0Q==\n-----END PUBLIC KEY-----";
    }

    /// <summary>
    /// Strips a leading BOM and whitespace before parsing; a body that is the JSON literal null
    /// comes back as null, which ControllaAsync checks, while malformed JSON throws JsonException.
    /// </summary>
    public static Manifesto Leggi(string corpo)
        => JsonSerializer.Deserialize<Manifesto>(corpo.TrimStart('\uFEFF', ' ', '\r', '\n', '\t'), Formato)!;

    /// <summary>
    /// Confronto delle versioni come le intende lo standard semver, che è quello del Manifesto:
    /// i numeri in ordine, e poi una pre-release conclude la versione. "2.41.0-4" e "2.41.0.4"
    /// sono due cose diverse, la prima precede la seconda, e chi cerca un aggiornamento non
    /// può scambiarle.
    /// </summary>
    public static int Confronta(string a, string b)
    {
        // A string that LeggiVersione rejects counts as version 0 with no pre-release, so an
        // unreadable installed version makes any valid manifest version newer.
        var (nA, preA) = LeggiVersione(a) ?? (new[] { 0 }, Array.Empty<string>());
        var (nB, preB) = LeggiVersione(b) ?? (new[] { 0 }, Array.Empty<string>());

        for (int i = 0; i < Math.Max(nA.Length, nB.Length); i++)
        {
            int x = i < nA.Length ? nA[i] : 0;
            int y = i < nB.Length ? nB[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        // A parità di numero, chi ha una pre-release è la versione PRECEDENTE di chi no.
        if (preA.Length == 0 || preB.Length == 0) return (preA.Length == 0).CompareTo(preB.Length == 0);

        // Identifiers are compared pairwise up to the shorter list; if that prefix is equal, the
        // length check at the end decides.
        for (int i = 0; i < Math.Min(preA.Length, preB.Length); i++)
        {
            string x = preA[i];
            string y = preB[i];
            bool numA = x.All(char.IsAsciiDigit);
            bool numB = y.All(char.IsAsciiDigit);
            // Two numeric identifiers compare by digit count first and then ordinally, so "9"
            // precedes "10"; a numeric identifier always precedes an alphanumeric one; two
            // alphanumeric identifiers tie here and are split ordinally on the next line.
            int c = numA && numB
                ? x.Length.CompareTo(y.Length) == 0 ? string.CompareOrdinal(x, y) : x.Length.CompareTo(y.Length)
                : numA != numB ? (numA ? -1 : 1) : 0;
            if (c == 0) c = string.CompareOrdinal(x, y);
            if (c != 0) return c;
        }
        // With all shared identifiers equal, the longer list is newer: "1.0.0-rc" precedes
        // "1.0.0-rc.1".
        return preA.Length.CompareTo(preB.Length);
    }

    /// <summary>Se la stringa è una versione che Confronta sa leggere.</summary>
    public static bool VersioneValida(string versione) => LeggiVersione(versione) is not null;

    private static (int[] Numeri, string[] PreRelease)? LeggiVersione(string versione)
    {
        // Null and strings over 160 characters are rejected before the regular expression runs.
        if (versione is null || versione.Length > 160) return null;
        // Accepts one to four numeric parts without leading zeros, an optional dot-separated
        // pre-release, and optional build metadata after '+', which is matched but dropped. Only
        // digits, letters, dots, hyphens and '+' can pass, so a value that is accepted cannot
        // contain a path separator.
        var m = System.Text.RegularExpressions.Regex.Match(versione,
            @"\A(?<core>(?:0|[1-9][0-9]*)(?:\.(?:0|[1-9][0-9]*)){0,3})(?:-(?<pre>[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!m.Success) return null;
        var parti = m.Groups["core"].Value.Split('.');
        var numeri = new int[parti.Length];
        // NumberStyles.None refuses signs and whitespace, and TryParse fails on a part above
        // int.MaxValue, so an overflowing version is rejected rather than wrapped.
        for (int i = 0; i < parti.Length; i++)
            if (!int.TryParse(parti[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out numeri[i])) return null;
        // Without a pre-release group the array is empty, which Confronta treats as a release.
        var preRelease = m.Groups["pre"].Success ? m.Groups["pre"].Value.Split('.') : Array.Empty<string>();
        if (preRelease.Any(p => p.Length > 1 && p[0] == '0' && p.All(char.IsAsciiDigit))) return null; // niente zeri davanti
        return (numeri, preRelease);
    }

    /// <summary>
    /// Va a vedere se c'è una versione dell'installer più recente di quella installata.
    /// Non scarica nulla, e non avvisa da sola: è chi chiama a decidere.
    /// </summary>
    public async Task<EsitoControllo> ControllaAsync(string versioneInstallata, CancellationToken ct = default)
    {
        Manifesto? m;
        try
        {
            // Cancellation that surfaces as TaskCanceledException is reported below as a reason,
            // not rethrown.
            using var risposta = await http.GetAsync(indirizzoManifesto, ct);
            if (!risposta.IsSuccessStatusCode)
                return new EsitoControllo(null, $"Il sito ha risposto {(int)risposta.StatusCode}.");
            m = Leggi((await risposta.Content.ReadAsStringAsync(ct)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t'));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new EsitoControllo(null, ex.Message);
        }

        // Each check returns its own reason, and the signature is verified last, only for a
        // manifest that is already well formed.
        if (m is null || string.IsNullOrWhiteSpace(m.Versione) || m.Url is null)
            return new EsitoControllo(null, "Manifesto illeggibile.");
        if (LeggiVersione(m.Versione) is null)
            return new EsitoControllo(null, "Manifesto con versione non valida.");
        // 64 is the hex length of a 32-byte SHA-256 digest; the characters themselves are not
        // validated here, only compared after the download.
        if (string.IsNullOrWhiteSpace(m.Sha256) || m.Sha256.Length != 64)
            return new EsitoControllo(null, "Manifesto senza impronta del file: non è verificabile.");
        if (!m.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return new EsitoControllo(null, "Il manifesto indica un indirizzo che non è HTTPS.");

        // Senza una firma che torna non c'è niente di autorizzato: non c'è nemmeno una nuova versione da
        // proporre. La verifica è contro la chiave di questa copia.
        if (!FirmaAggiornamento.Valida(m, _chiavePubblica))
            return new EsitoControllo(null, "Manifesto senza firma valida: non è verificabile.");

        // Only a strictly greater version is offered; an equal or older one reports "Già
        // aggiornato.".
        return Confronta(m.Versione, versioneInstallata) > 0
            ? new EsitoControllo(m, null)
            : new EsitoControllo(null, "Già aggiornato.");
    }

    /// <summary>
    /// Scarica l'installer indicato dal manifesto e restituisce il percorso di quel che ha scritto.
    /// Non lo lancia: è chi chiama a decidere quando, cioè dopo aver salvato il lavoro dell'utente.
    /// Se il file è già lì e torna con l'impronta, è già questo e non lo scarica di nuovo.
    /// Tutto quel che viene scritto va dentro a <paramref name="cartella"/>.
    /// </summary>
    public async Task<string> ScaricaAsync(Manifesto manifesto, string cartella, IProgress<int>? avanzamento = null, CancellationToken ct = default)
    {
        // La versione finisce nel nome del file: chiunque chiami `ScaricaAsync` coi propri dati deve
        // comunque passare da questo filtro, perchè non si scriva al di fuori della cartella.
        if (LeggiVersione(manifesto.Versione) is null)
            throw new AggiornamentoException("Versione dell'installer non valida.");

        // La firma si controlla QUI e non solo in chi chiama: `ScaricaAsync` non si fida del manifesto
        // che riceve. La difesa sul file resta l'impronta che lo stesso manifesto dichiara.
        if (!FirmaAggiornamento.Valida(manifesto, _chiavePubblica))
            throw new AggiornamentoException("Manifesto senza firma valida: non è verificabile. Non viene scaricato niente.");

        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(cartella);
        // Example: version 2.41.0 gives Zalvoro_Setup_2.41.0.exe inside cartella.
        string destinazione = Path.Combine(cartella, "Zalvoro_Setup_" + manifesto.Versione + ".exe");

        if (File.Exists(destinazione))
        {
            var info = new FileInfo(destinazione);
            // A declared size of zero or less skips the size test and leaves the decision to the
            // hash; a size that differs skips hashing altogether.
            bool gia = manifesto.Byte <= 0 || info.Length == manifesto.Byte;
            // Convert.ToHexString yields uppercase hex, hence the case-insensitive comparison with
            // the manifest value.
            if (gia) gia = (await ImprontaAsync(destinazione, ct)).Equals(manifesto.Sha256, StringComparison.OrdinalIgnoreCase);
            if (gia)
            {
                avanzamento?.Report(100);
                return destinazione;
            }
        }

        // Bytes go into a side file so that destinazione is written only after the hash has
        // matched.
        string parziale = destinazione + ".parziale";
        // Con la dimensione dichiarata si ferma il ciclo di lettura appena la si supera, invece di scaricare
        // tutto quel che il server decide di mandare prima di accorgersi che l'impronta non torna. Senza
        // dichiarazione il tetto è di 2 GB.
        long tettoByte = manifesto.Byte > 0 ? manifesto.Byte : 2L * 1024 * 1024 * 1024;

        // ResponseHeadersRead returns once the headers arrive, so the size check and the cap act
        // before the body is read.
        using var risposta = await http.GetAsync(manifesto.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!risposta.IsSuccessStatusCode)
            throw new AggiornamentoException($"Scaricamento non riuscito: il sito ha risposto {(int)risposta.StatusCode}.");

        // Progress uses Content-Length when present and otherwise the declared size; when both are
        // missing or zero, no progress is reported.
        long totale = risposta.Content.Headers.ContentLength ?? manifesto.Byte;
        // A server that announces a different length is refused before any byte is written;
        // without Content-Length, the cap in the loop does the job.
        if (manifesto.Byte > 0 && risposta.Content.Headers.ContentLength is { } dimensione
            && dimensione != manifesto.Byte)
            throw new AggiornamentoException("La dimensione del file sul sito non corrisponde al manifesto firmato.");
        await using var sorgente = await risposta.Content.ReadAsStreamAsync(ct);
        try
        {
            // The using is scoped to the try block, so the stream is closed before the catch
            // deletes the partial file.
            await using var dest = File.Create(parziale);
            var buffer = new byte[81920];
            long scritti = 0;
            int letti;
            while ((letti = await sorgente.ReadAsync(buffer, ct)) > 0)
            {
                scritti += letti;
                // The check comes before the write, so the buffer that crosses the cap is never
                // stored.
                if (scritti > tettoByte)
                    throw new AggiornamentoException("Il file scaricato supera la dimensione dichiarata nel manifesto firmato.");
                await dest.WriteAsync(buffer.AsMemory(0, letti), ct);
                // Example: 40 MB written out of 80 MB reports 50; the multiplication is done on
                // long, so it does not overflow for large files.
                if (totale > 0) avanzamento?.Report((int)(scritti * 100 / totale));
            }
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file; an error while
            // deleting is swallowed so that the original exception is the one that propagates.
            try { if (File.Exists(parziale)) File.Delete(parziale); } catch { }
            throw;
        }

        // The hash covers the complete partial file, so a download shorter than declared is also
        // caught here, since the cap only stops longer ones.
        if (!(await ImprontaAsync(parziale, ct)).Equals(manifesto.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(parziale);
            throw new AggiornamentoException("L'impronta del file scaricato non corrisponde a quella dichiarata dal sito. Il file è stato cancellato e non verrà aperto.");
        }

        // Overwrite is on, replacing an earlier file of the same name that failed the size or hash
        // check above.
        File.Move(parziale, destinazione, true);
        return destinazione;
    }

    /// <summary>
    /// Reads the file as a stream and returns its SHA-256 as 64 uppercase hex characters.
    /// </summary>
    public static async Task<string> ImprontaAsync(string percorso, CancellationToken ct = default)
    {
        await using var f = File.OpenRead(percorso);
        return Convert.ToHexString(await SHA256.HashDataAsync(f, ct));
    }
}
