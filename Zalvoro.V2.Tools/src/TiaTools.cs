/*
 * Exposes TIA engineering operations as IToolHandler tools: creating a project, searching the
 * installed hardware catalog, reading the offline hardware structure, adding a device and
 * inserting a module. Each ExecuteAsync hands a lambda to EngineeringTiaTool.Esegui, and the
 * lambda calls the adapter from EngineeringTiaTool.Adattatore after checking arguments with
 * RegoleEngineeringTia. The three writing tools build their target fingerprint with
 * EngineeringTiaTool.Impronta and their target attributes with EngineeringTiaTool.Bersaglio. The
 * two reading tools return an empty fingerprint and use Bersaglio.Di. Onesta builds the Provenance
 * records and the missing-data messages that results carry.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Creates a new project in EngineeringWrite class. The name and the operation GUID feed both the
/// fingerprint and the destination path shown in the target attributes.
/// </summary>
public sealed class TiaCreaProgettoTool : IToolHandler
{
    private IAmbienteTia ambiente; public TiaCreaProgettoTool(IAmbienteTia env)
    {
        ambiente = env;
        // Both parameters are required. The description asks that id_operazione stay the same when
        // an uncertain outcome is checked again, so the adapter can recognise the same creation.
        Definition = new ToolDefinition("tia_crea_progetto", "Crea da zero un progetto TIA nella radice gestita da Zalvoro e lo collega a una nuova istanza headless posseduta. Non usa né sostituisce sessioni utente. È EngineeringWrite: il servizio applica Tutto sul destinatario gestito; negli altri modi serve assenso esatto. Usa un nuovo GUID id_operazione e conservalo: un esito incerto non va ripetuto cambiando GUID. Dopo cerca CPU/HMI nel catalogo installato, aggiungi i dispositivi e compila. Nessun PLC toccato.", EffectClass.EngineeringWrite, [new ToolParameter("nome", "string", "Nome progetto (1–50 caratteri ASCII, cifre, underscore, trattini o spazi interni).", true), new ToolParameter("id_operazione", "string", "GUID univoco per questa creazione, identico negli eventuali riscontri; mai cambiarlo per ripetere un esito incerto.", true)]);
    }
    public ToolDefinition Definition { get; }
    public string TargetFingerprint(Project p, JsonElement a) => EngineeringTiaTool.Impronta(ambiente, p, a);
    /// <summary>
    /// Copies the base TIA_PROJECT attributes with ordinal keys, then tries to compute the
    /// destination from nome and id_operazione. On success it sets "copia" and the flag
    /// "copia_di_lavoro_verificata" to "1". If anything throws, the flag is removed, including one
    /// set by the base, and "copia" keeps the base value, because every call that can throw runs
    /// before either assignment.
    /// </summary>
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a)
    { var dati = new Dictionary<string, string>(EngineeringTiaTool.Bersaglio(ambiente, p, a, "TIA_PROJECT"), StringComparer.Ordinal); try { dati["copia"] = EngineeringTiaTool.Adattatore(ambiente).DestinazioneProgetto(Args.Str(a,"nome"),Args.Str(a,"id_operazione")); dati["copia_di_lavoro_verificata"]="1"; } catch (Exception) { dati.Remove("copia_di_lavoro_verificata");} return dati; }
    /// <summary>
    /// Name and operation id pass through RegoleEngineeringTia inside the lambda, so a rejected
    /// value is raised under Esegui and not directly to the caller.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) =>
        EngineeringTiaTool.Esegui(ambiente, ct, () => EngineeringTiaTool.Adattatore(ambiente).CreaProgetto(ctx.Project.ProjectId, RegoleEngineeringTia.Nome(Args.Str(a, "nome")),
            RegoleEngineeringTia.Operazione(Args.Str(a, "id_operazione")), EngineeringTiaTool.Prove(ctx.Project)));
}

/// <summary>
/// Read-only catalog search with paging. It needs an attached project so the adapter can query the
/// installed catalog.
/// </summary>
public sealed class TiaCercaCatalogoTool : IToolHandler
{
    private IAmbienteTia ambiente;
    public TiaCercaCatalogoTool(IAmbienteTia env)
    {
        ambiente = env;
        Definition = new ToolDefinition("tia_cerca_catalogo", "Cerca CPU, moduli, pannelli HMI e dispositivi nel catalogo hardware realmente installato. Richiede un progetto TIA collegato, anche vuoto appena creato. Restituisce gli esatti type_identifier, articolo, versione e descrizione. Non inventare firmware né usare una voce assente: HSP/GSD mancanti si segnalano. compatibile_con restringe alle voci inseribili con quel type_identifier; la posizione finale viene comunque validata da CanPlugNew.", EffectClass.ReadOnlyAnalysis, [new ToolParameter("filtro", "string", "Testo, tipo CPU/HMI oppure parte dell'articolo; vuoto per tutto il catalogo paginato.", false), new ToolParameter("compatibile_con", "string", "type_identifier esatto del componente con cui filtrare la compatibilità.", false), new ToolParameter("inizio", "integer", "Indice pagina (0 iniziale).", false), new ToolParameter("quanti", "integer", "Da 1 a 100, predefinito 50.", false)]);
    }
    public ToolDefinition Definition { get; }
    public string TargetFingerprint(Project p, JsonElement a) => "";
    /// <summary>
    /// Passes an empty JSON object in place of the real arguments, so the attributes never carry
    /// "dispositivo" and hold at most "copia" from the attached session.
    /// </summary>
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a) => Bersaglio.Di(ambiente, p.ProjectId, JsonSerializer.SerializeToElement(new { }));
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) =>
        EngineeringTiaTool.Esegui(ambiente, ct, () => {
            // A missing property falls back to the default: with no inizio and no quanti the page
            // is 0 with 50 entries.
            var inizio = a.TryGetProperty("inizio", out _) ? Args.Int(a, "inizio") : 0;
            var quanti = a.TryGetProperty("quanti", out _) ? Args.Int(a, "quanti") : 50;
            // Checked before any adapter call. For example, quanti 0 or 101, or inizio -1, throws
            // with the guidance message, while quanti 100 passes.
            if (inizio < 0 || quanti is < 1 or > 100) throw new InvalidOperationException("Usa inizio >= 0 e quanti fra 1 e 100.");
            return EngineeringTiaTool.Adattatore(ambiente).CercaCatalogo(ctx.Project.ProjectId, Args.Str(a, "filtro", ""), Args.Str(a, "compatibile_con", ""), inizio, quanti); });
}

/// <summary>
/// Returns the current offline hardware structure. Its impronta_hardware is the value that the add
/// and insert tools require as input.
/// </summary>
public sealed class TiaStatoEngineeringTool : IToolHandler
{
    private IAmbienteTia ambiente;
    public TiaStatoEngineeringTool(IAmbienteTia env)
    {
        ambiente = env;
        Definition = new ToolDefinition("tia_stato_engineering", "Legge la struttura hardware offline corrente con ID esatti dei contenitori, posizione e type_identifier. Restituisce impronta_hardware SHA-256 da passare alla successiva aggiunta dispositivo/modulo; rileggi dopo ogni modifica. Nessuna misura online.", EffectClass.ReadOnlyAnalysis, Array.Empty<ToolParameter>());
    }
    public ToolDefinition Definition { get; }
    public string TargetFingerprint(Project p, JsonElement a) => "";
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a) => Bersaglio.Di(ambiente, p.ProjectId, JsonSerializer.SerializeToElement(new { }));
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) =>
        EngineeringTiaTool.Esegui(ambiente, ct, () => EngineeringTiaTool.Adattatore(ambiente).StatoEngineering(ctx.Project.ProjectId));
}

/// <summary>
/// Adds a station under a TIA_DEVICE target. The hardware fingerprint argument ties the write to
/// the structure read last.
/// </summary>
public sealed class TiaAggiungiDispositivoTool : IToolHandler
{
    private IAmbienteTia ambiente; public TiaAggiungiDispositivoTool(IAmbienteTia env)
    {
        ambiente = env;
        Definition = new ToolDefinition("tia_aggiungi_dispositivo", "Aggiunge una nuova stazione CPU, HMI o altro dispositivo sulla copia TIA usando il type_identifier esatto dal catalogo installato. Prima rileggi tia_stato_engineering e passa l'impronta corrente. Archivia, crea via CreateWithItem in transazione e rilegge l'oggetto. Non sostituisce hardware esistente e non configura reti o carica CPU. Il consenso della modalità Tutto vale sulla copia verificata.", EffectClass.EngineeringWrite, [new ToolParameter("type_identifier", "string", "Identificatore esatto della voce del catalogo installato, firmware compreso.", true), new ToolParameter("nome", "string", "Nome nuovo dispositivo/stazione.", true), new ToolParameter("nome_elemento", "string", "Nome nuovo elemento CPU/HMI creato nella stazione.", true), new ToolParameter("impronta_hardware", "string", "SHA-256 corrente restituito da tia_stato_engineering.", true), new ToolParameter("id_operazione", "string", "GUID univoco dell'aggiunta; conserva per riscontro e non ripetere esiti incerti.", true)]);
    }
    public ToolDefinition Definition { get; }
    public string TargetFingerprint(Project p, JsonElement a) => EngineeringTiaTool.Impronta(ambiente, p, a);
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a) => EngineeringTiaTool.Bersaglio(ambiente, p, a, "TIA_DEVICE");
    /// <summary>
    /// EngineeringTiaTool.Copia runs before any argument is read, so its check comes first. The
    /// remaining arguments are then evaluated left to right: type, name, element name, fingerprint,
    /// operation id. The first rule that fails decides the error.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) =>
        EngineeringTiaTool.Esegui(ambiente, ct, () => { EngineeringTiaTool.Copia(ambiente, ctx.Project.ProjectId); return EngineeringTiaTool.Adattatore(ambiente).AggiungiDispositivo(ctx.Project.ProjectId, EngineeringTiaTool.Tipo(a),
            RegoleEngineeringTia.Nome(Args.Str(a, "nome")), RegoleEngineeringTia.Nome(Args.Str(a, "nome_elemento")), RegoleEngineeringTia.Impronta(Args.Str(a, "impronta_hardware")),
            RegoleEngineeringTia.Operazione(Args.Str(a, "id_operazione")), EngineeringTiaTool.Prove(ctx.Project)); });
}

/// <summary>
/// Inserts a module into an existing container under a TIA_MODULE target. It needs the container ID
/// and the fingerprint from the current structure.
/// </summary>
public sealed class TiaInserisciModuloTool : IToolHandler
{
    private IAmbienteTia ambiente; public TiaInserisciModuloTool(IAmbienteTia env)
    {
        ambiente = env;
        Definition = new ToolDefinition("tia_inserisci_modulo", "Inserisce un modulo hardware nella posizione libera del contenitore esatto indicato da tia_stato_engineering sulla copia verificata. Usa type_identifier del catalogo installato, non inventare firmware. Controlla stato, catalogo, CanPlugNew, archivio e transazione; rilegge nome, tipo e posizione. Non elimina né sposta moduli esistenti; nessuna operazione fisica. Tutto applica il consenso sulla copia verificata.", EffectClass.EngineeringWrite, [new ToolParameter("elemento_padre", "string", "ID esatto del contenitore dalla struttura corrente di tia_stato_engineering.", true), new ToolParameter("type_identifier", "string", "Identificatore esatto dal catalogo installato.", true), new ToolParameter("nome", "string", "Nome del nuovo modulo.", true), new ToolParameter("posizione", "integer", "Posizione libera nel contenitore; CanPlugNew verifica la compatibilità.", true), new ToolParameter("impronta_hardware", "string", "SHA-256 corrente da tia_stato_engineering.", true), new ToolParameter("id_operazione", "string", "GUID univoco dell'inserimento, conservato per riscontro.", true)]);
    }
    public ToolDefinition Definition { get; }
    public string TargetFingerprint(Project p, JsonElement a) => EngineeringTiaTool.Impronta(ambiente, p, a);
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a) => EngineeringTiaTool.Bersaglio(ambiente, p, a, "TIA_MODULE");
    /// <summary>
    /// The order is Copia, then position, then parent. A position outside 0..65535, for example -1
    /// or 70000, fails before the blank-parent check.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) =>
        EngineeringTiaTool.Esegui(ambiente, ct, () => { EngineeringTiaTool.Copia(ambiente, ctx.Project.ProjectId); int pos = Args.Int(a, "posizione"); if (pos is < 0 or > 65535) throw new InvalidOperationException("Posizione hardware non valida."); string padre = Args.Str(a, "elemento_padre"); if (string.IsNullOrWhiteSpace(padre)) throw new InvalidOperationException("elemento_padre obbligatorio dalla struttura corrente.");
            // The parent ID is passed as given. Only whitespace is rejected here, and whether it
            // matches the structure is left to the adapter.
            return EngineeringTiaTool.Adattatore(ambiente).InserisciModulo(ctx.Project.ProjectId, padre, EngineeringTiaTool.Tipo(a), RegoleEngineeringTia.Nome(Args.Str(a, "nome")), pos,
                RegoleEngineeringTia.Impronta(Args.Str(a, "impronta_hardware")), RegoleEngineeringTia.Operazione(Args.Str(a, "id_operazione")), EngineeringTiaTool.Prove(ctx.Project)); });
}

/// <summary>
/// Builds Provenance records and one-line messages that state where a result came from and whether
/// it is simulated.
/// </summary>
internal static class Onesta
{
    /// <summary>Provenienza di un confronto fatto solo su file salvati: nessun TIA, nessun PLC.</summary>
    public static Provenance Provenienza() =>
        new(SourceKind.ToolResult, "confronto offline di export salvati in prove/", DateTimeOffset.UtcNow,
            Quality: SampleQuality.Good, Note: OrigineStatica());

    /// <summary>
    /// Shared text used as the Note of the offline-comparison provenance above.
    /// </summary>
    public static string OrigineStatica() => "export gia' salvati in prove/: nessun TIA aperto, nessun PLC letto";

    /// <summary>Una mancanza dichiarata: da dove viene il dato, che cosa manca, perche' e come rimediare.</summary>
    public static string Mancanza(string origine, string cosa, string perche, string rimedio) =>
        $"{cosa}: {perche} {rimedio} (origine: {origine})";

    /// <summary>
    /// Marks adapter results as EngineeringResult with Uncertain quality and
    /// DateTimeOffset.MinValue as the time. The source is the environment's own label joined to the
    /// detail: "X" and "elenco sessioni" give "X — elenco sessioni". A Note is added only when the
    /// environment is simulated.
    /// </summary>
    public static Provenance Provenienza(IAmbienteTia env, string dettaglio) =>
        new(SourceKind.EngineeringResult, env.Provenienza + " — " + dettaglio, DateTimeOffset.MinValue,
            Quality: SampleQuality.Uncertain, Note: env.Simulato ? "adattatore simulato: non rappresenta un TIA Portal reale" : null);
}

/// <summary>
/// Builds the target attributes that tools report about what an operation addresses.
/// </summary>
internal static class Bersaglio
{
    /// <summary>
    /// Returns at most two keys: "copia" with the attached project path and "dispositivo" with
    /// id_dispositivo. Either key can be absent.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Di(IAmbienteTia env, string projectId, JsonElement a)
    {
        var dati = new Dictionary<string, string>(StringComparer.Ordinal);
        // Any exception from Attached is swallowed, so a failing lookup only drops "copia" and the
        // device attribute is still added.
        try
        {
            var s = env.Attached(projectId);
            // A session with an empty path adds nothing, so "copia" never holds an empty string.
            if (s is not null && s.ProjectPath.Length > 0) dati["copia"] = s.ProjectPath;
        }
        catch (Exception) { }
        // A missing or empty id_dispositivo yields no "dispositivo" key, which is the single-CPU
        // case.
        var d = Args.Str(a, "id_dispositivo", "");
        if (d.Length > 0) dati["dispositivo"] = d;
        return dati;
    }
}
