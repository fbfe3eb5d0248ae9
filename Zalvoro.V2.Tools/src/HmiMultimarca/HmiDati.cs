/*
 * Static helpers that read fields out of a JsonElement and check plain strings, returning the
 * value or throwing ArgumentException with an Italian message. They are stateless, so they can be
 * called in any order. Str and Array first require the element itself to be a JSON object. CSharp
 * turns a string into C# source text.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Tools.HmiMultimarca;

internal static class HmiDati
{
    public static string Str(JsonElement e, string nome, string? predefinito = null)
    {
        if (e.ValueKind != JsonValueKind.Object) throw new ArgumentException("Atteso oggetto JSON.");
        // A missing key falls back to predefinito; if no default is given (null), the missing key
        // is an error instead. A present key must hold a JSON string.
        if (!e.TryGetProperty(nome, out var v))
            return predefinito ?? throw new ArgumentException("Manca '" + nome + "'.");
        return v.ValueKind != JsonValueKind.String
            ? throw new ArgumentException("'" + nome + "' deve essere testo.")
            : v.GetString()!;
    }
    public static JsonElement Object(JsonElement e, string nome)
    {
        if (!e.TryGetProperty(nome, out var v) || v.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("'" + nome + "' deve essere un oggetto.");
        return v;
    }
    public static JsonElement Array(JsonElement e, string nome)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(nome, out var v) || v.ValueKind != JsonValueKind.Array)
            throw new ArgumentException("'" + nome + "' deve essere un elenco.");
        return v;
    }
    /// <summary>
    /// A missing key returns predefinito, but a present one must be a number that fits Int32, so
    /// 3.5 or 3000000000 fails.
    /// </summary>
    public static int Int(JsonElement e, string nome, int predefinito)
    {
        if (!e.TryGetProperty(nome, out var v)) return predefinito;
        return !v.TryGetInt32(out var n) ? throw new ArgumentException("'" + nome + "' deve essere intero.") : n;
    }
    /// <summary>
    /// One ASCII letter or underscore, then up to 63 more letters, digits or underscores, for 64 at
    /// most: "_Motore1" passes, while "1Motore" fails.
    /// </summary>
    public static string Nome(string s)
    {
        return !Regex.IsMatch(s, "^[A-Za-z_][A-Za-z0-9_]{0,63}$")
            ? throw new ArgumentException("Nome non valido '" + s + "': lettere ASCII, numeri e _, senza cifra iniziale, massimo 64 caratteri.")
            : s;
    }
    /// <summary>
    /// With radice "HMI", "HMI/Schermate/Main" passes. "HMI" fails because it has one segment,
    /// "HMI/" because its last segment is empty, and "HMI/../x" because of "..". Length over 512 or
    /// any backslash is rejected afterwards.
    /// </summary>
    public static string PercorsoNodo(string s, string radice)
    {
        string[] parti = s.Split('/');
        if (parti.Length < 2 || parti[0] != radice || parti.Any(p => p is "" or "." or ".." || p.Any(char.IsControl)))
            throw new ArgumentException("Percorso nodo non valido: deve stare in " + radice + "/ senza segmenti vuoti o '..'.");
        return s.Length > 512 || s.Contains('\\')
            ? throw new ArgumentException("Percorso nodo troppo lungo o con separatori non ammessi.")
            : s;
    }
    /// <summary>
    /// Emits a verbatim literal in which each quote is doubled, so a"b becomes @"a""b".
    /// </summary>
    public static string CSharp(string s) { return "@\"" + s.Replace("\"", "\"\"") + "\""; }
}
