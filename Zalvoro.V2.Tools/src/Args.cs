/*
 * Reads typed tool arguments from a JsonElement. Each helper first checks that the element is an
 * object and the property has a usable kind. Str and Int throw BadArgumentException when nothing
 * usable is found and no fallback is given. Numero, Bool and StrOrNull instead return the fallback
 * or null. Numbers and booleans sent as strings are parsed with the invariant culture, so "3" and
 * 3 give the same result.
 */
using System.Text.Json;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Lettura tipizzata degli argomenti. Ogni tool precedente rifaceva
/// <c>a.TryGetProperty("x", out var v) && v.ValueKind == String ? v.GetString()</c>: stesso motivo dell'eccezione.
/// Un argomento assente o di tipo sbagliato è <b>errore esplicito, mai default silenzioso</b>: è lo stesso principio
/// di <c>BadRequest</c>, applicato all'uso dai tool.
/// </summary>
public static class Args
{
    /// <summary>
    /// Its message names the argument and the expected kind; only Str and Int raise it.
    /// </summary>
    public sealed class BadArgumentException(string message) : Exception(message);

    /// <summary>Stringa obbligatoria. Un numero viene accettato e convertito: i modelli lo mandano ogni tanto.</summary>
    public static string Str(JsonElement e, string name, string? fallback = null)
    {
        // An input that is not an object, such as an array or null, counts as a missing property.
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.String) return v.GetString()!;
            // Numbers and booleans come back as their JSON text: 42 gives "42" and true gives
            // "true". Null, arrays and objects fall through.
            if (v.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False) return v.ToString();
        }
        // An empty-string fallback still counts as supplied, because only a null fallback throws.
        return fallback ?? throw new BadArgumentException($"Manca l'argomento obbligatorio '{name}' (testo).");
    }
    public static int Int(JsonElement e, string name, int? fallback = null)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            // Values that don't fit an Int32, such as 3.5 or 3000000000, fail here and end in the
            // fallback or the exception.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
            // Alcuni modelli mandano i numeri tra virgolette: accettarlo è più onesto che fallire.
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var viaTesto)) return viaTesto;
        }
        return fallback ?? throw new BadArgumentException($"Manca l'argomento obbligatorio '{name}' (numero intero).");
    }
    /// <summary>Numero con decimali (es. una soglia in secondi). Accetta una stringa numerica.</summary>
    public static double? Numero(JsonElement e, string name, double? fallback = null)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n)) return n;
            if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var viaTesto)) return viaTesto;
            // An explicit JSON null returns null even when a fallback is given, unlike an absent
            // property.
            if (v.ValueKind == JsonValueKind.Null) return null;
        }
        return fallback;
    }
    /// <summary>Booleano con default esplicito.</summary>
    public static bool Bool(JsonElement e, string name, bool fallback)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            // bool.TryParse ignores case, so "False" works, but "1" or "yes" give the fallback.
            if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var viaTesto)) return viaTesto;
        }
        return fallback;
    }
    /// <summary>Stringa opzionale: <c>null</c> se assente (i valori vuoti sentinella li decide il chiamante).</summary>
    public static string? StrOrNull(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
