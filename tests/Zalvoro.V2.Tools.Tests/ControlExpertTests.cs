/*
 * Round-trips a Control Expert section. It generates XST from an ST file and a JSON spec, checks
 * that the companion XSY is written and reported importable, and extracts the ST back out
 * unchanged. It also expects generation to be refused when the spec names the SAFE task.
 */
namespace Zalvoro.V2.Tools.Tests;

public class ControlExpertTests
{
    [Fact]
    public async Task Genera_sezione_e_variabili_poi_ne_estrae_lo_st()
    {
        using var p = new ProgettoDiProva();
        p.Scrivi("lavoro", "nastro.st", "Motore := Marcia AND NOT Termico;\n");
        p.Scrivi("lavoro", "nastro.json", """{"nome":"Nastro","task":"MAST","variabili":[{"nome":"Motore","tipo":"BOOL","indirizzo":"%M10"},{"nome":"Marcia","tipo":"BOOL"},{"nome":"Termico","tipo":"BOOL"}]}""");
        p.Scrivi("lavoro", "sicura.json", """{"nome":"Sicura","task":"SAFE"}""");
        // The delegate returns an empty string for whatever PerControlExpert asks of it, and the
        // three tools are then picked from the list by definition name.
        var strumenti = StrumentiSchneider.PerControlExpert(() => "");
        var genera = strumenti.Single(t => t.Definition.Name == "control_expert_genera_xst");
        var estrai = strumenti.Single(t => t.Definition.Name == "control_expert_estrai_st");
        var valida = strumenti.Single(t => t.Definition.Name == "control_expert_valida_xst");

        var r = await p.Esegui(genera, new { sorgente = "nastro.st", specifica = "nastro.json", destinazione = "ce/Nastro.XST" });
        Assert.True(r.Ok, r.Error);
        // Generation also writes Nastro.XSY beside the requested XST destination, in the same ce
        // folder.
        Assert.True(File.Exists(Path.Combine(p.Radice, "lavoro", "ce", "Nastro.XSY")));
        Assert.True(ProgettoDiProva.Json(await p.Esegui(valida, new { percorso = "ce/Nastro.XSY" })).GetProperty("importabile").GetBoolean());

        var e = await p.Esegui(estrai, new { percorso = "ce/Nastro.XST", destinazione = "ce/letto.st" });
        Assert.True(e.Ok, e.Error);
        Assert.Contains("Motore := Marcia AND NOT Termico;", File.ReadAllText(Path.Combine(p.Radice, "lavoro", "ce", "letto.st")));

        // The ST source is the same, but the spec's task is SAFE, and generation is expected not
        // to be Ok.
        var safe = await p.Esegui(genera, new { sorgente = "nastro.st", specifica = "sicura.json", destinazione = "ce/Sicura.XST" });
        Assert.False(safe.Ok);
    }
}
