/*
 * Groups offline tools that work on CODESYS files in the project's "lavoro" area without opening
 * an IDE or a PLC. MultimarcaFile holds the shared helpers: checked input resolution, hardened XML
 * loading, hashing, create-only writes, and running a packaged Python generator in a throwaway
 * folder. The export analyzer reads an XML export directly and pages its objects. The catalogue
 * and generation tools both go through Cds, which unpacks the embedded script, sends a JSON
 * request on stdin and reads a JSON reply. Errors judged expected become failure results, and any
 * other exception propagates.
 */
using System.Xml;
using System.Xml.Linq;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public static class MultimarcaOfflineTools
{
    /// <summary>
    /// A new list of fresh handler instances is built on every call.
    /// </summary>
    public static IReadOnlyList<IToolHandler> Create() =>
    [
        new CodesysAnalizzaExportTool(), new CodesysCatalogoVisualizzazioneTool(), new CodesysGeneraVisualizzazioneTool(),
        new TwinCatLeggiProgettoTool(), new TwinCatModificaPouTool(), new TwinCatCompilaCopiaTool()
    ];
}
internal static class MultimarcaFile
{
    /// <summary>
    /// The limit is 8 × 1024 × 1024 = 8,388,608 bytes. It caps input file size here and the
    /// character count of parsed XML in Xml.
    /// </summary>
    public const long MaxBytes = 8L * 1024 * 1024;
    /// <summary>
    /// Resolves the path inside "lavoro", checks it, and only then checks the extension and size.
    /// Extensions must include the leading dot, for example ".xml", because Path.GetExtension
    /// returns it that way.
    /// </summary>
    public static string Input(Project p, string relative, params string[] extensions)
    {
        var path = p.Workspace.ResolveInside("lavoro", relative);
        NavigazioneFile.VerificaFile(p.Workspace, "lavoro", path);
        if (!extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("Estensione richiesta: " + string.Join(", ", extensions));
        if (new FileInfo(path).Length > MaxBytes) throw new InvalidOperationException("File oltre 8 MiB.");
        return path;
    }
    /// <summary>
    /// Parses the text twice. The first pass streams it only to reject DTDs, external resolution,
    /// oversized input and depth beyond 128; only text that passes is loaded into an XDocument.
    /// </summary>
    public static XDocument Xml(string text)
    {
        // Prepasso: bombe XML e DOCTYPE si fermano prima del DOM.
        using (var measure = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxBytes }))
            while (measure.Read()) if (measure.Depth > 128) throw new XmlException("XML troppo annidato.");
        using var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxBytes });
        // Whitespace is preserved so the loaded document keeps the text layout of the source.
        return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
    }
    /// <summary>
    /// Gives the uppercase hex SHA-256 of the whole file's bytes. Tools return it so a caller can
    /// tie a result to the exact file read or written.
    /// </summary>
    public static string Hash(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
    /// <summary>
    /// Used as an exception filter by the tools. Exceptions of these types become failure results,
    /// and any other type keeps propagating.
    /// </summary>
    public static bool Expected(Exception ex) => ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or FormatException or JsonException or XmlException or PolicyViolationException or System.ComponentModel.Win32Exception;
    /// <summary>
    /// FileMode.CreateNew makes the write fail with an IOException if the target already exists, so
    /// an existing file is never overwritten. Content is written as UTF-8 without a byte-order
    /// mark.
    /// </summary>
    public static string SaveNew(Project p, string relative, string content)
    {
        var target = p.Workspace.ResolveInside("lavoro", relative); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var fs = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None); using var w = new StreamWriter(fs, new System.Text.UTF8Encoding(false)); w.Write(content); return target;
    }
    /// <summary>
    /// Each call gets its own directory under "prove", named by a new GUID without dashes, so
    /// concurrent runs do not share files.
    /// </summary>
    public static string Runtime(Project p) { var dir = p.Workspace.ResolveInside("prove", "multimarca/" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
    /// <summary>
    /// Copies an embedded resource named with the "Zalvoro.V2.Tools.Multimarca." prefix to a new
    /// file, and fails if the resource is absent or the destination exists.
    /// </summary>
    public static void Resource(string name, string destination)
    {
        using var input = typeof(MultimarcaOfflineTools).Assembly.GetManifestResourceStream("Zalvoro.V2.Tools.Multimarca." + name) ?? throw new InvalidOperationException("Componente multimarca non incluso nel pacchetto: " + name);
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None); input.CopyTo(output);
    }
    /// <summary>
    /// Unpacks the script and its zipped dependencies into a fresh runtime folder, runs Python
    /// there, and returns the "result" element of the reply. The finally block deletes the folder
    /// even on failure, ignoring I/O and access errors during cleanup.
    /// </summary>
    public static async Task<JsonElement> Cds(Project p, object input, CancellationToken ct)
    {
        var dir=Runtime(p);
        try{
        Resource("cds_visu.py",Path.Combine(dir,"cds_visu.py")); Resource("cds-visu.zip",Path.Combine(dir,"cds-visu.zip")); ZipFile.ExtractToDirectory(Path.Combine(dir,"cds-visu.zip"),Path.Combine(dir,"vendor"));
        var bundled=Path.Combine(AppContext.BaseDirectory,"python","python.exe");var configured=Environment.GetEnvironmentVariable("ZALVORO_PYTHON");
        // Interpreter choice, in order: python.exe bundled next to the application, then
        // ZALVORO_PYTHON if set, then "python" on Windows or "python3" elsewhere.
        var psi=new ProcessStartInfo(File.Exists(bundled)?bundled:!string.IsNullOrWhiteSpace(configured)?configured:OperatingSystem.IsWindows()?"python":"python3"){WorkingDirectory=dir,CreateNoWindow=true,UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // The -I flag runs Python in isolated mode, ignoring environment variables and user
        // site-packages. The -B flag stops it writing .pyc files into the folder.
        psi.ArgumentList.Add("-I");psi.ArgumentList.Add("-B");psi.ArgumentList.Add(Path.Combine(dir,"cds_visu.py"));
        // The reply must parse as JSON with "ok" true and a zero exit code. Otherwise the reply's
        // "error" text, or stderr when there is none, becomes an InvalidOperationException. A
        // non-JSON stdout throws JsonException here.
        var res = await Run(psi, JsonSerializer.Serialize(input), TimeSpan.FromSeconds(60), ct); using var doc=JsonDocument.Parse(res.Stdout); var root=doc.RootElement.Clone(); if (res.ExitCode != 0 || !root.GetProperty("ok").GetBoolean()) throw new InvalidOperationException(root.TryGetProperty("error", out var e) ? e.GetString() : res.Stderr); return root.GetProperty("result").Clone();
        }finally{try{Directory.Delete(dir,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
    }
    /// <summary>
    /// Runs the process with a timeout linked to the caller's token. When that timeout fires, the
    /// caller's token stays uncancelled, which is how the tools tell a timeout apart from
    /// cancellation.
    /// </summary>
    public static async Task<(int ExitCode,string Stdout,string Stderr)> Run(ProcessStartInfo psi,string input,TimeSpan timeout,CancellationToken ct)
    {
        using var process=Process.Start(psi)??throw new InvalidOperationException("Avvio del componente non riuscito.");
        // Both output streams start draining before stdin is written, so the child cannot block on
        // a full pipe while this side is still writing.
        var stdout=ReadBounded(process.StandardOutput,ct);var stderr=ReadBounded(process.StandardError,ct);using var timer=CancellationTokenSource.CreateLinkedTokenSource(ct);timer.CancelAfter(timeout);
        // Closing stdin signals the end of the request. On any failure, including timeout, a
        // still-running process tree is killed before the exception is rethrown.
        try{await process.StandardInput.WriteAsync(input.AsMemory(),timer.Token);process.StandardInput.Close();await process.WaitForExitAsync(timer.Token);var code=process.ExitCode;return(code,await stdout,await stderr);}catch{if(!process.HasExited)process.Kill(true);throw;}
    }
    /// <summary>
    /// Keeps reading to the end even after the 12 MiB cap is passed, discarding the excess, and
    /// only then throws, so the stream is fully drained.
    /// </summary>
    private static async Task<string> ReadBounded(StreamReader reader,CancellationToken ct){var sb=new System.Text.StringBuilder();var buffer=new char[8192];var exceeded=false;int n;while((n=await reader.ReadAsync(buffer,ct))!=0){if(sb.Length+n<=12*1024*1024)sb.Append(buffer,0,n);else exceeded=true;}if(exceeded)throw new InvalidOperationException("Risposta del componente oltre 12 MiB.");return sb.ToString();}
}
public sealed class CodesysAnalizzaExportTool:IToolHandler
{
    public string TargetFingerprint(Project p, JsonElement a)=>"";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try{
            var path=MultimarcaFile.Input(ctx.Project,Args.Str(a,"percorso"),".xml");var document=MultimarcaFile.Xml(File.ReadAllText(path));
            var offset=Args.Int(a,"offset",0);if(offset<0)throw new ArgumentException("offset deve essere >= 0.");
            // Each "Single" element named "MetaObject" is one object. Its container and path are
            // searched in the parent's descendants, and its type comes from the parent's "Type"
            // attribute. Missing pieces stay null.
            var objects=document.Descendants().Where(e=>e.Name.LocalName=="Single"&&(string?)e.Attribute("Name")=="MetaObject").Select(e=>new{Name=Value(e,"Name"),Guid=Value(e,"Guid"),ParentGuid=Value(e,"ParentGuid"),Container=e.Parent?.Descendants().FirstOrDefault(x=>(string?)x.Attribute("Name")=="ParentSVNodeGuid")?.Value,Path=e.Parent?.Descendants().FirstOrDefault(x=>x.Name.LocalName=="Array"&&(string?)x.Attribute("Name")=="Path")?.Elements().Where(x=>x.Name.LocalName=="Single").Select(x=>x.Value).ToArray(),Type=(string?)e.Parent?.Attribute("Type")}).ToArray();
            // Pages of 100 objects. For example, with 250 objects, offset 0 gives next 100 and
            // offset 200 gives next null. An offset past the end returns an empty page with no
            // next.
            var hash=MultimarcaFile.Hash(path);var total=objects.Length;var selected=objects.Skip(offset).Take(100);int? next=offset+100>=objects.Length?null:offset+100;
            return Task.FromResult(ToolResult.Success(new{sourceHash=hash,total,objects=selected,nextOffset=next,hasMore=next!=null,limitation="Identita lette dall'export; non attestano la compatibilita con altri progetti o versioni."}));
        }catch(Exception ex) when(MultimarcaFile.Expected(ex)){return Task.FromResult(ToolResult.Failure(ex.Message));}
    }
    /// <summary>
    /// Returns the text of the first direct child whose "Name" attribute equals the given name, or
    /// null.
    /// </summary>
    private static string? Value(XElement e,string n)=>e.Elements().FirstOrDefault(x=>(string?)x.Attribute("Name")==n)?.Value;
    public ToolDefinition Definition{get;}=new("codesys_analizza_export","Ispeziona un export XML nativo CODESYS/cds-text-sync in lavoro: nomi, GUID e collocazione. Ricava parentGuid e parentViewGuid da un oggetto fratello reale prima di generare una visualizzazione. Non apre l'IDE.",EffectClass.ReadOnlyAnalysis,new[]{new ToolParameter("percorso","string","Export .xml in lavoro",true),new ToolParameter("offset","integer","Primo oggetto, default zero",false)});
}
public sealed class CodesysCatalogoVisualizzazioneTool:IToolHandler
{
    public string TargetFingerprint(Project p, JsonElement a)=>"";
    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try{
            // With no "tipo", only names and descriptions are listed. A type missing a description
            // gets an empty string.
            var root=await MultimarcaFile.Cds(ctx.Project,new{mode="catalog"},ct);var types=root.GetProperty("types");var requested=Args.Str(a,"tipo","");
            if(requested.Length==0)return ToolResult.Success(new{types=types.EnumerateObject().Select(t=>new{name=t.Name,description=t.Value.TryGetProperty("description",out var d)?d.GetString():""})});
            return types.TryGetProperty(requested,out var item)?ToolResult.Success(item):ToolResult.Failure("Tipo assente dal catalogo.");
        }catch(OperationCanceledException) when(!ct.IsCancellationRequested){return ToolResult.Failure("Generatore scaduto; nessun risultato dichiarato.");}catch(Exception ex) when(MultimarcaFile.Expected(ex)){return ToolResult.Failure(ex.Message);}
    }
    public ToolDefinition Definition{get;}=new("codesys_catalogo_visualizzazione","Legge il catalogo dei componenti CODESYS Visualization inclusi: tipi, parametri, collegamenti a variabili. Usa il Python incluso in Zalvoro; in sviluppo Python 3 locale (ZALVORO_PYTHON opzionale). Nessun IDE o PLC.",EffectClass.ReadOnlyAnalysis,new[]{new ToolParameter("tipo","string","Tipo di elemento; omesso elenca solo nomi e descrizioni",false)});
}
public sealed class CodesysGeneraVisualizzazioneTool:IToolHandler
{
    public string TargetFingerprint(Project p, JsonElement a)=>"";
    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try{
            var spec=MultimarcaFile.Input(ctx.Project,Args.Str(a,"specifica"),".json");
            var destination=Args.Str(a,"destinazione");if(!destination.EndsWith(".xml",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Destinazione .xml richiesta.");
            // This early check gives a clear error before running the generator. SaveNew's
            // create-only mode still refuses the file if it appears in the meantime.
            if(File.Exists(ctx.Project.Workspace.ResolveInside("lavoro",destination)))throw new IOException("Destinazione gia esistente.");
            var input=JsonDocument.Parse(File.ReadAllText(spec)).RootElement.Clone();var generated=await MultimarcaFile.Cds(ctx.Project,new{mode="generate",spec=input},ct);var xml=generated.GetProperty("xml").GetString()!;
            // The generated XML goes through the same hardened parse as inputs before it is saved.
            // The parsed document is discarded, since only validation matters here.
            MultimarcaFile.Xml(xml);var target=MultimarcaFile.SaveNew(ctx.Project,destination,xml);
            // The hash is taken from the file as written, so it matches what a later import would
            // read.
            return ToolResult.Success(new{producedArtifact=destination,hash=MultimarcaFile.Hash(target),name=generated.GetProperty("name"),guid=generated.GetProperty("guid"),elements=generated.GetProperty("elements"),role="Proposed",nativeRequest=false,guiObserved=false,generator="cds-text-sync e4eab3789b726245dafe2e325fad5c406493502e (MIT)",nextAction="Importare nella copia con codesys_importa_visualizzazione, quindi compilare con codesys_compila (o il prefisso Machine Expert)."});
        }catch(OperationCanceledException) when(!ct.IsCancellationRequested){return ToolResult.Failure("Generazione scaduta; nessun file consegnato.");}catch(Exception ex) when(MultimarcaFile.Expected(ex)){return ToolResult.Failure(ex.Message);}
    }
    public ToolDefinition Definition{get;}=new("codesys_genera_visualizzazione","Genera XML nativo CODESYS Visualization da specifica JSON in lavoro usando cds-text-sync MIT. Specifica: {name,width,height,parentGuid,parentViewGuid,path:[nomi],background,elements:[{type,params:{...}}]}. GUID dei genitori devono provenire dall'export della copia. Consulta codesys_catalogo_visualizzazione per elementi e parametri. Produce un nuovo file, non sovrascrive; non importa e non compila. Usa il Python incluso in Zalvoro.",EffectClass.LocalWrite,new[]{new ToolParameter("specifica","string","File .json in lavoro",true),new ToolParameter("destinazione","string","Nuovo .xml in lavoro",true)});
}
