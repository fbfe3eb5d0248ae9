using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

// ===========================================================================
//  Strumenti TIA Portal.
//
//  La distinzione che conta:
//    * elenco delle sessioni     -> EffectClass.ReadOnly
//    * attach, analisi/compilazione -> EffectClass.LocalMutation
//    * download verso la CPU     -> EffectClass.PhysicalPlcMutation, a parte,
//      con assenso esplicito.
//
//  Gli strumenti ricevono un IAmbienteTia, reale o simulato; ogni risultato
//  riporta se proviene dalla simulazione.
// ===========================================================================

/// <summary>Elenca le sessioni TIA aperte. Da qui si sceglie dove collegarsi.</summary>
public sealed class TiaListSessionsTool : IToolHandler
{
    IAmbienteTia amb;
    public TiaListSessionsTool(IAmbienteTia env)
    {
        amb = env;
        Definition = new ToolDefinition(
            "tia_elenca_sessioni",
            "Elenca le sessioni TIA Portal aperte sul PC di engineering, con PID e "
          + "percorso del progetto. Possono essercene più di una: devi scegliere quella "
          + "giusta, non la prima.",
            EffectClass.ReadOnlyAnalysis, []);
    }
    public ToolDefinition Definition { get; }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments)
        => Bersaglio.Di(amb, project.ProjectId, arguments);
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        IReadOnlyList<TiaSession> sessioni;
        try { sessioni = amb.Sessioni(); }
        catch (InvalidOperationException ex)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }

        TiaSession? att = amb.Attached(ctx.Project.ProjectId);
        return Task.FromResult(ToolResult.Success(new
        {
            simulato    = amb.Simulato,
            provenienza = amb.Provenienza,
            sessioni    = sessioni.Select(s => new
            { pid = s.Pid, project = s.ProjectName, path = s.ProjectPath,
              version = s.Version, atWorkingCopy = s.IsWorkingCopy }),
            collegataA  = att == null ? null :
                          (object)new { pid = att.Pid, path = att.ProjectPath },
            nota        = sessioni.Count switch
            {
                0 => "Nessuna sessione TIA aperta. Apri il progetto in TIA Portal e "
                   + "rilancia: Zalvoro non apre progetti da solo, perché aprire un "
                   + "progetto con la versione sbagliata lo converte.",
                1 => "Una sola sessione aperta: indica comunque PID e percorso.",
                _ => $"{sessioni.Count} sessioni aperte. Per collegarti indica PID e "
                   + "percorso insieme: verranno verificati l'uno contro l'altro.",
            }
        }, Onesta.Provenienza(amb, "elenco sessioni")));
    }
}

/// <summary>Collegamento esplicito, mai automatico.</summary>
public sealed class TiaAttachTool : IToolHandler
{
    IAmbienteTia amb;
    public TiaAttachTool(IAmbienteTia env)
    {
        amb = env;
        Definition = new ToolDefinition(
            "tia_collega",
            "Si collega a una sessione TIA indicando PID E percorso del progetto. I due "
          + "devono corrispondere: se non corrispondono il collegamento viene rifiutato. "
          + "Non esiste un collegamento «alla prima sessione disponibile».",
            EffectClass.EngineeringOffline,
            new[]
            {
                new ToolParameter("pid", "integer", "PID del processo TIA Portal.", true),
                new ToolParameter("percorso_progetto", "string",
                    "Percorso completo del file di progetto aperto da quel PID.", true),
            });
    }
    public ToolDefinition Definition { get; }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments)
        => Bersaglio.Di(amb, project.ProjectId, arguments);
    public string TargetFingerprint(Project project, JsonElement arguments)
        => Fingerprint.Of(project.ProjectId, Args.Str(arguments, "pid", ""), Args.Str(arguments, "percorso_progetto", ""));

    public Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        int pid;
        try { pid = Args.Int(a, "pid"); }
        catch (Args.BadArgumentException)
        { return Task.FromResult(ToolResult.Failure(
            "Serve il PID della sessione. Elenca prima le sessioni aperte: non collegarti "
          + "«alla prima disponibile».")); }
        string path = Args.StrOrNull(a, "percorso_progetto") ?? "";
        if (string.IsNullOrWhiteSpace(path))
            return Task.FromResult(ToolResult.Failure(
                "Serve anche il percorso del progetto: il PID da solo non identifica il "
              + "progetto giusto quando ci sono più sessioni aperte."));
        try
        {
            TiaSession s = amb.Attach(ctx.Project.ProjectId, pid, path);
            return Task.FromResult(ToolResult.Success(new
            {
                attached = true,
                simulato = amb.Simulato,
                pid      = s.Pid,
                project  = s.ProjectName,
                path     = s.ProjectPath,
                atWorkingCopy = s.IsWorkingCopy,
                avviso   = s.IsWorkingCopy
                    ? "Sessione su copia di lavoro: le modifiche sono ammesse."
                    : "Questa cartella non e' riconosciuta come copia di lavoro: non "
                  + "significa che sia l'originale. Per un lavoro di modifica usa "
                  + "tia_prepara_copia, poi continua sulla sessione restituita. Per la "
                  + "sola analisi puoi proseguire qui."
            }, Onesta.Provenienza(amb, $"collegamento a PID {s.Pid}")));
        }
        catch (InvalidOperationException ex)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
}

