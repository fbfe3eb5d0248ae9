/*
 * Three immutable records, each implementing IPlcTarget, hold the connection details for one
 * protocol and expose a protocol name and a Describe summary for the test screen. Modbus and
 * EtherNet/IP keep Host and Port exactly as passed. OpcUaTarget instead parses EndpointUrl again
 * on every Host or Port read, so a malformed URL throws there.
 */
using System;


namespace Zalvoro.V2.Drivers;

/// <summary>Indirizzo del PLC raggiunto con Modbus TCP: rete, porta e unità.</summary>
public sealed record ModbusTarget(
    String Host,
    Int32 Port,
    Int32 UnitId,
    Int32? Base,
    OrdineModbus? Ordine) : IPlcTarget
{
    public const Int32 PortaPredefinita = 502;

    /// <summary>Protocollo da mostrare nella maschera di test.</summary>
    public String Protocol => "ModbusTcp";

    /// <summary>La sintesi per la maschera, così com'è stata scelta.</summary>
    public String Describe() => $"{Host}:{Port} unità {UnitId}";
}

/// <summary>
/// Indirizzo del PLC raggiunto con OPC UA: l'indirizzo del suo endpoint insieme con il
/// modo del collegamento, la cifratura e l'autenticazione.
/// </summary>
public sealed record OpcUaTarget(
    String EndpointUrl,
    ModoSicurezzaOpcUa Modo,
    String Politica,
    AutenticazioneOpcUa Autenticazione,
    String Credenziale) : IPlcTarget
{
    public const Int32 PortaPredefinita = 4840;

    /// <summary>Protocollo da mostrare nella maschera di test.</summary>
    public String Protocol => "OpcUa";

    /// <summary>
    /// Indirizzo di rete del server, estratto dall'adresso dell'endpoint per i punti che lo
    /// leggono in quella forma.
    /// </summary>
    public String Host => new Uri(EndpointUrl).Host;

    /// <summary>La porta dell'endpoint; in mancanza, la porta predefinita di OPC UA.</summary>
    public Int32 Port => new Uri(EndpointUrl)?.Port is { } p && p > 0 ? p : PortaPredefinita;

    /// <summary>La sintesi per la maschera, con modalità, cifratura e autenticazione.</summary>
    public String Describe() =>
        $"{EndpointUrl} ({Modo}, {Politica}, " +
        (Autenticazione == AutenticazioneOpcUa.Utente
            ? $"utente della credenziale «{Credenziale}»" : "anonimo") + ")";
}

/// <summary>
/// Indirizzo del PLC raggiunto con EtherNet/IP: la rete, la porta e, per il LGX raggiunto
/// passando dallo chassis, il percorso fino al suo modulo CPU. Percorso vuoto per un CIP
/// raggiunto in diretto, come un Micro800.
/// </summary>
public sealed record EtherNetIpTarget(
    String Host,
    Int32 Port,
    String Percorso,
    FamigliaLogix Famiglia) : IPlcTarget
{
    public const Int32 PortaPredefinita = 44818;

    /// <summary>Protocollo da mostrare nella maschera di test.</summary>
    public String Protocol => "EtherNetIp";

    /// <summary>La sintesi per la maschera, percorso compreso se c'è.</summary>
    public String Describe() =>
        $"{Host}:{Port}" + (Percorso.Length > 0 ? $" percorso {Percorso}" : "") + $" ({Famiglia})";
}
