/*
 * Reads SimaticML exports holding a single block, and plans and checks edits to the start values
 * of a global DB. Leggi loads the XML, and Oggetto picks the one SW.* element. HashContratto
 * fingerprints just that element, so the hash covers the block and nothing else in the document.
 * Membri indexes the DB members by slash-joined path, and Proponi edits a deep copy through that
 * index. Cambi reads a saved plan back into path/value pairs, and VerificaProposta rechecks the
 * plan against the live export, replays it, and accepts a proposal only when its hash equals the
 * replayed result.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
namespace Zalvoro.V2.Formati;

public static class ContrattoDatiTia
{
    public static XDocument Leggi(string path)
    {
        // DTDs are refused and no resolver is set, so external entities are not fetched; a
        // document over 33,554,432 characters makes the reader throw.
        XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 33_554_432 };
        using XmlReader reader = XmlReader.Create(path, settings);
        return XDocument.Load(reader);
    }
    public static string HashFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using SHA256 sha = SHA256.Create();
        // SHA-256 of the raw file bytes as lowercase hex; unlike HashContratto it changes with any
        // byte of the file, formatting included.
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }
    public static XElement Oggetto(XDocument doc)
    {
        // The name is compared with no namespace, so the root must be an unqualified Document
        // element.
        if (doc.Root is null || doc.Root.Name != "Document") throw new InvalidOperationException("Export SimaticML non valido.");
        // Exactly one SW.* child is accepted; an export with zero or several such children is
        // rejected rather than having one chosen.
        XElement[] oggetti = doc.Root.Elements().Where(x => x.Name.LocalName.StartsWith("SW.", StringComparison.Ordinal)).ToArray();
        if (oggetti.Length != 1) throw new InvalidOperationException("Atteso un solo oggetto nell'export.");
        return oggetti[0];
    }
    public static string HashContratto(string path)
    {
        return HashContratto(Leggi(path));
    }
    public static string HashContratto(XDocument doc)
    {
        using SHA256 sha = SHA256.Create();
        // Only the object element is hashed, serialized without indentation, so content elsewhere
        // in the document does not affect it, while any edit inside the block, even one start
        // value, does.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(Oggetto(doc).ToString(SaveOptions.DisableFormatting)))).ToLowerInvariant();
    }
    public static Dictionary<string, XElement> Membri(XDocument doc)
    {
        XElement obj = Oggetto(doc);
        if (obj.Name != "SW.Blocks.GlobalDB") throw new InvalidOperationException("Piano ammesso soltanto per GlobalDB; InstanceDB e UDT esistenti richiedono una migrazione distinta.");
        XElement? attributi = obj.Element("AttributeList");
        if (attributi?.Element("ProgrammingLanguage")?.Value != "DB" || attributi.Element("MemoryLayout")?.Value is not ("Optimized" or "Standard")) throw new InvalidOperationException("Contratto GlobalDB incompleto: linguaggio o layout non riconosciuto.");
        // SingleOrDefault throws if Interface has more than one child element, so only a lone
        // Sections child gets through.
        XElement? sezioni = attributi.Element("Interface")?.Elements().SingleOrDefault();
        if (sezioni is null || sezioni.Name.LocalName != "Sections") throw new InvalidOperationException("Interfaccia DB assente.");
        Dictionary<string, XElement> membri = new(StringComparer.Ordinal);
        foreach (XElement campo in sezioni.Descendants().Where(x => x.Name.LocalName == "Member"))
        {
            // Builds the path from the outermost Section down to this Member: Section Static,
            // Member Motore, Member Velocita give the parts Static, Motore, Velocita, joined below
            // as Static/Motore/Velocita.
            string[] parti = [.. campo.AncestorsAndSelf().TakeWhile(x => x != sezioni).Reverse().Where(x => x.Name.LocalName is "Member" or "Section").Select(x => (string?)x.Attribute("Name") ?? "")];
            // An empty name or one containing '/' could let two different members produce the same
            // key, so both are refused.
            if (parti.Any(x => x.Length == 0 || x.Contains('/'))) throw new InvalidOperationException("Percorso membro ambiguo o vuoto.");
            string percorso = string.Join("/", parti);
            if (membri.ContainsKey(percorso)) throw new InvalidOperationException("Membro duplicato: " + percorso);
            membri.Add(percorso, campo);
        }
        if (membri.Count == 0) throw new InvalidOperationException("DB senza membri verificabili.");
        return membri;
    }
    public static XDocument Proponi(XDocument originale, IDictionary<string, string> modifiche)
    {
        if (modifiche is null || modifiche.Count == 0) throw new InvalidOperationException("Specificare almeno un valore iniziale da modificare.");
        // Works on a deep copy so the caller's document is untouched, and resolves members in the
        // copy so the edits land there.
        XDocument risultato = new(originale);
        Dictionary<string, XElement> membri = Membri(risultato);
        foreach (KeyValuePair<string, string> modifica in modifiche)
        {
            if (!membri.TryGetValue(modifica.Key, out XElement? campo)) throw new InvalidOperationException("Membro inesistente: " + modifica.Key);
            // The type must be one of the listed scalars, matched ignoring case, so String[80]
            // passes but an array or UDT type does not. Every enclosing Member must also be a
            // Struct, which excludes members nested in arrays or instances.
            if (!Regex.IsMatch((string?)campo.Attribute("Datatype") ?? "", @"^(Bool|SInt|USInt|Int|UInt|DInt|UDInt|LInt|ULInt|Byte|Word|DWord|LWord|Real|LReal|Time|LTime|Date|Time_Of_Day|TOD|DT|DTL|Char|WChar|String(?:\[\d+\])?|WString(?:\[\d+\])?)$", RegexOptions.IgnoreCase) || campo.Ancestors().Where(x => x.Name.LocalName == "Member").Any(x => !string.Equals((string?)x.Attribute("Datatype"), "Struct", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Modifica ammessa soltanto per un membro scalare autonomo o in Struct, non UDT, array o istanze: " + modifica.Key);
            // Values must be non-blank text of at most 8192 characters with no CR, LF or NUL.
            if (string.IsNullOrWhiteSpace(modifica.Value) || modifica.Value.Length > 8192 || modifica.Value.IndexOfAny(['\r', '\n', '\0']) >= 0) throw new InvalidOperationException("Valore iniziale vuoto o non valido: " + modifica.Key);
            XElement[] starts = campo.Elements().Where(x => x.Name.LocalName == "StartValue").ToArray();
            // Only a plain-text StartValue can be overwritten; more than one, or one with child
            // elements or attributes, is refused.
            if (starts.Length > 1 || starts.Any(x => x.HasElements || x.HasAttributes)) throw new InvalidOperationException("StartValue non scalare: " + modifica.Key);
            // A missing StartValue is created in the member's own namespace so it matches its
            // sibling elements.
            if (starts.Length == 1) starts[0].Value = modifica.Value; else campo.Add(new XElement(campo.Name.Namespace + "StartValue", modifica.Value));
        }
        // If every requested value equals the current one, the block hash is unchanged and the
        // plan is rejected as a no-op.
        if (HashContratto(originale) == HashContratto(risultato)) throw new InvalidOperationException("Il piano non cambia alcun valore iniziale.");
        return risultato;
    }
    public static Dictionary<string, string> Cambi(XDocument piano)
    {
        if (piano.Root?.Name != "PianoImportDati" || (string?)piano.Root.Attribute("versione") != "1") throw new InvalidOperationException("Piano DB non riconosciuto.");
        Dictionary<string, string> cambi = new(StringComparer.Ordinal);
        // A missing Modifiche section yields an empty map, which Proponi refuses; a missing
        // percorso becomes an empty key that no member path can match.
        foreach (XElement membro in piano.Root.Element("Modifiche")?.Elements("Membro") ?? Enumerable.Empty<XElement>())
        {
            string percorso = (string?)membro.Attribute("percorso") ?? "";
            if (cambi.ContainsKey(percorso)) throw new InvalidOperationException("Membro ripetuto nel piano.");
            cambi.Add(percorso, membro.Element("Dopo")?.Value ?? "");
        }
        return cambi;
    }
    public static void VerificaProposta(XDocument originale, XDocument proposta, XDocument piano)
    {
        // The plan's hashPrima must equal the hash of the current block, so a plan made against an
        // earlier export is refused before any other check.
        if (HashContratto(originale) != (string?)piano.Root!.Attribute("hashPrima")) throw new InvalidOperationException("Il DB e' cambiato dopo il piano: acquisire un nuovo piano, nessuna scrittura eseguita.");
        Dictionary<string, XElement> membri = Membri(originale);
        foreach (XElement cambio in piano.Root.Element("Modifiche")!.Elements("Membro"))
        {
            if (!membri.TryGetValue((string?)cambio.Attribute("percorso") ?? "", out XElement? membro)) throw new InvalidOperationException("Membro del piano non presente nel contratto vivo.");
            XElement? prima = membro.Elements().SingleOrDefault(x => x.Name.LocalName == "StartValue");
            // Each planned entry must still describe the live member: same Datatype, same presence
            // of a StartValue, and same previous text, where an absent StartValue counts as empty.
            if ((string?)cambio.Attribute("tipo") != (string?)membro.Attribute("Datatype") || (string?)cambio.Attribute("primaPresente") != (prima is not null ? "true" : "false") || cambio.Element("Prima")?.Value != (prima?.Value ?? "")) throw new InvalidOperationException("Il piano descrive un valore precedente o un tipo diverso dal contratto vivo.");
        }
        // Replaying the plan on the original and comparing hashes means the proposal may differ
        // from the original only by exactly the planned start values; any other change inside the
        // block fails.
        if (HashContratto(Proponi(originale, Cambi(piano))) != HashContratto(proposta)) throw new InvalidOperationException("La proposta cambia schema, numero, layout, ritenzione o dati non pianificati. Import rifiutato.");
    }
}
