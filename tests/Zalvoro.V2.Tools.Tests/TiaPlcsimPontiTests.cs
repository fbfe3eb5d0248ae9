/*
 * Runs the tools against the real net48 bridges launched through mono, with stub programs standing
 * in for TIA Portal and PLCSIM Advanced. PontiSiemens is shared by every class in the PontiSiemens
 * collection. It locates the repository root, creates a scratch folder and sets process-wide
 * environment variables that tell the bridges where the stubs, their data and the bridge scripts
 * are. Most tests start a stub TIA host whose first output line gives its pid and project path,
 * attach to it and run a chain of tools in the order the tools require; in the end they close the
 * host's input and wait for it. The PLCSIM tests register instances with a stub panel and run test
 * plans through the PLCSIM bridge.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Zalvoro.V2.Tools.Tests;

/// <summary>
/// I ponti veri (net48, avviati con mono dagli script Zalvoro.Tia.Ponte/zalvoro-tia-ponte e
/// Zalvoro.Plcsim.Ponte/zalvoro-plcsim-ponte) sui sostituti di TIA Portal e PLCSIM Advanced, trovati
/// sotto ZALVORO_PROGRAMMI. Le impostazioni valgono per il processo: i test che le usano stanno in
/// una sola raccolta e non girano insieme.
/// </summary>
public sealed class PontiSiemens : IDisposable
{
    public string Radice { get; }
    /// <summary>
    /// A fresh temp folder per fixture instance; the stubs' data folders and every project opened
    /// by Tia live under it, and Dispose removes it.
    /// </summary>
    public string Banco { get; } = Directory.CreateTempSubdirectory("zalvoro-ponti-siemens-").FullName;
    public string PonteTia { get; }

    public PontiSiemens()
    {
        // Walks up from the test output folder until it reaches the directory holding
        // Directory.Build.props, which is then used as the root for the stubs and the bridge
        // scripts.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "Directory.Build.props"))) d = d.Parent;
        Radice = d.FullName;
        PonteTia = Path.Combine(Radice, "Zalvoro.Tia.Ponte", "zalvoro-tia-ponte");
        // These variables are set for the whole process rather than per test, which is why every
        // class using them shares one collection and is not run in parallel with the others.
        Environment.SetEnvironmentVariable("ZALVORO_PROGRAMMI", Path.Combine(Radice, "stubs", "bin", "Programmi"));
        Environment.SetEnvironmentVariable("TIA_FINTO_DATI", Path.Combine(Banco, "tia"));
        Environment.SetEnvironmentVariable("PLCSIM_FINTO_DATI", Path.Combine(Banco, "plcsim"));
        // The type is written as Tools.PonteTia because the property PonteTia in this class hides
        // the type name.
        Environment.SetEnvironmentVariable(Tools.PonteTia.VariabileAmbiente, PonteTia);
        Environment.SetEnvironmentVariable(PontePlcsim.VariabileAmbiente, Path.Combine(Radice, "Zalvoro.Plcsim.Ponte", "zalvoro-plcsim-ponte"));
    }

    public void Dispose()
    {
        // An IOException while deleting is ignored, so a leftover file does not make teardown
        // fail.
        try { Directory.Delete(Banco, true); } catch (IOException) { }
    }

    /// <summary>Il sostituto di TIA Portal con un progetto nuovo aperto; la prima riga e' «pid\tpercorso».</summary>
    public Process Tia(out string aperto) =>
        Mono("stubs/TiaPortal.Host", "TiaPortal.Host.exe", "\"" + Path.Combine(Banco, "progetti-" + Guid.NewGuid().ToString("N")) + "\"", out aperto);

    /// <summary>L'ambiente TIA reale sul ponte, con le cartelle delle copie nel progetto di prova.</summary>
    internal AmbienteTiaReale Ambiente(ProgettoDiProva p) =>
        new(PonteTia, "20", _ => false, () => Path.Combine(p.Radice, "copie-collaudate"), Path.Combine(p.Radice, "copie-tia"));

    /// <summary>Collega la commessa al progetto aperto dal sostituto, dalla sua prima riga.</summary>
    internal Task<Zalvoro.V2.Core.ToolResult> Collega(ProgettoDiProva p, IAmbienteTia env, string aperto) =>
        p.Esegui(new TiaAttachTool(env), new { pid = int.Parse(aperto.Split('\t')[0]), percorso_progetto = aperto.Split('\t')[1] });

    /// <summary>Un programma net48 dei sostituti, con mono; torna la prima riga che scrive.</summary>
    public Process Mono(string progetto, string exe, string argomenti, out string riga)
    {
        // Searches every build output below the project's bin folder and takes the most recently
        // written exe, so whichever configuration was built last is the one run; First throws if
        // none exists.
        var file = Directory.GetFiles(Path.Combine(Radice, progetto, "bin"), exe, SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
        // The exe path is quoted for mono's argument string. Standard input is redirected so the
        // tests can later close it, and standard output is decoded as UTF-8 without a BOM.
        var p = Process.Start(new ProcessStartInfo("mono", "\"" + file + "\" " + argomenti)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            StandardOutputEncoding = new UTF8Encoding(false),
            Environment = { ["TIA_FINTO_VERSIONE"] = "20" },
        })!;
        // Blocks until the child writes its first line, and yields an empty string if the stream
        // ends first. The caller owns the returned process and must end it.
        riga = p.StandardOutput.ReadLine() ?? "";
        return p;
    }
}

/// <summary>
/// Binds one shared PontiSiemens instance to every class marked [Collection("PontiSiemens")]; xUnit
/// runs the tests of one collection one after another.
/// </summary>
[CollectionDefinition("PontiSiemens")]
public sealed class RaccoltaPontiSiemens : ICollectionFixture<PontiSiemens> { }

[Collection("PontiSiemens")]
public sealed class TiaPontiTests(PontiSiemens banco)
{
    [Fact]
    public async Task Strumenti_tia_sul_ponte_sessioni_copia_import_compila_tag_salva_archivia()
    {
        using var p = new ProgettoDiProva();
        var host = banco.Tia(out var aperto);
        // The finally block closes the stub host's standard input and waits up to 30 s for it to
        // exit, after a failure as well as after a success.
        try
        {
            // The stub host's first line is "pid\tpath"; both halves are needed to attach.
            var pid = int.Parse(aperto.Split('\t')[0]);
            var percorso = aperto.Split('\t')[1];
            using var env = banco.Ambiente(p);

            var sessioni = await p.Esegui(new TiaListSessionsTool(env), new { });
            Assert.True(sessioni.Ok, sessioni.Error);
            // The session listing must include the stub host started above, found by its pid.
            Assert.Contains(ProgettoDiProva.Json(sessioni).GetProperty("sessioni").EnumerateArray(), s => s.GetProperty("pid").GetInt32() == pid);
            var collega = await p.Esegui(new TiaAttachTool(env), new { pid, percorso_progetto = percorso });
            Assert.True(collega.Ok, collega.Error);

            var blocchi = await p.Esegui(new TiaListBlocksTool(env), new { tipo = "FB" });
            Assert.True(blocchi.Ok, blocchi.Error);
            // The export writes under lavoro/export and happens before the working copy is
            // prepared; the same file is imported again further down.
            var esporta = await p.Esegui(new TiaExportBlockTool(env), new { blocco = "FB_Motore", destinazione = "export/FB_Motore.xml" });
            Assert.True(esporta.Ok, esporta.Error);

            // The imports follow the copy preparation; importing the block just exported reports
            // sostituito true because FB_Motore already exists.
            var copia = await p.Esegui(new TiaPreparaCopiaTool(env), new { });
            Assert.True(copia.Ok, copia.Error);
            var importa = await p.Esegui(new TiaImportBlockTool(env), new { percorso = "export/FB_Motore.xml", blocco = "FB_Motore" });
            Assert.True(importa.Ok, importa.Error);
            Assert.True(ProgettoDiProva.Json(importa).GetProperty("sostituito").GetBoolean());
            p.Scrivi("lavoro", "FB_Nastro.scl", "FUNCTION_BLOCK \"FB_Nastro\"\nVAR_INPUT Marcia : Bool; END_VAR\nVAR_OUTPUT Motore : Bool; END_VAR\nBEGIN\n  #Motore := #Marcia;\nEND_FUNCTION_BLOCK\n");
            // FB_Nastro is new on the first import; the second import, of a rewritten source, must
            // report that it replaced the existing block.
            var scl = await p.Esegui(new TiaImportBlockTool(env), new { percorso = "FB_Nastro.scl", blocco = "FB_Nastro" });
            Assert.True(scl.Ok, scl.Error);
            p.Scrivi("lavoro", "FB_Nastro.scl", "FUNCTION_BLOCK \"FB_Nastro\"\nBEGIN\n  ;\nEND_FUNCTION_BLOCK\n");
            var sostituisci = await p.Esegui(new TiaImportBlockTool(env), new { percorso = "FB_Nastro.scl", blocco = "FB_Nastro" });
            Assert.True(sostituisci.Ok && ProgettoDiProva.Json(sostituisci).GetProperty("sostituito").GetBoolean(), sostituisci.Error);
            p.Scrivi("lavoro", "FC_Aperta.scl", "FUNCTION \"FC_Aperta\" : Void\nBEGIN\n");
            // The source stops right after BEGIN, so the import is expected to fail with an error
            // naming the missing END_FUNCTION.
            Assert.Contains("END_FUNCTION", (await p.Esegui(new TiaImportBlockTool(env), new { percorso = "FC_Aperta.scl", blocco = "FC_Aperta" })).Error);

            var compila = await p.Esegui(new TiaCompileTool(env), new { });
            Assert.True(compila.Ok, compila.Error);
            Assert.Equal(0, ProgettoDiProva.Json(compila).GetProperty("errori").GetInt32());

            // TiaTagTool built with false only plans the change; the returned piano_tag and
            // sha256_piano must be passed on unchanged to the instance built with true, which
            // applies the plan.
            var piano = await p.Esegui(new TiaTagTool(env, false), new { modifiche_json = "[{\"azione\":\"crea\",\"tabella\":\"Tabella delle variabili standard\",\"nome\":\"Arresto\",\"tipo\":\"Bool\",\"indirizzo\":\"%I0.1\",\"commento\":\"Pulsante di arresto\",\"lingua\":\"it-IT\"}]" });
            Assert.True(piano.Ok, piano.Error);
            var pj = ProgettoDiProva.Json(piano);
            var applica = await p.Esegui(new TiaTagTool(env, true), new { piano_tag = pj.GetProperty("piano_tag").GetString(), sha256_piano = pj.GetProperty("sha256_piano").GetString() });
            Assert.True(applica.Ok, applica.Error);
            var variabili = await p.Esegui(new TiaTagsTool(env), new { });
            // The tag Arresto created by the plan must show up in the tag listing.
            Assert.Contains("Arresto", variabili.ResultJson);

            var salva = await p.Esegui(new TiaSaveProjectTool(env), new { });
            Assert.True(salva.Ok, salva.Error);
            var archivia = await p.Esegui(new TiaArchiveProjectTool(env), new { });
            Assert.True(archivia.Ok, archivia.Error);
        }
        finally { host.StandardInput.Close(); host.WaitForExit(30000); }
    }
}

[Collection("PontiSiemens")]
public sealed class TiaCandidatoDbPontiTests(PontiSiemens banco)
{
    [Fact]
    public async Task Piano_db_candidato_verificato_e_adottato_porta_il_nuovo_valore_iniziale()
    {
        using var p = new ProgettoDiProva();
        var host = banco.Tia(out var aperto);
        try
        {
            using var env = banco.Ambiente(p);
            Assert.True((await banco.Collega(p, env, aperto)).Ok);
            Assert.True((await p.Esegui(new TiaPreparaCopiaTool(env), new { })).Ok);

            // The DB plan sets Static/Soglia to 42. Its percorso and piano_dati feed the candidate
            // step, and the candidate's manifest feeds adoption, so the three calls must run in
            // this order.
            var piano = await p.Esegui(new TiaPianificaDbTool(env), new { blocco = "DB_Dati", modifiche_json = "{\"Static/Soglia\":\"42\"}" });
            Assert.True(piano.Ok, piano.Error);
            var j = ProgettoDiProva.Json(piano);
            var candidato = await p.Esegui(new TiaPreparaCandidatoDbTool(env), new { percorso = j.GetProperty("percorso").GetString(), blocco = "DB_Dati", piano_dati = j.GetProperty("piano_dati").GetString() });
            Assert.True(candidato.Ok, candidato.Error);
            var adotta = await p.Esegui(new TiaAdottaCandidatoDbTool(env), new { manifest = ProgettoDiProva.Json(candidato).GetProperty("manifest").GetString() });
            Assert.True(adotta.Ok, adotta.Error);

            Assert.True((await p.Esegui(new TiaExportBlockTool(env), new { blocco = "DB_Dati", destinazione = "dopo/DB_Dati.xml" })).Ok);
            // Exporting DB_Dati after adoption must show 42 as the start value, which proves the
            // adopted candidate reached the project.
            Assert.Contains("<StartValue>42</StartValue>", File.ReadAllText(Path.Combine(p.Radice, "lavoro", "dopo", "DB_Dati.xml")));
        }
        finally { host.StandardInput.Close(); host.WaitForExit(30000); }
    }
}

[Collection("PontiSiemens")]
public sealed class TiaLetturaPontiTests(PontiSiemens banco)
{
    [Fact]
    public async Task Strumenti_tia_di_lettura_dispositivi_hardware_esplora_fotografia_sul_ponte()
    {
        using var p = new ProgettoDiProva();
        var host = banco.Tia(out var aperto);
        try
        {
            using var env = banco.Ambiente(p);
            Assert.True((await banco.Collega(p, env, aperto)).Ok);

            var dispositivi = await p.Esegui(new TiaListDevicesTool(env), new { });
            Assert.True(dispositivi.Ok, dispositivi.Error);
            // The stub project has exactly one device; Single throws otherwise. Its id is used for
            // the snapshot below.
            var cpu = env.Dispositivi(p.Progetto.ProjectId).Single().Id;
            var hardware = await p.Esegui(new TiaHardwareTool(env), new { });
            Assert.True(hardware.Ok, hardware.Error);
            // The hardware listing must name this stub module.
            Assert.Contains("DI 16x24VDC BA_1", hardware.ResultJson);
            var stato = await p.Esegui(new TiaStatoEngineeringTool(env), new { });
            Assert.True(stato.Ok, stato.Error);
            var esplora = await p.Esegui(new TiaEsploraTool(env), new { });
            Assert.True(esplora.Ok, esplora.Error);
            var foto = await p.Esegui(new TiaFotografaSoftwareTool(env, new Orologio()), new { id_dispositivo = cpu });
            Assert.True(foto.Ok, foto.Error);
        }
        finally { host.StandardInput.Close(); host.WaitForExit(30000); }
    }
}

[Collection("PontiSiemens")]
public sealed class TiaCreaProgettoPontiTests(PontiSiemens banco)
{
    [Fact]
    public async Task Crea_progetto_posseduto_aggiunge_stazione_e_modulo_e_rifiuta_un_impronta_superata()
    {
        using var p = new ProgettoDiProva();
        // No stub host is started here: the project is created through the bridge itself, and each
        // changing call carries a fresh id_operazione.
        using var env = banco.Ambiente(p);
        var aCapo = await p.Esegui(new TiaCreaProgettoTool(env), new { nome = "Nuovo\n", id_operazione = Guid.NewGuid().ToString() });
        // A name containing a newline is rejected before any project is created.
        Assert.Contains("Nome non valido", aCapo.Error);
        var crea = await p.Esegui(new TiaCreaProgettoTool(env), new { nome = "Nuovo", id_operazione = Guid.NewGuid().ToString() });
        Assert.True(crea.Ok, crea.Error);
        var sessione = env.Require(p.Progetto.ProjectId);
        // The created session must be a working copy owned by Zalvoro.
        Assert.True(sessione.IsWorkingCopy && sessione.OwnedByZalvoro);
        string Impronta(Zalvoro.V2.Core.ToolResult r) => ProgettoDiProva.Json(r).GetProperty("impronta").GetString()!;
        var stato = await p.Esegui(new TiaStatoEngineeringTool(env), new { });
        Assert.True(stato.Ok, stato.Error);

        var stazione = await p.Esegui(new TiaAggiungiDispositivoTool(env), new { type_identifier = "OrderNumber:6ES7 511-1AK02-0AB0/V2.9", nome = "Stazione_1", nome_elemento = "PLC_1",
            impronta_hardware = Impronta(stato), id_operazione = Guid.NewGuid().ToString() });
        Assert.True(stazione.Ok, stazione.Error);
        stato = await p.Esegui(new TiaStatoEngineeringTool(env), new { });
        // The rack node's id is looked up by its name, Rack_0, in the state read after the station
        // was added.
        var rack = ProgettoDiProva.Json(stato).GetProperty("nodi").EnumerateArray().Single(n => n.GetProperty("nome").GetString() == "Rack_0").GetProperty("id").GetString();
        var modulo = await p.Esegui(new TiaInserisciModuloTool(env), new { elemento_padre = rack, type_identifier = "OrderNumber:6ES7 521-1BH00-0AB0/V2.1", nome = "DI_1", posizione = 2,
            impronta_hardware = Impronta(stato), id_operazione = Guid.NewGuid().ToString() });
        Assert.True(modulo.Ok, modulo.Error);
        // Reuses the impronta from the state read before DI_1 was inserted; the hardware has
        // changed since then, so the outdated fingerprint must be refused.
        var vecchia = await p.Esegui(new TiaInserisciModuloTool(env), new { elemento_padre = rack, type_identifier = "OrderNumber:6ES7 522-1BH01-0AB0/V2.1", nome = "DQ_1", posizione = 3,
            impronta_hardware = Impronta(stato), id_operazione = Guid.NewGuid().ToString() });
        Assert.False(vecchia.Ok);
    }
}

[Collection("PontiSiemens")]
public sealed class TiaHmiPontiTests(PontiSiemens banco)
{
    [Fact]
    public async Task Strumenti_hmi_inventario_export_import_e_compilazione_di_una_schermata_sul_ponte()
    {
        using var p = new ProgettoDiProva();
        var host = banco.Tia(out var aperto);
        try
        {
            using var env = banco.Ambiente(p);
            Assert.True((await banco.Collega(p, env, aperto)).Ok);
            // Crea returns the HMI tools as an array; as used here, index 0 lists, 1 exports, 2
            // compiles and 3 imports.
            var strumenti = TiaHmiTool.Crea(env);

            var inventario = await p.Esegui(strumenti[0], new { });
            Assert.True(inventario.Ok, inventario.Error);
            // The first inventory row is taken as the HMI device, which is then queried for its
            // screens.
            var hmi = ProgettoDiProva.Json(inventario).GetProperty("righe")[0].GetProperty("id").GetString();
            var schermate = await p.Esegui(strumenti[0], new { id_dispositivo = hmi, ambito = "schermate" });
            Assert.Equal("Principale", ProgettoDiProva.Json(schermate).GetProperty("righe")[0].GetProperty("percorso").GetString());

            var esporta = await p.Esegui(strumenti[1], new { id_dispositivo = hmi, tipo = "schermata", oggetto = "Principale", destinazione = "hmi/Principale.xml" });
            Assert.True(esporta.Ok, esporta.Error);
            Assert.Equal("Principale", Zalvoro.V2.Formati.HmiXml.Leggi(Path.Combine(p.Radice, "lavoro", "hmi", "Principale.xml")).Nome);
            // Exporting again onto an existing destination must fail instead of overwriting the
            // file.
            var ancora = await p.Esegui(strumenti[1], new { id_dispositivo = hmi, tipo = "schermata", oggetto = "Principale", destinazione = "hmi/Principale.xml" });
            Assert.False(ancora.Ok);

            Assert.True((await p.Esegui(new TiaPreparaCopiaTool(env), new { })).Ok);
            // The impronta returned by the export is passed as impronta_precedente on import, and
            // the import runs only after the copy has been prepared.
            var impronta = ProgettoDiProva.Json(esporta).GetProperty("esito").GetProperty("impronta").GetString();
            var importa = await p.Esegui(strumenti[3], new { id_dispositivo = hmi, tipo = "schermata", oggetto = "Principale", percorso = "hmi/Principale.xml", impronta_precedente = impronta });
            Assert.True(importa.Ok, importa.Error);
            Assert.True(ProgettoDiProva.Json(importa).GetProperty("esito").GetProperty("sostituito").GetBoolean());
            var compila = await p.Esegui(strumenti[2], new { id_dispositivo = hmi });
            Assert.True(compila.Ok, compila.Error);
            Assert.Equal(0, ProgettoDiProva.Json(compila).GetProperty("esito").GetProperty("errori").GetInt32());
        }
        finally { host.StandardInput.Close(); host.WaitForExit(30000); }
    }
}

[Collection("PontiSiemens")]
public sealed class PlcsimPontiTests(PontiSiemens banco)
{
    [Fact]
    public async Task Inventario_poi_live_scrive_e_rilegge_attraverso_il_ponte_trovato_dall_impostazione()
    {
        using var p = new ProgettoDiProva();
        // A random 8-character suffix keeps this instance apart from others registered with the
        // stub.
        var nome = "Banco_" + Guid.NewGuid().ToString("N")[..8];
        // The stub panel registers the instance with a tag Velocita and must exit with code 0
        // within 30 s; its standard error becomes the failure message.
        using (var pannello = banco.Mono("stubs/PlcsimAdvanced.Pannello", "PlcsimAdvanced.Pannello.exe", "registra " + nome + " \"tag=Velocita;Marker;Int;20;0\"", out _))
            Assert.True(pannello.WaitForExit(30000) && pannello.ExitCode == 0, pannello.StandardError.ReadToEnd());

        var inventario = await p.Esegui(new PlcsimInventarioTool(), new { });
        Assert.True(inventario.Ok, inventario.Error);
        Assert.Contains(ProgettoDiProva.Json(inventario).GetProperty("istanze").EnumerateArray(), i => i.GetProperty("nome").GetString() == nome);

        // Built without a path, the bridge is located through the environment variable that the
        // fixture set.
        var ponte = new PontePlcsim();
        var scritto = await ponte.EseguiAsync(new { Comando = "live", IstanzaLive = nome, OperazioneLive = "scrivi", ScritturaAbilitata = true,
            VociLive = new[] { new { Indirizzo = "Velocita", Tipo = "Int", Valore = "-1234" } } }, 60000, Path.Combine(p.Radice, "prove", "plcsim"), CancellationToken.None);
        Assert.True(scritto.GetProperty("scritture")[0].GetProperty("accettata").GetBoolean(), scritto.ToString());
        // The value written to the symbol Velocita is read back by the absolute address MW20 and
        // must be -1234, so in the registered instance both name the same location.
        var letto = await ponte.EseguiAsync(new { Comando = "live", IstanzaLive = nome, OperazioneLive = "leggi",
            VociLive = new[] { new { Indirizzo = "MW20", Tipo = "Int", Valore = "" } } }, 60000, Path.Combine(p.Radice, "prove", "plcsim"), CancellationToken.None);
        Assert.Equal(-1234, letto.GetProperty("campioni")[0].GetProperty("valore").GetInt32());
    }

    [Fact]
    public async Task Memoria_esportata_dalla_copia_tia_compilata_avvia_la_prova_su_plcsim()
    {
        using var p = new ProgettoDiProva();
        var host = banco.Tia(out var aperto);
        try
        {
            using var env = banco.Ambiente(p);
            Assert.True((await banco.Collega(p, env, aperto)).Ok);
            Assert.True((await p.Esegui(new TiaPreparaCopiaTool(env), new { })).Ok);
            // The hardware of PLC_1 is compiled on the prepared copy before its memory is
            // exported.
            var hardware = await p.Esegui(new TiaHardwareCompileTool(env), new { id_dispositivo = "PLC_1" });
            Assert.True(hardware.Ok, hardware.Error);

            var memoria = await p.Esegui(new PlcsimPreparaMemoriaTool(env), new { id_dispositivo = "PLC_1" });
            Assert.True(memoria.Ok, memoria.Error);
            var m = ProgettoDiProva.Json(memoria);
            // The plan takes the archive path and its SHA-256 from the memory export and sets
            // avviaProgramma to true, so the run must report that the program was started.
            p.Scrivi("lavoro", "piano.json", JsonSerializer.Serialize(new
            {
                formato = 1, nome = "con-programma", timeoutMs = 20000, avviaProgramma = true, formatoMemoria = "cartella_tia", articoloCpu = "6ES7 511-1AK02-0AB0",
                archivioMemoria = m.GetProperty("archivioMemoria").GetString(), sha256Archivio = m.GetProperty("sha256Archivio").GetString(),
                passi = new object[] { new { nome = "ingresso", azione = "input", area = "I", offset = 0, valori = new[] { 1 } } },
            }));
            var prova = await p.Esegui(new PlcsimEseguiProvaTool(), new { piano = "piano.json" });
            Assert.True(prova.Ok, prova.Error);
            var esito = ProgettoDiProva.Json(prova).GetProperty("esito");
            Assert.Equal("superata", esito.GetProperty("stato").GetString());
            Assert.True(esito.GetProperty("programmaAvviato").GetBoolean());
        }
        finally { host.StandardInput.Close(); host.WaitForExit(30000); }
    }

    [Fact]
    public async Task Prova_con_asserzione_che_passa_e_prova_con_asserzione_che_fallisce()
    {
        using var p = new ProgettoDiProva();
        string Piano(string file, string area, int atteso) => Path.GetFileName(p.Scrivi("lavoro", file, JsonSerializer.Serialize(new
        {
            formato = 1, nome = file, timeoutMs = 20000, avviaProgramma = false,
            passi = new object[] { new { nome = "ingresso", azione = "input", area = "I", offset = 2, valori = new[] { 7, 9 } },
                                   new { nome = "controllo", azione = "asserzione", area, offset = 2, valori = new[] { atteso, 9 }, timeoutMs = 200 } },
        })));
        var strumento = new PlcsimEseguiProvaTool();

        var passa = await p.Esegui(strumento, new { piano = Piano("passa.json", "I", 7) });
        Assert.True(passa.Ok, passa.Error);
        Assert.Equal("superata", ProgettoDiProva.Json(passa).GetProperty("esito").GetProperty("stato").GetString());

        // The same values are asserted on Q, where nothing wrote them. The tool call still
        // succeeds, and both the failure and the cleanup outcome are reported inside esito.
        var fallisce = await p.Esegui(strumento, new { piano = Piano("fallisce.json", "Q", 7) });
        Assert.True(fallisce.Ok, fallisce.Error);
        var esito = ProgettoDiProva.Json(fallisce).GetProperty("esito");
        Assert.Equal("fallita", esito.GetProperty("stato").GetString());
        Assert.Contains("Asserzione fallita", esito.GetProperty("errore").GetString());
        Assert.Equal("spenta_e_deregistrata", esito.GetProperty("pulizia").GetString());
    }
}
