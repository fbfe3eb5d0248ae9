using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Opzioni di esecuzione del runner. Il modello non ha un valore predefinito.
/// </summary>
public sealed record RunnerOptions(
    string Model,
    int MaxOutputTokens = 16000,
    int MaxProviderRetries = 2,
    int MaxContinuazioni = 3,
    string UserId = "locale",
    string TenantId = "locale",
    IProfiloCostruttore? Profilo = null);
