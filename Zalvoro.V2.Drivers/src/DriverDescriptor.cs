namespace Zalvoro.V2.Drivers;

/// <summary>
/// Scheda di un driver del percorso di verifica: protocollo, libreria con versione e licenza,
/// grado di qualifica, formato degli indirizzi accettati e i suoi limiti dichiarati.
/// </summary>
public sealed record DriverDescriptor(
    string Protocol,
    string Library,
    string LibraryVersion,
    string License,
    QualificationState Qualification,
    string QualificationEvidence,
    IReadOnlyList<PlcDataType> SupportedTypes,
    string AddressFormat,
    string Limits);

/// <summary>
/// Catalogo dei driver del percorso di verifica, con libreria, licenza, grado di qualifica,
/// formato degli indirizzi e limiti di ciascuno.
/// </summary>
public static class DriverRegistry
{
    /// <summary>S7: implementato e provato su banco, non verificato in campo.</summary>
    public static readonly DriverDescriptor S7 = new(
        Protocol: Protocolli.S7,
        Library: "Sharp7",
        LibraryVersion: "1.1.84",
        License: "MIT — Copyright (c) 2018 Paolo Conti (verificata su https://paolo-conti.example/Sharp7/LICENSE il 19 settembre 2026)",
        Qualification: QualificationState.QualifiedOnBench,
        QualificationEvidence: "evidence/consegna-02/20260919/qualifica-s7.json — banco S7 locale, andata e ritorno su DB, M, I, Q",
        SupportedTypes:
        [
            PlcDataType.Bool, PlcDataType.Byte, PlcDataType.Int, PlcDataType.Word,
            PlcDataType.DInt, PlcDataType.DWord, PlcDataType.Real
        ],
        AddressFormat: "DB<n>.DBX<b>.<bit> | DB<n>.DBB/DBW/DBD<b> | M<b>.<bit> | MB/MW/MD<b> | idem per I e Q",
        Limits: "Non legge i simboli dei DB ottimizzati S7-1500 (limite del protocollo, non del codice): i blocchi vanno resi ad accesso standard. Nessun comando di CPU. Provato solo contro il banco: nessuna prova su hardware reale.");

    /// <summary>Modbus TCP: implementato e provato con simulatore, non verificato in campo.</summary>
    public static readonly DriverDescriptor ModbusTcp = new(
        Protocol: Protocolli.ModbusTcp,
        Library: "FluentModbus",
        LibraryVersion: "5.3.2",
        License: "MIT — Copyright (c) 2022 Luca Ferri (licenza dichiarata nel .nuspec del pacchetto 5.3.2 da nuget.org, testo letto il 25 settembre 2026 su https://luca-ferri.example/FluentModbus/LICENSE.md)",
        Qualification: QualificationState.NotQualified,
        QualificationEvidence: "implementato, provato con simulatore, non verificato in campo: server Modbus TCP di FluentModbus in processo su 127.0.0.1 (tests/Zalvoro.V2.Tests/ModbusDriverTests.cs, evidence/protocolli/20260925/prove-modbus.md)",
        SupportedTypes:
        [
            PlcDataType.Bool, PlcDataType.Int, PlcDataType.Word, PlcDataType.UInt,
            PlcDataType.DInt, PlcDataType.DWord, PlcDataType.UDInt, PlcDataType.Real,
            PlcDataType.LInt, PlcDataType.ULInt, PlcDataType.LReal
        ],
        AddressFormat: "40001..49999 / 400001..465536 (holding), 30001 (input register), 00001 (coil), 10001 (ingresso discreto) | HR<n> IR<n> C<n> DI<n> con la base (0 o 1) dichiarata sul dispositivo | %MW<n> e %M<n> di Schneider | un bit di registro con .<0..15> (40001.3, HR10.3, %MW10.3)",
        Limits: "Implementato, provato con simulatore, non verificato in campo. Nessun String su Modbus (servirebbe la lunghezza). %MD e %MF non si accettano: la loro numerazione cambia fra Control Expert e Machine Expert. Ordine delle parole da dichiarare per i valori oltre i 16 bit. Un bit dentro un registro si legge ma non si scrive (servirebbe leggere e riscrivere tutto il registro). Nessun comando di CPU.");

