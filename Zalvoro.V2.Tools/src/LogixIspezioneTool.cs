/*
 * Two tool handlers work on Logix L5X exports inside the project's lavoro area through L5Sharp.
 * The inspection tool lists programs, routines, tags, data types and add-on instructions, filtered
 * by name and paged, and returns the export's SHA-256. The edit tool takes that hash back and
 * replaces one ST routine's lines. It then re-reads the result to prove only that routine changed
 * and writes it to a new file. Both tools resolve paths and read exports through L5SharpFiles, and
 * turn any failure other than cancellation into a failure result.
 */
using L5Sharp.Core;
using Zalvoro.V2.Core;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace Zalvoro.V2.Tools;

public sealed class LogixIspezionaL5xTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new("logix_ispeziona_l5x", "Ispeziona un export L5X con L5Sharp: controller, programmi, routine e tag con ambito. Legge solo il file in lavoro. Usa filtro per nomi e pagina per proseguire l'inventario; non prova compilazione o stato del PLC.", EffectClass.ReadOnlyAnalysis, [
        new("percorso","string","File L5X in lavoro.",true),new("filtro","string","Parte del nome da cercare.",false),new("pagina","integer","Pagina da 0, 100 elementi per pagina.",false)]);
    public string TargetFingerprint(Project project, JsonElement arguments) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            var (l5x, sha) = L5SharpFiles.Read(ctx.Project, Args.Str(a, "percorso")); string filtro = Args.Str(a, "filtro", "");
            // An empty filtro matches every name, since Contains with an empty string is true;
            // matching ignores case.
            bool Match(string add) => add.Contains(filtro, StringComparison.OrdinalIgnoreCase);
            // Pages hold 100 elements, and a page past the end returns an empty elements list
            // rather than an error.
            var page = Args.Int(a, "pagina", 0); if (page is < 0 or > 100000) throw new ArgumentException("Pagina non valida.");
            var elements = new List<object>();
            // Elements are gathered in a fixed order: each program, followed by its routines and
            // its program-scoped tags, then controller tags, data types and add-on instructions.
            // count is the total matched before paging.
            foreach (var p in l5x.Programs)
            {
                ct.ThrowIfCancellationRequested();
                if (Match(p.Name)) elements.Add(new { kind = "programma", name = p.Name, scope = p.MainRoutineName });
                // lines counts the Line children of STContent, so it is null for routines that
                // have no ST content.
                foreach (var r in p.Routines) if (Match(r.Name)) elements.Add(new { kind = "routine", name = r.Name, scope = p.Name, type = r.Type.ToString(), lines = r.Serialize().Element("STContent")?.Elements("Line").Count() });
                foreach (var t in p.Tags) if (Match(t.Name)) elements.Add(TagInfo(t, p.Name));
            }
            foreach (var t in l5x.Tags) if (Match(t.Name)) elements.Add(TagInfo(t, "controller"));
            foreach (var d in l5x.DataTypes) if (Match(d.Name)) elements.Add(new { kind = "tipo_dati", name = d.Name, members = d.Members.Count() });
            foreach (var i in l5x.AddOnInstructions) if (Match(i.Name)) elements.Add(new { kind = "aoi", name = i.Name });
            // next_page exists only while more elements remain. With 250 matches, page 1 gives
            // (1+1)*100 = 200 < 250, so next_page is 2; page 2 gives 300, which is not below 250,
            // so next_page is null.
            var result = ToolResult.Success(new
            {
                library = "L5Sharp 7.6.3", artifact_sha256 = sha, controller = l5x.Controller.Name,
                count = elements.Count, page, next_page = ((page + 1) * 100 < elements.Count ? (int?)(page + 1) : null),
                elements = elements.Skip(page * 100).Take(100),
                limitations = "Letto da export locale; non compilato, non osservato online."
            });
            // The whole serialized result, not just the page, must fit in 512 KiB of UTF-8. A
            // larger page becomes a failure that asks for a narrower filter.
            const int MaximumBytes = 512 * 1024;
            return Task.FromResult(Encoding.UTF8.GetByteCount(result.ResultJson) <= MaximumBytes ? result : ToolResult.Failure("Pagina inventario oltre 512 KiB: restringi il filtro o prepara un export parziale."));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
    /// <summary>
    /// Descriptions are cut to 2048 characters and flagged. With no description the flag is false,
    /// because a lifted comparison with null is false.
    /// </summary>
    static object TagInfo(Tag tag, string scope) => new
    {
        kind = "tag", name = tag.Name, scope, type = tag.DataType, dimensions = tag.Dimensions.ToString(), alias_for = tag.AliasFor?.ToString(),
        description = tag.Description?.Length > 2048 ? tag.Description[..2048] : tag.Description, description_truncated = tag.Description?.Length > 2048
    };
}

