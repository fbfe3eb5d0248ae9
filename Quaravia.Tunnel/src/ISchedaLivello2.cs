/*
 * Contract for a named adapter with a MAC address: it is opened asynchronously, then reads frames,
 * possibly null, and writes them, all cancellable.
 */
namespace Quaravia.Tunnel;

using System.Net.NetworkInformation;

public interface ISchedaLivello2 : IAsyncDisposable
{
    string Nome { get; }

    PhysicalAddress Mac { get; }

    Task ApriAsync(CancellationToken ct);

    Task<byte[]?> LeggiTramaAsync(CancellationToken ct);

    Task ScriviTramaAsync(ReadOnlyMemory<byte> trama, CancellationToken ct);
}
