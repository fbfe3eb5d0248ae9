/*
 * Shared steps for the HMI generator tools: Esegui turns expected exceptions into failure results,
 * LeggiSpec and Destinazione validate the JSON spec and a new target folder under lavoro, and
 * Risorsa reads embedded texts. Output never goes to the target directly. Staging fills a fresh
 * dot-named folder and moves it into place only after the writer completes, and removes it
 * otherwise. Pacchetto uses these steps for flat bundles, and Inventario lists a project tree for
 * copying within file, size and link limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;
using Zalvoro.V2.Tools.HmiMultimarca;

namespace Zalvoro.V2.Tools;

internal static class HmiFile
{
    /// <summary>
    /// Only the listed exception types become a Failure carrying their message; cancellation and
    /// any other exception escape from this call directly, not as a faulted task.
    /// </summary>
    public static Task<ToolResult> Esegui(Func<ToolResult> action)
    {
        try { return Task.FromResult(action()); }
        catch (Exception ex) when (ex is ArgumentException or JsonException or IOException or UnauthorizedAccessException or InvalidOperationException or PolicyViolationException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }

    public static JsonElement LeggiSpec(Project progetto, JsonElement argomenti)
    {
        var p = progetto.Workspace.ResolveInside("lavoro", HmiDati.Str(argomenti, "specifica", null));
        if (!File.Exists(p)) throw new ArgumentException("Specifica JSON non trovata.");
        // 2_097_152 bytes is 2 MiB, and the size is checked before the text is read.
        if (new FileInfo(p).Length > 2_097_152) throw new ArgumentException("Specifica oltre il budget di 2 MiB.");
        using var doc = JsonDocument.Parse(File.ReadAllText(p), new JsonDocumentOptions { MaxDepth = 32 });
        if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("Specifica deve essere un oggetto JSON.");
        // Clone keeps the root usable after the document is disposed on return.
        return doc.RootElement.Clone();
    }

    public static string Destinazione(Project progetto, JsonElement args)
    {
        var rel = HmiDati.Str(args, "cartella", null);
        if (string.IsNullOrWhiteSpace(rel)) throw new ArgumentException("Indicare una nuova cartella.");
        var path = progetto.Workspace.ResolveInside("lavoro", rel);
        if (Directory.Exists(path) || File.Exists(path)) throw new ArgumentException("La cartella destinazione esiste gia': scegliere un nuovo nome.");
        return path;
    }

    public static ToolResult Pacchetto(ToolExecutionContext ctx, JsonElement args, Dictionary<string,string> files, string componente, CancellationToken ct, string istruzioni)
    {
        var dest = Destinazione(ctx.Project, args);
        // Entries are added to the caller's dictionary, replacing any with the same key; with
        // componente "Optix" the license is LICENSE-Optix.txt, read from the resource ending in
        // Optix.LICENSE.txt.
        files["LICENSE-" + componente + ".txt"] = Risorsa(componente + ".LICENSE.txt");
        files["PROVENIENZA.json"] = Risorsa("provenienza.json");
        files["LEGGIMI.txt"] = "Proposto: file generati, non importati, non compilati e non simulati nel software del costruttore.\n\n" + istruzioni;
        Staging(ctx.Project, dest, ct, stage =>
        {
            foreach (var kv in files)
            {
                ct.ThrowIfCancellationRequested();
                File.WriteAllText(Path.Combine(stage, kv.Key), kv.Value, new UTF8Encoding(false));
            }
        });
        // Paths and SHA-256 hashes are taken from dest, so they describe the files after the move.
        return ToolResult.Success(new { Stato = "Proposed", Messaggio = "Proposto: file generati, non importati, non compilati e non simulati nel software del costruttore.", SpecificaCaricata = false, File = files.Keys.Select(n => new { Percorso = "lavoro/" + Path.GetRelativePath(ctx.Project.Workspace.WorkPath, Path.Combine(dest, n)).Replace('\\','/'), Sha256 = Fingerprint.Sha256File(Path.Combine(dest, n)) }), Manuale = istruzioni });
    }

    public static string Risorsa(string suffisso)
    {
        var a = typeof(HmiFile).Assembly;
        // Single throws InvalidOperationException when no resource or several resources match, and
        // Esegui reports that as a failure.
        var nome = a.GetManifestResourceNames().Single(n => n.EndsWith("HmiMultimarca.Risorse." + suffisso, StringComparison.Ordinal));
        using var s = a.GetManifestResourceStream(nome)!;
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    /// <summary>
    /// Appending the separator keeps siblings apart: with root ending in \a, a path ending in \ab
    /// is not inside it but one ending in \a\x is; case is ignored.
    /// </summary>
    public static bool Dentro(string root, string path) => path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    public static void Staging(Project p, string dest, CancellationToken ct, Action<string> scrivi)
    {
        var rel = ".zalvoro-hmi-" + Guid.NewGuid().ToString("N");
        var stage = p.Workspace.ResolveInside("lavoro", rel);
        Directory.CreateDirectory(stage);
        try
        {
            scrivi(stage);
            ct.ThrowIfCancellationRequested();
            // The resolved path is discarded; any exception ResolveInside raises for dest stops
            // the move before anything is published.
            p.Workspace.ResolveInside("lavoro", Path.GetRelativePath(p.Workspace.WorkPath, dest));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            Directory.Move(stage, dest);
        }
        finally
        {
            // After a successful move the stage is gone, so this only cleans up after a failure;
            // the recursive delete is skipped if rel now resolves elsewhere or the stage is a
            // link.
            if (p.Workspace.ResolveInside("lavoro", rel) == stage && Directory.Exists(stage) && (File.GetAttributes(stage) & FileAttributes.ReparsePoint) == 0)
                Directory.Delete(stage, true);
        }
    }

    public static List<string> Inventario(Project p, string root, CancellationToken ct)
    {
        var files = new List<string>();
        long bytes = 0;
        void Visita(string dir)
        {
            ct.ThrowIfCancellationRequested();
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Il progetto contiene collegamenti: copia rifiutata.");
            foreach (var item in Directory.EnumerateFileSystemEntries(dir))
            {
                ct.ThrowIfCancellationRequested();
                p.Workspace.ResolveInside("lavoro", Path.GetRelativePath(p.Workspace.WorkPath, item));
                var attr = File.GetAttributes(item);
                if ((attr & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Il progetto contiene collegamenti: copia rifiutata.");
                // Folders named .git, bin or obj are skipped at any depth and count toward neither
                // limit.
                if ((attr & FileAttributes.Directory) != 0) { if (Path.GetFileName(item) is not (".git" or "bin" or "obj")) Visita(item); continue; }
                files.Add(item); bytes += new FileInfo(item).Length;
                // Checked after each file is added, so the 10,001st file, or total bytes past
                // 1,073,741,824 (1 GiB), aborts the walk.
                if (files.Count > 10_000 || bytes > 1_073_741_824) throw new ArgumentException("Progetto oltre il budget di copia (10000 file / 1 GiB).");
            }
        }
        Visita(root);
        return files;
    }
}
