/*
 * Runs the per-family engineering tools end to end on a project copy placed under copie in the
 * temporary project. Each family follows the same path: list sessions, open the copy, list units
 * and variables, export, and compile. CODESYS additionally validates, imports and recompiles, and
 * Machine Expert exports natively and imports a generated visualization. Ok looks a tool up by
 * name and fails the test on any error, so each step can rely on the previous one having
 * succeeded. TwinCAT needs no environment and edits a POU file in lavoro directly.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Tools.Tests;

/// <summary>
/// Gli strumenti generici di engineering per famiglia, come Workbench li registra, sui sostituti:
/// Logix attraverso il ponte 015 e il client sostituto dell'SDK; CODESYS e Machine Expert attraverso
/// lo script fisso e il sostituto dell'IDE (stubs/CodesysIde).
/// </summary>
public class IngegneriaMultimarcaTests
{
    /// <summary>
    /// Walks up from the test output directory to the first folder holding Directory.Build.props
    /// and treats it as the repository root; it throws if no ancestor has that file.
    /// </summary>
    private static string Radice
    {
        get
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "Directory.Build.props"))) return d.FullName;
            throw new InvalidOperationException("Radice del repository non trovata.");
        }
    }

    /// <summary>
    /// Builds the path of a file in another project's build output using the running tests'
    /// configuration folder. For example, if the base directory ends in bin/Release/net10.0, bin is
    /// at index i and Release at i+1, so cfg is Release; with no bin segment, Debug is used.
    /// </summary>
    private static string Uscita(string progetto, string file)
    {
        var parti = AppContext.BaseDirectory.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        var i = Array.LastIndexOf(parti, "bin");
        var cfg = i >= 0 && i + 1 < parti.Length ? parti[i + 1] : "Debug";
        // The framework folder is fixed at net10.0, so the other project must build to that
        // folder.
        var p = Path.Combine(Radice, progetto, "bin", cfg, "net10.0", file);
        // Asserting here makes an unbuilt solution fail with the missing path, rather than later
        // inside a tool.
        Assert.True(File.Exists(p), "Manca " + p + ": compilare la soluzione.");
        return p;
    }

    /// <summary>
    /// Single throws if the name is missing or appears twice in the list, so every name used below
    /// must be registered exactly once.
    /// </summary>
    private static async Task<JsonElement> Ok(ProgettoDiProva p, IReadOnlyList<IToolHandler> strumenti, string nome, object argomenti)
    {
        var r = await p.Esegui(strumenti.Single(t => t.Definition.Name == nome), argomenti);
        Assert.True(r.Ok, nome + ": " + r.Error);
        return ProgettoDiProva.Json(r);
    }

    /// <summary>
    /// XML content written to Linea.ACD. MainRoutine calls Motore, Motore calls Pompa, and no
    /// routine named Pompa is defined.
    /// </summary>
    private const string Acd = """
        <?xml version="1.0" encoding="UTF-8"?>
        <RSLogix5000Content SchemaRevision="1.0" SoftwareRevision="37.00">
         <Controller Name="Linea" ProcessorType="1756-L83E" MajorRev="37" MinorRev="11">
          <Tags><Tag Name="Avvio" TagType="Base" DataType="BOOL"><Description><![CDATA[Pulsante di avvio]]></Description></Tag></Tags>
          <Programs><Program Name="MainProgram"><Routines>
           <Routine Name="MainRoutine" Type="ST"><STContent><Line Number="0"><![CDATA[IF Avvio THEN JSR(Motore); END_IF;]]></Line></STContent></Routine>
           <Routine Name="Motore" Type="ST"><STContent><Line Number="0"><![CDATA[JSR(Pompa);]]></Line></STContent></Routine>
          </Routines></Program></Programs>
         </Controller>
        </RSLogix5000Content>
        """;

    [Fact]
    public async Task Logix_elenca_esporta_compila_sul_ponte_e_sul_client_sostituto()
    {
        using var p = new ProgettoDiProva();
        var copie = Path.Combine(p.Radice, "copie");
        Directory.CreateDirectory(copie);
        var acd = Path.Combine(copie, "Linea.ACD");
        File.WriteAllText(acd, Acd);
        var cliente = Uscita("stubs/LogixDesignerSdk", "RockwellAutomation.LogixDesigner.LogixProject.CSClient.dll");
        // The environment receives the bridge assembly path, plus delegates returning the copies
        // folder and the client assembly built under stubs/LogixDesignerSdk.
        using var env = new AmbienteLogixReale(Uscita("Zalvoro.Logix.Ponte", "Zalvoro.Logix.Ponte.dll"), () => copie, () => cliente, new Gelo());
        var t = StrumentiEngineering.Per(env, new ProfiloRockwell());

        var sessioni = await Ok(p, t, "logix_elenca_sessioni", new { });
        // The session list is expected to report the ACD just written in copie as its first
        // project.
        Assert.Equal(acd, sessioni.GetProperty("progetti")[0].GetProperty("percorso").GetString());
        await Ok(p, t, "logix_apri_copia", new { percorso_progetto = acd });
        // The copy must be opened before the list, export and compile calls that follow.
        var unita = await Ok(p, t, "logix_elenca_routine", new { });
        Assert.Contains(unita.GetProperty("unita").EnumerateArray(), u => u.GetProperty("nome").GetString() == "Motore");
        var variabili = await Ok(p, t, "logix_elenca_variabili", new { });
        Assert.Equal("Pulsante di avvio", variabili.GetProperty("tabelle")[0].GetProperty("variabili")[0].GetProperty("commento").GetString());

        await Ok(p, t, "logix_esporta_routine", new { nome = "MainRoutine", destinazione = "MainRoutine.L5X" });
        Assert.Contains("JSR(Motore)", File.ReadAllText(Path.Combine(p.Radice, "lavoro", "MainRoutine.L5X")));

        var compila = await Ok(p, t, "logix_compila", new { });
        // The compile is expected to fail with a message mentioning Pompa, which Motore calls but
        // nothing defines.
        Assert.Equal("compilazione fallita", compila.GetProperty("esito").GetString());
        Assert.Contains(compila.GetProperty("messaggi").EnumerateArray(), m => m.GetProperty("testo").GetString()!.Contains("Pompa"));
    }

    /// <summary>
    /// PLC_PRG reads Termico, which neither GVL nor PLC_PRG declares; this is what the first
    /// compile later reports.
    /// </summary>
    private const string ProgettoCodesys = """
        {"dispositivi":[{"nome":"Device","modello":"CODESYS Control Win V3 x64","firmware":"3.5.19.0","applicazioni":[{"nome":"Application","oggetti":[
         {"nome":"GVL","dichiarazione":"VAR_GLOBAL\n  Marcia AT %IX0.0 : BOOL; (* Pulsante di marcia *)\n  Motore : BOOL;\nEND_VAR"},
         {"nome":"PLC_PRG","dichiarazione":"PROGRAM PLC_PRG\nVAR\n  t1 : TON;\nEND_VAR","implementazione":"t1(IN := Marcia, PT := T#2S);\nMotore := t1.Q AND NOT Termico;"}]}]}]}
        """;

    /// <summary>L'ambiente CODESYS reale come Workbench lo costruisce, con l'eseguibile del sostituto dell'IDE fissato nelle impostazioni come lo fissa l'utente.</summary>
    private static AmbienteCodesysReale Codesys(ProgettoDiProva p, ProfiloFamigliaCodesys profilo, out string copia)
    {
        // The copy goes into copie, the same folder the returned environment is given as its
        // session source.
        var copie = Path.Combine(p.Radice, "copie");
        Directory.CreateDirectory(copie);
        copia = Path.Combine(copie, "Linea.project");
        File.WriteAllText(copia, ProgettoCodesys);
        // The store is disposed when this method returns, so the IDE path is read back from the
        // settings inside the return statement, while it is still open.
        using var store = new ZalvoroStore(Path.Combine(p.Radice, "zalvoro.db"));
        var imp = new Impostazioni(store);
        // Machine Expert profiles get LogicBuilderShell.exe and every other profile gets
        // CODESYS.exe, both under stubs/CodesysIde in the repository.
        imp.ImpostaEseguibileIde(profilo.Id, Path.Combine(Radice, "stubs", "CodesysIde",
            profilo is ProfiloSchneiderMachineExpert ? "LogicBuilderShell.exe" : "CODESYS.exe"), DateTimeOffset.UtcNow);
        // prove is resolved inside the workspace under the profile's tool prefix and passed to the
        // environment as a delegate.
        var prove = p.Progetto.Workspace.ResolveInside("prove", profilo.PrefissoStrumenti);
        return new AmbienteCodesysReale(profilo,
            new EsecutoreScriptIde(new ComandoIde(imp.EseguibileIde(profilo.Id)), Path.Combine(p.Radice, "ponti", "codesys"), profilo.Ambiente, new Gelo()),
            () => copie, () => prove, "");
    }

    [Fact]
    public async Task Codesys_elenca_esporta_compila_e_importa_nella_copia_attraverso_lo_script()
    {
        using var p = new ProgettoDiProva();
        var profilo = new ProfiloCodesys();
        // Both tool sets go into one list, so every name used below is looked up in it.
        var t = StrumentiEngineering.Per(Codesys(p, profilo, out var copia), profilo).Concat(StrumentiSchneider.PerCodesys(profilo)).ToList();

        Assert.Equal(copia, (await Ok(p, t, "codesys_elenca_sessioni", new { })).GetProperty("progetti")[0].GetProperty("percorso").GetString());
        await Ok(p, t, "codesys_apri_copia", new { percorso_progetto = copia });
        var pou = await Ok(p, t, "codesys_elenca_pou", new { });
        Assert.Equal("PLC_PRG", pou.GetProperty("unita")[0].GetProperty("nome").GetString());
        var variabili = (await Ok(p, t, "codesys_elenca_variabili", new { })).GetProperty("tabelle")[0].GetProperty("variabili");
        Assert.Contains(variabili.EnumerateArray(), v => v.GetProperty("nome").GetString() == "Marcia" && v.GetProperty("indirizzo").GetString() == "%IX0.0");

        await Ok(p, t, "codesys_esporta_pou", new { nome = "PLC_PRG", destinazione = "PLC_PRG.st" });
        var st = File.ReadAllText(Path.Combine(p.Radice, "lavoro", "PLC_PRG.st"));
        Assert.Contains("NOT Termico", st);

        var compila = await Ok(p, t, "codesys_compila", new { });
        Assert.Equal("compilazione fallita", compila.GetProperty("esito").GetString());
        var messaggio = compila.GetProperty("messaggi")[0];
        // The first message is expected to carry code C0046 and row 2, the implementation line
        // that reads Termico.
        Assert.Equal("C0046", messaggio.GetProperty("codice").GetString());
        Assert.Equal(2, messaggio.GetProperty("riga").GetInt32());

        // Replacing Termico with GVL.Motore removes the undeclared name, so after the import the
        // next compile is expected to succeed.
        p.Scrivi("lavoro", "PLC_PRG.st", st.Replace("NOT Termico", "NOT GVL.Motore"));
        Assert.True((await Ok(p, t, "codesys_valida_st", new { percorso = "PLC_PRG.st" })).GetProperty("importabile").GetBoolean());
        var importa = await Ok(p, t, "codesys_importa_pou", new { percorso = "PLC_PRG.st", nome = "PLC_PRG" });
        // sostituita is expected true because PLC_PRG already exists in the copy.
        Assert.True(importa.GetProperty("sostituita").GetBoolean());
        // The import writes into the copy file itself, which now holds the edited line.
        Assert.Contains("NOT GVL.Motore", File.ReadAllText(copia));
        Assert.Equal("compilazione riuscita", (await Ok(p, t, "codesys_compila", new { })).GetProperty("esito").GetString());
    }

    [Fact]
    public async Task Machine_expert_visualizzazione_dall_export_nativo_all_import_nella_copia()
    {
        using var p = new ProgettoDiProva();
        var profilo = new ProfiloSchneiderMachineExpert();
        var env = Codesys(p, profilo, out var copia);
        // The profile's engineering tools are joined by the offline multi-brand tools and by the
        // native export and visualization import tools, all built on the same environment.
        var t = StrumentiEngineering.Per(env, profilo).Concat(MultimarcaOfflineTools.Create())
            .Append(new CodesysEsportaNativoTool(env)).Append(new CodesysImportaVisualizzazioneTool(env)).ToList();

        await Ok(p, t, "machine_expert_apri_copia", new { percorso_progetto = copia });
        await Ok(p, t, "codesys_esporta_nativo", new { destinazione = "nativo.xml" });
        var oggetti = (await Ok(p, t, "codesys_analizza_export", new { percorso = "nativo.xml" })).GetProperty("objects");
        // The GUID of Application from the analysed export becomes the page's parentGuid, matching
        // the path Device/Application in the spec.
        var app = oggetti.EnumerateArray().Single(o => o.GetProperty("name").GetString() == "Application").GetProperty("guid").GetString();

        // The visualization catalogue is expected to list at least one type before a page is
        // generated.
        Assert.True((await Ok(p, t, "codesys_catalogo_visualizzazione", new { })).GetProperty("types").GetArrayLength() > 0);
        p.Scrivi("lavoro", "pagina.json", JsonSerializer.Serialize(new { name = "Pagina", parentGuid = app, path = new[] { "Device", "Application" },
            elements = new object[] { new { type = "Lamp", @params = new { x = 10, y = 10, variable = "GVL.Motore" } } } }));
        await Ok(p, t, "codesys_genera_visualizzazione", new { specifica = "pagina.json", destinazione = "Pagina.xml" });
        await Ok(p, t, "codesys_importa_visualizzazione", new { percorso = "Pagina.xml" });
        // After the import, the page name appears in quotes in the copy file.
        Assert.Contains("\"Pagina\"", File.ReadAllText(copia));
    }

    [Fact]
    public async Task Twincat_legge_e_modifica_una_pou_nella_copia_in_lavoro()
    {
        using var p = new ProgettoDiProva();
        p.Scrivi("lavoro", "tc/MAIN.TcPOU", """
            <?xml version="1.0" encoding="utf-8"?>
            <TcPlcObject Version="1.1.0.1"><POU Name="MAIN" Id="{0a1b2c3d-0000-0000-0000-000000000001}" SpecialFunc="None">
            <Declaration><![CDATA[PROGRAM MAIN
            VAR
              bMarcia : BOOL;
              bMotore : BOOL;
            END_VAR]]></Declaration>
            <Implementation><ST><![CDATA[bMotore := bMarcia;]]></ST></Implementation></POU></TcPlcObject>
            """);
        // Only tools whose names start with twincat_ are kept; this test needs no engineering
        // environment.
        var t = MultimarcaOfflineTools.Create().Where(x => x.Definition.Name.StartsWith("twincat_", StringComparison.Ordinal)).ToList();

        var letto = await Ok(p, t, "twincat_leggi_progetto", new { percorso = "tc/MAIN.TcPOU" });
        var pou = letto.GetProperty("pagina")[0];
        Assert.Contains("bMarcia : BOOL", pou.GetProperty("dichiarazione").GetString());
        // The hash from the previous read goes in sha256_atteso, and the id of the first POU
        // selects which POU to change.
        await Ok(p, t, "twincat_modifica_pou", new { percorso = "tc/MAIN.TcPOU", id = pou.GetProperty("id").GetString(),
            sha256_atteso = letto.GetProperty("sha256").GetString(), implementazione = "bMotore := bMarcia AND NOT bMotore;" });
        var riletto = await Ok(p, t, "twincat_leggi_progetto", new { percorso = "tc/MAIN.TcPOU" });
        Assert.Equal("bMotore := bMarcia AND NOT bMotore;", riletto.GetProperty("pagina")[0].GetProperty("implementazione").GetString());
        // The rewritten file must keep the XML declaration followed by a single newline before the
        // root element.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<TcPlc", File.ReadAllText(Path.Combine(p.Radice, "lavoro", "tc", "MAIN.TcPOU")));
    }
}
