using System.Net.NetworkInformation;

namespace Quaravia.Tunnel;

/// <summary>Le opzioni del modo «Rete».</summary>
/// <param name="Info">Le informazioni sulla rete.</param>
/// <param name="ApriScheda">Apre la scheda di livello 2, dato un indirizzo MAC.</param>
/// <param name="Regole">Le regole della rete.</param>
public sealed record OpzioniRete(InfoRete Info, Func<PhysicalAddress, ISchedaLivello2> ApriScheda, RegoleRete Regole)
{
    /// <summary>L'intervallo dei contatori.</summary>
    public TimeSpan IntervalloContatori { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>La lunghezza della coda verso il tecnico.</summary>
    public int CodaVersoTecnico { get; init; } = 256;
}
