/*
 * Contract for listing present networks and for adding or removing single IP addresses, with a
 * flag that reports privileges.
 */
namespace Quaravia.Tunnel;

using System.Net;

public interface IConfiguratoreIndirizzi
{
    bool HaIPrivilegi { get; }

    string SchedaDedicata { get; }

    IReadOnlyList<RetePresente> RetiPresenti();

    void Aggiungi(IPAddress indirizzo);

    void Togli(IPAddress indirizzo);
}
