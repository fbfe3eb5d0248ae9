/*
 * Rebuilds the current task's errors, finished changes and explicit checks from the store's event
 * log and passes them to CicloVerifica.Leggi. Two guards run before any data leaves. The first
 * checks that the task and project belong to the calling context and tenant. The second checks
 * that every returned event really belongs to that task.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>Espone il riepilogo dell'attività corrente: senza argomenti arbitrari, letture<br />
/// file, scrittura, comandi o rete, e senza accesso a conversazioni o commesse diverse.</summary>
public sealed class LeggiCicloVerificaTool : IToolHandler
{
    private readonly ZalvoroStore store;

    public ToolDefinition Definition { get; }

    public LeggiCicloVerificaTool(ZalvoroStore store)
    {
        this.store = store;
        Definition = new ToolDefinition("leggi_ciclo_verifica",
            "Ricostruisce errori, modifiche concluse e verifiche esplicite dell'attività corrente dal registro. Non legge altre commesse, non espone argomenti/log, non esegue prove o ripetizioni. Un riscontro presente non certifica il comportamento: correlare criterio, bersaglio e revisione.",
            EffectClass.ReadOnlyAnalysis, new[]
            {
                new ToolParameter("quanti", "integer", "Ultime modifiche e verifiche da mostrare: 1–40, predefinito12. I problemi aperti non sono troncati.")
            });
    }

    /// <summary>Il registro cambia durante il turno, quindi nessuna conservazione.</summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    /// <summary>
    /// Cancellation is honoured only before the store is touched; after that the whole read runs
    /// synchronously.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var compito = store.GetTask(ctx.TaskId);
        var commessa = store.GetProject(ctx.Project.ProjectId);
        // All four conditions must hold: the task exists, the project exists, the task belongs to
        // the context project, and that project's tenant matches the context tenant. Any mismatch
        // refuses access before the log is read.
        if (compito is null || commessa is null || compito.ProjectId != ctx.Project.ProjectId || commessa.TenantId != ctx.Project.TenantId)
            return Task.FromResult(ToolResult.Failure("Attività estranea alla commessa: nessun accesso al registro."));
        var eventi = store.Events(ctx.TaskId);
        // A single event carrying another project or task stops the read entirely instead of being
        // filtered out, so a mixed log is never summarized.
        if (eventi.Any(e => e.ProjectId != ctx.Project.ProjectId || e.TaskId != ctx.TaskId))
            return Task.FromResult(ToolResult.Failure("Registro incoerente: verifica interrotta."));
        // A missing, non-numeric, fractional or out-of-Int32 value gives 12. Any other integer is
        // passed on unchanged, so 500 reaches Leggi as 500.
        var q = a.TryGetProperty("quanti", out var e2) && e2.ValueKind == JsonValueKind.Number && e2.TryGetInt32(out var n) ? n : 12;
        return Task.FromResult(ToolResult.Success(CicloVerifica.Leggi(eventi, q)));
    }
}
