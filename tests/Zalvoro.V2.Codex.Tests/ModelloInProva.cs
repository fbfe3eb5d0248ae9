/*
 * Starts the ModelloFinto program as a child dotnet process on a free loopback port. The
 * constructor blocks until that server's /v1/models answers, so every test in the "Codex"
 * collection shares one running model server. RaccoltaCodex binds the fixture to that collection
 * and keeps the collection from running in parallel with others. Dispose kills the process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Zalvoro.V2.Codex.Tests;

/// <summary>
/// Il sostituto del server di modelli (stubs/ModelloFinto), avviato una volta per le prove su una porta libera di
/// 127.0.0.1 e fermato alla fine.
/// </summary>
public sealed class ModelloInProva : IDisposable
{
    private readonly Process _processo;

    public ModelloInProva()
    {
        // The build configuration comes from the "Configurazione" assembly metadata and picks the
        // matching bin/<configuration>/net10.0 folder of the stub.
        var configurazione = typeof(ModelloInProva).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "Configurazione").Value;
        var dll = Path.Combine(Radice(), "stubs", "ModelloFinto", "bin", configurazione!, "net10.0", "ModelloFinto.dll");
        var ascolto = new TcpListener(IPAddress.Loopback, 0);
        ascolto.Start();
        // Port 0 gets a free port from the system; the listener is released at once so the child
        // process can bind it.
        Porta = ((IPEndPoint)ascolto.LocalEndpoint).Port;
        ascolto.Stop();
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--porta", Porta.ToString() }) info.ArgumentList.Add(a);
        _processo = Process.Start(info)!;
        // Empty handlers plus BeginOutputReadLine and BeginErrorReadLine keep both redirected
        // pipes drained, so the child never blocks writing output.
        _processo.OutputDataReceived += (_, _) => { };
        _processo.ErrorDataReceived += (_, _) => { };
        _processo.BeginOutputReadLine();
        _processo.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls up to 100 times, 200 ms apart (about 20 seconds). Connection failures arrive
        // through .Result as AggregateException and are simply retried.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                if (http.GetAsync(Indirizzo + "/models").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) { }
            Thread.Sleep(200);
        }
        throw new InvalidOperationException("Il sostituto del modello non risponde: " + dll);
    }

    public int Porta { get; }

    /// <summary>La base OpenAI del sostituto, con «/v1».</summary>
    public string Indirizzo => $"http://127.0.0.1:{Porta}/v1";

    /// <summary>
    /// Walks up from the test output folder to the first directory containing
    /// Directory.Build.props, and throws if it reaches the top without finding one.
    /// </summary>
    public static string Radice()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d is not null && !File.Exists(Path.Combine(d.FullName, "Directory.Build.props"))) d = d.Parent;
        return d?.FullName ?? throw new InvalidOperationException("Radice del repository non trovata.");
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree; any exception, such as the process having
        // already exited, is ignored so disposal continues.
        try { _processo.Kill(true); } catch { }
        _processo.Dispose();
    }
}

[CollectionDefinition("Codex", DisableParallelization = true)]
public sealed class RaccoltaCodex : ICollectionFixture<ModelloInProva>;
