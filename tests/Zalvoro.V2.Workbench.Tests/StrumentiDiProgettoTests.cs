/*
 * Tests the project's source, analysis, command, skill, memory and knowledge tools through
 * EsecutoreStrumenti, so each call returns an outcome instead of just success or error. The
 * constructor starts an HTTP listener on a free loopback port that serves one catalogue page,
 * builds the bench with that address, and creates the conversation and task that the executor
 * records calls against. Riesce requires the outcome Riuscita, and ComandoConAssenso handles the
 * consent round trip that commands need. Scrivi and ImportaListaIo place the input files each test
 * needs, either in workspace areas or through the Importer.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Local;

namespace Zalvoro.V2.Workbench.Tests;

/// <summary>
/// Gli strumenti di fonti, analisi, comandi, skill, memoria e conoscenza come li registra il banco (ToolsFor),
/// su una commessa fatta qui: documenti importati dall'Importer, un sorgente PLC e un file AutomationML.
/// Le chiamate passano dall'esecutore con la policy del punto d'esecuzione sui permessi del banco, come in
/// PlcTests: quella intera del banco si ferma prima, al cancello della licenza, che qui non c'è.
/// </summary>
public sealed class StrumentiDiProgettoTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so every test has its own folder, bench, task and
    /// listener.
    /// </summary>
    private readonly string _cartella = Directory.CreateTempSubdirectory("zalvoro-prog-").FullName;
    private readonly Local.Workbench _wb;
    private readonly Project _p;
    private readonly AgentTask _attivita;
    private readonly EsecutoreStrumenti _esecutore;
    /// <summary>
    /// Answers the bench's knowledge catalogue requests over loopback, and is closed first in
    /// Dispose.
    /// </summary>
    private readonly System.Net.HttpListener _portale = new();

    /// <summary>Una lezione pubblicata, come la dà la pagina del catalogo del portale.</summary>
    private static readonly LezioneTecnica Pubblicata = new("software", "python", "3.12",
        "Il controllo di un file generato fallisce", "Generare il file prima del controllo", "comando ripetuto con uscita 0");

    public StrumentiDiProgettoTests()
    {
        // Il portale è un'impostazione: qui un ascoltatore del test su una porta libera di 127.0.0.1 che
        // risponde alla sola pagina del catalogo della conoscenza.
        var porta = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        porta.Start();
        var indirizzo = $"http://127.0.0.1:{((System.Net.IPEndPoint)porta.LocalEndpoint).Port}/";
        porta.Stop();
        _portale.Prefixes.Add(indirizzo);
        _portale.Start();
        // The serving loop runs in the background and its task is discarded. It ends when the
        // listener is closed.
        _ = Task.Run(RispondiCatalogo);
        // An HttpListener prefix must end with a slash, while the bench is given the base address
        // without it.
        _wb = WorkbenchTests.Banco(_cartella, indirizzo.TrimEnd('/'));
        _p = _wb.CreateProject("Linea Nord", "Officine Rossi", "A");
        // The executor needs a task to attach calls and events to, and the skill test later reads
        // events by this task's id.
        var conv = _wb.Store.CreateConversation(new Conversation(Guid.NewGuid().ToString("n"), _p.ProjectId, "prova", _wb.Clock.Now));
        _attivita = _wb.Store.CreateTask(new AgentTask(Guid.NewGuid().ToString("n"), conv.ConversationId, _p.ProjectId, "prova",
            AgentTaskStatus.Created, StopReason.None, "", BudgetLimits.Default, _wb.Clock.Now, _wb.Clock.Now));
        // Tools come from ToolsFor and permissions from the bench's grants, the same sources the
        // bench itself uses.
        _esecutore = new EsecutoreStrumenti(_wb.Store, _wb.ToolsFor(_p.ProjectId), new ExecutionPointPolicy(_wb.Grants), _wb.Clock);
    }

    private async Task RispondiCatalogo()
    {
        while (_portale.IsListening)
        {
            System.Net.HttpListenerContext c;
            // GetContextAsync throws once the listener is closed, and that exception ends the
            // loop.
            try { c = await _portale.GetContextAsync(); } catch (Exception) { return; }
            // Only the catalogue path is answered. Any other path gets a 404.
            if (c.Request.Url!.AbsolutePath == "/api/conoscenza/catalogo")
            {
                // A page with a single published lesson built from Pubblicata, whose fingerprint
                // is computed by the lesson itself.
                var pagina = new PaginaConoscenza([new LezionePubblicata(1, Guid.NewGuid().ToString("n"), Pubblicata.Impronta(),
                    Pubblicata, DateTimeOffset.UtcNow, 3, 0, 0)], null);
                c.Response.ContentType = "application/json";
                await c.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(pagina, JsonOpts.Default));
            }
            else c.Response.StatusCode = 404;
            // Closing the response sends it, including the 404 case with an empty body.
            c.Response.Close();
        }
    }

    public void Dispose()
    {
        _portale.Close();
        _wb.Dispose();
        // Microsoft.Data.Sqlite keeps pooled connections open after use, so the pools are cleared
        // before the folder holding the database is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_cartella, true); } catch (IOException) { }
    }

    /// <summary>
    /// Every call gets a fresh call id, and the arguments are serialised from an anonymous object
    /// whose property names are the tool's argument names.
    /// </summary>
    private Task<RisultatoEsecuzione> Esegui(string strumento, object argomenti) =>
        _esecutore.EseguiAsync(_attivita, _p, Guid.NewGuid().ToString("n"), strumento,
            JsonSerializer.Serialize(argomenti), null, CancellationToken.None);

    private async Task<JsonElement> Riesce(string strumento, object argomenti)
    {
        var r = await Esegui(strumento, argomenti);
        // On failure the message shows both the outcome and the reason.
        Assert.True(r.Esito == EsitoStrumento.Riuscita, $"{strumento}: {r.Esito}: {r.Motivo}");
        return JsonDocument.Parse(r.RisultatoJson).RootElement.Clone();
    }

    /// <summary>Un comando chiede l'assenso per quel testo: concesso per la richiesta, si esegue.</summary>
    private async Task<JsonElement> ComandoConAssenso(object argomenti)
    {
        var prima = await Esegui("esegui_comando", argomenti);
        Assert.Equal(EsitoStrumento.ServeAssenso, prima.Esito);
        // Consent is granted on behalf of "operatore" for the call id of the refused attempt, and
        // a refusal returns a null permission along with its reason.
        var (permesso, motivo) = _wb.ConcediPerRichiesta(_attivita, prima.CallId, "operatore");
        Assert.True(permesso is not null, motivo);
        // The same arguments are sent again and must now succeed.
        return await Riesce("esegui_comando", argomenti);
    }

    private string Scrivi(string area, string rel, string testo)
    {
        var f = _p.Workspace.ResolveInside(area, rel);
        // Creates any intermediate folders, such as "plc/" for "plc/Main.scl".
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        File.WriteAllText(f, testo);
        return f;
    }

    /// <summary>Una lista I/O in Excel, importata come la importa /importa: passa dall'estrattore dei fogli.</summary>
    private PlantDocument ImportaListaIo()
    {
        // The workbook is written outside the workspace and brought in through the Importer as
        // revision "B", so the sheet goes through the extractor.
        var fuori = Path.Combine(_cartella, "lista-io.xlsx");
        using (var cartella = new XLWorkbook())
        {
            var f = cartella.AddWorksheet("Ingressi");
            f.Cell(1, 1).Value = "Indirizzo"; f.Cell(1, 2).Value = "Sigla"; f.Cell(1, 3).Value = "Descrizione";
            f.Cell(2, 1).Value = "%I0.0"; f.Cell(2, 2).Value = "-SB1"; f.Cell(2, 3).Value = "Pulsante marcia nastro";
            // The row for -SQ3 at %I0.2 is cited by the memory test, and the schema check is
            // expected to flag it.
            f.Cell(3, 1).Value = "%I0.2"; f.Cell(3, 2).Value = "-SQ3"; f.Cell(3, 3).Value = "Finecorsa carrello";
            cartella.SaveAs(fuori);
        }
        return _wb.Importer.Import(_p, fuori, "B", null, null).Document;
    }

    [Fact]
    public async Task Fonti_ImportateSiElencanoSiCercanoESiLeggono()
    {
        var manuale = Path.Combine(_cartella, "manuale-nastro.txt");
        File.WriteAllText(manuale, "Il nastro N1 parte con il pulsante -SB1.\nLa velocita' nominale e' 1,5 m/s.\n");
        var importato = _wb.Importer.Import(_p, manuale, "A", null, null);
        Assert.False(importato.GiaPresente);
        // A second import of the same file must report that it is already present.
        Assert.True(_wb.Importer.Import(_p, manuale, "A", null, null).GiaPresente);
        var foglio = ImportaListaIo();
        Assert.Equal("dati", foglio.Kind);

        var elenco = await Riesce("elenca_documenti", new { });
        var trovati = await Riesce("cerca_nelle_fonti", new { query = "Finecorsa carrello" });
        var letto = await Riesce("leggi_documento", new { documento = importato.Document.DocumentId });

        // There are two documents, the manual and the sheet, because the repeated import added
        // nothing.
        Assert.Equal(2, elenco.GetProperty("documents").GetArrayLength());
        // A hit in a spreadsheet reports both its file name and its sheet name.
        var estratto = trovati.GetProperty("estratti")[0];
        Assert.Equal("lista-io.xlsx", estratto.GetProperty("file").GetString());
        Assert.Equal("Ingressi", estratto.GetProperty("foglio").GetString());
        Assert.Contains("velocita' nominale", letto.GetProperty("testo").GetString());
    }

    [Fact]
    public async Task Analisi_AutomationMlRelazioniConfrontoCatenaESchema()
    {
        Scrivi("originali", "impianto.aml", """
            <?xml version="1.0" encoding="utf-8"?>
            <CAEXFile SchemaVersion="3.0" FileName="impianto.aml" xmlns="http://www.dke.de/CAEX">
              <InstanceHierarchy Name="Impianto">
                <InternalElement Name="Nastro1" ID="e1"><ExternalInterface Name="Motore" ID="i1" /></InternalElement>
              </InstanceHierarchy>
            </CAEXFile>
            """);
        // Main calls FC_Nastro. The "plc" and "campo" copies of FC_Nastro differ only by "AND NOT
        // Termico", which is the difference the comparison must report.
        Scrivi("lavoro", "plc/Main.scl", "ORGANIZATION_BLOCK \"Main\"\nBEGIN\n    \"FC_Nastro\"();\nEND_ORGANIZATION_BLOCK\n");
        Scrivi("lavoro", "plc/FC_Nastro.scl", "FUNCTION \"FC_Nastro\" : Void\nBEGIN\n    \"Motore\" := \"Marcia\" AND NOT \"Termico\";\nEND_FUNCTION\n");
        Scrivi("lavoro", "campo/FC_Nastro.scl", "FUNCTION \"FC_Nastro\" : Void\nBEGIN\n    \"Motore\" := \"Marcia\";\nEND_FUNCTION\n");
        ImportaListaIo();
        var plc = (await Riesce("scada_dichiara_dispositivo", new { nome = "PLC_1" })).GetProperty("identificativo").GetString();
        // Only Marcia becomes a tag, with an address written without "%". The schema check below
        // still must not flag %I0.0, while %I0.2 has no tag and must be flagged.
        await Riesce("scada_crea_tag", new { dispositivo = plc, nome = "Marcia", tipo = "Bool", indirizzo = "I0.0", accesso = "Lettura" });

        var aml = await Riesce("leggi_automationml", new { area = "originali", percorso = "impianto.aml" });
        var relazioni = await Riesce("analizza_relazioni_plc", new { area = "lavoro", sottocartella = "plc", bersaglio = "FC_Nastro" });
        // These paths include the area prefix, unlike the other analysis calls, which take the
        // area or subfolder separately.
        var confronto = await Riesce("confronta_software_plc", new { prima = "lavoro/plc/FC_Nastro.scl", dopo = "lavoro/campo/FC_Nastro.scl" });
        // The address map links each symbol to an I/O address for the logic-chain analysis of
        // Motore.
        var catena = await Riesce("analizza_catena_logica", new { percorso_blocco = "plc/FC_Nastro.scl", bersaglio = "Motore",
            mappa_indirizzi = new { Marcia = "%I0.0", Termico = "%I0.1", Motore = "%Q0.0" } });
        var schema = await Riesce("verifica_schema_plc", new { sottocartella_blocchi = "plc" });

        Assert.Equal("Nastro1", aml.GetProperty("voci")[0].GetProperty("nome").GetString());
        Assert.Equal("Main", Assert.Single(relazioni.GetProperty("risultati").EnumerateArray()).GetProperty("da").GetString());
        // The report path comes back with the "artefatti/" prefix, which is removed before it is
        // resolved inside that area.
        Assert.Contains("Prima: `Motore <= (Marcia AND NOT Termico)`", File.ReadAllText(_p.Workspace.ResolveInside("artefatti",
            confronto.GetProperty("artefattoVerbaleMd").GetString()!["artefatti/".Length..])));
        Assert.Equal("Motore <= (Marcia AND NOT Termico)", catena.GetProperty("catene")[0].GetProperty("espressione").GetString());
        var anomalie = schema.GetProperty("primeAnomalie").EnumerateArray().ToArray();
        Assert.Contains(anomalie, a => a.GetProperty("indirizzo").GetString() == "%I0.2");
        Assert.DoesNotContain(anomalie, a => a.GetProperty("indirizzo").GetString() == "%I0.0");
    }

    [Fact]
    public async Task ComandoArtefattoEInventario()
    {
        var inventario = await Riesce("inventario_software", new { });
        // The command writes esito.txt into "lavoro", and the output is expected as "pronto" with
        // no trailing newline.
        var comando = await ComandoConAssenso(new { comando = "echo pronto > esito.txt; cat esito.txt", shell = "sh" });
        // The artifact path is given relative to the area, comes back with the "artefatti/" prefix
        // and must also be recorded in the store.
        var artefatto = await Riesce("salva_artefatto", new { percorso = "rapporti/prova.md", contenuto = "# Prova", tipo = "report",
            descrizione = "rapporto di prova", stato = "Proposed" });

        Assert.Equal(15, inventario.GetProperty("prodotti").GetArrayLength());
        Assert.Equal("pronto", comando.GetProperty("uscita").GetString());
        Assert.Equal(0, comando.GetProperty("codiceUscita").GetInt32());
        Assert.True(File.Exists(_p.Workspace.ResolveInside("lavoro", "esito.txt")));
        Assert.Equal("artefatti/rapporti/prova.md", artefatto.GetProperty("artefatto").GetString());
        Assert.Contains(_wb.Store.Artifacts(_p.ProjectId), a => a.RelativePath == "rapporti/prova.md");
    }

    [Fact]
    public async Task Skill_SiElencanoESiLeggono_LUsoResta()
    {
        // The skill is installed straight into the bench. Reading it through the tool must leave a
        // SkillUsata event on the task.
        _wb.Skill.Installa(new Skill("diagnosi-nastro", "1.2", "Come si diagnostica un nastro fermo", "ufficio tecnico",
            ["plc_leggi_indirizzo"], ["solo lettura"], "Leggi prima il consenso di marcia."));

        var elenco = await Riesce("elenca_skill", new { });
        var skill = await Riesce("leggi_skill", new { nome = "diagnosi-nastro" });

        Assert.Contains(elenco.GetProperty("skill").EnumerateArray(), s => s.GetProperty("nome").GetString() == "diagnosi-nastro");
        Assert.Equal("Leggi prima il consenso di marcia.", skill.GetProperty("corpo").GetString()?.Trim());
        Assert.Contains(_wb.Store.Events(_attivita.TaskId), e => e.Kind == TaskEventKind.SkillUsata);
    }

    [Fact]
    public async Task Memoria_FattoConFonteEDomandaApertaSiRileggono()
    {
        var doc = ImportaListaIo();

        var fatto = await Riesce("registra_fatto_di_progetto", new { chiave = "SQ3.indirizzo", valore = "Il finecorsa -SQ3 e' su %I0.2",
            tipo_fonte = "Document", riferimento_fonte = "lista-io.xlsx foglio Ingressi riga 3", revisione = "B" });
        // This fact cites a file that was never imported, so the test expects the executor not to
        // report success.
        var inventata = await Esegui("registra_fatto_di_progetto", new { chiave = "X", valore = "Y", tipo_fonte = "Document",
            riferimento_fonte = "schema-inventato.pdf" });
        await Riesce("registra_domanda_aperta", new { soggetto = "-SQ3", informazione_mancante = "tipo di contatto",
            conseguenza = "polarita' non verificabile" });
        // The memory tool returns a single JSON string, not an object.
        var memoria = (await Riesce("leggi_memoria_progetto", new { })).GetString()!;

        Assert.True(fatto.GetProperty("verificata").GetBoolean());
        Assert.Contains(doc.FileName, fatto.GetProperty("dove").GetString());
        Assert.NotEqual(EsitoStrumento.Riuscita, inventata.Esito);
        Assert.Contains("Il finecorsa -SQ3 e' su %I0.2", memoria);
        Assert.Contains("manca: tipo di contatto", memoria);
    }

    [Fact]
    public async Task Conoscenza_DallErroreAllaCorrezioneVerificata()
    {
        // "test -f" exits 1 while pronto.txt is missing and 0 once the file has been written,
        // which gives an error run and a passing run of the same command.
        var prova = new { comando = "test -f pronto.txt", shell = "sh" };
        var errore = await ComandoConAssenso(prova);
        await Riesce("scrivi_file_di_lavoro", new { percorso = "pronto.txt", contenuto = "ok" });
        // L'assenso a un comando vale una volta sola: lo stesso testo, rieseguito, chiede un assenso nuovo.
        var riuscita = await ComandoConAssenso(prova);
        Assert.Equal(1, errore.GetProperty("codiceUscita").GetInt32());
        Assert.True(riuscita.GetProperty("riuscito").GetBoolean());

        var ciclo = await Riesce("leggi_ciclo_verifica", new { });
        // The recorded runs are expected to have esitoUtile of false, missing, true, missing. The
        // switch maps true to true, false to false and a missing value to null.
        var prove = (await Riesce("leggi_prove_correzione", new { })).GetProperty("voci").EnumerateArray().ToArray();
        long Seq(int i) => prove[i].GetProperty("seq").GetInt64();
        Assert.Equal([false, null, true, null], prove.Select(v => (v.TryGetProperty("esitoUtile", out var e) ? e.ValueKind : JsonValueKind.Null) switch
            { JsonValueKind.True => true, JsonValueKind.False => (bool?)false, _ => null }).ToArray());
        // The seq values from the runs are passed in: run 0 as the error, run 1 as the correction
        // and run 2 as the proof.
        var correzione = await Riesce("registra_correzione_verificata", new { prodotto = "python", versione = "3.12",
            sintomo = "Il controllo del file di prova fallisce", causa = "Il file atteso non era stato generato",
            soluzione = "Generare il file prima del controllo", condizioni = "Quando il controllo legge un file generato",
            errore = Seq(0), correzione = Seq(1), prova = Seq(2) });
        // A local search for "file" must return the correction just recorded first.
        var locali = await Riesce("leggi_correzioni_locali", new { cerca = "file" });
        var lezione = await Riesce("proponi_lezione_condivisa", new { categoria = "software", prodotto = "Python", versione = "3.12",
            problema = "Controllo di un file non ancora generato", soluzione = "Generare prima il file", verifica = "comando ripetuto, uscita 0" });
        var scheda = await Riesce("registra_esperienza_tecnica", new { prodotto = "python", versione = "3.12", problema = "ambiente",
            passi = "controlla_versione,ripeti_prova" });
        // The search reaches the catalogue served by the listener, and its first entry must be the
        // lesson built from Pubblicata.
        var trovata = (await Riesce("cerca_conoscenza_condivisa", new { prodotto = "python", versione = "3.12", cerca = "file generato" }))
            .GetProperty("voci")[0];
        // The verdict names the lesson by the id and fingerprint from the search and cites run 2
        // as its proof.
        var riscontro = await Riesce("registra_esito_lezione", new { id = trovata.GetProperty("id").GetString(),
            impronta = trovata.GetProperty("impronta").GetString(), esito = "utile", prova = Seq(2) });

        // Il comando non dichiara superata/pass/errori: per il ciclo la scrittura resta da riverificare.
        Assert.Equal("modifiche_da_riverificare", ciclo.GetProperty("stato").GetString());
        Assert.Equal("scrivi_file_di_lavoro", Assert.Single(ciclo.GetProperty("modifiche").EnumerateArray()).GetProperty("strumento").GetString());
        Assert.Equal(correzione.GetProperty("id").GetString(), locali.GetProperty("voci")[0].GetProperty("id").GetString());
        Assert.Equal("locale, da controllare", lezione.GetProperty("stato").GetString());
        Assert.False(string.IsNullOrEmpty(scheda.GetProperty("id").GetString()));
        Assert.Equal(Pubblicata.Impronta(), trovata.GetProperty("impronta").GetString());
        // Senza partecipazione attiva il riscontro, ammesso dalla prova, non si invia.
        Assert.False(riscontro.GetProperty("registrato").GetBoolean());
    }
}
