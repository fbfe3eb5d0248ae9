using System.Text.Json;
namespace Zalvoro.V2.Core;

/// <summary>Un passo del ciclo di vita del Task come valore.</summary>
public sealed record TaskEvent(
    long Seq, string TaskId, string ProjectId, TaskEventKind Kind, DateTimeOffset At, string PayloadJson)
{
    /// <summary>Restituisce il payload tipizzato. Payload inatteso e' corruzione, non mancanza: eccezione, mai default.</summary>
    public T Payload<T>()
    {
        var v = JsonSerializer.Deserialize<T>(PayloadJson, JsonOpts.Default);
        if (v is null) throw new InvalidOperationException($"Payload evento {Seq} ({Kind}) non deserializzabile in {typeof(T).Name}.");
        return v;
    }
}
