/*
 * Passes every reader member unchanged to the wrapped reader, so callers see only the IPlcReader
 * surface and not the concrete driver.
 */
namespace Zalvoro.V2.Drivers;

/// <summary>
/// Facciata a sola lettura di un driver: non espone il percorso di scrittura.
/// </summary>
public sealed class SoloLettura : IPlcReader, IDisposable
{
    private IPlcReader interno;
    public SoloLettura(IPlcReader interno) => this.interno = interno;
    public string Protocol => interno.Protocol;
    public bool IsConnected => interno.IsConnected;
    public string Endpoint => interno.Endpoint;
    public Task<bool> ConnectAsync(CancellationToken ct = default) => interno.ConnectAsync(ct);
    /// <summary>
    /// ConnectAsync and Disconnect act on the wrapped driver itself, so they change the connection
    /// state seen by every other holder of that driver.
    /// </summary>
    public void Disconnect() => interno.Disconnect();
    public Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default)
        => interno.ReadAsync(address, dataType, ct);
    public Task<IReadOnlyList<PlcSample>> ReadManyAsync(
        IReadOnlyList<(string Address, PlcDataType Type)> items, CancellationToken ct = default)
        => interno.ReadManyAsync(items, ct);
    public void Dispose() { /* non possiede il lifetime del driver che avvolge */ }
}
