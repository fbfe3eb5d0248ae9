/*
 * Splits controller access into a reader, which connects to one endpoint and reads single or
 * batched typed addresses, and a controller, which adds typed writes and reading or switching the
 * CPU run state.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Disposable, so whoever creates a reader owns it and must dispose it.
/// </summary>
public interface IPlcReader : IDisposable
{
    string Protocol { get; }
    bool IsConnected { get; }
    string Endpoint { get; }

    Task<bool> ConnectAsync(CancellationToken ct = default);
    void Disconnect();

    Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default);
    Task<IReadOnlyList<PlcSample>> ReadManyAsync(IReadOnlyList<(string Address, PlcDataType DataType)> items,
                                                 CancellationToken ct = default);
}

public interface IPlcController : IPlcReader
{
    Task<PlcWriteOutcome> WriteAsync(string address, PlcDataType dataType, object value, CancellationToken ct = default);
    Task<PlcCpuState> ReadCpuStateAsync(CancellationToken ct = default);
    /// <summary>true = RUN, false = STOP.</summary>
    Task<PlcCpuState> SetCpuModeAsync(bool run, CancellationToken ct = default);
}
