/*
 * Maps tool handlers by the name in their definition, filled once in the constructor, then serves
 * name lookups and the list of definitions.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Registro degli strumenti per nome fisso.</summary>
public sealed class ToolRegistry : IToolRegistry
{
    private readonly Dictionary<string, IToolHandler> _handlers =
        new(StringComparer.Ordinal);

    public ToolRegistry(IEnumerable<IToolHandler> handlers)
    {
        foreach (var handler in handlers)
        {
            // A repeated name throws and stops construction, while ordinal keys keep "Read" and
            // "read" as separate tools.
            if (!_handlers.TryAdd(handler.Definition.Name, handler))
                throw new InvalidOperationException(
                    $"Strumento duplicato: {handler.Definition.Name}");
        }
    }

    /// <summary>
    /// A new list is built on every access.
    /// </summary>
    public IReadOnlyList<ToolDefinition> Definitions =>
        _handlers.Values.Select(h => h.Definition).ToList();

    public bool TryGet(string name, out IToolHandler handler) =>
        _handlers.TryGetValue(name, out handler!);
}
