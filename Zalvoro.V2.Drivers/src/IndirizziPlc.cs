using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Controlli sugli indirizzi dei tag, per protocollo e tipo.
/// </summary>
public static class IndirizziPlc
{
    /// <summary>Il tipo che si chiama così, se esiste in <see cref="PlcDataType"/>.</summary>
    public static PlcDataType? Tipo(string nome)
        => string.IsNullOrWhiteSpace(nome) || nome.Trim().All(char.IsAsciiDigit) ||
           !Enum.TryParse<PlcDataType>(nome.Trim(), ignoreCase: true, out var t) || !Enum.IsDefined(t)
            ? null : t;

    /// <summary>
    /// Restituisce il motivo per cui l'indirizzo non va, oppure <c>null</c> se l'indirizzo è accettabile
    /// per quel protocollo e per quel tipo.
    /// <paramref name="soloLettura"/> dice se l'indirizzo Modbus si può soltanto leggere.
    /// </summary>
    public static string? Controlla(string protocollo, string indirizzo, PlcDataType tipo,
        IReadOnlyDictionary<string, string> opzioniDispositivo, out bool soloLettura)
    {
        soloLettura = false;
        var d = DriverRegistry.Find(protocollo);
        if (d is null) return $"«{protocollo}» non è un protocollo conosciuto. Conosciuti: {string.Join(", ", Protocolli.Tutti)}.";
        if (!d.SupportedTypes.Contains(tipo))
            return $"Il tipo {tipo} non si usa con {d.Protocol}. Ammessi: {string.Join(", ", d.SupportedTypes)}.";

        try
        {
            switch (d.Protocol)
            {
                case "S7":
                    PlcAddress.Parse(indirizzo, tipo);
                    return null;

                case "ModbusTcp":
                    {
                        var precedenza = ModbusAddress.Parse(indirizzo, tipo, Bersagli.LeggiBase(opzioniDispositivo));
                        soloLettura = precedenza.SoloLettura;
                        if (precedenza.Registri > 1 && Bersagli.LeggiOrdine(opzioniDispositivo) is null)
                            return $"Indirizzo {indirizzo}: un {tipo} occupa {precedenza.Registri} registri, e l'ordine delle parole non è " +
                                   $"dichiarato sul dispositivo ({string.Join(", ", Enum.GetNames<OrdineModbus>())}). Modbus non lo " +
                                   "stabilisce: un ordine sbagliato non dà un errore, dà un numero. Dichiaralo dal manuale del PLC.";
                        return null;
                    }

                case "OpcUa":
                    OpcUaNodeId.Parse(indirizzo, tipo);
                    return null;

                case "EtherNetIp":
                    LogixTag.Parse(indirizzo, tipo);
                    return null;

                default:
                    return $"Il protocollo {d.Protocol} non ha un formato di indirizzo.";
            }
        }
        catch (PlcAddressException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Il motivo per il quale un indirizzo di bit non si può scrivere, oppure <c>null</c> se non c'è nulla da dire.
    /// </summary>
    public static string? PercheNonScrivibile(string protocollo, string indirizzo, PlcDataType tipo, IReadOnlyDictionary<string, string> opzioniDispositivo)
    {
        var p = Protocolli.Normalizza(protocollo);
        if (p == "EtherNetIp")
        {
            try
            {
                return LogixTag.Parse(indirizzo, tipo).Bit is not null ? EtherNetIpDriver.PercheNonSiScriveUnBit(indirizzo) : null;
            }
            catch (PlcAddressException) { return null; }
        }
        if (p != "ModbusTcp") return null;

        try
        {
            var d = ModbusAddress.Parse(indirizzo, tipo, Bersagli.LeggiBase(opzioniDispositivo));
            return d.Bit is not null && !d.SoloLettura ? ModbusDriver.PercheNonSiScriveUnBitDiRegistro(indirizzo) : null;
        }
        catch (PlcAddressException) { return null; }
    }
}
