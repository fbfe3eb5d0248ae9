/*
 * STAND-IN for the Logix Designer SDK C# client (RockwellAutomation.LogixDesigner.LogixProject).
 * Not the vendor's library and no Logix Designer behind it: the ".ACD" project here is an L5X
 * XML document (RSLogix5000Content/Controller) kept in that file. Partial export and import,
 * executables, protection, safety and save work on that document; the build checks the
 * Structured Text routines (balanced parentheses and IF/END_IF, CASE/END_CASE, FOR/END_FOR,
 * WHILE/END_WHILE, JSR targets) and reports through the logger like the SDK's event messages.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

namespace RockwellAutomation.LogixDesigner;

/// <summary>Riceve i messaggi del progetto (avanzamento, esito della compilazione).</summary>
public interface ILogixLogger
{
    void Log(string message);
}

public enum ImportCollisionOptions { OverwriteOnColl, DiscardOnColl }

public sealed class LogixProject : IDisposable
{
    private readonly string _percorso;
    private readonly XDocument _doc;
    private readonly ILogixLogger? _logger;
    private bool _chiuso;

    private LogixProject(string percorso, XDocument doc, ILogixLogger? logger)
    {
        _percorso = percorso;
        _doc = doc;
        _logger = logger;
    }

    public static Task<LogixProject> OpenLogixProjectAsync(string projectPath, ILogixLogger? logger = null)
    {
        if (!File.Exists(projectPath)) throw new FileNotFoundException("Project file not found.", projectPath);
        XDocument doc;
        try { doc = XDocument.Load(projectPath); }
        catch (System.Xml.XmlException e) { throw new InvalidOperationException("The project file could not be opened: " + e.Message); }
        if (doc.Root?.Name.LocalName != "RSLogix5000Content" || doc.Root.Element("Controller") is null)
            throw new InvalidOperationException("The project file has no controller.");
        logger?.Log($"Opened project {Path.GetFileName(projectPath)}");
        return Task.FromResult(new LogixProject(projectPath, doc, logger));
    }

    private XElement Controller => Aperto().Root!.Element("Controller")!;

    private XDocument Aperto()
    {
        ObjectDisposedException.ThrowIf(_chiuso, this);
        return _doc;
    }

    public Task<string[]> GetAllExecutablesAsync()
    {
        var c = Controller;
        var aoi = c.Elements("AddOnInstructionDefinitions").Elements("AddOnInstructionDefinition")
            .Select(a => $"Controller/AddOnInstructionDefinitions/AddOnInstructionDefinition[@Name='{a.Attribute("Name")?.Value}']");
        var routine = c.Elements("Programs").Elements("Program").SelectMany(p => p.Elements("Routines").Elements("Routine")
            .Select(r => $"Controller/Programs/Program[@Name='{p.Attribute("Name")?.Value}']/Routines/Routine[@Name='{r.Attribute("Name")?.Value}']"));
        return Task.FromResult(aoi.Concat(routine).ToArray());
    }

    private List<XElement> Seleziona(string xpath)
    {
        var trovati = Aperto().Root!.XPathSelectElements(xpath).ToList();
        if (trovati.Count == 0) throw new ArgumentException($"No component at {xpath}.");
        return trovati;
    }

    public Task PartialExportToXmlFileAsync(string xpath, string filePath)
    {
        var bersagli = Seleziona(xpath);
        var radice = Aperto().Root!;
        var primo = bersagli[0];
        // Il contesto: ogni antenato del bersaglio col solo nome, fino al Controller.
        XElement? contesto = null, foglia = null;
        foreach (var antenato in primo.Ancestors().Where(a => a != radice).Reverse())
        {
            var copia = new XElement(antenato.Name, new XAttribute("Use", "Context"));
            foreach (var n in new[] { "Name", "ProcessorType", "MajorRev", "MinorRev" })
                if (antenato.Attribute(n) is { } at) copia.Add(new XAttribute(at));
            if (contesto is null) contesto = copia; else foglia!.Add(copia);
            foglia = copia;
        }
        foreach (var b in bersagli)
        {
            var copia = new XElement(b);
            copia.SetAttributeValue("Use", "Target");
            foglia!.Add(copia);
        }
        var uscita = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement("RSLogix5000Content",
                new XAttribute("SchemaRevision", "1.0"),
                new XAttribute("SoftwareRevision", radice.Attribute("SoftwareRevision")?.Value ?? ""),
                new XAttribute("TargetName", bersagli.Count == 1 ? primo.Attribute("Name")?.Value ?? "" : ""),
                new XAttribute("TargetType", primo.Name.LocalName),
                new XAttribute("ContainsContext", "true"),
                new XAttribute("ExportDate", DateTime.UtcNow.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture)),
                new XAttribute("ExportOptions", "References NoRawData L5KData DecoratedData Context Dependencies ForceProtectedEncoding AllProjDocTrans"),
                contesto));
        uscita.Save(filePath);
        _logger?.Log($"Exported {xpath}");
        return Task.CompletedTask;
    }

    public Task PartialImportFromXmlFileAsync(string xpath, string filePath, ImportCollisionOptions collisionOptions)
    {
        var file = XDocument.Load(filePath);
        var nuovi = file.Descendants().Where(e => (string?)e.Attribute("Use") == "Target").ToList();
        if (nuovi.Count == 0) throw new InvalidOperationException("The import file has no target component.");
        var radice = Aperto().Root!;
        var esistenti = radice.XPathSelectElements(xpath).ToList();
        // Il contenitore: l'XPath senza l'ultimo passo.
        var taglio = xpath.LastIndexOf('/');
        var contenitore = taglio > 0 ? radice.XPathSelectElement(xpath[..taglio]) : null;
        foreach (var n in nuovi)
        {
            var copia = new XElement(n);
            copia.Attribute("Use")?.Remove();
            var uguale = esistenti.FirstOrDefault(e => e.Name == copia.Name && (string?)e.Attribute("Name") == (string?)copia.Attribute("Name"))
                ?? contenitore?.Elements(copia.Name).FirstOrDefault(e => (string?)e.Attribute("Name") == (string?)copia.Attribute("Name"));
            if (uguale is not null)
            {
                if (collisionOptions == ImportCollisionOptions.OverwriteOnColl) uguale.ReplaceWith(copia);
                continue;
            }
            if (contenitore is null) throw new InvalidOperationException($"No container for {xpath}.");
            contenitore.Add(copia);
        }
        _logger?.Log($"Imported {Path.GetFileName(filePath)} at {xpath}");
        return Task.CompletedTask;
    }

    public Task<bool> IsExecutableProtectedAsync(string xpath)
    {
        var e = Seleziona(xpath)[0];
        return Task.FromResult(e.Descendants("EncodedData").Any() || e.Attribute("SourceProtectionType") is not null);
    }

    /// <summary>Un'unita' bloccata (attributo Locked del componente): non si modifica.</summary>
    public Task<bool> IsExecutableLockedAsync(string xpath)
    {
        var e = Seleziona(xpath)[0];
        return Task.FromResult((string?)e.Attribute("Locked") == "true");
    }

    public Task<bool> IsSafetyLockedAsync()
    {
        var c = Controller;
        var modello = (string?)c.Attribute("ProcessorType") ?? "";
        if (!Regex.IsMatch(modello, @"^\d{4}-L\w*S\d?$", RegexOptions.IgnoreCase))
            throw new InvalidOperationException($"The controller {modello} is not a safety controller.");
        return Task.FromResult((string?)c.Attribute("SafetyLocked") == "true");
    }

    public Task<bool> BuildAsync()
    {
        int errori = 0, avvisi = 0;
        var c = Controller;
        var routineNote = new HashSet<string>(c.Descendants("Routine").Select(r => (string?)r.Attribute("Name") ?? ""), StringComparer.OrdinalIgnoreCase);
        foreach (var p in c.Elements("Programs").Elements("Program"))
        foreach (var r in p.Elements("Routines").Elements("Routine").Where(r => (string?)r.Attribute("Type") == "ST"))
        {
            var nome = (string?)r.Attribute("Name") ?? "";
            var righe = r.Descendants("Line").Select(l => (N: (int?)l.Attribute("Number") ?? 0, T: Senzacommenti(l.Value))).ToList();
            foreach (var (n, t) in righe)
            {
                if (t.Count(ch => ch == '(') != t.Count(ch => ch == ')'))
                { errori++; _logger?.Log($"Error: Routine '{nome}' line {n}: unbalanced parentheses."); }
                foreach (Match m in Regex.Matches(t, @"\bJSR\s*\(\s*([A-Za-z_]\w*)", RegexOptions.IgnoreCase))
                    if (!routineNote.Contains(m.Groups[1].Value))
                    { errori++; _logger?.Log($"Error: Routine '{nome}' line {n}: JSR target '{m.Groups[1].Value}' does not exist."); }
            }
            var testo = string.Join("\n", righe.Select(x => x.T));
            foreach (var (apre, chiude) in new[] { ("IF", "END_IF"), ("CASE", "END_CASE"), ("FOR", "END_FOR"), ("WHILE", "END_WHILE"), ("REPEAT", "END_REPEAT") })
            {
                int a = Regex.Matches(testo, $@"(?<![\w_]){apre}\b", RegexOptions.IgnoreCase).Count;
                int z = Regex.Matches(testo, $@"\b{chiude}\b", RegexOptions.IgnoreCase).Count;
                if (a != z) { errori++; _logger?.Log($"Error: Routine '{nome}': {a} {apre} but {z} {chiude}."); }
            }
            if (righe.Count == 0) { avvisi++; _logger?.Log($"Warning: Routine '{nome}' is empty."); }
        }
        _logger?.Log($"Build complete - {errori} error(s), {avvisi} warning(s)");
        return Task.FromResult(errori == 0);
    }

    private static string Senzacommenti(string riga) => Regex.Replace(Regex.Replace(riga, @"//.*$", ""), @"\(\*.*?\*\)", "");

    public Task SaveAsync()
    {
        Aperto().Save(_percorso);
        _logger?.Log($"Saved {Path.GetFileName(_percorso)}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Dispose here only marks the project closed, so later calls throw ObjectDisposedException.
    /// Unsaved changes to the document are lost and nothing else is released, whereas the SDK ends
    /// its Logix Designer session on dispose.
    /// </summary>
    public void Dispose() => _chiuso = true;
}
