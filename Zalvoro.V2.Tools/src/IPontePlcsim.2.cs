/*
 * Runs an untyped request asynchronously with a millisecond timeout, a directoryProva path and a
 * cancellation token, returning JSON.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Zalvoro.V2.Tools;

public interface IPontePlcsim
{
    Task<JsonElement> EseguiAsync(object richiesta, int timeoutMs, string directoryProva, CancellationToken ct);
}
