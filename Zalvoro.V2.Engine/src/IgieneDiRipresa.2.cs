/*
 * When a task resumes, settles the tool calls it left open. Calls still at "Requested" are marked
 * superseded and counted. Calls at "Started" are marked indeterminate, with a text saying what a
 * person must check, and each gets a ToolCallIndeterminate event. If any interrupted call had a
 * physical or IDE-project effect, a stop message is built. PermessoDopoInterruzione finds the
 * grant consumed when the call started and revokes it if it is reusable, so resuming needs fresh
 * consent. The counts, the interrupted calls and the stop message come back in Esito.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Riordina le chiamate a strumenti rimaste aperte quando un'attività riprende dopo un'interruzione.</summary>
public static class IgieneDiRipresa
{
    /// <summary>
    /// Returned whenever no reusable grant is found to revoke, and always appended for physical
    /// effects.
    /// </summary>
    private const string PermessoConsumato =
        "Il permesso è stato consumato al tentativo: l'agente non la ripete.";

    public static Esito Applica(ZalvoroStore store, IGrantStore? permessi, IClock clock, AgentTask task)
    {
        // The list is read once and filtered twice below; "Requested" and "Started" are distinct
        // statuses, so no call is handled by both loops.
        var chiamate = store.Calls(task.TaskId);
        var costruttore = store.GetProject(task.ProjectId)?.Costruttore;
        var progettoIde = Assensi.ProgettoDellIde(costruttore);
        // This hint is only used in the IDE-project branch of the switch below.
        var invitoVerifica = Costruttori.ESiemens(costruttore)
            ? "apri TIA e guarda il blocco prima di proseguire. "
            : "apri la copia nell'IDE e guarda l'unità prima di proseguire. ";

        var superate = 0;
        foreach (var chiamata in chiamate.Where(c => c.Status == "Requested"))
        {
            store.MarkCallSuperseded(chiamata.CallId, clock.Now);
            superate++;
        }

        var interrotte = chiamate.Where(c => c.Status == "Started").ToList();
        foreach (var chiamata in interrotte)
        {
            // Only the IdeProject branch looks at grants, and it may revoke one. A physical call
            // always gets the fixed consumed-permission text. Working-copy and other effects get a
            // plain check message.
            var daVerificare = chiamata.Effect switch
            {
                EffectClass.Physical =>
                    $"se l'operazione fisica '{chiamata.ToolName}' (impronta {chiamata.Fingerprint}) sia arrivata a destinazione. " +
                    PermessoConsumato,
                EffectClass.IdeProject =>
                    $"che cosa è finito dentro {progettoIde} con '{chiamata.ToolName}' (impronta {chiamata.Fingerprint}): " +
                    invitoVerifica + PermessoDopoInterruzione(store, permessi, task, chiamata),
                EffectClass.WorkingCopy =>
                    "lo stato della copia di lavoro dopo '" + chiamata.ToolName + "': l'operazione potrebbe essere parziale.",
                _ => "l'esito di '" + chiamata.ToolName + "'.",
            };
            store.MarkCallIndeterminate(chiamata.CallId, daVerificare, clock.Now);
            // The event carries the same verification text that was stored on the call.
            store.AppendEvent(task, TaskEventKind.ToolCallIndeterminate, clock.Now,
                new ToolCallIndeterminatePayload(chiamata.CallId, chiamata.ToolName, chiamata.Effect, daVerificare));
        }

        string? fermo = null;
        // Only the first physical or IDE-project call, in list order, sets Fermo. Working-copy and
        // other effects never block, so Fermo stays null when none of these calls was interrupted.
        var bloccante = interrotte.FirstOrDefault(c => c.Effect is EffectClass.Physical or EffectClass.IdeProject);
        if (bloccante is not null)
        {
            fermo = (bloccante.Effect == EffectClass.Physical
                        ? "un'operazione fisica è rimasta a esito ignoto"
                        : $"una scrittura dentro {progettoIde} è rimasta a esito ignoto ('{bloccante.ToolName}')") +
                    ": va verificata da una persona prima di proseguire. " +
                    PermessoDopoInterruzione(store, permessi, task, bloccante);
        }

        return new Esito(superate, interrotte, fermo);
    }

    /// <summary>
    /// Un permesso riutilizzabile consumato da una scrittura rimasta a esito ignoto viene revocato,
    /// così la ripresa richiede un assenso nuovo.
    /// </summary>
    public static string PermessoDopoInterruzione(
        ZalvoroStore store, IGrantStore? permessi, AgentTask task, ZalvoroStore.ToolCallRow chiamata)
    {
        // The grant id comes from the ToolCallStarted event whose CallId matches this call.
        // Without that event, or without a grant store, nothing is revoked.
        var id = store.Events(task.TaskId)
            .Where(e => e.Kind == TaskEventKind.ToolCallStarted)
            .Select(e => e.Payload<ToolCallStartedPayload>())
            .FirstOrDefault(p => p.CallId == chiamata.CallId)?.ConsumedGrantId;
        if (id is null || permessi is null)
            return PermessoConsumato;

        var permesso = permessi.ForProject(task.ProjectId).FirstOrDefault(g => g.GrantId == id);
        // A missing or single-use grant has nothing left to revoke.
        if (permesso is null || permesso.SingleUse)
            return PermessoConsumato;

        permessi.Revoke(id, "la scrittura che copriva è rimasta a esito ignoto");
        return "Il permesso " + id +
               " non era a uso singolo — copriva altre riscritture di quel blocco — ed è stato revocato adesso: per riprendere serve un assenso nuovo.";
    }

    /// <summary>
    /// Superate counts superseded calls; Fermo is null when resuming needs no human check.
    /// </summary>
    public sealed record Esito(int Superate, IReadOnlyList<ZalvoroStore.ToolCallRow> Interrotte, string? Fermo);
}
