/*
 * Declares the service mode together with the contracts for starting a local AI process and for
 * checking, port-querying, stopping and disposing a running one.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

public enum ModalitaServizio { Postazione, Portale }

public interface IAiLocaleProcessi
{
    Task<IAiLocaleProcesso> AvviaAsync(AvvioProcessoAiLocale avvio, CancellationToken ct);
}

public interface IAiLocaleProcesso : IAsyncDisposable
{
    bool Terminato { get; }
    bool ProprietarioPorta(int porta);
    Task FermaAsync(CancellationToken ct);
}