/// <summary>Scollegamento.</summary>
public sealed class TiaDetachTool : IToolHandler
{
    IAmbienteTia amb;
    public TiaDetachTool(IAmbienteTia env)
    {
        amb = env;
        Definition = new ToolDefinition(
            "tia_scollega",
            "Scollega il connettore a fine sequenza. Una sessione utente rimane aperta; "
          + "un'istanza candidata creata da Zalvoro viene chiusa. Salva prima le "
          + "modifiche con tia_salva_progetto.",
            EffectClass.EngineeringOffline, []);
    }
    public ToolDefinition Definition { get; }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments)
        => Bersaglio.Di(amb, project.ProjectId, arguments);
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        TiaSession? prima = amb.Attached(ctx.Project.ProjectId);
        amb.Detach(ctx.Project.ProjectId);
        return Task.FromResult(ToolResult.Success(new
        {
            scollegato = true,
            visto      = prima?.ProjectName,
            avviso     = prima?.OwnedByZalvoro == true
                ? "Istanza candidata di Zalvoro chiusa; nessun salvataggio implicito."
                : "Sessione TIA lasciata libera. Nessun progetto è stato chiuso o salvato dall'agente."
        }));
    }
}

/// <summary>Elenco dei PLC e degli altri dispositivi programmabili del progetto.</summary>
public sealed class TiaListDevicesTool : IToolHandler
{
    IAmbienteTia amb;
    public TiaListDevicesTool(IAmbienteTia env)
    {
        amb = env;
        Definition = new ToolDefinition(
            "tia_elenca_dispositivi",
            "Elenca le CPU del progetto TIA collegato, con il loro identificativo, "
          + "articolo e firmware. L'identificativo serve a tutti gli altri strumenti TIA "
          + "quando le CPU sono piu' d'una.",
            EffectClass.EngineeringOffline, []);
    }
    public ToolDefinition Definition { get; }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments)
        => Bersaglio.Di(amb, project.ProjectId, arguments);
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        TiaSession cur;
        IReadOnlyList<DispositivoTia> cpu;
        try
        {
            cur = amb.Require(ctx.Project.ProjectId);
            cpu = amb.Dispositivi(ctx.Project.ProjectId);
        }
        catch (InvalidOperationException ex)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }

        return Task.FromResult(ToolResult.Success(new
        {
            simulato   = amb.Simulato,
            project    = cur.ProjectName,
            pid        = cur.Pid,
            cpu        = cpu.Count,
            elencoCpu  = cpu.Select(d => new { id = d.Id, nome = d.Nome,
                                               articolo = d.Articolo, firmware = d.Firmware }),
            nota = cpu.Count > 1
                ? "Piu' di una CPU: da qui in avanti indica id_dispositivo in ogni "
                  + "strumento TIA. Un permesso concesso per una CPU non vale per l'altra."
                : "Una CPU sola: id_dispositivo si puo' omettere."
        }, Onesta.Provenienza(amb, $"dispositivi di PID {cur.Pid}")));
    }
}

