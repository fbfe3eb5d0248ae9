/*
 * Declares the result of a controller write, which pairs the requested value with a read-back
 * sample, and the observed CPU run/stop state. It also declares a wrapper that forwards protocol,
 * endpoint, connection and read calls to an inner reader unchanged.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Drivers;

/// <summary>Esito di una scrittura su PLC, con la rilettura di verifica.</summary>
public sealed record PlcWriteOutcome(
    string Address,
    PlcDataType DataType,
    object? RequestedValue,
    bool Accepted,
    DateTimeOffset SentAt,
    PlcSample ReadBack,
    string? Error = null
);

/// <summary>Stato di run/stop della CPU raggiungibile.</summary>
public sealed record PlcCpuState(
    string Protocol,
    string Endpoint,
    string OperatingState,
    bool IsConnected,
    bool CanControlRunStop,
    DateTimeOffset ObservedAt,
    string? LimitationReason = null,
    string? Error = null
);

/// <summary>
/// Decoratore di <see cref="IPlcReader"/> che inoltra al driver interno soltanto
/// la connessione e le letture.
/// </summary>
public sealed class SoloLettura(IPlcReader interno) : IPlcReader
{
    /// <summary>
    /// Each member delegates straight to the inner reader, so connection state and samples are
    /// exactly those of the wrapped driver.
    /// </summary>
    public string Protocol => interno.Protocol;
    public bool IsConnected => interno.IsConnected;
    public string Endpoint => interno.Endpoint;
    public Task<bool> ConnectAsync(CancellationToken ct = default) => interno.ConnectAsync(ct);
    public void Disconnect() => interno.Disconnect();
    public Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default) => interno.ReadAsync(address, dataType, ct);
    public Task<IReadOnlyList<PlcSample>> ReadManyAsync(IReadOnlyList<(string, PlcDataType)> items, CancellationToken ct = default) => interno.ReadManyAsync(items, ct);
    /// <summary>
    /// Dispose is empty, so disposing the wrapper leaves the inner reader and its connection
    /// untouched.
    /// </summary>
    public void Dispose() { }
}
