/*
 * Returns the HMI readiness diagnosis for one explicitly named device by calling ProntezzaHmi on
 * the native ITiaHmiEngineering environment. A simulated environment, a missing capability and a
 * blank id all return Failure without calling the bridge. The bridge's result is returned as is,
 * with provenance that names the session PID.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Espone, senza modificare la commessa, il perimetro supportato del connettore HMI per un dispositivo indicato.
/// </summary>
public sealed class TiaHmiReadinessTool : IToolHandler
{
    /// <summary>
    /// Assigned only in the constructor.
    /// </summary>
    private IAmbienteTia _ambiente;

    public TiaHmiReadinessTool(IAmbienteTia env)
    {
        _ambiente = env;
        Definition = new ToolDefinition(
            "tia_hmi_prontezza",
            "Diagnosi OFFLINE prima di progettare/consegnare HMI: identifica WinCC classico o Unified, versione API, connessioni configurate, metodi Import/Create realmente esposti e limiti del connettore. Distingue connessioni non integrate importabili da integrate non esportabili; cerca anche i riferimenti Connection nei tag. Connections vuoto non prova assenza di connessioni integrate e non autorizza a ricrearle. Espone inventario/export template e import singolo liste testi quando disponibili. Nessun test runtime o modifica: connessioni presenti e PLC compilato non provano binding, HMI compilato o simulazione. Usa questo strumento prima di dichiarare impossibile un'operazione o chiedere all'utente di farla a mano.",
            EffectClass.EngineeringOffline,
            new[] { new ToolParameter("id_dispositivo", "string", "Identificativo HMI esatto da tia_hmi_inventario ambito dispositivi; nessuna scelta implicita.", true) });
    }

    public ToolDefinition Definition { get; }
    /// <summary>
    /// "copia" is set only when an attached session has a project path, and "dispositivo" only when
    /// a non-blank id is given. Otherwise these keys are absent.
    /// </summary>
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a)
    {
        var r = new Dictionary<string, string>(StringComparer.Ordinal);
        var tia = _ambiente.Attached(p.ProjectId);
        if (!string.IsNullOrWhiteSpace(tia?.ProjectPath)) r["copia"] = tia.ProjectPath;
        var d = Args.Str(a, "id_dispositivo", "");
        if (!string.IsNullOrWhiteSpace(d)) r["dispositivo"] = d;
        return r;
    }
    public string TargetFingerprint(Project p, JsonElement a) => "";


    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // The session is required before the capability check, and its PID is used in the
            // provenance.
            var tia = _ambiente.Require(ctx.Project.ProjectId);
            // The simulator is refused, so no readiness is inferred from simulated data.
            if (_ambiente.Simulato || _ambiente is not ITiaHmiEngineering nativo)
                return Task.FromResult(ToolResult.Failure("Diagnosi HMI reale non disponibile: nessuna capacita o prontezza inferita dal simulatore."));
            var id = Args.Str(a, "id_dispositivo", "");
            // There is no implicit choice: a blank id fails even when only one HMI device exists.
            if (string.IsNullOrWhiteSpace(id))
                return Task.FromResult(ToolResult.Failure("Indica id_dispositivo HMI esatto da tia_hmi_inventario."));
            return Task.FromResult(ToolResult.Success(nativo.ProntezzaHmi(ctx.Project.ProjectId, id), Onesta.Provenienza(_ambiente, $"prontezza HMI offline PID {tia.Pid}")));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
}
