/*
 * Provides two controller-block tools over the TIA environment. TiaImportBlockTool writes one
 * block or one new SCL TYPE from a workspace file into the attached working copy. It runs a fixed
 * sequence of refusals first: leftover data-plan argument, missing session, simulated adapter,
 * unverified copy, missing file, multi-block or misnamed SCL, and safety block. Only then does it
 * call ImportaBlocco, hash the verification export and return a checklist. TiaPianificaDbTool
 * writes nothing to TIA. It asks the environment for a GlobalDB start-value plan in a fresh
 * workspace folder and returns the bridge's contract with its two file paths made relative to the
 * work area.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Linq;
using Zalvoro.V2.Core;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Importa nella copia di lavoro un singolo blocco, letto da un file e non da testo passato
/// al modello: ciò che viene importato è ciò che l'umano ha approvato nell'anteprima.
/// </summary>
public sealed class TiaImportBlockTool : IToolHandler
{
    /// <summary>
    /// The same environment answers session, block-list and import calls, so the checks and the
    /// write all refer to the same project.
    /// </summary>
    private readonly IAmbienteTia ambiente;
    public TiaImportBlockTool(IAmbienteTia env)
    {
        this.ambiente = env;
        // Declared SyncReal, unlike the planning tool, because it writes into the TIA project.
        Definition = new ToolDefinition("tia_importa_blocco",
            "Importa nella copia TIA un singolo blocco da SCL oppure XML SimaticML, o un nuovo UDT dichiarato TYPE in SCL nell'area di lavoro. SCRITTURA NEL PROGETTO: il servizio applica il consenso gia espresso dalla modalita Tutto sulla copia di lavoro; altrimenti richiede l'assenso per blocco e contenuto esatti. " +
            "Non chiedere un ulteriore si prima di chiamare lo strumento. Prima di scrivere archivia il progetto e salva una copia del blocco che sostituisce. Crea nuovi DB e nuovi UDT. " +
            "Per GlobalDB esistenti usa tia_pianifica_db, tia_prepara_candidato_db e tia_adotta_candidato_db; l'import diretto e' rifiutato. " +
            "UDT e DB di istanza esistenti restano rifiutati. Non importa blocchi protetti e non crea, sostituisce o modifica blocchi di sicurezza (F), in nessuna modalita'. Per un nuovo UDT compila solo il tipo ed esporta l'XML di verifica; la compilazione dell'intero software resta separata. Per integrare la chiamata in Main KOP/FUP usa un export XML fresco, conserva le reti esistenti e aggiungi la chiamata. Non trasferisce niente sulla CPU: il caricamento resta una cosa che fai tu.",
            EffectClass.EngineeringWrite, new[] {
                new ToolParameter("percorso", "string", "Percorso del singolo blocco .scl o .xml, oppure del nuovo TYPE .scl, dentro 'lavoro'.", true),
                new ToolParameter("blocco", "string", "Nome del blocco che il file dichiara. Viene verificato dentro il file.", true),
                new ToolParameter("piano_dati", "string", "Parametro precedente non piu' accettato dall'import diretto: passa il piano a tia_prepara_candidato_db.", false),
                new ToolParameter("id_dispositivo", "string", "Identificativo della CPU in cui far entrare il blocco. Obbligatorio con piu' CPU.", false) });
    }
    public ToolDefinition Definition { get; }
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement a)
    {
        // Starts from a copy of the shared target attributes, using ordinal keys, so that the
        // additions below do not alter what Bersaglio.Di returned.
        var b = new Dictionary<string, string>(Bersaglio.Di(ambiente, project.ProjectId, a), System.StringComparer.Ordinal);
        string blocco = Args.Str(a, "blocco");
        if (!ambiente.Simulato)
        {
            // Solo la sessione viva certificata nel gate: il consenso non copre oggetti estranei.
            var sessione = ambiente.Attached(project.ProjectId);
            // The flag is set only for a real adapter whose attached session is a working copy. A
            // simulated environment never carries it.
            if (sessione is { IsWorkingCopy: true }) b["copia_di_lavoro_verificata"] = "1";
        }
        // A blank block name leaves any "blocco" value that came from Bersaglio.Di untouched.
        if (blocco.Length > 0) b["blocco"] = blocco;
        try
        {
            // The declared kind is read from the file for the requested block name. An empty
            // answer leaves tipoBlocco absent.
            string tipo = SorgenteScl.TipoDi(project.Workspace.ResolveInside("lavoro", Args.Str(a, "percorso")), blocco);
            if (tipo.Length > 0) b["tipoBlocco"] = tipo;
        }
        catch (System.Exception) { /* il file è illeggibile: il tipo resta assente */ }
        return b;
    }
    /// <summary>
    /// Binds consent to the project, the session PID and path, the device, the block name, the
    /// current file content and the plan file content. Editing the source after approval therefore
    /// yields a different fingerprint.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement a)
    {
        string percorso = Args.Str(a, "percorso"), blocco = Args.Str(a, "blocco");
        var sessione = ambiente.Attached(project.ProjectId);
        string sessioneIdentita;
        try
        {
            string risolto = project.Workspace.ResolveInside("lavoro", percorso);
            // A missing file hashes to "assente" and an unresolvable path to "irrisolvibile". The
            // two cases stay distinguishable from each other and from real content.
            sessioneIdentita = File.Exists(risolto) ? Fingerprint.Sha256File(risolto) : "assente";
        }
        catch (System.Exception) { sessioneIdentita = "irrisolvibile"; }
        // Stays empty when no plan is passed, so ordinary imports are unaffected by this
        // component.
        string pianoIdentita = "";
        try
        {
            string pianoPercorso = Args.Str(a, "piano_dati", "");
            if (!string.IsNullOrEmpty(pianoPercorso))
                pianoIdentita = Fingerprint.Sha256File(project.Workspace.ResolveInside("lavoro", pianoPercorso));
        }
        catch (System.Exception) { pianoIdentita = "irrisolvibile"; }
        return Core.Fingerprint.Of(project.ProjectId, sessione?.Pid.ToString() ?? "",
            sessione?.ProjectPath ?? "", Args.Str(a, "id_dispositivo", ""), blocco, sessioneIdentita, pianoIdentita);
    }
    /// <summary>
    /// Every refusal returns a failure result before ImportaBlocco runs. Only
    /// InvalidOperationException from the import itself and the I/O errors of the verification step
    /// are converted into failures after the write.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // Checked first, before any session lookup, so a request carrying a data plan is refused
        // even when no TIA session is attached.
        if (Args.Str(a, "piano_dati", "").Length > 0)
            return Task.FromResult(ToolResult.Failure("Import diretto del GlobalDB con piano rifiutato: usa tia_prepara_candidato_db e poi tia_adotta_candidato_db. TIA non consente la verifica necessaria dentro la transazione."));
        TiaSession sessione;
        // Require signals a missing session with InvalidOperationException; its message goes back
        // to the model unchanged.
        try { sessione = ambiente.Require(ctx.Project.ProjectId); }
        catch (System.InvalidOperationException e) { return Task.FromResult(ToolResult.Failure(e.Message)); }
        if (ambiente.Simulato)
            return Task.FromResult(ToolResult.Failure("L'adattatore TIA è simulato: non c'è nessun progetto in cui scrivere. Un esito inventato qui sarebbe indistinguibile da una scrittura avvenuta davvero."));
        if (!sessione.IsWorkingCopy)
            return Task.FromResult(ToolResult.Failure(
                $"La sessione collegata (PID {sessione.Pid}) ha aperto '{sessione.ProjectPath}', che non risulta una copia di lavoro. " +
                "Usa tia_prepara_copia e prosegui sulla sessione restituita, senza riclassificare questa cartella come originale o copia."));
        // Both values are read with a null fallback, unlike the other reads in this method, which
        // take the single-argument Args.Str.
        string percorso = Args.Str(a, "percorso", null);
        string blocco = Args.Str(a, "blocco", null);
        // Resolution is confined to "lavoro", the same area used by the fingerprint. The file that
        // was hashed for consent is therefore the file that gets imported.
        string file = ctx.Project.Workspace.ResolveInside("lavoro", percorso);
        if (!File.Exists(file))
            return Task.FromResult(ToolResult.Failure("Il file non c'è: lavoro/" + percorso + ". Scrivilo prima."));
        // Ogni dichiarazione nel sorgente SCL viene riletta: l'assenso vale per un solo blocco.
        if (!Path.GetExtension(file).Equals(".xml", System.StringComparison.OrdinalIgnoreCase))
        {
            var dichiarati = SorgenteScl.Leggi(file);
            // Two or more declarations are refused even if one of them matches the block name. The
            // message lists each declaration as type, name and line.
            if (dichiarati.Count > 1)
                return Task.FromResult(ToolResult.Failure(
                    $"Il file lavoro/{percorso} dichiara {dichiarati.Count} blocchi ({string.Join(", ", dichiarati.Select(x => $"{x.Tipo} {x.Nome} alla riga {x.Riga}"))}), " +
                    $"ma la richiesta riguarda soltanto '{blocco}'. Niente è stato scritto: un import alla volta, un file per blocco — " +
                    "l'assenso vale per una cosa sola e riconoscibile."));
            // Names are compared ignoring case. A file in which no declaration is found passes
            // this step and relies on the import for validation.
            if (dichiarati.Count == 1 &&
                !string.Equals(dichiarati[0].Nome, blocco, System.StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(ToolResult.Failure(
                    $"Il file lavoro/{percorso} dichiara '{dichiarati[0].Nome}', non '{blocco}'. Niente è stato scritto: il nome si verifica dentro il file."));
        }
        try
        {
            // Looks up the block in the chosen CPU, if it already exists, so that its current
            // language can feed the safety rule. A new block is checked with an empty language.
            var blocchi = ambiente.Blocchi(ctx.Project.ProjectId, Args.Str(a, "id_dispositivo", ""));
            var dichiarato = blocchi.FirstOrDefault(b => string.Equals(b.Name, blocco,
                System.StringComparison.OrdinalIgnoreCase));
            // A non-empty reason means the block is a safety block or is otherwise refused. The
            // import stops and the reason is returned with a note that nothing was written.
            string sicurezza = RegoleEngineeringTia.MotivoSicurezza(blocco, dichiarato?.Linguaggio ?? "", null, false);
            if (sicurezza.Length > 0)
                return Task.FromResult(ToolResult.Failure(sicurezza + " Niente è stato scritto."));
        }
        catch (System.Exception e) when (e is System.InvalidOperationException or System.NotSupportedException)
        {
            // Elenco blocchi non disponibile: senza il controllo di sicurezza l'import non prosegue.
            return Task.FromResult(ToolResult.Failure(
                "Elenco blocchi non disponibile, impossibile verificare se il blocco e' di sicurezza (F): " + e.Message + " Niente è stato scritto."));
        }
        // Pre-write archives and copies of replaced blocks go under the "prove/tia" area of the
        // workspace.
        string archivio = ctx.Project.Workspace.ResolveInside("prove", "tia");
        EsitoImport esito;
        // Only InvalidOperationException becomes a failure result here. Other exception types
        // propagate to the caller.
        try { esito = ambiente.ImportaBlocco(ctx.Project.ProjectId, file, blocco, archivio,
            Args.Str(a, "id_dispositivo", "")); }
        catch (System.InvalidOperationException e) { return Task.FromResult(ToolResult.Failure(e.Message)); }
        string? verificaImpronta = null;
        try
        {
            // A TYPE import must return a verification export. When it does not, an IOException is
            // raised on purpose so that the partial-success message below is reported.
            if ((esito.Tipo == "TYPE" || Args.Str(a, "piano_dati", "").Length > 0) &&
                string.IsNullOrWhiteSpace(esito.VerificaDopoImport))
                throw new System.IO.IOException("Il ponte non ha restituito l'export dell'oggetto scritto.");
            // A block import may return no export, and the result then carries a null hash.
            if (esito.VerificaDopoImport is not null)
                verificaImpronta = Fingerprint.Sha256File(esito.VerificaDopoImport);
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Non è una perdita di dati: l'archivio pre-scrittura esiste e il blocco è sulla copia.
            return Task.FromResult(ToolResult.Failure(
                $"Il {(esito.Tipo == "TYPE" ? "tipo" : "blocco")} '{esito.Blocco}' e' stato {(esito.Sostituito ? "scritto" : "creato")} sulla copia, ma la verifica dell'export non e' completata: {e.Message} " +
                $"Non ripetere l'import: rileggi {(esito.Tipo == "TYPE" ? "il tipo" : "il DB")}. Export: {esito.VerificaDopoImport ?? "non restituito"}. " +
                $"Archivio prima della scrittura: {esito.ArchivioProgetto}."));
        }
        // The source hash is computed again from the file at this point. The checklist depends on
        // the outcome: a TYPE gets type follow-ups, a newly created block gets caller reminders,
        // and a replacement gets instance-DB, caller, block-number and HMI-reference checks. For
        // example, NumeroPrima null and Numero 12 gives "era non noto, adesso è 12".
        return Task.FromResult(ToolResult.Success(new
        {
            simulato = false, blocco = esito.Blocco, tipo = esito.Tipo, sostituito = esito.Sostituito, numeroPrima = esito.NumeroPrima,
            numero = esito.Numero, linguaggioPrima = esito.LinguaggioPrima, linguaggio = esito.Linguaggio, progetto = esito.Progetto,
            percorsoProgetto = esito.Percorso, sha256Sorgente = Fingerprint.Sha256File(file), archivioDelProgetto = esito.ArchivioProgetto,
            copiaDelBloccoPrecedente = esito.CopiaDelBloccoPrecedente, verificaDopoImport = esito.VerificaDopoImport, sha256VerificaDopoImport = verificaImpronta,
            compilazioneTipo = esito.CompilazioneTipo, contrattoDati = esito.ContrattoDati, compilazioneDati = esito.CompilazioneDati, finestreDiTia = esito.FinestreDiTia,
            daGuardarePrimaDiCaricare = esito.Tipo == "TYPE"
                ? new[]
                {
                    "Il nuovo tipo UDT e' riletto in TypeGroup ed esportato come prova; i tipi gia presenti non sono sostituiti.",
                    "Compila il software PLC e verifica i blocchi che useranno il tipo, i valori di avvio e la ritenzione dei nuovi DB."
                }
                : !esito.Sostituito
                ? new[]
                {
                    "Chi deve richiamare il blocco nuovo: crearlo non lo mette in esecuzione.",
                    "Un blocco nuovo che nessuno richiama compila benissimo e non fa niente."
                }
                : new[]
                {
                    "I DB di istanza di " + esito.Blocco + ": se l'interfaccia è cambiata, i valori di avvio sistemati in campo sono tornati a quelli del file.",
                    "Chi richiama il blocco: i parametri di chiamata, se l'interfaccia è cambiata.",
                    $"Il numero del blocco: era {esito.NumeroPrima?.ToString() ?? "non noto"}, adesso è {esito.Numero}.",
                    "I riferimenti da HMI, se indirizzano in assoluto: non fanno parte della compilazione del PLC e restano a zero errori anche se sono rotti."
                },
            nota = (esito.Tipo == "TYPE" && esito.CompilazioneTipo.HasValue
                ? "Nuovo UDT scritto e compilato singolarmente nel progetto TIA, con export di verifica. Software PLC completo NON compilato da questa operazione, NON caricato sulla CPU. "
                : "Scritto dentro il progetto TIA. NON compilato da questa operazione, NON caricato sulla CPU. ") +
                "Il permesso è stato consumato: una seconda scrittura richiede un nuovo assenso."
        }, new Provenance(SourceKind.EngineeringResult, $"{ambiente.Provenienza} — import di {esito.Blocco} in PID {sessione.Pid}",
            System.DateTimeOffset.MinValue, null, null, SampleQuality.Good, null, null)));
    }
}

