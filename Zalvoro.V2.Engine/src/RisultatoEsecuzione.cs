/*
 * Records the outcome of one tool invocation, with its identity, effect class, fingerprint, raw
 * result and optional provenance.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Esito di un'invocazione di strumento.</summary>
/// <param name="Provenienza">
/// Provenienza restituita dallo strumento quando il suo esito NON è una lettura
/// diretta del contenuto.
/// </param>
public sealed record RisultatoEsecuzione(
    EsitoStrumento Esito,
    string CallId,
    string Strumento,
    EffectClass Classe,
    string Impronta,
    string RisultatoJson,
    string? Motivo,
    string? GrantId,
    Provenance? Provenienza)
{
    /// <summary>
    /// Only the Riuscita outcome counts as success; every other EsitoStrumento value yields false.
    /// </summary>
    public bool Ok => Esito == EsitoStrumento.Riuscita;
}
