using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

/// <summary>Il cancello della licenza davanti a ogni autorizzazione: se il cancello giudica che la
/// commessa non si può toccare, la richiesta è negata con le sue parole; altrimenti decide la policy
/// di dentro.</summary>
public sealed class PolicyConCancello(IAuthorizationPolicy dentro, CancelloDelLavoro cancello) : IAuthorizationPolicy
{
    public AuthorizationDecision Evaluate(AuthorizationRequest r, DateTimeOffset adesso)
    {
        if (cancello.Giudica(r.Project.ProjectId) is { } rifiuto)
            return new AuthorizationDecision(AuthorizationOutcome.Denied, rifiuto.Messaggio);
        return dentro.Evaluate(r, adesso);
    }

    public string ConsumeForExecution(AuthorizationRequest r, DateTimeOffset adesso)
    {
        if (cancello.Giudica(r.Project.ProjectId) is { } rifiuto)
            throw new PolicyViolationException(rifiuto.Messaggio);
        return dentro.ConsumeForExecution(r, adesso);
    }
}
