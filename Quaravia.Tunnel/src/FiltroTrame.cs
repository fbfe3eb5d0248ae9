using System.Net;

namespace Quaravia.Tunnel;

/// <summary>
/// Il filtro del tunnel nello spazio utente: decide per ogni trama nelle due direzioni e applica i limiti
/// verso l'impianto. <see cref="FiltroBpf"/> fa la prima scelta nel kernel.
/// </summary>
public sealed class FiltroTrame
{
    private const int TramaMassima = 1518;
    private const ushort TipoIpv4 = 0x0800;
    private const ushort TipoArp = 0x0806;
    private const ushort TipoIpv6 = 0x86DD;
    private const ushort TipoProfinet = 0x8892;
    private const ushort TpidVlan = 0x8100;

    private readonly byte[] _mac;
    private readonly RegoleRete _regole;
    private readonly Secchio _trame;
    private readonly Secchio _byte;
    private readonly int _mtu;
    private readonly object _gate = new object();
    private long _ip = -1;

    /// <param name="mtu">Il carico massimo di una trama Ethernet del cavo: predefinito 1500 byte.</param>
    public FiltroTrame(ReadOnlySpan<byte> macTecnico, RegoleRete regole, TimeProvider? tempo = null, int mtu = 0)
    {
        if (!Ethernet.MacUnicastValido(macTecnico))
        {
            throw new ArgumentException("Il MAC del tecnico deve essere un indirizzo unicast valido.", nameof(macTecnico));
        }
        if (regole.TrameAlSecondo <= 0 || regole.ByteAlSecondo < TramaMassima)
        {
            throw new ArgumentException($"Limiti non validi: servono almeno 1 trama e {TramaMassima} byte al secondo.", nameof(regole));
        }
        _mac = macTecnico.ToArray();
        _regole = regole;
        _mtu = mtu > 0 ? mtu : 1500;
        var orologio = tempo ?? TimeProvider.System;
        _trame = new Secchio(regole.TrameAlSecondo, orologio);
        _byte = new Secchio(regole.ByteAlSecondo, orologio);
    }

    public byte[] MacTecnico => _mac.ToArray();
    public RegoleRete Regole => _regole;
    public int Mtu => _mtu;

    public IPAddress? IpTecnico
    {
        get
        {
            var ip = Interlocked.Read(ref _ip);
            return ip < 0 ? null : Ethernet.DaNumero((uint)ip);
        }
    }

    /// <summary>Fissa l'indirizzo del tecnico: da quello in poi passano solo le sue trame e i suoi ARP.</summary>
    public void AnnunciaIp(IPAddress ip)
    {
        var numero = Ethernet.InNumero(ip);
        if (Interlocked.CompareExchange(ref _ip, numero, -1) != -1)
        {
            throw new InvalidOperationException("L'indirizzo del tecnico e' gia' stato annunciato in questa sessione.");
        }
    }

