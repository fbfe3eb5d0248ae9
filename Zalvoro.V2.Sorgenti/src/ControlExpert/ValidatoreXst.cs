/*
 * Checks Control Expert exchange files in two independent ways, each returning a list of
 * RilievoXst. PerImport parses the text without DTD, rejects any root other than STExchangeFile or
 * VariablesExchangeFile, checks the two headers and flags the default Zalvoro header, then hands
 * the root to Sezione or Variabili, which append their findings to the same list. ConSchemi builds
 * an XmlSchemaSet from the .xsd files of one folder, adding directly only the schemas no other
 * schema references, compiles it and validates the document against it. Problems with the schemas
 * themselves become warnings, so a broken folder never turns into an error on the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Zalvoro.V2.Sorgenti.ControlExpert;

/// <summary>
/// Un rilievo su un file di Control Expert: gravità, codice stabile, posizione, testo e fonte della regola.
/// </summary>
public sealed class RilievoXst
{
    /// <summary>
    /// Values are stored as given, with no checks; Gravita must be exactly one of the three
    /// lowercase words for EErrore to work.
    /// </summary>
    public RilievoXst(string gravita, string codice, string dove, string testo, string fonte)
    {
        Gravita = gravita;
        Codice = codice;
        Dove = dove;
        Testo = testo;
        Fonte = fonte;
    }

    public string Gravita { get; }                                 // errore | avviso | informazione
    public string Codice { get; }                                  // XSTxxx, XSYxxx, XSDxxx: stabile
    public string Dove { get; }
    public string Testo { get; }
    public string Fonte { get; }                                   // lo schema, la forma degli export, una regola mia

    /// <summary>
    /// Exact, case-sensitive comparison: "Errore" or "ERRORE" would not count as an error, and
    /// LettoreXst.Osservazioni would drop it.
    /// </summary>
    public bool EErrore => Gravita == "errore";

    /// <summary>
    /// For example: "errore XSY004 variabile «Motore»: nome ripetuto (regola di Zalvoro)".
    /// </summary>
    public override string ToString() => $"{Gravita} {Codice} {Dove}: {Testo} ({Fonte})";
}

/// <summary>
/// I due controlli su un file di Control Expert: le regole di Zalvoro prima dell&apos;import e la validazione
/// contro gli schemi XSD installati.
///
/// <para>
/// <b>Senza DTD e senza rete</b>: DtdProcessing.Prohibit e nessun resolver nella lettura del file, e per gli
/// schemi un resolver che rifiuta ogni riferimento fuori dalla loro cartella.
/// </para>
/// </summary>
public static class ValidatoreXst
{
    /// <summary>
    /// Source labels put in Fonte, telling whether a rule comes from the shape of real exports,
    /// from vendor documentation or from Zalvoro itself.
    /// </summary>
    private const string Terzi = "[TERZI] forma degli export";
    private const string Faq = "[DOC] FAQ Schneider FA198016 (estensioni)";
    private const string Zalvoro = "regola di Zalvoro";

    /// <summary>
    /// Le forme di indirizzo di memoria e di I/O che Zalvoro riconosce; un indirizzo di altra forma è un avviso,
    /// non un errore.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IndirizzoNoto = new(
        @"^%(M|MW|MD|MF|KW|KD|KF|S|SW|I|IW|Q|QW)[0-9]+(\.[0-9]+)*$",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Controllo di Zalvoro prima dell&apos;import in CE.</summary>
    public static IReadOnlyList<RilievoXst> PerImport(string testo)
    {
        // One list is shared with Sezione and Variabili, so findings keep the order in which the
        // checks run.
        var r = new List<RilievoXst>();
        var doc = Logix.XmlL5x.Carica(testo, out var errore);
        if (doc?.Root is not { } radice)
        {
            // An unreadable file yields this single error and nothing else, since no further check
            // can run.
            r.Add(new RilievoXst("errore", "XST001", "file", $"non e' XML leggibile (senza DTD): {errore}", Zalvoro));
            return r;
        }
        string nodo = radice.Name.LocalName;
        // Only the local name is compared, so a root in any namespace with one of these names is
        // accepted.
        if (nodo is not ("STExchangeFile" or "VariablesExchangeFile"))
        {
            r.Add(new RilievoXst("errore", "XST002", nodo,
                $"radice «{nodo}»: Zalvoro tratta le sezioni ST (STExchangeFile, .XST) e le variabili (VariablesExchangeFile, .XSY)", Terzi));
            return r;
        }

        var intestazione = radice.Elements().FirstOrDefault(e => e.Name.LocalName == "fileHeader");
        // A missing header blocks the product check: because of the else-if, XST004 can appear
        // only when both headers exist.
        if (intestazione is null || radice.Elements().All(e => e.Name.LocalName != "contentHeader"))
        {
            r.Add(new RilievoXst("errore", "XST003", nodo, "mancano fileHeader o contentHeader: gli export di Control Expert li hanno sempre", Terzi));
        }
        else if (string.Equals((string?)intestazione.Attribute("product"), IntestazioneXst.ProdottoZalvoro, StringComparison.Ordinal))
        {
            // GeneratoreXst writes ProdottoZalvoro when no model export was given, so this warning
            // marks files generated without a model.
            r.Add(new RilievoXst("avviso", "XST004", "fileHeader",
                "intestazione predefinita, non copiata da un export del tuo Control Expert (DTDVersion 41 dagli export di terzi): se l'import la rifiuta, rigenera indicando come modello un file esportato dal tuo Control Expert",
                Terzi));
        }

        if (nodo == "STExchangeFile")
        {
            Sezione(radice, r);
        }
        else
        {
            Variabili(radice, r);
        }
        return r;
    }

    private static void Sezione(XElement radice, List<RilievoXst> r)
    {
        var sezioni = radice.Elements().Where(e => e.Name.LocalName == "program").ToList();
        // Several sections give one XST010 but each is still checked; zero sections stop here,
        // since there is nothing to check.
        if (sezioni.Count != 1)
        {
            r.Add(new RilievoXst("errore", "XST010", "program", $"{sezioni.Count} sezioni nel file: Zalvoro ne tratta una per file", Zalvoro));
            if (sezioni.Count == 0)
            {
                return;
            }
        }
        foreach (var p in sezioni)
        {
            var ident = p.Elements().FirstOrDefault(e => e.Name.LocalName == "identProgram");
            string nome = ((string?)ident?.Attribute("name") ?? "").Trim();
            string tipo = ((string?)ident?.Attribute("type") ?? "").Trim();
            string task = ((string?)ident?.Attribute("task") ?? "").Trim().ToUpperInvariant();
            string dove = $"sezione «{nome}»";

            // The attribute reads above are null-safe, so this test can come after them; continue
            // skips the other checks for a section without identProgram.
            if (ident is null)
            {
                r.Add(new RilievoXst("errore", "XST011", "program", "manca identProgram", Terzi));
                continue;
            }
            // The same code XST011 covers both a missing identProgram and a bad name.
            if (!CostruttiSt.IdentificatoreIec(nome))
            {
                r.Add(new RilievoXst("errore", "XST011", dove, "nome di sezione mancante o non IEC", Zalvoro));
            }
            if (!string.Equals(tipo, "section", StringComparison.OrdinalIgnoreCase))
            {
                r.Add(new RilievoXst("errore", "XST012", dove, $"type=«{tipo}»: una sezione ha type=\"section\"", Terzi));
            }
            // task has been uppercased, so "safe" also matches; the else-if keeps a SAFE section
            // from also getting XST014. An empty task is not in TaskAmmessi and gives XST014 with
            // «».
            if (task == GeneratoreXst.TaskSicurezza)
            {
                r.Add(new RilievoXst("errore", "XST013", dove, "task SAFE: e' una sezione di sicurezza, e Zalvoro non la tocca", Zalvoro));
            }
            else if (!GeneratoreXst.TaskAmmessi.Contains(task))
            {
                r.Add(new RilievoXst("errore", "XST014", dove, $"task «{task}» sconosciuto (ammessi: " + string.Join(", ", GeneratoreXst.TaskAmmessi) + ")", Zalvoro));
            }
            var corpo = p.Elements().FirstOrDefault(e => e.Name.LocalName == "STSource");
            if (corpo is null)
            {
                r.Add(new RilievoXst("errore", "XST015", dove, "manca STSource: non e' una sezione ST", Terzi));
                continue;
            }
            // Value joins all the text inside STSource; each message from
            // StControlExpert.Controlla becomes its own XST016 error.
            foreach (string ce in StControlExpert.Controlla(corpo.Value))
            {
                r.Add(new RilievoXst("errore", "XST016", dove, ce, Zalvoro));
            }
        }
    }

    private static void Variabili(XElement radice, List<RilievoXst> r)
    {
        var dati = radice.Elements().FirstOrDefault(e => e.Name.LocalName == "dataBlock");
        if (dati is null)
        {
            r.Add(new RilievoXst("errore", "XSY001", "file", "manca dataBlock", Terzi));
            return;
        }
        // Case-insensitive like the set in GeneratoreXst.Variabili: "Motore" and "MOTORE" count as
        // the same name.
        var nomi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in dati.Elements().Where(e => e.Name.LocalName == "variables"))
        {
            string nome = ((string?)v.Attribute("name") ?? "").Trim();
            string tipo = ((string?)v.Attribute("typeName") ?? "").Trim();
            string indirizzo = ((string?)v.Attribute("topologicalAddress") ?? "").Trim();
            string dove = $"variabile «{nome}»";

            if (!CostruttiSt.IdentificatoreIec(nome))
            {
                r.Add(new RilievoXst("errore", "XSY002", dove, "nome mancante o non IEC", Zalvoro));
            }
            if (tipo.Length == 0)
            {
                r.Add(new RilievoXst("errore", "XSY003", dove, "manca typeName", Terzi));
            }
            // Empty names are kept out of the set, so several nameless variables each get XSY002
            // but no XSY004.
            if (nome.Length > 0 && !nomi.Add(nome))
            {
                r.Add(new RilievoXst("errore", "XSY004", dove, "nome ripetuto", Zalvoro));
            }
            // "%MW20" and "%I3.2" match; "%IX0.1" does not, because a digit must follow the
            // letters, and it gets only a warning.
            if (indirizzo.Length > 0 && !IndirizzoNoto.IsMatch(indirizzo))
            {
                r.Add(new RilievoXst("avviso", "XSY005", dove,
                    $"indirizzo «{indirizzo}» di forma non riconosciuta da Zalvoro: controllalo tu", Zalvoro));
            }
        }
        // nomi holds only non-empty distinct names, so a dataBlock whose variables all lack a name
        // also gets XSY006.
        if (nomi.Count == 0)
        {
            r.Add(new RilievoXst("errore", "XSY006", "dataBlock", "nessuna variabile", Zalvoro));
        }
    }

    /// <summary>
    /// La validazione contro gli schemi XSD della cartella indicata, fatta da .NET per quel che lo schema esprime.
    /// Il resolver rifiuta ogni riferimento che esca dalla cartella: niente rete né altri file.
    /// </summary>
    public static IReadOnlyList<RilievoXst> ConSchemi(string testo, string cartella)
    {
        var r = new List<RilievoXst>();
        // A missing folder is a warning, not an error: schema validation is optional.
        if (string.IsNullOrWhiteSpace(cartella) || !Directory.Exists(cartella))
        {
            r.Add(new RilievoXst("avviso", "XSD000", "schemi", $"cartella degli schemi non trovata («{cartella}»): validazione contro lo schema non fatta", "schema XSD installato"));
            return r;
        }
        // The resolver is set before any schema is added, so every include or import passes
        // through the folder check.
        var insieme = new XmlSchemaSet
        {
            XmlResolver = new RisolutoreCartella(cartella),
        };
        // Problems reported by the set while adding or compiling become XSD001 warnings.
        insieme.ValidationEventHandler += (_, e) =>
            r.Add(new RilievoXst("avviso", "XSD001", "schemi", $"schema non caricato: {e.Message}", "schema XSD installato"));

        // Only the folder itself is searched, not its subfolders.
        var xsd = Directory.GetFiles(cartella, "*.xsd", SearchOption.TopDirectoryOnly);
        if (xsd.Length == 0)
        {
            r.Add(new RilievoXst("avviso", "XSD000", "schemi", "nessun file .xsd nella cartella: validazione contro lo schema non fatta", "schema XSD installato"));
            return r;
        }
        // Gli schemi inclusi o importati da altri non vanno aggiunti a parte: li carica il resolver.
        var inclusi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // First pass: collect the full paths named by include, import or redefine, resolved
        // against the including schema's folder; for example, a.xsd including "b.xsd" keeps b.xsd
        // from being added directly. A file that fails here adds no paths and is read again in the
        // second pass.
        foreach (string s in xsd)
        {
            try
            {
                var schema = Logix.XmlL5x.Carica(File.ReadAllText(s), out _);
                if (schema?.Root is null)
                {
                    continue;
                }
                foreach (var inc in schema.Root.Elements().Where(e =>
                    e.Name.LocalName is "include" or "import" or "redefine"))
                {
                    var loc = (string?)inc.Attribute("schemaLocation");
                    if (!string.IsNullOrEmpty(loc))
                    {
                        inclusi.Add(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(s)!, loc)));
                    }
                }
            }
            catch (Exception e) when (e is IOException or ArgumentException or NotSupportedException)
            {
            }
        }
        // These settings apply to each top-level schema; the schemas it references are loaded
        // through the set's resolver.
        var impostazioni = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };
        // Full paths are compared case-insensitively, matching the paths collected above.
        foreach (string s in xsd.Where(x => !inclusi.Contains(Path.GetFullPath(x))))
        {
            try
            {
                using var lettore = XmlReader.Create(s, impostazioni);
                // A null target namespace lets the schema's own targetNamespace apply.
                insieme.Add(null, lettore);
            }
            catch (Exception e) when (e is XmlException or XmlSchemaException or IOException)
            {
                r.Add(new RilievoXst("avviso", "XSD001", Path.GetFileName(s), $"schema non leggibile: {e.Message}", "schema XSD installato"));
            }
        }
        try
        {
            // Without a compiled set there is nothing to validate against, so a compile failure
            // ends the check with a warning.
            insieme.Compile();
        }
        catch (XmlSchemaException e)
        {
            r.Add(new RilievoXst("avviso", "XSD001", "schemi", $"schemi non compilabili: {e.Message}", "schema XSD installato"));
            return r;
        }

        // The text is parsed again here, independently of PerImport, so ConSchemi can be called on
        // its own.
        var doc = Logix.XmlL5x.Carica(testo, out var errore);
        if (doc?.Root is null)
        {
            r.Add(new RilievoXst("errore", "XST001", "file", $"non e' XML leggibile: {errore}", "schema XSD installato"));
            return r;
        }
        // Only the local name of the root is compared with the global elements, not the namespace.
        if (insieme.GlobalElements.Names.Cast<XmlQualifiedName>().All(q => q.Name != doc.Root.Name.LocalName))
        {
            r.Add(new RilievoXst("avviso", "XSD002", doc.Root.Name.LocalName, "nessuno schema della cartella dichiara questo elemento radice: validazione contro lo schema non fatta", "schema XSD installato"));
            return r;
        }

        // Findings from loading the schemas came earlier, so only validation messages added after
        // this count decide whether XSD100 is reported.
        int prima = r.Count;
        doc.Validate(insieme, (_, e) =>
        {
            // The line number is used when the exception carries one greater than zero; otherwise
            // the root's name stands in as the position.
            string dove = e.Exception is { LineNumber: > 0 } x ? $"riga {x.LineNumber}" : doc.Root.Name.LocalName;
            // Schema errors become "errore" and schema warnings "avviso", both with code XSD010.
            r.Add(new RilievoXst(e.Severity == XmlSeverityType.Error ? "errore" : "avviso", "XSD010", dove, e.Message, "schema XSD installato"));
        });
        if (r.Count == prima)
        {
            r.Add(new RilievoXst("informazione", "XSD100", doc.Root.Name.LocalName, "valido contro gli schemi della cartella", "schema XSD installato"));
        }
        return r;
    }

    private sealed class RisolutoreCartella : XmlUrlResolver
    {
        private readonly string _radice;

        public RisolutoreCartella(string cartella)
        {
            // The trailing separator makes the prefix test exact: with root "C:\schemi\", a path
            // under "C:\schemi2\" does not match.
            _radice = Path.GetFullPath(cartella).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        public override object? GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
        {
            // Non-file URIs, such as http, are refused, and so are paths outside the folder;
            // GetFullPath resolves ".." first. For a top-level schema the exception is caught at
            // the Add call and reported as XSD001.
            if (!absoluteUri.IsFile || !Path.GetFullPath(absoluteUri.LocalPath).StartsWith(_radice, StringComparison.OrdinalIgnoreCase))
            {
                throw new XmlException($"riferimento fuori dalla cartella degli schemi rifiutato: {absoluteUri}");
            }
            // Only paths inside the folder reach the base resolver, which opens the file.
            return base.GetEntity(absoluteUri, role, ofObjectToReturn);
        }
    }
}
