/*
 * Starts bridge and stub processes from build output found relative to the repository root, and
 * talks to them one JSON line at a time. Uscita builds paths as
 * root/project/bin/configuration/framework/file and asserts each file exists. Avvia redirects all
 * three streams. Domanda writes a request and parses the next output line, and Chiudi closes input
 * and returns the exit code.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Zalvoro.Ponti.Tests;

/// <summary>Avvia i ponti e i sostituti come processi separati: net48 con mono, net10.0 con dotnet.</summary>
internal static class Processi
{
    public static string Radice
    {
        get
        {
            // Walks up from the test output folder until it finds a directory containing
            // Directory.Build.props.
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "Directory.Build.props"))) return d.FullName;
            throw new InvalidOperationException("Radice del repository non trovata.");
        }
    }

    /// <summary>Debug o Release, come il progetto di prova.</summary>
    private static string Configurazione
    {
        get
        {
            // For ".../bin/Release/net10.0/" the segment after the last "bin" is "Release". If
            // there is no "bin" or nothing follows it, the result is "Debug".
            var parti = AppContext.BaseDirectory.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            var i = Array.LastIndexOf(parti, "bin");
            return i >= 0 && i + 1 < parti.Length ? parti[i + 1] : "Debug";
        }
    }

    public static string Uscita(string progetto, string tfm, string file)
    {
        var p = Path.Combine(Radice, progetto, "bin", Configurazione, tfm, file);
        Assert.True(File.Exists(p), "Manca " + p + ": compilare la soluzione.");
        return p;
    }

    /// <summary>
    /// Each call makes a new unique folder. Nothing here deletes it.
    /// </summary>
    public static string Temporanea() => Directory.CreateTempSubdirectory("zalvoro-ponti-").FullName;

    public static Process Avvia(string file, string argomenti, string cartella, IDictionary<string, string>? ambiente = null)
    {
        var avvio = new ProcessStartInfo(file, argomenti)
        {
            WorkingDirectory = cartella,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = new UTF8Encoding(false),
        };
        // Entries are added on top of the inherited environment and override any variable with the
        // same name.
        foreach (var v in ambiente ?? new Dictionary<string, string>()) avvio.Environment[v.Key] = v.Value;
        return Process.Start(avvio) ?? throw new InvalidOperationException("Processo non avviato: " + file);
    }

    public static string Riga(Process p)
    {
        // Waits up to 60 seconds and throws TimeoutException if no line arrives.
        var riga = p.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
        // Null means the process closed its output, so its error stream is included in the
        // exception.
        return riga ?? throw new InvalidOperationException("Il processo ha chiuso l'uscita. Errori: " + p.StandardError.ReadToEnd());
    }

    /// <summary>Una richiesta e la sua risposta su una riga, che deve essere JSON leggibile.</summary>
    public static JsonElement Domanda(Process p, object richiesta)
    {
        p.StandardInput.WriteLine(JsonSerializer.Serialize(richiesta));
        p.StandardInput.Flush();
        // Clone keeps the element usable after its JsonDocument is gone.
        return JsonDocument.Parse(Riga(p)).RootElement.Clone();
    }

    public static int Chiudi(Process p)
    {
        // Closing input marks the end of requests, and the bridges are expected to exit then.
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(60000), "Il processo non termina.");
        return p.ExitCode;
    }

    public static bool Ok(JsonElement r) => r.GetProperty("ok").GetBoolean();
}