public sealed class LogixModificaStL5xTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new("logix_modifica_st_l5x", "Sostituisce il corpo di una routine ST esistente in un NUOVO file L5X in lavoro, mantenendo gli altri componenti dell'export. Richiede programma, routine, sorgente .st e SHA256 dell'export letto: rifiuta file cambiato, destinazione esistente e routine non ST. Produce una proposta da importare e compilare con gli strumenti Studio 5000; non modifica l'originale né il PLC.", EffectClass.LocalWrite, [
        new("percorso","string","L5X originale in lavoro.",true),new("sha256","string","Impronta dell'export ispezionato.",true),
        new("programma","string","Nome esatto del programma.",true),new("routine","string","Nome esatto routine ST.",true),
        new("sorgente","string","File .st in lavoro.",true),new("destinazione","string","NUOVO file .L5X in lavoro.",true)]);
    public string TargetFingerprint(Project project, JsonElement arguments) => "";
    /// <summary>
    /// The export must still hash to the sha256 given by the caller, compared ignoring case because
    /// the hash is upper-case hex. Program and routine names must match exactly. A missing name
    /// throws, and a duplicate makes SingleOrDefault throw; both end as a failure result.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            var (before, sha) = L5SharpFiles.Read(ctx.Project, Args.Str(a, "percorso"));
            if (!sha.Equals(Args.Str(a, "sha256"), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("L'export è cambiato: rileggilo prima di preparare la modifica.");
            var program = before.Programs.SingleOrDefault(x => x.Name == Args.Str(a, "programma")) ?? throw new ArgumentException("Programma non trovato nell'export.");
            var routine = program.Routines.SingleOrDefault(x => x.Name == Args.Str(a, "routine")) ?? throw new ArgumentException("Routine non trovata nel programma.");
            if (routine.Type.ToString() != "ST") throw new ArgumentException("La routine selezionata non è ST.");
            var source = L5SharpFiles.Path(ctx.Project, Args.Str(a, "sorgente"), ".st");
            if (new FileInfo(source).Length > 2 * 1024 * 1024) throw new ArgumentException("Sorgente ST oltre 2 MiB.");
            // Line endings are normalized to LF. CRLF is replaced first so it does not become two
            // breaks, then any lone CR.
            var text = File.ReadAllText(source).Replace("\r\n", "\n").Replace('\r', '\n');
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Sorgente ST vuoto.");
            var destination = L5SharpFiles.Path(ctx.Project, Args.Str(a, "destinazione"), ".l5x");
            var node = XElement.Parse(before.ToString());
            (routine.Serialize().Element("STContent") ?? throw new ArgumentException("STContent mancante."))
                .ReplaceNodes(text.Split('\n').Select((s, i) => new XElement("Line", new XAttribute("Number", i), new XCData(s))));
            // generated is serialized after the replacement and then parsed again to check what
            // was actually produced.
            var generated = before.ToString();
            var after = L5X.Parse(generated);
            var checkRoutine = after.Programs.Single(x => x.Name == program.Name).Routines.Single(x => x.Name == routine.Name);
            // The reparsed lines joined with LF must equal text exactly, so nothing is written
            // unless the new body is present in generated. For example, "x\n" is stored as lines
            // "x" and "" and joins back to "x\n".
            if (string.Join("\n", checkRoutine.Serialize().Element("STContent")!.Elements("Line").Select(x => x.Value)) != text)
                throw new InvalidDataException("La rilettura L5X non restituisce il sorgente richiesto.");
            // With the ST lines emptied in both the snapshot and the reparsed export, DeepEquals
            // must hold. This proves the edit changed nothing but that routine's body.
            var afterOther = XElement.Parse(after.ToString());
            HideSt(node, program.Name, routine.Name);
            HideSt(afterOther, program.Name, routine.Name);
            if (!XNode.DeepEquals(node, afterOther)) throw new InvalidDataException("L'export contiene modifiche esterne alla routine richiesta.");
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            L5SharpFiles.Path(ctx.Project, Args.Str(a, "destinazione"), ".l5x");
            var bytes = Encoding.UTF8.GetBytes(generated);
            // CreateNew fails if the destination already exists, so an existing file is never
            // overwritten. The returned sha256 is of these exact bytes.
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) output.Write(bytes);
            return Task.FromResult(ToolResult.Success(new
            {
                destination = Args.Str(a, "destinazione"), sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
                source_sha256 = sha, program = program.Name, routine = routine.Name, lines = text.Split('\n').Length,
                status = "Proposto; rilettura L5X verificata. Import e compilazione Studio 5000 da eseguire."
            }));
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
    /// <summary>
    /// Empties the STContent of the named routine in the named program. It throws if any element on
    /// the path is missing or if a name appears more than once.
    /// </summary>
    static void HideSt(XElement root, string program, string routine) => root.Element("Controller")!.Element("Programs")!.Elements("Program").Single(x => (string?)x.Attribute("Name") == program).Element("Routines")!.Elements("Routine").Single(x => (string?)x.Attribute("Name") == routine).Element("STContent")!.RemoveNodes();
}

