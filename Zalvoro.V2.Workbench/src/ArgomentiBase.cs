/*
 * Static helpers for tool calls: they read arguments out of a JSON element, resolve tags and roles
 * against the SCADA project model, and wrap a tool's work into a task result. Bad input raises
 * ArgumentException with an Italian message. Esegui turns those exceptions, and
 * BadArgumentException, into a failure result instead of letting them escape.
 */
using System.Globalization;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using static Zalvoro.V2.Tools.Args;

namespace Zalvoro.V2.Local;

internal static class ArgomentiBase {

    /// <summary>
    /// Arrays and objects are returned as they are. A non-empty string is parsed as JSON and its
    /// root is cloned, so it stays usable after the document is disposed; for example, the text
    /// "[1,2]" yields an array. A missing property, non-object input or a JSON null gives null. An
    /// empty string or any other kind throws.
    /// </summary>
    public static JsonElement? Json(JsonElement a, string nome) {
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(nome, out var v)) return null;
        if (v.ValueKind is JsonValueKind.Array or JsonValueKind.Object) return v;
        if (v.ValueKind == JsonValueKind.String) {
            var testo = v.GetString();
            if (testo is { Length: > 0 }) {
                try { using var doc = JsonDocument.Parse(testo); return doc.RootElement.Clone(); }
                catch (JsonException p) { throw new ArgumentException($"L'argomento '{nome}' non è JSON leggibile: {p.Message}"); }
            }
        }
        if (v.ValueKind == JsonValueKind.Null) return null;
        throw new ArgumentException($"L'argomento '{nome}' dev'essere un oggetto o un elenco in JSON.");
    }

    /// <summary>
    /// Tries each name in order and returns the first non-empty string value. Non-string values are
    /// skipped.
    /// </summary>
    public static string? Testo(JsonElement e, params string[] nomi) {
        foreach (var n in nomi)
            if (e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String)
                if (v.GetString() is { Length: > 0 } t) return t;
        return null;
    }

    /// <summary>
    /// Accepts a JSON number, or a string parsed with the invariant culture, so "2.5" works but
    /// "2,5" does not. Anything else gives null.
    /// </summary>
    public static double? Numero(JsonElement e, string nome) {
        if (!e.TryGetProperty(nome, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
            return n;
        return null;
    }

    /// <summary>Un tag per id o per nome — il nome solo nel suo progetto.</summary>
    public static Tag Tag(ProgettoScadaStore modello, string projectId, string chiave) {
        // A tag found by id but belonging to another project is ignored, and the key is then tried
        // as a name within projectId.
        var perId = modello.TagPerId(chiave);
        if (perId is not null && perId.ProjectId == projectId) return perId;
        return modello.TagPerNome(projectId, chiave)
            ?? throw new ArgumentException($"Nessun tag '{chiave}' in questo progetto.");
    }

    public static string Ruolo(string valore, string campo) {
        // Matching ignores case. IsDefined rejects numeric strings such as "99" that parse but
        // name no member.
        if (Enum.TryParse<Ruolo>(valore, true, out var r) && Enum.IsDefined(r)) return r.ToString();
        throw new ArgumentException($"Il ruolo «{valore}» di '{campo}' non esiste. Ci sono: {string.Join(", ", Enum.GetNames<Ruolo>())}.");
    }

    /// <summary>
    /// Other exception types still propagate. The value from fai is handed to Success without a
    /// null check.
    /// </summary>
    public static Task<ToolResult> Esegui(Func<object?> fai) {
        try { return Task.FromResult(ToolResult.Success(fai()!)); }
        catch (ArgumentException a) { return Task.FromResult(ToolResult.Failure(a.Message)); }
        catch (BadArgumentException a) { return Task.FromResult(ToolResult.Failure(a.Message)); }
    }
}
