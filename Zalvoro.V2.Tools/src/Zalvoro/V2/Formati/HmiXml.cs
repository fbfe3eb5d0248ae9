/*
 * Reads a classic WinCC export that holds exactly one screen, tag table, connection, text list or
 * screen template, and reduces it to a summary: name, type, number, Engineering version and
 * content fingerprints. Leggi checks the file's shape, runs the text list checks, and hashes a
 * copy with its attributes sorted so that attribute order does not change the fingerprint. For
 * text lists, a second fingerprint also ignores IDs and layout whitespace. The two Verifica
 * methods then compare a summary with the configured TIA version or with a summary of TIA's own
 * re-export. Every rejection surfaces as InvalidOperationException.
 */
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zalvoro.V2.Formati;

/// <summary>Esportazione WinCC classica in sola lettura. Bundle/Unified e catene XML non sono modificati.</summary>
public sealed class HmiXml
{
    public string Nome;
    /// <summary>schermata | tabella_tag | connessione | lista_testi | template</summary>
    public string Tipo, Classe, Numero, Impronta, VersioneEngineering;
    public string ImprontaContenutoLista;
    /// <summary>
    /// Every type except screen templates counts as importable.
    /// </summary>
    public bool Importabile => Tipo != "template";

    /// <summary>
    /// The same class list is used both to pick the root object and to refuse nested engineering
    /// objects of these classes.
    /// </summary>
    public static bool ClasseAmmessa(XElement elemento) =>
        elemento.Name == "Hmi.Screen.Screen"
        || elemento.Name == "Hmi.Tag.TagTable"
        || elemento.Name == "Hmi.Communication.Connection"
        || elemento.Name == "Hmi.TextGraphicList.TextList"
        || elemento.Name == "Hmi.Screen.ScreenTemplate";

    public static string TipoDellaClasse(string classe) => classe switch
    {
        "Hmi.Screen.Screen" => "schermata",
        "Hmi.Tag.TagTable" => "tabella_tag",
        "Hmi.Communication.Connection" => "connessione",
        "Hmi.TextGraphicList.TextList" => "lista_testi",
        "Hmi.Screen.ScreenTemplate" => "template",
        _ => throw new InvalidOperationException("Classe HMI non supportata.")
    };

    /// <summary>Connessioni e liste testi sono moduli TIA. In assenza di provenienza di versione il pacchetto
    /// risulterebbe dichiarato senza un confronto reale con TIA: rifiuto prima di toccare l'Engineering.
    /// Accetto sia versioni a tre cifre (es. 19.0.0.13) sia principale/secondaria (es. V19.0), ma solo se la
    /// versione principale coincide con quella dell'Engineering configurato.</summary>
    public void VerificaVersioneConnessione(string versioneTia)
    {
        if (Tipo != "connessione" && Tipo != "lista_testi") return;
        static int? Principale(string v) => int.TryParse((v ?? "").TrimStart('V', 'v')
            .Split('.')[0], out var n) ? n : null;
        int? one = Principale(VersioneEngineering), due = Principale(versioneTia);
        // A missing version on either side fails just like a mismatch.
        if (one == null || due == null || one != due)
            throw new InvalidOperationException("Import connessione/lista testi HMI: serve un export Siemens con " +
                "Engineering.version della stessa versione TIA. Non converto XML fra versioni o senza provenienza " +
                "di versione.");
    }

    /// <summary>La suite lo riverifica esportando il risultato passato da TIA e confrontando il contenuto logico.</summary>
    public void VerificaRiscontroLista(HmiXml nativo)
    {
        if (Tipo != "lista_testi") return;
        // Compares the logical fingerprint, so different IDs or indentation alone do not fail the
        // check.
        if (nativo.Tipo != Tipo || ImprontaContenutoLista != nativo.ImprontaContenutoLista)
            throw new InvalidOperationException("Riscontro lista testi diverso dal contenuto proposto (range, default, lingue o testi): non dichiarare l'import verificato.");
    }

