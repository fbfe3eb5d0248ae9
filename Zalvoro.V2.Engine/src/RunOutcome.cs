using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Esito di un'esecuzione.</summary>
public sealed record RunOutcome(
    AgentTaskStatus Status,
    StopReason Reason,
    string? Detail,
    int Steps);
