/*
 * Reads tool arguments from a JSON object and also accepts values written as text. Each reader
 * looks up the named property only when the element is an object, tries the native JSON kind first
 * and then parses a string form with the invariant culture. Str and Int throw BadArgumentException
 * when nothing usable is found and no fallback is given. Numero, Bool and StrOrNull never throw.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Lettura degli argomenti di uno strumento da un oggetto JSON, accettando anche i valori
/// scritti come testo.
/// </summary>
public static class Args
{
    public static string Str(JsonElement e, string name, string fallback = null)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.String) return v.GetString();
            // Numbers and booleans come back as their raw JSON text, so 5 gives "5" and true gives
            // "true". A JSON null, array or object falls through to the fallback.
            if (v.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False) return v.ToString();
        }
        if (fallback != null) return fallback;
        throw new BadArgumentException($"Manca l'argomento obbligatorio '{name}' (testo).");
    }

    public static int Int(JsonElement e, string name, int? fallback = null)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            // A non-integral or out-of-range number such as 3.5 fails TryGetInt32 and ends at the
            // fallback or the exception; it is not truncated.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var t)) return t;
        }
        if (fallback.HasValue) return fallback.Value;
        throw new BadArgumentException($"Manca l'argomento obbligatorio '{name}' (numero intero).");
    }

    public static double? Numero(JsonElement e, string name, double? fallback = null)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n)) return n;
            if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var t)) return t;
            // An explicit JSON null yields null even when a fallback is supplied. Only a missing
            // or unparseable value returns the fallback.
            if (v.ValueKind == JsonValueKind.Null) return null;
        }
        return fallback;
    }

    public static bool Bool(JsonElement e, string name, bool fallback)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            // bool.TryParse ignores case, so "True" and "FALSE" are accepted; any other text uses
            // the fallback.
            if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b)) return b;
        }
        return fallback;
    }

    /// <summary>
    /// Unlike Str, only a JSON string counts here, so a number or boolean gives null.
    /// </summary>
    public static string StrOrNull(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    public sealed class BadArgumentException : Exception
    {
        public BadArgumentException(string message) : base(message) { }
    }
}
