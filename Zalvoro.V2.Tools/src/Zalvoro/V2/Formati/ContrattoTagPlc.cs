/*
 * Validates and applies a plan of PLC tag creations and renames to a tag inventory, and
 * fingerprints tag sets. Proponi copies the inventory and checks each Modifica in order against
 * the names already taken. For a new tag it turns type and address into a bit interval through
 * TipoCanonico, IndirizzoCanonico and Intervallo, then rules out overlaps with every tag in the
 * result so far. Fotografia renders tags as XML in a fixed order and Impronta hashes that, so the
 * same set of tags gives the same hash whatever order it arrives in.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
namespace Zalvoro.V2.Formati;

public static class ContrattoTagPlc
{
    /// <summary>
    /// Bit width of each supported type; the keys are also the only types TipoCanonico accepts, in
    /// the spelling it returns.
    /// </summary>
    private static readonly Dictionary<string,int> Larghezze = new(StringComparer.OrdinalIgnoreCase) { ["Bool"] = 1, ["Byte"] = 8, ["SInt"] = 8, ["USInt"] = 8, ["Char"] = 8, ["Word"] = 16, ["Int"] = 16, ["UInt"] = 16, ["WChar"] = 16, ["DWord"] = 32, ["DInt"] = 32, ["UDInt"] = 32, ["Real"] = 32, ["LWord"] = 64, ["LInt"] = 64, ["ULInt"] = 64, ["LReal"] = 64 };
    /// <summary>
    /// Copia duplicates both dictionaries, so editing a copy's comments or attributes leaves the
    /// inventory tag untouched.
    /// </summary>
    public sealed class Tag { public string Tabella = "", Nome = "", Tipo = "", Indirizzo = ""; public SortedDictionary<string, string> Commenti = new(StringComparer.Ordinal), Attributi = new(StringComparer.Ordinal); public Tag Copia() { return new Tag { Tabella = Tabella, Nome = Nome, Tipo = Tipo, Indirizzo = Indirizzo, Commenti = new SortedDictionary<string, string>(Commenti, StringComparer.Ordinal), Attributi = new SortedDictionary<string, string>(Attributi, StringComparer.Ordinal) }; } }
    /// <summary>
    /// Azione must be crea or rinomina; a null Commento means no comment, and then Lingua must be
    /// empty.
    /// </summary>
    public sealed class Modifica { public string Azione = "", Tabella = "", Nome = "", NuovoNome = "", Tipo = "", Indirizzo = "", Lingua = ""; public string? Commento; }
    public static IReadOnlyList<Tag> Proponi(IEnumerable<Tag> inventario, IEnumerable<Modifica> proposte, IEnumerable<string> tabelle, IEnumerable<string> nomiRiservati)
    {
        List<Tag> tags = inventario.ToList();
        // Edits go to copies, so the caller's inventory tags are not changed even when a later
        // request throws.
        List<Tag> risultato = tags.Select(t => t.Copia()).ToList();
        List<Modifica> richieste = proposte.ToList();
        if (richieste.Count == 0 || richieste.Count > 500) throw new InvalidOperationException("Il piano tag richiede da 1 a 500 modifiche esplicite.");
        HashSet<string> esistenti = new(tabelle, StringComparer.Ordinal);
        // Case-insensitive set of names in use, seeded with the reserved names. It only grows, so
        // later requests see names taken by earlier ones, and a name freed by a rename cannot be
        // reused in the same plan.
        HashSet<string> nomi = new(tags.Select(t => t.Nome).Concat(nomiRiservati), StringComparer.OrdinalIgnoreCase);
        // Duplicates are checked across all tables ignoring case, so Motore in one table and
        // MOTORE in another stop the whole plan.
        if (tags.Select(t => t.Nome).Distinct(StringComparer.OrdinalIgnoreCase).Count() != tags.Count) throw new InvalidOperationException("Inventario con nomi PLC duplicati: nessuna scelta implicita.");
        HashSet<string> haModificato = new(StringComparer.OrdinalIgnoreCase);
        foreach (Modifica m in richieste)
        {
            if (!esistenti.Contains(m.Tabella)) throw new InvalidOperationException("Tabella PLC inesistente o percorso non esatto: " + m.Tabella);
            // Each original name may appear in only one request, compared ignoring case.
            if (!haModificato.Add(m.Nome)) throw new InvalidOperationException("Piu' modifiche sullo stesso simbolo: " + m.Nome);
            if (m.Commento is not null && (m.Commento.Length > 2000 || string.IsNullOrWhiteSpace(m.Lingua))) throw new InvalidOperationException("Il commento richiede lingua esplicita e al massimo 2000 caratteri.");
            if (m.Commento is null && m.Lingua.Length > 0) throw new InvalidOperationException("Lingua senza commento.");
            // The language must be a known culture name; an empty name maps to the invariant
            // culture, whose Name is empty, and is refused like an unknown one.
            if (m.Commento is not null) { try { if (CultureInfo.GetCultureInfo(m.Lingua).Name.Length == 0) throw new ArgumentException(); } catch (CultureNotFoundException) { throw new InvalidOperationException("Lingua del commento non valida: " + m.Lingua); } catch (ArgumentException) { throw new InvalidOperationException("Lingua del commento non valida: " + m.Lingua); } }
            if (m.Azione == "rinomina")
            {
                if (m.Tipo.Length > 0 || m.Indirizzo.Length > 0) throw new InvalidOperationException("La rinomina non accetta tipo o indirizzo: nessun remap implicito.");
                // The original tag is matched by exact table and case-sensitive name in the
                // working copy.
                Tag? tag = risultato.SingleOrDefault(t => t.Tabella == m.Tabella && t.Nome == m.Nome);
                if (tag is null) throw new InvalidOperationException("Simbolo originale non trovato nella tabella esatta: " + m.Nome);
                // A tag whose IsSafety attribute is True, in any case, cannot be renamed.
                if (tag.Attributi.TryGetValue("IsSafety", out string? safety) && string.Equals(safety, "True", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Tag safety: modifica rifiutata.");
                NomeValido(m.NuovoNome);
                if (nomi.Contains(m.NuovoNome)) throw new InvalidOperationException("Nome PLC gia' occupato: " + m.NuovoNome);
                // Only the name changes: type, address and other attributes stay as they were, and
                // a given comment replaces any existing one in the same language.
                nomi.Add(m.NuovoNome); tag.Nome = m.NuovoNome;
                if (m.Commento is not null) tag.Commenti[m.Lingua] = m.Commento;
            }
            else if (m.Azione == "crea")
            {
                NomeValido(m.Nome);
                if (m.NuovoNome.Length > 0) throw new InvalidOperationException("Un tag nuovo non accetta nuovo_nome.");
                // Add both checks and reserves the name in one step.
                if (!nomi.Add(m.Nome)) throw new InvalidOperationException("Nome PLC gia' occupato: " + m.Nome);
                if (string.IsNullOrWhiteSpace(m.Commento)) throw new InvalidOperationException("Un tag nuovo richiede un commento descrittivo e la lingua.");
                Tag nuovo = new() { Tabella = m.Tabella, Nome = m.Nome, Tipo = TipoCanonico(m.Tipo), Indirizzo = IndirizzoCanonico(m.Indirizzo) };
                // An Int at %MW10 gives bits 80 to 96, with the end exclusive.
                IntervalloIndirizzo intervallo = Intervallo(nuovo.Tipo, nuovo.Indirizzo);
                foreach (Tag esistente in risultato)
                {
                    IntervalloIndirizzo altro;
                    // Every tag in the result, including ones created earlier in this plan, must
                    // have a type and address Intervallo understands; a single unsupported one,
                    // such as a type missing from Larghezze, blocks every creation.
                    try { altro = Intervallo(esistente.Tipo, esistente.Indirizzo); }
                    catch (InvalidOperationException) { throw new InvalidOperationException("Indirizzo/tipo esistente non confrontabile: " + esistente.Nome + ". Non creo un alias non verificabile."); }
                    // Half-open intervals overlap when each starts before the other ends: %MW10
                    // (80-96) and a Bool at %M11.3 (91-92) clash, while %MW10 and %MW12 (96-112)
                    // do not. Tags in different areas never clash.
                    if (intervallo.Area == altro.Area && intervallo.Primo < altro.Fine && altro.Primo < intervallo.Fine) throw new InvalidOperationException("L'indirizzo nuovo si sovrappone a " + esistente.Nome + " (" + esistente.Indirizzo + "). Nessun alias o remap implicito.");
                }
                nuovo.Commenti.Add(m.Lingua, m.Commento); risultato.Add(nuovo);
            }
            else throw new InvalidOperationException("Azione tag non ammessa: usa crea oppure rinomina.");
        }
        return risultato;
    }
    /// <summary>
    /// One letter or underscore, then up to 126 letters, digits or underscores, so 1 to 127
    /// characters in all.
    /// </summary>
    private static void NomeValido(string nome) { if (!Regex.IsMatch(nome ?? "", "^[A-Za-z_][A-Za-z0-9_]{0,126}$", RegexOptions.CultureInvariant)) throw new InvalidOperationException("Nome simbolico PLC non valido: usa un identificatore di 1-127 caratteri senza spazi."); }
    /// <summary>
    /// Tags are sorted by table then name, and comments and attributes are already sorted by key,
    /// so the XML depends only on tag contents and not on input order.
    /// </summary>
    public static XElement Fotografia(IEnumerable<Tag> tags) { return new XElement("tag_plc", tags.OrderBy(t => t.Tabella, StringComparer.Ordinal).ThenBy(t => t.Nome, StringComparer.Ordinal).Select(t => new XElement("tag", new XAttribute("tabella", t.Tabella), new XAttribute("nome", t.Nome), new XAttribute("tipo", t.Tipo), new XAttribute("indirizzo", t.Indirizzo), t.Commenti.Select(c => new XElement("commento", new XAttribute("lingua", c.Key), c.Value)), t.Attributi.Select(a => new XElement("attributo", new XAttribute("nome", a.Key), a.Value))))); }
    public static string Impronta(IEnumerable<Tag> tags) { return Hash(Fotografia(tags).ToString(SaveOptions.DisableFormatting)); }
    public static string Hash(string testo) { using (SHA256 hash = SHA256.Create()) { return Convert.ToHexString(hash.ComputeHash(Encoding.UTF8.GetBytes(testo))).ToLowerInvariant(); } }
    public static string TipoCanonico(string tipo)
    {
        // Returns the table's own spelling, so dint becomes DInt.
        string? canonico = Larghezze.Keys.SingleOrDefault(k => string.Equals(k, tipo, StringComparison.OrdinalIgnoreCase));
        return canonico ?? throw new InvalidOperationException("Tipo tag non supportato per creazione: " + tipo + ". Nessuna conversione implicita.");
    }
    public static string IndirizzoCanonico(string indirizzo)
    {
        // Accepts an optional %, area I, Q or M, then either a width letter and byte (MW10) or
        // byte.bit with bit 0 to 7 (I3.7), in any case.
        Match m = Regex.Match(indirizzo ?? "", @"^%?(?<area>[IQM])(?:(?<amp>[BWDL])(?<byte>\d+)|(?<bitbyte>\d+)\.(?<bit>[0-7]))$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!m.Success) throw new InvalidOperationException("Indirizzo tag non supportato: serve %I/%Q/%M, bit .0-.7 oppure B/W/D/L.");
        // The byte is parsed as a number, which drops leading zeros, so mw010 becomes %MW10;
        // values above int.MaxValue are refused.
        long byteIndex = long.Parse(m.Groups[m.Groups["byte"].Success ? "byte" : "bitbyte"].Value, CultureInfo.InvariantCulture);
        if (byteIndex > int.MaxValue) throw new InvalidOperationException("Indirizzo tag fuori intervallo.");
        return "%" + m.Groups["area"].Value.ToUpperInvariant() + (m.Groups["amp"].Success ? m.Groups["amp"].Value.ToUpperInvariant() + byteIndex.ToString(CultureInfo.InvariantCulture) : byteIndex.ToString(CultureInfo.InvariantCulture) + "." + m.Groups["bit"].Value);
    }
    /// <summary>
    /// Primo is the first bit offset in the area, and Fine is the bit just past the end.
    /// </summary>
    private sealed class IntervalloIndirizzo { public string Area = ""; public long Primo, Fine; }
    private static IntervalloIndirizzo Intervallo(string tipo, string indirizzo)
    {
        string canonicoTipo = TipoCanonico(tipo), canonicoIndirizzo = IndirizzoCanonico(indirizzo);
        bool bit = canonicoIndirizzo.IndexOf('.') >= 0;
        // The input is already canonical, so this pattern matches it and the area and width letter
        // are uppercase.
        Match m = Regex.Match(canonicoIndirizzo, @"^%(?<area>[IQM])(?<amp>[BWDL])?(?<byte>\d+)(?:\.(?<bit>[0-7]))?$");
        // Bit addresses are 1 bit wide; B, W, D and L mean 8, 16, 32 and 64 bits.
        int ampiezza = bit ? 1 : m.Groups["amp"].Value == "B" ? 8 : m.Groups["amp"].Value == "W" ? 16 : m.Groups["amp"].Value == "D" ? 32 : 64;
        // A DInt at %MW4 is refused because its 32 bits do not match a 16-bit address.
        if (Larghezze[canonicoTipo] != ampiezza) throw new InvalidOperationException("Tipo e ampiezza indirizzo non corrispondono: " + tipo + " / " + indirizzo);
        // %MD4 gives 4*8 = 32, so a DInt there spans bits 32 to 64; %I3.7 gives 3*8+7 = 31.
        long inizio = long.Parse(m.Groups["byte"].Value, CultureInfo.InvariantCulture) * 8 + (bit ? int.Parse(m.Groups["bit"].Value, CultureInfo.InvariantCulture) : 0);
        return new IntervalloIndirizzo { Area = m.Groups["area"].Value, Primo = inizio, Fine = inizio + ampiezza };
    }
}
