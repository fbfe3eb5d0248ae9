/*
 * Stores each skill as a folder under the data root, holding a SKILL.md with a colon-separated
 * header between two dashed lines and a free body, plus a versioni subfolder of earlier copies
 * named by version. Every lookup by name turns the name into a path through Pulisci, so an invalid
 * name throws before any disk access. Installa archives the previous copy when versions differ,
 * and Ripristina reuses it. Scrivi and Leggi are the two halves of one file format and must stay
 * in step.
 */
using System.Text;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Le skill, su <c>skill/&lt;nome&gt;/</c>. Una cartella, e dentro il suo copione: <c>SKILL.md</c> col nome,
/// la <b>versione</b>, la descrizione, i limiti e — sotto il separatore — le istruzioni.
///
/// Il canone dice le skill come file di istruzioni, e quella forma sta già nella cartella: Claude Code, Codex e
/// opencode leggono tutti una cartella <c>skill/</c> col suo <c>SKILL.md</c>. Tenerle così significa che il
/// repertorio dell'utente lavora anche fuori da Zalvoro — e significa che quel che Zalvoro provò e cristallizzò
/// "si aggiorna o ripristina" (prompt: gestione skill, evoluzione e storico) è un testo qualsiasi, senza un
/// formato nostro da ricostruire.
///
/// Lo storico sta dentro la cartella della skill, in <c>versioni/</c>: una skill è questi file, e spostarla è
/// una copia di una cartella.
/// </summary>
public sealed class ArchivioSkill : IArchivioSkill
{
    public ArchivioSkill(string radiceDati)
    {
        // The folder need not exist: Catalogo treats its absence as an empty library, and Installa
        // creates it.
        Percorso = Path.Combine(radiceDati, "skill");
    }

    public string Percorso { get; }

    private string CartellaDi(string nome) => Path.Combine(Percorso, Pulisci(nome));
    private string FileCorrente(string nome) => Path.Combine(CartellaDi(nome), "SKILL.md");
    private string CartellaStorico(string nome) => Path.Combine(CartellaDi(nome), "versioni");

    /// <summary>
    /// Prima di usare il nome in un percorso. Un nome può arrivare da un messaggio ("Crea una skill chiamata
    /// '../../CLAUDE'") o da un paio di pensieri dell'agente, ed è input non fidato: senza questo controllo
    /// sarebbe un traversal — in scrittura, su un file con estensione fissa — oltre che un crash.
    /// </summary>
    private static string Pulisci(string nome)
    {
        var pulito = nome.Trim();
        // Trimming first means a padded "..", or a blank name that would resolve to the skill root
        // itself, is caught too.
        if (pulito.Length == 0 || pulito is "." or "..")
        {
            throw new ArgumentException($"Nome di skill non valido: «{nome}».");
        }

        // Any ".." substring is refused, not only a whole segment, so "a..b" is invalid as well.
        if (pulito.Contains('/') || pulito.Contains(Path.DirectorySeparatorChar) ||
            pulito.Contains(Path.AltDirectorySeparatorChar) || pulito.Contains(".."))
        {
            throw new ArgumentException(
                $"Nome di skill non valido: «{nome}». Un nome di skill è un nome, non un percorso.");
        }

        // The forbidden set depends on the platform, so a name accepted on one system may throw on
        // another.
        foreach (var carattere in Path.GetInvalidFileNameChars())
        {
            if (pulito.Contains(carattere))
            {
                throw new ArgumentException($"Nome di skill non valido: «{nome}» contiene «{carattere}».");
            }
        }

        return pulito;
    }

    /// <summary>
    /// I copioni, e solo il copione prima della cresta: nome, versione, descrizione, limiti. Le istruzioni
    /// vere e proprie si caricano con <see cref="Apri"/>, quando la skill viene scelta — un copione è
    /// istruzioni in ogni skill ricca, e portarle tutte nel catalogo, cioè in ogni messaggio, sarebbe il
    /// buttar via il motivo della cresta.
    /// </summary>
    public IReadOnlyList<Skill> Catalogo()
    {
        if (!Directory.Exists(Percorso))
        {
            return [];
        }

        var lista = new List<Skill>();
        // Folders without SKILL.md, or whose file Leggi rejects, are left out silently.
        foreach (var dir in Directory.GetDirectories(Percorso).Order())
        {
            var file = Path.Combine(dir, "SKILL.md");
            if (!File.Exists(file))
            {
                continue;
            }

            var caricata = Leggi(file);
            // Corpo vuoto nelle intestazioni: le istruzioni arrivano dopo, con Apri.
            if (caricata is { } s)
            {
                lista.Add(s with { Corpo = "" });
            }
        }

        return lista;
    }

    public Skill? Apri(string nome)
    {
        var file = FileCorrente(nome);

        return !File.Exists(file) ? null : Leggi(file);
    }

    internal bool EsisteFileCorrente(string nome) => File.Exists(FileCorrente(nome));

