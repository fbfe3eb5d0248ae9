/*
 * Runs the PLC tools that the workbench registers for a project against a stub PLC started by the
 * PlcFinto collection fixture, with one protocol configuration per test. Each test builds a fresh
 * workbench, project, declared PLC, read grant, conversation and task. Every call then goes
 * through EsecutoreStrumenti, so reads run on the standing grant while writes and CPU commands
 * first come back asking for consent. The expected values are those the stub serves, and some
 * tests read back what they wrote.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers.Tests;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Local;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Workbench.Tests;

/// <summary>
/// Gli strumenti PLC come li registra il banco (ToolsFor), contro il PLC sostituto avviato su porte libere.
/// Le chiamate passano dall'esecutore con la policy del punto d'esecuzione sui permessi del banco: quella
/// intera del banco si ferma prima, al cancello della licenza, che qui non c'è.
/// </summary>
[Collection("PlcFinto")]
public sealed class PlcTests(PlcFintoAvviato plc) : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder for the workbench, and Dispose removes it.
    /// </summary>
    private readonly string _cartella = Directory.CreateTempSubdirectory("zalvoro-plc-").FullName;
    private Local.Workbench? _wb;

    public void Dispose()
    {
        _wb?.Dispose();
        // Pooled SQLite connections would keep the database files open, so the pools are cleared
        // before the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_cartella, true); } catch (IOException) { }
    }

    private sealed record Banco(Local.Workbench Wb, Project Progetto, EsecutoreStrumenti Esecutore, AgentTask Attivita);

    /// <summary>
    /// Any protocol name other than the first three falls through to EtherNetIp. OPC UA gets an
    /// endpoint URL built from the stub's host and port instead of host and port fields, and starts
    /// with no security.
    /// </summary>
    private ConfigurazionePlc Configurazione(string protocollo) => protocollo switch
    {
        "S7" => new ConfigurazionePlc("S7", "S7-1500", plc.Host, plc.Porte["s7"], 0, 1),
        "ModbusTcp" => new ConfigurazionePlc("ModbusTcp", "", plc.Host, plc.Porte["modbus"],
            Opzioni: new() { ["ordine"] = "ABCD" }, Parametri: new() { ["unitId"] = "1" }),
        "OpcUa" => new ConfigurazionePlc("OpcUa", "", "", 0, Parametri: new()
            { ["url"] = $"opc.tcp://{plc.Host}:{plc.Porte["opcua"]}", ["sicurezza"] = "None", ["politica"] = "None" }),
        _ => new ConfigurazionePlc("EtherNetIp", "", plc.Host, plc.Porte["eip"],
            Opzioni: new() { ["famiglia"] = "ControlLogix" }, Parametri: new() { ["percorso"] = "1,0" }),
    };

    /// <summary>Un banco con una commessa Siemens, il PLC dichiarato e il permesso di lettura della connessione.</summary>
    private Banco Nuovo(ConfigurazionePlc cfg)
    {
        _wb = WorkbenchTests.Banco(_cartella);
        var p = _wb.CreateProject("Linea 1", "Cliente", "A");
        _wb.DichiaraPlc(p.ProjectId, cfg);
        // Only RuntimeRead is granted, which is why the write and CPU tools return ServeAssenso
        // until a per-request grant is made.
        _wb.Concedi(p.ProjectId, EffectClass.RuntimeRead, null, "prova");
        var conv = _wb.Store.CreateConversation(new Conversation(Guid.NewGuid().ToString("n"), p.ProjectId, "prova", _wb.Clock.Now));
        var t = _wb.Store.CreateTask(new AgentTask(Guid.NewGuid().ToString("n"), conv.ConversationId, p.ProjectId, "prova",
            AgentTaskStatus.Created, StopReason.None, "", BudgetLimits.Default, _wb.Clock.Now, _wb.Clock.Now));
        // The executor runs the project's tools from ToolsFor and checks each call against the
        // workbench's grants.
        var esecutore = new EsecutoreStrumenti(_wb.Store, _wb.ToolsFor(p.ProjectId), new ExecutionPointPolicy(_wb.Grants), _wb.Clock);
        return new Banco(_wb, p, esecutore, t);
    }

    /// <summary>
    /// Every call gets a new call id, and its arguments are serialized from an anonymous object.
    /// </summary>
    private static Task<RisultatoEsecuzione> Esegui(Banco b, string strumento, object argomenti) =>
        b.Esecutore.EseguiAsync(b.Attivita, b.Progetto, Guid.NewGuid().ToString("n"), strumento,
            JsonSerializer.Serialize(argomenti), null, CancellationToken.None);

    private static JsonElement Json(RisultatoEsecuzione r)
    {
        // On failure the message shows the outcome and its reason, so a refused call says why
        // instead of failing later on parsing.
        Assert.True(r.Esito == EsitoStrumento.Riuscita, $"{r.Esito}: {r.Motivo}");
        return JsonDocument.Parse(r.RisultatoJson).RootElement;
    }

    /// <summary>Una chiamata d'operazione fisica: senza permesso chiede l'assenso; concesso per quella richiesta, si esegue.</summary>
    private static async Task<RisultatoEsecuzione> EseguiConAssenso(Banco b, string strumento, object argomenti)
    {
        var prima = await Esegui(b, strumento, argomenti);
        // Without a write grant the first call must stop at ServeAssenso, and its CallId is what
        // the per-request grant is issued for.
        Assert.Equal(EsitoStrumento.ServeAssenso, prima.Esito);
        var (permesso, motivo) = b.Wb.ConcediPerRichiesta(b.Attivita, prima.CallId, "operatore");
        Assert.True(permesso is not null, motivo);
        // The repeat call has a new call id and is expected to run on the grant just made.
        return await Esegui(b, strumento, argomenti);
    }

    [Theory]
    [InlineData("S7", "IB0", "Byte", "5")]
    [InlineData("ModbusTcp", "30001", "Int", "230")]
    [InlineData("OpcUa", "ns=2;s=Velocita", "DInt", "1500")]
    [InlineData("EtherNetIp", "Temperatura", "Real", "21.5")]
    public async Task LeggiIndirizzo_SuOgniProtocollo(string protocollo, string indirizzo, string tipo, string atteso)
    {
        var b = Nuovo(Configurazione(protocollo));
        var r = Json(await Esegui(b, "plc_leggi_indirizzo", new { indirizzo, tipo }));
        Assert.True(r.GetProperty("qualita").GetString() == "Good", r.ToString());
        // Values are compared as text because the JSON kind depends on the data type, for example
        // Real 21.5 against Byte 5.
        Assert.Equal(atteso, r.GetProperty("value").ToString());
    }

    [Fact]
    public async Task LeggiIndirizzi_UnGiroSolo_ConIlCattivoDichiarato()
    {
        var b = Nuovo(Configurazione("ModbusTcp"));
        // 41500 is expected to fail: buoni counts 2 of the 3 entries, and the bad entry appears in
        // position 2 with quality Bad instead of making the whole call fail.
        var r = Json(await Esegui(b, "plc_leggi_indirizzi", new { voci = new[] {
            new { indirizzo = "30001", tipo = "Int" }, new { indirizzo = "10002", tipo = "Bool" }, new { indirizzo = "41500", tipo = "Int" } } }));
        Assert.Equal(2, r.GetProperty("buoni").GetInt32());
        var c = r.GetProperty("campioni");
        Assert.Equal("230", c[0].GetProperty("value").ToString());
        Assert.Equal("True", c[1].GetProperty("value").ToString(), ignoreCase: true);
        Assert.Equal("Bad", c[2].GetProperty("qualita").GetString());
    }

    [Fact]
    public async Task S7Leggi_PiuIndirizzi_EStatoDellaConnessione()
    {
        var b = Nuovo(Configurazione("S7"));
        // The addresses are given as one comma-separated string of address:type pairs, and the
        // results come back in the same order.
        var r = Json(await Esegui(b, "s7_leggi", new { indirizzi = "IB0:Byte, I0.2:Bool, I0.1:Bool" }));
        var l = r.GetProperty("letture");
        Assert.Equal("5", l[0].GetProperty("valore").ToString());
        Assert.Equal("True", l[1].GetProperty("valore").ToString(), ignoreCase: true);
        Assert.Equal("False", l[2].GetProperty("valore").ToString(), ignoreCase: true);

        var s7 = Json(await Esegui(b, "s7_stato_connessione", new { }));
        Assert.True(s7.GetProperty("connessioneDichiarata").GetBoolean());
        var plc = Json(await Esegui(b, "plc_stato_connessione", new { }));
        Assert.Equal("S7", plc.GetProperty("configurazione_salvata").GetProperty("protocollo").GetString());
    }

    [Fact]
    public async Task CampionaFinestra_SalvaLaTraccia()
    {
        var b = Nuovo(Configurazione("ModbusTcp"));
        // Samples every 100 ms for 1 s. The trace lands in artefatti under campionamenti, with a
        // file name built from nome_artefatto, and must hold at least 2 samples, all reading 230.
        var r = Json(await Esegui(b, "plc_campiona_finestra", new { voci = new[] { new { indirizzo = "30001", tipo = "Int", etichetta = "Tensione" } },
            intervallo_ms = 100, durata_secondi = 1.0, nome_artefatto = "prova" }));
        var traccia = JsonDocument.Parse(File.ReadAllText(b.Progetto.Workspace.ResolveInside("artefatti", "campionamenti/prova.campionamento-plc.json"))).RootElement;
        Assert.True(traccia.GetProperty("tempi").GetProperty("campioniRegistrati").GetInt32() >= 2, r.ToString());
        Assert.All(traccia.GetProperty("canali")[0].GetProperty("valori").EnumerateArray(), v => Assert.Equal("230", v.GetString()));
    }

    [Fact]
    public async Task RaggiXLogica_TrovaIlContattoCheBlocca()
    {
        var b = Nuovo(Configurazione("S7"));
        var blocco = b.Progetto.Workspace.ResolveInside("lavoro", "Motore.scl");
        Directory.CreateDirectory(Path.GetDirectoryName(blocco)!);
        File.WriteAllText(blocco, "FUNCTION \"Motore\" : Void\nBEGIN\n    \"Uscita\" := \"Start\" AND \"Consenso\";\nEND_FUNCTION\n");
        // The block sets Uscita := Start AND Consenso, and the two operands are mapped to I0.0 and
        // I0.1. The stub reads I0.1 as false (see the S7 read test), so Consenso is expected as
        // the first cause.
        var r = Json(await Esegui(b, "plc_raggi_x_logica", new { percorso_blocco = "Motore.scl", bersaglio = "Uscita",
            mappa_indirizzi = new Dictionary<string, string> { ["Start"] = "I0.0", ["Consenso"] = "I0.1" } }));
        Assert.Equal(2, r.GetProperty("operandiLetti").GetInt32());
        Assert.Contains("Consenso", r.GetProperty("catene")[0].GetProperty("cause")[0].GetString());
    }

    [Fact]
    public async Task TabellaMonitor_AggiuntaLetturaELogger()
    {
        var b = Nuovo(Configurazione("EtherNetIp"));
        Json(await Esegui(b, "plc_tabella_monitor", new { azione = "crea_tabella", nome = "Linea",
            voci = new[] { new { simbolo = "Velocita", indirizzo = "Velocita", tipo = "DInt" }, new { simbolo = "Marcia", indirizzo = "Marcia", tipo = "Bool" } } }));
        var stato = Json(await Esegui(b, "plc_tabella_monitor", new { azione = "connetti" }));
        var righe = stato.GetProperty("righe");
        Assert.Equal("1500", righe[0].GetProperty("valoreTesto").GetString());
        Assert.Equal("ONLINE", stato.GetProperty("cpu").GetProperty("statoOperativo").GetString());
        Assert.Equal("EtherNetIp", stato.GetProperty("bersaglio").GetProperty("protocollo").GetString());

        // Logs every 50 ms for about 500 ms. The single CSV must have at least 3 lines, and line
        // index 1 must carry Velocita's 1500 with quality Good.
        Json(await Esegui(b, "plc_tabella_monitor", new { azione = "logger_avvia", nome = "prova", intervallo_ms = 50 }));
        await Task.Delay(500);
        Json(await Esegui(b, "plc_tabella_monitor", new { azione = "logger_ferma" }));
        var csv = Directory.GetFiles(b.Progetto.Workspace.ResolveInside("artefatti", "."), "*.csv", SearchOption.AllDirectories);
        var righeCsv = File.ReadAllLines(Assert.Single(csv));
        Assert.True(righeCsv.Length >= 3, string.Join("\n", righeCsv));
        Assert.Contains(",1500,Good", righeCsv[1]);
    }

    [Fact]
    public async Task ScriviIndirizzo_SenzaAssensoNo_ConAssensoSiERilegge()
    {
        // DB1.DBW2 is written as Int 4242 and later read back with the same address and type.
        var (indirizzo, tipo, valore) = ("DB1.DBW2", "Int", "4242");
        var b = Nuovo(Configurazione("S7"));
        var scrittura = new { indirizzo, tipo, valore, motivo = "prova" };
        var r = Json(await EseguiConAssenso(b, "plc_scrivi_indirizzo", scrittura));
        Assert.True(r.GetProperty("confermataInRilettura").GetBoolean(), r.ToString());
        // Il permesso era per una volta: la stessa scrittura torna a chiedere l'assenso.
        Assert.Equal(EsitoStrumento.ServeAssenso, (await Esegui(b, "plc_scrivi_indirizzo", scrittura)).Esito);
        var letto = Json(await Esegui(b, "plc_leggi_indirizzo", new { indirizzo, tipo }));
        Assert.Equal(valore, letto.GetProperty("value").ToString());
    }

    [Fact]
    public async Task ComandaCpu_StopERunSuS7()
    {
        var b = Nuovo(Configurazione("S7"));
        // STOP and RUN each need their own consent, since a grant covers only one request.
        var stop = Json(await EseguiConAssenso(b, "plc_comanda_cpu", new { modo = "STOP", motivo = "prova" }));
        Assert.Equal("STOP", stop.GetProperty("statoOsservato").GetString());
        var run = Json(await EseguiConAssenso(b, "plc_comanda_cpu", new { modo = "RUN", motivo = "prova" }));
        Assert.Equal("RUN", run.GetProperty("statoOsservato").GetString());
    }

    [Fact]
    public async Task OpcUa_CertificatoInAttesa_FidatoPoiSiLegge()
    {
        var cfg = Configurazione("OpcUa");
        // Parametri is changed after the configuration is created but before Nuovo, so the PLC is
        // declared with SignAndEncrypt and Basic256Sha256.
        cfg.Parametri!["sicurezza"] = "SignAndEncrypt";
        cfg.Parametri["politica"] = "Basic256Sha256";
        var b = Nuovo(cfg);
        var lettura = new { indirizzo = "ns=2;s=Versione", tipo = "String" };

        var rifiutata = await Esegui(b, "plc_leggi_indirizzo", lettura);
        Assert.NotEqual(EsitoStrumento.Riuscita, rifiutata.Esito);
        // The refused connection leaves exactly one pending certificate; trusting it by its
        // SHA-256 thumbprint lets the same read succeed.
        var inAttesa = Assert.Single(b.Wb.CertificatiOpcUa.InAttesa());
        b.Wb.CertificatiOpcUa.DichiaraFidato(inAttesa.ImprontaSha256);

        var r = Json(await Esegui(b, "plc_leggi_indirizzo", lettura));
        Assert.Equal("PlcFinto 1", r.GetProperty("value").GetString());
    }

    [Fact]
    public async Task CampoSimulato_LetturaEScritturaConAssenso()
    {
        var b = Nuovo(Configurazione("S7"));
        // Takes the first tag name of the project's simulated field.
        var nome = b.Wb.Plc(b.Progetto.ProjectId).Names.First();
        Json(await Esegui(b, "plc_leggi_campione", new { tag = nome }));
        Json(await EseguiConAssenso(b, "plc_scrivi_tag", new { tag = nome, valore = "1", motivo = "prova" }));
        // MOT01_RunningFb is expected to be refused even with consent.
        var nonCablato = await EseguiConAssenso(b, "plc_scrivi_tag", new { tag = "MOT01_RunningFb", valore = "1", motivo = "prova" });
        Assert.NotEqual(EsitoStrumento.Riuscita, nonCablato.Esito);
        // AN03_PV is set directly with quality Good, yet reading it is still expected to report it
        // as not utilizzabile.
        b.Wb.Plc(b.Progetto.ProjectId).Set("AN03_PV", "1.0", SampleQuality.Good, null);
        Assert.False(Json(await Esegui(b, "plc_leggi_campione", new { tag = "AN03_PV" })).GetProperty("utilizzabile").GetBoolean());
    }
}
