/*
 * Exercises three validation rules, each on the smallest input that breaks it. The rules cover
 * declared tag access against a Modbus address, the polling period of an S7 endpoint, and the
 * observation window of a mailbox command against the read period.
 */
namespace Zalvoro.V2.Scada.Tests;

public class ValidazioneTests
{
    /// <summary>
    /// Builds a PLC tag whose id and name are both `id`. Only the device, type, address and access
    /// vary between tests.
    /// </summary>
    private static Tag Etichetta(string id, string dispositivo, string tipo, string indirizzo, AccessoTag accesso) =>
        new(id, "p", dispositivo, id, tipo, "", 0, null, OrigineTag.Plc, accesso, indirizzo, "", 2000, "", "r");

    [Fact]
    public void UnBitDentroUnRegistroModbusNonSiDichiaraScrivibile()
    {
        var modbus = new Dispositivo("mb", "p", "Modbus_1", GenereDispositivo.Plc, "ModbusTcp", "", "", "", "r",
            DateTimeOffset.UnixEpoch, new Dictionary<string, string> { ["base"] = "1", ["ordine"] = "ABCD" });

        // `40001.3` addresses a single bit inside a holding register. Declaring it writable is
        // reported on the `accesso` field.
        var difetti = Validazione.Tag(Etichetta("Marcia", "mb", "Bool", "40001.3", AccessoTag.LetturaScrittura), [modbus]);

        Assert.Contains(difetti, d => d.Campo == "accesso");
    }

    [Fact]
    public void UnRecapitoS7SenzaParametriConPeriodoZeroSiSegnala()
    {
        var plc = new Dispositivo("plc", "p", "PLC_1", GenereDispositivo.Plc, "S7", "", "", "PLC_1", "r", DateTimeOffset.UnixEpoch, null);
        var recapito = new Recapito("e", "plc", Ambiente.Banco, "127.0.0.1", 102, 0, 1, 0, 2000);

        // With a zero period and no device parameters, the only fault is on `pollMs`.
        Assert.Equal("pollMs", Assert.Single(Validazione.Recapito(recapito, plc)).Campo);
    }

    [Fact]
    public void UnaMailboxVaOsservataPerAlmenoTrePeriodiDiLettura()
    {
        var tag = new[]
        {
            Etichetta("Innesco", "plc", "Bool", "DB1.DBX0.0", AccessoTag.LetturaScrittura),
            Etichetta("Sequenza", "plc", "Int", "DB1.DBW2", AccessoTag.LetturaScrittura),
            Etichetta("Ack", "plc", "Int", "DB1.DBW4", AccessoTag.Lettura),
        }.ToDictionary(t => t.TagId);
        var comando = new Comando("c", "p", "Avvio", GenereComando.Mailbox, "Innesco", Ruolo.Operatore, "conferma", "r");
        // The window is 1000 ms. With a 500 ms read period, three periods need 1500 ms, so the
        // window is too short.
        var contratto = new ContrattoComando("c", "p", "Innesco", "Sequenza", "Ack", null, null, true, 1000, "r");

        // The dictionary lookup is passed as the resolver for the other tags the contract names
        // (sequence and ack). Every tag it names is present, so the window is the only fault.
        var difetti = Automazione.Contratto(comando, contratto, tag["Innesco"], tag.GetValueOrDefault, periodoLetturaMs: 500);

        Assert.Equal("finestraOsservazioneMs", Assert.Single(difetti).Campo);
    }
}
