/*
 * Contract for a PLC connection: it connects, reads one address or a batch as typed PlcSample
 * values, disconnects, and is disposable.
 */
namespace Zalvoro.V2.Drivers;

public interface IPlcReader : IDisposable
{
    string Protocol { get; }

    bool IsConnected { get; }

    string Endpoint { get; }

    Task<bool> ConnectAsync(CancellationToken ct = default);

    void Disconnect();

    Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default);

    Task<IReadOnlyList<PlcSample>> ReadManyAsync(IReadOnlyList<(string Address, PlcDataType DataType)> items, CancellationToken ct = default);
}
