namespace Zalvoro.V2.Core;

/// <summary>Una riga del log append-only di un task (TaskEvent.cs).</summary>
public sealed record TaskEvent(
    long Seq,              // monotonico per processo, ordine totale fra task
    string TaskId,
    string ProjectId,
    TaskEventKind Kind,
    DateTimeOffset At,
    string PayloadJson)
{
    /// <summary>Deserializza il payload nel tipo atteso dal Kind.</summary>
    public T Payload<T>() =>
        System.Text.Json.JsonSerializer.Deserialize<T>(PayloadJson, JsonOpts.Default)
        ?? throw new InvalidOperationException($"Payload evento {Seq} ({Kind}) non deserializzabile in {typeof(T).Name}.");
}