/// <summary>Pianifica i soli valori iniziali dichiarati di un GlobalDB esistente.</summary>
public sealed class TiaPianificaDbTool : IToolHandler
{
    /// <summary>
    /// Used for the session check and for the planning call through the bridge.
    /// </summary>
    private readonly IAmbienteTia ambiente;
    public TiaPianificaDbTool(IAmbienteTia env)
    {
        this.ambiente = env;
        // Declared ReadLocal because the plan and the exports are written to the workspace, not to
        // the TIA project.
        Definition = new ToolDefinition("tia_pianifica_db",
            "Acquisisce il contratto fresco di un GlobalDB esistente sulla copia TIA e prepara XML e piano esatto per modificarne soltanto valori iniziali. Non scrive in TIA. Conserva schema, numero, layout, ritenzione e membri non modificati; esporta anche tutti i blocchi e tipi della CPU per confronto. modifiche_json e' un oggetto JSON percorso-membro:valore SCL, es. {\"Static/Soglia\":\"42\"}. Sono ammessi scalari e Struct; array, UDT e istanze non sono modificabili. Usa poi tia_prepara_candidato_db con percorso e piano_dati restituiti, quindi tia_adotta_candidato_db. Il piano non autorizza download o modifiche runtime.",
            EffectClass.EngineeringOffline, new[] {
                new ToolParameter("blocco", "string", "Nome GlobalDB esistente.", true),
                new ToolParameter("modifiche_json", "string", "Oggetto JSON con percorsi completi e nuovi valori iniziali come stringhe.", true),
                new ToolParameter("id_dispositivo", "string", "CPU esatta, obbligatoria se il progetto ne ha piu' di una.", false) });
    }
    public ToolDefinition Definition { get; }
    /// <summary>
    /// Returns the shared target attributes unchanged. No verified-copy flag or block type is added
    /// here.
    /// </summary>
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a)
    {
        return Bersaglio.Di(ambiente, p.ProjectId, a);
    }
    /// <summary>
    /// An empty fingerprint: planning has no write to bind consent to.
    /// </summary>
    public string TargetFingerprint(Project p, JsonElement a) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // A simulated adapter and an unverified copy get the same refusal. A missing session
            // throws InvalidOperationException from Require, which the catch below turns into a
            // failure.
            if (ambiente.Simulato || !ambiente.Require(ctx.Project.ProjectId).IsWorkingCopy)
                return Task.FromResult(ToolResult.Failure("Il piano DB richiede un adattatore reale e una copia TIA verificata."));
            // A new GUID in "N" format (32 hex digits, no dashes) names each plan folder, so
            // repeated plans for the same DB never overwrite one another.
            string cartella = ctx.Project.Workspace.ResolveInside("lavoro", "piani-db/" + System.Guid.NewGuid().ToString("N"));
            var contratto = ambiente.PianificaDb(ctx.Project.ProjectId, Args.Str(a, "blocco", null),
                Args.Str(a, "modifiche_json", null), cartella, Args.Str(a, "id_dispositivo", ""));
            // Il ponte riceve e restituisce percorsi assoluti, ma il modello riceve solo il
            // contratto relativo all'area lavoro: nessun dettaglio della workstation nel risultato.
            var item = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(contratto.GetRawText())!;
            // Each absolute path is rewritten relative to WorkPath. For example, if WorkPath is W
            // and the bridge returns W/piani-db/abc/x.xml, the model receives piani-db/abc/x.xml.
            foreach (var nome in new[] { "percorso", "piano_dati" })
                item[nome] = JsonSerializer.SerializeToElement(
                    System.IO.Path.GetRelativePath(ctx.Project.Workspace.WorkPath, contratto.GetProperty(nome).GetString()!));
            // The relative percorso and piano_dati are what the model later passes to the
            // candidate-preparation step, as the tool description instructs.
            return Task.FromResult(ToolResult.Success(item, Onesta.Provenienza(ambiente, "contratto DB e piano valori iniziali")));
        }
        catch (System.InvalidOperationException e) { return Task.FromResult(ToolResult.Failure(e.Message)); }
    }
}
