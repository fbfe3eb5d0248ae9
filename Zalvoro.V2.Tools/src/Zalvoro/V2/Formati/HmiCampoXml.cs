/*
 * Produces a new copy of a single-screen WinCC export in which one named IOField has its
 * ProcessValue bound directly to a given tag, and leaves the source file untouched. Prepara reads
 * the source twice: once through HmiXml.Leggi for identity and type, and once into an XDocument
 * that keeps its whitespace. It then checks ID uniqueness and TargetID links, finds the field, and
 * either renames the tag in an existing direct tag connection or adds a new ProcessValue property
 * with fresh IDs. Any structure it does not recognise makes it throw instead of guessing. After
 * writing, it re-reads the output and compares its identity with the source before returning
 * hashes of both files.
 */
using System.Globalization;
using System.Numerics;
using System.Xml;
using System.Xml.Linq;
namespace Zalvoro.V2.Formati;
public static class HmiCampoXml
{
    /// <summary>
    /// Result of Prepara: both parsed summaries, the SHA-256 of both files as uppercase hex, the
    /// tag name that was replaced, and whether the binding was added.
    /// </summary>
    public sealed class Esito
    {
        public HmiXml Originale, Proposta;
        /// <summary>
        /// TagPrecedente keeps the old Name text as found, quotes included, and stays empty when
        /// BindingCreato is true.
        /// </summary>
        public string Sha256Originale, Sha256Proposta, TagPrecedente;
        public bool BindingCreato;
    }

