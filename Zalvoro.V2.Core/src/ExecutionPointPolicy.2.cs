namespace Zalvoro.V2.Core;

/// <summary>
/// Apre un effetto attraverso il punto unico, e lo fa risultare in un esito
/// puro, automatizzabile, senza dialoghi e senza rete.
///
/// È il punto unico: l'esecuzione passa per <see cref="ConsumeForExecution"/>,
/// che consuma il permesso nell'istante in cui l'effetto diventa ammissibile.
/// </summary>
public sealed class ExecutionPointPolicy : IAuthorizationPolicy
{
    /// <param name="grants">L'archivio dei permessi da cui si cercano e si
    /// consumano i permessi.</param>
    /// <param name="bottegaAmmessa">Vale solo per
    /// <see cref="EffectClass.EngineeringWrite"/> con un'impronta, quando un
    /// permesso di bottega delimita il blocco. In assenza <b>non</b> si concede
    /// nulla: resta solo l'assenso per l'esatta impronta.</param>
    public ExecutionPointPolicy(IGrantStore grants,
        Func<AuthorizationRequest, (bool Ammessa, string Motivo)>? bottegaAmmessa = null)
    { _grants = grants; _bottegaAmmessa = bottegaAmmessa; }
    private readonly IGrantStore _grants;
    private readonly Func<AuthorizationRequest, (bool, string)>? _bottegaAmmessa;

    public AuthorizationDecision Evaluate(AuthorizationRequest r, DateTimeOffset now)
    {
        switch (r.Effect)
        {
            case EffectClass.ReadOnlyAnalysis:
                // L'apertura read-only è già un assenso esplicito
                return new AuthorizationDecision(AuthorizationOutcome.Allowed,
                    "analisi in lettura dentro il progetto aperto", null);

            case EffectClass.LocalWrite:
                // Sotto i confini del workspace (già applicati da ProjectWorkspace).
                return new AuthorizationDecision(AuthorizationOutcome.Allowed,
                    "scrittura confinata allo spazio di lavoro del progetto", null);

            case EffectClass.EngineeringOffline:
                {
                    // Nessuna impronta e nessun uso singolo: il lavoro è su
                    // copie, va autorizzato una volta e può ripetersi per giri
                    // diversi dello stesso lavoro.
                    var (p, annotazione) = _grants.TrovaCheCopre(r.Project.ProjectId,
                        EffectClass.EngineeringOffline, null, r.ToolName, r.Bersaglio, now);
                    if (p is null)
                        return new AuthorizationDecision(AuthorizationOutcome.RequiresUserApproval,
                            "engineering offline su copia di lavoro: serve l'autorizzazione, "
                            + "delimitata a copia, CPU, operazioni e durata, revocabile in ogni momento."
                            + (annotazione.Length > 0 ? " " + annotazione : ""), null);
                    return new AuthorizationDecision(AuthorizationOutcome.Allowed,
                        $"engineering offline autorizzato (permesso {p.GrantId}, "
                        + $"ambito: {p.Delimitazione.Descrivi()})",
                        p.GrantId);
                }

            case EffectClass.RuntimeRead:
                {
                    // Nessuna impronta: una lettura runtime non cambia lo stato.
                    var p = _grants.FindUsable(r.Project.ProjectId, EffectClass.RuntimeRead, null, now);
                    if (p is null) return new AuthorizationDecision(AuthorizationOutcome.RequiresUserApproval,
                        "lettura dal sistema reale: serve l'autorizzazione della connessione per questo progetto", null);
                    return new AuthorizationDecision(AuthorizationOutcome.Allowed,
                        "lettura runtime autorizzata per il progetto (permesso " + p.GrantId + ")",
                        p.GrantId);
                }

            case EffectClass.EngineeringWrite:
                // Senza impronta non c'è nulla di valutabile: nessuna scrittura
                // su progetto TIA né su progetto dell'IDE può partire senza
                // impronta, prima ancora di cercare un permesso.
                if (string.IsNullOrWhiteSpace(r.TargetFingerprint))
                    return new AuthorizationDecision(AuthorizationOutcome.Denied,
                        (Costruttori.ESiemens(r.Project.Costruttore)
                            ? "scrittura nel progetto TIA" : "scrittura nel progetto dell'IDE")
                        + " senza impronta del bersaglio: progetto, sessione, blocco e contenuto "
                        + "esatti sono obbligatori", null);
                else
                {
                    // Prima l'assenso all'esatta impronta (uso singolo), poi il permesso
                    // di bottega delimitato, poi la richiesta di assenso.
                    var p = _grants.FindUsable(r.Project.ProjectId, EffectClass.EngineeringWrite,
                        r.TargetFingerprint, now);
                    if (p is not null)
                        return new AuthorizationDecision(AuthorizationOutcome.Allowed,
                            "scrittura autorizzata per questa esatta impronta (permesso " + p.GrantId + ", uso singolo)",
                            p.GrantId);
                    var (dib, annotazione) = _grants.TrovaCheCopre(r.Project.ProjectId,
                        EffectClass.EngineeringWrite, null, r.ToolName, r.Bersaglio, now);
                    if (dib is not null && dib.Delimitazione.Blocco.Length > 0)
                    {
                        // Il permesso ha il nome del blocco. Se il permesso non delimita
                        // il blocco, si ripiega sull'assenso.
                        var (ammessa, motivo) = _bottegaAmmessa is null
                            ? (false, "il permesso di bottega non è abilitato su questa installazione")
                            : _bottegaAmmessa(r);
                        if (ammessa)
                            return new AuthorizationDecision(AuthorizationOutcome.Allowed,
                                $"scrittura autorizzata dal permesso di bottega {dib.GrantId} "
                                + $"(ambito: {dib.Delimitazione.Descrivi()}) — non legato al contenuto, non a uso singolo",
                                dib.GrantId);
                        annotazione = $"Un permesso di bottega c'è ({dib.GrantId}) ma adesso non si applica: {motivo}.";
                    }
                    return new AuthorizationDecision(AuthorizationOutcome.RequiresUserApproval,
                        $"scrittura dentro {Assensi.ProgettoDellIde(r.Project.Costruttore)}: serve un assenso esplicito per "
                        + $"questo esatto blocco e questo esatto contenuto (impronta {r.TargetFingerprint}). "
                        + "Un permesso dato per un'altra scrittura non vale e non viene riusato."
                        + (annotazione.Length > 0 ? " " + annotazione : ""), null);
                }

            case EffectClass.PhysicalOperation:
                if (string.IsNullOrWhiteSpace(r.TargetFingerprint))
                    return new AuthorizationDecision(AuthorizationOutcome.Denied,
                        "operazione fisica senza impronta del bersaglio: progetto, CPU, revisione "
                        + "e parametri esatti sono obbligatori", null);
                else
                {
                    var p = _grants.FindUsable(r.Project.ProjectId, EffectClass.PhysicalOperation,
                        r.TargetFingerprint, now);
                    if (p is null)
                        return new AuthorizationDecision(AuthorizationOutcome.RequiresUserApproval,
                            "operazione fisica: serve un assenso esplicito per questi esatti "
                            + "parametri (impronta " + r.TargetFingerprint + "). "
                            + "Un permesso dato per altri parametri non vale e non viene riusato.", null);
                    return new AuthorizationDecision(AuthorizationOutcome.Allowed,
                        "operazione fisica autorizzata per questa esatta impronta (permesso " + p.GrantId + ", uso singolo)",
                        p.GrantId);
                }

            default:
                return new AuthorizationDecision(AuthorizationOutcome.Denied,
                    $"classe di effetto non gestita: {r.Effect}", null);
        }
    }

