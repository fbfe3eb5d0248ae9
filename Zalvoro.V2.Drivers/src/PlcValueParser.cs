/*
 * Converts a value typed by an operator, or taken from a JSON element, into the CLR value that
 * matches a declared PlcDataType. TryConvert first flattens a JsonElement to a bool, a string or
 * the literal number text. It then dispatches on the type to the unsigned, signed, double or IEC
 * time helpers, each of which takes native CLR numbers directly and otherwise parses invariant
 * text. Failure is reported through the false return and an error message, not by throwing.
 */
using System.Globalization;
using System.Text;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Conversione dei valori scritti manualmente dall'operatore nel pannello PLC verso il
/// tipo dichiarato del campo. Il JSON non distingue <c>Int</c> da <c>UInt</c> o
/// <c>Real</c> da <c>LReal</c>; inoltre i PLC mostrano gli stessi campi con
/// decimale, esadecimale o binario.
/// </summary>
public static class PlcValueParser
{
    /// <summary>true se <paramref name="raw"/> (eventuale elemento JSON) rappresenta un valore
    /// scrivibile per <paramref name="dataType"/>; <paramref name="converted"/> è il valore
    /// nel tipo CLR corrispondente.</summary>
    public static bool TryConvert(object? raw, PlcDataType dataType, out object? converted, out string? error)
    {
        // Both outputs are reset first, so on failure converted stays null and on success error
        // stays null.
        converted = null;
        error = null;

        if (raw is System.Text.Json.JsonElement json)
        {
            // Numbers are kept as their literal text so each target type parses them within its
            // own range: 18446744073709551615 survives for ULInt and 1.5 is rejected for Int.
            // Arrays and objects also fall through as raw text.
            raw = json.ValueKind switch
            {
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.False => false,
                System.Text.Json.JsonValueKind.String => json.GetString(),
                System.Text.Json.JsonValueKind.Number => json.GetRawText(),
                System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined => (object?)null,
                _ => json.GetRawText(),
            };
        }

        if (raw is null)
        {
            error = $"Valore mancante per il tipo {dataType}.";
            return false;
        }

        try
        {
            switch (dataType)
            {
                case PlcDataType.Bool:
                    if (raw is bool b) { converted = b; return true; }
                    // Anything else is compared as trimmed invariant text, case-insensitively for
                    // words, so "ON", "1" or an int 1 give true and "2" falls to the error.
                    var bt = Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim() ?? "";
                    if (bt.Equals("true", StringComparison.OrdinalIgnoreCase) || bt == "1" || bt.Equals("on", StringComparison.OrdinalIgnoreCase)) { converted = true; return true; }
                    if (bt.Equals("false", StringComparison.OrdinalIgnoreCase) || bt == "0" || bt.Equals("off", StringComparison.OrdinalIgnoreCase)) { converted = false; return true; }
                    error = $"Valore booleano non valido «{bt}»: usa true/false oppure 1/0.";
                    return false;
                case PlcDataType.Byte:
                    if (!TryParseUnsigned(raw, byte.MaxValue, out var ub8)) { error = $"Valore «{raw}» non valido per Byte (ammesso 0..{byte.MaxValue} o 16#00..16#FF)."; return false; }
                    converted = (byte)ub8; return true;
                case PlcDataType.SInt:
                    if (!TryParseSigned(raw, sbyte.MinValue, sbyte.MaxValue, out var si8)) { error = $"Valore «{raw}» non valido per SInt (ammesso {sbyte.MinValue}..{sbyte.MaxValue})."; return false; }
                    converted = (sbyte)si8; return true;
                case PlcDataType.Int:
                    if (!TryParseSigned(raw, short.MinValue, short.MaxValue, out var si16)) { error = $"Valore «{raw}» non valido per Int (ammesso {short.MinValue}..{short.MaxValue})."; return false; }
                    converted = (short)si16; return true;
                case PlcDataType.Word:
                case PlcDataType.UInt:
                    if (!TryParseUnsigned(raw, ushort.MaxValue, out var uv16)) { error = $"Valore «{raw}» non valido per {dataType} (ammesso 0..{ushort.MaxValue} o 16#0000..16#FFFF)."; return false; }
                    converted = (ushort)uv16; return true;
                case PlcDataType.DInt:
                    if (!TryParseSigned(raw, int.MinValue, int.MaxValue, out var sv)) { error = $"Valore «{raw}» non valido per DInt (ammesso {int.MinValue}..{int.MaxValue})."; return false; }
                    converted = (int)sv; return true;
                case PlcDataType.Time:
                    // The IEC form is tried first and only accepts strings with a T# or TIME#
                    // prefix; any other input falls back to a plain integer of milliseconds, so
                    // "500" gives 500.
                    if (TryParseIecTimeMs(raw, out var tms)) { converted = tms; return true; }
                    if (!TryParseSigned(raw, int.MinValue, int.MaxValue, out var tv)) { error = $"Valore «{raw}» non valido per Time (usa millisecondi interi o formato IEC T#500ms / T#2s)."; return false; }
                    converted = (int)tv; return true;
                case PlcDataType.DWord:
                case PlcDataType.UDInt:
                    if (!TryParseUnsigned(raw, uint.MaxValue, out var uv32)) { error = $"Valore «{raw}» non valido per {dataType} (ammesso 0..{uint.MaxValue} o 16#...)."; return false; }
                    converted = (uint)uv32; return true;
                case PlcDataType.LInt:
                    if (!TryParseSigned(raw, long.MinValue, long.MaxValue, out var li)) { error = $"Valore «{raw}» non valido per LInt."; return false; }
                    converted = li; return true;
                case PlcDataType.ULInt:
                    if (!TryParseUnsigned(raw, ulong.MaxValue, out var uli)) { error = $"Valore «{raw}» non valido per ULInt."; return false; }
                    converted = uli; return true;
                case PlcDataType.Real:
                    // The value is parsed as double and range-checked against float limits before
                    // narrowing, so 1e39 is rejected instead of becoming infinity; precision loss
                    // within range is accepted.
                    if (!TryParseDouble(raw, out var rd) || double.IsNaN(rd) || double.IsInfinity(rd) || rd < float.MinValue || rd > float.MaxValue) { error = $"Valore «{raw}» non valido per Real (virgola mobile IEEE 754 a 32 bit finita)."; return false; }
                    converted = (float)rd; return true;
                case PlcDataType.LReal:
                    if (!TryParseDouble(raw, out var ld) || double.IsNaN(ld) || double.IsInfinity(ld)) { error = $"Valore «{raw}» non valido per LReal (virgola mobile IEEE 754 a 64 bit finita)."; return false; }
                    converted = ld; return true;
                case PlcDataType.String:
                    // Strings pass through untouched; other values become invariant text, so a
                    // JSON true arrives as "True".
                    converted = raw as string ?? Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "";
                    return true;
                default:
                    error = $"Tipo dato {dataType} non gestito.";
                    return false;
            }
        }
        catch (Exception ex)
        {
            // Exceptions raised by any conversion are turned into the error message, so the method
            // does not throw to its callers.
            error = $"Conversione valore «{raw}» verso {dataType} non riuscita: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Accepts native unsigned or non-negative signed CLR integers, or text in decimal, 16#/0x hex
    /// or 2# binary, and succeeds only when the value is at most max.
    /// </summary>
    private static bool TryParseUnsigned(object raw, ulong max, out ulong result)
    {
        result = 0;
        if (raw is byte or ushort or uint or ulong)
        {
            var u = Convert.ToUInt64(raw, CultureInfo.InvariantCulture);
            if (u <= max) { result = u; return true; }
            return false;
        }
        if (raw is sbyte or short or int or long)
        {
            var sNeg = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            // Negative signed inputs are rejected outright, so int -1 never wraps to 255 for Byte.
            if (sNeg >= 0 && (ulong)sNeg <= max) { result = (ulong)sNeg; return true; }
            return false;
        }

        // Underscores are removed as digit separators, so "16#FF_FF" reads as 65535.
        var t = (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "").Trim().Replace("_", "");
        if (t.StartsWith("16#", StringComparison.OrdinalIgnoreCase))
            return ulong.TryParse(t[3..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result) && result <= max;
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return ulong.TryParse(t[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result) && result <= max;
        if (t.StartsWith("2#", StringComparison.OrdinalIgnoreCase))
        {
            // Convert.ToUInt64 with base 2 throws on digits other than 0 and 1 or on overflow,
            // which the catch turns into false; "2#1010" gives 10.
            try { result = Convert.ToUInt64(t[2..], 2); return result <= max; }
            catch { return false; }
        }
        // Plain decimal allows a leading sign, but "-1" still fails because ulong cannot hold it.
        return ulong.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) && result <= max;
    }

    /// <summary>
    /// Mirrors TryParseUnsigned for signed ranges, accepting decimal and 16#/0x hex text; there is
    /// no binary prefix here.
    /// </summary>
    private static bool TryParseSigned(object raw, long min, long max, out long result)
    {
        result = 0;
        if (raw is sbyte or short or int or long)
        {
            var s = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            if (s >= min && s <= max) { result = s; return true; }
            return false;
        }
        if (raw is byte or ushort or uint or ulong)
        {
            var u = Convert.ToUInt64(raw, CultureInfo.InvariantCulture);
            // The long.MaxValue check comes before the cast, so a large ulong is refused rather
            // than wrapping to a negative number.
            if (u <= long.MaxValue && (long)u >= min && (long)u <= max) { result = (long)u; return true; }
            return false;
        }

        var t = (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "").Trim().Replace("_", "");
        if (t.StartsWith("16#", StringComparison.OrdinalIgnoreCase) || t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            if (!ulong.TryParse(t.StartsWith("16#", StringComparison.OrdinalIgnoreCase) ? t[3..] : t[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex) || hex > long.MaxValue) return false;
            result = (long)hex;
            // Hex text is read as its positive value and then range-checked, so "16#FFFF" for Int
            // is 65535 and fails rather than becoming -1.
            return result >= min && result <= max;
        }
        return long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) && result >= min && result <= max;
    }

    private static bool TryParseDouble(object raw, out double result)
    {
        result = 0;
        if (raw is float f) { result = f; return true; }
        if (raw is double d) { result = d; return true; }
        if (raw is decimal dec) { result = (double)dec; return true; }
        if (raw is sbyte or byte or short or ushort or int or uint or long or ulong)
        {
            result = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            return true;
        }

        var t = (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "").Trim();
        // A comma counts as the decimal separator only when no dot is present, so "3,14" gives
        // 3.14 while "1,234.5" keeps its comma and fails to parse.
        if (t.Contains(',') && !t.Contains('.')) t = t.Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>Interpreta formati IEC del tipo <c>T#1h20m30s400ms</c> o <c>TIME#...</c>
    /// (senza segno o con <c>-</c>).</summary>
    private static bool TryParseIecTimeMs(object raw, out int ms)
    {
        ms = 0;
        // Non-strings and strings without a T# or TIME# prefix return false, letting TryConvert
        // fall back to integer milliseconds.
        if (raw is not string s0) return false;
        var t = s0.Trim();
        if (t.StartsWith("T#", StringComparison.OrdinalIgnoreCase)) t = t[2..];
        else if (t.StartsWith("TIME#", StringComparison.OrdinalIgnoreCase)) t = t[5..];
        else return false;

        var sign = false;
        // A single leading minus applies to the whole total, e.g. T#-2s gives -2000.
        if (t.StartsWith('-')) { sign = true; t = t[1..]; }
        t = t.Replace("_", "");

        // Each segment is a number, optionally with a fractional part, followed by a unit; the
        // lookahead on m keeps "ms" from being read as minutes followed by a stray s.
        var segments = System.Text.RegularExpressions.Regex.Matches(t, "([0-9]+(?:\\.[0-9]+)?)\\s*(d|h|m(?!s)|s|ms)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (segments.Count == 0) return false;
        double total = 0;
        var consumed = 0;
        foreach (System.Text.RegularExpressions.Match m in segments)
        {
            consumed += m.Value.Replace(" ", "").Length;
            var number = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            total += m.Groups[2].Value.ToLowerInvariant() switch
            {
                "d" => number * 86_400_000,
                "h" => number * 3_600_000,
                "m" => number * 60_000,
                "s" => number * 1_000,
                _ => number,
            };
        }

        // Matched lengths must add up to the whole text with underscores and spaces removed, so
        // T#2sx fails on its stray x. For T#1h20m30s400ms the lengths are 2+3+3+5 = 13 characters
        // and the total is 3,600,000+1,200,000+30,000+400 = 4,830,400 ms.
        if (consumed != t.Replace("_", "").Replace(" ", "").Length) return false;
        if (sign) total = -total;
        // The result must fit an int of milliseconds, so T#25d (2,160,000,000) fails here and then
        // also fails the integer fallback.
        if (total is < int.MinValue or > int.MaxValue) return false;
        // Fractional units are allowed, e.g. T#1.5s is 1500, and any sub-millisecond remainder is
        // rounded.
        ms = (int)Math.Round(total);
        return true;
    }
}
