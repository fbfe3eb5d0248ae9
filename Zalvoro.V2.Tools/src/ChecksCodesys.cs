/*
 * Two tool handlers drive an engineering IDE copy that is already open, through the shared
 * environment object. The export handler writes the application to a new XML file under the
 * workspace's "lavoro" area. The import handler reads a generated XML file and checks that it is a
 * single visualization with a valid name and GUIDs. It then passes the file to the environment
 * along with a fresh folder under "prove". Both handlers return a ToolResult, and exceptions that
 * MultimarcaFile.Expected accepts become failures instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>Esporta l'applicazione corrente in XML nativo dentro `lavoro`.
/// Il progetto esportato non e un'assunzione di identita: il mappaggio prima di una GUI
/// richiede un'analisi delle convenzioni sul file esportato. Sola lettura rispetto alla
/// copia IDE; produce un nuovo file di lavoro.</summary>
public sealed class CodesysEsportaNativoTool : IToolHandler
{
    private AmbienteCodesysReale ce;

    public CodesysEsportaNativoTool(AmbienteCodesysReale env)
    {
        ce = env;
        // Effect class EngineeringOffline; destinazione is required and id_dispositivo is
        // optional.
        Definition = new ToolDefinition("codesys_esporta_nativo", "Esporta l'applicazione della copia CODESYS/Machine Expert gia aperta in XML nativo, inclusi GUID/albero/visualizzazioni. Non modifica la copia. Usa poi codesys_analizza_export per ricavare identita e collocazione prima di generare una schermata.", EffectClass.EngineeringOffline,
            new[] { new ToolParameter("destinazione", "string", "Nuovo file .xml in lavoro", true), new ToolParameter("id_dispositivo", "string", "Dispositivo se piu applicazioni presenti", false) });
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// The fingerprint is empty, so the target is described here only by AttributiBersaglio.
    /// </summary>
    public string TargetFingerprint(Project p, JsonElement a) => "";

    /// <summary>
    /// The copy path becomes empty when no copy is attached for the project, and the device
    /// defaults to empty.
    /// </summary>
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a) => new Dictionary<string,string>{["copia"] = ce.Collegata(p.ProjectId)?.Percorso ?? "", ["dispositivo"] = Args.Str(a,"id_dispositivo","")};

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            string d = Args.Str(a,"destinazione",null);
            // The extension is checked before any path is resolved and ignores case, so "Out.XML"
            // passes.
            if (!d.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Export .xml richiesto.");
            string p = ctx.Project.Workspace.ResolveInside("lavoro", d);
            // Refusing an existing file keeps an earlier export from being overwritten.
            if (System.IO.File.Exists(p)) throw new System.IO.IOException("Destinazione gia esistente: usare un nuovo nome.");
            // Creating the parent directory lets nested names such as "sub/a.xml" resolve to a
            // writable place.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
            var esito = ce.EsportaNativo(ctx.Project.ProjectId, p, Args.Str(a,"id_dispositivo",""));
            // Checked after the call because the environment's result alone does not show that the
            // file was written.
            if (!System.IO.File.Exists(p)) throw new System.IO.IOException("L'IDE non ha prodotto il file nativo.");
            // The reply carries the caller's relative name, not the resolved path, together with
            // the hash of the written file.
            return Task.FromResult(ToolResult.Success(new{esito,file=d,sha256=MultimarcaFile.Hash(p),autorizzativo=false}));
        } catch (Exception ex) when (MultimarcaFile.Expected(ex)) { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
}

/// <summary>Importa un XML nativo come NUOVA visualizzazione nella copia gia aperta.
/// Nome, GUID e contenitore vengono validati prima dell'importazione.</summary>
public sealed class CodesysImportaVisualizzazioneTool : IToolHandler
{
    private AmbienteCodesysReale ce;

    public CodesysImportaVisualizzazioneTool(AmbienteCodesysReale env)
    {
        ce = env;
        // Effect class EngineeringWrite, unlike the export handler.
        Definition = new ToolDefinition("codesys_importa_visualizzazione", "Importa UNA NUOVA visualizzazione XML nativa nella copia CODESYS/Machine Expert gia aperta. Conserva archivio, controlla identita e contenitore, rifiuta nomi/GUID esistenti, salva solo dopo rilettura. Richiede assenso engineering per il contenuto esatto. Poi usa il normale strumento di compilazione: importato non significa compilato.", EffectClass.EngineeringWrite,
            new[] { new ToolParameter("percorso", "string", "XML generato in lavoro", true), new ToolParameter("id_dispositivo", "string", "Dispositivo se piu applicazioni presenti", false) });
    }

    public ToolDefinition Definition { get; }

    public string TargetFingerprint(Project p, JsonElement a)
    {
        // Resolved the same way as in ExecuteAsync, so the fingerprint covers the same file
        // content that would be imported.
        string f = MultimarcaFile.Input(p, Args.Str(a,"percorso",null), ".xml");
        return Fingerprint.Of(p.ProjectId, ce.Collegata(p.ProjectId)?.Percorso ?? "", Args.Str(a,"id_dispositivo",""), MultimarcaFile.Hash(f));
    }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a) => new Dictionary<string,string>{["copia"] = ce.Collegata(p.ProjectId)?.Percorso ?? "", ["dispositivo"] = Args.Str(a,"id_dispositivo","")};

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            string p = MultimarcaFile.Input(ctx.Project, Args.Str(a,"percorso",null), ".xml");
            string xml = System.IO.File.ReadAllText(p);
            // Validation runs before the IDE is contacted; an invalid file throws here and nothing
            // reaches the environment.
            var m = Validate(xml);
            // Each import gets its own folder, named by a new GUID in "N" form (32 hex digits, no
            // dashes) under prove/codesys-visu.
            var proof = ctx.Project.Workspace.ResolveInside("prove", "codesys-visu/" + Guid.NewGuid().ToString("N"));
            // The whole XML is passed along with the validated name, GUID and parent GUID.
            var result = ce.ImportaVisualizzazione(ctx.Project.ProjectId, xml, m.Name, m.Guid, m.Parent, proof, Args.Str(a,"id_dispositivo",""));
            return Task.FromResult(ToolResult.Success(result));
        } catch (Exception ex) when (MultimarcaFile.Expected(ex)) { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }

    /// <summary>Extracts and validates the exact intent to import. Required values
    /// are syntactically sound; they do not make a cross-document fact verified.</summary>
    public static (string Name,string Guid,string Parent) Validate(string xml)
    {
        XElement root = MultimarcaFile.Xml(xml).Root ?? throw new InvalidOperationException("XML vuoto.");
        // The root must be a Single element with exactly this Type value; any other root is
        // refused.
        if (root.Name != "Single" || (string?)root.Attribute("Type") != "{6198ad31-4b98-445c-927f-3258a0e82fe3}") throw new InvalidOperationException("Richiesta una sola visualizzazione nativa; non un export di progetto generico.");
        // SingleOrDefault throws if two MetaObject children exist; if none exists, the message
        // below is used.
        var meta = root.Elements("Single").SingleOrDefault(e => (string?)e.Attribute("Name") == "MetaObject") ?? throw new InvalidOperationException("MetaObject assente.");
        // Single throws when a field is missing or repeated, so each required value must appear
        // exactly once.
        string Value(string name) => meta.Elements("Single").Single(e => (string?)e.Attribute("Name") == name).Value;
        string name = Value("Name");
        // The name has one letter or underscore, then at most 79 letters, digits or underscores:
        // "_Pagina1" passes, while "1Pagina" and "Pagina-1" fail.
        if (!System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]{0,79}$")) throw new InvalidOperationException("Nome della visualizzazione non valido.");
        // Guid.Parse throws on malformed text; ToString() gives the lowercase dashed form without
        // braces, whatever form the file used.
        return (name, Guid.Parse(Value("Guid")).ToString(), Guid.Parse(Value("ParentGuid")).ToString());
    }
}
