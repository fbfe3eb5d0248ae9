/*
 * Exposes three assistant tools over the PLC monitor bench. The monitor tool maps an "azione"
 * argument to read-side bench calls. It can first send a target selection, and it forwards most
 * table and logger actions with the whole argument object. The write tool and the CPU tool forward
 * to the bench's authorized control calls. Their fingerprints and target attributes are built from
 * the same trimmed and normalized arguments, so the values an operator approves are the ones sent.
 * Every handler turns any exception other than cancellation into a failure result carrying the
 * exception message.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Read-only monitor tool: every call goes through IBancoMonitorLetturaPlc, and the bench is
/// injected once and shared by all calls.
/// </summary>
public sealed class PlcTabellaMonitorTool : IToolHandler
{
    private readonly IBancoMonitorLetturaPlc _banco;
    public PlcTabellaMonitorTool(IBancoMonitorLetturaPlc banco)
    {
        _banco = banco;
        Definition = new ToolDefinition(
            "plc_tabella_monitor",
            "Esplora l'intero catalogo delle variabili PLC estratte dalle fonti della commessa (TIA Portal, PLCSIM Advanced, Excel .xlsx, cataloghi JSON/SCADA, SimaticML XML TagTable/DB/FB/FC/WatchTable, SCL/DB/UDT/AWL/ST, CSV/SDF/Markdown, Rockwell L5X, Schneider XST, AutomationML), organizza e popola Watch Table multiple nel Banco Monitor & Logger PLC, legge lo stato live e avvia/ferma il Data Logger continuo su file CSV. Sola lettura verso il PLC: per scrivere un valore o cambiare stato RUN/STOP usa plc_scrivi_indirizzo o plc_comanda_cpu (con consenso singolo dell'operatore).",
            EffectClass.RuntimeRead,
            new[] {
                new ToolParameter("azione", "string", "stato | catalogo_progetto | cerca_variabili | scopri_importabili | crea_tabella | seleziona_tabella | svuota_tabella | aggiungi_variabili | importa_da_catalogo | genera_tabelle_automatiche | assegna_numero_db | connetti | logger_avvia | logger_ferma", true),
                new ToolParameter("bersaglio", "string", "Opzionale: 'plc_commessa' oppure 'plcsim_adv:<nomeIstanza>'.", false),
                new ToolParameter("query", "string", "Per cerca_variabili o importa_da_catalogo: filtro testuale su simbolo, indirizzo, DB, quadro o commento.", false),
                new ToolParameter("gruppo_id", "string", "Per cerca_variabili o importa_da_catalogo: ID o nome esatto del gruppo del catalogo.", false),
                new ToolParameter("categoria", "string", "Per cerca_variabili o importa_da_catalogo: tia_live | plcsim_live | tabella_tag | blocco_db | tabella_doc | mappa_db_scada | watch_table | logica_plc.", false),
                new ToolParameter("solo_diretti", "boolean", "Se true, filtra solo indirizzi fisici diretti del protocollo (es. DBn.DB..., I/Q/M, 40001, ns=...).", false),
                new ToolParameter("limite", "integer", "Numero massimo di variabili da restituire o importare (default 200, max 1000).", false),
                new ToolParameter("voci", "array", "Per aggiungi_variabili o crea_tabella: array di {\"simbolo\":\"...\",\"indirizzo\":\"...\",\"tipo\":\"Bool|Int|DInt|Real|...\",\"gruppo\":\"...\",\"commento\":\"...\"}.", false),
                new ToolParameter("nome", "string", "Nome della Watch Table (per crea_tabella / seleziona_tabella) o della sessione CSV (per logger_avvia).", false),
                new ToolParameter("nuova_tabella_nome", "string", "Opzionale per aggiungi_variabili o importa_da_catalogo: crea e attiva una nuova Watch Table con questo nome.", false),
                new ToolParameter("blocco", "string", "Per assegna_numero_db: nome simbolico del Data Block standard (es. DB_ANALYSER_METRICS).", false),
                new ToolParameter("numero_db", "integer", "Per assegna_numero_db: numero DB fisico nella CPU S7 (1..65535) per materializzare gli offset DBn.DB...", false),
                new ToolParameter("intervallo_ms", "integer", "Intervallo di polling o campionamento logger in ms (50..60000, default 200).", false),
                new ToolParameter("durata_secondi", "number", "Per logger_avvia: durata in secondi (0 = continuo finché non viene fermato).", false),
                new ToolParameter("trigger_indirizzo", "string", "Opzionale per logger_avvia: indirizzo canale che fa scattare la registrazione.", false),
                new ToolParameter("trigger_condizione", "string", "fronte_salita | fronte_discesa | cambiamento | uguale | diverso | maggiore | minore.", false),
                new ToolParameter("trigger_valore", "string", "Valore soglia per trigger uguale/diverso/maggiore/minore.", false)
            });
    }
    public ToolDefinition Definition { get; }
    /// <summary>
    /// The fingerprint holds only the project id and the tool name, so within a project every
    /// action and argument set gives the same fingerprint.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => Fingerprint.Of(project.ProjectId, "plc_tabella_monitor");
    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // The action defaults to "stato" and is trimmed and lower-cased, so " Logger_Avvia "
            // dispatches as "logger_avvia".
            var azione = Args.Str(a, "azione", "stato").Trim().ToLowerInvariant();
            // A non-blank "bersaglio" string is sent as a seleziona_bersaglio command before
            // dispatch, so the chosen action, even "stato", runs after it. The command's own
            // result is discarded.
            if (a.TryGetProperty("bersaglio", out var b) && b.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(b.GetString()))
            {
                _ = await _banco.EseguiComandoLetturaAsync(ctx.Project, JsonSerializer.SerializeToElement(new { azione = "seleziona_bersaglio", bersaglio = b.GetString() }), ctx.TaskId, ct);
            }

            return azione switch
            {
                "stato" => ToolResult.Success(await _banco.StatoAsync(ctx.Project, true, ct)),
                "catalogo_progetto" => ToolResult.Success(await _banco.CercaCatalogoAsync(ctx.Project, null, null, null, "tutti", 0, 40, false, ct)),
                "cerca_variabili" => ToolResult.Success(await _banco.CercaCatalogoAsync(ctx.Project, Args.StrOrNull(a, "query") ?? Args.StrOrNull(a, "filtro"), Args.StrOrNull(a, "gruppo_id"), Args.StrOrNull(a, "categoria"), Args.StrOrNull(a, "filtro_indirizzo") ?? ((a.TryGetProperty("solo_diretti", out var sc) && sc.ValueKind == JsonValueKind.True || a.TryGetProperty("solo_indirizzi_diretti", out var sc2) && sc2.ValueKind == JsonValueKind.True) ? "diretti" : "tutti"), Math.Max(0, Args.Int(a, "offset", 0)), Math.Clamp(Args.Int(a, "limite", 150), 1, 500), false, ct)),
                "scopri_importabili" => ToolResult.Success(await _banco.ScopriImportabiliAsync(ctx.Project, ct)),
                "seleziona_tabella" or "assegna_numero_db" or "aggiungi_variabili" or "connetti" or "crea_tabella" or "logger_avvia" or "logger_ferma" or "nuova_tabella" or "svuota_tabella" or "importa_da_catalogo" or "genera_tabelle_automatiche" => ToolResult.Success(await _banco.EseguiComandoLetturaAsync(ctx.Project, a, ctx.TaskId, ct)),
                _ => ToolResult.Failure($"Azione non ammessa su plc_tabella_monitor: «{azione}». Ammesse: stato, catalogo_progetto, cerca_variabili, scopri_importabili, crea_tabella, seleziona_tabella, svuota_tabella, aggiungi_variabili, importa_da_catalogo, genera_tabelle_automatiche, assegna_numero_db, connetti, logger_avvia, logger_ferma.")
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return ToolResult.Failure(ex.Message); }
    }
}

/// <summary>
/// Write tool: a single write or a pulse goes through ScriviAutorizzataAsync, and the outcome is
/// returned as a success only when accepted.
/// </summary>
public sealed class PlcScriviIndirizzoTool : IToolHandler
{
    private readonly IBancoMonitorControlloPlc _banco;
    public PlcScriviIndirizzoTool(IBancoMonitorControlloPlc banco)
    {
        _banco = banco;
        Definition = new ToolDefinition(
            "plc_scrivi_indirizzo",
            "Scrive un valore (o invia un impulso temporizzato) su un indirizzo del PLC collegato (S7, Modbus TCP, OPC UA, EtherNet/IP) o di un'istanza locale PLCSIM Advanced, verificando immediatamente il valore riletto. OPERAZIONE FISICA: richiede sempre il consenso singolo esplicito dell'operatore per questi esatti indirizzo, tipo e valore; non si ripete mai da sola.",
            EffectClass.PhysicalOperation,
            new[] {
                new ToolParameter("indirizzo", "string", "Indirizzo esatto del protocollo (es. DB10.DBX0.0, M10.1, 40001, ns=2;s=Tag, TagLogix).", true),
                new ToolParameter("tipo", "string", "Tipo PLC esatto (Bool, Byte, SInt, Int, Word, UInt, DInt, DWord, UDInt, LInt, ULInt, Real, LReal, String).", true),
                new ToolParameter("valore", "string", "Valore da scrivere (es. 'true', 'false', '125', '16#FF00', '42.5').", true),
                new ToolParameter("motivo", "string", "Spiegazione tecnica chiara per l'operatore del perché serve questa scrittura.", true),
                new ToolParameter("bersaglio", "string", "Opzionale: 'plc_commessa' (predefinito) oppure 'plcsim_adv:<nomeIstanza>'.", false),
                new ToolParameter("impulso_ms", "integer", "Opzionale: se > 0 (100..10000 ms), invia un impulso e ripristina il valore di riposo.", false),
                new ToolParameter("valore_riposo", "string", "Opzionale per impulso_ms: valore da ripristinare a fine impulso (default: opposto per Bool, 0 per numerici).", false)
            });
    }
    public ToolDefinition Definition { get; }
    /// <summary>
    /// The fingerprint combines project id, active target description, trimmed address, normalized
    /// type name, trimmed value and pulse length in invariant culture. Changing any of these, e.g.
    /// impulso_ms 0 to 500, gives a different fingerprint.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement a) => Fingerprint.Of(project.ProjectId, _banco.DescriviBersaglioAttivo(project.ProjectId, Args.StrOrNull(a, "bersaglio")), Args.Str(a, "indirizzo", "").Trim(), GestoreMonitorLoggerPlc.NormalizzaNomeTipo(Args.Str(a, "tipo", "")), Args.Str(a, "valore", "").Trim(), Args.Int(a, "impulso_ms", 0).ToString(System.Globalization.CultureInfo.InvariantCulture));
    /// <summary>
    /// Uses the same trimming and type normalization as the fingerprint, plus the reason, so the
    /// attributes shown describe the fingerprinted request.
    /// </summary>
    public IReadOnlyDictionary<string, string>? AttributiBersaglio(Project project, JsonElement a) => new Dictionary<string, string>
    {
        ["bersaglio"] = _banco.DescriviBersaglioAttivo(project.ProjectId, Args.StrOrNull(a, "bersaglio")),
        ["indirizzo"] = Args.Str(a, "indirizzo", "").Trim(),
        ["tipo"] = GestoreMonitorLoggerPlc.NormalizzaNomeTipo(Args.Str(a, "tipo", "")),
        ["valore"] = Args.Str(a, "valore", "").Trim(),
        ["motivo"] = Args.Str(a, "motivo", "").Trim()
    };
    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            var ind = Args.Str(a, "indirizzo");
            var tipo = Args.Str(a, "tipo");
            var valore = Args.Str(a, "valore");
            var motivo = Args.Str(a, "motivo");
            var bers = Args.StrOrNull(a, "bersaglio");
            // impulso_ms defaults to 0 here, so an omitted parameter means a plain write rather
            // than the bench method's 500 ms default.
            var impulso = Args.Int(a, "impulso_ms", 0);
            var riposo = Args.StrOrNull(a, "valore_riposo");

            // Raw strings go to the bench, which does its own parsing; the origin is fixed to
            // "agente_autorizzato".
            var esito = await _banco.ScriviAutorizzataAsync(ctx.Project, bers, ind, tipo, valore, impulso, riposo, "agente_autorizzato", motivo, ct);
            // A refused write is a tool failure carrying the bench's error, or a default message
            // when Errore is null.
            if (!esito.Accettata)
                return ToolResult.Failure(esito.Errore ?? "Scrittura rifiutata dal controllore PLC.");
            return ToolResult.Success(esito);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return ToolResult.Failure(ex.Message); }
    }
}

/// <summary>
/// CPU mode tool: checks RUN or STOP and returns the CPU state observed after the bench's
/// authorized command.
/// </summary>
public sealed class PlcComandaCpuTool : IToolHandler
{
    private readonly IBancoMonitorControlloPlc _banco;
    public PlcComandaCpuTool(IBancoMonitorControlloPlc banco)
    {
        _banco = banco;
        Definition = new ToolDefinition(
            "plc_comanda_cpu",
            "Richiede il passaggio in RUN o STOP della CPU sul bersaglio attivo (supportato su PLCSIM Advanced locale e sulle CPU S7 che espongono il controllo remoto su porta 102; bloccato dal firmware su S7-1200/1500 e non previsto da Modbus/OPC UA/EtherNet-IP). OPERAZIONE FISICA: richiede sempre il consenso singolo esplicito dell'operatore.",
            EffectClass.PhysicalOperation,
            new[] {
                new ToolParameter("modo", "string", "Stato richiesto: RUN oppure STOP.", true),
                new ToolParameter("motivo", "string", "Spiegazione tecnica per l'operatore del cambio stato richiesto.", true),
                new ToolParameter("bersaglio", "string", "Opzionale: 'plc_commessa' oppure 'plcsim_adv:<nomeIstanza>'.", false)
            });
    }
    public ToolDefinition Definition { get; }
    /// <summary>
    /// The fingerprint ties approval to project, active target, the fixed "CPU_MODE" marker and the
    /// upper-cased mode, so approving STOP does not match a RUN request.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement a) => Fingerprint.Of(project.ProjectId, _banco.DescriviBersaglioAttivo(project.ProjectId, Args.StrOrNull(a, "bersaglio")), "CPU_MODE", Args.Str(a, "modo", "").Trim().ToUpperInvariant());
    public IReadOnlyDictionary<string, string>? AttributiBersaglio(Project project, JsonElement a) => new Dictionary<string, string>
    {
        ["bersaglio"] = _banco.DescriviBersaglioAttivo(project.ProjectId, Args.StrOrNull(a, "bersaglio")),
        ["modoRichiesto"] = Args.Str(a, "modo", "").Trim().ToUpperInvariant(),
        ["motivo"] = Args.Str(a, "motivo", "").Trim()
    };
    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            var modo = Args.Str(a, "modo").Trim().ToUpperInvariant();
            // After trim and upper-casing, " run " is accepted as RUN; anything else fails before
            // the bench is called.
            if (modo is not ("RUN" or "STOP"))
                return ToolResult.Failure("Parametro 'modo' non valido: indica RUN oppure STOP.");

            var motivo = Args.Str(a, "motivo");
            var bers = Args.StrOrNull(a, "bersaglio");

            // The mode is passed as a boolean: true for RUN, false for STOP.
            var stato = await _banco.ComandaCpuAutorizzataAsync(ctx.Project, bers, modo == "RUN", "agente_autorizzato", motivo, ct);
            // A non-blank Error on the returned state makes the call a failure even though a state
            // came back.
            if (!string.IsNullOrWhiteSpace(stato.Error))
                return ToolResult.Failure(stato.Error);
            // The note falls back to a fixed read-back message when the state has no
            // LimitationReason.
            return ToolResult.Success(new { modoRichiesto = modo, statoOsservato = stato.OperatingState, connesso = stato.IsConnected, puoControllareRunStop = stato.CanControlRunStop, destinazione = stato.Endpoint, protocollo = stato.Protocol, osservatoIl = stato.ObservedAt, nota = stato.LimitationReason ?? "Stato CPU riletto dal controllore dopo il comando." });
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return ToolResult.Failure(ex.Message); }
    }
}
