/*
 * Pulls the Structured Text of one section out of an .XST file under the 'lavoro' workspace area
 * and saves it as a .st file there. The input path is resolved and loaded as XML. The root must be
 * STExchangeFile and hold exactly one program element. The section name comes from identProgram
 * and the text from StControlExpert.Testo. The output path is resolved, the file is written, and a
 * summary with warnings from StControlExpert.Controlla is returned.
 */
using System; using System.IO; using System.Linq; using Zalvoro.V2.Core; using Zalvoro.V2.Sorgenti.ControlExpert; using Zalvoro.V2.Sorgenti.Logix;
namespace Zalvoro.V2.Tools;
/// <summary>Estrae il testo Structured Text da uno STExchangeFile nello spazio di lavoro, per rivederlo o modificarlo.</summary>
public sealed class ControlExpertEstraiStTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new("control_expert_estrai_st",
        "Ricava il testo ST di una sezione da un file .XST in 'lavoro' (un export di Control Expert o un file generato) e lo scrive in un file .st in 'lavoro'. Serve a leggere e correggere il codice come testo prima di rigenerare l'XST.",
        EffectClass.LocalWrite, [
            new("percorso", "string", "Percorso del file .XST dentro 'lavoro'.", true),
            new("destinazione", "string", "Percorso del file .st dentro 'lavoro'. Predefinito: <sezione>.st accanto all'XST.", false)]);

    public string TargetFingerprint(Project project, System.Text.Json.JsonElement a) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, System.Text.Json.JsonElement a, CancellationToken ct)
    {
        var entrata = Args.Str(a, "percorso", "");
        string origine;
        // Any exception from resolving the path becomes a failure result that carries the
        // exception's message.
        try { origine = ctx.Project.Workspace.ResolveInside("lavoro", entrata); }
        catch (Exception e) { return Task.FromResult(ToolResult.Failure(e.Message)); }
        if (!File.Exists(origine)) return Task.FromResult(ToolResult.Failure($"Il file non c'e': lavoro/{entrata}."));

        // Carica gives back either a document or null together with an error text, so a null
        // document or a missing root is reported with that error.
        var doc = XmlL5x.Carica(File.ReadAllText(origine), out var errore);
        if (doc?.Root is null) return Task.FromResult(ToolResult.Failure($"Il file non e' XML leggibile: {errore}"));
        if (doc.Root.Name.LocalName != "STExchangeFile")
            return Task.FromResult(ToolResult.Failure($"Radice «{doc.Root.Name.LocalName}»: serve un file di sezione ST (STExchangeFile)."));

        // Elements are matched by local name, so any XML namespace is ignored. A file with zero or
        // with several program elements is rejected.
        var sezioni = doc.Root.Elements().Where(e => e.Name.LocalName == "program").ToList();
        if (sezioni.Count != 1)
            return Task.FromResult(ToolResult.Failure($"Il file ha {sezioni.Count} sezioni: Zalvoro ne estrae una per file."));
        var id = sezioni[0].Elements().FirstOrDefault(e => e.Name.LocalName == "identProgram");
        // A missing name attribute falls back to "sezione". Trimming means a name of " Main "
        // gives "Main".
        var nome = (((string?)id?.Attribute("name")) ?? "sezione").Trim();
        var testo = StControlExpert.Testo(sezioni[0]);

        var uscita = Args.Str(a, "destinazione", "");
        // The default output sits beside the input, so "xst/Main.xst" with section Main gives
        // "xst/Main.st".
        if (uscita.Length == 0) uscita = Path.Combine(Path.GetDirectoryName(entrata) ?? "", nome + ".st");
        string destinazione;
        try { destinazione = ctx.Project.Workspace.ResolveInside("lavoro", uscita); }
        catch (Exception e) { return Task.FromResult(ToolResult.Failure(e.Message)); }
        // Creates any missing folders on the output path before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(destinazione)!);
        // UTF8Encoding(false) writes the file without a byte order mark.
        File.WriteAllText(destinazione, testo, new System.Text.UTF8Encoding(false));

        return Task.FromResult(ToolResult.Success(new
        {
            nome_sezione = nome, task = (string?)id?.Attribute("task"),
            percorso = $"lavoro/{uscita.Replace('\\', '/')}", righe = testo.TrimEnd('\n').Split('\n').Length,
            avvisi = StControlExpert.Controlla(testo),
            prossimo_passo = "Testo ST della sezione. Dopo le correzioni si rigenera l'XST con control_expert_genera_xst."
        }));
    }
}
