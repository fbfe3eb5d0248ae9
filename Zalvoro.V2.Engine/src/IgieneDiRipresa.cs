/*
 * Settles an interrupted task's calls before it resumes, working from one snapshot of them.
 * Requested calls become superseded, and started ones become indeterminate, each with a question
 * for a person that depends on its effect and a matching event. A physical operation or artifact
 * write left unknown sets a stop reason. Either a stop or a closed task then revokes this task's
 * unused single-use grants, while PermessoDopoInterruzione revokes any reusable grant behind an
 * interrupted write.
 */
using System.Runtime.CompilerServices;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Prima di riprendere un lavoro, il motore fa registrare al servizio che cosa è rimasto a metà:
/// quel che era già stato annunciato e non era neppure partito viene segnato come superato, quel che
/// era partito ma non ha mai confermato l'esito come ignoto.
/// </summary>
public static class IgieneDiRipresa
{
    /// <summary>
    /// Superate counts the requested calls closed here, and Interrotte holds every started call in
    /// snapshot order. Fermo stays null unless a physical operation or artifact write was left
    /// unknown. Revocati counts only the single-use grants revoked at the end, not reusable ones
    /// revoked by PermessoDopoInterruzione.
    /// </summary>
    public sealed record Esito(int Superate, IReadOnlyList<ZalvoroStore.ToolCallRow> Interrotte, string? Fermo, int Revocati = 0);

    public static Esito Applica(ZalvoroStore store, IGrantStore? permessi, IClock clock, AgentTask task, bool chiudiLeRichieste = true, bool lavoroChiuso = false)
    {
        // The snapshot is read once, so the started list below still reflects statuses from before
        // anything was marked here.
        var chiamate = store.Calls(task.TaskId);

        // Le richieste annunciate e mai partite si chiudono come superate solo se chiudiLeRichieste.
        int superate = 0;
        if (chiudiLeRichieste)
            foreach (var c in chiamate.Where(c => c.Status == CallStatus.Requested.ToString()))
            {
                store.MarkCallSuperseded(c.CallId, clock.Now);
                superate++;
            }

        var avviate = chiamate.Where(c => c.Status == CallStatus.Started.ToString()).ToList();
        var progetto = store.GetProject(task.ProjectId)?.Costruttore;
        var nomeProgetto = Assensi.ProgettoDellIde(progetto);
        // Per i progetti Siemens la verifica si fa in TIA, per gli altri nell'IDE della copia.
        var azioneDiVerifica = Costruttori.ESiemens(progetto)
            ? "apri TIA e guarda il blocco prima di proseguire. "
            : "apri la copia nell'IDE e guarda l'unità prima di proseguire. ";
        foreach (var c in avviate)
        {
            // A non-command artifact write gets the verification instruction plus the grant
            // sentence from PermessoDopoInterruzione, which may revoke a reusable grant right
            // here. Commands point at their logs, IDE writes warn of partial state, and any other
            // effect just asks for the outcome.
            var quesito = c.Effect switch
            {
                EffectClass.PhysicalOperation =>
                    $"se l'operazione fisica '{c.ToolName}' (impronta {c.Fingerprint}) sia arrivata a destinazione. " +
                    "Il permesso è stato consumato al tentativo: l'agente non la ripete.",
                EffectClass.EngineeringWrite =>
                    Assensi.EUnComando(c.ToolName)
                        ? $"che cosa ha fatto il comando lanciato con '{c.ToolName}' (impronta {c.Fingerprint}) prima di essere interrotto: " +
                          "leggi i suoi registri in prove/comandi e controlla quello che ha lasciato. Il permesso è stato consumato al tentativo: " +
                          "l'agente non lo ripete."
                        : $"che cosa è finito dentro {nomeProgetto} con '{c.ToolName}' (impronta {c.Fingerprint}): " +
                          azioneDiVerifica + PermessoDopoInterruzione(store, permessi, task, c),
                EffectClass.EngineeringOffline =>
                    $"lo stato della copia di lavoro dopo '{c.ToolName}': l'operazione potrebbe essere parziale.",
                _ => $"l'esito di '{c.ToolName}'."
            };
            var esito = quesito;
            store.MarkCallIndeterminate(c.CallId, esito, clock.Now);
            store.AppendEvent(task, TaskEventKind.ToolCallIndeterminate, clock.Now,
                new ToolCallIndeterminatePayload(c.CallId, c.ToolName, c.Effect, esito));
        }

        string? fermo = null;
        // Only the first started call with a physical or artifact-write effect, in snapshot order,
        // names the stop; IDE writes and other effects are marked indeterminate but leave Fermo
        // null.
        var primaIgnota = avviate.FirstOrDefault(c => c.Effect is EffectClass.PhysicalOperation or EffectClass.EngineeringWrite);
        if (primaIgnota != null)
            fermo = (primaIgnota.Effect == EffectClass.PhysicalOperation
                        ? "un'operazione fisica è rimasta a esito ignoto"
                        : Assensi.EUnComando(primaIgnota.ToolName)
                            ? "l'esecuzione di un comando di shell è rimasta a esito ignoto"
                            : $"una scrittura dentro {nomeProgetto} è rimasta a esito ignoto ('{primaIgnota.ToolName}')")
                    + ": va verificata da una persona prima di proseguire. "
                    + PermessoDopoInterruzione(store, permessi, task, primaIgnota);

        // Se qualcosa è rimasto a esito ignoto, o il lavoro è chiuso, gli assensi a uso singolo
        // concessi in questa attività e non ancora usati vengono revocati.
        int revocati = fermo != null || lavoroChiuso
            ? RevocaGliAssensiNonUsati(store, permessi, task, lavoroChiuso
                ? "concesso per una richiesta di un lavoro che si e' chiuso senza rifarla"
                : "concesso prima che una scrittura o una manovra di questa attivita' restasse a esito ignoto: lo stato su cui era stato dato non e' piu' noto")
            : 0;

        return new Esito(superate, avviate, fermo, revocati);
    }

