using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine.Providers;

/// <summary>
/// Provider che restituisce risposte prestabilite. Serve per chiudere tutti i controlli
/// automatici senza rete né chiave: un loop passo-passo richiede più turni e va simulato.
/// </summary>
public sealed class ScriptedProvider : IModelProvider
{
    private readonly Func<ModelRequest, int, ModelResponse> _script;
    private readonly string _name;
    private readonly long _in;
    private readonly long _out;
    private int _calls;

    public ScriptedProvider(
        Func<ModelRequest, int, ModelResponse> script,
        string name = "scripted",
        long inputTokensPerCall = 1_000,
        long outputTokensPerCall = 200)
    {
        _script = script;
        _name = name;
        _in = inputTokensPerCall;
        _out = outputTokensPerCall;
    }

    public string Name => _name;
    public int Calls => _calls;

    public Task<ModelResponse> CompleteAsync(ModelRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var n = Interlocked.Increment(ref _calls);
        var r = _script(request, n);
        return Task.FromResult(r with { Usage = new ModelUsage(_in, _out) });
    }

    public static ModelResponse Say(string text) =>
        new(text, Array.Empty<ModelToolCall>(), new ModelUsage(0, 0), "end_turn", null);

    public static ModelResponse Call(string callId, string tool, string argsJson, string? text = null) =>
        new(text, new[] { new ModelToolCall(callId, tool, argsJson) }, new ModelUsage(0, 0), "tool_use", null);

    public static ModelResponse CallMany(params ModelToolCall[] calls) =>
        new(null, calls, new ModelUsage(0, 0), "tool_use", null);

    /// <summary>
    /// La risposta è stata interrotta prima di concludersi.
    /// </summary>
    public static ModelResponse Troncata(string? testoParziale, string motivo = "max_tokens") =>
        new(testoParziale, Array.Empty<ModelToolCall>(), new ModelUsage(0, 0), motivo, null);

    /// <summary>Taglio nel mezzo della scrittura di uno strumento: è il caso che impedisce l'esecuzione.</summary>
    public static ModelResponse TroncataConStrumento(string callId, string tool, string argsParziali) =>
        new(null,
            new[] { new ModelToolCall(callId, tool, argsParziali) },
            new ModelUsage(0, 0),
            "max_tokens", null);

    /// <summary>Rifiuto nel senso del protocollo: interruzione legittima, non errore fatale.</summary>
    public static ModelResponse Rifiuto(string? testo = null) =>
        new(testo, Array.Empty<ModelToolCall>(), new ModelUsage(0, 0), "refusal", null);

    /// <summary>Motivo fuori elenco: chi lo riceve non ne conosce il significato.</summary>
    public static ModelResponse MotivoIgnoto(string? testo, string motivo = "qualcosa_di_nuovo") =>
        new(testo, Array.Empty<ModelToolCall>(), new ModelUsage(0, 0), motivo, null);
}

/// <summary>Provider che fallisce sempre, per collaudare il percorso di errore.</summary>
public sealed partial class FailingProvider : IModelProvider
{
    private readonly string _message;
    private readonly bool _retryable;
    private readonly string _name;

    public FailingProvider(string message, bool retryable, string name = "failing")
    {
        _message = message;
        _retryable = retryable;
        _name = name;
    }

    public string Name => _name;

    public Task<ModelResponse> CompleteAsync(ModelRequest request, CancellationToken ct)
    {
        Calls++;
        throw new ModelProviderException(_name, _message, retryable: _retryable);
    }
}
