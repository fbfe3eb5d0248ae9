/*
 * Drives the PLC monitor and logger manager against a controller that keeps written values in a
 * dictionary. The test creates a watch table, connects and reads it together with the CPU state,
 * and makes an authorized write that must be confirmed on read-back. It also checks that a
 * cancelled pulse still restores the rest value. Both controller factories given to the manager
 * return the same instance, so every write is visible in Memoria.
 */
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools.Tests;

public class MonitorPlcTests
{
    // Un controllore in memoria: quello che si scrive si rilegge.
    private sealed class ControlloreInMemoria : IPlcController
    {
        /// <summary>
        /// Values keyed by address with case ignored; an address never written reads as false.
        /// </summary>
        public readonly Dictionary<string, object?> Memoria = new(StringComparer.OrdinalIgnoreCase);
        public string Protocol => "S7";
        public bool IsConnected { get; private set; }
        public string Endpoint => "memoria";
        public Task<bool> ConnectAsync(CancellationToken ct = default) { IsConnected = true; return Task.FromResult(true); }
        public void Disconnect() => IsConnected = false;
        public void Dispose() { }
        /// <summary>
        /// A missing key and a stored null both yield false, and quality is always Good.
        /// </summary>
        public Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default) =>
            Task.FromResult(new PlcSample(address, dataType, Memoria.GetValueOrDefault(address) ?? false, SampleQuality.Good, DateTimeOffset.UtcNow));
        public async Task<IReadOnlyList<PlcSample>> ReadManyAsync(IReadOnlyList<(string Address, PlcDataType DataType)> items, CancellationToken ct = default)
        {
            var fuori = new List<PlcSample>();
            foreach (var (a, t) in items) fuori.Add(await ReadAsync(a, t, ct));
            return fuori;
        }
        public async Task<PlcWriteOutcome> WriteAsync(string address, PlcDataType dataType, object value, CancellationToken ct = default)
        {
            Memoria[address] = value;
            // The outcome carries a fresh read of the same address, so a written value always
            // reads back equal.
            return new PlcWriteOutcome(address, dataType, value, true, DateTimeOffset.UtcNow, await ReadAsync(address, dataType, ct));
        }
        public Task<PlcCpuState> ReadCpuStateAsync(CancellationToken ct = default) =>
            Task.FromResult(new PlcCpuState("S7", Endpoint, "RUN", true, true, DateTimeOffset.UtcNow));
        /// <summary>
        /// Changing mode has no effect here; the state returned is always RUN.
        /// </summary>
        public Task<PlcCpuState> SetCpuModeAsync(bool run, CancellationToken ct = default) => ReadCpuStateAsync(ct);
    }

    [Fact]
    public async Task Tabella_in_lettura_dal_vivo_e_scrittura_autorizzata_riletta()
    {
        using var p = new ProgettoDiProva();
        var plc = new ControlloreInMemoria();
        plc.Memoria["M0.0"] = true;
        var cfg = new ConfigurazionePlc("S7", "S7-1500", "127.0.0.1", 102, 0, 1);
        // The TIA environment is absent and PontePlcsim gets a path that does not exist, while
        // both factory lambdas return plc.
        using var banco = new GestoreMonitorLoggerPlc(_ => p.Progetto, _ => cfg, (_, _) => plc, (_, _) => plc, _ => null,
            _ => new AmbienteTiaAssente("nessun TIA in questa prova."), new PontePlcsim("/percorso/inesistente"), _ => { }, new Orologio());
        var tabella = new PlcTabellaMonitorTool(banco);

        // The table must exist before connetti, which then reads its single entry, Marcia at M0.0.
        var crea = await p.Esegui(tabella, new { azione = "crea_tabella", nome = "Prova", voci = new[] { new { simbolo = "Marcia", indirizzo = "M0.0", tipo = "Bool" } } });
        Assert.True(crea.Ok, crea.Error);
        var stato = await p.Esegui(tabella, new { azione = "connetti" });
        Assert.True(stato.Ok, stato.Error);
        Assert.Contains("Marcia", stato.ResultJson);
        Assert.Contains("RUN", stato.ResultJson);

        // valore is passed as the text true with tipo Bool, and motivo supplies the reason for the
        // write.
        var scrivi = await p.Esegui(new PlcScriviIndirizzoTool(banco), new { indirizzo = "M0.1", tipo = "Bool", valore = "true", motivo = "prova del banco" });
        Assert.True(scrivi.Ok, scrivi.Error);
        Assert.Equal(true, plc.Memoria["M0.1"]);
        Assert.True(ProgettoDiProva.Json(scrivi).GetProperty("confermataInRilettura").GetBoolean(), scrivi.ResultJson);

        // Un impulso annullato durante l'attesa torna comunque al valore di riposo.
        using var annulla = new CancellationTokenSource(300);
        // The method is called directly with a duration argument of 5000 and a token cancelled
        // after 300 ms, so the wait is cut short and an OperationCanceledException is expected.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => banco.ScriviAutorizzataAsync(
            p.Progetto, null, "M0.2", "Bool", "true", 5000, null, "prova", "impulso annullato", annulla.Token));
        // Despite the cancellation, M0.2 holds false, the rest value written after the interrupted
        // pulse.
        Assert.Equal(false, plc.Memoria["M0.2"]);
    }
}
