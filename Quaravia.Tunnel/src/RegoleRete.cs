namespace Quaravia.Tunnel;

/// <summary>
/// Le regole del traffico, scelte dall'amministratore e non dal tecnico: limiti verso l'impianto ed
/// elenchi dei MAC e degli IP ammessi.
/// </summary>
public sealed record RegoleRete
{
    /// <summary>Un computer scaricato non può saturare la rete dell'impianto: il predefinito è abbondante.</summary>
    public const int TrameAlSecondoPredefinite = 1_000;

    /// <summary>...e più di un megabyte al secondo non lo porta quasi mai (8 megabit al secondo).</summary>
    public const long ByteAlSecondoPredefiniti = 1_000_000;

    /// <summary>Il limite verso l'impianto, in trame al secondo.</summary>
    public int TrameAlSecondo { get; init; } = TrameAlSecondoPredefinite;
    public long ByteAlSecondo { get; init; } = ByteAlSecondoPredefiniti;

    /// <summary>I MAC e le reti IPv4 ammessi: un elenco vuoto non limita nulla.</summary>
    public IReadOnlyList<byte[]> MacAmmessi { get; init; } = [];
    public IReadOnlyList<ReteIPv4> IpAmmessi { get; init; } = [];

    public bool ConElencoMac => MacAmmessi is { Count: > 0 };
    public bool ConElencoIp => IpAmmessi is { Count: > 0 };

    public string Descrizione()
    {
        var testo = $"al massimo {TrameAlSecondo} trame e {ByteAlSecondo} byte al secondo verso l'impianto";
        if (ConElencoMac)
        {
            testo += "; solo i MAC " + string.Join(", ", MacAmmessi.Select(m => Ethernet.Mac(m)));
        }

        if (ConElencoIp)
        {
            testo += "; solo gli IP " + string.Join(", ", IpAmmessi);
        }

        return testo;
    }
}
