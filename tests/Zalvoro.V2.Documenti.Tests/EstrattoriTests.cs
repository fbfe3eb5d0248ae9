/*
 * Checks that an extractor is picked by file extension, and that the spreadsheet extractor turns
 * each sheet into text under a sheet header, with each non-empty row led by its row number.
 */
using ClosedXML.Excel;
using Zalvoro.V2.Documenti;

namespace Zalvoro.V2.Documenti.Tests;

public class EstrattoriTests
{
    [Fact]
    public void UnFoglioCreatoNelTestSiLeggeDalRegistro()
    {
        // The upper-case .XLSX extension must still select EstrattoreXlsx, so the lookup does not
        // depend on letter case.
        var percorso = Path.Combine(Path.GetTempPath(), $"zalvoro-{Guid.NewGuid():n}.XLSX");
        try
        {
            using (var cartella = new XLWorkbook())
            {
                var foglio = cartella.AddWorksheet("Segnali");
                foglio.Cell("B2").Value = "Tag";
                foglio.Cell("C2").Value = "Indirizzo";
                foglio.Cell("B4").Value = "Marcia";
                foglio.Cell("C4").Value = "%I0.0";
                cartella.AddWorksheet("Vuoto");
                cartella.SaveAs(percorso);
            }

            var estrattore = Estrattori.Per(percorso);
            Assert.IsType<EstrattoreXlsx>(estrattore);
            var esito = estrattore!.Estrai(percorso);

            // Row 3 is empty and left out, empty column A adds no leading cell, and the blank
            // sheet gives "(vuoto)"; CRLF is turned into LF first so the check holds on any line
            // ending.
            Assert.Equal("--- foglio: Segnali ---\n2\tTag\tIndirizzo\n4\tMarcia\t%I0.0\n\n--- foglio: Vuoto ---\n(vuoto)\n\n",
                esito.Testo.Replace("\r\n", "\n"));
            Assert.StartsWith("Foglio di calcolo: 2 fogli, 2 righe.", esito.Note);
            Assert.False(esito.Incerto);
        }
        finally { File.Delete(percorso); }
    }

    [Fact]
    public void UnFormatoSenzaEstrattoreNonHaEstrattore()
    {
        Assert.Null(Estrattori.Per("manuale.pdf"));
        Assert.Contains(".xlsm", Estrattori.EstensioniSupportate);
    }
}
