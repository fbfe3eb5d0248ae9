using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Quaravia.Tunnel;

/// <summary>
/// La lettura delle trame Ethernet che servono al tunnel: indirizzi, tipo (con al piu' un'etichetta
/// VLAN), ARP, IPv4 e il frame ID di PROFINET.
/// </summary>
public static class Ethernet
{
    private const ushort TipoIpv4 = 0x0800;
    private const ushort TipoArp = 0x0806;
    private const ushort TipoProfinet = 0x8892;
    private const ushort TpidVlan = 0x8100;
    private const ushort TpidQinQ = 0x88A8;
    private const ushort TpidVecchio = 0x9100;
    private const int Testata = 14;

    /// <summary>ff:ff:ff:ff:ff:ff.</summary>
    public static readonly byte[] Broadcast = [0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF];

    /// <summary>Il multicast di PROFINET DCP (identificazione e assegnazione di nomi e indirizzi).</summary>
    public static readonly byte[] MulticastDcp = [0x01, 0x0E, 0xCF, 0x00, 0x00, 0x00];

    /// <summary>Il multicast di LLDP (vicini sul cavo).</summary>
    public static readonly byte[] MulticastLldp = [0x01, 0x80, 0xC2, 0x00, 0x00, 0x0E];

    /// <summary>Il MAC in sei coppie esadecimali minuscole separate da due punti.</summary>
    public static string Mac(ReadOnlySpan<byte> mac)
    {
        var parti = new string[mac.Length];
        for (var i = 0; i < mac.Length; i++) parti[i] = mac[i].ToString("x2");
        return string.Join(':', parti);
    }

    public static string Mac(PhysicalAddress mac) => Mac(mac.GetAddressBytes());

    /// <summary>Sei byte, non di gruppo e non tutti a zero.</summary>
    public static bool MacUnicastValido(ReadOnlySpan<byte> mac)
        => mac.Length == 6 && !DiGruppo(mac) && mac.ContainsAnyExcept((byte)0);

