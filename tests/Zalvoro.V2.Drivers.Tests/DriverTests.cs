using Zalvoro.V2.Core;

namespace Zalvoro.V2.Drivers.Tests;

[Collection("PlcFinto")]
public sealed class DriverTests(PlcFintoAvviato plc) : IDisposable
{
    private readonly string _pki = Directory.CreateTempSubdirectory("zalvoro-pki-").FullName;

    public void Dispose() => Directory.Delete(_pki, recursive: true);

    private IPlcController Apri(string protocollo) => FabbricaDriver.ApriControllore(protocollo switch
    {
        "S7" => new S7Target(plc.Host, 0, 1, plc.Porte["s7"]),
        "ModbusTcp" => new ModbusTarget(plc.Host, plc.Porte["modbus"], 1, 0, OrdineModbus.ABCD),
        "OpcUa" => new OpcUaTarget($"opc.tcp://{plc.Host}:{plc.Porte["opcua"]}", ModoSicurezzaOpcUa.None, "None", AutenticazioneOpcUa.Anonima, ""),
        _ => new EtherNetIpTarget(plc.Host, plc.Porte["eip"], "1,0", FamigliaLogix.ControlLogix),
    }, new RealClock(), new PostazioneOpcUa(_pki, _ => null));

    /// <summary>Per ogni protocollo: si scrive, si rilegge il valore scritto, e un indirizzo che non c'è dà Bad senza eccezioni.</summary>
    [Theory]
    [InlineData("S7", "DB1.DBD4", PlcDataType.DInt, 123456, "DB99.DBW0")]
    [InlineData("ModbusTcp", "40011", PlcDataType.Int, 321, "41500")]
    [InlineData("OpcUa", "ns=2;s=Velocita", PlcDataType.DInt, 4321, "ns=2;s=NonCe")]
    [InlineData("EtherNetIp", "Contatore", PlcDataType.Int, 77, "NonCe")]
    public async Task ScriveRilegge_EIndirizzoInesistenteEBad(string protocollo, string indirizzo, PlcDataType tipo, int valore, string inesistente)
    {
        using var driver = Apri(protocollo);
        Assert.True(await driver.ConnectAsync());

        var esito = await driver.WriteAsync(indirizzo, tipo, valore);
        Assert.True(esito.Accepted, esito.Error);

        var letto = await driver.ReadAsync(indirizzo, tipo);
        Assert.Equal(SampleQuality.Good, letto.Quality);
        Assert.Equal(valore, Convert.ToInt32(letto.Value));
        Assert.Equal(esito.RequestedValue, letto.Value);

        var assente = await driver.ReadAsync(inesistente, tipo);
        Assert.Equal(SampleQuality.Bad, assente.Quality);
        Assert.False(string.IsNullOrEmpty(assente.Error));
    }

    /// <summary>Un gruppo Modbus rifiutato con l'eccezione 2 si spezza: il registro che c'è si legge, quello fuori tabella no.</summary>
    [Fact]
    public async Task Modbus_GruppoConEccezione2SiSpezza()
    {
        using var driver = Apri("ModbusTcp");
        await driver.ConnectAsync();
        Assert.True((await driver.WriteAsync("41000", PlcDataType.Int, 999)).Accepted);

        // 41000 è l'ultimo registro holding del PLC sostituto, 41002 è fuori: vicini, vanno nella stessa richiesta.
        var campioni = await driver.ReadManyAsync([("41000", PlcDataType.Int), ("41002", PlcDataType.Int)]);

        Assert.Equal(SampleQuality.Good, campioni[0].Quality);
        Assert.Equal((short)999, campioni[0].Value);
        Assert.Equal(SampleQuality.Bad, campioni[1].Quality);
        Assert.Contains("eccezione Modbus 2", campioni[1].Error);
    }

    /// <summary>IndirizziPlc rifiuta un Real Modbus senza ordine delle parole e la scrittura di un bit dentro un registro o un intero.</summary>
    [Fact]
    public void IndirizziPlc_RifiutaCioCheNonSiPuo()
    {
        var senzaOrdine = new Dictionary<string, string>();
        Assert.Contains("ordine delle parole", IndirizziPlc.Controlla("ModbusTcp", "40001", PlcDataType.Real, senzaOrdine, out _));
        Assert.Null(IndirizziPlc.Controlla("ModbusTcp", "40001", PlcDataType.Int, senzaOrdine, out _));

        Assert.NotNull(IndirizziPlc.PercheNonScrivibile("ModbusTcp", "40001.3", PlcDataType.Bool, senzaOrdine));
        Assert.NotNull(IndirizziPlc.PercheNonScrivibile("EtherNetIp", "Velocita.3", PlcDataType.Bool, senzaOrdine));
        Assert.Null(IndirizziPlc.PercheNonScrivibile("ModbusTcp", "00001", PlcDataType.Bool, senzaOrdine));
    }
}
