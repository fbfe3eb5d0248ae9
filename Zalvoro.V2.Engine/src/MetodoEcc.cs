/*
 * Builds three method skills, each from a single embedded SKILL.md, sharing one version, one
 * origin string and the same two limits. Crea keeps only the text after the front matter and reads
 * no other resource in the folder.
 */
using System.Reflection;
using System.Text;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Metodo importato e adattato. Le schede sono incorporate come risorse e il motore
/// chiede solo quella utile quando serve.
/// </summary>
public static class MetodoEcc
{
    public const string Versione = "1.0.1";
    public const string Origine = "ECC 90606c8315ee09cafc303515c5f33024db6b9882, MIT; adattamento Zalvoro 25 ottobre 2026";

    private static Skill Crea(string nome, string descrizione, string[] strumenti)
    {
        var assembly = typeof(MetodoEcc).Assembly;
        // Single throws when no resource, or more than one, maps to the path once backslashes
        // become slashes.
        var risorsa = assembly.GetManifestResourceNames().Single(n =>
            n.Replace('\\', '/') == "Skills/" + nome + "/SKILL.md");
        using var stream = assembly.GetManifestResourceStream(risorsa)!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // ReplaceLineEndings turns every kind of line break into \n, so the marker search below
        // works whatever line endings were stored.
        var testo = reader.ReadToEnd().ReplaceLineEndings("\n");
        const string st = "---\n";
        // A text that does not open with the marker gets -1 and is rejected with the same message
        // as an unclosed header.
        var fine = testo.StartsWith(st, StringComparison.Ordinal) ? testo.IndexOf("\n---\n", 4, StringComparison.Ordinal) : -1;
        if (fine < 0) throw new InvalidOperationException("Intestazione skill ECC incompleta: " + nome);
        return new Skill(nome, Versione, descrizione, Origine, strumenti,
            ["Metodo generale: non concede permessi e non sostituisce le prove native.",
             "Nessuna promozione automatica di deduzioni o dati di commessa a conoscenza generale."],
            testo[(fine + 5)..].Trim());
    }

    /// <summary>
    /// Each entry lists the tools its skill refers to; a resource problem here throws when the
    /// class is first used.
    /// </summary>
    public static IReadOnlyList<Skill> Schede { get; } =
    [
        Crea("verifica-e-correzione", "Approfondimento mirato quando una verifica fallisce e non è chiaro come correggere o quali prove ripetere. Non caricare preventivamente per il normale lavoro PLC/HMI o per ogni consegna.",
            ["leggi_skill", "leggi_ciclo_verifica", "verifica_consegna_engineering"]),
        Crea("apprendimento-verificato", "Riutilizzare e registrare lezioni da errore, correzione e prova, mantenendo condizioni, versione e separazione delle commesse.",
            ["leggi_correzioni_locali", "leggi_prove_correzione", "registra_correzione_verificata", "registra_esito_lezione"]),
        Crea("valutazione-agente", "Confrontare metodi, modelli o revisioni su casi riproducibili: criteri indipendenti, regressioni, esiti mancanti, tempo e consumo misurato.",
            ["leggi_skill", "leggi_file", "salva_artefatto"])
    ];
}
