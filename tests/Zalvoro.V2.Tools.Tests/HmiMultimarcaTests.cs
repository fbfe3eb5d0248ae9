/*
 * Generates files for two HMI families from JSON specs and reads them back. For Weintek it writes
 * a tag CSV plus a license text; for Optix it writes a NetLogic C# class. It also checks that two
 * tags on the same device, register and address make CSV generation fail.
 */
namespace Zalvoro.V2.Tools.Tests;

public class HmiMultimarcaTests
{
    [Fact]
    public async Task Weintek_e_optix_scrivono_file_nuovi_che_si_rileggono()
    {
        using var p = new ProgettoDiProva();
        var strumenti = StrumentiHmiMultimarca.Per();
        p.Scrivi("lavoro", "tag.json", """{"tag":[{"nome":"Marcia","dispositivo":"PLC 1","registro":"M","indirizzo":"10.3","tipo":"bit","commento":"consenso, nastro"},{"nome":"Velocita","dispositivo":"PLC 1","registro":"D","indirizzo":"200","tipo":"float32"}]}""");
        // cartella names the folder under lavoro where tag.csv and the license file are written.
        var csv = await p.Esegui(strumenti.Single(t => t.Definition.Name == "weintek_genera_tag_csv"), new { specifica = "tag.json", cartella = "weintek" });
        Assert.True(csv.Ok, csv.Error);
        var righe = File.ReadAllLines(Path.Combine(p.Radice, "lavoro", "weintek", "tag.csv"));
        // Each tag becomes one line with no header. Type bit becomes Bit and float32 becomes
        // 32-bit Float, a comment containing a comma is quoted, and a missing comment leaves the
        // last field empty.
        Assert.Equal(new[] { "Marcia,PLC 1,M,10.3,Bit,\"consenso, nastro\"", "Velocita,PLC 1,D,200,32-bit Float," }, righe);
        Assert.True(File.Exists(Path.Combine(p.Radice, "lavoro", "weintek", "LICENSE-EasyBuilder.txt")));

        p.Scrivi("lavoro", "doppio.json", """{"tag":[{"nome":"A","dispositivo":"PLC","registro":"D","indirizzo":"1","tipo":"int16"},{"nome":"B","dispositivo":"PLC","registro":"D","indirizzo":"1","tipo":"int16"}]}""");
        // Tags A and B both use PLC, D, 1, so this generation is expected to fail.
        Assert.False((await p.Esegui(strumenti.Single(t => t.Definition.Name == "weintek_genera_tag_csv"), new { specifica = "doppio.json", cartella = "doppio" })).Ok);

        p.Scrivi("lavoro", "optix.json", """{"nome":"Linea","contenitore":"UI/MainWindow","variabili":[{"nome":"Velocita","tipo":"Float"}],"widgets":[{"nome":"Motore1","tipo":"UI/Widgets/MotorWidget","alias":"MotorAlias","bersaglio":"Model/Motor1","x":10,"y":20}]}""");
        var optix = await p.Esegui(strumenti.Single(t => t.Definition.Name == "optix_genera_netlogic"), new { specifica = "optix.json", cartella = "optix" });
        Assert.True(optix.Ok, optix.Error);
        var cs = File.ReadAllText(Path.Combine(p.Radice, "lavoro", "optix", "Linea.cs"));
        Assert.Contains("public class Linea : BaseNetLogic", cs);
        // The alias is written as a verbatim C# string literal, hence the @ before the opening
        // quote.
        Assert.Contains("SetAlias(@\"MotorAlias\"", cs);
    }
}