    /// <summary>Un IPv4 dal suo numero in ordine di rete (il primo ottetto e' il piu' alto).</summary>
    public static IPAddress DaNumero(uint n)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, n);
        return new IPAddress(b);
    }

    /// <summary>Il numero di un IPv4 (anche scritto come IPv6 mappato).</summary>
    public static uint InNumero(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException($"{ip} non e' un indirizzo IPv4.", nameof(ip));
        return BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes());
    }

    /// <summary>
    /// Il tipo della trama e dove inizia il suo contenuto, saltata al piu' un'etichetta VLAN.
    /// Falso per una trama troppo corta o con due etichette.
    /// </summary>
    public static bool Tipo(ReadOnlySpan<byte> t, out ushort tipo, out int inizio)
    {
        tipo = 0;
        inizio = 0;
        if (t.Length < Testata) return false;
        var primo = BinaryPrimitives.ReadUInt16BigEndian(t[12..]);
        if (!EEtichetta(primo))
        {
            tipo = primo;
            inizio = Testata;
            return true;
        }
        if (t.Length < Testata + 4) return false;
        var interno = BinaryPrimitives.ReadUInt16BigEndian(t[16..]);
        if (EEtichetta(interno)) return false;
        tipo = interno;
        inizio = Testata + 4;
        return true;
    }

    public static ReadOnlySpan<byte> Destinazione(ReadOnlySpan<byte> t) => t.Length < 6 ? [] : t[..6];

    public static ReadOnlySpan<byte> Sorgente(ReadOnlySpan<byte> t) => t.Length < 12 ? [] : t[6..12];

    /// <summary>Il MAC del mittente scritto dentro un ARP; vuoto se la trama non e' un ARP leggibile.</summary>
    public static ReadOnlySpan<byte> MacMittenteArp(ReadOnlySpan<byte> t)
    {
        if (!Arp(t, out _, out _, out _)) return [];
        Tipo(t, out _, out var inizio);
        return t.Slice(inizio + 8, 6);
    }

    /// <summary>Un ARP Ethernet/IPv4: l'operazione e gli indirizzi IPv4 del mittente e del destinatario.</summary>
    public static bool Arp(ReadOnlySpan<byte> t, out ushort operazione, out uint mittente, out uint destinazione)
    {
        operazione = 0;
        mittente = 0;
        destinazione = 0;
        if (!Tipo(t, out var tipo, out var inizio) || tipo != TipoArp || t.Length < inizio + 28) return false;
        var a = t[inizio..];
        if (BinaryPrimitives.ReadUInt16BigEndian(a) != 1 || BinaryPrimitives.ReadUInt16BigEndian(a[2..]) != TipoIpv4
            || a[4] != 6 || a[5] != 4) return false;
        operazione = BinaryPrimitives.ReadUInt16BigEndian(a[6..]);
        mittente = BinaryPrimitives.ReadUInt32BigEndian(a[14..]);
        destinazione = BinaryPrimitives.ReadUInt32BigEndian(a[24..]);
        return true;
    }

    /// <summary>Un IPv4 con la testata intera: sorgente e destinazione.</summary>
    public static bool IPv4(ReadOnlySpan<byte> t, out uint sorgente, out uint destinazione)
    {
        sorgente = 0;
        destinazione = 0;
        if (!Tipo(t, out var tipo, out var inizio) || tipo != TipoIpv4 || t.Length < inizio + 20) return false;
        var p = t[inizio..];
        var lunghezzaTestata = (p[0] & 0x0F) * 4;
        if (p[0] >> 4 != 4 || lunghezzaTestata < 20 || p.Length < lunghezzaTestata) return false;
        sorgente = BinaryPrimitives.ReadUInt32BigEndian(p[12..]);
        destinazione = BinaryPrimitives.ReadUInt32BigEndian(p[16..]);
        return true;
    }

    /// <summary>La prima etichetta VLAN della trama, se c'e': il suo TPID e il VID.</summary>
    public static bool Etichetta(ReadOnlySpan<byte> t, out ushort tpid, out ushort vid)
    {
        tpid = 0;
        vid = 0;
        if (t.Length < Testata + 4) return false;
        var primo = BinaryPrimitives.ReadUInt16BigEndian(t[12..]);
        if (!EEtichetta(primo)) return false;
        tpid = primo;
        vid = (ushort)(BinaryPrimitives.ReadUInt16BigEndian(t[14..]) & 0x0FFF);
        return true;
    }

    /// <summary>Un indirizzo di gruppo (multicast o broadcast): il bit piu' basso del primo byte.</summary>
    public static bool DiGruppo(ReadOnlySpan<byte> mac) => mac.Length > 0 && (mac[0] & 1) == 1;

    /// <summary>I soli gruppi che il tunnel lascia passare: broadcast, DCP e LLDP.</summary>
    public static bool GruppoAmmesso(ReadOnlySpan<byte> mac)
        => mac.SequenceEqual(Broadcast) || mac.SequenceEqual(MulticastDcp) || mac.SequenceEqual(MulticastLldp);

    /// <summary>Il frame ID di una trama PROFINET (tipo 0x8892) che ne ha uno.</summary>
    public static bool FrameIdProfinet(ReadOnlySpan<byte> t, out ushort frameId)
    {
        frameId = 0;
        if (!Tipo(t, out var tipo, out var inizio) || tipo != TipoProfinet || t.Length < inizio + 2) return false;
        frameId = BinaryPrimitives.ReadUInt16BigEndian(t[inizio..]);
        return true;
    }

    /// <summary>I frame ID del DCP: 0xFEFC-0xFEFF (hello, get/set, identify e sua risposta).</summary>
    public static bool FrameIdDcp(ushort frameId) => frameId is >= 0xFEFC and <= 0xFEFF;

    private static bool EEtichetta(ushort tipo) => tipo is TpidVlan or TpidQinQ or TpidVecchio;
}
