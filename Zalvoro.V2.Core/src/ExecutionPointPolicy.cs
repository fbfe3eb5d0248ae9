/*
 * Decides, for each effect class, whether an assistant request is allowed, needs the operator's
 * approval, or is denied, and returns the id of the grant that covers it. Grants come only from
 * the injected store. Evaluate can be called to preview a decision. ConsumeForExecution must be
 * called at the moment of execution: it evaluates again and, for single-use write and physical
 * grants, uses up the grant. Writes and physical operations need an exact fingerprint. The bottega
 * grant may cover writes, but never shell commands, and applies only when the optional callback
 * accepts the request.
 */
namespace Zalvoro.V2.Core;

/// <summary>
/// Política de referencia: la que separa la V1 (que confía en el puntero como sustituto de la frontera) de lo
/// que la V2 exigirá al resolver la modificación. Cada clase de efecto tiene su propia regla.
/// </summary>
public sealed class ExecutionPointPolicy : IAuthorizationPolicy
{
    /// <summary>
    /// Consulta el permiso de bottega, si lo hay. Sin este valor —por ejemplo en pruebas— el permiso de
    /// bottega no interviene, y las escrituras se siguen pidiendo a mano.
    ///
    /// <para>
    /// Devuelve si se aplica y, en caso contrario, por qué. El motivo no es decoración: «sólo Siemens»
    /// y «permiso agotado» exigen explicaciones distintas al operador, que de otro modo no sabe si el
    /// permiso está mal puesto o si ha dejado de valer.
    /// </para>
    /// </summary>
    private readonly Func<AuthorizationRequest, (bool InAmbito, string Motivo)>? _bottegaAmmessa;

    /// <summary>
    /// The grant store is required. Without bottegaAmmessa, the fallback at the invocation below
    /// makes every bottega grant inapplicable, so writes always need exact approval.
    /// </summary>
    public ExecutionPointPolicy(IGrantStore grants,
        Func<AuthorizationRequest, (bool InAmbito, string Motivo)>? bottegaAmmessa = null)
    {
        _grants = grants;
        _bottegaAmmessa = bottegaAmmessa;
    }

    /// <summary>
    /// The only shared state: Evaluate reads it, and ConsumeForExecution is the only member here
    /// that calls Consume on it.
    /// </summary>
    private readonly IGrantStore _grants;

