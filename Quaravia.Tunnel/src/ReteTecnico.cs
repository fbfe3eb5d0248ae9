using System.Net;
using System.Net.Sockets;

namespace Quaravia.Tunnel;

/// <summary>
/// Le regole dell'indirizzo con cui il PC del tecnico compare nella rete dell'impianto: le guarda il
/// tecnico prima di darselo sulla sua scheda, e la postazione quando il tecnico lo annuncia.
/// </summary>
public static class ReteTecnico
{
    /// <summary>
    /// Perche' <paramref name="ip"/> non va bene come indirizzo del tecnico nella rete <paramref name="info"/>;
    /// <c>null</c> se va bene. <paramref name="presenti"/> sono gli indirizzi gia' sulle schede del PC del
    /// tecnico: quelli di <paramref name="scheda"/>, la scheda del tunnel, non contano.
    /// </summary>
    public static string? PercheIndirizzoNo(IPAddress ip, InfoRete info, IReadOnlyList<RetePresente> presenti, string scheda)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily != AddressFamily.InterNetwork) return $"{ip} non e' un indirizzo IPv4";
        var n = Ethernet.InNumero(ip);
        var rete = new ReteIPv4(Ethernet.InNumero(info.IndirizzoPostazione), info.Prefisso);
        if (n == 0 || IPAddress.IsLoopback(ip) || (n >> 28) >= 0xE)
            return $"{ip} non e' un indirizzo che un apparato puo' avere (zero, loopback, multicast o riservato)";
        if (!rete.Contiene(n)) return $"{ip} non e' nella rete dell'impianto {rete}";
        if (info.Prefisso < 31)
        {
            if ((n & ~rete.Maschera) == 0) return $"{ip} e' l'indirizzo della rete {rete}, non di un apparato";
            if ((n | rete.Maschera) == uint.MaxValue) return $"{ip} e' il broadcast della rete {rete}";
        }
        if (n == Ethernet.InNumero(info.IndirizzoPostazione)) return $"{ip} e' l'indirizzo della postazione stessa";
        foreach (var p in presenti)
        {
            if (string.Equals(p.Scheda, scheda, StringComparison.OrdinalIgnoreCase)) continue;
            var a = p.Indirizzo.IsIPv4MappedToIPv6 ? p.Indirizzo.MapToIPv4() : p.Indirizzo;
            if (a.AddressFamily != AddressFamily.InterNetwork) continue;
            var altra = new ReteIPv4(Ethernet.InNumero(a), p.Prefisso);
            var piuLarga = Math.Min(p.Prefisso, info.Prefisso);
            if (new ReteIPv4(altra.Rete, piuLarga).Contiene(rete.Rete))
                return $"la scheda «{p.Scheda}» di questo PC e' gia' nella rete {altra} ({a}), che si sovrappone a quella " +
                       $"dell'impianto {rete}: i pacchetti non saprebbero da che parte andare";
        }
        return null;
    }
}