    /// <summary>OPC UA: implementato e provato con simulatore, non verificato in campo.</summary>
    public static readonly DriverDescriptor OpcUa = new(
        Protocol: Protocolli.OpcUa,
        Library: "OPCFoundation.NetStandard.Opc.Ua.Client",
        LibraryVersion: "1.5.378.176",
        License: "MIT — «OPC Foundation MIT License 1.00», Copyright (c) 2005-2025 OPC Foundation, Inc. (testo letto il 25 settembre 2026 sulla pagina NuGet della versione 1.5.378.176: https://www.nuget.org/packages/OPCFoundation.NetStandard.Opc.Ua.Client/1.5.378.176/License)",
        Qualification: QualificationState.NotQualified,
        QualificationEvidence: "implementato, provato con simulatore, non verificato in campo: server OPC UA dello stack ufficiale (OPCFoundation.NetStandard.Opc.Ua.Server 1.5.378.176) in processo su 127.0.0.1 (tests/Zalvoro.V2.Tests/OpcUaDriverTests.cs, evidence/protocolli/20260925/prove-opcua.md)",
        SupportedTypes:
        [
            PlcDataType.Bool, PlcDataType.Byte, PlcDataType.SInt, PlcDataType.Int, PlcDataType.Word,
            PlcDataType.UInt, PlcDataType.DInt, PlcDataType.DWord, PlcDataType.UDInt, PlcDataType.LInt,
            PlcDataType.ULInt, PlcDataType.Real, PlcDataType.LReal, PlcDataType.String
        ],
        AddressFormat: "NodeId: ns=<n>;s=<testo> | ns=<n>;i=<numero> | ns=<n>;g=<guid> | ns=<n>;b=<base64> | nsu=<uri dello spazio>;s=…",
        Limits: "Implementato, provato con simulatore, non verificato in campo. Credenziali fuori dal pacchetto, nella cartella privata della postazione; un certificato del server non fidato resta una domanda all'utente, mai accettato da solo. Il tipo del tag deve essere quello che il server dà: nessuna conversione. Solo scalari (niente array). Niente Time (si dichiara il tipo che il server dà). Lettura con Read, non con sottoscrizioni. Nessun comando di CPU e nessuna chiamata di metodi.");

    /// <summary>EtherNet/IP: implementato e provato con simulatore, non verificato in campo.</summary>
    public static readonly DriverDescriptor EtherNetIp = new(
        Protocol: Protocolli.EtherNetIp,
        Library: "libplctag.NativeImport (libplctag.NET) con la libreria C libplctag 2.6.0",
        LibraryVersion: "1.0.41",
        License: "MPL-2.0 — libplctag.NET contributors (licenza dichiarata nel .nuspec del pacchetto 1.0.41 da nuget.org, letta il 25 settembre 2026); la libreria C libplctag 2.6.0 che il pacchetto porta è sotto MPL-2.0 o LGPL-2.0+ a scelta (README e LICENSE-1.MPL / LICENSE-2.LGPL al tag v2.6.0 di https://github.com/libplctag/libplctag)",
        Qualification: QualificationState.NotQualified,
        QualificationEvidence: "implementato, provato con simulatore, non verificato in campo: ab_server delle release ufficiali di libplctag (v2.7.2, fuori dal repository, SHA-256 registrato) su 127.0.0.1, come ControlLogix e come Micro800 (tests/Zalvoro.V2.Tests/EtherNetIpDriverTests.cs, evidence/protocolli/20260925/prove-ethernetip.md)",
        SupportedTypes:
        [
            PlcDataType.Bool, PlcDataType.SInt, PlcDataType.Byte, PlcDataType.Int, PlcDataType.UInt,
            PlcDataType.DInt, PlcDataType.UDInt, PlcDataType.LInt, PlcDataType.ULInt, PlcDataType.Real,
            PlcDataType.LReal, PlcDataType.String
        ],
        AddressFormat: "nome di tag Logix: Tag | Program:<programma>.Tag | Tag[3] | Tag[1,2] | Udt.Membro.Sotto | Dint.5 (un bit)",
        Limits: "Implementato, provato con simulatore, non verificato in campo. Il tipo del tag deve essere quello che il PLC dichiara: nessuna conversione. Niente Word, DWord e Time: su ControlLogix e CompactLogix non esistono come tipi (un timer si legge da .ACC/.PRE come DInt); sul Micro800 BYTE, WORD, DWORD e TIME esistono ma non sono ancora gestiti, e una variabile di quei tipi non si legge (nemmeno un BYTE come Byte, che è USINT). Un bit dentro un intero (Dint.5) si legge ma non si scrive. Una STRING si legge nella forma standard di Logix (82 caratteri) e in quella del Micro800, si scrive solo nella prima. Array di BOOL e stringhe di lunghezza personalizzata non gestiti. Tag di programma, membri di UDT e tipi senza segno non provati con il simulatore (non li ha). Si scrive solo un tag già letto dallo stesso collegamento. Nessun comando di CPU.");

