/*
 * Builds three product skills from assembly resources when the class is first used. For each
 * skill, Crea gathers every resource under its folder, puts SKILL.md first and the rest in ordinal
 * name order, strips the front matter from SKILL.md and turns relative chapter links into plain
 * text. It then joins the pieces with blank lines. A missing or malformed SKILL.md throws during
 * static initialization.
 */
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Schede tecniche Siemens incorporate come risorse, quindi disponibili sia nell'installazione
/// completa sia in quella offline di un singolo eseguibile. Conservano la struttura capitolo per
/// capitolo dei manuali sorgente.
/// </summary>
public static class ManualiTecnici
{
    private static Skill Crea(string nome, string descrizione, string autore = "Zalvoro — sintesi revisionata da documentazione Siemens con Book-to-Skill, 26 settembre 2026",
        string versione = "1.0.0")
    {
        var assembly = typeof(ManualiTecnici).Assembly;
        var prefisso = "Skills/" + nome + "/";
        // Names are compared after backslashes become slashes, so resources stored with either
        // separator match the same prefix.
        var risorse = assembly.GetManifestResourceNames()
            .Where(n => n.Replace('\\', '/').StartsWith(prefisso, StringComparison.Ordinal))
            .OrderBy(n => n.Replace('\\', '/').EndsWith("/SKILL.md", StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(n => n, StringComparer.Ordinal)
            .ToArray();
        // Chapter files alone are not enough: the folder must have SKILL.md directly under the
        // prefix.
        if (!risorse.Any(n => n.Replace('\\', '/') == prefisso + "SKILL.md"))
            throw new InvalidOperationException("Skill incorporata mancante: " + nome);
        var body = new StringBuilder();
        foreach (var risorsa in risorse)
        {
            using var stream = assembly.GetManifestResourceStream(risorsa)
                               ?? throw new InvalidOperationException("Risorsa mancante: " + risorsa);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var text = reader.ReadToEnd().Replace("\r\n", "\n");
            if (risorsa.Replace('\\', '/') == prefisso + "SKILL.md")
            {
                if (!text.StartsWith("---\n", StringComparison.Ordinal))
                    throw new InvalidOperationException("Intestazione skill mancante: " + nome);
                // The search starts at 4 to skip the opening marker. For "---\nname: x\n---\nBody"
                // the closing marker is found at 11 and the text resumes at 16, leaving "Body".
                var fine = text.IndexOf("\n---\n", 4, StringComparison.Ordinal);
                if (fine < 0)
                    throw new InvalidOperationException("Intestazione skill incompleta: " + nome);
                text = text[(fine + 5)..];
            }
            // I link relativi ai capitoli funzionano nel filesystem; nel bundle sono solo titoli.
            text = Regex.Replace(text, @"\[([^\]]+)\]\((?:chapters/)?[a-z-]+\.md\)", "$1");
            // Each piece is trimmed after link rewriting, which turns for example
            // [Timer](chapters/timer-base.md) into Timer; link targets with digits or capitals are
            // left as they are.
            body.Append(text.Trim()).Append("\n\n");
        }
        // Every skill gets the same three tool names and limits; only name, version, description
        // and author differ.
        return new Skill(nome, versione, descrizione, autore,
            new[] { "leggi_memoria_progetto", "leggi_skill", "cerca_nelle_fonti" },
            new[]
            {
                "Procedure documentali, non prova di esecuzione in campo.",
                "Verificare versione, strumenti disponibili e fonti della commessa.",
                "Nessuna autorizzazione o operazione fisica concessa dalla skill."
            },
            body.ToString().Trim());
    }

    public static IReadOnlyList<Skill> Schede { get; } =
    [
        Crea(
            "plc-progettazione-s7",
            "Progettare e collaudare funzioni S7-1200/S7-1500: FB/FC, istanze, parametri, timer e diagnosi delle sequenze.",
            "Zalvoro — sintesi Siemens con Book-to-Skill e Metodo Zalvoro, revisione 14 ottobre 2026",
            "1.1.0"),
        Crea(
            "tia-openness-v20",
            "Procedure documentate Openness V20: sessioni, metadati, canali, XML, transazioni e compilazione offline.",
            "Zalvoro — sintesi revisionata da documentazione Siemens con Book-to-Skill, 26 settembre 2026",
            "2.0.0"),
        Crea(
            "revamping-s7-300-1500",
            "Analizzare un S7-300 e preparare il revamping a S7-1500: Classic/TIA, dipendenze, DB/HMI, compatibilità e collaudo sulla copia.",
            "Zalvoro — procedura originale con riferimenti Siemens, 27 settembre 2026",
            "1.0.0")
    ];
}
