/*
 * Discard reasons with explicit values 0 to 14, covering malformed data, false addresses, VLAN,
 * loop and destination checks, address lists, rate limits, queue, MTU and adapter rejection.
 */
namespace Quaravia.Tunnel;

public enum MotivoScarto
{
    Malformata = 0,
    MacSorgenteFalso = 1,
    IndirizzoFalso = 2,
    VlanNonAmmessa = 3,
    Anello = 4,
    DestinazioneNonAmmessa = 5,
    ProfinetCiclico = 6,
    FuoriElencoMac = 7,
    FuoriElencoIp = 8,
    LimiteTrame = 9,
    LimiteByte = 10,
    CodaPiena = 11,
    TramaAggregata = 12,
    OltreMtu = 13,
    RifiutataDallaScheda = 14,
}
