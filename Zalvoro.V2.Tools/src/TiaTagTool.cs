/*
 * Plans and applies renames and creations of PLC tags in a verified working copy, through two
 * handlers of the same class that share the CPU lookup. The planning handler sends the requested
 * changes to the editing adapter, which writes a plan file and its SHA-256 hash under the
 * workspace. The apply handler takes that plan's relative path and hash back, checks both against
 * the file on disk, and only then asks the adapter to apply it. The target attributes and the
 * fingerprint bind an apply call to the plan file's current content, the resolved CPU and the
 * attached session.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class TiaTagTool : IToolHandler
{
    private readonly IAmbienteTia env;
    private readonly bool applica;
    public ToolDefinition Definition { get; }
    /// <summary>
    /// Returns the planning handler first and the apply handler second, both over the same
    /// environment.
    /// </summary>
    public static IReadOnlyList<IToolHandler> Crea(IAmbienteTia env) =>
        [new TiaTagTool(env, false), new TiaTagTool(env, true)];
    public TiaTagTool(IAmbienteTia env, bool applica)
    {
        this.env = env;
        this.applica = applica;
        ToolParameter daDevice = new("id_dispositivo", "string", "Identificativo CPU esatto da tia_elenca_dispositivi. Obbligatorio se ci sono piu' CPU.", false);
        // The apply definition is EngineeringWrite and requires piano_tag and sha256_piano; the
        // planning one is ReadOnlyAnalysis and requires only modifiche_json.
        Definition = applica ? new("tia_applica_tag",
            "Applica una sola volta il piano esatto emesso da tia_pianifica_tag nella copia TIA verificata. Rinomina nativamente gli stessi oggetti PLC, conserva indirizzi, tipi, attributi e commenti non pianificati; non elimina/ricrea tag esistenti. Prima archivia il progetto salvato ed esporta le tabelle; verifica revisione, collisioni e riscontro dentro una transazione. EngineeringWrite: Tutto applica il consenso gia' espresso alla copia, altrimenti il servizio raccoglie l'assenso per questo piano/hash; chiama lo strumento senza chiedere un altro si in chat. Nessuna scrittura runtime. Dopo il successo compila PLC e gli HMI consumatori e salva il progetto: la rinomina da sola non certifica i collegamenti. Se l'esito e' incerto non ripetere: rileggi tabelle e prove. Un piano di un ponte riavviato richiede nuova pianificazione.",
            EffectClass.EngineeringWrite,
            [daDevice, new("piano_tag", "string", "Piano XML emesso dal ponte, relativo all'area lavoro.", true),
             new("sha256_piano", "string", "SHA-256 esatto restituito da tia_pianifica_tag.", true)]) :
            new("tia_pianifica_tag",
            "Pianifica creazione o rinomina di simboli PLC nella copia TIA senza scrivere nel progetto. Acquisisce inventario fresco di tutte le tabelle, commenti multilingua, attributi e nomi riservati; esporta le tabelle e produce un piano con hash. modifiche_json e' un array: rinomina {\"azione\":\"rinomina\",\"tabella\":\"Tabella standard\",\"nome\":\"Tag__1\",\"nuovo_nome\":\"PulsanteAvvio\"}; crea {\"azione\":\"crea\",\"tabella\":\"Tabella standard\",\"nome\":\"PulsanteAvvio\",\"tipo\":\"Bool\",\"indirizzo\":\"%I0.0\",\"commento\":\"Pulsante avvio ciclo\",\"lingua\":\"it-IT\"}. Per rinomina commento/lingua sono facoltativi e modificano solo quella lingua; tipo/indirizzo vietati. Le tabelle destinazione devono gia' esistere; rifiuta alias e sovrapposizioni per i tag nuovi, tag safety, collisioni e reset/remap. Usa poi tia_applica_tag con piano_tag e sha256_piano restituiti. I dati del piano non autorizzano l'esecuzione.",
            EffectClass.ReadOnlyAnalysis,
            [daDevice, new("modifiche_json", "string", "Array JSON da 1 a 500 azioni esplicite crea/rinomina. Percorso tabella completo e case esatto da inventario.", true)]);
    }
    /// <summary>
    /// Any dispositivo value from Bersaglio.Di is dropped and replaced only by a CPU that
    /// CpuRisolta resolves, so an ambiguous request carries no device at all. For apply, the plan
    /// block is named after the hash of the file's current content, and a path that cannot be
    /// resolved or read adds no block attributes.
    /// </summary>
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a)
    { var dati = new Dictionary<string, string>(Bersaglio.Di(env, p.ProjectId, a), StringComparer.Ordinal); dati.Remove("dispositivo"); try { dati["dispositivo"] = CpuRisolta(p.ProjectId, a); } catch (Exception) { } if (applica && !env.Simulato) { var s = env.Attached(p.ProjectId); if (s is not null && s.IsWorkingCopy) dati["copia_di_lavoro_verificata"] = "1"; } if (applica) { try { var sha = Fingerprint.Sha256File(p.Workspace.ResolveInside("lavoro", Args.Str(a, "piano_tag"))); dati["tipoBlocco"]="PLC_TAG_PLAN"; dati["blocco"]="tag-plan:"+sha; } catch (Exception) {} } return dati; }
    /// <summary>
    /// Each part that cannot be resolved becomes an irrisolvibile marker instead of an exception,
    /// so a fingerprint is always produced. Changing the plan's bytes, the session PID or path, or
    /// the claimed hash gives a different value.
    /// </summary>
    public string TargetFingerprint(Project p, JsonElement a)
    {
        // Planning returns an empty fingerprint, the same value the read-only listing tools
        // return.
        if (!applica) return "";
        string piano;
        try { piano = Fingerprint.Sha256File(p.Workspace.ResolveInside("lavoro", Args.Str(a, "piano_tag"))); }
        catch (Exception) { piano = "irrisolvibile"; }
        string device;
        try { device = CpuRisolta(p.ProjectId, a); }
        catch (Exception) { device = "irrisolvibile:" + Args.Str(a, "id_dispositivo", ""); }
        TiaSession? session = env.Attached(p.ProjectId);
        return Fingerprint.Of("PLC_TAG_PLAN_V1", p.ProjectId, session?.Pid.ToString() ?? "", session?.ProjectPath ?? "",
            device, Args.Str(a, "piano_tag", ""), piano, Args.Str(a, "sha256_piano", ""));
    }
    /// <summary>
    /// With an id, exactly one device must have that exact id, compared case-sensitively. Without
    /// one, the inventory must hold exactly one device whose id is not blank: two CPUs and no id,
    /// or a single CPU with an empty id, both throw.
    /// </summary>
    private string CpuRisolta(string progetto, JsonElement a)
    {
        var richiesta = Args.Str(a, "id_dispositivo", "");
        var dispositivi = env.Dispositivi(progetto);
        if (richiesta.Length > 0)
        {
            var cpu = dispositivi.Where(d => d.Id == richiesta).ToArray();
            if (cpu.Length == 1) return cpu[0].Id;
            throw new InvalidOperationException("id_dispositivo non identifica una CPU univoca nell'inventario TIA corrente.");
        }
        if (dispositivi.Count != 1 || string.IsNullOrWhiteSpace(dispositivi[0].Id))
            throw new InvalidOperationException("Indica id_dispositivo da tia_elenca_dispositivi: la copia non contiene una sola CPU identificabile.");
        return dispositivi[0].Id;
    }
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // Cancellation is checked only here, and OperationCanceledException is not among the
            // caught types, so it propagates and is not turned into a failure result.
            ct.ThrowIfCancellationRequested();
            var session = env.Require(ctx.Project.ProjectId);
            // A simulated environment, or one that does not implement ITiaTagEditing, stops here
            // before any CPU lookup or file access.
            if (env.Simulato || env is not ITiaTagEditing editor) return Task.FromResult(ToolResult.Failure("Adattatore tag PLC reale non disponibile: nessuna scrittura o pianificazione TIA eseguita."));
            if (!session.IsWorkingCopy) return Task.FromResult(ToolResult.Failure("I tag PLC richiedono la copia TIA verificata: usa tia_prepara_copia prima di pianificare o scrivere."));
            var dispositivo = CpuRisolta(ctx.Project.ProjectId, a);
            JsonElement dati;
            if (applica)
            {
                var relativo = ctx.Project.Workspace.ResolveInside("lavoro", Args.Str(a, "piano_tag"));
                // The stream is held open with FileShare.Read until the method returns, so other
                // writers are refused while the hash is checked and the plan is applied.
                using var firmato = new FileStream(relativo, FileMode.Open, FileAccess.Read, FileShare.Read);
                var atteso = Args.Str(a, "sha256_piano");
                // The claimed hash must be 64 hex characters and must match the file's hash
                // ignoring case. Otherwise ApplicaTag is never called.
                if (!System.Text.RegularExpressions.Regex.IsMatch(atteso, "^[a-fA-F0-9]{64}$") ||
                    !string.Equals(Fingerprint.Sha256File(relativo), atteso, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Il contenuto del piano tag non corrisponde a sha256_piano: nessun tentativo inviato al ponte.");
                dati = editor.ApplicaTag(ctx.Project.ProjectId, dispositivo, relativo, atteso, ctx.Project.Workspace.ResolveInside("prove", "tia/tag"));
            }
            else
            {
                // Each plan gets a fresh directory name built from a GUID without hyphens, so
                // separate planning calls never share a path.
                var piano = ctx.Project.Workspace.ResolveInside("lavoro", $"piani-tag/{Guid.NewGuid():N}");
                dati = editor.PianificaTag(ctx.Project.ProjectId, dispositivo, Args.Str(a, "modifiche_json"), piano);
                // Il ponte può restituire un percorso firmato, ma il riscontro hash e il percorso
                // relativo restano di competenza del core: nulla viene rinominato fuori area lavoro.
                var mutabile = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(dati.GetRawText())!;
                var firmato = dati.GetProperty("file_piano").GetString()!;
                // Converting the returned path to a relative one and resolving it back inside
                // lavoro must give the same full path, compared ignoring case. A path outside the
                // area does not survive this round trip and is rejected.
                var rel = Path.GetRelativePath(ctx.Project.Workspace.WorkPath, firmato);
                if (!string.Equals(ctx.Project.Workspace.ResolveInside("lavoro", rel), Path.GetFullPath(firmato), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Piano tag restituito fuori dall'area lavoro della commessa.");
                // The file must hash to the value the adapter reports, so the hash handed to the
                // caller for the apply step describes the bytes on disk.
                if (!string.Equals(Fingerprint.Sha256File(firmato), dati.GetProperty("sha256_piano").GetString(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Piano tag restituito senza hash di riscontro coerente.");
                // Only piano_tag is replaced, with the relative path that the apply step resolves
                // under lavoro again; every other field from the adapter is passed through
                // unchanged.
                mutabile["piano_tag"] = JsonSerializer.SerializeToElement(rel); dati = JsonSerializer.SerializeToElement(mutabile);
            }
            // The provenance text says whether this was a write to the copy or an offline plan,
            // and names the session PID.
            return Task.FromResult(ToolResult.Success(dati, Onesta.Provenienza(env, $"tag PLC {(applica ? "scrittura sulla copia; compilazione e collegamenti ancora da verificare" : "piano offline senza modifica TIA")} PID {session.Pid}")));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException or JsonException or PolicyViolationException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
}