    /// <summary>
    /// Evaluate never calls Consume, so a caller can show its decision before execution without
    /// using up a single-use grant.
    /// </summary>
    public AuthorizationDecision Evaluate(AuthorizationRequest r, DateTimeOffset now)
    {
        switch (r.Effect)
        {
            // Allowed without a grant id, so ConsumeForExecution returns null for this class.
            case EffectClass.ReadOnlyAnalysis:
                // Lectura pura dentro del proyecto. Se mira, no se toca: sobre ella no se concede nada.
                return new(AuthorizationOutcome.Allowed, "analisi in lettura dentro il progetto aperto");

            // Also allowed without a grant id; the confinement to the workspace relies on the path
            // check mentioned above, not on this policy.
            case EffectClass.LocalWrite:
                // Sólo el espacio de trabajo que el programa controla, con su propia comprobación de rutas.
                return new(AuthorizationOutcome.Allowed, "scrittura confinata allo spazio di lavoro del progetto");

            // The lookup passes a null fingerprint, together with the tool name and the target, so
            // a grant scoped by copy, CPU, operations and duration is matched against this
            // request.
            case EffectClass.EngineeringOffline:
                {
                    // Si hay un permiso que lo cubre, se permite; si no, se pregunta al operador.
                    var (g, motivo) = _grants.TrovaCheCopre(
                        r.Project.ProjectId, r.Effect, targetFingerprint: null,
                        nomeStrumento: r.ToolName, attributi: r.Bersaglio, now);
                    // When no grant covers the request, the store's explanation is appended after
                    // a space; an empty explanation adds nothing.
                    if (g is null)
                        return new(AuthorizationOutcome.RequiresUserApproval,
                            "engineering offline su copia di lavoro: serve l'autorizzazione, delimitata a copia, CPU, operazioni e durata, revocabile in ogni momento."
                            + (motivo.Length > 0 ? " " + motivo : ""));
                    return new(AuthorizationOutcome.Allowed,
                        $"engineering offline autorizzato (permesso {g.GrantId}, ambito: {g.Delimitazione.Descrivi()})",
                        g.GrantId);
                }

            // Unlike offline engineering, only the project, effect and time are passed to the
            // lookup, so a connection grant covers every runtime read in the project.
            case EffectClass.RuntimeRead:
                {
                    // Permiso de conexión del proyecto, no ligado a una huella.
                    var g = _grants.FindUsable(r.Project.ProjectId, r.Effect, targetFingerprint: null, now);
                    if (g is null)
                        return new(AuthorizationOutcome.RequiresUserApproval,
                            "lettura dal sistema reale: serve l'autorizzazione della connessione per questo progetto");
                    return new(AuthorizationOutcome.Allowed,
                        "lettura runtime autorizzata per il progetto (permesso " + g.GrantId + ")",
                        g.GrantId);
                }

            // Order of checks: missing fingerprint, then exact single-use grant, then the
            // shell-command stop, then the bottega grant, then a request for approval.
            case EffectClass.EngineeringWrite:
                {
                    // Un comando de terminal es un bersaglio verificable igual que un bloque TIA, pero su
                    // huella es distinta: no prueba contenido ni CPU sino SHELL + CARPETA + TEXTO EXACTO.
                    // Sin huella se rechaza igualmente; el tipo sólo cambia el motivo que se explica.
                    var esComando = Assensi.EUnComando(r.ToolName);
                    // The result is Denied rather than RequiresUserApproval, because without a
                    // fingerprint there is no exact target to approve.
                    if (string.IsNullOrWhiteSpace(r.TargetFingerprint))
                        return new(AuthorizationOutcome.Denied,
                            esComando
                                ? "comando di shell senza impronta: shell, cartella e testo esatto del comando sono obbligatori"
                                : (Costruttori.ESiemens(r.Project.Costruttore) ? "scrittura nel progetto TIA" : "scrittura nel progetto dell'IDE")
                                  + " senza impronta del bersaglio: progetto, sessione, blocco e contenuto esatti sono obbligatori");

                    // Camino prioritario: un permiso de un solo uso, ligado a la huella exacta.
                    var exact = _grants.FindUsable(r.Project.ProjectId, r.Effect, r.TargetFingerprint, now);
                    // An exact grant wins before any bottega lookup, so an approval given for this
                    // fingerprint is the one used, and later consumed.
                    if (exact is not null)
                        return new(AuthorizationOutcome.Allowed,
                            (esComando ? "comando autorizzato" : "scrittura autorizzata") + " per questa esatta impronta (permesso " + exact.GrantId + ", uso singolo)",
                            exact.GrantId);

                    // Commands return here, so the bottega lookup below is never reached for them,
                    // whatever its scope.
                    if (esComando)
                        // El permiso de bottega NUNCA cubre un comando, ni aunque su ámbito fuera "todo".
                        return new(AuthorizationOutcome.RequiresUserApproval,
                            "comando di shell: serve un assenso esplicito per questo esatto comando, in questa shell e in questa cartella (impronta " + r.TargetFingerprint +
                            "). Vale una volta sola e nessuna modalità lo rende automatico. Il comando può leggere e scrivere fuori dal progetto e usare la rete, compresa quella dell'impianto. " +
                            "Un permesso dato per un altro comando non vale e non viene riusato.");

                    // Permiso de bottega: cubre cualquier escritura, conjunto y bloque y contenido, dentro de
                    // la autorización del proyecto y dentro de su ámbito. No exige huella ni se consume.
                    //
                    // Se busca con huella nula (ningún permiso de huella determinada lo vale) y sólo
                    // vale si su ámbito nombra bloques y la instalación lo admite para esta petición.
                    var (bottega, motivoDiNo) = _grants.TrovaCheCopre(
                        r.Project.ProjectId, r.Effect, targetFingerprint: null,
                        nomeStrumento: r.ToolName, attributi: r.Bersaglio, now);
                    // A bottega grant whose Blocco is empty is ignored here, and the store's
                    // explanation is kept.
                    if (bottega is not null && bottega.Delimitazione.Blocco.Length > 0)
                    {
                        // A null callback yields (false, reason), which records a bottega grant
                        // that exists but is not enabled.
                        var (inAmbito, motivo) = _bottegaAmmessa?.Invoke(r)
                                                 ?? (false, "il permesso di bottega non è abilitato su questa installazione");
                        if (inAmbito)
                            return new(AuthorizationOutcome.Allowed,
                                $"scrittura autorizzata dal permesso di bottega {bottega.GrantId} " +
                                $"(ambito: {bottega.Delimitazione.Descrivi()}) — non legato al contenuto, non a uso singolo",
                                bottega.GrantId);
                        // This replaces the store's explanation, so the operator is told that a
                        // grant exists but does not apply, and why.
                        motivoDiNo = $"Un permesso di bottega c'è ({bottega.GrantId}) ma adesso non si applica: {motivo}.";
                    }

                    // Example: with fingerprint F and no grant, the reason asks for approval of
                    // exactly F and adds any explanation gathered above.
                    return new(AuthorizationOutcome.RequiresUserApproval,
                        $"scrittura dentro {Assensi.ProgettoDellIde(r.Project.Costruttore)}: serve un assenso esplicito per questo esatto blocco e questo esatto contenuto (impronta {r.TargetFingerprint}). " +
                        "Un permesso dato per un'altra scrittura non vale e non viene riusato." +
                        (motivoDiNo.Length > 0 ? " " + motivoDiNo : ""));
                }

            // Physical operations have no bottega or project-wide path: only a grant bound to the
            // exact fingerprint can allow them.
            case EffectClass.PhysicalOperation:
                {
                    // Denied for the same reason as a write with no fingerprint: there are no
                    // exact parameters to approve.
                    if (string.IsNullOrWhiteSpace(r.TargetFingerprint))
                        return new(AuthorizationOutcome.Denied,
                            "operazione fisica senza impronta del bersaglio: progetto, CPU, revisione e parametri esatti sono obbligatori");

                    var exact = _grants.FindUsable(r.Project.ProjectId, r.Effect, r.TargetFingerprint, now);
                    if (exact is null)
                        return new(AuthorizationOutcome.RequiresUserApproval,
                            "operazione fisica: serve un assenso esplicito per questi esatti parametri (impronta " + r.TargetFingerprint +
                            "). Un permesso dato per altri parametri non vale e non viene riusato.");
                    return new(AuthorizationOutcome.Allowed,
                        "operazione fisica autorizzata per questa esatta impronta (permesso " + exact.GrantId + ", uso singolo)",
                        exact.GrantId);
                }

            // An effect class not listed above, including one added to the enum later, is denied
            // until it is handled here.
            default:
                return new(AuthorizationOutcome.Denied, $"classe di effetto non gestita: {r.Effect}");
        }
    }

