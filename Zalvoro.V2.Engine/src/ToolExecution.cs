/*
 * Defines the possible outcomes of a tool execution and an immutable record holding one
 * execution's outcome with its identifying data.
 */
namespace Zalvoro.V2.Engine;

using Zalvoro.V2.Core;

public enum EsitoStrumento { Riuscita, Fallita, Rifiutata }

/// <summary>
/// Esito immutabile di un'esecuzione, pronto da registrare.
/// </summary>
public sealed record RisultatoEsecuzione(
    EsitoStrumento Esito,
    string CallId,
    string Strumento,
    EffectClass Classe,
    string Impronta,
    string RisultatoJson,
    string Motivo,
    string? GrantId,
    Provenance Provenienza)
{
    /// <summary>
    /// Only Riuscita counts as success, so both Fallita and Rifiutata give false.
    /// </summary>
    public bool Ok => Esito == EsitoStrumento.Riuscita;
}