    public Skill Installa(Skill s)
    {
        // Senza versione una skill non si può aggiornare né ripristinare. E senza descrizione
        // è invisibile: la riga di descrizione è l'unica cosa che l'agente vede prima di aprirla.
        if (string.IsNullOrWhiteSpace(s.Versione))
        {
            throw new ArgumentException("Una skill senza versione non si può né aggiornare né ripristinare.");
        }

        if (string.IsNullOrWhiteSpace(s.Descrizione))
        {
            throw new ArgumentException(
                "Una skill senza descrizione non è scegliibile: la riga di descrizione è l'unica cosa che " +
                "l'agente vede prima di aprirla.");
        }

        Directory.CreateDirectory(CartellaDi(s.Nome));
        Directory.CreateDirectory(CartellaStorico(s.Nome));

        // Se esiste una versione diversa, quella precedente non si perde: va nello storico prima di
        // sovrascrivere.
        var attuale = Apri(s.Nome);
        // The same version overwrites the current file without archiving. The old version string
        // goes through Pulisci to become a file name, so a version containing a path separator
        // throws here, after the folders already exist.
        if (attuale is not null && attuale.Versione != s.Versione)
        {
            File.WriteAllText(
                Path.Combine(CartellaStorico(s.Nome), Pulisci(attuale.Versione) + ".md"), Scrivi(attuale));
        }

        File.WriteAllText(FileCorrente(s.Nome), Scrivi(s));

        return s;
    }

    public IReadOnlyList<Skill> Versioni(string nome)
    {
        var lista = new List<Skill>();
        var attuale = Apri(nome);
        if (attuale is not null)
        {
            // The current copy always comes first, so a first match prefers it over an archived
            // file with the same version.
            lista.Add(attuale);
        }

        var storico = CartellaStorico(nome);
        // String order, not numeric: archive files 1.0.md, 2.0.md and 10.0.md come back as 2.0,
        // 10.0, 1.0.
        if (Directory.Exists(storico))
        {
            // Lo storico in ordine alfabetico decrescente dei nomi di file.
            foreach (var @file in Directory.GetFiles(storico, "*.md").OrderDescending())
            {
                var versione = Leggi(@file);

                if (versione is not null)
                {
                    lista.Add(versione);
                }
            }
        }

        return lista;
    }

    /// <summary>
    /// Ritira una skill: la copia corrente passa nello storico (versioni/) e lascia il catalogo, ma
    /// resta leggibile fra le versioni. Falso se non c'era una copia corrente da ritirare.
    /// </summary>
    public bool Ritira(string nome)
    {
        var attuale = Apri(nome);
        if (attuale is null)
        {
            return false;
        }

        Directory.CreateDirectory(CartellaStorico(nome));
        var versione = string.IsNullOrWhiteSpace(attuale.Versione) ? "ritirata" : attuale.Versione;
        File.WriteAllText(Path.Combine(CartellaStorico(nome), Pulisci(versione) + ".md"), Scrivi(attuale));
        File.Delete(FileCorrente(nome));

        return true;
    }

    public Skill? Ripristina(string nome, string versione)
    {
        // Asking for the current version finds it first and reinstalls it unchanged; null means no
        // copy has that version.
        var scelta = Versioni(nome).FirstOrDefault(v => v.Versione == versione);
        if (scelta is null)
        {
            return null;
        }

        // Ripristinare passa da Installa: la versione attuale, se diversa, va nello storico prima di
        // essere sostituita.
        Installa(scelta with
        {
            Versione = versione,
        });

        // The chosen archive file stays in versioni, so it now exists both as current and in the
        // history.
        return scelta;
    }

    private static string Scrivi(Skill s)
    {
        var sb = new StringBuilder();
        sb.AppendLine("---");
        sb.AppendLine($"nome: {s.Nome}");
        sb.AppendLine($"versione: {s.Versione}");
        sb.AppendLine($"descrizione: {s.Descrizione}");
        sb.AppendLine($"responsabile: {s.Responsabile}");
        // Elenco splits on the bare character, so an item that itself contains a comma or a bar
        // comes back as two items.
        sb.AppendLine($"strumenti: {string.Join(", ", s.StrumentiRichiesti)}");
        sb.AppendLine($"limiti: {string.Join(" | ", s.Limiti)}");
        sb.AppendLine("---");
        sb.AppendLine();
        sb.Append(s.Corpo);

        return sb.ToString();
    }

    private static Skill? Leggi(string file)
    {
        var righe = File.ReadAllLines(file);

        if (righe.Length < 3 || righe[0].Trim() != "---")
        {
            return null;
        }

        var campi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var i = 1;
        // If no closing "---" exists, i ends at righe.Length and the body is empty.
        for (; i < righe.Length && righe[i].Trim() != "---"; i++)
        {
            // Splitting at the first colon keeps later colons in the value, so "descrizione: a: b"
            // reads as "a: b". Lines with no colon, or starting with one, are ignored, and a
            // repeated key keeps its last value.
            var separatore = righe[i].IndexOf(':');

            if (separatore > 0)
            {
                campi[righe[i][..separatore].Trim()] = righe[i][(separatore + 1)..].Trim();
            }
        }

        // In a file written by Scrivi, the blank line after the closing dashes becomes a leading
        // "\n" that TrimStart removes, along with any blank lines the body itself starts with.
        // Lines are rejoined with "\n", and a trailing newline is lost.
        var corpo = i + 1 < righe.Length ? string.Join("\n", righe.Skip(i + 1)).TrimStart('\n') : "";

        var nome = campi.GetValueOrDefault("nome", "");

        // Only a missing nome rejects the file; missing fields become empty strings.
        if (nome.Length == 0)
        {
            return null;
        }

        return new Skill(nome, campi.GetValueOrDefault("versione", ""), campi.GetValueOrDefault("descrizione", ""), campi.GetValueOrDefault("responsabile", ""), Elenco(campi.GetValueOrDefault("strumenti", ""), ','), Elenco(campi.GetValueOrDefault("limiti", ""), '|'), corpo);
    }

    /// <summary>
    /// An empty header value gives an empty list, not one empty item.
    /// </summary>
    private static IReadOnlyList<string> Elenco(string s, char sep) =>
        s.Split(sep, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
