/*
 * Tests the SCADA/HMI tools that the workbench registers for one project by calling each
 * registered handler directly. Each test gets a fresh workbench and project in its own temporary
 * folder. Esegui looks a tool up by name and runs it, and Riesce also requires success and returns
 * the parsed result. Tags need a device identifier, so most tests first call Dispositivo and then
 * create tags, pages or automation objects that refer to those tags. The last two tests call the
 * static package builder and read the embedded language catalogue without going through any tool.
 */
using System.IO.Compression;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Local;

namespace Zalvoro.V2.Workbench.Tests;

/// <summary>
/// Gli strumenti SCADA/HMI come li registra il Workbench (ToolsFor), su una commessa fatta qui.
/// Senza licenza l'esecutore li nega (lo prova WorkbenchTests): qui si chiama il gestore registrato,
/// come fa WorkbenchTests per scada_crea_pagina.
/// </summary>
public sealed class ScadaTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for every test, so each test gets its own folder,
    /// workbench and project.
    /// </summary>
    private readonly string _cartella = Directory.CreateTempSubdirectory("zalvoro-scada-").FullName;
    private readonly Local.Workbench _wb;
    private readonly Project _p;

    public ScadaTests()
    {
        // The project is created after the workbench exists because every tool lookup below goes
        // through this project's id.
        _wb = WorkbenchTests.Banco(_cartella);
        _p = _wb.CreateProject("Forno Nord", "Cliente", "A");
    }

    public void Dispose()
    {
        // The workbench is disposed before its folder is deleted. An IOException from the delete
        // is swallowed, so cleanup cannot fail a test that has already passed.
        _wb.Dispose();
        try { Directory.Delete(_cartella, true); } catch (IOException) { }
    }

    private async Task<ToolResult> Esegui(string nome, string argomenti)
    {
        // A failed TryGet means the tool is not registered for this project, and the tool name
        // becomes the assertion message.
        Assert.True(_wb.ToolsFor(_p.ProjectId).TryGet(nome, out var strumento), nome);
        // The argument text must be valid JSON, or Parse throws before the tool is ever reached.
        using var a = JsonDocument.Parse(argomenti);
        // Clone detaches the arguments from the JsonDocument that is disposed when this method
        // returns. The context uses fixed ids and a callback that ignores every message.
        return await strumento.ExecuteAsync(new ToolExecutionContext(_p, "t1", "c1", _ => { }), a.RootElement.Clone(), default);
    }

    private async Task<JsonElement> Riesce(string nome, string argomenti)
    {
        var esito = await Esegui(nome, argomenti);
        // On failure the message carries the tool's own error text.
        Assert.True(esito.Ok, $"{nome}: {esito.Error}");
        // Clone gives an element that does not depend on the parsed document, which is not kept.
        return JsonDocument.Parse(esito.ResultJson).RootElement.Clone();
    }

    private async Task<string> Dispositivo()
    {
        // The returned identifier is what the tag, contact-point and PLC-source tools expect in
        // their "dispositivo" argument.
        var d = await Riesce("scada_dichiara_dispositivo", """{"nome":"PLC_1"}""");
        return d.GetProperty("identificativo").GetString()!;
    }

    /// <summary>
    /// The property names of the anonymous object become the JSON keys, so these parameter names
    /// must match the tool's argument names. Access defaults to read-only.
    /// </summary>
    private Task<JsonElement> Tag(string dispositivo, string nome, string tipo, string indirizzo, string accesso = "Lettura") =>
        Riesce("scada_crea_tag", JsonSerializer.Serialize(new { dispositivo, nome, tipo, indirizzo, accesso }));

    [Fact]
    public async Task DispositivoETag_SiDichiaranoSiElencanoESiRinominano()
    {
        var plc = await Dispositivo();
        // In a $$ raw string, double braces interpolate and single braces stay literal JSON.
        await Riesce("scada_imposta_recapito", $$"""{"dispositivo":"{{plc}}","ambiente":"Banco","host":"127.0.0.1"}""");
        await Tag(plc, "Livello", "Real", "DB1.DBD0");
        await Tag(plc, "Marcia", "Bool", "DB1.DBX4.0");
        // Tags are renamed and deleted by name. After these two calls only "Livello_Serbatoio" is
        // left out of the two tags created.
        await Riesce("scada_rinomina_tag", """{"tag":"Livello","nome_nuovo":"Livello_Serbatoio"}""");
        await Riesce("scada_elimina_tag", """{"tag":"Marcia"}""");

        var dispositivi = await Riesce("scada_elenca_dispositivi", "{}");
        var tag = await Riesce("scada_elenca_tag", "{}");

        // There is one device, its single contact point keeps the host that was set above, and the
        // list holds only the renamed tag.
        Assert.Equal(1, dispositivi.GetProperty("dispositivi").GetInt32());
        Assert.Equal("127.0.0.1", dispositivi.GetProperty("elenco")[0].GetProperty("recapiti")[0].GetProperty("host").GetString());
        Assert.Equal("Livello_Serbatoio", Assert.Single(tag.GetProperty("tag").EnumerateArray()).GetProperty("nome").GetString());
    }

    [Fact]
    public async Task SorgentePlc_SiRegistraColSuoHash()
    {
        var plc = await Dispositivo();
        // The source goes into the "lavoro" area, and registration refers to it by a path relative
        // to that area.
        File.WriteAllText(_p.Workspace.ResolveInside("lavoro", "FB_Pompa.scl"), "FUNCTION_BLOCK FB_Pompa\nEND_FUNCTION_BLOCK\n");

        await Riesce("scada_registra_sorgente_plc",
            $$"""{"dispositivo":"{{plc}}","blocco":"FB_Pompa","tipo":"FB","percorso":"FB_Pompa.scl","accesso":"Standard"}""");
        var elenco = await Riesce("scada_elenca_sorgenti_plc", "{}");

        var sorgente = Assert.Single(elenco.GetProperty("elenco").EnumerateArray());
        // 64 characters is the hexadecimal length of a SHA-256 digest: 32 bytes at two characters
        // each.
        Assert.Equal(64, sorgente.GetProperty("sha256").GetString()!.Length);
    }

    [Fact]
    public async Task Pagina_OggettoLegatoAlTag_SiValidaESiVedeInAnteprima()
    {
        var plc = await Dispositivo();
        await Tag(plc, "Livello", "Real", "DB1.DBD0");
        await Riesce("scada_crea_pagina", """{"nome":"Panoramica"}""");
        // The returned objectId is the handle that the binding and move calls use below.
        var oggetto = (await Riesce("scada_aggiungi_oggetto",
            """{"pagina":"Panoramica","simbolo":"misura_analogica","etichetta_chiave":"ogg.livello","x":10,"y":20}"""))
            .GetProperty("objectId").GetString();

        // Validation runs before and after the object is bound to the tag and moved. The test
        // expects defects before and none after.
        var prima = await Riesce("scada_valida_pagina", """{"pagina":"Panoramica"}""");
        await Riesce("scada_collega_binding", $$"""{"oggetto":"{{oggetto}}","porta":"valore","tag":"Livello"}""");
        await Riesce("scada_sposta_oggetto", $$"""{"oggetto":"{{oggetto}}","x":30,"y":40}""");
        var dopo = await Riesce("scada_valida_pagina", """{"pagina":"Panoramica"}""");
        await Riesce("testi_imposta", """{"chiave":"ogg.livello","lingua":"en","valore":"Tank level"}""");
        // With only the English label set, the test expects two gaps still reported.
        var mancanti = await Riesce("testi_mancanti", "{}");
        // The preview resolves the label key in English, shows the moved position (x 30) and gives
        // the bound tag a simulated value.
        var anteprima = await Riesce("scada_anteprima_pagina", """{"pagina":"Panoramica","lingua":"en"}""");

        Assert.True(prima.GetProperty("difetti").GetInt32() > 0);
        Assert.Equal(0, dopo.GetProperty("difetti").GetInt32());
        Assert.Equal(2, mancanti.GetProperty("buchi").GetInt32());
        Assert.True(anteprima.GetProperty("simulato").GetBoolean());
        var visto = Assert.Single(anteprima.GetProperty("oggetti").EnumerateArray());
        Assert.Equal("Tank level", visto.GetProperty("etichetta").GetString());
        Assert.Equal(30, visto.GetProperty("x").GetInt32());
        var valore = Assert.Single(visto.GetProperty("valori").EnumerateArray());
        Assert.Equal("Livello", valore.GetProperty("tag").GetString());
        Assert.True(valore.GetProperty("simulato").GetBoolean());
    }

    [Fact]
    public async Task ComandoParametroEAllarme_SiDichiaranoESiElencano()
    {
        var plc = await Dispositivo();
        // The command and parameter tags are read-write, while the feedback and alarm tag keeps
        // the read-only default.
        await Tag(plc, "Pompa_Comando", "Bool", "DB1.DBX0.0", "LetturaScrittura");
        await Tag(plc, "Pompa_Marcia", "Bool", "DB1.DBX0.1");
        await Tag(plc, "Soglia", "Real", "DB1.DBD2", "LetturaScrittura");

        await Riesce("scada_crea_comando",
            """{"nome":"Pompa","tag":"Pompa_Comando","conferma_chiave":"comando.pompa","tag_esito_fisico":"Pompa_Marcia"}""");
        await Riesce("scada_crea_parametro", """{"nome":"Soglia","tag":"Soglia","minimo":0,"massimo":5}""");
        await Riesce("scada_crea_allarme", """{"nome":"Marcia","tag":"Pompa_Marcia","testo_chiave":"allarme.marcia","gravita":"Guasto"}""");
        // The "genere" value here and the role name in the next call are not accepted, so both
        // calls must fail. Only the first command then appears in the list.
        var sconosciuto = await Esegui("scada_crea_comando",
            """{"nome":"Altro","tag":"Pompa_Comando","conferma_chiave":"comando.altro","genere":"Aggancio"}""");
        var ruoloSbagliato = await Esegui("scada_crea_comando",
            """{"nome":"Arresto","tag":"Pompa_Comando","conferma_chiave":"comando.arresto","tag_esito_fisico":"Pompa_Marcia","ruolo_minimo":"Amministatore"}""");
        var elenco = await Riesce("scada_elenca_automazione", "{}");

        Assert.False(sconosciuto.Ok);
        Assert.False(ruoloSbagliato.Ok);
        Assert.Equal("Pompa_Comando", Assert.Single(elenco.GetProperty("comandi").EnumerateArray()).GetProperty("tag").GetString());
        Assert.Equal(5, Assert.Single(elenco.GetProperty("parametri").EnumerateArray()).GetProperty("massimo").GetDouble());
        Assert.Equal("Guasto", Assert.Single(elenco.GetProperty("allarmi").EnumerateArray()).GetProperty("gravita").GetString());
    }

    [Fact]
    public async Task TemaENavigazione_SiVedonoNellaBase()
    {
        await Riesce("scada_crea_pagina", """{"nome":"Panoramica"}""");

        var tema = await Riesce("scada_imposta_tema", """{"base":"chiaro","colori":{"accento":"#0b62d6"}}""");
        await Riesce("scada_imposta_navigazione", """{"principale":"Panoramica","ritorno_s":60}""");
        // The same colour is given for text and background, and the tool must reject it.
        var illeggibile = await Esegui("scada_imposta_tema", """{"colori":{"testo":"#ffffff","fondo":"#ffffff"}}""");
        var base_ = await Riesce("scada_mostra_base", "{}");

        Assert.Equal("chiaro", tema.GetProperty("tema").GetString());
        Assert.False(illeggibile.Ok);
        Assert.Equal("#0b62d6", base_.GetProperty("tema").GetProperty("colori").GetProperty("accento").GetString());
        var navigazione = base_.GetProperty("navigazione");
        Assert.Equal(60, navigazione.GetProperty("ritornoAllaPrincipaleS").GetInt32());
        // Only the main page and the return time were set, yet the navigation is expected to
        // include an "allarmi" view entry.
        Assert.Contains(navigazione.GetProperty("voci").EnumerateArray(), v => v.TryGetProperty("vista", out var vista) && vista.GetString() == "allarmi");
    }

    [Fact]
    public async Task RicettaStoricoELogo_SiDichiaranoNellaBase()
    {
        var plc = await Dispositivo();
        await Tag(plc, "Setpoint", "Real", "DB1.DBD0", "LetturaScrittura");
        // LogoJit supplies the logo bytes, which are written into "lavoro" so that
        // scada_imposta_logo can refer to them by a relative path.
        File.WriteAllBytes(_p.Workspace.ResolveInside("lavoro", "logo.png"), ProgettoBaseScada.LogoJit());

        await Riesce("scada_imposta_ricetta", """{"nome":"Produzione","voci":[{"tag":"Setpoint","minimo":0,"massimo":90}]}""");
        await Riesce("scada_imposta_record_ricetta", """{"ricetta":"Produzione","nome":"Prodotto_A","valori":{"Setpoint":65}}""");
        // Removing a record that was never set fails.
        var recordAssente = await Esegui("scada_imposta_record_ricetta", """{"ricetta":"Produzione","nome":"Prodotto_B","togli":true}""");
        await Riesce("scada_imposta_ricetta", """{"nome":"Vecchia","voci":[{"tag":"Setpoint","minimo":0,"massimo":10}]}""");
        // The "Vecchia" recipe is added and then removed, so the base is left with exactly one
        // recipe.
        await Riesce("scada_togli_ricetta", """{"nome":"Vecchia"}""");
        await Riesce("scada_imposta_storico", """{"aggiungi_tag":"Setpoint","ogni_s":5}""");
        await Riesce("scada_imposta_logo", """{"percorso":"logo.png"}""");
        var base_ = await Riesce("scada_mostra_base", "{}");

        Assert.False(recordAssente.Ok);
        var ricetta = Assert.Single(base_.GetProperty("ricette").EnumerateArray());
        Assert.Equal(65, ricetta.GetProperty("record")[0].GetProperty("valori").GetProperty("Setpoint").GetDouble());
        Assert.Equal(5, Assert.Single(base_.GetProperty("storico").GetProperty("serie").EnumerateArray()).GetProperty("ogniS").GetInt32());
        // The logo comes back as text that begins with its MIME type.
        Assert.StartsWith("image/png", base_.GetProperty("tema").GetProperty("logo").GetString());
    }

    [Fact]
    public async Task BaseScada_SiCostruisceESiVerificaComePacchetto_UnAssetCambiatoSiRifiuta()
    {
        var base_ = await Riesce("scada_crea_base", "{}");
        var pacchetto = await Riesce("costruisci_pacchetto", "{}");
        // The build returns a path with the "artefatti/" prefix, which is cut off because
        // verifica_pacchetto takes a path inside the artifacts area. For example,
        // "artefatti/x.zip" becomes "x.zip".
        var percorso = pacchetto.GetProperty("percorso").GetString()!["artefatti/".Length..];
        var buono = await Riesce("verifica_pacchetto", $$"""{"percorso":"{{percorso}}"}""");

        Assert.Equal("Panoramica", base_.GetProperty("pagina_principale").GetString());
        // If the check fails, the list of faults is shown.
        Assert.True(buono.GetProperty("valido").GetBoolean(), buono.GetProperty("guasti").ToString());

        var copia = _p.Workspace.ResolveInside("artefatti", "cambiato.zip");
        File.Copy(_p.Workspace.ResolveInside("artefatti", percorso), copia);
        // Only the copy is opened in Update mode, so the original package stays intact.
        using (var zip = ZipFile.Open(copia, ZipArchiveMode.Update))
        {
            using var scrittore = new StreamWriter(zip.GetEntry("testi/en.json")!.Open());
            // Truncating first means the new, shorter text leaves no old bytes behind. The archive
            // is written when the using block ends, which is before the verification below.
            scrittore.BaseStream.SetLength(0);
            scrittore.Write("""{"menu.panoramica":"Changed"}""");
        }
        var cambiato = await Riesce("verifica_pacchetto", """{"percorso":"cambiato.zip"}""");

        Assert.False(cambiato.GetProperty("valido").GetBoolean());
        // Verification must flag the copy and name the changed entry.
        Assert.Contains(cambiato.GetProperty("guasti").EnumerateArray(), g => g.ToString().Contains("testi/en.json"));
    }

    [Fact]
    public void PacchettoDellaBaseScada_DueCostruzioniDannoLoStessoSha256()
    {
        // Two builds with the same version into separate folders must hash the same, and the file
        // name is derived from the version.
        var primo = ProgettoBaseScada.CostruisciPacchetto(Path.Combine(_cartella, "uno"), "2.29.0");
        var secondo = ProgettoBaseScada.CostruisciPacchetto(Path.Combine(_cartella, "due"), "2.29.0");

        Assert.Equal("quaravia-base-scada-2.29.0.zip", Path.GetFileName(primo.Percorso));
        Assert.Equal(primo.Sha256, secondo.Sha256);
        // The text of the hash file must begin with the package's hash.
        Assert.StartsWith(primo.Sha256, File.ReadAllText(primo.FileSha256));
    }

    [Fact]
    public void CatalogoDelleLingue_ERisorsaDellaWorkbench()
    {
        // The catalogue is read as an embedded resource of the assembly that holds
        // LinguaInterfaccia.
        using var risorsa = typeof(LinguaInterfaccia).Assembly.GetManifestResourceStream("zalvoro-lingue.json");

        Assert.NotNull(risorsa);
        var catalogo = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(risorsa)!;
        // Each supported language must be a top-level key of the catalogue.
        Assert.All(LinguaInterfaccia.Supportate, l => Assert.True(catalogo.ContainsKey(l), l));
    }
}
