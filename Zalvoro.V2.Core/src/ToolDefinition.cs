using System.Linq;
using System.Text.Json;

namespace Zalvoro.V2.Core;

/// <summary>
/// La definizione di uno strumento che un agente può chiamare, nella forma che i provider
/// LLM accettano nel campo "tools" (schema JSON). La classe di effetto è parte della
/// definizione.
/// </summary>
public sealed record ToolDefinition(
    string Name,
    string Description,
    EffectClass Effect,
    IReadOnlyList<ToolParameter> Parameters)
{
    public JsonElement JsonSchema()
    {
        var properties = new Dictionary<string, object>();
        foreach (ToolParameter p in Parameters)
        {
            properties[p.Name] = new { type = p.Type, description = p.Description };
        }

        object schema = new
        {
            type = "object",
            properties,
            required = Parameters.Where(p => p.Required).Select(p => p.Name).ToArray()
        };
        return JsonSerializer.SerializeToElement(schema, JsonOpts.Default);
    }
}
