using System.Text.Json;
using System.Xml.Linq;

namespace Zalvoro.Ponti.Tests;

/// <summary>Il ponte Logix (net10.0, con dotnet come lo avvia Tools) sul client sostituto dell'SDK.</summary>
public sealed class PonteLogixTests
{
    /// <summary>
    /// Written as the content of the .ACD file, so the version, model and routine names asserted
    /// below come from this text.
    /// </summary>
    private const string Progetto = """
        <?xml version="1.0" encoding="UTF-8"?>
        <RSLogix5000Content SchemaRevision="1.0" SoftwareRevision="37.00">
         <Controller Name="Linea" ProcessorType="1756-L83E" MajorRev="37" MinorRev="11">
          <Tags><Tag Name="Avvio" TagType="Base" DataType="BOOL"/></Tags>
          <Programs><Program Name="MainProgram"><Routines>
           <Routine Name="MainRoutine" Type="ST"><STContent><Line Number="0"><![CDATA[IF Avvio THEN JSR(Motore); END_IF;]]></Line></STContent></Routine>
           <Routine Name="Motore" Type="ST"><STContent><Line Number="0"><![CDATA[Avvio := 0;]]></Line></STContent></Routine>
          </Routines></Program></Programs>
         </Controller>
        </RSLogix5000Content>
        """;

    /// <summary>
    /// Uses DOTNET_HOST_PATH when it is set and non-empty, otherwise relies on "dotnet" being on
    /// PATH.
    /// </summary>
    private static string Dotnet => Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { Length: > 0 } h ? h : "dotnet";

    private static JsonElement Dato(JsonElement r)
    {
        // On failure the message shows the whole reply. On success only the "dato" payload is
        // returned.
        Assert.True(Processi.Ok(r), r.ToString());
        return r.GetProperty("dato");
    }

    [Fact]
    public void Sdk_apri_unita_esporta_sul_client_sostituto()
    {
        var cartella = Processi.Temporanea();
        var copie = Path.Combine(cartella, "copie");
        Directory.CreateDirectory(copie);
        var acd = Path.Combine(copie, "Linea.ACD");
        File.WriteAllText(acd, Progetto);
        var cliente = Processi.Uscita("stubs/LogixDesignerSdk", "net10.0", "RockwellAutomation.LogixDesigner.LogixProject.CSClient.dll");
        // Quoted because the path is concatenated into a single argument string and may contain
        // spaces.
        var ponteDll = "\"" + Processi.Uscita("Zalvoro.Logix.Ponte", "net10.0", "Zalvoro.Logix.Ponte.dll") + "\"";

        var sdk = Processi.Avvia(Dotnet, ponteDll + " --sdk", cartella, new Dictionary<string, string> { ["ZALVORO_LOGIX_CLIENTE"] = cliente });
        // The output line is tab-separated, and only its first two fields are compared.
        Assert.Equal(cliente + "\tRockwellAutomation.LogixDesigner.LogixProject", string.Join('\t', Processi.Riga(sdk).Split('\t').Take(2)));
        Assert.Equal(0, Processi.Chiudi(sdk));

        var ponte = Processi.Avvia(Dotnet, ponteDll, cartella);
        Dato(Processi.Domanda(ponte, new { id = 1, cmd = "avvia", arg = new { cliente } }));
        // radiceCopie is the folder that holds the .ACD file.
        var aperto = Dato(Processi.Domanda(ponte, new { id = 2, cmd = "apri", arg = new { progetto = "p", percorso = acd, radiceCopie = copie } }));
        Assert.Equal("37.00", aperto.GetProperty("versione").GetString());
        Assert.Equal("1756-L83E", aperto.GetProperty("modello").GetString());

        var unita = Dato(Processi.Domanda(ponte, new { id = 3, cmd = "unita", arg = new { progetto = "p" } })).GetProperty("unita");
        Assert.Contains(unita.EnumerateArray(), u => u.GetProperty("nome").GetString() == "MainRoutine" && u.GetProperty("tipo").GetString() == "ROUTINE");

        // The test does not create the "export" folder.
        var file = Path.Combine(cartella, "export", "MainRoutine.L5X");
        var esporta = Dato(Processi.Domanda(ponte, new { id = 4, cmd = "esporta", arg = new { progetto = "p", nome = "MainRoutine", destinazione = file } }));
        Assert.Equal("MainRoutine", esporta.GetProperty("nome").GetString());
        // The exported file must contain a Routine element with Use="Target".
        Assert.Contains(XDocument.Load(file).Descendants("Routine"), r => (string?)r.Attribute("Use") == "Target");

        // "scarica" is not accepted, yet the bridge keeps running and still exits 0 once its input
        // is closed.
        Assert.False(Processi.Ok(Processi.Domanda(ponte, new { id = 5, cmd = "scarica", arg = new { } })));
        Assert.Equal(0, Processi.Chiudi(ponte));
    }
}
