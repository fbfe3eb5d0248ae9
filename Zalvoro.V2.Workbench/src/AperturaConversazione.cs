using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// L'apertura di una conversazione: la sessione dell'agente e i turni rimasti sospesi.
/// </summary>
/// <param name="Sessione">La sessione dell'agente.</param>
/// <param name="Sospesi">I turni rimasti sospesi.</param>
public sealed record AperturaConversazione(SessioneAgente Sessione, IReadOnlyList<TurnoRegistrato> Sospesi);
