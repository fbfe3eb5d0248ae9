/*
 * Defines a bridge contract: run a request with a timeout inside a test directory, with optional
 * cleanup.
 */
using System.Text.Json;

namespace Zalvoro.V2.Tools;
public interface IPontePlcsim
{
    Task<JsonElement> EseguiAsync(object richiesta, int timeoutMs, string directoryProva, CancellationToken ct);

    /// <summary>
    /// The default implementation completes at once with null, so implementers may omit cleanup.
    /// </summary>
    Task<JsonElement?> PulisciAsync(string directoryProva, CancellationToken ct)
        => Task.FromResult<JsonElement?>(null);
}
