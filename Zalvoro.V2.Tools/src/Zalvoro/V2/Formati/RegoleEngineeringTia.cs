/*
 * Checks and normalizes the inputs for a new managed TIA project folder and builds that folder's
 * path. Nome, Operazione and Impronta each throw InvalidOperationException on the first broken
 * rule and otherwise return the value, with the last two in a canonical form. Destinazione runs
 * the name and GUID checks, rejects an unusable root, composes "Nuovo_<nome>_<op>" and has
 * SenzaLink refuse any path that crosses a reparse point.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Formati;

public static class RegoleEngineeringTia
{
    public static string Nome(string nome)
    {
        // The name needs 1 to 50 characters, starting with a letter or underscore. \z stops a
        // trailing newline from passing, a trailing space is refused, and reserved device names
        // such as "con" or "LPT3" are refused in any case, while "CON1" passes.
        if (nome == null || !Regex.IsMatch(nome, "^[A-Za-z_][A-Za-z0-9 _-]{0,49}\\z") || nome.EndsWith(" ", StringComparison.Ordinal) ||
            Regex.IsMatch(nome, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase))
            throw new InvalidOperationException("Nome non valido: usa da 1 a 50 lettere ASCII, cifre, spazi interni, trattini o underscore; inizia con lettera o underscore.");
        return nome;
    }

    public static string Operazione(string operazione)
    {
        // Both the 32-digit and the hyphenated GUID forms are accepted, but the all-zero GUID is
        // not. The result is always the 32-digit form, so both spellings of one GUID name the same
        // folder.
        if ((!Guid.TryParseExact(operazione, "N", out Guid g) && !Guid.TryParseExact(operazione, "D", out g)) || g == Guid.Empty)
            throw new InvalidOperationException("id_operazione deve essere un GUID non vuoto. Conservalo per il riscontro: non cambiare GUID per ripetere una scrittura dall'esito incerto.");
        return g.ToString("N");
    }

    public static string Impronta(string impronta)
    {
        if (impronta == null || !Regex.IsMatch(impronta, "^[0-9a-fA-F]{64}\\z"))
            throw new InvalidOperationException("impronta_hardware deve essere lo SHA-256 restituito da tia_stato_engineering sulla revisione corrente.");
        // Lowercasing lets fingerprints given in either case compare equal.
        return impronta.ToLowerInvariant();
    }

    public static string Destinazione(string radice, string nome, string operazione)
    {
        // Nome is called only for its check, while the GUID is taken in its normalized form.
        Nome(nome); string op = Operazione(operazione);
        if (string.IsNullOrWhiteSpace(radice) || !Path.IsPathRooted(radice))
            throw new InvalidOperationException("Radice gestita dei progetti TIA non configurata.");
        string root = Path.GetFullPath(radice).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // With trailing separators trimmed, "C:\" becomes "C:" and fails both the length test and
        // the comparison with its own path root.
        if (root.Length < 4 || string.Equals(root, Path.GetPathRoot(root)!.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("La radice gestita non può essere la radice del disco.");
        SenzaLink(root);
        string dest = Path.Combine(root, "Nuovo_" + nome + "_" + op);
        if (dest.Length > 210)
            throw new InvalidOperationException("Percorso del progetto TIA troppo lungo: scegli un nome più breve o una radice gestita più corta.");
        // The destination is checked again, because it may already exist as a link. The upward
        // walk also rechecks the root's ancestors.
        SenzaLink(dest);
        return dest;
    }

    public static void SenzaLink(string percorso)
    {
        // Walks from the path up to the drive root. Levels that do not exist yet are skipped, so a
        // new destination passes when none of its existing ancestors is a reparse point.
        var d = new DirectoryInfo(Path.GetFullPath(percorso));
        while (d != null)
        {
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Percorso engineering attraverso un collegamento: " + d.FullName);
            d = d.Parent;
        }
    }
}
