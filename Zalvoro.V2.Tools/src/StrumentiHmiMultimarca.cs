/*
 * Lists the HMI file-generator tool handlers. Each handler shown reads a JSON specification
 * through HmiFile.LeggiSpec, turns it into file text with a GeneratoreWeintek method, and passes a
 * map from file name to content to HmiFile.Pacchetto. Everything runs inside HmiFile.Esegui. The
 * handlers are classed LocalWrite and return an empty target fingerprint.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Tools.HmiMultimarca;

namespace Zalvoro.V2.Tools;

/// <summary>Generatori HMI per piattaforme proprietarie. Non importano, non eseguono e non chiamano i server.</summary>
public static class StrumentiHmiMultimarca
{
    /// <summary>
    /// The shared status text states that the generated files are only proposed: not imported,
    /// compiled or simulated.
    /// </summary>
    public const string Stato = "Proposto: file generati, non importati, non compilati e non simulati nel software del costruttore.";
    /// <summary>
    /// A new array of four new handler instances is built on every call, always in the same order.
    /// </summary>
    public static IReadOnlyList<IToolHandler> Per() => new IToolHandler[] { new WeintekGeneraTagCsvTool(), new WeintekGeneraMacroTool(), new OptixGeneraNetLogicTool(), new OptixPreparaCopiaTool() };
}

/// <summary>
/// Generates a single tag.csv from the specification's tag list.
/// </summary>
public sealed class WeintekGeneraTagCsvTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new("weintek_genera_tag_csv", "Genera tag.csv importabile nella libreria indirizzi EasyBuilder Pro da una specifica JSON in lavoro: {tag:[{nome,dispositivo,registro,indirizzo,tipo,commento?}]}. Tipo: bit,uint16,int16,uint32,int32,float32. Indirizzo e' una stringa numerica, eventualmente con .bit. Dispositivo e registro devono provenire dal driver/progetto scelto. Rifiuta nomi duplicati e dati ambigui. Produce file proposto e licenza in una nuova cartella; non crea un progetto Weintek completo e non compila.", EffectClass.LocalWrite,
        [new ToolParameter("specifica", "string", "File JSON relativo a lavoro.", true), new ToolParameter("cartella", "string", "Nuova cartella relativa a lavoro per CSV e licenza; deve non esistere.", true)]);
    /// <summary>
    /// Returns an empty fingerprint for every argument set, so nothing about the target is bound
    /// here.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) => HmiFile.Esegui(() =>
    {
        // The package holds one file, always named tag.csv. The guidance text passed along
        // describes it as six columns, no header, UTF-8.
        string csv = GeneratoreWeintek.TagCsv(HmiFile.LeggiSpec(ctx.Project, a));
        return HmiFile.Pacchetto(ctx, a, new Dictionary<string, string>{["tag.csv"] = csv}, "EasyBuilder", ct, "Importare tag.csv nella libreria indirizzi di EasyBuilder Pro, indicando il dispositivo gia' configurato. CSV a sei colonne senza intestazione; codifica UTF-8. Verificare driver, tipi e indirizzi nel progetto di destinazione.");
    });
}
/// <summary>
/// Generates one macro source file from a transfer specification, without executing it.
/// </summary>
public sealed class WeintekGeneraMacroTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new("weintek_genera_macro", "Genera una macro EasyBuilder Pro di trasferimento tipizzato tra tag/indirizzi, senza eseguirla. Specifica JSON in lavoro: {nome,trasferimenti:[{tipo,elementi?:1,da:{dispositivo,registro,indirizzo},a:{dispositivo,tag}}]}. Ogni endpoint usa registro+indirizzo oppure tag simbolico; tipi bit,uint16,int16,uint32,int32,float32. Produce GetData/SetData con buffer tipizzati e dimensionati. Il file e' proposto, non compilato: SetData scriverebbe solo se la macro venisse installata ed eseguita sull'HMI.", EffectClass.LocalWrite,
        [new ToolParameter("specifica", "string", "File JSON relativo a lavoro.", true), new ToolParameter("cartella", "string", "Nuova cartella relativa a lavoro; deve non esistere.", true)]);
    public string TargetFingerprint(Project project, JsonElement arguments) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct) => HmiFile.Esegui(() =>
    {
        var spec = HmiFile.LeggiSpec(ctx.Project, a);
        // The output file name comes from the specification's "nome" after HmiDati.Nome processes
        // it, with ".mac" added.
        string macro = GeneratoreWeintek.Macro(spec); string nome = HmiDati.Nome(HmiDati.Str(spec, "nome", null));
        // The package holds only the macro file, and the guidance text says to review the write
        // destinations before use.
        return HmiFile.Pacchetto(ctx, a, new Dictionary<string, string>{[nome + ".mac"] = macro}, "EasyBuilder", ct, "Importare/aprire il sorgente nell'editor macro EasyBuilder Pro e compilarlo. La macro genera scritture sugli endpoint 'a': verificare destinazioni, conteggio ed evento di esecuzione prima dell'uso. Nessuna chiamata GetData/SetData e' stata eseguita da Zalvoro.");
    });
}
