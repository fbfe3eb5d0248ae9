/*
 * Exercises the file tools on a temporary project with separate originali and lavoro areas:
 * copying into the working area, writing, replacing a unique piece of text, listing, reading from
 * a given line and searching. Edits must touch only the lavoro copy and must refuse text that
 * occurs more than once, even when the occurrences overlap. They must also keep a file's line
 * endings and encoding. Paths that climb out of the project are expected to be refused, either by
 * a failed result or by PolicyViolationException.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools.Tests;

public class StrumentiFileTests
{
    [Fact]
    public async Task Copia_scrive_modifica_elenca_legge_e_cerca_dentro_il_progetto()
    {
        using var p = new ProgettoDiProva();
        p.Scrivi("originali", "plc/Main.scl", "// avvio\nMotore := Marcia AND NOT Termico;\n");

        // The same relative path is used on both sides, so the file goes from originali to the
        // same place under lavoro, which the later edit and listing rely on.
        var copia = await p.Esegui(new CopyToWorkTool(), new { origine = "plc/Main.scl", destinazione = "plc/Main.scl" });
        Assert.True(copia.Ok, copia.Error);

        var scritto = await p.Esegui(new WriteWorkFileTool(), new { percorso = "note.txt", contenuto = "riga uno\nriga due\n" });
        Assert.True(scritto.Ok, scritto.Error);

        var modifica = await p.Esegui(new EditWorkFileTool(), new { percorso = "plc/Main.scl", testo_da_sostituire = "NOT Termico", testo_nuovo = "NOT Termico AND Consenso" });
        Assert.True(modifica.Ok, modifica.Error);
        Assert.Contains("AND Consenso", File.ReadAllText(Path.Combine(p.Radice, "lavoro", "plc", "Main.scl")));
        // L'originale resta com'era.
        Assert.DoesNotContain("Consenso", File.ReadAllText(Path.Combine(p.Radice, "originali", "plc", "Main.scl")));

        var elenco = ProgettoDiProva.Json(await p.Esegui(new ListFilesTool(), new { area = "lavoro" }));
        // Backslashes are turned into slashes so the expected forward-slash paths match whichever
        // separator the listing uses.
        var nomi = elenco.GetProperty("file").EnumerateArray().Select(f => f.GetProperty("percorso").GetString()!.Replace('\\', '/')).ToList();
        Assert.Contains("plc/Main.scl", nomi);
        Assert.Contains("note.txt", nomi);

        var letto = await p.Esegui(new ReadFileTool(), new { area = "lavoro", percorso = "note.txt", da_riga = 2, numerazione = false });
        Assert.True(letto.Ok, letto.Error);
        Assert.Equal("riga due", ProgettoDiProva.Json(letto).GetProperty("contenuto").GetString());

        var cerca = ProgettoDiProva.Json(await p.Esegui(new SearchFilesTool(), new { area = "lavoro", testo = "consenso" }));
        var riscontro = Assert.Single(cerca.GetProperty("riscontri").EnumerateArray());
        Assert.Equal(2, riscontro.GetProperty("riga").GetInt32());
    }

    [Fact]
    public async Task Modifica_rifiuta_un_testo_che_compare_due_volte()
    {
        using var p = new ProgettoDiProva();
        p.Scrivi("lavoro", "a.st", "X := 1;\nX := 1;\n");
        var r = await p.Esegui(new EditWorkFileTool(), new { percorso = "a.st", testo_da_sostituire = "X := 1;", testo_nuovo = "X := 2;" });
        Assert.False(r.Ok);
        Assert.Equal("X := 1;\nX := 1;\n", File.ReadAllText(Path.Combine(p.Radice, "lavoro", "a.st")));

        // Due righe vuote di fila contengono "\n\n" in due punti che si sovrappongono.
        p.Scrivi("lavoro", "b.st", "A := 1;\n\n\nB := 2;\n");
        // In "A := 1;\n\n\nB := 2;\n" the three newlines sit at offsets 7, 8 and 9, so "\n\n"
        // matches both at 7 and at 8; both count as occurrences, and the file must stay byte for
        // byte unchanged.
        var sovrapposto = await p.Esegui(new EditWorkFileTool(), new { percorso = "b.st", testo_da_sostituire = "\n\n", testo_nuovo = "\n" });
        Assert.False(sovrapposto.Ok);
        Assert.Equal("A := 1;\n\n\nB := 2;\n", File.ReadAllText(Path.Combine(p.Radice, "lavoro", "b.st")));
    }

    [Fact]
    public async Task Modifica_un_file_crlf_in_latin1_con_testo_lf_e_lo_lascia_nella_sua_codifica()
    {
        using var p = new ProgettoDiProva();
        var file = Path.Combine(p.Radice, "lavoro", "vecchio.st");
        File.WriteAllBytes(file, System.Text.Encoding.Latin1.GetBytes("// velocità\r\nA := 1;\r\nB := 2;\r\n"));
        // The search text uses LF while the file on disk has CRLF and a Latin-1 à; the edit must
        // still match, and the expected bytes show CRLF and Latin-1 kept in the rewritten file.
        var r = await p.Esegui(new EditWorkFileTool(), new { percorso = "vecchio.st", testo_da_sostituire = "A := 1;\nB := 2;", testo_nuovo = "A := 3;\nB := 4;" });
        Assert.True(r.Ok, r.Error);
        Assert.Equal("// velocità\r\nA := 3;\r\nB := 4;\r\n", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(file)));
    }

    [Fact]
    public async Task Un_percorso_fuori_dal_progetto_e_rifiutato()
    {
        using var p = new ProgettoDiProva();
        var fuori = Path.Combine(Path.GetDirectoryName(p.Radice)!, "fuori-" + Guid.NewGuid().ToString("n") + ".txt");
        File.WriteAllText(fuori, "segreto");
        try
        {
            // Resolved from lavoro, ../.. lands in the parent of the project root, which is where
            // the outside file was created.
            var rel = Path.Combine("..", "..", Path.GetFileName(fuori));
            await AssertRifiutato(() => p.Esegui(new ReadFileTool(), new { area = "lavoro", percorso = rel }));
            await AssertRifiutato(() => p.Esegui(new WriteWorkFileTool(), new { percorso = "../originali/x.txt", contenuto = "no" }));
            await AssertRifiutato(() => p.Esegui(new CopyToWorkTool(), new { origine = rel, destinazione = "x.txt" }));
            Assert.False(File.Exists(Path.Combine(p.Radice, "originali", "x.txt")));
            Assert.False(File.Exists(Path.Combine(p.Radice, "lavoro", "x.txt")));
        }
        finally { File.Delete(fuori); }
    }

    /// <summary>
    /// A refusal may surface either as a result with Ok false or as PolicyViolationException; any
    /// other exception propagates and fails the test.
    /// </summary>
    private static async Task AssertRifiutato(Func<Task<ToolResult>> chiamata)
    {
        try
        {
            var r = await chiamata();
            Assert.False(r.Ok);
        }
        catch (PolicyViolationException) { }
    }
}
