namespace Zalvoro.V2.Core;

// ===========================================================================
// Payload records for the v2 trace events.
//
// Every value here is immutable and named for what it carries.
// ===========================================================================

/// <summary>
/// An explicit open question.
///
/// A missing answer is not the same thing as not asking the question. Each
/// question the process means to ask becomes a record, surfaced in the trace
/// rather than resolved into whatever default was convenient.
/// </summary>
public sealed record OpenQuestionPayload(
    string Subject,
    string Missing,
    string Consequence);

/// <summary>
/// Content that arrived from outside and claims to direct the process.
///
/// The excerpt, the document it came from and where it was seen are recorded
/// together, so a reader handling the excerpt later knows what it is.
/// </summary>
public sealed record UntrustedInstructionPayload(
    string DocumentId,
    string Excerpt,
    string Where);

/// <summary>An artifact produced by a step was saved.</summary>
public sealed record ArtifactSavedPayload(Artifact Artifact);

/// <summary>
/// Tokens were reserved for a model call. Cost is optional.
/// </summary>
public sealed record BudgetReservedPayload(
    string ReservationId,
    long Tokens,
    decimal? Cost,
    string Purpose);

/// <summary>
/// A reservation was settled with the usage the model call actually had.
/// Cost is optional; CostNote accompanies it.
/// </summary>
public sealed record BudgetSettledPayload(
    string ReservationId,
    long InputTokens,
    long OutputTokens,
    decimal? Cost = null,
    string CostNote = "");

/// <summary>A reservation released unused. Carries the reason.</summary>
public sealed record BudgetReleasedPayload(
    string ReservationId,
    string Reason);

/// <summary>
/// A task stopped. Status is the task's final state; Reason is why it stopped.
/// </summary>
public sealed record TaskStoppedPayload(
    AgentTaskStatus Status,
    StopReason Reason,
    string Detail,
    TimeSpan? Lavorato = null);

/// <summary>
/// A model response was cut off. Carries the reason the provider gave, the
/// attempt and the maximum number of attempts, how many characters had been
/// written and how many tool calls were discarded.
/// </summary>
public sealed record RispostaTroncataPayload(
    string MotivoDelFornitore,
    int Tentativo,
    int Massimo,
    int CaratteriScritti,
    int StrumentiScartati);
