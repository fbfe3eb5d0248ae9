/*
 * Extends ISchedaLivello2 with a connected state that can be read and set asynchronously.
 */
namespace Quaravia.Tunnel;

public interface ISchedaTap : ISchedaLivello2
{
    bool Collegata { get; }

    Task ImpostaCollegataAsync(bool collegata, CancellationToken ct);
}
