/*
 * Contract for listing TAP adapters and present networks, getting an ISchedaTap by name, and
 * setting or removing addresses with a prefix length on a named adapter.
 */
namespace Quaravia.Tunnel;

using System.Net;

public interface IStrumentiReteTecnico
{
    bool HaIPrivilegi { get; }

    IReadOnlyList<string> SchedeTap();

    ISchedaTap Tap(string nome);

    IReadOnlyList<RetePresente> RetiPresenti();

    void ImpostaIndirizzo(string scheda, IPAddress indirizzo, int prefisso);

    void TogliIndirizzo(string scheda, IPAddress indirizzo);
}
