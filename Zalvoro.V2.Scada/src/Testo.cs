/*
 * Texts stored per project, key and language, plus the set of accepted language codes.
 */
namespace Zalvoro.V2.Scada;

public sealed record Testo(string ProjectId, string Chiave, string Lingua, string Valore,
    DateTimeOffset AggiornatoIl);

public static class Lingue
{
    public static readonly string[] Tutte = ["it", "pl", "en"];

    /// <summary>
    /// Ordinal match ignoring case, so "IT" and "En" pass but "it-IT" does not.
    /// </summary>
    public static bool Ammessa(string lingua) =>
        Tutte.Contains(lingua, StringComparer.OrdinalIgnoreCase);
}