    /// <summary>
    /// Comprobación EN EL PUNTO DE EJECUCIÓN (sincronía TOCTOU cerrada): reevalúa en ese instante
    /// y consume el permiso de un solo uso junto con la comprobación. Lanza si la comprobación no supera.
    /// </summary>
    public string? ConsumeForExecution(AuthorizationRequest r, DateTimeOffset now)
    {
        // Evaluating again at execution time means that a grant revoked, expired or consumed since
        // an earlier preview causes a throw instead of a run.
        var decision = Evaluate(r, now);
        if (decision.Outcome != AuthorizationOutcome.Allowed)
            throw new PolicyViolationException("Esecuzione rifiutata al punto di esecuzione: " + decision.Reason);

        // A null grant id occurs for read-only analysis and local writes. For any class other than
        // EngineeringWrite or PhysicalOperation, the id is returned without consuming the grant.
        if (decision.GrantId is null)
            return null;

        // Sólo las escrituras y las operaciones físicas consumen su permiso, y sólo si es de un
        // solo uso: el permiso de bottega no se consume.
        if (r.Effect is not (EffectClass.EngineeringWrite or EffectClass.PhysicalOperation))
            return decision.GrantId;

        // A grant found with SingleUse false (the bottega grant) is returned without being
        // consumed. If the id is not found in the project's list, the pattern does not match, and
        // consumption is attempted.
        if (_grants.ForProject(r.Project.ProjectId).FirstOrDefault(g => g.GrantId == decision.GrantId) is { SingleUse: false })
            return decision.GrantId;

        // The message names what is not repeated: a physical operation, a shell command, or a
        // write to the project.
        var reintento = r.Effect == EffectClass.PhysicalOperation
            ? "L'operazione fisica non viene ripetuta"
            : Assensi.EUnComando(r.ToolName)
                ? "Il comando non viene ripetuto"
                : "La scrittura nel progetto non viene ripetuta";
        // A false result is treated as a grant already used. The caller gets an exception asking
        // it to check the earlier outcome, never a silent retry.
        if (!_grants.Consume(decision.GrantId))
            throw new PolicyViolationException(
                $"Permesso {decision.GrantId} già consumato. {reintento} automaticamente: " +
                $"verificare l'esito della precedente e, se necessario, richiedere un nuovo assenso.");
        // The id returned is that of the grant just consumed.
        return decision.GrantId;
    }
}
