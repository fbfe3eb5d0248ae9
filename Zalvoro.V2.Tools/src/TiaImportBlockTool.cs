/*
 * Imports one block, or a new UDT declared as TYPE in SCL, from a file under 'lavoro' into the TIA
 * working copy open in the attached session. AttributiBersaglio and TargetFingerprint describe the
 * target of a call, and the fingerprint hashes the file's current bytes, so any content change
 * yields a new fingerprint. ExecuteAsync checks in this order: no piano_dati, a resolved session,
 * a non-simulated environment, a working copy, then an existing source file. Only after all five
 * pass does it call ImportaBlocco, hash the verification export it returns and build the reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Il primo strumento che SCRIVE in un progetto TIA, e quindi il primo a cambiare qualcosa
/// su un PLC quando il tecnico lo carica. Per questo il suo consenso e' il piu' stretto di
/// tutti: dice quale nome e quale codice, vede la risposta di TIA e si concede una volta
/// sola. Niente "concedi per sempre", mai sull'hardware.
/// </summary>
public sealed class TiaImportBlockTool : IToolHandler
{
    /// <summary>
    /// Shared by all three methods below; it supplies the attached session, the simulated flag and
    /// the import call.
    /// </summary>
    private IAmbienteTia ambiente;

    public TiaImportBlockTool(IAmbienteTia env)
    {
        ambiente = env;
        Definition = new ToolDefinition("tia_importa_blocco",
            "Importa nella copia TIA un singolo blocco da SCL oppure XML SimaticML, o un nuovo UDT dichiarato TYPE in SCL nell'area di lavoro. " +
            "SCRITTURA NEL PROGETTO: il servizio applica il consenso gia espresso dalla modalita Tutto sulla copia di lavoro; altrimenti richiede l'assenso per blocco e contenuto esatti. " +
            "Non chiedere un ulteriore si prima di chiamare lo strumento. Prima di scrivere archivia il progetto e salva una copia del blocco che sostituisce. " +
            "Crea nuovi DB e nuovi UDT. Per GlobalDB esistenti usa tia_pianifica_db, tia_prepara_candidato_db e tia_adotta_candidato_db; " +
            "l'import diretto e' rifiutato. UDT e DB di istanza esistenti restano rifiutati. Non importa blocchi protetti. " +
            "Per un nuovo UDT compila solo il tipo ed esporta l'XML di verifica; la compilazione dell'intero software resta separata. " +
            "Per integrare la chiamata in Main KOP/FUP usa un export XML fresco, conserva le reti esistenti e aggiungi la chiamata. " +
            "Non trasferisce niente sulla CPU: il caricamento resta una cosa che fai tu.",
            EffectClass.ControlledWrite,
            new[]
            {
                new ToolParameter("percorso", "string", "Percorso del singolo blocco .scl o .xml, oppure del nuovo TYPE .scl, dentro 'lavoro'.", true),
                new ToolParameter("blocco", "string", "Nome del blocco che il file dichiara. Viene verificato dentro il file.", true),
                new ToolParameter("piano_dati", "string", "Parametro precedente non piu' accettato dall'import diretto: passa il piano a tia_prepara_candidato_db.", false),
                new ToolParameter("id_dispositivo", "string", "Identificativo della CPU in cui far entrare il blocco. Obbligatorio con piu' CPU.", false),
            });
    }

    public ToolDefinition Definition { get; }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project,
        JsonElement arguments)
    {
        // Starts from the entries Bersaglio.Di returns, copied into a new ordinal map, so the keys
        // set below overwrite any of its keys with the same name.
        var attributes = new Dictionary<string, string>(
            Bersaglio.Di(ambiente, project.ProjectId, arguments), StringComparer.Ordinal);
        // A simulated environment never gets the verified-copy flag, even when its session reports
        // a working copy.
        if (!ambiente.Simulato)
        {
            var attached = ambiente.Attached(project.ProjectId);
            if (attached is { IsWorkingCopy: true })
                attributes["copia_di_lavoro_verificata"] = "1";
        }
        // Unlike tipoBlocco, the name is taken from the arguments as given, without checking it
        // against the file.
        var block = Args.Str(arguments, "blocco", "");
        if (block.Length > 0) attributes["blocco"] = block;
        // A path outside 'lavoro', a missing file or any error while reading the source only
        // leaves tipoBlocco out; an empty kind is left out too.
        try
        {
            var kind = SorgenteScl.TipoDi(project.Workspace.ResolveInside(
                "lavoro", Args.Str(arguments, "percorso", "")), block);
            if (kind.Length > 0) attributes["tipoBlocco"] = kind;
        }
        catch (System.Exception) { }
        return attributes;
    }

    /// <summary>
    /// The fingerprint changes with the session PID, the opened path, the device, the block name,
    /// the source bytes or the plan bytes.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments)
    {
        // Se i contenuti cambiano, il consenso deve decadere.
        var relativePath = Args.Str(arguments, "percorso", "");
        var blockName = Args.Str(arguments, "blocco", "");
        var attached = ambiente.Attached(project.ProjectId);
        string incoming;
        try
        {
            var path = project.Workspace.ResolveInside("lavoro", relativePath);
            // The two markers differ, so a missing file ("assente") and a path that cannot be
            // resolved ("irrisolvibile") yield different fingerprints, and neither equals a real
            // hash.
            incoming = File.Exists(path) ? Fingerprint.Sha256File(path) : "assente";
        }
        catch (System.Exception) { incoming = "irrisolvibile"; }
        // An empty piano_dati contributes an empty string, so calls without a plan all share that
        // part of the fingerprint.
        var plan = "";
        try
        {
            var planPath = Args.Str(arguments, "piano_dati", "");
            if (planPath is { Length: > 0 })
                plan = Fingerprint.Sha256File(project.Workspace.ResolveInside("lavoro", planPath));
        }
        catch (System.Exception) { plan = "irrisolvibile"; }
        // With no attached session, the PID and path contribute empty strings instead of failing.
        return Fingerprint.Of(project.ProjectId, attached?.Pid.ToString() ?? "",
            attached?.ProjectPath ?? "", Args.Str(arguments, "id_dispositivo", ""),
            blockName, incoming, plan);
    }

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement arguments,
        CancellationToken ct)
    {
        // Checked before the session is required, so a call with piano_dati is refused even when
        // no TIA session is attached.
        if (Args.Str(arguments, "piano_dati", "").Length > 0)
            return Task.FromResult(ToolResult.Failure(
                "Import diretto del GlobalDB con piano rifiutato: usa tia_prepara_candidato_db e poi tia_adotta_candidato_db. TIA non consente la verifica necessaria dentro la transazione."));
        TiaSession session;
        try { session = ambiente.Require(ctx.Project.ProjectId); }
        catch (InvalidOperationException e)
        { return Task.FromResult(ToolResult.Failure(e.Message)); }

        // Comes after Require, so a missing session is reported before the simulated refusal.
        if (ambiente.Simulato)
            return Task.FromResult(ToolResult.Failure(
                "L'adattatore TIA è simulato: non c'è nessun progetto in cui scrivere. Un esito inventato qui sarebbe indistinguibile da una scrittura avvenuta davvero."));
        if (!session.IsWorkingCopy)
            return Task.FromResult(ToolResult.Failure(
                $"La sessione collegata (PID {session.Pid}) ha aperto '{session.ProjectPath}', che non risulta una copia di lavoro. " +
                "Usa tia_prepara_copia e prosegui sulla sessione restituita, senza riclassificare questa cartella come originale o copia."));

        var relativePath = Args.Str(arguments, "percorso", null);
        var blockName = Args.Str(arguments, "blocco", null);
        var incoming = ctx.Project.Workspace.ResolveInside("lavoro", relativePath);
        // The file is checked here, before ImportaBlocco, so a missing source never reaches the
        // environment.
        if (!File.Exists(incoming))
            return Task.FromResult(ToolResult.Failure($"Il file non c'è: lavoro/{relativePath}. Scrivilo prima."));

        // La copia prima della scrittura va nelle prove, non in lavoro: ogni blocco che
        // sostituisce ha la sua. E' la stessa logica delle verifiche.
        var stagedVerify = ctx.Project.Workspace.ResolveInside("prove", "tia");
        EsitoImport esito;
        try
        {
            // The staging folder is prove/tia under the workspace; the path is resolved here and
            // passed to the environment as is.
            esito = ambiente.ImportaBlocco(ctx.Project.ProjectId, incoming, blockName, stagedVerify,
                Args.Str(arguments, "id_dispositivo", ""));
        }
        catch (InvalidOperationException e)
        { return Task.FromResult(ToolResult.Failure(e.Message)); }

        // Stays null when the environment returns no verification export for an ordinary block,
        // and the reply then carries a null hash.
        string? verificaHash = null;
        try
        {
                // For a TYPE import a blank export path is turned into an IOException, so it takes
                // the same failure path as an unreadable export.
                if (esito.Tipo == "TYPE" || Args.Str(arguments, "piano_dati", "").Length > 0)
                {
                    if (string.IsNullOrWhiteSpace(esito.VerificaDopoImport))
                        throw new IOException("Il ponte non ha restituito l'export dell'oggetto scritto.");
                }
                var export = esito.VerificaDopoImport;
                if (export is not null) verificaHash = Fingerprint.Sha256File(export);
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
            {
                // The write has already happened here, so the message says the object was written
                // or created and not to repeat the import, and it gives the export and the archive
                // taken before writing.
                return Task.FromResult(ToolResult.Failure(
                    $"Il {(esito.Tipo == "TYPE" ? "tipo" : "blocco")} '{esito.Blocco}' e' stato {(esito.Sostituito ? "scritto" : "creato")} sulla copia, ma la verifica dell'export non e' completata: {exc.Message} " +
                    $"Non ripetere l'import: rileggi {(esito.Tipo == "TYPE" ? "il tipo" : "il DB")}. Export: {esito.VerificaDopoImport ?? "non restituito"}. " +
                    $"Archivio prima della scrittura: {esito.ArchivioProgetto}."));
            }

        // Hashed after the import, from the file at the same resolved path that was imported.
        var sorgenteHash = Fingerprint.Sha256File(incoming);
        var archivio = esito.ArchivioProgetto;
        var copia = esito.CopiaDelBloccoPrecedente;
        var verifica = esito.VerificaDopoImport;
        var verificaFirma = verificaHash;
        var compilazioneTipo = esito.CompilazioneTipo;
        var contratto = esito.ContrattoDati;
        var compilazioneDati = esito.CompilazioneDati;
        var finestre = esito.FinestreDiTia;
        // Three sets of warnings: TYPE gets the UDT notes, a new block (Sostituito false) gets the
        // notes on calling it, and a replaced block gets the instance-DB, caller, number and HMI
        // notes. For example, NumeroPrima null prints "non noto".
        var avvisi = esito.Tipo == "TYPE"
            ? new[] { "Il nuovo tipo UDT e' riletto in TypeGroup ed esportato come prova; i tipi gia presenti non sono sostituiti.",
                "Compila il software PLC e verifica i blocchi che useranno il tipo, i valori di avvio e la ritenzione dei nuovi DB." }
            : !esito.Sostituito
            ? new[] {
                "Chi deve richiamare il blocco nuovo: crearlo non lo mette in esecuzione.",
                "Un blocco nuovo che nessuno richiama compila benissimo e non fa niente." }
            : new[] {
                $"I DB di istanza di {esito.Blocco}: se l'interfaccia è cambiata, i valori di avvio sistemati in campo sono tornati a quelli del file.",
                $"Chi richiama il blocco: i parametri di chiamata, se l'interfaccia è cambiata.",
                $"Il numero del blocco: era {esito.NumeroPrima?.ToString() ?? "non noto"}, adesso è {esito.Numero}.",
                "I riferimenti da HMI, se indirizzano in assoluto: non fanno parte della compilazione del PLC e restano a zero errori anche se sono rotti." };
        // A TYPE whose CompilazioneTipo is null falls to the generic "not compiled" text, like an
        // ordinary block.
        var marker = esito.Tipo == "TYPE" && esito.CompilazioneTipo is not null
            ? "Nuovo UDT scritto e compilato singolarmente nel progetto TIA, con export di verifica. Software PLC completo NON compilato da questa operazione, NON caricato sulla CPU. "
            : "Scritto dentro il progetto TIA. NON compilato da questa operazione, NON caricato sulla CPU. ";
        // caricato is always false; the provenance is built here as an engineering result from the
        // environment's own Provenienza text, not through Onesta.Provenienza.
        return Task.FromResult(ToolResult.Success(new
        {
            caricato = false,
            blocco = esito.Blocco,
            tipo = esito.Tipo,
            sostituito = esito.Sostituito,
            numeroPrima = esito.NumeroPrima,
            numero = esito.Numero,
            linguaggioPrima = esito.LinguaggioPrima,
            linguaggio = esito.Linguaggio,
            progetto = esito.Progetto,
            percorso = esito.Percorso,
            sorgenteHash,
            archivioProgetto = archivio,
            copiaDelBloccoPrecedente = copia,
            verificaDopoImport = verifica,
            verificaDopoImportHash = verificaFirma,
            compilazioneTipo,
            contratto,
            compilazioneDati,
            finestreDiTia = finestre,
            avvisi,
            ambito = marker + "Il permesso è stato consumato: una seconda scrittura richiede un nuovo assenso."
        }, new Provenance(SourceKind.EngineeringResult,
            $"{ambiente.Provenienza} — import di {esito.Blocco} in PID {session.Pid}")));
    }
}
