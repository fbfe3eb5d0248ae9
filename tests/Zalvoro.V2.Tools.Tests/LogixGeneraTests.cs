/*
 * Generates an L5X routine from a JSON spec with no Logix bridge available. It then validates the
 * file and extracts the ST body back, byte for byte. A second generation to the same destination
 * is expected to fail.
 */
namespace Zalvoro.V2.Tools.Tests;

public class LogixGeneraTests
{
    [Fact]
    public async Task Genera_una_routine_st_che_la_validazione_e_l_ispezione_rileggono()
    {
        using var p = new ProgettoDiProva();
        // The environment reports Logix as unavailable, so generation has to work from the spec
        // file alone.
        var env = new AmbienteEngineeringAssente("rockwell", "nessun ponte Logix in questa prova.");
        p.Scrivi("lavoro", "spec.json", """
            {"controller":"Linea","versione":"37.00","programma":"MainProgram","nome":"Nastro",
             "corpo":"Motore := Marcia AND NOT Termico;\n",
             "tag_controller":[{"nome":"Motore","tipo":"BOOL"},{"nome":"Marcia","tipo":"BOOL"},{"nome":"Termico","tipo":"BOOL"}]}
            """);

        var genera = await p.Esegui(new LogixGeneraL5xTool(env), new { tipo = "routine", specifica = "spec.json", destinazione = "nastro.L5X" });
        Assert.True(genera.Ok, genera.Error);

        var valida = ProgettoDiProva.Json(await p.Esegui(new LogixValidaL5xTool(), new { percorso = "nastro.L5X" }));
        Assert.True(valida.GetProperty("importabile").GetBoolean());

        var estrai = await p.Esegui(new LogixEstraiStTool(), new { percorso = "nastro.L5X", routine = "Nastro", destinazione = "nastro.st" });
        Assert.True(estrai.Ok, estrai.Error);
        // The extracted body must equal corpo from the spec, including the trailing newline.
        Assert.Equal("Motore := Marcia AND NOT Termico;\n", File.ReadAllText(Path.Combine(p.Radice, "lavoro", "nastro.st")));

        // nastro.L5X already exists from the first run, and this time the result is expected not
        // to be Ok.
        var ancora = await p.Esegui(new LogixGeneraL5xTool(env), new { tipo = "routine", specifica = "spec.json", destinazione = "nastro.L5X" });
        Assert.False(ancora.Ok);
    }
}
