/*
 * Compiles a TwinCAT solution in the workspace without touching the user's sources. It validates
 * the solution tree, copies it into a fresh attempt folder, validates the copy again and hashes
 * every copied file into a manifest. It then feeds a bundled PowerShell script to a locked-down
 * Windows PowerShell process and reads that script's JSON output. Interpreta turns the output into
 * a three-way outcome, and ValidateBuildInputs holds every input rule shared by both validation
 * passes.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Text.Json;
using System.Xml.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Zalvoro.V2.Core;
using System;
using System.Collections.Concurrent;
namespace Zalvoro.V2.Tools;
public sealed class TwinCatCompilaCopiaTool : IToolHandler {
    public ToolDefinition Definition { get; } = new("twincat_compila_copia", "Compila una soluzione TwinCAT .sln in una NUOVA copia isolata sotto prove, con propria istanza XAE. L'IDE deve essere installato. Non si aggancia alle sessioni dell'utente, non attiva configurazioni e non scarica. Rifiuta script MSBuild personalizzati e riferimenti esterni alla cartella della soluzione. L'assenza dell'IDE non e una compilazione riuscita.", EffectClass.EngineeringOffline, new[] { new ToolParameter("percorso", "string", ".sln in una sottocartella di lavoro con tutto il progetto", true) });
    public string TargetFingerprint(Project p, JsonElement a) => "";
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a) => new Dictionary<string, string> { ["copia"] = p.Workspace.ResolveInside("lavoro", Args.Str(a, "percorso")) };
    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) {
        try {
            if (!OperatingSystem.IsWindows()) return ToolResult.Failure("TwinCAT XAE richiede Windows; compilazione non eseguita.");
            var solution = MultimarcaFile.Input(ctx.Project, Args.Str(a, "percorso"), ".sln");
            // The files returned by the scan of the user's folder drive the copy below, so
            // anything the validation rejects is never copied.
            var original = ValidateBuildInputs(ctx.Project, solution, ct);
            var attempt = MultimarcaFile.Runtime(ctx.Project);
            // Snapshot isolato: il build non modifica mai i sorgenti dell'utente.
            var snapshot = Path.Combine(attempt, "copia");
            var originRoot = Path.GetDirectoryName(solution)!;
            foreach (var source in original) {
                ct.ThrowIfCancellationRequested();
                var rel = Path.GetRelativePath(originRoot, source);
                // Both separator kinds are split so that a .vs folder at any depth is found,
                // whichever separator appears in the relative path.
                var relParts0 = rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                var esclusoVs = Array.Exists(relParts0, (string part) => part.Equals(".vs", StringComparison.OrdinalIgnoreCase));
                if (!esclusoVs) {
                    var suffissoEscluso = Path.GetExtension(source).ToLowerInvariant();
                    // IDE per-user state (.vs folders, .suo and .user files) stays out of the
                    // snapshot, so it neither reaches the build nor appears in the manifest.
                    esclusoVs = suffissoEscluso == ".suo" || suffissoEscluso == ".user";
                }
                if (esclusoVs) continue;
                var target = Path.Combine(snapshot, Path.GetRelativePath(originRoot, source));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target);
            }
            var solution0 = Path.Combine(snapshot, Path.GetFileName(solution));
            // The copy is validated again under the "prove" area, so every path rule is rechecked
            // against the snapshot's own root. The returned list is exactly what the manifest
            // hashes.
            var paths0 = ValidateBuildInputs(ctx.Project, solution0, ct, "prove");
            // Each manifest entry pairs a path relative to the snapshot with its SHA-256, tying
            // the reported result to specific file contents.
            await File.WriteAllTextAsync(Path.Combine(attempt, "input-manifest.json"), JsonSerializer.Serialize(paths0.Select(f => new { path = Path.GetRelativePath(snapshot, f), sha256 = MultimarcaFile.Hash(f) }), (JsonSerializerOptions?)null), ct);
            var script = Path.Combine(attempt, "twincat_build.ps1"); MultimarcaFile.Resource("twincat_build.ps1", script);
            var request = Path.Combine(attempt, "request.json");
            // The script receives the snapshot solution through this request file, whose path
            // travels in the environment variable set below rather than on the command line.
            await File.WriteAllTextAsync(request, JsonSerializer.Serialize(new { solution = solution0 }), ct);
            var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell/v1.0/powershell.exe");
            var start = new ProcessStartInfo(powershell) { WorkingDirectory = attempt, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["ZALVORO_TWINCAT_REQUEST"] = request;
            // PSModulePath is narrowed to the system PowerShell Modules folder, so modules from
            // user or machine module paths are not auto-loaded.
            start.Environment["PSModulePath"] = Path.Combine(Path.GetDirectoryName(powershell)!, "Modules");
            // With "-Command -", PowerShell reads the script from standard input. That is why the
            // script text is passed to Run as input, with trailing newlines so the last statement
            // is terminated.
            foreach (var x in new[] { "-NoProfile", "-NonInteractive", "-Command", "-" }) start.ArgumentList.Add(x);
            var code = await File.ReadAllTextAsync(script, ct);
            // The build gets ten minutes. A cancellation that does not come from the caller's
            // token is reported as a timeout with an unknown result.
            var result = await MultimarcaFile.Run(start, code + "\n\n", TimeSpan.FromMinutes(10), ct);
            // Stdout and stderr are saved beside the manifest before any check, so a failed or
            // unreadable run still leaves its raw output in the attempt folder.
            await File.WriteAllTextAsync(Path.Combine(attempt, "result.json"), result.Stdout, ct);
            await File.WriteAllTextAsync(Path.Combine(attempt, "stderr.txt"), result.Stderr, ct);
            if (result.ExitCode != 0) return ToolResult.Failure($"Compilazione non verificata: {result.Stdout} {result.Stderr}");
            // Clone detaches the root element from the JsonDocument, so the element can be kept
            // and returned inside the result.
            using var parsed = JsonDocument.Parse(result.Stdout);
            var data = parsed.RootElement.Clone();
            // Only a "completed" flag of true continues. A false value returns a failure showing
            // the raw output.
            if (!data.GetProperty("completed").GetBoolean()) return ToolResult.Failure($"XAE non ha completato la compilazione: {result.Stdout}");
            var (compiled, stato, esito) = Interpreta(data);
            return ToolResult.Success(new { esito = data, compilato = compiled, statoCompilazione = stato, copia = solution0, prove = attempt, trasferito = false, nota = esito });
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return ToolResult.Failure("Compilazione scaduta: esito sconosciuto, nessun replay automatico."); } catch (Exception e) when (MultimarcaFile.Expected(e)) { return ToolResult.Failure(e.Message); }
    }
    /// Un exit code 0 da solo non e' prova di build: XAE puo' terminare "con successo" senza aver
    /// effettivamente compilato nulla. Pura funzione di interpretazione del risultato, cosi' testabile
    /// senza avviare XAE.
    public static (bool Compiled, string Stato, string Esito) Interpreta(JsonElement data) {
        // A flag counts only when present and a JSON true literal. Missing, false, null or the
        // string "true" all count as not set.
        bool Vero(JsonElement e, string nome) => e.TryGetProperty(nome, out var x) && x.ValueKind == JsonValueKind.True;
        // "verified" is checked before "compiled". So {compiled:true} without verified gives
        // "non_verificata", while {verified:true, compiled:false} gives "fallita".
        if (!Vero(data, "verified")) return (false, "non_verificata",
            "ESITO NON VERIFICATO: XAE ha chiuso il build senza progetti falliti, ma ne' l'elenco degli errori ne' le informazioni di compilazione lo confermano. Non e' una compilazione riuscita e non va riportata come tale: apri la copia in XAE e guarda l'esito. " + Disclaimer);
        if (!Vero(data, "compiled")) return (false, "fallita",
            "Compilazione fallita: correggi gli errori indicati e ricompila. " + Disclaimer);
        return (true, "compilata", "Compilato in XAE sulla copia isolata, con riscontro. Non attivato, non scaricato. " + Disclaimer);
    }
    // Il risultato riguarda sempre ed esclusivamente lo SNAPSHOT isolato che XAE ha aperto e compilato.
    const string Disclaimer = "Il risultato riguarda esclusivamente lo snapshot compilato; modifiche successive ai sorgenti richiedono una nuova compilazione.";
    /// <summary>
    /// Throws on the first violated rule and otherwise returns every file found under the solution
    /// folder, not only the referenced ones.
    /// </summary>
    public static IReadOnlyList<string> ValidateBuildInputs(Project p, string solution, CancellationToken ct, string area = "lavoro") {
        var root = Path.GetDirectoryName(solution)!;
        var areaRoot = p.Workspace.ResolveInside(area, "");
        // A solution sitting directly in the area root is refused, because that whole area would
        // become the tree that is scanned and copied.
        if (Path.GetFullPath(root).Equals(Path.GetFullPath(areaRoot), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Mettere la soluzione in una propria sottocartella con tutti i riferimenti.");
        var ricognizione = NavigazioneFile.Scansiona(p.Workspace, area, root, ct);
        var candidates = ricognizione.Percorsi.ToArray();
        // Un build su una copia incompleta nasconderebbe errori di riferimento; un collegamento
        // simbolico non avrebbe una radice verificata.
        if (!ricognizione.Completa || ricognizione.CollegamentiEsclusi != 0 || candidates.Length > 20000) throw new InvalidOperationException("Copia incompleta, collegamenti simbolici o oltre 20000 file.");
        // The byte total over all scanned files must not exceed 256 MiB.
        if (candidates.Sum(f => new FileInfo(f).Length) > 268435456L) throw new InvalidOperationException("Soluzione oltre 256 MiB; preparare una copia di engineering senza file estranei.");
        // CheckPath resolves a reference against the folder of the file that contains it. The
        // reference must stay strictly below the solution folder, pass the workspace area check
        // and exist as a file.
        string CheckPath(string relative, string owner) {
            if (relative.Contains('$') || relative.Contains('*') || Path.IsPathRooted(relative)) throw new InvalidOperationException("Riferimento esterno/dinamico rifiutato: " + relative);
            var full = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(owner)!, relative));
            // Appending the separator rejects the root itself and sibling folders that share its
            // prefix. For example, with root C:\w\proj, a resolved C:\w\proj2\a.tsproj fails.
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Riferimento fuori dalla cartella della soluzione: " + relative);
            p.Workspace.ResolveInside(area, Path.GetRelativePath(areaRoot, full));
            if (!File.Exists(full)) throw new FileNotFoundException("Riferimento assente: " + relative);
            return full;
        }
        var projects = 0;
        // Captures the second quoted value of each Project line, which is the path. In
        // Project("{G}") = "Name", "Sub\Name.tsproj", "{G}", the capture is Sub\Name.tsproj, so
        // any entry whose path is not a .tsproj is refused.
        foreach (Match m in Regex.Matches(File.ReadAllText(solution), @"(?m)^Project\([^\r\n]+?=\s*""[^""]*"",\s*""([^""]+)""")) {
            var value = m.Groups[1].Value;
            if (!value.EndsWith(".tsproj", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Solo progetti TwinCAT .tsproj nella soluzione di collaudo.");
            CheckPath(value, solution); projects++;
        }
        // A solution with no matching Project line would give the build nothing to compile.
        if (projects == 0) throw new InvalidOperationException("Nessun progetto TwinCAT .tsproj nella soluzione.");
        foreach (var file in candidates) {
            // These file names are refused anywhere in the tree, not only next to the solution.
            if (Path.GetFileName(file).Equals("Directory.Build.props", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(file).Equals("Directory.Build.targets", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Personalizzazioni Directory.Build non ammesse nel banco automatico.");
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext is ".plcproj" or ".tsproj") {
                foreach (var item in MultimarcaFile.Xml(File.ReadAllText(file)).Descendants()) {
                    // "$([" opens an MSBuild property function. It is searched in every attribute
                    // and in the text of leaf elements.
                    if (item.Attributes().Any(at => at.Value.Contains("$([", StringComparison.Ordinal)) || (!item.HasElements && item.Value.Contains("$([", StringComparison.Ordinal))) throw new InvalidOperationException("Funzioni MSBuild arbitrarie non ammesse.");
                    if (item.Name.LocalName is "Target" or "UsingTask" or "Exec" or "PreBuildEvent" or "PostBuildEvent") throw new InvalidOperationException("Comandi di build personalizzati non ammessi.");
                    // Only direct children of a PropertyGroup are checked, by element name:
                    // anything starting with MSBuild, containing Targets, or named TwinCATPath.
                    if (item.Parent?.Name.LocalName == "PropertyGroup" && (item.Name.LocalName.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase) || item.Name.LocalName.Contains("Targets", StringComparison.OrdinalIgnoreCase) || item.Name.LocalName.Equals("TwinCATPath", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Override dei percorsi/target MSBuild non ammessi.");
                    if (item.Name.LocalName == "Import") {
                        var import = (string?)item.Attribute("Project") ?? "";
                        // An Import must start from one of three fixed properties, go into one of
                        // two fixed folders and end in .targets, with no "..". A missing Project
                        // attribute becomes an empty string and is rejected.
                        if (!Regex.IsMatch(import, @"^\$\((MSBuildExtensionsPath32|MSBuildExtensionsPath|TwinCATPath)\)[\\/](Beckhoff[\\/]TwinCAT[\\/]|Components[\\/]Plc[\\/]Targets[\\/])[A-Za-z0-9_. \\/-]+\.targets$", RegexOptions.IgnoreCase) || import.Contains("..")) throw new InvalidOperationException("Import MSBuild non riconosciuto: " + import);
                    }
                    if (item.Name.LocalName is "Compile" or "ProjectReference" or "Content") {
                        // Include values on Compile, ProjectReference and Content items go through
                        // the same path rules as the solution's project entries.
                        var include = (string?)item.Attribute("Include"); if (include != null) CheckPath(include, file);
                    }
                    // A PrjFilePath attribute is checked on any element, whatever its name.
                    var projectPath = (string?)item.Attribute("PrjFilePath"); if (projectPath != null) CheckPath(projectPath, file);
                }
            }
        }
        return candidates;
    }
}
