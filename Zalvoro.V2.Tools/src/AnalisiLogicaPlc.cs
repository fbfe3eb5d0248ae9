/*
 * Turns a controller block source into a BloccoAnalizzatoPlc. AnalizzaFile picks a reader by file
 * extension. For XML exports, the block element is split into compile units, and each unit becomes
 * one network record with its logic chains, used contacts, block calls and source lines. Graphical
 * networks are rebuilt in three steps: index every part and access by UId, map each wired
 * destination pin to its source pins, then walk backwards from each coil input and each wired call
 * enable. Structured-text networks are rebuilt into text and handed to AnalizzaCorpoScl.
 * Statement-list networks keep only their lines.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Motore deterministico di analisi logica dei blocchi PLC (LAD/FBD/SCL/STL).
///
/// Legge sorgenti SimaticML (XML, con reti FlgNet, StructuredText e StatementList)
/// e testo grezzo SCL/STL/AWL, ricostruisce le catene logiche che pilotano
/// bobine, assegnazioni e abilitazioni di chiamata e le valuta sui campioni PLC.
/// </summary>
public static partial class AnalisiLogicaPlc
{
    /// <summary>
    /// Indirizzo S7 assoluto scritto con o senza il prefisso <c>%</c>
    /// (<c>I0.0</c>, <c>EB100</c>, <c>MW20</c>, <c>DB12.DBX0.3</c>).
    /// </summary>
    private static readonly Regex IndirizzoS7Diretto = new(
        @"^%?(?:I|Q|M|E|A)(?:X|[BWD])?\d+(?:\.\d+)?$|^DB\d+\.DB(?:X\d+\.\d+|[BWD]\d+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Riconosce un indirizzo S7 assoluto e lo normalizza alla forma canonica
    /// (<c>%I0.0</c>, <c>%IB100</c>, <c>%MW20</c>, <c>DB12.DBX0.3</c>; le aree tedesche
    /// E/A diventano I/Q), restituendo anche il tipo suggerito dall'ampiezza.
    /// </summary>
    public static bool EIndirizzoS7Assoluto(string? testo, out string normalizzato, out string tipoSuggerito)
    {
        // Both outputs start as an empty address and Bool. Callers that ignore the return value
        // can therefore still test the address length and get Bool for anything that is not an
        // address.
        normalizzato = "";
        tipoSuggerito = "Bool";
        if (string.IsNullOrWhiteSpace(testo)) return false;
        string t = testo.Trim();
        if (!IndirizzoS7Diretto.IsMatch(t)) return false;
        // The regex is case-insensitive, so the text is uppercased only after matching. The
        // leading % is dropped here and re-added at the end for area addresses; data block
        // addresses never carry it.
        string senzaPercentuale = t.StartsWith('%') ? t[1..] : t;
        senzaPercentuale = senzaPercentuale.ToUpperInvariant();
        if (senzaPercentuale.StartsWith('E') && senzaPercentuale.Length > 1 && (char.IsDigit(senzaPercentuale[1]) || senzaPercentuale[1] is 'B' or 'W' or 'D' or 'X'))
        {
            senzaPercentuale = "I" + senzaPercentuale[1..];
        }
        else if (senzaPercentuale.StartsWith('A') && senzaPercentuale.Length > 1 && (char.IsDigit(senzaPercentuale[1]) || senzaPercentuale[1] is 'B' or 'W' or 'D' or 'X'))
        {
            senzaPercentuale = "Q" + senzaPercentuale[1..];
        }
        // Data block addresses keep their form and take their type from the access width: DBX is
        // Bool, DBB Byte, DBW Int and DBD DInt. For example, "db12.dbw4" yields "DB12.DBW4" with
        // Int.
        if (senzaPercentuale.StartsWith("DB", StringComparison.Ordinal))
        {
            normalizzato = senzaPercentuale;
            if (senzaPercentuale.Contains(".DBX", StringComparison.Ordinal)) tipoSuggerito = "Bool";
            else if (senzaPercentuale.Contains(".DBB", StringComparison.Ordinal)) tipoSuggerito = "Byte";
            else if (senzaPercentuale.Contains(".DBW", StringComparison.Ordinal)) tipoSuggerito = "Int";
            else if (senzaPercentuale.Contains(".DBD", StringComparison.Ordinal)) tipoSuggerito = "DInt";
            return true;
        }
        // Area addresses get the % prefix and take their type from the second character: B, W and
        // D give Byte, Int and DInt, while a digit or X means Bool. For example, "A1.2" becomes
        // "%Q1.2" (Bool) and "MW20" becomes "%MW20" (Int).
        normalizzato = "%" + senzaPercentuale;
        if (senzaPercentuale.Length >= 2 && senzaPercentuale[1] == 'B') tipoSuggerito = "Byte";
        else if (senzaPercentuale.Length >= 2 && senzaPercentuale[1] == 'W') tipoSuggerito = "Int";
        else if (senzaPercentuale.Length >= 2 && senzaPercentuale[1] == 'D') tipoSuggerito = "DInt";
        else tipoSuggerito = "Bool";
        return true;
    }

    // -------------------------------------------------------------------
    // Dispatcher per estensione
    // -------------------------------------------------------------------

    public static BloccoAnalizzatoPlc AnalizzaFile(string percorso, CancellationToken ct = default)
    {
        // Cancellation is checked once before any file is read; the text readers receive the token
        // and check it again while scanning. The file name without extension is the fallback block
        // name when the source declares none. Any other extension throws InvalidOperationException
        // rather than returning an empty block.
        ct.ThrowIfCancellationRequested();
        var estensione = Path.GetExtension(percorso).ToLowerInvariant();
        return estensione switch
        {
            ".xml" => AnalizzaXml(percorso, ct),
            ".scl" or ".st" or ".db" or ".pou" or ".tcpou" => AnalizzaTestoScl(
                Path.GetFileNameWithoutExtension(percorso),
                File.ReadAllText(percorso), ct),
            ".awl" or ".stl" => AnalizzaTestoAwl(
                Path.GetFileNameWithoutExtension(percorso),
                File.ReadAllText(percorso), ct),
            _ => throw new InvalidOperationException($"Formato sorgente non supportato per l'analisi logica: '{estensione}'. Usa .xml, .scl, .st o .awl.")
        };
    }

    // -------------------------------------------------------------------
    // SimaticML XML
    // -------------------------------------------------------------------

    private static BloccoAnalizzatoPlc AnalizzaXml(string percorso, CancellationToken ct)
    {
        // XmlResolver = null: anche se SimaticML contiene riferimenti esterni
        // (schemaLocation, entita' DOCTYPE), l'analisi resta locale e
        // deterministica, niente I/O di rete ne' fetch di file esterni.
        var impostazioniXml = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 33_554_432 };
        // DTD processing is prohibited and the document is capped at a fixed number of characters,
        // so a DTD-bearing or oversized file makes the load throw instead of being parsed. Line
        // info is kept because part, call and network line numbers are later read from it.
        using var reader = XmlReader.Create(percorso, impostazioniXml);
        var documento = XDocument.Load(reader, LoadOptions.SetLineInfo);
        // Only a root named Document is accepted. The block is the first child whose local name
        // starts with SW.Blocks.; names are compared by local name, so any namespace is accepted.
        if (documento.Root is null || documento.Root.Name.LocalName != "Document")
        {
            throw new InvalidOperationException("Radice SimaticML non valida.");
        }
        var blocco = documento.Root.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal));
        if (blocco is null)
        {
            // When no block is present, the error names the first child that is not Engineering or
            // DocumentInfo, or "vuoto" if there is none. Exports of other object kinds are
            // therefore reported by what they contain.
            var primoNonBlocco = documento.Root.Elements()
                .FirstOrDefault(e => e.Name.LocalName is not "Engineering" and not "DocumentInfo")?.Name.LocalName ?? "vuoto";
            throw new InvalidOperationException(
                $"L'XML SimaticML '{Path.GetFileName(percorso)}' contiene '{primoNonBlocco}' e non un blocco logico PLC (OB/FB/FC/DB).");
        }
        return AnalizzaElementoBloccoSimaticMl(blocco, Path.GetFileNameWithoutExtension(percorso), ct);
    }

    /// <summary>
    /// Analizza un elemento <c>SW.Blocks.*</c> gia' caricato, senza ripassare
    /// dal caricamento del file.
    /// </summary>
    public static BloccoAnalizzatoPlc AnalizzaElementoBloccoSimaticMl(XElement blocco, string nomePredefinito, CancellationToken ct = default)
    {
        // The block kind is the suffix after SW.Blocks., so SW.Blocks.FB gives FB; an element
        // passed in without that prefix keeps its full local name. The kind later decides whether
        // interface members count as data block statics and which default language applies.
        var nodoBlocco = blocco.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal)
            ? blocco.Name.LocalName["SW.Blocks.".Length..]
            : blocco.Name.LocalName;

        var attributi = blocco.Elements().FirstOrDefault(e => e.Name.LocalName == "AttributeList");
        var nomeBlocco = attributi?.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value.Trim();
        // A missing or blank Name falls back to the caller's name, which for files is the file
        // name without extension.
        if (string.IsNullOrWhiteSpace(nomeBlocco)) nomeBlocco = nomePredefinito;
        var linguaggioPredefinito = attributi?.Elements().FirstOrDefault(e => e.Name.LocalName == "ProgrammingLanguage")?.Value.Trim();
        // Networks without their own language inherit this block default: DB for global and
        // instance data blocks, LAD otherwise.
        if (string.IsNullOrWhiteSpace(linguaggioPredefinito))
        {
            linguaggioPredefinito = nodoBlocco is "GlobalDB" or "InstanceDB" ? "DB" : "LAD";
        }
        // A missing or non-numeric Number leaves the block number at 0, because TryParse writes 0
        // on failure.
        int.TryParse(attributi?.Elements().FirstOrDefault(e => e.Name.LocalName == "Number")?.Value.Trim(), out var numeroBlocco);

        var membriInterfaccia = new List<MembroDbEstratto>();
        var membriStatici = new List<MembroDbEstratto>();
        var interfaccia = attributi?.Elements().FirstOrDefault(e => e.Name.LocalName == "Interface");
        if (interfaccia is not null)
        {
            // Members of data blocks go to the statics list and members of any other block to the
            // interface list. Each Section name becomes the path prefix, e.g.
            // Static/Motore/Velocita.
            foreach (var sezione in interfaccia.Descendants().Where(x => x.Name.LocalName == "Section" && !x.Ancestors().Any(a => a.Name.LocalName == "Member")))
            {
                var nomeSezione = (string?)sezione.Attribute("Name") ?? "";
                EstraiMembriSezione(sezione, nomeSezione, (nodoBlocco is "GlobalDB" or "InstanceDB") ? membriStatici : membriInterfaccia);
            }
        }

        // Compile units are collected at any depth and numbered from 1 in document order. Units
        // without a source still consume a number, so network indexes follow their position in the
        // export.
        var compileUnits = blocco.Descendants()
            .Where(e => e.Name.LocalName == "SW.Blocks.CompileUnit")
            .ToArray();

        var reti = new List<ReteBloccoEstratta>();
        var indiceRete = 0;

        foreach (var compileUnit in compileUnits)
        {
            ct.ThrowIfCancellationRequested();
            indiceRete++;
            var attributiRete = compileUnit.Elements().FirstOrDefault(e => e.Name.LocalName == "AttributeList");
            // A network's own ProgrammingLanguage overrides the block default; its value is used
            // as is, without trimming.
            var linguaggioRete = attributiRete?.Elements().FirstOrDefault(e => e.Name.LocalName == "ProgrammingLanguage")?.Value
                                 ?? linguaggioPredefinito;
            var titoloRete = LeggiTestoMultilingua(compileUnit, "Title");
            var commentoRete = LeggiTestoMultilingua(compileUnit, "Comment");

            // The first child of NetworkSource decides the reader: FlgNet for graphical networks,
            // StructuredText for SCL, StatementList for STL. A unit without a source yields an
            // empty network record.
            var rete = attributiRete?.Elements().FirstOrDefault(e => e.Name.LocalName == "NetworkSource")?.Elements().FirstOrDefault();
            if (rete is null)
            {
                reti.Add(new ReteBloccoEstratta(indiceRete, titoloRete, commentoRete, linguaggioRete, Array.Empty<CatenaLogicaEstratta>(), Array.Empty<ContattoUsatoPlc>(), Array.Empty<ChiamataReteEstratta>(), Array.Empty<string>()));
                continue;
            }

            if (rete.Name.LocalName == "FlgNet")
            {
                var (catene, contatti, chiamate) = AnalizzaFlgNet(nomeBlocco, linguaggioRete, indiceRete, titoloRete, rete);
                reti.Add(new ReteBloccoEstratta(indiceRete, titoloRete, commentoRete, linguaggioRete, catene, contatti, chiamate, Array.Empty<string>()));
            }
            else if (rete.Name.LocalName == "StructuredText")
            {
                var testo = RicostruisciTestoStructuredText(rete);
                var righeSorgente = testo.Split('\n').Select(r => r.TrimEnd('\r')).Where(r => r.Length > 0).ToArray();
                // SCL token lines are counted from the StructuredText element's line in the XML
                // file. Chain and contact line numbers therefore point into the export rather than
                // into the rebuilt text.
                var rigaBase = rete is IXmlLineInfo lineInfo && lineInfo.HasLineInfo() ? lineInfo.LineNumber : 1;
                var (catene, contatti) = AnalizzaCorpoScl(nomeBlocco, "SCL", indiceRete, titoloRete, testo, rigaBase, ct);
                reti.Add(new ReteBloccoEstratta(indiceRete, titoloRete, commentoRete, "SCL", catene, contatti, Array.Empty<ChiamataReteEstratta>(), righeSorgente));
            }
            else if (rete.Name.LocalName == "StatementList")
            {
                // Statement-list networks are not parsed into chains; only their rebuilt lines are
                // kept, labelled STL when the network language is blank.
                var righe = EstraiRigheStatementList(rete);
                reti.Add(new ReteBloccoEstratta(indiceRete, titoloRete, commentoRete, string.IsNullOrWhiteSpace(linguaggioRete) ? "STL" : linguaggioRete, Array.Empty<CatenaLogicaEstratta>(), Array.Empty<ContattoUsatoPlc>(), Array.Empty<ChiamataReteEstratta>(), righe));
            }
            else
            {
                // Formato di rete non riconosciuto: si conservano i testi foglia
                // per non perdere in silenzio il contenuto.
                var righe = rete.Descendants()
                    .Where(e => !e.HasElements && !string.IsNullOrWhiteSpace(e.Value))
                    .Select(e => $"{e.Name.LocalName}: {e.Value.Trim()}")
                    .ToArray();
                reti.Add(new ReteBloccoEstratta(indiceRete, titoloRete, commentoRete, linguaggioRete, Array.Empty<CatenaLogicaEstratta>(), Array.Empty<ContattoUsatoPlc>(), Array.Empty<ChiamataReteEstratta>(), righe));
            }
        }

        return new BloccoAnalizzatoPlc(nomeBlocco, nodoBlocco, linguaggioPredefinito, numeroBlocco, reti, membriStatici, membriInterfaccia);
    }

    /// <summary>
    /// Walks Member elements recursively, building slash-separated paths. A member with nested
    /// Member children is a structure, and only its leaves are added. A member with Sections is
    /// descended through each section with the member path as prefix. A member with neither becomes
    /// one record with its Datatype, StartValue, Remanence and first comment text. Members with a
    /// blank name are skipped together with everything nested in them.
    /// </summary>
    private static void EstraiMembriSezione(XElement contenitore, string prefisso, List<MembroDbEstratto> destinazione)
    {
        foreach (var membro in contenitore.Elements().Where(e => e.Name.LocalName == "Member"))
        {
            var nome = (string?)membro.Attribute("Name") ?? "";
            var tipoRaw = (string?)membro.Attribute("Datatype") ?? "";
            var remanenza = (string?)membro.Attribute("Remanence");
            if (string.IsNullOrWhiteSpace(nome)) continue;
            var nomeCompleto = string.IsNullOrEmpty(prefisso) ? nome : prefisso + "/" + nome;
            var startValue = membro.Elements().FirstOrDefault(e => e.Name.LocalName == "StartValue")?.Value;
            var commento = membro.Elements().FirstOrDefault(e => e.Name.LocalName == "Comment")
                ?.Descendants().FirstOrDefault(e => e.Name.LocalName == "MultiLanguageText")?.Value;
            var membriDiretti = membro.Elements().Where(e => e.Name.LocalName == "Member").ToArray();
            var sezioniDirette = membro.Elements().Where(e => e.Name.LocalName == "Sections")
                .SelectMany(s => s.Elements().Where(x => x.Name.LocalName == "Section")).ToArray();
            if (membriDiretti.Length > 0)
            {
                // STRUCT: membri annidati senza Datatype scalare proprio, li scendo ricorsivamente.
                EstraiMembriSezione(membro, nomeCompleto, destinazione);
            }
            else if (sezioniDirette.Length > 0)
            {
                // Tipo con sezioni proprie (UDT/istanza): scendo in ciascuna sotto-sezione.
                foreach (var sotto in sezioniDirette)
                {
                    EstraiMembriSezione(sotto, nomeCompleto, destinazione);
                }
            }
            else
            {
                destinazione.Add(new MembroDbEstratto(nomeCompleto, tipoRaw, startValue, remanenza, commento));
            }
        }
    }

    /// <summary>
    /// Returns the Title or Comment text of a compile unit. The first item whose Culture starts
    /// with "it" wins; otherwise it takes the first item with non-blank text, and returns an empty
    /// string when nothing matches.
    /// </summary>
    private static string LeggiTestoMultilingua(XElement compileUnit, string composizione)
    {
        var multi = compileUnit.Element("ObjectList")?
            .Elements().FirstOrDefault(e => e.Name.LocalName == "MultilingualText"
                && (string?)e.Attribute("CompositionName") == composizione);
        if (multi is null) return "";
        var items = multi.Descendants().Where(e => e.Name.LocalName == "MultilingualTextItem").ToArray();
        var preferito = items.FirstOrDefault(i =>
                (i.Element("AttributeList")?.Element("Culture")?.Value ?? "").StartsWith("it", StringComparison.OrdinalIgnoreCase))
            ?? items.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.Element("AttributeList")?.Element("Text")?.Value));
        return preferito?.Element("AttributeList")?.Element("Text")?.Value?.Trim() ?? "";
    }

    // -------------------------------------------------------------------
    // FlgNet: grafo di Parts/Wires dello standard SimaticML (UId/Powerrail/
    // IdentCon/NameCon/Negated). Ricostruzione deterministica a ritroso a
    // partire dalla bobina.
    // -------------------------------------------------------------------

    private sealed record AccessoFlg(string UId, string Scope, string Testo, string? IndirizzoDiretto, string? TipoDiretto, int Riga);
    /// <summary>
    /// A graphical part with its instruction name (Contact, Coil, O, A, TON...), the set of negated
    /// pin names and its XML line. The line orders contacts and coils, and the element is kept so
    /// timer instance data can be read from it.
    /// </summary>
    private sealed record ParteFlg(string UId, string Nome, HashSet<string> PinNegati, int Riga, XElement Elemento);
    /// <summary>
    /// One wire endpoint as seen from a destination pin. An access feeds through the pseudo pin
    /// "ident", a part through a named output pin, and the power rail is marked by Powerrail with
    /// an empty UId and pin.
    /// </summary>
    private sealed record PinRef(string UId, string Pin, bool Powerrail = false);

    private static (IReadOnlyList<CatenaLogicaEstratta> Catene, IReadOnlyList<ContattoUsatoPlc> Contatti, IReadOnlyList<ChiamataReteEstratta> Chiamate)
        AnalizzaFlgNet(string nomeBlocco, string linguaggio, int numeroRete, string titoloRete, XElement flgNet)
    {
        // Every element lookup in the network uses the FlgNet namespace, so Parts, Wires and
        // Negated must share it. Parts are indexed first, then the pin map is built, then
        // contacts, coil chains and call records are emitted. All local functions below read the
        // same dictionaries and the shared id counter, so indexing must be complete before any
        // chain is resolved.
        XNamespace ns = flgNet.Name.Namespace;

        // 1) Accessi (indirizzi/simboli/costanti), parti (contatti/bobine/blocchi/confronti) e chiamate.
        var accessi = new Dictionary<string, AccessoFlg>(StringComparer.Ordinal);
        var parti = new Dictionary<string, ParteFlg>(StringComparer.Ordinal);
        var chiamateXml = new Dictionary<string, XElement>(StringComparer.Ordinal);

        var partiXml = flgNet.Element(ns + "Parts");
        if (partiXml is not null)
        {
            foreach (var parte in partiXml.Elements())
            {
                // Entries without a UId cannot be wired and are dropped; a repeated UId overwrites
                // the earlier entry in its dictionary.
                var uid = (string?)parte.Attribute("UId") ?? "";
                if (uid.Length == 0) continue;
                var rigaParte = parte is IXmlLineInfo li && li.HasLineInfo() ? li.LineNumber : 1;
                if (parte.Name.LocalName == "Access")
                {
                    var scope = (string?)parte.Attribute("Scope") ?? "";
                    var (testo, indirizzo, tipo) = LeggiAccessoFlg(parte);
                    accessi[uid] = new AccessoFlg(uid, scope, testo, indirizzo, tipo, rigaParte);
                }
                else if (parte.Name.LocalName == "Part")
                {
                    var nome = (string?)parte.Attribute("Name") ?? "";
                    // A Negated element without a Name is taken as negating the operand pin; pin
                    // names compare case-insensitively.
                    var pinNegati = parte.Elements(ns + "Negated")
                        .Select(n => (string?)n.Attribute("Name") ?? "operand")
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    parti[uid] = new ParteFlg(uid, nome, pinNegati, rigaParte, parte);
                }
                else if (parte.Name.LocalName == "Call")
                {
                    chiamateXml[uid] = parte;
                }
            }
        }

        // 2) Wires -> mappa "destinazione:pin" -> sorgenti. Ogni Wire ha 1 sorgente + N destinazioni.
        var ingressiPin = new Dictionary<(string UId, string Pin), List<PinRef>>();
        // The pin map keys are (destination UId, pin name), and each value lists every source
        // wired to that pin; a pin with several sources is later turned into an OR. The first
        // child of a Wire is the source, and only NameCon children after it are recorded as
        // destinations. Sources of any other kind, and wires with fewer than two children, add
        // nothing.
        var wiresXml = flgNet.Element(ns + "Wires");
        if (wiresXml is not null)
        {
            foreach (var wire in wiresXml.Elements(ns + "Wire"))
            {
                var elementi = wire.Elements().ToArray();
                if (elementi.Length < 2) continue;
                var sorgenteXml = elementi[0];
                PinRef? sorgente = sorgenteXml.Name.LocalName switch
                {
                    "Powerrail" => new PinRef("", "", Powerrail: true),
                    "IdentCon" => new PinRef((string?)sorgenteXml.Attribute("UId") ?? "", "ident"),
                    "NameCon" => new PinRef((string?)sorgenteXml.Attribute("UId") ?? "", (string?)sorgenteXml.Attribute("Name") ?? ""),
                    _ => null
                };
                if (sorgente is null) continue;
                for (var i = 1; i < elementi.Length; i++)
                {
                    if (elementi[i].Name.LocalName != "NameCon") continue;
                    var destUid = (string?)elementi[i].Attribute("UId") ?? "";
                    var destPin = (string?)elementi[i].Attribute("Name") ?? "";
                    if (destUid.Length == 0 || destPin.Length == 0) continue;
                    AggiungiIngresso(destUid, destPin, sorgente);
                }
            }
        }

        // 3) Contatti usati e bobine: ricostruzione a ritroso dal pin "in" di Coil/SCoil/RCoil/...
        var catene = new List<CatenaLogicaEstratta>();
        var contatti = new List<ContattoUsatoPlc>();
        var idProgressivo = 0;

        // Every contact with a wired operand is listed once, in XML line order, and is marked
        // negated when its operand pin is negated. Contacts whose operand is unwired are left out.
        foreach (var p in parti.Values.Where(x => x.Nome is "Contact" or "PContact" or "NContact").OrderBy(x => x.Riga))
        {
            var operando = TestoOperando(p.UId, "operand");
            if (string.IsNullOrWhiteSpace(operando)) continue;
            contatti.Add(new ContattoUsatoPlc(nomeBlocco, linguaggio, numeroRete, p.Riga, operando, p.PinNegati.Contains("operand"), titoloRete));
        }

        // Each coil becomes one chain. Its operand gives the symbol, or "Bobina_" plus the UId
        // when nothing is wired. Its in pin is resolved backwards with a fresh visited set. On a
        // plain Coil, a negated operand marks a negated coil.
        foreach (var bobina in parti.Values.Where(x => x.Nome is "Coil" or "SCoil" or "RCoil" or "PCoil" or "NCoil").OrderBy(x => x.Riga))
        {
            var accessoBobina = AccessoOperando(bobina.UId, "operand");
            var simboloBobina = accessoBobina?.Testo ?? "Bobina_" + bobina.UId;
            var ingresso = RisolviPin(bobina.UId, "in", bobina.PinNegati.Contains("in"), new HashSet<string>(StringComparer.Ordinal));
            var tipoBobina = bobina.Nome switch
            {
                "SCoil" => "SET -(S)-",
                "RCoil" => "RESET -(R)-",
                "PCoil" => "FRONTE_P -(P)-",
                "NCoil" => "FRONTE_N -(N)-",
                _ => bobina.PinNegati.Contains("operand") ? "BOBINA_NEGATA -(/)-" : "BOBINA -( )-"
            };
            // The root keeps the part name (Coil, SCoil...) as its operator, and its only child is
            // the resolved input; ValutaAlbero compares that input with the live output value.
            var radice = new NodoLogicoPlc(ProssimoId(), "USCITA", $"{simboloBobina} [{tipoBobina}]", simboloBobina, accessoBobina?.IndirizzoDiretto, accessoBobina?.TipoDiretto ?? "Bool", bobina.PinNegati.Contains("operand"), bobina.Nome, null, new[] { ingresso }, null, null, null, "non_valutato", null, null);
            catene.Add(new CatenaLogicaEstratta(nomeBlocco, linguaggio, numeroRete, titoloRete, simboloBobina, tipoBobina, bobina.Riga, radice));
        }

        // 4) Chiamate di blocco: pin cablati (operando diretto o espressione
        // sintetizzata) e, se l'EN non e' fisso, una catena per l'abilitazione.
        var chiamate = new List<ChiamataReteEstratta>();
        // Each call's wired pins are taken in ordinal name order. A pin fed directly by an access
        // keeps the access text. Otherwise the pin's source tree is summarized by
        // SintetizzaEspressione, and a pin fed only by the power rail is left out.
        foreach (var (cUid, callElem) in chiamateXml)
        {
            var callInfo = callElem.Elements().FirstOrDefault(e => e.Name.LocalName == "CallInfo");
            if (callInfo is null) continue;
            var nomeIstanza = (string?)callInfo.Attribute("Name") ?? "";
            var tipoBlocco = (string?)callInfo.Attribute("BlockType") ?? "";
            var componentiIstanza = callInfo.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
            var nomeIstanzaStorage = componentiIstanza is null ? null : UnisciComponenti(componentiIstanza);
            var pinDiretti = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var chiave in ingressiPin.Keys.Where(k => k.UId == cUid).OrderBy(k => k.Pin, StringComparer.Ordinal))
            {
                var diretto = TestoOperando(cUid, chiave.Pin);
                if (diretto is not null)
                {
                    pinDiretti[chiave.Pin] = diretto;
                    continue;
                }
                var nodoPin = RisolviPin(cUid, chiave.Pin, false, new HashSet<string>(StringComparer.Ordinal));
                if (nodoPin.TipoNodo != "POWERRAIL") pinDiretti[chiave.Pin] = SintetizzaEspressione(nodoPin);
            }
            chiamate.Add(new ChiamataReteEstratta(nomeIstanza, tipoBlocco, nomeIstanzaStorage, pinDiretti));

            // An enable chain is emitted only when en is wired to something other than the rail,
            // so unconditional calls produce no chain. The symbol includes the instance storage
            // name when there is one, e.g. "Pompa (DB_Pompa).EN".
            if (ingressiPin.ContainsKey((cUid, "en")))
            {
                var nodoEn = RisolviPin(cUid, "en", false, new HashSet<string>(StringComparer.Ordinal));
                if (nodoEn.TipoNodo != "POWERRAIL")
                {
                    var simbolo = nomeIstanzaStorage is { Length: > 0 } ? $"{nomeIstanza} ({nomeIstanzaStorage}).EN" : $"{nomeIstanza}.EN";
                    var rigaCallXml = callElem is IXmlLineInfo liCall && liCall.HasLineInfo() ? liCall.LineNumber : 1;
                    var abilitazione = new NodoLogicoPlc(ProssimoId(), "USCITA", $"{simbolo} [ABILITAZIONE EN]", simbolo, null, "Bool", false, "EN", null, new[] { nodoEn }, null, null, null, "non_valutato", null, null);
                    catene.Add(new CatenaLogicaEstratta(nomeBlocco, linguaggio, numeroRete, titoloRete, simbolo, "ABILITAZIONE_CHIAMATA", rigaCallXml, abilitazione));
                }
            }
        }

        return (catene, contatti, chiamate);

        void AggiungiIngresso(string destUid, string destPin, PinRef sorgente)
        {
            if (!ingressiPin.TryGetValue((destUid, destPin), out var lista))
            {
                lista = new List<PinRef>();
                ingressiPin[(destUid, destPin)] = lista;
            }
            lista.Add(sorgente);
        }

        string? TestoOperando(string uid, string pin) => AccessoOperando(uid, pin)?.Testo;

        // Returns the first access wired to the pin through an ident source. Part outputs on the
        // same pin are skipped, so a pin fed by logic rather than by an operand gives null.
        AccessoFlg? AccessoOperando(string uid, string pin)
        {
            if (!ingressiPin.TryGetValue((uid, pin), out var sorgenti)) return null;
            foreach (var s in sorgenti)
            {
                if (s.Pin == "ident" && accessi.TryGetValue(s.UId, out var accesso)) return accesso;
            }
            return null;
        }

        // Ids are unique within one network only, e.g. n3_1, n3_2, because the counter lives in
        // this call and the prefix is the network number.
        string ProssimoId() => $"n{numeroRete}_{++idProgressivo}";

        // Turns one wire source into a node. The rail becomes a TRUE node; an access becomes a
        // constant or an operand, and only the constants TRUE and 1 start true. A call output
        // becomes a CHIAMATA_USCITA leaf named instance.pin, an unknown UId becomes SCONOSCIUTO,
        // and a part is expanded by CostruisciParte.
        NodoLogicoPlc RisolviSorgente(PinRef sorgente, HashSet<string> visitati)
        {
            if (sorgente.Powerrail)
            {
                return new NodoLogicoPlc(ProssimoId(), "POWERRAIL", "Barra di alimentazione (TRUE)", null, null, "Bool", false, null, null, Array.Empty<NodoLogicoPlc>(), "true", "Good", null, "vero", null, null);
            }
            if (sorgente.Pin == "ident" && accessi.TryGetValue(sorgente.UId, out var accesso))
            {
                if (accesso.Scope is "LiteralConstant" or "TypedConstant")
                {
                    var costanteVera = accesso.Testo.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || accesso.Testo == "1";
                    return new NodoLogicoPlc(ProssimoId(), "COSTANTE", accesso.Testo, null, null, "Bool", false, null, accesso.Testo, Array.Empty<NodoLogicoPlc>(), accesso.Testo, "Good", null, costanteVera ? "vero" : "falso", null, null);
                }
                return new NodoLogicoPlc(ProssimoId(), "OPERANDO", accesso.Testo, accesso.Testo, accesso.IndirizzoDiretto, accesso.TipoDiretto ?? "Bool", false, null, null, Array.Empty<NodoLogicoPlc>(), null, null, null, "non_valutato", null, null);
            }
            if (!parti.TryGetValue(sorgente.UId, out var parteSorgente))
            {
                if (chiamateXml.TryGetValue(sorgente.UId, out var chiamata))
                {
                    var uscitaChiamata = ((string?)chiamata.Elements().FirstOrDefault(e => e.Name.LocalName == "CallInfo")?.Attribute("Name") ?? "Call") + "." + sorgente.Pin;
                    return new NodoLogicoPlc(ProssimoId(), "CHIAMATA_USCITA", uscitaChiamata, uscitaChiamata, null, "Bool", false, null, null, Array.Empty<NodoLogicoPlc>(), null, null, null, "non_valutato", null, null);
                }
                return new NodoLogicoPlc(ProssimoId(), "SCONOSCIUTO", "Pin " + sorgente.UId + "." + sorgente.Pin, null, null, null, false, null, null, Array.Empty<NodoLogicoPlc>(), null, null, null, "non_valutato", null, null);
            }
            // The visited key is part UId plus output pin, and it is removed in the finally block,
            // so it tracks only the current path. A real loop ends in a CICLO node, while a part
            // reached through two different branches is rebuilt in each branch.
            var chiaveVisita = sorgente.UId + ":" + sorgente.Pin;
            if (!visitati.Add(chiaveVisita))
            {
                return new NodoLogicoPlc(ProssimoId(), "CICLO", "Riferimento ciclico (" + parteSorgente.Nome + ")", null, null, null, false, null, null, Array.Empty<NodoLogicoPlc>(), null, null, null, "non_valutato", null, null);
            }
            try
            {
                return CostruisciParte(parteSorgente, sorgente.Pin, visitati);
            }
            finally
            {
                visitati.Remove(chiaveVisita);
            }
        }

        // An unwired pin counts as always enabled and returns a TRUE rail node. Rail sources are
        // dropped from the branch list: one remaining source is returned directly, several become
        // an OR, and none becomes a single TRUE node. A negated pin wraps the result in NOT.
        NodoLogicoPlc RisolviPin(string uid, string pin, bool pinNegato, HashSet<string> visitati)
        {
            if (!ingressiPin.TryGetValue((uid, pin), out var sorgenti) || sorgenti.Count == 0)
            {
                return new NodoLogicoPlc(ProssimoId(), "POWERRAIL", "Ingresso non cablato / sempre abilitato", null, null, "Bool", false, null, null, Array.Empty<NodoLogicoPlc>(), "true", "Good", null, "vero", null, null);
            }
            var rami = sorgenti.Select(s => RisolviSorgente(s, visitati)).Where(n => n.TipoNodo != "POWERRAIL").ToList();
            NodoLogicoPlc risultato;
            if (rami.Count == 0)
            {
                risultato = new NodoLogicoPlc(ProssimoId(), "POWERRAIL", "Barra di alimentazione (TRUE)", null, null, "Bool", false, null, null, Array.Empty<NodoLogicoPlc>(), "true", "Good", null, "vero", null, null);
            }
            else if (rami.Count == 1)
            {
                risultato = rami[0];
            }
            else
            {
                risultato = new NodoLogicoPlc(ProssimoId(), "OR", "Parallelo (OR)", null, null, "Bool", false, "OR", null, rami, null, null, null, "non_valutato", null, null);
            }
            if (pinNegato)
            {
                return new NodoLogicoPlc(ProssimoId(), "NOT", "NOT (" + risultato.Etichetta + ")", null, null, "Bool", true, "NOT", null, new[] { risultato }, null, null, null, "non_valutato", null, null);
            }
            return risultato;
        }

        NodoLogicoPlc CostruisciParte(ParteFlg p, string pinUscita, HashSet<string> visitati)
        {
            // The upstream branch comes from in, or from pre when in is unwired, and is null for
            // parts with neither. Contacts and comparisons are placed in series with it; other
            // parts read their own pins.
            var monte = ingressiPin.ContainsKey((p.UId, "in"))
                ? RisolviPin(p.UId, "in", p.PinNegati.Contains("in"), visitati)
                : ingressiPin.ContainsKey((p.UId, "pre"))
                    ? RisolviPin(p.UId, "pre", p.PinNegati.Contains("pre"), visitati)
                    : null;

            switch (p.Nome)
            {
                case "Contact" or "PContact" or "NContact":
                {
                    var accessoContatto = AccessoOperando(p.UId, "operand");
                    var operandoContatto = accessoContatto?.Testo ?? "?";
                    // A negated operand pin makes an NC contact. Edge contacts keep their edge
                    // type even when negated, although their label then shows the NC form.
                    var negato = p.PinNegati.Contains("operand");
                    var tipoContatto = p.Nome switch
                    {
                        "PContact" => "FRONTE_SALITA",
                        "NContact" => "FRONTE_DISCESA",
                        _ => negato ? "CONTATTO_NC" : "CONTATTO_NO"
                    };
                    var etichettaContatto = negato ? "--|/|-- " + operandoContatto
                        : p.Nome == "PContact" ? "--|P|-- " + operandoContatto
                        : p.Nome == "NContact" ? "--|N|-- " + operandoContatto
                        : "--| |-- " + operandoContatto;
                    return InSerieConMonte(new NodoLogicoPlc(ProssimoId(), tipoContatto, etichettaContatto, operandoContatto, accessoContatto?.IndirizzoDiretto, accessoContatto?.TipoDiretto ?? "Bool", negato, null, null, Array.Empty<NodoLogicoPlc>(), null, null, null, "non_valutato", null, null));
                }
                case "O":
                {
                    // O and A boxes take every wired pin whose name starts with in, sorted
                    // case-insensitively and skipping rail-fed ones. With only one input left, the
                    // box disappears and that input is returned.
                    var ramiOr = IngressiFiltrati(pin => pin.StartsWith("in", StringComparison.OrdinalIgnoreCase));
                    if (ramiOr.Count == 1) return ramiOr[0];
                    return new NodoLogicoPlc(ProssimoId(), "OR", "Ramo parallelo (OR)", null, null, "Bool", false, "OR", null, ramiOr, null, null, null, "non_valutato", null, null);
                }
                case "A":
                {
                    var ramiAnd = IngressiFiltrati(pin => pin.StartsWith("in", StringComparison.OrdinalIgnoreCase));
                    if (ramiAnd.Count == 1) return ramiAnd[0];
                    return new NodoLogicoPlc(ProssimoId(), "AND", " Porta AND (FBD)", null, null, "Bool", false, "AND", null, ramiAnd, null, null, null, "non_valutato", null, null);
                }
                case "Not":
                {
                    var ingressoNot = RisolviPin(p.UId, "in", false, visitati);
                    return new NodoLogicoPlc(ProssimoId(), "NOT", "NOT (" + ingressoNot.Etichetta + ")", null, null, "Bool", true, "NOT", null, new[] { ingressoNot }, null, null, null, "non_valutato", null, null);
                }
                case "Eq" or "Ne" or "Gt" or "Ge" or "Lt" or "Le":
                {
                    var operatore = p.Nome switch
                    {
                        "Eq" => "==",
                        "Ne" => "<>",
                        "Gt" => ">",
                        "Ge" => ">=",
                        "Lt" => "<",
                        "Le" => "<=",
                        _ => p.Nome
                    };
                    // Comparison operands must be wired straight from accesses; a constant is
                    // taken from in2 first, then from in1. Non-constant sides become
                    // OPERANDO_MISURA leaves whose type is guessed from the constant. For example,
                    // an untyped symbol compared with 80 is read as DInt, and compared with 80.5
                    // as Real.
                    var primo = AccessoOperando(p.UId, "in1");
                    var secondo = AccessoOperando(p.UId, "in2");
                    var testoPrimo = primo?.Testo ?? "?";
                    var testoSecondo = secondo?.Testo ?? "?";
                    var misure = new List<NodoLogicoPlc>();
                    var costante = secondo is { Scope: "LiteralConstant" or "TypedConstant" } ? secondo.Testo
                        : primo is { Scope: "LiteralConstant" or "TypedConstant" } ? primo.Testo
                        : null;
                    if (primo is not null && primo.Scope is not ("LiteralConstant" or "TypedConstant"))
                    {
                        misure.Add(new NodoLogicoPlc(ProssimoId(), "OPERANDO_MISURA", testoPrimo, testoPrimo, primo.IndirizzoDiretto, IndovinaTipoConfronto(primo.TipoDiretto, primo.IndirizzoDiretto, costante), false, null, null, Array.Empty<NodoLogicoPlc>(), null, null, null, "non_valutato", null, null));
                    }
                    if (secondo is not null && secondo.Scope is not ("LiteralConstant" or "TypedConstant"))
                    {
                        misure.Add(new NodoLogicoPlc(ProssimoId(), "OPERANDO_MISURA", testoSecondo, testoSecondo, secondo.IndirizzoDiretto, IndovinaTipoConfronto(secondo.TipoDiretto, secondo.IndirizzoDiretto, costante), false, null, null, Array.Empty<NodoLogicoPlc>(), null, null, null, "non_valutato", null, null));
                    }
                    // With exactly one measured operand, the comparison node copies that operand's
                    // symbol, address and type so ValutaAlbero can read its value. With two, the
                    // node has no address and its type is Real.
                    var confronto = new NodoLogicoPlc(ProssimoId(), "CONFRONTO", $"{testoPrimo} {operatore} {testoSecondo}",
                        misure.Count == 1 ? misure[0].Simbolo : null,
                        misure.Count == 1 ? misure[0].IndirizzoRisolto : null,
                        misure.Count == 1 ? misure[0].TipoDato : "Real",
                        false, operatore, costante, misure, null, null, null, "non_valutato", null, null);
                    return InSerieConMonte(confronto);
                }
                case "TON" or "TOF" or "TP":
                {
                    // The timer name comes from the part's Instance components. Only then does the
                    // node get a symbol such as T1.Q for the output pin being read; without an
                    // instance the symbol stays null. The IN pin is preferred, with the upstream
                    // branch as fallback, and a rail-fed input leaves the timer with no children.
                    var istanza = p.Elemento.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
                    var nomeTimer = istanza is null ? p.Nome : UnisciComponenti(istanza);
                    var tempo = TestoOperando(p.UId, "PT") ?? "";
                    var ingressoTimer = ingressiPin.ContainsKey((p.UId, "IN"))
                        ? RisolviPin(p.UId, "IN", p.PinNegati.Contains("IN"), visitati)
                        : monte;
                    var figliTimer = ingressoTimer is not null && ingressoTimer.TipoNodo != "POWERRAIL"
                        ? new[] { ingressoTimer }
                        : Array.Empty<NodoLogicoPlc>();
                    var etichettaTimer = tempo.Length > 0 ? $"{p.Nome} {nomeTimer} (PT: {tempo})" : p.Nome + " " + nomeTimer;
                    var simboloTimer = nomeTimer != p.Nome ? nomeTimer + "." + pinUscita : null;
                    return new NodoLogicoPlc(ProssimoId(), "TIMER", etichettaTimer, simboloTimer, null, "Bool", false, p.Nome, tempo, figliTimer, null, null, null, "non_valutato", null, null);
                }
                case "Sr" or "Rs":
                {
                    // Set/reset boxes list each wired pin among s, s1, r and r1 as a PIN_BOX
                    // child, in that fixed order. The node's symbol is the operand, so the
                    // flip-flop's live value can be read.
                    var operandoFlipFlop = AccessoOperando(p.UId, "operand");
                    var pinFlipFlop = new List<NodoLogicoPlc>();
                    foreach (var pin in new[] { "s", "s1", "r", "r1" })
                    {
                        if (!ingressiPin.ContainsKey((p.UId, pin))) continue;
                        var ingressoPin = RisolviPin(p.UId, pin, p.PinNegati.Contains(pin), visitati);
                        pinFlipFlop.Add(new NodoLogicoPlc(ProssimoId(), "PIN_BOX", pin.ToUpperInvariant() + ": " + ingressoPin.Etichetta, null, null, "Bool", false, pin.ToUpperInvariant(), null, new[] { ingressoPin }, null, null, null, "non_valutato", null, null));
                    }
                    return new NodoLogicoPlc(ProssimoId(), "FLIPFLOP", (p.Nome.ToUpperInvariant() + " " + operandoFlipFlop?.Testo).Trim(), operandoFlipFlop?.Testo, operandoFlipFlop?.IndirizzoDiretto, "Bool", false, p.Nome.ToUpperInvariant(), null, pinFlipFlop, null, null, null, "non_valutato", null, null);
                }
                default:
                {
                    // Any other box becomes an ISTRUZIONE node named part.pin with every wired
                    // input except operand, so the drivers of unknown instructions stay in the
                    // tree.
                    var ingressiIstruzione = IngressiFiltrati(pin => pin != "operand");
                    return new NodoLogicoPlc(ProssimoId(), "ISTRUZIONE", p.Nome + "." + pinUscita, null, null, null, false, p.Nome, null, ingressiIstruzione, null, null, null, "non_valutato", null, null);
                }
            }

            List<NodoLogicoPlc> IngressiFiltrati(Func<string, bool> pinAmmesso) =>
                ingressiPin.Keys
                    .Where(k => k.UId == p.UId && pinAmmesso(k.Pin))
                    .OrderBy(k => k.Pin, StringComparer.OrdinalIgnoreCase)
                    .Select(k => RisolviPin(p.UId, k.Pin, p.PinNegati.Contains(k.Pin), visitati))
                    .Where(n => n.TipoNodo != "POWERRAIL")
                    .ToList();

            // Il ramo a monte (pin "in"/"pre") e l'elemento locale stanno in serie.
            NodoLogicoPlc InSerieConMonte(NodoLogicoPlc locale)
            {
                // A rail or missing upstream means the element stands alone. An upstream AND is
                // copied with the element appended and keeps its id, so a run of series contacts
                // becomes one flat AND instead of nested pairs.
                if (monte is null || monte.TipoNodo == "POWERRAIL") return locale;
                if (monte.TipoNodo == "AND")
                {
                    return monte with { Figli = monte.Figli.Append(locale).ToArray() };
                }
                return new NodoLogicoPlc(ProssimoId(), "AND", "Serie (AND)", null, null, "Bool", false, "AND", null, new[] { monte, locale }, null, null, null, "non_valutato", null, null);
            }
        }
    }

    /// <summary>
    /// Returns the display text of an access and, when it resolves to an absolute address, that
    /// address and its type. Constants return their ConstantValue text, or the element's whole text
    /// when that child is missing.
    /// </summary>
    private static (string Testo, string? IndirizzoDiretto, string? TipoDiretto) LeggiAccessoFlg(XElement access)
    {
        var scope = (string?)access.Attribute("Scope") ?? "";
        if (scope is "LiteralConstant" or "TypedConstant")
        {
            var costante = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value?.Trim()
                ?? access.Value.Trim();
            return (costante, null, null);
        }
        if (scope == "Address")
        {
            var indirizzo = access.Elements().FirstOrDefault(e => e.Name.LocalName == "Address");
            if (indirizzo is not null)
            {
                var area = (string?)indirizzo.Attribute("Area") ?? "Memory";
                var tipo = (string?)indirizzo.Attribute("Type") ?? "Bool";
                // BitOffset e' l'offset assoluto in bit: va diviso in byte e bit.
                var bitTotali = int.TryParse((string?)indirizzo.Attribute("BitOffset"), out var bo) ? bo : 0;
                // For example, Area Input, Type Bool and BitOffset 130 give byte 16 and bit 2, so
                // "%I16.2". Byte gives %IB16, Word or Int give %IW16, and any other type gives the
                // double-word form %ID16. Areas other than Input and Output map to %M, and a
                // missing or unparsable offset counts as 0.
                var byteOffset = bitTotali / 8;
                var bitOffset = bitTotali % 8;
                var prefisso = area switch { "Input" => "%I", "Output" => "%Q", _ => "%M" };
                var diretto = tipo == "Bool"
                    ? $"{prefisso}{byteOffset}.{bitOffset}"
                    : tipo == "Byte" ? $"{prefisso}B{byteOffset}"
                    : tipo == "Word" || tipo == "Int" ? $"{prefisso}W{byteOffset}"
                    : $"{prefisso}D{byteOffset}";
                return (diretto, area is "Input" or "Output" or "Memory" ? diretto : null, tipo);
            }
        }
        // Simbolo: <Symbol><Component Name="..."/></Symbol>. Un nome non locale che e'
        // un indirizzo S7 puro viene normalizzato come indirizzo diretto.
        var simbolo = access.Elements().FirstOrDefault(e => e.Name.LocalName == "Symbol");
        if (simbolo is not null)
        {
            // Symbol components are joined with dots. Local variables get the # prefix and are
            // never treated as addresses. A global name written as a bare address, such as "MW20",
            // returns its normalized form "%MW20" and its type.
            var nomeSimbolo = UnisciComponenti(simbolo);
            var nomeCompleto = (scope == "LocalVariable" ? "#" : "") + nomeSimbolo;
            if (scope != "LocalVariable" && EIndirizzoS7Assoluto(nomeCompleto, out var normalizzato, out var tipo))
            {
                return (nomeCompleto, normalizzato, tipo);
            }
            return (nomeCompleto, null, null);
        }
        // <Constant Name="..."> : costante nominale.
        var elementoCostante = access.Elements().FirstOrDefault(e => e.Name.LocalName == "Constant");
        if (elementoCostante is not null)
        {
            return ((string?)elementoCostante.Attribute("Name") ?? elementoCostante.Value.Trim(), null, null);
        }
        // Accesses with no recognized child fall back to their trimmed text content.
        return (access.Value.Trim(), null, null);
    }

    /// <summary>
    /// Joins Component names with dots, skipping unnamed ones, and appends array indexes in
    /// brackets. Each index is the first ConstantValue found in the index element or, failing that,
    /// the components joined inside it; several indexes are separated by commas. For example,
    /// Motori with index 3 gives "Motori[3]".
    /// </summary>
    private static string UnisciComponenti(XElement contenitore)
    {
        var sb = new StringBuilder();
        foreach (var componente in contenitore.Elements().Where(e => e.Name.LocalName == "Component"))
        {
            var nome = (string?)componente.Attribute("Name") ?? "";
            if (nome.Length == 0) continue;
            if (sb.Length > 0) sb.Append('.');
            sb.Append(nome);

            // Un componente puo' contenere un indice d'array (costante o altro
            // accesso): lo serializzo come `[espressione]`.
            var indici = componente.Elements()
                .Where(e => e.Name.LocalName is "Access" or "ConstantValue")
                .Select(e => e.DescendantsAndSelf().FirstOrDefault(x => x.Name.LocalName == "ConstantValue")?.Value ?? UnisciComponenti(e.Elements().FirstOrDefault(x => x.Name.LocalName == "Symbol") ?? e))
                .Where(s => !string.IsNullOrEmpty(s))
                .ToArray();
            if (indici.Length > 0)
            {
                sb.Append('[').Append(string.Join(",", indici)).Append(']');
            }
        }
        return sb.ToString();
    }
}
