/*
 * Checks an .L5x document against structural rules and returns a list of findings, each marked as
 * error or warning with a code, a location path, a message and a source reference. The public
 * entry points either load text through XmlL5x.Carica or take an XDocument, then hand one shared
 * list to the private Valida. That method checks the root, the single Controller, the order of its
 * children and the Use="Target" markings, then dispatches each Controller descendant by local name
 * to the per-kind checks. PerImport also appends RegoleDiImport, the stricter rules for a file
 * meant for partial import. Bad content never throws: every problem becomes a RilievoL5x, and a
 * fatal structural problem stops the remaining checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Zalvoro.V2.Sorgenti.Logix;

/// <summary>Controlla che un file <c>.L5x</c> possa essere importato in Studio 5000 Logix Designer
/// v37 senza che l'import lo respinga o (peggio) combini qualcosa d'altro: è la barriera dell'uscita
/// del Forgiatore. La gravità sta nella fonte: ciò che RM014D pp. 61-556 o GR001D prescrivono è
/// errore, ciò che il manuale racconta senza classificarlo è avviso.
/// <para>Riferimenti: RM014D «L5X File Format v37», Rockwell, novembre 2022, 8300 MU012 IT-P;
/// GR001D «L5X File Format Using Add-On Instructions with Safety Applications», 12/09/22.
/// Salvo dove indicato [DEDOTTO], [RIPORTATO] (scheda di lavoro, non ancora verificata dal Codice) o
/// [NON VERIFICATO su fonte letta].</para></summary>
public static class ValidatoreL5x
{
    /// <summary>
    /// Short source tag used on its own or as the prefix of a page reference in most findings.
    /// </summary>
    private const string Rm = "RM014D";

    /// <summary>Ordine prescritto per gli elementi del controllore, schema v37 (RM014D p. 62). Vale
    /// per import integrale e per export i cui componenti non siano marcati da Use="Target".</summary>
    public static readonly IReadOnlyList<string> OrdineController = new[]
    {
        "Description", "RedundancyInfo", "Security", "SafetyInfo", "DataTypes", "Modules",
        "AddOnInstructionDefinitions", "Tags", "Programs", "Tasks", "ParameterConnections",
        "CommPorts", "CST", "WallClockTime", "Trends", "DataLogs", "TimeSynchronize",
        "QuickWatchLists", "InternetProtocol", "EthernetPorts", "EthernetNetwork",
    };

    /// <summary>Il tipo del bersaglio deve corrispondere a <c>TargetType</c> (RM014D p. 117).</summary>
    private static readonly IReadOnlyDictionary<string, string> TipoDelBersaglio =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Routine"] = "Routine", ["Program"] = "Program",
            ["AddOnInstructionDefinition"] = "AddOnInstructionDefinition",
            ["DataType"] = "DataType", ["Rung"] = "Rung", ["Controller"] = "Controller",
        };

    /// <summary>
    /// The only routine names accepted inside an add-on instruction; ControllaAoi compares them
    /// case-sensitively and also requires Logic unless the definition holds encoded or encrypted
    /// content.
    /// </summary>
    private static readonly string[] RoutineDiAoi = { "Logic", "Prescan", "Postscan", "EnableInFalse" };

    /// <summary>Controlla un testo: se non è XML leggibile lo dice.</summary>
    public static IReadOnlyList<RilievoL5x> Valida(string testo)
    {
        var rilievi = new List<RilievoL5x>();
        // Carica gives null, or a document without a root, when the text cannot be parsed, and
        // puts the reason in perche; an empty reason drops the colon suffix from the message.
        var doc = XmlL5x.Carica(testo, out var perche);
        if (doc?.Root == null)
        {
            rilievi.Add(Errore("xml", "file", $"non e' XML leggibile{(perche.Length > 0 ? ": " + perche : "")} (una DTD non si elabora)", "XML"));
            return rilievi;
        }
        // A readable file with no problems leaves the list empty, so an empty result means no
        // findings.
        Valida(doc, rilievi);
        return rilievi;
    }

    /// <summary>
    /// Overload for an already parsed document: a rootless document yields no findings at all, not
    /// the unreadable-XML error that the text overload reports.
    /// </summary>
    public static IReadOnlyList<RilievoL5x> Valida(XDocument doc)
    {
        var rilievi = new List<RilievoL5x>();
        if (doc.Root == null) return rilievi;
        Valida(doc, rilievi);
        return rilievi;
    }

    /// <summary>Per la barriera del Forgiatore: le regole dell'intero più quelle di un import
    /// parziale, perché il componente da importare e il resto li mandano le stesse strutture.</summary>
    public static IReadOnlyList<RilievoL5x> PerImport(string testo)
    {
        var rilievi = new List<RilievoL5x>();
        var doc = XmlL5x.Carica(testo, out var perche);
        if (doc?.Root == null)
        {
            rilievi.Add(Errore("xml", "file", $"non e' XML leggibile{(perche.Length > 0 ? ": " + perche : "")} (una DTD non si elabora)", "XML"));
            return rilievi;
        }
        // Full-document rules run first and import rules are appended after them. RegoleDiImport
        // runs even when Valida stopped early at a bad controller count, and it returns nothing
        // for a root not named RSLogix5000Content.
        Valida(doc, rilievi);
        rilievi.AddRange(RegoleDiImport(doc));
        return rilievi;
    }

    /// <summary>
    /// Callers ensure doc.Root is non-null, hence the null-forgiving operator. A wrong root name or
    /// a Controller count other than one ends the checks, since every later rule walks the single
    /// Controller.
    /// </summary>
    private static void Valida(XDocument doc, List<RilievoL5x> r)
    {
        var radice = doc.Root!;
        if (radice.Name.LocalName != "RSLogix5000Content")
        {
            r.Add(Errore("radice", "file", $"la radice e' «{radice.Name.LocalName}», non RSLogix5000Content", $"{Rm} p. 38"));
            return;
        }
        if (radice.Attribute("SchemaRevision") == null)
            r.Add(Errore("radice", "RSLogix5000Content", "manca SchemaRevision", $"{Rm} pp. 63, 117"));
        // MAI vuoto: la versione di Logix Designer è parte della radice (RM014D p. 38).
        var sw = (string?)radice.Attribute("SoftwareRevision") ?? "";
        // A missing or empty SoftwareRevision is one error. A present value must be one to three
        // digits, a dot and exactly two digits, so 37.00 passes while 37.0 or 37 fail.
        if (sw.Length == 0)
            r.Add(Errore("radice", "RSLogix5000Content", "manca SoftwareRevision: la versione di Logix Designer e' parte della radice", $"{Rm} p. 38"));
        else if (!Regex.IsMatch(sw, @"^\d{1,3}\.\d{2}$"))
            r.Add(Errore("radice", "RSLogix5000Content", $@"SoftwareRevision «{sw}» non ha la forma degli export (37.00)", $"{Rm} pp. 63, 117"));

        // Only direct children of the root are counted, matched by local name so any namespace is
        // ignored.
        var controller = radice.Elements().Where(e => e.Name.LocalName == "Controller").ToList();
        if (controller.Count != 1)
        {
            r.Add(Errore("controller", "RSLogix5000Content", controller.Count == 0 ? "manca l'elemento Controller" : $"{controller.Count} elementi Controller: ne va uno", $"{Rm} pp. 38, 55"));
            return;
        }
        var ctl = controller[0];
        ControllaNome(r, ctl, "Controller");
        ControllaOrdine(r, ctl);

        // Use="Target" is searched across the whole document, not only under Controller, so a
        // target placed outside the Controller still counts toward the one-target rule.
        var bersagli = radice.Descendants().Where(e => (string?)e.Attribute("Use") == "Target").ToList();
        var tt = (string?)radice.Attribute("TargetType");
        var tn = (string?)radice.Attribute("TargetName");
        // The type, name and count checks on targets apply only when the root has TargetType; the
        // container walk below runs in every case.
        if (tt != null)
        {
            // Any TargetType other than Controller marks a partial export. A ContainsContext that
            // is not exactly "true" (case-sensitive) only warns.
            if (tt != "Controller" && !string.Equals((string?)radice.Attribute("ContainsContext"), "true", StringComparison.Ordinal))
                r.Add(Avviso("contesto", "RSLogix5000Content", "un export parziale porta ContainsContext=\"true\"", $"{Rm} p. 117"));
            if (bersagli.Count == 1)
            {
                var b = bersagli[0];
                // The target's element name is mapped to the TargetType it requires; names missing
                // from the table are not checked. Example: TargetType="Routine" with a single
                // Program element as target gives an error.
                if (TipoDelBersaglio.TryGetValue(b.Name.LocalName, out var atteso) && atteso != tt)
                    r.Add(Errore("bersaglio", "RSLogix5000Content", $"TargetType dice «{tt}» ma il bersaglio e' un {b.Name.LocalName}", $"{Rm} p. 117"));
                var nome = (string?)b.Attribute("Name");
                // Ordinal, case-sensitive comparison, run only when both TargetName and the
                // target's Name are present.
                if (tn != null && nome != null && !string.Equals(nome, tn, StringComparison.Ordinal))
                    r.Add(Errore("bersaglio", "RSLogix5000Content", $"TargetName dice «{tn}» ma il bersaglio si chiama «{nome}»", $"{Rm} p. 117"));
            }
        }
        // Zero or several targets are an error only when TargetType is present; with exactly one,
        // the type and name checks above have already run.
        if (bersagli.Count != 1 && tt != null)
            r.Add(Errore("bersagli", "file", bersagli.Count == 0 ? "nessun elemento con Use=\"Target\"" : $"{bersagli.Count} bersagli (Use=\"Target\") in un file di import parziale", $"{Rm} p. 117"));
        // Every element between a target and the root, root excluded, that carries a Use attribute
        // must say Context; containers without Use pass. Each target repeats the walk, so an
        // ancestor shared by two targets yields two findings.
        foreach (var b in bersagli)
            foreach (var antenato in b.Ancestors().TakeWhile(x => x != radice))
            {
                var u = antenato.Attribute("Use");
                if (u != null && u.Value != "Context")
                    r.Add(Errore("contesto", Percorso(antenato), $"un contenitore del bersaglio ha Use=\"{u.Value}\" invece di Context", $"{Rm} p. 117"));
            }

        // Descendants are visited at every depth, so items nested inside programs or AOIs are
        // checked too; a Routine under an AddOnInstructionDefinition gets both ControllaAoi's name
        // rule and ControllaRoutine.
        foreach (var el in ctl.Descendants())
        {
            switch (el.Name.LocalName)
            {
                case "DataType": ControllaTipo(r, el); break;
                case "AddOnInstructionDefinition": ControllaAoi(r, el); break;
                case "Tag": ControllaTag(r, el); break;
                case "Program": ControllaNome(r, el, "Program"); break;
                case "Routine": ControllaRoutine(r, el); break;
            }
        }
    }

    /// <summary>Regole che valgono per un file destinato all'import, non per un export lecito: un
    /// import parziale porta solo ciò di cui Logix ha bisogno per capire il bersaglio (GR001D p. 30),
    /// sovrascrive come se importasse l'intero (RM014D p. 122) e, se il bersaglio esiste già, non lo
    /// sostituisce — lo aggiunge con il nome in collisione (RM014D p. 130).</summary>
    public static IReadOnlyList<RilievoL5x> RegoleDiImport(XDocument doc)
    {
        // Public so the import rules can also be applied alone to a parsed document; a null or
        // wrongly named root yields an empty list.
        var r = new List<RilievoL5x>();
        var radice = doc.Root;
        if (radice == null || radice.Name.LocalName != "RSLogix5000Content") return r;
        // [DEDOTTO] da GR001D p. 29 e RM014D p. 117: un import parziale che tocchi Class="Safety" o
        // porti contenuto cifrato viene rifiutato da Logix o gli sostituisce quello di altri.
        foreach (var el in radice.Descendants().Where(x =>
            string.Equals((string?)x.Attribute("Class"), "Safety", StringComparison.OrdinalIgnoreCase)))
            r.Add(Errore("sicurezza", Percorso(el), "e' di sicurezza (Class=\"Safety\"): un import parziale toglie le firme di sicurezza, e Zalvoro non tocca le unita' di sicurezza", "LDSDK-GR001D p. 29"));
        // An element counts as protected by one of four element names or by IsEncrypted="true" in
        // any letter case; each matching element is reported, so nested ones each add a finding.
        foreach (var el in radice.Descendants().Where(x =>
        {
            var n = x.Name.LocalName;
            return n == "EncodedData" || n == "EncryptedContent" || n == "EncryptedAOIContent" || n == "EncryptionInfo"
                || string.Equals((string?)x.Attribute("IsEncrypted"), "true", StringComparison.OrdinalIgnoreCase);
        }))
            r.Add(Errore("protetto", Percorso(el), "contiene contenuto protetto o cifrato: e' di chi l'ha protetto, e Zalvoro non lo sostituisce", $"{Rm} pp. 111, 201"));
        // [DEDOTTO] da RM014D p. 289: con modifiche online pendenti il controllore non importa il resto.
        foreach (var el in radice.Descendants().Where(x => x.Attribute("OnlineEditType") != null))
            r.Add(Errore("online", Percorso(el), "porta modifiche online (OnlineEditType=\"" + (string?)el.Attribute("OnlineEditType") + "\"): Zalvoro lavora sulla copia offline", $"{Rm} p. 289"));

        // Unlike Valida, the first Controller is used even when there are several. With none, the
        // context scan is skipped, but findings from the scans above remain.
        var ctl = radice.Elements().FirstOrDefault(e => e.Name.LocalName == "Controller");
        if (ctl == null) return r;
        // The target and everything beneath it are skipped; only the surrounding context is
        // examined.
        foreach (var el in ctl.Descendants())
        {
            if ((string?)el.Attribute("Use") == "Target")
                continue;
            if (el.Ancestors().Any(a => (string?)a.Attribute("Use") == "Target"))
                continue; // sotto il bersaglio sono i suoi che Logix distingue; li sostituisce intero
            // [DEDOTTO] da GR001D p. 30 e RM014D p. 117: un import parziale è il bersaglio e il minimo
            // che serve a capirlo; se oltre a quello porta altri componenti, con la sovrascrittura in
            // collisione (RM014D p. 130) cambierebbe anche quelli al posto loro.
            var nome = el.Name.LocalName;
            // These six component kinds are an error anywhere in the context, while Tags and other
            // elements pass. Example: a Routine target inside a Program with Use="Context" passes,
            // but a second Routine beside it in that Program is reported.
            if (nome == "DataType" || nome == "AddOnInstructionDefinition" || nome == "Module" ||
                nome == "Routine" || nome == "Task" || nome == "Rung")
                r.Add(Errore("contesto", Percorso(el), $"il file porta con se' un {nome} oltre al bersaglio: con la sovrascrittura in collisione cambierebbe anche quello. Un componente per file: genera il file con Zalvoro, o togli dal contesto quello che non va importato", "[DEDOTTO] da GR001D p. 30 e RM014D p. 117"));
            else if (nome == "Program" && (string?)el.Attribute("Use") != "Context")
                r.Add(Errore("contesto", Percorso(el), "un programma nel contesto deve essere solo un contenitore (Use=\"Context\")", "[DEDOTTO]"));
        }
        // Each finding here is an error; this method produces no warnings.
        return r;
    }

    /// <summary>
    /// Keeps the index of the furthest recognised element reached. A smaller index is reported
    /// without moving that mark, equal indices pass, so repeated kinds are not flagged, and unknown
    /// names only warn. Example: Tags(7), DataTypes(4), Programs(8) gives one error, for DataTypes.
    /// </summary>
    private static void ControllaOrdine(List<RilievoL5x> r, XElement controller)
    {
        var ultimo = -1;
        var ultimoNome = "";
        foreach (var el in controller.Elements())
        {
            var i = IndiceDi(el.Name.LocalName);
            if (i < 0)
                r.Add(Avviso("ordine", "Controller", $"elemento «{el.Name.LocalName}» non descritto nella struttura del controllore: non controllato", $"{Rm} pp. 53-55"));
            else if (i < ultimo)
                r.Add(Errore("ordine", "Controller", $"«{el.Name.LocalName}» viene dopo «{ultimoNome}»: l'ordine prescritto e' {string.Join(", ", OrdineController.Take(10))}…", $"{Rm} p. 62"));
            else { ultimo = i; ultimoNome = el.Name.LocalName; }
        }
    }

    /// <summary>
    /// Linear, ordinal, case-sensitive search returning the position in OrdineController or -1.
    /// </summary>
    private static int IndiceDi(string nome)
    {
        for (var i = 0; i < OrdineController.Count; i++)
            if (OrdineController[i] == nome) return i;
        return -1;
    }

    private static void ControllaTipo(List<RilievoL5x> r, XElement dt)
    {
        var dove = $"DataType {(string?)dt.Attribute("Name")}";
        ControllaNome(r, dt, "DataType");
        // A missing Family or Class is accepted. A present Family other than the two listed is an
        // error, while an unusual Class only warns.
        var famiglia = (string?)dt.Attribute("Family");
        if (famiglia != null && famiglia != "NoFamily" && famiglia != "StringFamily")
            r.Add(Errore("tipo", dove, $"Family «{famiglia}»: ammessi NoFamily e StringFamily", $"{Rm} p. 73"));
        var cl = (string?)dt.Attribute("Class");
        if (cl != null && cl != "User")
            r.Add(Avviso("tipo", dove, $"Class «{cl}»: per un tipo dell'utente il manuale dice User", $"{Rm} p. 73"));
        // A missing Members element is treated like an empty one, so both give the no-members
        // error.
        var members = dt.Elements().FirstOrDefault(e => e.Name.LocalName == "Members")
            ?.Elements().Where(e => e.Name.LocalName == "Member").ToList()
            ?? new List<XElement>();
        if (members.Count == 0)
            r.Add(Errore("tipo", dove, "nessun membro", $"{Rm} p. 74"));
        // Members already seen, keyed case-insensitively; it detects duplicates and limits a BIT's
        // host to members declared before it.
        var configurati = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in members)
        {
            var nome = (string?)m.Attribute("Name") ?? "";
            var dovem = dove + "." + nome;
            ControllaNome(r, m, "Member");
            // Names differing only in case count as repeats; nameless members skip this check.
            if (nome.Length > 0 && configurati.ContainsKey(nome))
                r.Add(Errore("tipo", dovem, "membro ripetuto", $"{Rm} p. 75"));
            var tipo = NomiLogix.Normalizza((string?)m.Attribute("DataType"));
            if (tipo.Length == 0)
                r.Add(Errore("tipo", dovem, "manca DataType", $"{Rm} p. 75"));
            // Compared after normalisation, so the rule holds however the DataType attribute was
            // written, as far as Normalizza unifies it.
            if (tipo == "BOOL")
                r.Add(Errore("tipo", dovem, "un membro non puo' essere BOOL: si usa un BIT su un membro ospite (SINT nascosto)", $"{Rm} p. 76"));
            var dim = (string?)m.Attribute("Dimension");
            // Dimension must be digits only, so "4" passes while "2,3" or "-1" fail.
            if (dim != null && !Regex.IsMatch(dim, @"^\d+$"))
                r.Add(Errore("tipo", dovem, $"Dimension «{dim}»: un membro ha al piu' una dimensione, un numero", $"{Rm} pp. 76-77"));
            if (tipo == "BIT")
            {
                // A missing Target becomes an empty name, which never matches because nameless
                // members are never stored.
                var ospite = (string?)m.Attribute("Target") ?? "";
                if (!configurati.TryGetValue(ospite, out var host))
                    r.Add(Errore("tipo", dovem, $"il BIT punta a «{ospite}», che non e' un membro definito prima di lui", $"{Rm} p. 77"));
                else
                {
                    var tipoOspite = NomiLogix.Normalizza((string?)host.Attribute("DataType"));
                    // NumberStyles.None allows no sign, spaces or separators; any parse failure
                    // becomes -1 and therefore falls out of range.
                    var bitN = int.TryParse((string?)m.Attribute("BitNumber"), NumberStyles.None, CultureInfo.InvariantCulture, out var b) ? b : -1;
                    // Highest legal bit index per host type: with a DINT host, BitNumber 31 passes
                    // and 32 fails.
                    var dimensioneOspite = tipoOspite switch { "SINT" => 7, "INT" => 15, "DINT" => 31, "LINT" => 63, _ => -1 };
                    // A non-integer host is reported and the range check skipped; the Hidden check
                    // below still runs.
                    if (dimensioneOspite < 0)
                        r.Add(Errore("tipo", dovem, $"l'ospite «{ospite}» e' {tipoOspite}, non un intero", $"{Rm} p. 76"));
                    else if (bitN < 0 || bitN > dimensioneOspite)
                        r.Add(Errore("tipo", dovem, $"BitNumber «{(string?)m.Attribute("BitNumber")}» fuori dall'ospite {tipoOspite} (0..{dimensioneOspite})", $"{Rm} p. 76"));
                    // Case-insensitive test; the warning is placed on the host's path and repeats
                    // for each BIT using that host.
                    if (!string.Equals((string?)host.Attribute("Hidden"), "true", StringComparison.OrdinalIgnoreCase))
                        r.Add(Avviso("tipo", dove + "." + ospite, "l'ospite dei BIT di solito e' nascosto (Hidden=\"true\")", $"{Rm} p. 77"));
                }
            }
            // Only the first member of a name is stored, so later BITs resolve to that first one.
            if (nome.Length > 0 && !configurati.ContainsKey(nome)) configurati[nome] = m;
        }
    }

    private static void ControllaAoi(List<RilievoL5x> r, XElement aoi)
    {
        var dove = $"AOI {(string?)aoi.Attribute("Name")}";
        ControllaNome(r, aoi, "AddOnInstructionDefinition");
        var rev = (string?)aoi.Attribute("Revision");
        // Revision is optional. When present it is one to five digits with an optional dot and one
        // to five more, so 1, 1.0 and 12.345 pass while 1.0.0 fails.
        if (rev != null && !Regex.IsMatch(rev, @"^\d{1,5}(\.\d{1,5})?$"))
            r.Add(Errore("aoi", dove, $"Revision «{rev}» non ha la forma Maggiore.Minore", $"{Rm} p. 98"));
        if (aoi.Attribute("EditedDate") == null)
            r.Add(Avviso("aoi", dove, "manca EditedDate: se l'AOI esiste gia' con la stessa data, l'import non lo sovrascrive", $"{Rm} p. 96"));
        var routines = aoi.Elements().FirstOrDefault(e => e.Name.LocalName == "Routines")
            ?.Elements().Where(e => e.Name.LocalName == "Routine").ToList() ?? new List<XElement>();
        // Codificato e protetto non portano il Logic in chiaro: il suo controllo riguarda il contenuto
        // che il file non ha. Il resto vale uguale: un nome di routine non ammesso e un parametro con
        // un Usage che non esiste sono sbagli da qualunque origine venga l'AOI.
        bool cifrata = aoi.Descendants().Any(e =>
        {
            var n = e.Name.LocalName;
            return n == "EncodedData" || n == "EncryptedAOIContent";
        });
        // Logic is matched by exact, case-sensitive name.
        if (!cifrata && !routines.Any(x => (string?)x.Attribute("Name") == "Logic"))
            r.Add(Errore("aoi", dove, "manca la routine «Logic»: ogni AOI deve averla", $"{Rm} p. 100"));
        // A routine with no Name is reported here as well, since the missing name maps to the
        // empty string.
        foreach (var x in routines.Where(x => !RoutineDiAoi.Contains((string?)x.Attribute("Name") ?? "")))
            r.Add(Errore("aoi", dove, $"routine «{(string?)x.Attribute("Name")}»: i nomi ammessi sono {string.Join(", ", RoutineDiAoi)}", $"{Rm} p. 100"));

        // One set for parameters and local tags together, case-insensitive, so a LocalTag named
        // like a parameter in any letter case collides.
        var paramNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in aoi.Elements().FirstOrDefault(e => e.Name.LocalName == "Parameters")
                 ?.Elements().Where(e => e.Name.LocalName == "Parameter") ?? Enumerable.Empty<XElement>())
        {
            var nome = (string?)p.Attribute("Name") ?? "";
            var dovep = dove + "." + nome;
            ControllaNome(r, p, "Parameter");
            // Nameless parameters all add the empty string, so a second nameless one is also
            // reported as repeated.
            if (!paramNames.Add(nome)) r.Add(Errore("aoi", dovep, "parametro ripetuto", $"{Rm} p. 106"));
            // A missing Usage becomes empty and fails the allowed-values check.
            var usage = (string?)p.Attribute("Usage") ?? "";
            if (usage != "Input" && usage != "Output" && usage != "InOut")
                r.Add(Errore("aoi", dovep, $"Usage «{usage}»: ammessi Input, Output, InOut", $"{Rm} p. 107"));
            var tipo = NomiLogix.Normalizza((string?)p.Attribute("DataType"));
            // Only Input and Output with a non-empty type are checked against the admitted list;
            // an atomic type outside it warns, anything else is an error.
            if ((usage == "Input" || usage == "Output") && tipo.Length > 0 && !NomiLogix.AmmessiInputOutputAoi.Contains(tipo))
            {
                // [DEDOTTO] l'elenco del manuale è chiuso; un tipo atomico su un Input/Output è sospetto, non certo errore.
                if (NomiLogix.EAtomico(tipo))
                    r.Add(Avviso("aoi", dovep, $"un {usage} {tipo}: il manuale elenca per Input e Output solo SINT, INT, DINT, REAL (e l'esempio BOOL)", $"{Rm} p. 103"));
                else
                    r.Add(Errore("aoi", dovep, $"un {usage} non puo' essere {tipo}: i tipi strutturati passano come InOut", $"{Rm} p. 103"));
            }
            // Any DefaultData child on an InOut is an error, whatever it contains.
            if (usage == "InOut" && p.Elements().Any(e => e.Name.LocalName == "DefaultData"))
                r.Add(Errore("aoi", dovep, "un InOut non ha valore predefinito", $"{Rm} p. 107"));
        }
        // LocalTag nello stesso spazio dei nomi dei parametri (RM014D p. 109).
        foreach (var t in aoi.Elements().FirstOrDefault(e => e.Name.LocalName == "LocalTags")
                 ?.Elements().Where(e => e.Name.LocalName == "LocalTag") ?? Enumerable.Empty<XElement>())
        {
            ControllaNome(r, t, "LocalTag");
            // Add returns false when the name is already taken, by a parameter or by an earlier
            // local tag.
            if (!paramNames.Add((string?)t.Attribute("Name") ?? ""))
                r.Add(Errore("aoi", dove + "." + (string?)t.Attribute("Name"), "nome gia' usato da un parametro o da un altro tag locale", $"{Rm} p. 109"));
        }
    }

    private static void ControllaTag(List<RilievoL5x> r, XElement tag)
    {
        var dove = $"Tag {(string?)tag.Attribute("Name")}";
        ControllaNome(r, tag, "Tag");
        // A missing TagType defaults to Base, so only explicit unusual values are reported.
        var tt = (string?)tag.Attribute("TagType") ?? "Base";
        if (tt != "Base" && tt != "Alias" && tt != "Produced" && tt != "Consumed")
            r.Add(Errore("tag", dove, $"TagType «{tt}»: ammessi Base, Alias, Produced, Consumed", $"{Rm} pp. 127, 175"));
        if (tt == "Alias" && tag.Attribute("AliasFor") == null)
            r.Add(Errore("tag", dove, "un alias senza AliasFor", $"{Rm} p. 128"));
        // DataType is required on every non-alias tag; a whitespace-only value counts as missing.
        if (tt != "Alias" && string.IsNullOrWhiteSpace((string?)tag.Attribute("DataType")))
            r.Add(Errore("tag", dove, "manca DataType", $"{Rm} p. 127"));
        // [NON VERIFICATO su fonte letta] il Value del Decorated porta il tipo del tag.
        var tipo = NomiLogix.Normalizza((string?)tag.Attribute("DataType"));
        // Only Data with Format exactly "Decorated" is compared. Its first child is taken as the
        // value, and the check is skipped when either type is empty.
        foreach (var d in tag.Elements().Where(e => e.Name.LocalName == "Data" && (string?)e.Attribute("Format") == "Decorated"))
        {
            var valore = d.Elements().FirstOrDefault();
            var tipoValore = NomiLogix.Normalizza((string?)valore?.Attribute("DataType"));
            if (valore != null && tipo.Length > 0 && tipoValore.Length > 0 && tipoValore != tipo)
                r.Add(Errore("tag", dove, $"i dati decorati dicono {tipoValore} ma il tag e' {tipo}", $"{Rm} p. 175"));
        }
    }

    private static void ControllaRoutine(List<RilievoL5x> r, XElement routine)
    {
        var dove = $"Routine {(string?)routine.Attribute("Name")}";
        ControllaNome(r, routine, "Routine");
        // A missing Type becomes empty and is reported; FBD and SFC routines get no further checks
        // here.
        var tipo = (string?)routine.Attribute("Type") ?? "";
        if (tipo != "RLL" && tipo != "ST" && tipo != "FBD" && tipo != "SFC")
            r.Add(Errore("routine", dove, $"Type «{tipo}»: ammessi RLL, ST, FBD, SFC", $"{Rm} pp. 206, 223, 256, 286"));
        if (tipo == "ST")
        {
            foreach (var st in routine.Elements().Where(e => e.Name.LocalName == "STContent"))
            {
                var line = st.Elements().Where(e => e.Name.LocalName == "Line").ToList();
                // An empty STContent is accepted when the routine holds encrypted or encoded
                // content anywhere below it.
                if (line.Count == 0 && !routine.Descendants().Any(e => e.Name.LocalName is "EncryptedContent" or "EncodedData"))
                    r.Add(Errore("routine", dove, "STContent senza righe", $"{Rm} p. 285"));
                // Number must read 0, 1, 2… in document order; the first mismatch is reported and
                // the loop stops, so numbers 0, 1, 3, 4 give one error at position 2.
                for (var i = 0; i < line.Count; i++)
                    if ((string?)line[i].Attribute("Number") != i.ToString(CultureInfo.InvariantCulture))
                    { r.Add(Errore("routine", dove, $"la riga in posizione {i} ha Number=\"{(string?)line[i].Attribute("Number")}\": le righe si numerano da 0 senza buchi", $"{Rm} p. 290")); break; }
            }
        }
        else if (tipo == "RLL")
        {
            // Rungs are gathered at any depth under the routine and numbered as one sequence in
            // document order, with the same stop-at-first-gap rule.
            var rung = routine.Descendants().Where(e => e.Name.LocalName == "Rung").ToList();
            for (var i = 0; i < rung.Count; i++)
                if ((string?)rung[i].Attribute("Number") != i.ToString(CultureInfo.InvariantCulture))
                { r.Add(Errore("routine", dove, $"il rung in posizione {i} ha Number=\"{(string?)rung[i].Attribute("Number")}\": i rung si numerano da 0 senza buchi", $"{Rm} p. 208")); break; }
        }
    }

    /// <summary>
    /// A missing Name is reported and the naming rules skipped; otherwise Problema returns a
    /// message or null, and a message becomes an error.
    /// </summary>
    private static void ControllaNome(List<RilievoL5x> r, XElement e, string cosa)
    {
        var nome = (string?)e.Attribute("Name");
        if (nome == null) { r.Add(Errore("nome", Percorso(e), $"{cosa} senza Name", Rm)); return; }
        var p = NomiLogix.Problema(nome);
        if (p != null) r.Add(Errore("nome", Percorso(e), p, $"regola dei nomi di Logix [NON VERIFICATO su fonte letta]"));
    }

    /// <summary>
    /// Builds a slash-separated path from the outermost element down, dropping the root and writing
    /// named elements as Kind[Name], e.g. Controller[Main]/Programs/Program[P1].
    /// </summary>
    private static string Percorso(XElement e)
    {
        var sentieri = e.AncestorsAndSelf()
            .Reverse()
            .Where(x => x.Name.LocalName != "RSLogix5000Content")
            .Select(x => x.Attribute("Name") == null ? x.Name.LocalName : $"{x.Name.LocalName}[{x.Attribute("Name")!.Value}]");
        return string.Join("/", sentieri);
    }

    /// <summary>
    /// Errors and warnings differ only in the severity string passed first to RilievoL5x.
    /// </summary>
    private static RilievoL5x Errore(string codice, string dove, string testo, string fonte) => new RilievoL5x("errore", codice, dove, testo, fonte);
    private static RilievoL5x Avviso(string codice, string dove, string testo, string fonte) => new RilievoL5x("avviso", codice, dove, testo, fonte);
}
