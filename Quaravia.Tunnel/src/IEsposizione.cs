/*
 * Asynchronously disposable contract that opens a TcpListener for a Bersaglio, with cancellation.
 */
namespace Quaravia.Tunnel;

using System.Net.Sockets;

public interface IEsposizione : IAsyncDisposable
{
    string Descrizione { get; }

    Task<TcpListener> ApriAsync(Bersaglio bersaglio, CancellationToken ct);
}