    /// <summary>Verso l'impianto: null = passa, altrimenti il motivo di scarto.</summary>
    public MotivoScarto? VersoImpianto(ReadOnlySpan<byte> t)
    {
        // Prima la lunghezza: oltre una trama Ethernet intera non passa nulla.
        if (t.Length > TramaMassima || !Ethernet.Tipo(t, out var tipo, out var inizio))
        {
            return MotivoScarto.Malformata;
        }
        if (t.Length - inizio > _mtu)
        {
            return MotivoScarto.OltreMtu;
        }

        if (!Ethernet.Sorgente(t).SequenceEqual(_mac))
        {
            return MotivoScarto.MacSorgenteFalso;
        }
        // L'indirizzo annunciato dal tecnico: -1 finché non l'ha annunciato.
        var ip = Interlocked.Read(ref _ip);
        if (tipo == TipoArp)
        {
            if (!Ethernet.Arp(t, out _, out var mittente, out _))
            {
                return MotivoScarto.Malformata;
            }
            if (!Ethernet.MacMittenteArp(t).SequenceEqual(_mac))
            {
                return MotivoScarto.IndirizzoFalso;
            }
            if (mittente != 0 && mittente != ip)
            {
                return MotivoScarto.IndirizzoFalso;
            }
        }
        else if (tipo == TipoIpv4)
        {
            if (!Ethernet.IPv4(t, out var sorgente, out _))
            {
                return MotivoScarto.Malformata;
            }
            if (sorgente != ip)
            {
                return MotivoScarto.IndirizzoFalso;
            }
        }

        // Un'etichetta VLAN passa solo se è di priorità (TPID 0x8100, VID 0).
        if (Ethernet.Etichetta(t, out var etichetta, out var vid)
            && (etichetta != TpidVlan || vid != 0x0000))
        {
            return MotivoScarto.VlanNonAmmessa;
        }

        var destinazione = Ethernet.Destinazione(t);
        // Di gruppo passano solo broadcast, DCP e LLDP.
        if (Ethernet.DiGruppo(destinazione) && !Ethernet.GruppoAmmesso(destinazione))
        {
            return MotivoScarto.DestinazioneNonAmmessa;
        }
        if (ProfinetNonDcp(t))
        {
            return MotivoScarto.ProfinetCiclico;
        }

        // L'elenco dei MAC vale per le destinazioni unicast.
        if (_regole.ConElencoMac && !Ethernet.DiGruppo(destinazione) && !MacAmmesso(destinazione))
        {
            return MotivoScarto.FuoriElencoMac;
        }
        if (_regole.ConElencoIp)
        {
            if (tipo == TipoIpv6)
            {
                return MotivoScarto.FuoriElencoIp;
            }
            if (Ethernet.IPv4(t, out _, out var destinazioneIp) && !IpAmmesso(destinazioneIp))
            {
                return MotivoScarto.FuoriElencoIp;
            }
            if (Ethernet.Arp(t, out _, out var mittenteArp, out var destinazioneArp)
                // Il richiedente non ha ancora un indirizzo la prima volta che chiede il suo (prova ARP).
                && mittenteArp != 0 && mittenteArp != destinazioneArp && !IpAmmesso(destinazioneArp))
            {
                return MotivoScarto.FuoriElencoIp;
            }
        }

        lock (_gate)
        {
            // I due secchi: trame e byte al secondo verso l'impianto.
            if (!_trame.CePosto(1))
            {
                return MotivoScarto.LimiteTrame;
            }
            if (!_byte.CePosto(t.Length))
            {
                return MotivoScarto.LimiteByte;
            }
            _trame.Prendi(1);
            _byte.Prendi(t.Length);
        }

        return null;
    }

    /// <summary>
    /// Verso il tecnico: passano le trame per lui, broadcast, DCP e LLDP.
    /// </summary>
    public MotivoScarto? VersoTecnico(ReadOnlySpan<byte> t)
    {
        if (t.Length > TramaMassima)
        {
            return MotivoScarto.TramaAggregata;
        }
        if (!Ethernet.Tipo(t, out var tipo, out _))
        {
            return MotivoScarto.Malformata;
        }
        var sorgente = Ethernet.Sorgente(t);
        // Una trama del tecnico tornata indietro: anello.
        if (sorgente.SequenceEqual(_mac))
        {
            return MotivoScarto.Anello;
        }
        var destinazione = Ethernet.Destinazione(t);
        // È per il tecnico, o è broadcast, DCP o LLDP.
        if (!destinazione.SequenceEqual(_mac) && !Ethernet.GruppoAmmesso(destinazione))
        {
            return MotivoScarto.DestinazioneNonAmmessa;
        }
        if (ProfinetNonDcp(t))
        {
            return MotivoScarto.ProfinetCiclico;
        }
        if (_regole.ConElencoMac && !MacAmmesso(sorgente))
        {
            return MotivoScarto.FuoriElencoMac;
        }
        if (_regole.ConElencoIp)
        {
            if (tipo == TipoIpv6)
            {
                return MotivoScarto.FuoriElencoIp;
            }

            if (Ethernet.IPv4(t, out var sorgenteIp, out _) && !IpAmmesso(sorgenteIp))
            {
                return MotivoScarto.FuoriElencoIp;
            }
            if (Ethernet.Arp(t, out _, out var mittenteArp, out _) && mittenteArp != 0 && !IpAmmesso(mittenteArp))
            {
                return MotivoScarto.FuoriElencoIp;
            }
        }
        return null;
    }

