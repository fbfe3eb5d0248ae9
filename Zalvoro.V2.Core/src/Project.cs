/*
 * Immutable project record whose Workspace property derives a ProjectWorkspace from its id and
 * root path.
 */
namespace Zalvoro.V2.Core;

public sealed record Project(
    string ProjectId,
    string TenantId,
    string Name,
    string Customer,
    string Revision,
    string RootPath,
    DateTimeOffset CreatedAt,
    string Icona = "📁",
    string Colore = "brand",
    string Costruttore = "siemens")
{
    /// <summary>
    /// Creates a new instance on every access.
    /// </summary>
    public ProjectWorkspace Workspace => new(ProjectId, RootPath);
}