#if TIA_TOOLS_RIPETUTI // repeat of TiaListBlocksTool.cs, TiaCompileTool.cs, TiaExportBlockTool.cs, TiaDownloadTool.cs, TiaTagsTool.cs (fuller): built from those files
/// <summary>Blocchi del PLC.</summary>
public sealed class TiaListBlocksTool : IToolHandler
{
    IAmbienteTia amb;
    public TiaListBlocksTool(IAmbienteTia env)
    {
        amb = env;
        Definition = new ToolDefinition(
            "tia_elenca_blocchi",
            "Elenca i blocchi del progetto TIA collegato. Con piu' CPU serve "
          + "l'identificativo del dispositivo.",
            EffectClass.LocalMutation,
            new[] { new ToolParameter("id_dispositivo", "string",
                "Identificativo della CPU, come lo restituisce tia_elenca_dispositivi. "
              + "Obbligatorio quando il progetto ha piu' di una CPU.", false) });
    }
    public ToolDefinition Definition { get; }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments)
        => Bersaglio.Di(amb, project.ProjectId, arguments);
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        TiaSession cur;
        IReadOnlyList<TiaBlock> blocchi;
        try
        {
            cur     = amb.Require(ctx.Project.ProjectId);
            blocchi = amb.Blocchi(ctx.Project.ProjectId, Args.Str(a, "id_dispositivo", ""));
        }
        catch (InvalidOperationException ex)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }

        return Task.FromResult(ToolResult.Success(new
        {
            simulato = amb.Simulato,
            project  = cur.ProjectName,
            pid      = cur.Pid,
            count    = blocchi.Count,
            blocchi  = blocchi.Select(b => new
            { name = b.Name, kind = b.Kind, folder = b.Folder, number = b.Number,
              linguaggio = b.Linguaggio, protetto = b.Protetto, istanzaDi = b.IstanzaDi })
        }, Onesta.Provenienza(amb, $"PID {cur.Pid} — {cur.ProjectPath}")));
    }
}

/// <summary>
/// Compilazione del programma nel PLC collegato.
///
/// "Compila" non vuol dire "ha funzionato" né "si può installare": restituisce
/// gli errori così come li ha detti TIA, e gli errori sono la cosa importante.
/// </summary>
public sealed class TiaCompileTool : IToolHandler
{
    IAmbienteTia amb;
    public TiaCompileTool(IAmbienteTia env)
    {
        amb = env;
        Definition = new ToolDefinition(
            "tia_compila",
            "Compila il software della CPU nel progetto collegato. Restituisce errori e "
          + "avvisi, con gli errori per primi. Una compilazione riuscita è una "
          + "compilazione: non è un'installazione, non è un collaudo e non avvia "
          + "nessun trasferimento.",
            EffectClass.LocalMutation,
            new[]
            {
                new ToolParameter("solo_errori", "boolean",
                    "Lascia fuori avvisi e informazioni. Su una CPU vera le informazioni "
                  + "sulla configurazione hardware sono centinaia: chiedilo quando stai "
                  + "correggendo.", false),
                new ToolParameter("id_dispositivo", "string",
                    "Identificativo della CPU, come lo restituisce tia_elenca_dispositivi. "
                  + "Obbligatorio quando il progetto ha piu' di una CPU.", false),
            });
    }
    public ToolDefinition Definition { get; }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments)
        => Bersaglio.Di(amb, project.ProjectId, arguments);
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        TiaSession cur;
        try { cur = amb.Require(ctx.Project.ProjectId); }
        catch (InvalidOperationException ex)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }

        if (!cur.IsWorkingCopy)
            return Task.FromResult(ToolResult.Failure(
                $"La sessione collegata (PID {cur.Pid}) ha aperto '{cur.ProjectPath}', che non "
              + "risulta una copia di lavoro. Usa tia_prepara_copia e poi compila nella "
              + "sessione restituita."));

        CompileOutcome esito;
        try { esito = amb.Compila(ctx.Project.ProjectId,
                                  Args.Bool(a, "solo_errori", false),
                                  Args.Str(a, "id_dispositivo", "")); }
        catch (InvalidOperationException ex)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }

        bool riuscita = esito.Errors == 0;
        return Task.FromResult(ToolResult.Success(new
        {
            simulato   = amb.Simulato,
            pid        = cur.Pid,
            projectPath = cur.ProjectPath,
            version    = cur.Version,
            fingerprint = cur.Fingerprint,
            cpu        = Args.Str(a, "id_dispositivo", ""),
            esito      = riuscita ? "compilazione riuscita" : "compilazione fallita",
            errori     = esito.Errors,
            avvisi     = esito.Warnings,
            dettagli   = esito.Dettagli is { Count: > 0 }
                         ? esito.Dettagli.Select(d => new
                           { stato = d.Stato, dove = d.Dove, testo = d.Testo })
                         : esito.Messages.Select(m => new
                           { stato = "", dove = "", testo = m }),
            quanti     = esito.QuantiInTutto > 0 ? esito.QuantiInTutto : esito.Messages.Count,
            troncato   = esito.Troncato,
            state      = riuscita ? "Compiled" : "Implemented",
            avviso     = riuscita
                ? "Compilato con 0 errori. NON installato sulla CPU, NON collaudato. "
                  + "Nessun trasferimento è stato avviato e nessuno verrà avviato da solo."
                : "Correggi gli errori indicati e ricompila. Non aggirare l'errore "
                  + "rimuovendo il controllo."
        }, Onesta.Provenienza(amb, $"compilazione PID {cur.Pid}")));
    }
}

