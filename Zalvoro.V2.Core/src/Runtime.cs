/*
 * Holds the exception thrown on any project, path or policy breach, plus immutable records tying
 * conversations and agent tasks to a project.
 */
namespace Zalvoro.V2.Core;

/// <summary>Violazione di un contratto di sicurezza (progetto, percorso, politica).</summary>
public sealed class PolicyViolationException : Exception
{
    /// <summary>
    /// Only a message is carried; callers tell breaches apart by text alone.
    /// </summary>
    public PolicyViolationException(string message) : base(message) { }
}

/// <summary>Conversazione del runtime. Appartiene a un progetto: nessuna conversazione senza progetto.</summary>
public sealed record Conversation(
    string ConversationId,
    string ProjectId,
    string? Title,
    DateTimeOffset CreatedAt);

/// <summary>
/// Stato di un task di agente. Un task nasce e vive dentro una conversazione e un progetto.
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
