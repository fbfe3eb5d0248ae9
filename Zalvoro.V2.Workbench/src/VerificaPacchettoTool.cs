/*
 * Checks a package file under the workspace's 'artefatti' folder against a simulated runtime
 * version and reports the outcome as a read-only tool result. The path is resolved first, and any
 * failure there ends the call before verification runs. The verifier's result is then reshaped
 * into a validity flag, a list of faults, a short manifest summary and a note.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Pacchetto;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Apre un pacchetto e dice se il runtime lo accetterebbe.
/// </summary>
public sealed partial class VerificaPacchettoTool : IToolHandler
{
    /// <summary>La versione del runtime che si simula quando non se ne indica una.</summary>
    private const string VersioneRuntimeSupposta = "1.0.0";

    public VerificaPacchettoTool()
    {
        Definition = new ToolDefinition(
            "verifica_pacchetto",
            "Apre un pacchetto e dice se il runtime lo accetterebbe: versione del contratto, versione minima del "
            + "runtime, driver, e l'hash di ogni file. Un contratto incompatibile dà un errore preciso, non letture "
            + "apparentemente valide.",
            EffectClass.ReadOnlyAnalysis,
            new[]
            {
                new ToolParameter("percorso", "string", "Percorso del pacchetto dentro 'artefatti'.", true),
                new ToolParameter("versione_runtime", "string", "La versione del runtime da simulare. Default 1.0.0.", false),
            });
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Every call gets the same empty fingerprint, whatever the arguments.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        string percorso;
        try
        {
            // Any exception from resolving the path is returned as a failure carrying its message,
            // so the verifier never receives an unresolved path.
            percorso = ctx.Project.Workspace.ResolveInside("artefatti", Args.Str(a, "percorso", null));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Failure("Percorso non valido: " + ex.Message));
        }

        // When 'versione_runtime' is not given, the check simulates VersioneRuntimeSupposta.
        EsitoVerifica esito = Verificatore.Verifica(percorso, Args.Str(a, "versione_runtime", VersioneRuntimeSupposta));
        // The manifest block is null when the verifier returned no manifest, and 'file' is only
        // the number of assets, not their list. The note is chosen from the validity flag alone.
        return Task.FromResult(ToolResult.Success(new
        {
            valido = esito.Valido,
            guasti = esito.Guasti.Select(g => new { campo = g.Campo, motivo = g.Motivo }).ToArray(),
            manifest = esito.Manifest is null
                ? null
                : new
                {
                    nome = esito.Manifest.Nome,
                    revisione = esito.Manifest.Revisione,
                    runtime_minimo = esito.Manifest.RuntimeMinimo,
                    driver = esito.Manifest.Driver,
                    file = esito.Manifest.Asset.Count,
                },
            nota = esito.Valido
                ? "Il pacchetto è coerente con sé stesso e apribile da questo runtime. Questo NON dice niente sul "
                  + "programma caricato nella CPU: il mappingSha256 prova il contratto dei tag, non l'identità del software."
                : "Non attivabile. Un pacchetto incompatibile aperto a metà produce letture plausibili e sbagliate, "
                  + "che è peggio di uno schermo vuoto.",
        }));
    }
}
