using System.Collections.Generic;
using Zalvoro.V2.Scada;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Esito dell'eliminazione. `Eliminato` indica se l'unità è stata rimossa;
/// `Utilizzi` elenca gli utilizzi rilevati.
/// </summary>
public sealed record EsitoEliminazione(bool Eliminato, IReadOnlyList<Utilizzo> Utilizzi);
