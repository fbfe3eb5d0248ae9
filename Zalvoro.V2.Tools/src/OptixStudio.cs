/*
 * Two tools build on the shared HMI helpers. One writes a design-time NetLogic class and its YAML
 * node as a standalone bundle, and the other copies an existing Optix project into a new folder
 * and adds the same generated class to the copy. Both read the same JSON spec, whose format string
 * Spec is appended to both descriptions. The copy tool hashes every source file before copying,
 * checks each copy against that hash and rechecks the sources afterwards, so a source changed
 * mid-copy leaves no published folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;
using Zalvoro.V2.Formati;
using Zalvoro.V2.Tools.HmiMultimarca;

namespace Zalvoro.V2.Tools;

// Generatore design-time Optix: non compila, non apre l'IDE e non accede alla rete.
public sealed class OptixGeneraNetLogicTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "optix_genera_netlogic", "Genera codice C# design-time per FactoryTalk Optix, da aprire/eseguire solo su copia del progetto. " + Spec + "Build crea un nuovo gruppo Model e un nuovo pannello UI; rifiuta duplicati, non modifica template o oggetti esistenti. Produce C#, nodo YAML e licenza. Non e' una compilazione Optix e non viene eseguito qui.", EffectClass.LocalWrite,
        new[] { new ToolParameter("specifica","string","File JSON relativo a lavoro.",true), new ToolParameter("cartella","string","Nuova cartella relativa a lavoro; deve non esistere.",true) });
    internal const string Spec = "Specifica JSON: {nome,contenitore:'UI/MainWindow',larghezza:1280,altezza:720,variabili:[{nome,tipo}],widgets:[{nome,tipo:'UI/Widgets/MotorWidget',alias:'MotorAlias',bersaglio:'Model/Motor1',x:0,y:0}]}. Tipi variabile: Boolean,Int16,UInt16,Int32,UInt32,Float,Double,String. I tipi widget devono essere Panel esistenti, con alias compatibile; bersagli e contenitore devono gia' esistere nel progetto. ";
    public string TargetFingerprint(Project project, JsonElement arguments) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) => HmiFile.Esegui(() =>
    {
        var spec = HmiFile.LeggiSpec(ctx.Project, a); var nome = GeneratoreOptix.NomeClasse(spec);
        // Only the generated files are listed here; Pacchetto adds license, provenance and readme
        // and writes them all flat in the new folder.
        var files = new Dictionary<string,string>{[nome + ".cs"] = GeneratoreOptix.Genera(spec), [nome + ".yaml"] = GeneratoreOptix.NodoNetLogic(spec)};
        return HmiFile.Pacchetto(ctx, a, files, "Optix", ct, "Usare optix_prepara_copia per registrare questa NetLogic su una nuova copia nativa. In Optix eseguire il metodo design-time Build, compilare e verificare alias e schermate. Non e' codice da eseguire all'avvio del runtime.");
    });
}

public sealed class OptixPreparaCopiaTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "optix_prepara_copia", "Copia un progetto FactoryTalk Optix gia' presente in una sottocartella isolata di lavoro e registra il generatore design-time nella COPIA nuova. Il progetto origine e i suoi hash restano invariati. " + OptixGeneraNetLogicTool.Spec + "Richiede Nodes/NetLogic/NetLogic.yaml nel formato standard e ProjectFiles/NetSolution. Nessuna apertura dell'IDE, nessuna esecuzione C#, rete o download. La copia resta proposta fino a Build/compilazione/verifica nell'IDE. Rifiuta symlink, destinazioni esistenti, sorgenti nella radice lavoro e formati YAML non riconosciuti.", EffectClass.LocalWrite,
        new[] { new ToolParameter("progetto","string","File .optix sorgente, relativo a lavoro, dentro una cartella progetto isolata.",true), new ToolParameter("specifica","string","File JSON relativo a lavoro.",true), new ToolParameter("cartella","string","Nuova cartella della copia, relativa a lavoro, esterna alla cartella sorgente.",true) });
    public string TargetFingerprint(Project project, JsonElement arguments) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) => HmiFile.Esegui(() =>
    {
        // The spec is read and the code generated before any project path is examined.
        var spec = HmiFile.LeggiSpec(ctx.Project, a); var classe = GeneratoreOptix.NomeClasse(spec); var nc = GeneratoreOptix.Genera(spec);
        var rel = HmiDati.Str(a,"progetto", null); var optix = ctx.Project.Workspace.ResolveInside("lavoro", rel);
        if (!File.Exists(optix) || !Path.GetExtension(optix).Equals(".optix", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("progetto deve indicare un file .optix esistente in lavoro.");
        var root = Path.GetDirectoryName(optix)!;
        // A .optix placed directly in lavoro would make the whole work area the project root to
        // copy.
        if (root.Equals(Path.GetFullPath(ctx.Project.Workspace.WorkPath), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Il progetto Optix deve stare in una propria sottocartella, non nella radice lavoro.");
        var target = HmiFile.Destinazione(ctx.Project, a);
        // Checked both ways, so the copy can neither land inside the source nor contain it.
        if (HmiFile.Dentro(root, target) || HmiFile.Dentro(target, root)) throw new ArgumentException("Sorgente e destinazione della copia devono essere cartelle separate.");
        var inventario = HmiFile.Inventario(ctx.Project, root, ct);
        var nodo = Path.Combine(root, "Nodes", "NetLogic", "NetLogic.yaml"); var sol = Path.Combine(root, "ProjectFiles", "NetSolution");
        if (!File.Exists(nodo) || !Directory.Exists(sol)) throw new ArgumentException("Mancano Nodes/NetLogic/NetLogic.yaml o ProjectFiles/NetSolution: creare la struttura nell'IDE prima della copia.");
        // The updated index is computed from the source NetLogic.yaml before copying, and the
        // source file itself is left unchanged.
        var indice = GeneratoreOptix.AggiungiRiferimento(File.ReadAllText(nodo), classe);
        // Matches any file name without extension, at any depth and ignoring case, so Foo.cs or
        // Foo.yaml anywhere in the source blocks a class named Foo.
        if (inventario.Any(f => Path.GetFileNameWithoutExtension(f).Equals(classe, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Nome NetLogic gia' presente nella copia sorgente.");
        // Keys are paths relative to root, compared ignoring case; these hashes drive the checks
        // in the stage writer and are stored in ZALVORO-COPIA.json.
        var hashPrima = inventario.ToDictionary(f => Path.GetRelativePath(root, f), ContrattoDatiTia.HashFile, StringComparer.OrdinalIgnoreCase);
        var files = new Dictionary<string,string>{["ProjectFiles/NetSolution/" + classe + ".cs"] = nc, ["Nodes/NetLogic/" + classe + ".yaml"] = GeneratoreOptix.NodoNetLogic(spec), ["Nodes/NetLogic/NetLogic.yaml"] = indice, ["ZALVORO-LICENSE-Optix.txt"] = HmiFile.Risorsa("Optix.LICENSE.txt"), ["ZALVORO-PROVENIENZA.json"] = HmiFile.Risorsa("provenienza.json"), ["ZALVORO-SPECIFICA.json"] = spec.GetRawText(), ["ZALVORO-COPIA.json"] = JsonSerializer.Serialize(new { Sorgente = rel, HashSorgente = hashPrima, Stato = "Proposed", Compilato = false }, JsonOpts.Default) };
        HmiFile.Staging(ctx.Project, target, ct, stage =>
        {
            foreach (var f in inventario)
            {
                ct.ThrowIfCancellationRequested(); var rp = Path.GetRelativePath(root, f);
                // Each file is hashed before and after copying; a mismatch throws, and Staging
                // then deletes the partial stage.
                if (Fingerprint.Sha256File(f) != hashPrima[rp]) throw new IOException("Il progetto sorgente e' cambiato durante la copia.");
                var dest = Path.Combine(stage, rp); Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(f, dest, false);
                if (Fingerprint.Sha256File(dest) != hashPrima[rp]) throw new IOException("Copia non coerente con il sorgente.");
            }
            // Generated files are written after the copy, so entries such as
            // Nodes/NetLogic/NetLogic.yaml replace the copied files at the same path.
            foreach (var kv in files) { var dest = Path.Combine(stage, kv.Key); Directory.CreateDirectory(Path.GetDirectoryName(dest)!); File.WriteAllText(dest, kv.Value, new UTF8Encoding(false)); }
            // A final pass over the sources after all writes, so a file that changed while later
            // files were copied still blocks the move.
            foreach (var f in inventario)
            {
                var rp = Path.GetRelativePath(root, f);
                if (Fingerprint.Sha256File(f) != hashPrima[rp]) throw new IOException("Il progetto sorgente e' cambiato; copia non pubblicata.");
            }
        });
        // Progetto points at the .optix file inside the new folder; FileCopiatiSorgente counts
        // only inventoried files, so contents of .git, bin and obj are not included.
        return ToolResult.Success(new { Stato = "Proposed", Messaggio = "Proposto: file generati, non importati, non compilati e non simulati nel software del costruttore.", Progetto = "lavoro/" + Path.GetRelativePath(ctx.Project.Workspace.WorkPath, Path.Combine(target, Path.GetFileName(optix))).Replace('\\','/'), Sorgente = rel, FileCopiatiSorgente = inventario.Count, SpecificaCaricata = true, ClasseNetLogic = classe, Metodo = "Build", Compilato = false, Simulato = false, Manuale = "Aprire la copia in FactoryTalk Optix; eseguire NetLogic/" + classe + "/Build in design-time, compilare, verificare layout e alias nel simulatore." });
    });
}