    public static HmiXml Leggi(string path)
    {
        try
        {
            // DTDs are refused, no resolver is used, and input over 32 Mi characters fails.
            using var lettore = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32 * 1024 * 1024 });
            XDocument doc = XDocument.Load(lettore);
            if (doc.Root is null || doc.Root.Name != "Document") throw new InvalidOperationException("Radice XML HMI non valida.");
            XElement[] candidati = doc.Root.Elements().Where(ClasseAmmessa).ToArray();
            // Besides the single object, only Engineering and DocumentInfo may sit under the root.
            if (candidati.Length != 1 || doc.Root.Elements().Any(x => x != candidati[0] && x.Name != "Engineering" && x.Name != "DocumentInfo"))
                throw new InvalidOperationException("HMI: serve un solo Screen, TagTable, Connection, TextList o ScreenTemplate WinCC classico, senza altri oggetti radice. Bundle e Unified non sono supportati.");
            XElement oggetto = candidati[0];
            if (oggetto.Descendants().Any(x => ClasseAmmessa(x) || x.Name.LocalName.StartsWith("SW.", StringComparison.Ordinal) || x.Name.LocalName.StartsWith("HW.", StringComparison.Ordinal)))
                throw new InvalidOperationException("L'XML HMI contiene altri oggetti engineering annidati non ammessi.");
            // Single throws InvalidOperationException when AttributeList or Name is missing or
            // repeated, and the catch below rethrows that without the "XML HMI non valido" prefix.
            XElement attributi = oggetto.Elements("AttributeList").Single();
            string nome = attributi.Elements("Name").Single().Value;
            if (string.IsNullOrWhiteSpace(nome)) throw new InvalidOperationException("Nome HMI vuoto.");
            if (oggetto.Name == "Hmi.TextGraphicList.TextList") VerificaListaTesti(oggetto);
            string[] numeri = attributi.Elements()
                .Where(x => x.Name == "Number" || x.Name == "ScreenNumber")
                .Select(x => x.Value).ToArray();
            // Number and ScreenNumber are counted together, so a file with one of each is
            // ambiguous; with neither, Numero becomes empty.
            if (numeri.Length > 1) throw new InvalidOperationException("Numero schermata ambiguo.");
            // Attributes are sorted by name on a copy, so two exports that differ only in
            // attribute order produce the same Impronta.
            XElement persistente = new(oggetto);
            foreach (XElement e in persistente.DescendantsAndSelf())
            {
                XAttribute[] attrs = e.Attributes().OrderBy(x => x.Name.ToString(), StringComparer.Ordinal).ToArray();
                e.RemoveAttributes();
                foreach (XAttribute a in attrs) e.Add(a);
            }
            // Lowercase hex, unlike the uppercase file hashes produced in HmiCampoXml.
            string impronta = Hash(persistente);
            string improntaLista = "";
            if (oggetto.Name == "Hmi.TextGraphicList.TextList")
            {
                // IDs and whitespace-only text outside Text elements are removed, so
                // ImprontaContenutoLista reflects the list content and not its numbering or
                // layout.
                XElement logico = new(persistente);
                foreach (XElement e in logico.DescendantsAndSelf()) e.Attribute("ID")?.Remove();
                // Whitespace inside Text elements is kept because there it is part of the text
                // content.
                foreach (XText vuoto in logico.DescendantNodes().OfType<XText>().Where(t => string.IsNullOrWhiteSpace(t.Value) && !t.Ancestors("Text").Any()).ToArray()) vuoto.Remove();
                improntaLista = Hash(logico);
            }
            return new HmiXml
            {
                Nome = nome,
                Tipo = TipoDellaClasse(oggetto.Name.LocalName), Classe = oggetto.Name.LocalName,
                Numero = numeri.SingleOrDefault() ?? "",
                Impronta = impronta, ImprontaContenutoLista = improntaLista,
                VersioneEngineering = (string?)doc.Root.Element("Engineering")?.Attribute("version") ?? "",
            };
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception e) { throw new InvalidOperationException("XML HMI non valido: " + e.Message, e); }
    }

    /// <summary>
    /// Hashes the compact UTF-8 serialization of the element.
    /// </summary>
    static string Hash(XElement elemento)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(elemento.ToString(SaveOptions.DisableFormatting)))).ToLowerInvariant();

    static void VerificaListaTesti(XElement lista)
    {
        // Only entries directly under the list's ObjectList count, and a list without an
        // ObjectList has no entries.
        XElement[] voci = lista.Element("ObjectList")?.Elements("Hmi.TextGraphicList.TextListEntry").ToArray() ?? Array.Empty<XElement>();
        // If there are more entries at any depth than direct ones, some are nested elsewhere.
        if (lista.Descendants("Hmi.TextGraphicList.TextListEntry").Count() != voci.Length) throw new InvalidOperationException("Lista testi HMI: voci annidate fuori dalla composizione Entries.");
        int predefinite = 0;
        foreach (XElement voce in voci)
        {
            if ((string?)voce.Attribute("CompositionName") != "Entries") throw new InvalidOperationException("Lista testi HMI: composizione della voce diversa da Entries.");
            XElement[] flag = voce.Elements("AttributeList").Single().Elements("DefaultEntry").ToArray();
            // Entries without DefaultEntry count as non-default, and a present flag must parse as
            // true or false.
            if (flag.Length > 1 || (flag.Length == 1 && !bool.TryParse(flag[0].Value, out _))) throw new InvalidOperationException("Lista testi HMI: DefaultEntry ambiguo o non booleano.");
            if (flag.Length == 1 && bool.Parse(flag[0].Value)) predefinite++;
        }
        // Example: two entries with DefaultEntry true give predefinite 2, and the list is refused.
        if (predefinite > 1) throw new InvalidOperationException("Lista testi HMI: piu' valori di default nella stessa lista. Import rifiutato prima di chiamare TIA; importa una sola lista per file.");
    }
}
