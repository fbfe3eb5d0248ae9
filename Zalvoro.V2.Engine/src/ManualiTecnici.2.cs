/*
 * Builds the fixed list of procedural skill sheets from resources embedded in this assembly. For
 * each skill name, Crea collects the resources under "Skills/<name>/", puts SKILL.md first and the
 * rest in ordinal order, and strips the front matter from SKILL.md. It then turns links to other
 * .md files into plain text and joins everything into one body. Schede is filled by the static
 * initializer, so a missing or malformed resource surfaces as a TypeInitializationException when
 * the class is first used.
 */
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Schede procedurali versionate distribuite con il motore e immutabili all'assistente.</summary>
public static class ManualiTecnici
{
    private static Skill Crea(string nome, string descrizione,
        string autore = "Zalvoro — sintesi revisionata da documentazione Siemens con Book-to-Skill, 26 settembre 2026",
        string versione = "1.0.0")
    {
        var assembly = typeof(ManualiTecnici).Assembly;
        var prefisso = "Skills/" + nome + "/";
        // Backslashes become slashes before each comparison because resource names may use either
        // separator. Example order: SKILL.md, then chapters/a.md, then chapters/b.md.
        var risorse = assembly.GetManifestResourceNames()
            .Where(n => n.Replace('\\', '/').StartsWith(prefisso, StringComparison.Ordinal))
            .OrderBy(n => n.Replace('\\', '/').EndsWith("/SKILL.md", StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(n => n, StringComparer.Ordinal)
            .ToArray();
        // SKILL.md is mandatory; the other files under the prefix are optional.
        if (!risorse.Any(n => n.Replace('\\', '/') == prefisso + "SKILL.md"))
            throw new InvalidOperationException("Skill incorporata mancante: " + nome);

        var corpo = new StringBuilder();
        foreach (var risorsa in risorse)
        {
            using var stream = assembly.GetManifestResourceStream(risorsa)
                ?? throw new InvalidOperationException("Risorsa mancante: " + risorsa);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // CRLF is folded to LF so the "---\n" delimiter checks also match files saved with
            // Windows line endings.
            var testo = reader.ReadToEnd().Replace("\r\n", "\n");
            if (risorsa.Replace('\\', '/') == prefisso + "SKILL.md")
            {
                if (!testo.StartsWith("---\n", StringComparison.Ordinal))
                    throw new InvalidOperationException("Intestazione skill mancante: " + nome);
                // The search starts at index 4 to skip the opening delimiter. For "---\nname:
                // x\n---\nBody", fine is 11 and the slice at 16 leaves "Body".
                var fine = testo.IndexOf("\n---\n", 4, StringComparison.Ordinal);
                if (fine < 0)
                    throw new InvalidOperationException("Intestazione skill incompleta: " + nome);
                testo = testo[(fine + 5)..];
            }
            // I riferimenti tra schede vengono resi testuali perché l'agente non naviga il package: tiene
            // l'istruzione ma non cita un percorso privo di strumenti.
            testo = Regex.Replace(testo, @"\[([^\]]+)\]\((?:chapters/)?[a-z-]+\.md\)", "$1");
            // By now a link such as [Canali](chapters/canali.md) has become just "Canali". Targets
            // with uppercase letters, digits or other folders are left as links. A blank line
            // separates the parts.
            corpo.Append(testo.Trim()).Append("\n\n");
        }

        // Every sheet gets the same required tools and limits; only the name, description, author
        // and version differ.
        return new Skill(
            Nome: nome,
            Versione: versione,
            Descrizione: descrizione,
            Autore: autore,
            RichiedeStrumenti: ["leggi_memoria_progetto", "leggi_skill", "cerca_nelle_fonti"],
            Limiti:
            [
                "Procedure documentali, non prova di esecuzione in campo.",
                "Verificare versione, strumenti disponibili e fonti della commessa.",
                "Nessuna autorizzazione o operazione fisica concessa dalla skill.",
            ],
            Corpo: corpo.ToString().Trim());
    }

    public static IReadOnlyList<Skill> Schede { get; } =
    [
        Crea(
            "plc-progettazione-s7",
            "Progettare funzioni S7-1200/S7-1500: FB/FC, istanze, interfacce, DB parametri e proposte pertinenti.",
            versione: "1.0.0"),
        Crea(
            "tia-openness-v20",
            "Procedure documentate Openness V20: sessioni, metadati, canali, XML, transazioni e compilazione offline.",
            versione: "2.0.0"),
        Crea(
            "revamping-s7-300-1500",
            "Analizzare un S7-300 e preparare il revamping a S7-1500: Classic/TIA, dipendenze, DB/HMI, compatibilità e collaudo sulla copia.",
            autore: "Zalvoro — procedura originale con riferimenti Siemens, 27 settembre 2026",
            versione: "1.0.0"),
    ];
}
