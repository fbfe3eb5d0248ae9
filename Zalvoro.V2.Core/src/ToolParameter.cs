namespace Zalvoro.V2.Core;

/// <summary>Descrive un parametro di uno strumento per dichiararne lo schema.</summary>
public sealed record ToolParameter(
    string Name,
    string Type,
    string Description,
    bool Required = false);
