/*
 * Turns a JSON spec into the source text of a FactoryTalk Optix design-time NetLogic, its YAML
 * node and an updated NetLogic index. Genera checks the panel size, then gets validated lists from
 * Variabili and Widget. It emits a class whose Build method checks for Model, the container, name
 * clashes and each widget's type and target before it creates a folder of variables and a panel of
 * widgets. NodoNetLogic and AggiungiRiferimento take the same class name from NomeClasse, so the
 * class, the node and the index entry agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Zalvoro.V2.Tools.HmiMultimarca;

/// <summary>
/// NetLogic design-time per FactoryTalk Optix generata da una specifica JSON: una classe C# con
/// il metodo Build che crea un nuovo gruppo di variabili sotto Model e un nuovo pannello nel
/// contenitore UI, con le istanze dei widget e i loro alias; il nodo YAML della NetLogic; il
/// riferimento aggiunto all'indice Nodes/NetLogic/NetLogic.yaml. Nulla viene compilato o eseguito qui.
/// </summary>
internal static class GeneratoreOptix
{
    /// <summary>
    /// Keys are matched with ordinal, case-sensitive comparison, so Variabili rejects "boolean".
    /// The values are written verbatim into the generated MakeVariable calls.
    /// </summary>
    private static readonly Dictionary<string, string> TipiVariabile = new(StringComparer.Ordinal)
    {
        ["Boolean"] = "OpcUa.DataTypes.Boolean", ["Int16"] = "OpcUa.DataTypes.Int16", ["UInt16"] = "OpcUa.DataTypes.UInt16",
        ["Int32"] = "OpcUa.DataTypes.Int32", ["UInt32"] = "OpcUa.DataTypes.UInt32", ["Float"] = "OpcUa.DataTypes.Float",
        ["Double"] = "OpcUa.DataTypes.Double", ["String"] = "OpcUa.DataTypes.String",
    };

    public static string NomeClasse(JsonElement spec) => HmiDati.Nome(HmiDati.Str(spec, "nome"));

    public static string Genera(JsonElement spec)
    {
        var classe = NomeClasse(spec);
        var contenitore = HmiDati.PercorsoNodo(HmiDati.Str(spec, "contenitore"), "UI");
        // The values 1280 and 720 are passed as fallbacks to HmiDati.Int, and the range check
        // below applies to whatever it returns.
        int larghezza = HmiDati.Int(spec, "larghezza", 1280), altezza = HmiDati.Int(spec, "altezza", 720);
        if (larghezza is < 1 or > 10000 || altezza is < 1 or > 10000) throw new ArgumentException("larghezza e altezza da 1 a 10000.");
        var variabili = Variabili(spec);
        // Widget positions are checked against the panel size, so the size is validated before the
        // widgets.
        var widget = Widget(spec, larghezza, altezza);
        // One of the two lists may be empty, but not both. An empty spec would generate a Build
        // that creates nothing.
        if (variabili.Count == 0 && widget.Count == 0) throw new ArgumentException("La specifica non chiede ne' variabili ne' widget.");

        var sb = new StringBuilder();
        sb.Append("// NetLogic design-time generata da Zalvoro: PROPOSTA, non compilata e non eseguita.\n");
        sb.Append("// Build crea oggetti NUOVI e rifiuta nomi gia' presenti; non modifica template o oggetti esistenti.\n");
        sb.Append("using System;\nusing UAManagedCore;\nusing FTOptix.Core;\nusing FTOptix.UI;\nusing FTOptix.HMIProject;\nusing FTOptix.NetLogic;\n\n");
        sb.Append($"public class {classe} : BaseNetLogic\n{{\n    [ExportMethod]\n    public void Build()\n    {{\n");
        sb.Append("        var model = Project.Current.Get(\"Model\") ?? throw new InvalidOperationException(\"Cartella Model assente.\");\n");
        sb.Append($"        var contenitore = Project.Current.Get({HmiDati.CSharp(contenitore)}) ?? throw new InvalidOperationException({HmiDati.CSharp("Contenitore assente: " + contenitore)});\n");
        // The generated check covers both Model and the container, because the folder and the
        // panel both take the class name.
        sb.Append($"        if (model.Get({HmiDati.CSharp(classe)}) != null || contenitore.Get({HmiDati.CSharp(classe)}) != null)\n");
        sb.Append($"            throw new InvalidOperationException({HmiDati.CSharp("Esiste gia' un oggetto " + classe + ": Build non sovrascrive.")});\n");
        // Every type and target check is emitted before any Make or Add call. A missing node
        // therefore stops Build before anything is created.
        foreach (var w in widget)
        {
            sb.Append($"        if (Project.Current.Get({HmiDati.CSharp(w.Tipo)}) == null) throw new InvalidOperationException({HmiDati.CSharp("Tipo widget assente: " + w.Tipo)});\n");
            sb.Append($"        if (Project.Current.Get({HmiDati.CSharp(w.Bersaglio)}) == null) throw new InvalidOperationException({HmiDati.CSharp("Bersaglio assente: " + w.Bersaglio)});\n");
        }
        if (variabili.Count > 0)
        {
            // The variables are added to the folder first, and the folder is attached to Model
            // only at the end.
            sb.Append($"\n        var gruppo = InformationModel.Make<Folder>({HmiDati.CSharp(classe)});\n");
            foreach (var (nome, tipo) in variabili)
                sb.Append($"        gruppo.Add(InformationModel.MakeVariable({HmiDati.CSharp(nome)}, {TipiVariabile[tipo]}));\n");
            sb.Append("        model.Add(gruppo);\n");
        }
        if (widget.Count > 0)
        {
            sb.Append($"\n        var pannello = InformationModel.Make<Panel>({HmiDati.CSharp(classe)});\n");
            sb.Append($"        pannello.Width = {larghezza};\n        pannello.Height = {altezza};\n");
            // The counter gives unique locals w0, w1 and so on, whatever the widget names are.
            int i = 0;
            foreach (var w in widget)
            {
                sb.Append($"        var w{i} = (Item)InformationModel.MakeObject({HmiDati.CSharp(w.Nome)}, Project.Current.Get({HmiDati.CSharp(w.Tipo)}).NodeId);\n");
                sb.Append($"        w{i}.SetAlias({HmiDati.CSharp(w.Alias)}, Project.Current.Get({HmiDati.CSharp(w.Bersaglio)}));\n");
                // Invariant formatting keeps the generated source independent of the culture of
                // the machine that generates it.
                sb.Append($"        w{i}.LeftMargin = {w.X.ToString(CultureInfo.InvariantCulture)};\n        w{i}.TopMargin = {w.Y.ToString(CultureInfo.InvariantCulture)};\n");
                sb.Append($"        pannello.Add(w{i});\n");
                i++;
            }
            // The panel is attached to the container only after all its widgets are added.
            sb.Append("        contenitore.Add(pannello);\n");
        }
        sb.Append("    }\n}\n");
        return sb.ToString();
    }

    public static string NodoNetLogic(JsonElement spec)
    {
        var classe = NomeClasse(spec);
        // The single Method child named Build matches the exported method in the generated class.
        return $"Name: {classe}\nType: NetLogic\nChildren:\n- Class: Method\n  Name: Build\n";
    }

    /// <summary>
    /// Aggiunge "- File: &lt;classe&gt;.yaml" ai figli dell'indice Nodes/NetLogic/NetLogic.yaml. Riconosce solo
    /// l'indice con «Name: NetLogic» in testa; un riferimento gia' presente o un'altra forma vengono rifiutati.
    /// </summary>
    public static string AggiungiRiferimento(string yaml, string classe)
    {
        // The return value is discarded. The call is made only for its effect, and classe is used
        // exactly as passed.
        HmiDati.Nome(classe);
        // CRLF is normalised and trailing blank lines are dropped. The new entry therefore never
        // lands after blank lines, and the output ends with exactly one newline.
        var righe = yaml.Replace("\r\n", "\n").Split('\n').ToList();
        while (righe.Count > 0 && righe[^1].Trim().Length == 0) righe.RemoveAt(righe.Count - 1);
        // Blank lines and lines starting with '#' are skipped. The first remaining line must read
        // "Name: NetLogic" after trimming.
        var prima = righe.FirstOrDefault(r => r.Trim().Length > 0 && !r.TrimStart().StartsWith('#'));
        if (prima?.Trim() != "Name: NetLogic")
            throw new ArgumentException("Formato di Nodes/NetLogic/NetLogic.yaml non riconosciuto: atteso «Name: NetLogic» in testa.");
        var riferimento = $"- File: {classe}.yaml";
        // The duplicate check ignores case and surrounding spaces, and it matches anywhere in the
        // file.
        if (righe.Any(r => r.Trim().Equals(riferimento, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("NetLogic " + classe + " gia' registrata nell'indice.");
        // Only trailing whitespace is trimmed, so an indented "Children:" is not matched. If no
        // line matches, a new Children block is appended at the end.
        int figli = righe.FindIndex(r => r.TrimEnd() == "Children:");
        if (figli < 0) { righe.Add("Children:"); righe.Add(riferimento); }
        else
        {
            // The scan skips lines starting with '-' or a space, and blank lines, stopping at the
            // next top-level key. Example: for Name, Children:, "- File: A.yaml", "Type: X", figli
            // is 1 and fine stops at 3, so the entry goes before "Type: X".
            int fine = figli + 1;
            while (fine < righe.Count && (righe[fine].StartsWith("-") || righe[fine].StartsWith(" ") || righe[fine].Trim().Length == 0)) fine++;
            righe.Insert(fine, riferimento);
        }
        return string.Join("\n", righe) + "\n";
    }

    private static List<(string Nome, string Tipo)> Variabili(JsonElement spec)
    {
        var fuori = new List<(string, string)>();
        // A missing "variabili" property yields an empty list. Names are unique ignoring case, so
        // "Temp" after "temp" is a duplicate.
        if (!spec.TryGetProperty("variabili", out _)) return fuori;
        var nomi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in HmiDati.Array(spec, "variabili").EnumerateArray())
        {
            var nome = HmiDati.Nome(HmiDati.Str(v, "nome"));
            var tipo = HmiDati.Str(v, "tipo");
            if (!TipiVariabile.ContainsKey(tipo)) throw new ArgumentException($"Tipo variabile «{tipo}» non ammesso: " + string.Join(", ", TipiVariabile.Keys) + ".");
            if (!nomi.Add(nome)) throw new ArgumentException("Variabile duplicata: " + nome + ".");
            fuori.Add((nome, tipo));
        }
        return fuori;
    }

    private sealed record WidgetOptix(string Nome, string Tipo, string Alias, string Bersaglio, int X, int Y);

    private static List<WidgetOptix> Widget(JsonElement spec, int larghezza, int altezza)
    {
        var fuori = new List<WidgetOptix>();
        // The key here is "widgets", and widget names are compared without case.
        if (!spec.TryGetProperty("widgets", out _)) return fuori;
        var nomi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var w in HmiDati.Array(spec, "widgets").EnumerateArray())
        {
            var nome = HmiDati.Nome(HmiDati.Str(w, "nome"));
            if (!nomi.Add(nome)) throw new ArgumentException("Widget duplicato: " + nome + ".");
            int x = HmiDati.Int(w, "x", 0), y = HmiDati.Int(w, "y", 0);
            // A position must lie in [0, larghezza) by [0, altezza). With a width of 1280, x =
            // 1280 is rejected while 1279 is accepted.
            if (x < 0 || y < 0 || x >= larghezza || y >= altezza) throw new ArgumentException($"Widget {nome} fuori dal pannello.");
            // Tipo is resolved with "UI" and Bersaglio with "Model" as the second argument of
            // PercorsoNodo. These paths are what the generated Build looks up with
            // Project.Current.Get.
            fuori.Add(new WidgetOptix(nome, HmiDati.PercorsoNodo(HmiDati.Str(w, "tipo"), "UI"), HmiDati.Nome(HmiDati.Str(w, "alias")),
                HmiDati.PercorsoNodo(HmiDati.Str(w, "bersaglio"), "Model"), x, y));
        }
        return fuori;
    }
}