    /// <summary>
    /// Quello che il filtro non lascia passare e non è DCP: ciclico, allarmi, sincronizzazione.
    /// </summary>
    /// <remarks>
    /// Passa solo il DCP, riconosciuto dal frame ID. Una trama PROFINET troppo corta per avere il frame ID
    /// non passa neppure.
    /// </remarks>
    private static bool ProfinetNonDcp(ReadOnlySpan<byte> trama)
        => Ethernet.FrameIdProfinet(trama, out var frameId) && !Ethernet.FrameIdDcp(frameId)
           || (Ethernet.Tipo(trama, out var tipo, out var inizio) && tipo == TipoProfinet && trama.Length < inizio + 2);

    private bool MacAmmesso(ReadOnlySpan<byte> mac)
    {
        foreach (var ammesso in _regole.MacAmmessi)
        {
            if (mac.SequenceEqual(ammesso))
            {
                return true;
            }
        }
        return false;
    }

    private bool IpAmmesso(uint ip)
    {
        foreach (var rete in _regole.IpAmmessi)
        {
            if (rete.Contiene(ip))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>La spiegazione di uno scarto, da una frase, per il log e l'interfaccia.</summary>
    public static string Descrivi(MotivoScarto m) => m switch
    {
        MotivoScarto.Malformata => "trama malformata (troppo corta, troppo lunga o con due etichette VLAN)",
        MotivoScarto.MacSorgenteFalso => "MAC sorgente diverso da quello annunciato dal tecnico",
        MotivoScarto.IndirizzoFalso => "ARP o IPv4 a nome di un altro indirizzo (non quello annunciato dal tecnico)",
        MotivoScarto.VlanNonAmmessa => "etichetta VLAN verso un'altra VLAN (ammessa solo quella di priorita', VID 0)",
        MotivoScarto.Anello => "trama del tecnico tornata indietro dalla cattura",
        MotivoScarto.DestinazioneNonAmmessa => "destinazione non ammessa (non e' per il tecnico, ne' broadcast, DCP o LLDP)",
        MotivoScarto.ProfinetCiclico => "PROFINET ciclico, allarmi o sincronizzazione (fuori dal DCP)",
        MotivoScarto.FuoriElencoMac => "MAC fuori dall'elenco scelto dall'amministratore",
        MotivoScarto.FuoriElencoIp => "IP fuori dall'elenco scelto dall'amministratore",
        MotivoScarto.LimiteTrame => "oltre il limite di trame al secondo verso l'impianto",
        MotivoScarto.LimiteByte => "oltre il limite di byte al secondo verso l'impianto",
        MotivoScarto.CodaPiena => "il tunnel non smaltisce: coda piena",
        MotivoScarto.TramaAggregata => "trama piu' lunga di una trama Ethernet: segmenti uniti dalla scheda dell'impianto (GRO/LRO accesi); la scatola li spegne all'avvio del servizio (rete-scatola.sh)",
        MotivoScarto.OltreMtu => "piu' lunga di quanto porta la scheda dell'impianto (MTU)",
        MotivoScarto.RifiutataDallaScheda => "la scheda dell'impianto non l'ha presa (troppo lunga o coda d'uscita piena): persa",
        _ => m.ToString(),
    };

    /// <summary>Un secchio di gettoni: si riempie di <c>alSecondo</c> al secondo, fino a <c>alSecondo</c>.</summary>
    private sealed class Secchio(double alSecondo, TimeProvider tempo)
    {
        private double _dentro = alSecondo;
        private long _ultimo = tempo.GetTimestamp();

        public bool CePosto(double quanti)
        {
            Riempi();
            return _dentro >= quanti;
        }

        public void Prendi(double quanti) => _dentro -= quanti;

        private void Riempi()
        {
            var ora = tempo.GetTimestamp();
            var trascorso = tempo.GetElapsedTime(_ultimo, ora).TotalSeconds;
            _ultimo = ora;
            if (trascorso > 0)
            {
                _dentro = Math.Min(alSecondo, _dentro + trascorso * alSecondo);
            }
        }
    }
}
