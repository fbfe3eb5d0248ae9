/*
 * Runs the PLCSIM bridge client against a throwaway shell script that reads one request line and
 * answers according to the command it contains. It checks three things: the reply of a successful
 * call is unwrapped, an ok:false reply becomes an exception carrying its message, and a bridge
 * that never answers ends in a timeout.
 */
namespace Zalvoro.V2.Tools.Tests;

public class PontePlcsimTests
{
    // Un ponte finto: legge la richiesta e risponde secondo il comando, come il protocollo vuole.
    private static string Ponte(string cartella)
    {
        var file = Path.Combine(cartella, "ponte.sh");
        File.WriteAllText(file, "#!/bin/sh\nread riga\ncase \"$riga\" in\n" +
            "  *scopri*) echo '{\"ok\":true,\"risposta\":{\"istanze\":[{\"nome\":\"PLC_1\"}]}}' ;;\n" +
            "  *dorme*) sleep 30 ;;\n" +
            "  *) echo '{\"ok\":false,\"errore\":\"Comando ammesso: scopri, prova, live o pulisci.\"}' ; exit 1 ;;\n" +
            "esac\n");
        // The script is launched directly, so on Unix it needs the user execute bit; on Windows
        // the mode call is skipped.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return file;
    }

    [Fact]
    public async Task Toglie_la_busta_riporta_l_errore_e_chiude_il_ponte_che_non_risponde()
    {
        // The fake bridge is a /bin/sh script, so the test does nothing on Windows.
        if (OperatingSystem.IsWindows()) return;
        using var p = new ProgettoDiProva();
        var ponte = new PontePlcsim(Ponte(p.Radice));

        var r = await ponte.EseguiAsync(new { Comando = "scopri" }, 10000, Path.Combine(p.Radice, "prove", "plcsim"), CancellationToken.None);
        Assert.Equal("PLC_1", r.GetProperty("istanze")[0].GetProperty("nome").GetString());

        var errore = await Assert.ThrowsAsync<InvalidOperationException>(() => ponte.EseguiAsync(new { Comando = "altro" }, 10000, null!, CancellationToken.None));
        Assert.Contains("Comando ammesso", errore.Message);

        // The script sleeps 30 s on this command, so the 500 ms limit given here is what ends the
        // call with TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => ponte.EseguiAsync(new { Comando = "dorme" }, 500, null!, CancellationToken.None));
    }
}
