/*
 * Immutable S7 endpoint on TCP port 102 by default; Describe renders, for example, 'plc1:102 rack
 * 0 slot 1'.
 */
namespace Zalvoro.V2.Drivers;

/// <summary>
/// Obiettivo di un PLC Siemens raggiunto per rete via S7. Coppia rack/slot: S7-1200/1500
/// sono 0/1, S7-300/400 0/2, un CP che faccia da ponte si comporta come un S7-300.
/// </summary>
public sealed record S7Target(string Host, int Rack = 0, int Slot = 1, int Port = 102) : IPlcTarget
{
    string IPlcTarget.Protocol => "S7";
    public string Describe() => $"{Host}:{Port} rack {Rack} slot {Slot}";
}
