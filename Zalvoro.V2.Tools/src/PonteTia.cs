/*
 * Finds the separate TIA Portal bridge executable, runs it once with "--versioni" to list the
 * installed TIA Portal versions, and keeps the outcome. Stato builds the result lazily under a
 * lock and keeps it until Dimentica clears it; CeUnTiaVero and VersioniInstallate only read that
 * kept result. Interroga first calls Cerca to pick the executable path, then Versioni to start the
 * process and parse its output. Every failure becomes a not-ready EsitoPonte carrying a message
 * for the user.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace Zalvoro.V2.Tools;

/// <summary>Il ponte verso il TIA Portal: un eseguibile .NET Framework 4.8 a parte, accanto a Zalvoro (Zalvoro.V2.Tia.Ponte).</summary>
public static class PonteTia
{
    public const string NomeEseguibile = "Zalvoro.Tia.Ponte.exe";
    public const string VariabileAmbiente = "ZALVORO_PONTE_TIA";

    private static readonly object Serratura = new();
    private static EsitoPonte? _esito;

    public static EsitoPonte Stato()
    {
        // The first caller runs Interroga while holding the lock, so concurrent callers wait, up
        // to the 15-second process timeout, instead of launching the bridge twice. A not-ready
        // result is cached too, until Dimentica is called.
        lock (Serratura) return _esito ?? (_esito = Interroga());
    }

    /// <summary>Il ponte c'è: se restituisce falso le funzioni verso TIA Portal non sono offerte.</summary>
    public static bool CeUnTiaVero(out string percorsoPonte)
    {
        EsitoPonte esito = Stato();
        percorsoPonte = esito.PercorsoPonte;
        return esito.Pronto;
    }

    public static IReadOnlyList<string> VersioniInstallate() => Stato().Versioni;

    /// <summary>Dimentica l'esito: il prossimo controllo interroga di nuovo il ponte.</summary>
    public static void Dimentica()
    {
        lock (Serratura) _esito = null;
    }

    private static EsitoPonte Interroga()
    {
        string? percorso = Cerca();
        if (percorso is null)
            return new(false, "", [], "Il ponte verso TIA non è installato accanto a Zalvoro. Reinstalla Zalvoro: senza di esso l'applicazione non può parlare con il TIA Portal di questa macchina.");

        (IReadOnlyList<string> versioni, string? errore) = Versioni(percorso);
        if (errore is not null)
            return new(false, percorso, [], "Il ponte verso TIA non parte (" + errore + "). Di solito manca il .NET Framework 4.8, che però è dentro Windows 10 1903 e Windows 11: se questo PC ha TIA Portal, dovrebbe esserci.");
        if (versioni.Count == 0)
            return new(false, percorso, [], "Su questa macchina non c'è nessuna installazione di TIA Portal con Openness. Zalvoro non può collegarsi a un TIA che non c'è.");

        return new(true, percorso, versioni, "");
    }

    /// <summary>A cosa serve un percorso scritto a mano nell'ambiente: se non è un file, l'ambiente vince e il ripiego non si tenta.</summary>
    private static string? Cerca()
    {
        // A non-blank variable overrides everything else. If it names no existing file, the search
        // ends with null and the fallback candidates are not tried.
        string? dichiarato = Environment.GetEnvironmentVariable(VariabileAmbiente);
        if (!string.IsNullOrWhiteSpace(dichiarato))
            return File.Exists(dichiarato) ? dichiarato : null;

        string cartella = AppContext.BaseDirectory;
        // Candidates are checked in order and the first existing file wins: the "tia" subfolder of
        // the application folder, then the application folder itself, then the repository build
        // outputs, Release before Debug.
        List<string> candidati =
        [
            Path.Combine(cartella, "tia", NomeEseguibile),
            Path.Combine(cartella, NomeEseguibile)
        ];
        string? radice = Radice(cartella);
        if (radice is not null)
            foreach (string configurazione in new[] { "Release", "Debug" })
                candidati.Add(Path.Combine(new[] { radice, "src", "Zalvoro.V2.Tia.Ponte", "bin", configurazione, "net48", NomeEseguibile }));
        return candidati.FirstOrDefault(File.Exists);
    }

    /// <summary>La radice del repository: quella con Directory.Build.props.</summary>
    internal static string? Radice(string da)
    {
        // Walks from the start folder up through its parents and stops at the first one containing
        // Directory.Build.props. It returns null after passing the filesystem root.
        for (DirectoryInfo? cartella = new(da); cartella is not null; cartella = cartella.Parent)
            if (File.Exists(Path.Combine(cartella.FullName, "Directory.Build.props")))
                return cartella.FullName;
        return null;
    }

    /// <summary>Le versioni elencate dal ponte: con il motivo, se il ponte non parte.</summary>
    private static (IReadOnlyList<string> Versioni, string? Errore) Versioni(string ponte)
    {
        try
        {
            ProcessStartInfo avvio = new(ponte, "--versioni")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using Process? processo = Process.Start(avvio);
            if (processo is null) return ([], "il processo non è partito");

            // Both streams are read asynchronously before waiting, so a bridge that fills one pipe
            // buffer cannot stall while WaitForExit runs.
            Task<string> lettoUscita = processo.StandardOutput.ReadToEndAsync();
            Task<string> lettoErrori = processo.StandardError.ReadToEndAsync();
            if (!processo.WaitForExit(15000))
            {
                // Kill(true) also ends child processes. Its exceptions are swallowed because the
                // process may already have exited.
                try { processo.Kill(true); } catch { }
                return ([], "non ha risposto entro 15 secondi");
            }
            string uscita = lettoUscita.Result;
            string errori = lettoErrori.Result;
            if (processo.ExitCode != 0) return ([], $"uscito con {processo.ExitCode}: {Primo(errori)}");

            // Each non-empty trimmed line contributes only the text before its first tab; for
            // example, "V18\tsomething" yields "V18". A line whose first field is empty is
            // dropped.
            return (uscita
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(r => r.Split('\t')[0])
                .Where(v => v.Length > 0).ToList(), null);
        }
        catch (Exception e)
        {
            // GetBaseException reports the innermost exception's message rather than a wrapper's.
            return ([], e.GetBaseException().Message);
        }
    }

    private static string Primo(string testo)
    {
        string r = testo.Trim().ReplaceLineEndings(" ");
        // Example: 250 characters of stderr become the first 200 characters followed by "…".
        return r.Length > 200 ? r[..200] + "…" : r;
    }
}
