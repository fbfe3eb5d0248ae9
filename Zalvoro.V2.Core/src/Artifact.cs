namespace Zalvoro.V2.Core;

/// <summary>
/// A versioned artifact produced by a stage of the work loop. Artifacts live inside the
/// workspace and are indexed in the project database, never persisted only in the UI.
/// </summary>
public sealed record Artifact(
    string ArtifactId,
    string ProjectId,
    string TaskId,
    string RelativePath,
    string Kind,
    string Sha256,
    long Bytes,
    WorkStage Stage,
    string Description,
    DateTimeOffset CreatedAt);
