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

/// <summary>Il contratto di un fornitore di modello: un nome, che cosa fa dell'intensità, una chiamata.</summary>
public interface IModelProvider
{
    string Name { get; }

    IntensitySupport Supports(ModelIntensity intensity) =>
        new(false, "Il fornitore non dichiara che cosa fa dell'intensità.");

    Task<ModelResponse> CompleteAsync(ModelRequest request, CancellationToken ct);
}

/// <summary>I token consumati da una chiamata.</summary>
public sealed record ModelUsage(long InputTokens, long OutputTokens);

/// <summary>La risposta di un modello: testo, chiamate di strumenti, consumo e motivo di arresto.</summary>
public sealed record ModelResponse(
    string? Text,
    IReadOnlyList<ModelToolCall> ToolCalls,
    ModelUsage Usage,
    string StopReason,
    string? ReasoningJson = null);

/// <summary>
/// Errore di un fornitore di modello. <see cref="Retryable"/>: la stessa chiamata si può ripetere;
/// <see cref="EsitoIncerto"/>: non si sa se la chiamata sia arrivata (il costo resta da riconciliare).
/// </summary>
public sealed class ModelProviderException : Exception
{
    public ModelProviderException(string provider, string message, bool retryable = false, bool esitoIncerto = false)
        : base(message)
    {
        Provider = provider;
        Retryable = retryable;
        EsitoIncerto = esitoIncerto;
    }

    public string Provider { get; }
    public bool Retryable { get; }
    public bool EsitoIncerto { get; }
}
