namespace Zalvoro.V2.Core;

/// <summary>
/// Una skill: un metodo che Zalvoro sa di avere.
///
/// La skill e' un testo che Zalvoro legge, non un programma che Zalvoro lancia.
/// </summary>
public sealed record Skill(
    string Nome,
    string Versione,
    string Descrizione,
    string Responsabile,
    IReadOnlyList<string> StrumentiRichiesti,
    IReadOnlyList<string> Limiti,
    string Corpo)
{
    /// <summary>
    /// Una riga per il prompt: il nome, la versione e che cosa fa.
    /// </summary>
    public string Riga => $"{Nome} ({Versione}): {Descrizione}";
}

/// <summary>
/// I nomi dei file di istruzioni e l'avvertenza che accompagna ogni skill.
/// </summary>
public static class Skills
{
    /// <summary>
    /// L'avvertenza che accompagna il testo di una skill: la skill non concede permessi.
    /// </summary>
    public const string Avvertenza =
        "Questa skill spiega un metodo. Non concede nessun permesso: qualunque operazione " +
        "descritta qui dentro passa comunque dalle autorizzazioni di Zalvoro, che vengono " +
        "decise al momento dell'esecuzione e non leggono questo testo.";

    /// <summary>
    /// Un file e' un istruzione se il suo nome, senza distinguere maiuscole e minuscole,
    /// e' uno di questi.
    /// </summary>
    public static readonly string[] NomiDiIstruzione =
    {
        "SKILL.md", "AGENTS.md", "CLAUDE.md", ".cursorrules", "AGENT.md", "copilot-instructions.md"
    };

    /// <summary>Vero se il nome di un file e' uno dei contenitori di istruzioni dell'ecosistema.</summary>
    public static bool SembraUnIstruzione(string nomeFile) =>
        NomiDiIstruzione.Any(n => string.Equals(n, Path.GetFileName(nomeFile), StringComparison.OrdinalIgnoreCase));
}
