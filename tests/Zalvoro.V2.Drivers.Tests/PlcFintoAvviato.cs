/*
 * Runs the PLC stub as a child dotnet process, once for the whole "PlcFinto" test collection,
 * reads its ports from its first output line, and kills it on disposal.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Drivers.Tests;

/// <summary>
/// Il PLC sostituto (stubs/PlcFinto) avviato per le prove su 127.0.0.1, con le porte scelte dal sistema.
/// </summary>
public sealed class PlcFintoAvviato : IDisposable
{
    private readonly Process _processo;

    public PlcFintoAvviato()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "PlcFinto.dll");
        var avvio = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // Port 0 for each protocol lets the system choose free ports, which the stub then prints.
        foreach (var a in new[] { dll, "--s7", "0", "--modbus", "0", "--opcua", "0", "--eip", "0" }) avvio.ArgumentList.Add(a);
        _processo = Process.Start(avvio)!;
        var riga = _processo.StandardOutput.ReadLine() ?? throw new InvalidOperationException("PlcFinto non è partito.");
        // Each name=number pair becomes an entry: "modbus=50210" gives Porte["modbus"] = 50210.
        // DriverTests looks up s7, modbus, opcua and eip.
        Porte = Regex.Matches(riga, @"(\w+)=(\d+)").ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));
    }

    public IReadOnlyDictionary<string, int> Porte { get; }

    /// <summary>L'indirizzo del PLC sostituto: l'impostazione ZALVORO_PLC_FINTO_HOST, altrimenti 127.0.0.1 dove ascolta.</summary>
    public string Host { get; } = Environment.GetEnvironmentVariable("ZALVORO_PLC_FINTO_HOST") is { Length: > 0 } h ? h : "127.0.0.1";

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the process has already exited. That case is
        // ignored so the handle is still disposed.
        try { _processo.Kill(); _processo.WaitForExit(5000); } catch (InvalidOperationException) { }
        _processo.Dispose();
    }
}

[CollectionDefinition("PlcFinto")]
public sealed class CollezionePlcFinto : ICollectionFixture<PlcFintoAvviato>
{
}
