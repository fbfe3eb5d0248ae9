/*
 * Holds the serializer options the core uses both to write and to read event payloads, so stored
 * JSON parses back under the same naming and enum rules.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvoro.V2.Core;

/// <summary>Opzioni JSON condivise dal core: camelCase, niente nulli, enum come stringa.</summary>
public static class JsonOpts
{
    /// <summary>
    /// Reads match property names case-insensitively, so PascalCase keys still bind.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Copies every setting of Default, including the enum converter, and changes only indentation.
    /// </summary>
    public static readonly JsonSerializerOptions Pretty = new(Default) { WriteIndented = true };
}