    /// <summary>Tutti i driver del percorso di verifica, nello stesso ordine di <see cref="Protocolli.Tutti"/>.</summary>
    public static IReadOnlyList<DriverDescriptor> All => [S7, ModbusTcp, OpcUa, EtherNetIp];

    /// <summary>
    /// Stato in cui si trova davvero un driver, in parole.
    /// </summary>
    /// <param name="d">Il driver da descrivere.</param>
    public static string StatoInParole(DriverDescriptor d) => d.Qualification switch
    {
        QualificationState.Specified => "specificato: bersaglio e indirizzi si validano, ma il driver non è ancora implementato",
        QualificationState.NotQualified => "implementato, provato con simulatore, non verificato in campo",
        QualificationState.QualifiedOnBench => "implementato, provato su banco, non verificato in campo",
        _ => "implementato e provato su hardware reale",
    };

    /// <summary>I driver già implementati, cioè con grado diverso da «specificato».</summary>
    public static IReadOnlyList<DriverDescriptor> Implementati =>
        [.. All.Where(Implementato)];

    /// <summary>Un driver è implementato se il grado non è «specificato».</summary>
    /// <param name="d">Il driver da guardare.</param>
    public static bool Implementato(DriverDescriptor d)
        => d.Qualification != QualificationState.Specified;

    /// <summary>Cerca la scheda di un protocollo, scritto in una qualunque forma riconosciuta da <see cref="Protocolli.Normalizza"/>.</summary>
    /// <param name="protocol">Nome del protocollo.</param>
    public static DriverDescriptor? Find(string protocol)
    {
        var chiave = Protocolli.Normalizza(protocol);
        return chiave is null ? null : All.FirstOrDefault(d => string.Equals(d.Protocol, chiave, StringComparison.Ordinal));
    }
}

/// <summary>
/// Nomi canonici dei protocolli del percorso di verifica.
/// </summary>
public static class Protocolli
{
    /// <summary>Siemens S7 (ISO-on-TCP, porta 102).</summary>
    public const string S7 = "S7";

    /// <summary>Modbus TCP.</summary>
    public const string ModbusTcp = "ModbusTcp";

    /// <summary>OPC UA client.</summary>
    public const string OpcUa = "OpcUa";

    /// <summary>EtherNet/IP.</summary>
    public const string EtherNetIp = "EtherNetIp";

    /// <summary>Le quattro identificazioni ammesse.</summary>
    public static IReadOnlyList<string> Tutti => [S7, ModbusTcp, OpcUa, EtherNetIp];

    /// <summary>
    /// Riconduce un'identificazione scritta in modi diversi al suo nome canonico: niente
    /// maiuscole né spazi e trattini, «ModbusTCP», «Modbus TCP», «OPC-UA» e «EIP» valgono
    /// quanto il nome concordato. Ciò che non corrisponde a nessun protocollo del percorso
    /// di verifica dà <c>null</c>.
    /// </summary>
    /// <param name="nome">Il nome così come è stato scritto nel profilo.</param>
    public static string? Normalizza(string? nome)
    {
        if (string.IsNullOrWhiteSpace(nome))
        {
            return null;
        }

        var chiave = new string(nome.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        return chiave switch
        {
            "s7" => S7,
            "modbus" or "modbustcp" => ModbusTcp,
            "opcua" => OpcUa,
            "ethernetip" or "eip" or "enip" => EtherNetIp,
            _ => null,
        };
    }

    /// <summary>
    /// Il nome del protocollo in forma pronta per il percorso: canonico se riconosciuto,
    /// altrimenti così come è stato dichiarato, toltone gli spazi ai margini. Quando non
    /// c'è nulla il nome è l'S7.
    /// </summary>
    /// <param name="dichiarato">Il protocollo così come è dichiarato nel profilo.</param>
    public static string DiUnPacchetto(string? dichiarato)
    {
        if (string.IsNullOrWhiteSpace(dichiarato))
        {
            return S7;
        }

        var canonico = Normalizza(dichiarato);
        return canonico ?? dichiarato.Trim();
    }
}
