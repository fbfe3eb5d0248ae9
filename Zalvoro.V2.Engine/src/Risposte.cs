using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Il motivo di chiusura dichiarato dal fornitore, classificato in un solo punto.</summary>
public static class Risposte
{
    /// <summary>
    /// Anthropic: end_turn, stop_sequence, tool_use, max_tokens, refusal. Chat completions: stop,
    /// tool_calls, length, content_filter. Un motivo fuori elenco resta Ignoto.
    /// </summary>
    public static EsitoRisposta Classifica(string? stop) => (stop ?? "").Trim().ToLowerInvariant() switch
    {
        "end_turn" or "stop" or "stop_sequence" => EsitoRisposta.Conclusa,
        "tool_use" or "tool_calls" or "function_call" => EsitoRisposta.Strumenti,
        "max_tokens" or "length" => EsitoRisposta.Troncata,
        "refusal" or "content_filter" => EsitoRisposta.Rifiuto,
        _ => EsitoRisposta.Ignoto,
    };
}