    /// <summary>
    /// Revoca gli assensi a uso singolo autorizzati in questa attività e non ancora consumati né revocati.
    /// </summary>
    private static int RevocaGliAssensiNonUsati(ZalvoroStore store, IGrantStore? permessi, AgentTask task, string motivo)
    {
        if (permessi == null)
            return 0;
        // Grant ids come only from this task's ToolCallAuthorized events; null ids are dropped and
        // duplicates collapse in the ordinal set.
        var concessi = store.Events(task.TaskId)
            .Where(e => e.Kind == TaskEventKind.AuthorizationGranted)
            .Select(e => e.Payload<AuthorizationPayload>().GrantId)
            .Where(id => id != null)
            .ToHashSet(StringComparer.Ordinal);
        if (concessi.Count == 0)
            return 0;
        int revocati = 0;
        // Grants are scanned for the whole project, but only those authorized in this task that
        // are single-use, unconsumed and not yet revoked are revoked, so a consumed single-use
        // grant or a reusable one is left alone.
        foreach (var g in permessi.ForProject(task.ProjectId))
            if (concessi.Contains(g.GrantId) && g is { SingleUse: true, Consumed: false, RevokedReason: null })
            {
                permessi.Revoke(g.GrantId, motivo);
                revocati++;
            }
        return revocati;
    }

    public static string PermessoDopoInterruzione(ZalvoroStore store, IGrantStore? permessi, AgentTask task, ZalvoroStore.ToolCallRow chiamata)
    {
        // The grant id comes from the ToolCallStarted event whose CallId matches; if several
        // match, the first in event order counts.
        var id = store.Events(task.TaskId)
            .Where(e => e.Kind == TaskEventKind.ToolCallStarted)
            .Select(e => e.Payload<ToolCallStartedPayload>())
            .FirstOrDefault(p => p.CallId == chiamata.CallId)?.ConsumedGrantId;
        // No started event, no consumed grant id or no grant store falls back to the generic
        // sentence without revoking anything.
        if (id == null || permessi == null)
            return "Il permesso è stato consumato al tentativo: l'agente non la ripete.";
        var assenso = permessi.ForProject(task.ProjectId).FirstOrDefault(g => g.GrantId == id);
        if (assenso == null || assenso.SingleUse)
            return "Il permesso è stato consumato al tentativo: l'agente non la ripete.";

        // Un assenso non a uso singolo resterebbe valido su una copia di lavoro il cui stato
        // non è più noto: si revoca adesso.
        permessi.Revoke(id, "la scrittura che copriva è rimasta a esito ignoto");
        return $"Il permesso {id} non era a uso singolo — copriva altre riscritture di quel blocco — " +
               "ed è stato revocato adesso: per riprendere serve un assenso nuovo.";
    }
}