    /// <summary>
    /// The field name may contain double quotes but the tag may not, because Quota adds the quotes
    /// itself. The destination must not exist and must differ from the source.
    /// </summary>
    public static Esito Prepara(string origine, string destinazione, string campo, string tag)
    {
        ValidaNome(campo, "campo", false); ValidaNome(tag, "tag HMI");
        // Paths are compared after full resolution and without case, so "a.xml" and "A.XML" in the
        // same folder count as the same file.
        if (string.Equals(Path.GetFullPath(origine), Path.GetFullPath(destinazione), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("La proposta deve essere un nuovo file: l'export originale si conserva.");
        if (File.Exists(destinazione)) throw new InvalidOperationException("La destinazione esiste gia: scegli un nuovo file XML.");
        // The stream stays open with FileShare.Read until the method returns, so other processes
        // can read the source but not write to it while it is checked and hashed.
        using var sorgente = new FileStream(origine, FileMode.Open, FileAccess.Read, FileShare.Read);
        HmiXml originale = HmiXml.Leggi(origine); if (originale.Tipo != "schermata") throw new InvalidOperationException("Serve un export di una sola schermata WinCC classica, non una tabella o connessione.");
        string sha = Hash(origine);
        XDocument doc;
        // DTDs are refused, no resolver is used, and documents over 32 Mi characters fail.
        // Whitespace is preserved so that the saved proposal differs from the source only where
        // the binding changes.
        using (var lettore = XmlReader.Create(sorgente, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32 * 1024 * 1024 })) doc = XDocument.Load(lettore, LoadOptions.PreserveWhitespace);
        if (doc.Root!.Elements("Engineering").Count() > 1 || doc.Root.Elements("DocumentInfo").Count() > 1) throw new InvalidOperationException("Metadati XML duplicati o ambigui.");
        XElement schermo = doc.Root.Element("Hmi.Screen.Screen")!;
        // The ID map is built once here and serves both the link check and the search for the
        // highest ID when new objects are added.
        Dictionary<BigInteger, XElement> ids = LeggiId(doc);
        RichiediId(schermo);
        VerificaLink(doc, ids);
        // Matching uses only the ObjectName text and not the element type, so a same-named object
        // of another type is caught as ambiguous instead of being skipped.
        XElement[] trovati = schermo.Descendants().Where(x => (string?)x.Attribute("CompositionName") == "ScreenItems" && x.Elements("AttributeList").Elements("ObjectName").Any(n => n.Value == campo)).ToArray();
        if (trovati.Length != 1 || trovati[0].Name != "Hmi.Screen.IOField") throw new InvalidOperationException("Il nome deve identificare esattamente un IOField esistente; nessuna scelta implicita fra oggetti o campi omonimi.");
        XElement io = trovati[0]; RichiediId(io);
        if (io.Elements("AttributeList").Count() != 1 || io.Element("AttributeList")!.Elements("ObjectName").Count() != 1) throw new InvalidOperationException("Identita del campo XML ambigua.");
        if (io.Elements("ObjectList").Count() > 1) throw new InvalidOperationException("ObjectList del campo duplicata.");
        // A Tag or ProcessValue link placed directly on the field would compete with the dynamic
        // binding handled below.
        if (io.Elements("LinkList").Count() > 1 || io.Elements("LinkList").Elements().Any(x => x.Name == "Tag" || x.Name == "ProcessValue")) throw new InvalidOperationException("Il campo contiene un collegamento diretto non supportato: serve un export nativo valido, senza aggiungere un secondo binding.");
        XElement? oggetti = io.Element("ObjectList");
        // Properties are collected at any depth, so a ProcessValue nested deeper is still seen and
        // then rejected by the placement check.
        XElement[] proprietà = io.Descendants("Hmi.Screen.Property").ToArray();
        if (proprietà.Any(p => p.Elements("AttributeList").Count() != 1 || p.Element("AttributeList")!.Elements("Name").Count() != 1)) throw new InvalidOperationException("Proprieta del campo senza un nome univoco.");
        XElement[] pv = proprietà.Where(p => p.Element("AttributeList")!.Element("Name")!.Value == "ProcessValue").ToArray();
        // When the field has no ObjectList, oggetti is null and any ProcessValue found has a
        // non-null parent, so it is rejected too.
        if (pv.Length > 1 || pv.Any(p => p.Parent != oggetti || (string?)p.Attribute("CompositionName") != "Properties")) throw new InvalidOperationException("ProcessValue duplicato o fuori dalla composizione supportata del campo.");
        string precedente = ""; bool creato = pv.Length == 0;
        if (!creato)
        {
            XElement proprietaPV = pv[0]; RichiediId(proprietaPV);
            if (proprietaPV.Elements("ObjectList").Count() != 1) throw new InvalidOperationException("Dinamizzazione ProcessValue ambigua.");
            XElement[] dinamiche = proprietaPV.Element("ObjectList")!.Elements().ToArray();
            // Only a single direct tag connection is rewritten, because replacing any other kind
            // of dynamic would drop its logic.
            if (dinamiche.Length != 1 || dinamiche[0].Name != "Hmi.Dynamic.TagConnectionDynamic" || (string?)dinamiche[0].Attribute("CompositionName") != "Dynamic") throw new InvalidOperationException("ProcessValue usa una logica diversa dal collegamento tag diretto: conservarla e modificarla con un percorso qualificato.");
            XElement dynamic = dinamiche[0]; RichiediId(dynamic);
            // Indirect must be present and parse as boolean false; a missing or unparsable flag is
            // treated like an indirect link.
            if (dynamic.Elements("AttributeList").Count() != 1 || dynamic.Element("AttributeList")!.Elements("Indirect").Count() != 1 || !bool.TryParse(dynamic.Element("AttributeList")!.Element("Indirect")!.Value, out bool indiretto) || indiretto) throw new InvalidOperationException("Il collegamento indiretto o non dichiarato non si trasforma automaticamente in diretto.");
            if (dynamic.Elements("LinkList").Count() != 1 || dynamic.Element("LinkList")!.Elements("Tag").Count() != 1) throw new InvalidOperationException("Collegamento tag ProcessValue assente o multiplo.");
            XElement collegamento = dynamic.Element("LinkList")!.Element("Tag")!;
            // The link must be an open link by name whose only child is a non-blank, text-only
            // Name; anything else may hold references that a rename would break.
            if ((string?)collegamento.Attribute("TargetID") != "@OpenLink" || collegamento.Elements("Name").Count() != 1 || collegamento.Elements().Count() != 1 || collegamento.Element("Name")!.HasElements || string.IsNullOrWhiteSpace(collegamento.Element("Name")!.Value)) throw new InvalidOperationException("Il collegamento tag usa riferimenti o selettori non supportati: nessuna logica viene eliminata.");
            precedente = collegamento.Element("Name")!.Value;
            // Example: the tag Motor_1 is written as "Motor_1", quotes included.
            collegamento.Element("Name")!.Value = Quota(tag);
        }
        else
        {
            if (oggetti == null) { oggetti = new XElement("ObjectList"); io.Add(oggetti); }
            // New IDs continue after the highest existing one: with a highest ID of 1F, the
            // property gets 20 and its dynamic gets 21.
            BigInteger next = ids.Count == 0 ? BigInteger.Zero : ids.Keys.Max() + BigInteger.One;
            oggetti.Add(new XElement("Hmi.Screen.Property",
                new XAttribute("ID", Id(next++)), new XAttribute("CompositionName", "Properties"),
                new XElement("AttributeList", new XElement("Name", "ProcessValue")),
                new XElement("ObjectList", new XElement("Hmi.Dynamic.TagConnectionDynamic",
                    new XAttribute("ID", Id(next)), new XAttribute("CompositionName", "Dynamic"),
                    new XElement("AttributeList", new XElement("Indirect", "false")),
                    new XElement("LinkList", new XElement("Tag",
                        new XAttribute("TargetID", "@OpenLink"), new XElement("Name", Quota(tag))))))));
        }
        // Reading the IDs again on the edited document confirms that the new ones collide with
        // nothing and that every TargetID still resolves.
        VerificaLink(doc, LeggiId(doc));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinazione))!);
        // CreateNew fails if a file has appeared at the destination since the earlier check.
        // Disabling formatting writes the preserved whitespace back unchanged, and Flush(true)
        // pushes the bytes to disk before the file is read again.
        using (var scrittura = new FileStream(destinazione, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { doc.Save(scrittura, SaveOptions.DisableFormatting); scrittura.Flush(true); }
        HmiXml controllo = HmiXml.Leggi(destinazione);
        // The proposal must keep the screen's name, number and Engineering version; a change means
        // the edit touched more than the binding.
        if (originale.Nome != controllo.Nome || originale.Numero != controllo.Numero || originale.VersioneEngineering != controllo.VersioneEngineering) throw new InvalidOperationException("Identita della schermata cambiata: proposta non utilizzabile.");
        return new Esito { Originale = originale, Proposta = controllo, Sha256Originale = sha, Sha256Proposta = Hash(destinazione), TagPrecedente = precedente, BindingCreato = creato };
    }

    static string Quota(string tag) => "\"" + tag + "\"";
    /// <summary>
    /// Rejects blank names, names over 255 characters, leading or trailing whitespace and control
    /// characters; quotes are rejected only when senzaVirgolette is true.
    /// </summary>
    static void ValidaNome(string nome, string tipo, bool senzaVirgolette = true)
    { if (string.IsNullOrWhiteSpace(nome) || nome.Length > 255 || nome != nome.Trim() || nome.Any(char.IsControl) || (senzaVirgolette && nome.Contains('"'))) throw new InvalidOperationException("Indica il nome esplicito del " + tipo + ", senza controlli o sintassi XML; il tag si indica senza virgolette esterne."); }
    static void RichiediId(XElement e) { if (e.Attribute("ID") == null) throw new InvalidOperationException("Oggetto XML senza ID: serve l'export nativo completo."); }
    /// <summary>
    /// Accepts 1 to 32 hex digits in either case, so at most 128 bits. The leading "0" stops
    /// BigInteger from reading a high first digit as a sign: "FF" alone would give -1, while "0FF"
    /// gives 255.
    /// </summary>
    static BigInteger NumeroId(string testo)
    { if (string.IsNullOrWhiteSpace(testo) || testo.Length > 32 || testo.Any(c => !Uri.IsHexDigit(c))) throw new InvalidOperationException("ID XML non esadecimale o fuori dal formato supportato."); return BigInteger.Parse("0" + testo, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Writes uppercase hex without padding: 255 formats as "0FF" and is trimmed to "FF", while
    /// zero trims to empty and becomes "0".
    /// </summary>
    static string Id(BigInteger numero) { string t = numero.ToString("X", CultureInfo.InvariantCulture).TrimStart('0'); return t.Length == 0 ? "0" : t; }
    static Dictionary<BigInteger, XElement> LeggiId(XDocument doc)
    {
        var mappa = new Dictionary<BigInteger, XElement>();
        // IDs are keyed by numeric value, so "0A" and "a" count as duplicates; an ID attribute in
        // a namespace is refused, not ignored.
        foreach (XElement e in doc.Root!.DescendantsAndSelf())
            foreach (XAttribute a in e.Attributes().Where(x => x.Name.LocalName == "ID"))
                if (a.Name != "ID" || !mappa.TryAdd(NumeroId(a.Value), e)) throw new InvalidOperationException("ID XML duplicati, ambigui o con namespace non supportato.");
        return mappa;
    }
    static void VerificaLink(XDocument doc, Dictionary<BigInteger, XElement> ids)
    {
        foreach (XAttribute a in doc.Root!.DescendantsAndSelf().Attributes().Where(x => x.Name.LocalName == "TargetID"))
        {
            if (a.Name != "TargetID") throw new InvalidOperationException("TargetID con namespace non supportato.");
            // Open links name their target and have no local ID to resolve.
            if (a.Value == "@OpenLink") continue;
            // Every other TargetID must be "#" followed by hex digits that match an ID in this
            // document.
            if (!a.Value.StartsWith("#", StringComparison.Ordinal) || !ids.ContainsKey(NumeroId(a.Value[1..]))) throw new InvalidOperationException("Riferimento TargetID fuori dallo scope del documento o non risolvibile.");
        }
    }
    /// <summary>
    /// Hashes the raw file bytes, not the parsed XML, and returns uppercase hex.
    /// </summary>
    static string Hash(string path) { using var f = File.OpenRead(path); using var sha = System.Security.Cryptography.SHA256.Create(); return Convert.ToHexString(sha.ComputeHash(f)); }
}