/// <summary>Esporta un blocco in testo, per leggerlo o confrontarlo.</summary>
public sealed class TiaExportBlockTool : IToolHandler
{
    IAmbienteTia amb;
    public TiaExportBlockTool(IAmbienteTia env)
    {
        amb = env;
        Definition = new ToolDefinition(
            "tia_esporta_blocco",
            "Esporta un blocco del progetto collegato nell'area di lavoro, per poterlo leggere e confrontare.",
            EffectClass.LocalMutation,
            new[]
            {
                new ToolParameter("blocco", "string", "Nome del blocco da esportare.", true),
                new ToolParameter("destinazione", "string",
                    "Percorso relativo dentro 'lavoro' dove scrivere l'export.", true),
                new ToolParameter("id_dispositivo", "string",
                    "Identificativo della CPU, come lo restituisce tia_elenca_dispositivi. "
                  + "Obbligatorio quando il progetto ha piu' di una CPU.", false),
            });
    }
    public ToolDefinition Definition { get; }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments)
        => Bersaglio.Di(amb, project.ProjectId, arguments);
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        TiaSession cur;
        try { cur = amb.Require(ctx.Project.ProjectId); }
        catch (InvalidOperationException ex)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }

        string rel  = Args.Str(a, "destinazione");                 // LocalPath: sempre dentro l'area
        string full = ctx.Project.Workspace.ResolveInside("lavoro", rel);

        EsitoExport esito;
        try { esito = amb.EsportaBlocco(ctx.Project.ProjectId,
                                        Args.Str(a, "blocco"), full,
                                        Args.Str(a, "id_dispositivo", "")); }
        catch (InvalidOperationException ex)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
        catch (IOException ex)
        { return Task.FromResult(ToolResult.Failure($"Export non scritto: {ex.Message}")); }

        return Task.FromResult(ToolResult.Success(new
        {
            simulato      = amb.Simulato,
            blocco        = esito.Blocco,
            linguaggio    = esito.Linguaggio,
            scritto       = "lavoro/" + rel,
            @byte         = esito.Byte,
            fingerprint   = Fingerprint.Sha256File(full),
            avviso        = amb.Simulato
                ? "Export SIMULATO: non proviene da TIA Portal. Non usarlo per "
                  + "concludere niente sul progetto vero."
                : "Export da TIA Portal. Verifica sempre gli errori contenuti nel "
                  + "risultato, non solo l'assenza di eccezioni."
        }, Onesta.Provenienza(amb, $"export {esito.Blocco} da PID {cur.Pid}")));
    }
}

/// <summary>
/// Download verso la CPU, nella classe PhysicalPlcMutation. Non trasferisce
/// nulla: risponde con caricato = false e lascia il trasferimento a TIA Portal.
/// </summary>
public sealed class TiaDownloadTool : IToolHandler, ITrasferimentoVersoIlPlc
{
    IAmbienteTia amb;
    public TiaDownloadTool(IAmbienteTia env)
    {
        amb = env;
        Definition = new ToolDefinition(
            "tia_scarica_su_cpu",
            "Trasferisce il software alla CPU. OPERAZIONE FISICA. Richiede un assenso esplicito per questi esatti progetto, CPU, revisione e parametri. Una compilazione riuscita non la autorizza.",
            EffectClass.PhysicalPlcMutation,
            new[]
            {
                new ToolParameter("cpu", "string", "Identificativo della CPU di destinazione.", true),
                new ToolParameter("interfaccia", "string", "Interfaccia di rete usata per il trasferimento.", true),
                new ToolParameter("revisione", "string", "Revisione del software da trasferire.", true),
            });
    }
    public ToolDefinition Definition { get; }

