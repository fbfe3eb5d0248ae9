namespace Zalvoro.V2.Core;

public sealed record ModelMessage(
    ModelRole Role,
    string? Text,
    IReadOnlyList<ModelToolCall>? ToolCalls = null,
    string? ToolCallId = null,
    bool ToolFailed = false,
    // The provider's opaque reasoning block for a prior assistant message, stored verbatim
    // so a resumed session can replay the exact block.
    string? ReasoningJson = null);

public sealed record ModelToolCall(string CallId, string ToolName, string ArgumentsJson);

/// <summary>
/// Everything one model call needs. Immutable and complete: a call is replayable from
/// its request alone, and `IdentitaOperazione` is what a request is grouped under afterwards.
/// </summary>
public sealed record ModelRequest(
    string Model,
    string SystemPrompt,
    IReadOnlyList<ModelMessage> Messages,
    IReadOnlyList<ToolDefinition> Tools,
    int MaxOutputTokens,
    ModelIntensity Intensity = ModelIntensity.Normale,
    string IdentitaOperazione = "");
