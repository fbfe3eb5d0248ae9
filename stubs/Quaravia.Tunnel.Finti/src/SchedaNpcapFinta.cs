// Sta al posto di Npcap (wpcap.dll: pcap_create, pcap_setfilter, pcap_next_ex, pcap_sendpacket) su una
// scheda della postazione collegata alla rete dell'impianto: cattura e manda trame su un SegmentoEthernet.
using System.Net.NetworkInformation;

namespace Quaravia.Tunnel.Finti;

/// <summary>
/// La scheda dell'impianto vista da Npcap, in modo promiscuo e con lo stesso filtro di SchedaNpcap: passano
/// le trame per il tecnico, i broadcast, DCP e LLDP, mai quelle mandate dal tecnico stesso.
/// </summary>
public sealed class SchedaNpcapFinta(SegmentoEthernet segmento, string nome, PhysicalAddress mac, PhysicalAddress macTecnico)
    : ISchedaLivello2
{
    private readonly byte[] _tecnico = macTecnico.GetAddressBytes();
    private SegmentoEthernet.Porta? _porta;
    private int _chiusa;

    public string Nome { get; } = nome;
    public PhysicalAddress Mac { get; } = mac;

    public Task ApriAsync(CancellationToken ct)
    {
        if (_porta is not null) throw new SchedaException($"La scheda «{Nome}» e' gia' aperta.");
        _porta = segmento.Attacca(t =>
        {
            if (t.Length < 14 || Ethernet.Sorgente(t).SequenceEqual(_tecnico)) return false;
            var d = Ethernet.Destinazione(t);
            return d.SequenceEqual(_tecnico) || Ethernet.GruppoAmmesso(d);
        });
        return Task.CompletedTask;
    }

    public async Task<byte[]?> LeggiTramaAsync(CancellationToken ct)
    {
        var porta = _porta ?? throw new SchedaException($"La scheda «{Nome}» non e' aperta.");
        return await porta.RiceviAsync(ct);
    }

    public Task ScriviTramaAsync(ReadOnlyMemory<byte> trama, CancellationToken ct)
    {
        var porta = _porta;
        if (porta is null || Volatile.Read(ref _chiusa) == 1) throw new SchedaException($"La scheda «{Nome}» e' chiusa.");
        porta.Invia(trama.Span);
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _chiusa, 1) == 0) _porta?.Stacca();
        return ValueTask.CompletedTask;
    }
}
