using System.Collections.Generic;
using System.Text.Json;

namespace Zalvoro.V2.Core;

public sealed record ToolExecutionContext(Project Project, string TaskId, string CallId, Action<string> Log);

public sealed record ToolResult(bool Ok, string ResultJson, string? Error = null, IReadOnlyList<Artifact>? Artifacts = null, Provenance? Provenance = null, OpenQuestionPayload? OpenQuestion = null)
{
    public static ToolResult Success(object result, Provenance? provenance = null, IReadOnlyList<Artifact>? artifacts = null) =>
        new(true, JsonSerializer.Serialize(result, JsonOpts.Default), null, artifacts, provenance);

    public static ToolResult Failure(string error) => new(false, "{}", error, null, null);

    /// <summary>
    /// Il dato non c'e' e l'agente non sa ricavarlo da solo.
    ///
    /// Non e' un fallimento: Ok e' vero, perche' l'esecuzione e' riuscita. Ma il dato
    /// non e' osservabile, e questo il risultato lo dice con una domanda aperta.
    /// </summary>
    public static ToolResult NotObservable(string subject, string missing, string consequence) =>
        new(true, JsonSerializer.Serialize(new { notObservable = true, subject, missing, consequence }, JsonOpts.Default),
            null, null, null, new OpenQuestionPayload(subject, missing, consequence));
}

public interface IToolHandler
{
    ToolDefinition Definition { get; }
    string TargetFingerprint(Project project, JsonElement arguments);
    Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement arguments, CancellationToken ct);

    /// <summary>
    /// Attributi del bersaglio oltre l'impronta. Il default è vuoto: gli handler che non
    /// dichiarano un bersaglio non aggiungono attributi.
    /// </summary>
    IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments) =>
        new Dictionary<string, string>();
}
