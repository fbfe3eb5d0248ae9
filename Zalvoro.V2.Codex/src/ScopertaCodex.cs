using System.Diagnostics;

namespace Zalvoro.V2.Codex;

/// <summary>
/// Riconosce il motore dell'agente e la sua versione.
///
/// All'avvio chiede la versione e la CONFRONTA con la minima: se basta va avanti, se no spiega
/// la differenza dicendo cosa fare. Versioni troppo vecchie non leggono il catalogo dei modelli
/// e il servizio rifiuta i modelli che sanno chiedere.
/// </summary>
public static class ScopertaCodex
{
    /// <summary>Variabile per indicare il percorso del motore.</summary>
    public const string VariabileAmbiente = "ZALVORO_CODEX";

    /// <summary>Argomenti iniziali inseriti prima di ogni comando del motore, separati da «|».</summary>
    public const string VariabileArgomenti = "ZALVORO_CODEX_ARGOMENTI";

    /// <summary>La versione su cui il comportamento è stato scritto e verificato.</summary>
    public const string VersioneQualificata = "0.155.1";

    /// <summary>La più vecchia su cui si riesce a operare.</summary>
    public const string VersioneMinima = "0.155.0";

    /// <summary>Confronto fra versioni a numeri puntati: di ogni pezzo conta solo la parte
    /// numerica iniziale, e un pezzo mancante vale zero.</summary>
    public static int Confronta(string a, string b)
    {
        static int[] Pezzi(string v)
            => (v ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
                        .ToArray();
        var ca = Pezzi(a);
        var db = Pezzi(b);
        for (int indice = 0; indice < Math.Max(ca.Length, db.Length); indice++)
        {
            int x = indice < ca.Length ? ca[indice] : 0;
            int y = indice < db.Length ? db[indice] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>Vera se la versione non è sotto la minima.</summary>
    public static bool Utilizzabile(string versione) => Confronta(versione, VersioneMinima) >= 0;

    public static IReadOnlyList<string> ArgomentiPrima()
    {
        var aggiunti = Environment.GetEnvironmentVariable(VariabileArgomenti);
        return string.IsNullOrWhiteSpace(aggiunti)
            ? Array.Empty<string>()
            : aggiunti.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static readonly object Serratura = new();
    private static EsitoScoperta? _esito;

    /// <summary>
    /// Lo stato di ora del motore: cercato e interrogato UNA VOLTA per avvio, non a ogni messaggio.
    /// Cercarlo costa, e un risultato «assente» che si rifà da capo cambierebbe verdetto a metà
    /// di una conversazione — il peggiore dei comportamenti: si vede una schermata, si esegue con
    /// un'altra. Il «ripeti» del diagnostico è esplicito e chiede esattamente di ricontrollare.
    /// </summary>
    public static EsitoScoperta Stato(string casaPerLaProva)
    {
        lock (Serratura) return _esito ??= Interroga(casaPerLaProva);
    }

    /// <summary>Chiede di nuovo, per il «ripeti» del diagnostico.</summary>
    public static void Dimentica()
    {
        lock (Serratura) _esito = null;
    }

    private static EsitoScoperta Interroga(string casa)
    {
        var (eseguibile, origine) = Cerca(casa);
        if (eseguibile is null)
            return EsitoScoperta.Assente(
                "Il motore dell'agente (Codex) non è installato su questa macchina. "
                + "Installalo, oppure lavora in modalità interna con una chiave API.");

        var (versione, fallimento) = ChiediVersione(eseguibile, casa);
        if (fallimento is not null)
            return new EsitoScoperta(false, eseguibile, "", origine,
                $"Il motore dell'agente non parte ({fallimento}). Trovato in {origine}.");

        if (!Utilizzabile(versione))
            return new EsitoScoperta(false, eseguibile, versione, origine,
                $"Il motore dell'agente trovato ({origine}) e' la versione {versione}, troppo "
                + $"vecchia: non legge piu' il catalogo dei modelli e il servizio rifiuta i modelli "
                + $"che sa chiedere. Serve almeno la {VersioneMinima}; quella provata e' la "
                + $"{VersioneQualificata}.");

        return new EsitoScoperta(true, eseguibile, versione, origine, "");
    }

    /// <summary>
    /// Dove dovrebbe essere il motore, in questo ordine: quello indicato a mano, la copia portata
    /// nell'applicazione, la cartella installata per Zalvoro, l'installazione dell'utente.
    /// </summary>
    private static (string? Percorso, string Origine) Cerca(string casa)
    {
        var indicato = Environment.GetEnvironmentVariable(VariabileAmbiente);
        if (!string.IsNullOrWhiteSpace(indicato))
            // Indicato a mano e non c'è: si dice, non si ripiega su un'altra installazione a caso.
            return File.Exists(indicato) ? (indicato, "percorso indicato da ZALVORO_CODEX") : (null, "");

        foreach (var candidato in CandidatiInclusi(AppContext.BaseDirectory))
            if (File.Exists(candidato))
                return (candidato, "copia installata con Zalvoro");

        var motore = CartellaMotore(casa);
        var predefinito = CartellaMotorePredefinita();
        foreach (var radice in new[] { motore, predefinito })
            foreach (var candidato in Candidati(radice))
                if (File.Exists(candidato))
                    return (candidato, "motore installato per Zalvoro");

        foreach (var radice in BasiNpm())
            foreach (var candidato in Candidati(radice))
                if (File.Exists(candidato))
                    return (candidato, "installazione npm dell'utente");

        return (null, "");
    }

    /// <summary>
    /// Il motore accanto all'applicazione: nella cartella «codex» dentro quella dell'applicazione,
    /// o, se questa si chiama «terminale», nella cartella «codex» accanto.
    /// </summary>
    public static IEnumerable<string> CandidatiInclusi(string cartellaApplicazione)
    {
        yield return Path.Combine(cartellaApplicazione, "codex", "bin", Eseguibile);
        yield return Path.Combine(cartellaApplicazione, "codex", Eseguibile);
        var directory = new DirectoryInfo(cartellaApplicazione);
        if (directory.Name.Equals("terminale", StringComparison.OrdinalIgnoreCase)
            && directory.Parent is { } padre)
            yield return Path.Combine(padre.FullName, "codex", "bin", Eseguibile);
    }

    public static string CartellaMotorePredefinita() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "ZalvoroV2", "motore");

    /// <summary>La cartella «motore» accanto a quella indicata, dentro la stessa cartella padre.</summary>
    public static string CartellaMotore(string casa)
    {
        var padre = Path.GetDirectoryName(casa.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrEmpty(padre) ? "" : Path.Combine(padre, "motore");
    }

    private static IEnumerable<string> Candidati(string baseNpm)
    {
        if (string.IsNullOrWhiteSpace(baseNpm)) yield break;
        var pacchetto = "codex-" + Piattaforma();
        string[] radici = { Path.Combine(baseNpm, "node_modules", "@openai", pacchetto),
                            Path.Combine(baseNpm, "node_modules", "@openai", "codex", "node_modules",
                                         "@openai", pacchetto) };
        foreach (var radice in radici)
        {
            yield return Path.Combine(radice, "vendor", Terna(), "bin", Eseguibile);
            yield return Path.Combine(radice, "vendor", Terna(), "codex", Eseguibile);
        }
    }

    private static string Eseguibile => OperatingSystem.IsWindows() ? "codex.exe" : "codex";

    private static string Piattaforma() =>
        OperatingSystem.IsWindows() ? "win32-x64"
        : OperatingSystem.IsMacOS() ? "darwin-arm64"
        : "linux-x64";

    private static string Terna() =>
        OperatingSystem.IsWindows() ? "x86_64-pc-windows-msvc"
        : OperatingSystem.IsMacOS() ? "aarch64-apple-darwin"
        : "x86_64-unknown-linux-musl";

    private static IEnumerable<string> BasiNpm()
    {
        var appdata = Environment.GetEnvironmentVariable("APPDATA");
        if (!string.IsNullOrWhiteSpace(appdata)) yield return Path.Combine(appdata, "npm");
        var casa = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(casa))
        {
            yield return Path.Combine(casa, ".npm-global", "lib");
            yield return Path.Combine(casa, "AppData", "Roaming", "npm");
        }
        yield return "/usr/local/lib";
        yield return "/usr/lib";
    }

    private static (string Versione, string? Fallimento) ChiediVersione(string eseguibile, string casa)
    {
        try
        {
            Directory.CreateDirectory(casa);
            var info = new ProcessStartInfo(eseguibile)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var argomento in ArgomentiPrima()) info.ArgumentList.Add(argomento);
            info.ArgumentList.Add("--version");
            info.Environment["CODEX_HOME"] = casa;
            using var processo = Process.Start(info);
            if (processo is null) return ("", "il processo non è partito");
            var uscito = processo.StandardOutput.ReadToEndAsync();
            var errori = processo.StandardError.ReadToEndAsync();
            if (!processo.WaitForExit(20_000))
            {
                try { processo.Kill(entireProcessTree: true); } catch { }
                return ("", "non ha risposto entro 20 secondi");
            }
            var testo = (uscito.Wait(5_000) ? uscito.Result : "");
            var errore = (errori.Wait(5_000) ? errori.Result : "");
            if (processo.ExitCode != 0) return ("", $"uscito con {processo.ExitCode}: {Prima(errore)}");

            // «codex-cli 0.155.1»: si prende il numero e basta, che poi va confrontato.
            var pezzi = testo.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return (pezzi.Length > 0 ? pezzi[^1] : testo.Trim(), null);
        }
        catch (Exception e)
        {
            return ("", e.GetBaseException().Message);
        }
    }

    private static string Prima(string t)
    {
        var pulito = ClienteAppServer.Ripulisci(t.Trim().ReplaceLineEndings(" "));
        return pulito.Length > 200 ? pulito[..200] + "…" : pulito;
    }

    /// <summary>L'unica versione su cui il comportamento è stato verificato riga per riga.</summary>
    public static bool Qualificata(string versione) => versione == VersioneQualificata;
}
