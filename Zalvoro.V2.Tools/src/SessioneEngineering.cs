/*
 * Immutable record for one engineering project session, listed or opened.
 */
namespace Zalvoro.V2.Tools;

public sealed record SessioneEngineering(int? Pid, string Progetto, string Percorso, string Versione, bool CopiaDiLavoro);
