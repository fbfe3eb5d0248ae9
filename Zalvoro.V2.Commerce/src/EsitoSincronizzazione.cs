/*
 * Result of a synchronisation: report lines and created, updated and unchanged counts.
 */
namespace Zalvoro.V2.Commerce;

public sealed record EsitoSincronizzazione(IReadOnlyList<string> Righe, int Creati, int Aggiornati, int Invariati);
