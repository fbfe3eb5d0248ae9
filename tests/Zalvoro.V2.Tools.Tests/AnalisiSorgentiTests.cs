/*
 * Runs two read-only source analysis tools on files written into a temporary project. One is an
 * AutomationML reader that lists elements or links; the other is a PLC relation analyser that
 * finds who calls a block in SCL sources. Each test writes its inputs with Scrivi, runs the tool
 * through Esegui the way the engine calls it, and inspects the JSON it returns.
 */
namespace Zalvoro.V2.Tools.Tests;

public class AnalisiSorgentiTests
{
    [Fact]
    public async Task AutomationMl_elenca_elementi_e_segnala_il_collegamento_irrisolto()
    {
        using var p = new ProgettoDiProva();
        // Link L1 has side A on e1, which is declared, and side B on e9, which appears nowhere in
        // the hierarchy, so only side A can resolve.
        p.Scrivi("originali", "impianto.aml", """
            <?xml version="1.0" encoding="utf-8"?>
            <CAEXFile SchemaVersion="3.0" FileName="impianto.aml" xmlns="http://www.dke.de/CAEX">
              <InstanceHierarchy Name="Impianto">
                <InternalElement Name="Nastro1" ID="e1" RefBaseSystemUnitPath="Lib/Nastro">
                  <ExternalInterface Name="Motore" ID="i1" RefBaseClassPath="Lib/Segnale" />
                  <Attribute Name="Velocita" AttributeDataType="xs:double"><Value>1.5</Value></Attribute>
                </InternalElement>
                <InternalLink Name="L1" RefPartnerSideA="e1:Motore" RefPartnerSideB="e9:Ingresso" />
              </InstanceHierarchy>
            </CAEXFile>
            """);
        var tool = new LeggiAutomationMlTool();
        var elementi = ProgettoDiProva.Json(await p.Esegui(tool, new { area = "originali", percorso = "impianto.aml" }));
        Assert.Equal("Nastro1", elementi.GetProperty("voci")[0].GetProperty("nome").GetString());
        // The same tool with vista set to collegamenti returns links instead of elements, still
        // under the voci key.
        var link = ProgettoDiProva.Json(await p.Esegui(tool, new { area = "originali", percorso = "impianto.aml", vista = "collegamenti" })).GetProperty("voci")[0];
        Assert.True(link.GetProperty("risoltoA").GetBoolean());
        Assert.False(link.GetProperty("risoltoB").GetBoolean());
    }

    [Fact]
    public async Task Relazioni_trova_chi_chiama_un_blocco_nei_sorgenti_scl()
    {
        using var p = new ProgettoDiProva();
        p.Scrivi("lavoro", "plc/Main.scl", """
            ORGANIZATION_BLOCK "Main"
            BEGIN
                "FC_Nastro"();
            END_ORGANIZATION_BLOCK
            """);
        p.Scrivi("lavoro", "plc/FC_Nastro.scl", """
            FUNCTION "FC_Nastro" : Void
            BEGIN
                "Motore" := "Marcia";
            END_FUNCTION
            """);
        // bersaglio names the called block, and sottocartella limits the search to plc, which
        // holds both files.
        var r = ProgettoDiProva.Json(await p.Esegui(new AnalizzaRelazioniPlcTool(), new { area = "lavoro", sottocartella = "plc", bersaglio = "FC_Nastro" }));
        var rel = Assert.Single(r.GetProperty("risultati").EnumerateArray());
        Assert.Equal("Main", rel.GetProperty("da").GetString());
        // Both .scl files are read although only Main calls FC_Nastro, so fontiLette is 2 while
        // risultati holds a single relation.
        Assert.Equal(2, r.GetProperty("fontiLette").GetInt32());
    }
}
