/*
 * Inspects an L5X export and rewrites one ST routine. Inspection returns a flat elements list with
 * a kind for each item, scope and dimensions for tags, a line count for ST routines, and the
 * file's sha256. Modification takes that hash, the program and routine names and an ST source, and
 * writes a new L5X, leaving the input file as it was.
 */
namespace Zalvoro.V2.Tools.Tests;

public class LogixIspezioneTests
{
    /// <summary>
    /// Holds one of each element the tests check: a UDT, an AOI, a controller tag with a
    /// description, a program tag with Dimensions, a two-line ST routine, and an RLL routine with
    /// no content.
    /// </summary>
    private const string L5x = """
        <?xml version="1.0" encoding="UTF-8"?>
        <RSLogix5000Content SchemaRevision="1.0" SoftwareRevision="33.00" TargetName="Linea" TargetType="Controller">
          <Controller Name="Linea" ProcessorType="1756-L83E">
            <DataTypes><DataType Name="UDT_Motore"><Members><Member Name="Marcia" DataType="BOOL"/><Member Name="Velocita" DataType="REAL"/></Members></DataType></DataTypes>
            <AddOnInstructionDefinitions><AddOnInstructionDefinition Name="AOI_Valvola"/></AddOnInstructionDefinitions>
            <Tags><Tag Name="Motore_1" TagType="Base" DataType="UDT_Motore"><Description><![CDATA[Nastro di carico]]></Description></Tag></Tags>
            <Programs>
              <Program Name="MainProgram" MainRoutineName="Logica">
                <Tags><Tag Name="Conta" TagType="Base" DataType="DINT" Dimensions="10"/></Tags>
                <Routines>
                  <Routine Name="Logica" Type="ST"><STContent><Line Number="0"><![CDATA[Motore_1.Marcia := 1;]]></Line><Line Number="1"><![CDATA[Conta[0] := Conta[0] + 1;]]></Line></STContent></Routine>
                  <Routine Name="Scala" Type="RLL"/>
                </Routines>
              </Program>
            </Programs>
          </Controller>
        </RSLogix5000Content>
        """;

    [Fact]
    public async Task Ispeziona_programmi_routine_tag_tipi_e_aoi()
    {
        using var p = new ProgettoDiProva();
        p.Scrivi("lavoro", "linea.L5X", L5x);

        var r = await p.Esegui(new LogixIspezionaL5xTool(), new { percorso = "linea.L5X" });
        Assert.True(r.Ok, r.Error);
        var j = ProgettoDiProva.Json(r);
        Assert.Equal("Linea", j.GetProperty("controller").GetString());
        var el = j.GetProperty("elements").EnumerateArray().ToList();
        // Local lookup that fails the test unless exactly one element has the given name.
        string Kind(string nome) => el.Single(e => e.GetProperty("name").GetString() == nome).GetProperty("kind").GetString()!;
        Assert.Equal("programma", Kind("MainProgram"));
        Assert.Equal("tipo_dati", Kind("UDT_Motore"));
        Assert.Equal("aoi", Kind("AOI_Valvola"));
        var logica = el.Single(e => e.GetProperty("name").GetString() == "Logica");
        Assert.Equal("ST", logica.GetProperty("type").GetString());
        // lines counts the Line entries inside STContent, which is 2 here.
        Assert.Equal(2, logica.GetProperty("lines").GetInt32());
        var conta = el.Single(e => e.GetProperty("name").GetString() == "Conta");
        // Conta is declared inside MainProgram, so its scope is that program rather than the
        // controller.
        Assert.Equal("MainProgram", conta.GetProperty("scope").GetString());
        Assert.Equal("10", conta.GetProperty("dimensions").GetString());
        Assert.Equal("Nastro di carico", el.Single(e => e.GetProperty("name").GetString() == "Motore_1").GetProperty("description").GetString());

        var filtrato = ProgettoDiProva.Json(await p.Esegui(new LogixIspezionaL5xTool(), new { percorso = "linea.L5X", filtro = "motore" }));
        // Matching ignores case. The only element names containing motore are UDT_Motore and
        // Motore_1, giving a count of 2.
        Assert.Equal(2, filtrato.GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Modifica_st_scrive_un_nuovo_l5x_con_solo_la_routine_cambiata()
    {
        using var p = new ProgettoDiProva();
        p.Scrivi("lavoro", "linea.L5X", L5x);
        p.Scrivi("lavoro", "logica.st", "Motore_1.Marcia := 0;\nConta[1] := 5;");
        // The hash reported by inspection is passed back unchanged as sha256 to the modification.
        var sha = ProgettoDiProva.Json(await p.Esegui(new LogixIspezionaL5xTool(), new { percorso = "linea.L5X" })).GetProperty("artifact_sha256").GetString();

        var r = await p.Esegui(new LogixModificaStL5xTool(), new { percorso = "linea.L5X", sha256 = sha, programma = "MainProgram", routine = "Logica", sorgente = "logica.st", destinazione = "nuova.L5X" });
        Assert.True(r.Ok, r.Error);
        var nuovo = File.ReadAllText(Path.Combine(p.Radice, "lavoro", "nuova.L5X"));
        Assert.Contains("Conta[1] := 5;", nuovo);
        // The input file still holds the original line, so the new body went only into nuova.L5X.
        Assert.Contains("Motore_1.Marcia := 1;", File.ReadAllText(Path.Combine(p.Radice, "lavoro", "linea.L5X")));

        // Scala is an RLL routine, so giving it an ST body is expected to fail even with a valid
        // hash.
        var rll = await p.Esegui(new LogixModificaStL5xTool(), new { percorso = "linea.L5X", sha256 = sha, programma = "MainProgram", routine = "Scala", sorgente = "logica.st", destinazione = "altra.L5X" });
        Assert.False(rll.Ok);
    }
}
