using System.Diagnostics;
using System.Text;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Esito di un tentativo di collegarsi a un progetto Logix per mezzo dell'SDK di
/// Rockwell.
///
/// Distingue da subito due cose che chi interroga non deve confondere: «questa
/// macchina non ha il ponte» e «il ponte c'è, e legge». L'agente deve poter dire la
/// verità su cosa sa e su cosa non sa.
/// </summary>
public sealed record EsitoPonteLogix(
    bool Pronto,
    string PercorsoPonte,
    string Cliente,
    string Motivo)
{
    /// <summary>Il ponte non c'è, o non risponde.</summary>
    public static EsitoPonteLogix Assente(string motivo) => new(false, "", "", motivo);
}

/// <summary>
/// Raggiunge il progetto Logix attraverso <c>Zalvoro.Logix.Ponte.exe</c>.
///
/// Il ponte è un processo separato, avviato a richiesta, che parla con l'SDK di
/// Rockwell al posto di questo processo.
/// </summary>
public static class PonteLogix
{
    /// <summary>Nomi, nell'ordine in cui si cercano.</summary>
    public const string NomeEseguibile = "Zalvoro.Logix.Ponte.exe";
    public const string NomeDll = "Zalvoro.Logix.Ponte.dll";

    /// <summary>
    /// Variabile d'ambiente che ha la precedenza su ogni altra ricerca: su una
    /// macchina di verifica si indica qui dov'è, senza rifare l'installazione.
    /// </summary>
    public const string VariabileAmbiente = "ZALVORO_PONTE_LOGIX";

    private static readonly object Serratura = new();
    private static readonly Dictionary<string, EsitoPonteLogix> Esiti =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Se c'è un ponte utilizzabile, e se i client dell'SDK sono raggiungibili.
    ///
    /// Il risultato si ricorda per <b>cliente</b>: interrogarlo di nuovo
    /// costerebbe un processo in più a ogni lettura.
    /// </summary>
    public static EsitoPonteLogix Stato(string? cliente = null)
    {
        var chiave = cliente ?? "";
        lock (Serratura)
        {
            if (Esiti.TryGetValue(chiave, out var memorizzato))
                return memorizzato;
            var fatto = Interroga(cliente);
            Esiti[chiave] = fatto;
            return fatto;
        }
    }

    /// <summary>Dimentica la ricerca: per i test, o perché l'SDK è stato disinstallato.</summary>
    public static void Dimentica()
    {
        lock (Serratura) Esiti.Clear();
    }

    private static EsitoPonteLogix Interroga(string? cliente)
    {
        var ponte = Cerca();
        if (ponte is null)
            return new EsitoPonteLogix(false, "", "",
                $"Il ponte verso il Logix Designer SDK ({NomeEseguibile}) non e' "
                + "installato accanto a Zalvoro. Reinstalla Zalvoro.");
        try
        {
            using var p = Process.Start(Avvio(ponte,
                cliente is { Length: > 0 } ? ["--sdk", cliente] : ["--sdk"]))
                ?? throw new InvalidOperationException("il processo non e' partito");
            var fuori = p.StandardOutput.ReadToEndAsync();
            var errori = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(30000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return new EsitoPonteLogix(false, ponte, "",
                    "Il ponte verso il Logix Designer SDK non ha risposto entro 30 secondi.");
            }
            if (p.ExitCode != 0)
                return new EsitoPonteLogix(false, ponte, "", Primo(errori.Result,
                    "il ponte non ha trovato il client dell'SDK"));
            var riga = fuori.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries
                                                | StringSplitOptions.TrimEntries)
                                   .FirstOrDefault() ?? "";
            // <cliente>TAB<radice>: si prende il nome, che è ciò con cui si riapre.
            var cliente2 = riga.Split('\t')[0];
            return new EsitoPonteLogix(true, ponte, cliente2, "");
        }
        catch (Exception ex)
        {
            return new EsitoPonteLogix(false, ponte, "",
                $"Il ponte verso il Logix Designer SDK non parte ({ex.GetBaseException().Message}).");
        }
    }

    /// <summary>
    /// L'eseguibile del ponte, o la sua DLL: in quel caso si avvia attraverso
    /// l'host indicato da <c>DOTNET_HOST_PATH</c>, o il comando <c>dotnet</c>.
    /// </summary>
    public static System.Diagnostics.ProcessStartInfo Avvio(
        string ponte, IReadOnlyList<string>? argomenti = null)
    {
        ProcessStartInfo avvio;
        if (ponte.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            avvio = new ProcessStartInfo(
                Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { Length: > 0 } host
                    ? host : "dotnet");
            avvio.ArgumentList.Add(ponte);
        }
        else avvio = new ProcessStartInfo(ponte);
        foreach (var a in argomenti ?? [])
            avvio.ArgumentList.Add(a);
        avvio.RedirectStandardInput = true;
        avvio.RedirectStandardOutput = true;
        avvio.RedirectStandardError = true;
        avvio.UseShellExecute = false;
        avvio.CreateNoWindow = true;
        avvio.StandardOutputEncoding = new UTF8Encoding(false);
        avvio.StandardInputEncoding = new UTF8Encoding(false);
        return avvio;
    }

    /// <summary>
    /// Dove si cerca il ponte, in quest'ordine.
    ///
    /// L'installazione in <c>logix\</c> sotto Zalvoro è la via ufficiale. L'albero di
    /// sviluppo si guarda per ultimo (<c>Release</c>, poi <c>Debug</c>).
    /// </summary>
    public static string? Cerca()
    {
        var forzato = Environment.GetEnvironmentVariable(VariabileAmbiente);
        if (!string.IsNullOrWhiteSpace(forzato))
            return File.Exists(forzato) ? forzato : null;

        var base_ = AppContext.BaseDirectory;
        var candidati = new List<string>
        {
            Path.Combine(base_, "logix", NomeEseguibile),
            Path.Combine(base_, NomeEseguibile),
        };
        // Dal programma in esecuzione a salire fino alla radice del repository.
        // Si cerca soltanto a partire da un file di radice (il Directory.Build.props),
        // per non raccogliere un ponte a caso in qualunque albero risalito.
        var radice = Radice(base_);
        if (radice is not null)
            foreach (var configurazione in new[] { "Release", "Debug" })
            {
                var progetto = Path.Combine(radice, "src", "Zalvoro.V2.Logix.Ponte",
                    "bin", configurazione, "net10.0");
                candidati.Add(Path.Combine(progetto, NomeEseguibile));
                candidati.Add(Path.Combine(progetto, NomeDll));
            }
        return candidati.FirstOrDefault(File.Exists);
    }

    private static string? Radice(string da)
    {
        for (var dir = new DirectoryInfo(da); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Directory.Build.props")))
                return dir.FullName;
        return null;
    }

    private static string Primo(string testo, string altrimenti)
    {
        var t = testo.Trim().ReplaceLineEndings(" ");
        return t.Length == 0 ? altrimenti : t.Length > 600 ? t[..600] + "…" : t;
    }
}