internal static class L5SharpFiles
{
    /// <summary>
    /// Accepts only a non-blank relative path whose extension matches ignoring case, so "x.L5X"
    /// passes for ".l5x", and resolves it inside the lavoro area. An existing file is also checked
    /// by VerificaFile, while a missing one is returned as is, which lets the path name a new
    /// destination.
    /// </summary>
    public static string Path(Project p, string rel, string extension)
    {
        if (string.IsNullOrWhiteSpace(rel) || !System.IO.Path.GetExtension(rel).Equals(extension, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Serve un percorso relativo " + extension + " in lavoro.");
        var path = p.Workspace.ResolveInside("lavoro", rel);
        if (File.Exists(path)) NavigazioneFile.VerificaFile(p.Workspace, "lavoro", path);
        return path;
    }
    public static (L5X L5X, string Sha256) Read(Project p, string rel)
    {
        // FileInfo.Length throws if the file is absent, so a missing export fails here; exports
        // over 32 MiB are refused.
        var path = Path(p, rel, ".l5x"); if (new FileInfo(path).Length > 32 * 1024 * 1024) throw new ArgumentException("Export L5X oltre 32 MiB: esporta il programma interessato.");
        // SHA-256 e parsing leggono lo stesso byte congelato: nessuna TOCTOU.
        var bytes = File.ReadAllBytes(path); using var input = new MemoryStream(bytes);
        // DTDs are prohibited, no external resolver is used, and the document is capped at 32 Mi
        // characters.
        using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32L * 1024 * 1024 });
        var x = XElement.Load(reader);
        // The root must be RSLogix5000Content. L5Sharp then parses the unformatted text, while the
        // hash is taken from the original bytes.
        if (x.Name != "RSLogix5000Content") throw new InvalidDataException("Il file non è un export L5X.");
        return (L5X.Parse(x.ToString(SaveOptions.DisableFormatting)), Convert.ToHexString(SHA256.HashData(bytes)));
    }
}
