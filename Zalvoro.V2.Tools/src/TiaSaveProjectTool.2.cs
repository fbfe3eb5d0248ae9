/*
 * Saves the linked TIA project through the injected environment and reports what happened.
 * ExecuteAsync passes the current project's ID to SalvaProgetto and turns an
 * InvalidOperationException into a failed result. Otherwise it returns whether a write occurred,
 * whether there was nothing to save, and the project and path. It also returns a message chosen by
 * esito.Gia and provenance from Onesta.Provenienza for the saved path.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Sorgenti;

namespace Zalvoro.V2.Tools;

/// <summary>Salvataggio coordinato del progetto collegato attraverso l'ambiente TIA dichiarato.</summary>
public sealed class TiaSaveProjectTool : IToolHandler
{
    private readonly IAmbienteTia _ambiente;

    public TiaSaveProjectTool(IAmbienteTia env)
    {
        _ambiente = env;
        Definition = new ToolDefinition("tia_salva_progetto", "Salva su disco il progetto TIA collegato. Da chiamare dopo che la compilazione e' a zero errori: finche' non si salva, quello che e' stato scritto vive solo nella memoria del TIA aperto.", EffectClass.LocalMutation, []);
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Target attributes come from Bersaglio.Di, keyed on the environment and the project ID,
    /// together with the call arguments.
    /// </summary>
    public IReadOnlyDictionary<string, string>? AttributiBersaglio(Project project, System.Text.Json.JsonElement arguments) =>
        Bersaglio.Di(_ambiente, project.ProjectId, arguments);

    /// <summary>
    /// The fingerprint is the same empty string for every project and argument set.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        EsitoSalvataggio esito;
        // Only InvalidOperationException becomes a Failure result; any other exception from the
        // environment propagates to the caller.
        try { esito = _ambiente.SalvaProgetto(ctx.Project.ProjectId); }
        catch (InvalidOperationException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }
        return Task.FromResult(ToolResult.Success(
            new
            {
                simulato = _ambiente.Simulato,
                salvato = esito.Salvato,
                gia_conforme = esito.Gia,
                progetto = esito.Progetto,
                percorso = esito.Percorso,
                avviso = esito.Gia
                    ? "TIA dichiarava che non c'era niente da salvare: il file non e' stato toccato."
                    : "Progetto salvato su disco. Da qui in poi il lavoro sopravvive alla chiusura di TIA.",
            },
            Onesta.Provenienza(_ambiente, esito.Percorso)));
    }
}
