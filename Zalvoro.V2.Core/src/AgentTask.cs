namespace Zalvoro.V2.Core;

/// <summary>
/// Task agentico.
/// </summary>
public sealed record AgentTask(
    string TaskId,
    string ConversationId,
    string ProjectId,
    string Goal,
    AgentTaskStatus Status,
    StopReason Stop,
    string? StopDetail,
    BudgetLimits Limits,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