    /// <summary>
    /// Valuta e, se la decisione è <see cref="AuthorizationOutcome.Allowed"/>,
    /// consuma il permesso nell'istante in cui l'effetto diventa ammissibile.
    /// </summary>
    /// <returns>L'identificativo del permesso consumato, o <c>null</c> se
    /// l'effetto non richiede consumo.</returns>
    public string? ConsumeForExecution(AuthorizationRequest r, DateTimeOffset now)
    {
        var decision = Evaluate(r, now);
        if (decision.Outcome != AuthorizationOutcome.Allowed)
            throw new PolicyViolationException("Esecuzione rifiutata al punto di esecuzione: "
                + decision.Reason);
        if (decision.GrantId is null) return null;
        if (r.Effect is EffectClass.EngineeringWrite or EffectClass.PhysicalOperation)
        {
            // Il permesso non a uso singolo (di bottega) non si consuma: vale
            // finché non scade o non viene revocato.
            var own = _grants.ForProject(r.Project.ProjectId).FirstOrDefault(g => g.GrantId == decision.GrantId);
            if (own is not null && !own.SingleUse) return decision.GrantId;
            var azione = r.Effect == EffectClass.PhysicalOperation
                ? "L'operazione fisica" : "La scrittura nel progetto";
            if (!_grants.Consume(decision.GrantId))
                throw new PolicyViolationException(
                    $"Permesso {decision.GrantId} già consumato. {azione} non viene ripetuta automaticamente: "
                    + "verificare l'esito della precedente e, se necessario, richiedere un nuovo assenso.");
        }
        return decision.GrantId;
    }
}