    public string TargetFingerprint(Project project, JsonElement a)
        => Fingerprint.Of(project.ProjectId, Args.Str(a, "cpu", ""),
            Args.Str(a, "interfaccia", ""), Args.Str(a, "revisione", ""));

    public async Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        TiaSession cur;
        try { cur = amb.Require(ctx.Project.ProjectId); }
        catch (InvalidOperationException ex)
        { return ToolResult.Failure(ex.Message); }

        // Se l'ambiente lo chiede per questo strumento, resta sospeso fino all'annullamento.
        if (amb.HangOnPhysicalTool == Definition.Name)
            await Task.Delay(Timeout.Infinite, ct);

        return ToolResult.Success(new
        {
            simulato     = amb.Simulato,
            caricato     = false,
            motivo       = "Zalvoro non esegue trasferimenti verso una CPU. "
                         + "Il percorso di download non è qualificato e il ponte verso TIA non "
                         + "espone quel comando. Il trasferimento lo fai tu da TIA Portal, "
                         + "guardando cosa stai caricando.",
            richiesta    = new
            {
                progetto     = cur.ProjectName,
                cpu          = Args.Str(a, "cpu"),
                interfaccia  = Args.Str(a, "interfaccia"),
                revisione    = Args.Str(a, "revisione"),
            },
            avviso       = "Non dichiarare caricato nulla. Il permesso è stato comunque "
                         + "consumato: un secondo tentativo richiede un nuovo assenso."
        });
    }
}

// ===========================================================================
//  Variabili — la tabella dei tag.
//
//  Sapere cosa c'è davvero in tabella permette di scrivere la logica usando i
//  nomi giusti invece di indovinarli.
// ===========================================================================

/// <summary>Tabelle delle variabili del PLC collegato.</summary>
public sealed class TiaTagsTool : IToolHandler
{
    IAmbienteTia amb;
    public TiaTagsTool(IAmbienteTia env)
    {
        amb = env;
        Definition = new ToolDefinition(
            "tia_elenca_variabili",
            "Elenca le tabelle delle variabili del PLC collegato, con nome, tipo, indirizzo e commento di ogni tag. Da usare prima di scrivere un blocco che nomina segnali, e quando la compilazione dice che un operando non e' dichiarato.",
            EffectClass.LocalMutation,
            new[]
            {
                new ToolParameter("id_dispositivo", "string",
                    "Identificativo della CPU, come lo restituisce tia_elenca_dispositivi. "
                  + "Obbligatorio quando il progetto ha piu' di una CPU.", false),
                new ToolParameter("tabella", "string",
                    "Una sola tabella per nome. Vuoto per tutte.", false)
            });
    }
    public ToolDefinition Definition { get; }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments)
        => Bersaglio.Di(amb, project.ProjectId, arguments);
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        TiaSession cur;
        IReadOnlyList<TabellaVariabili> tabelle;
        try
        {
            cur      = amb.Require(ctx.Project.ProjectId);
            tabelle  = amb.Variabili(ctx.Project.ProjectId,
                                     Args.Str(a, "id_dispositivo", ""),
                                     Args.Str(a, "tabella", ""));
        }
        catch (InvalidOperationException ex)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }

        return Task.FromResult(ToolResult.Success(new
        {
            simulato = amb.Simulato,
            project  = cur.ProjectName,
            tabelle  = tabelle.Count,
            tag      = tabelle.Sum(t => t.Variabili.Count),
            elenco   = tabelle.Select(t => new
            {
                tabella  = t.Tabella,
                cartella = t.Cartella,
                variabili = t.Variabili.Select(v => new
                { nome = v.Nome, tipo = v.Tipo, indirizzo = v.Indirizzo, commento = v.Commento })
            })
        }, Onesta.Provenienza(amb, $"PID {cur.Pid} — {cur.ProjectPath}")));
    }
}
#endif
