/*
 * Declares a read-only tool for local AutomationML/CAEX exports and a helper that locates any
 * element by line number, ancestor path and ID.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Lettura dello standard AutomationML/CAEX in formato grezzo. Ogni elemento è individuato dal documento,
/// dalla riga e dal suo percorso, così i riferimenti restano verificabili. Non apre reti, non importa
/// hardware in TIA e non deduce indirizzi I/O o cablaggi dal nome dei file.
/// </summary>
public sealed class LeggiAutomationMlTool : IToolHandler
{
    /// <summary>
    /// 384 * 1024 = 393,216.
    /// </summary>
    private const int BudgetPagina = 384 * 1024;
    /// <summary>
    /// Returns an empty fingerprint for every project and argument set.
    /// </summary>
    public string TargetFingerprint(Zalvoro.V2.Core.Project p, System.Text.Json.JsonElement a) => "";
    /// <summary>
    /// A missing element or attribute gives "" rather than null, so paths and IDs never contain
    /// null.
    /// </summary>
    private static string A(XElement? e, string name) => (string?)e?.Attribute(name) ?? "";
    private static object Posizione(XElement e)
    {
        var percorso = new StringBuilder(4096);
        int lunghezza = 0;
        // Reversing puts the root first, so the path reads root to element, e.g.
        // CAEXFile[]/InstanceHierarchy[Plant]/InternalElement[P1].
        foreach (var nodo in e.AncestorsAndSelf().Reverse())
        {
            var segmento = (lunghezza > 0 ? "/" : "") + nodo.Name.LocalName + "[" + A(nodo, "Name") + "]";
            lunghezza += segmento.Length;
            // The stored path is capped at 4096 characters and a segment is cut to the room left.
            // Meanwhile lunghezza keeps the full length, so percorsoTroncato is true whenever
            // lunghezza exceeds what was stored.
            int residuo = 4096 - percorso.Length;
            if (residuo > 0) percorso.Append(segmento, 0, System.Math.Min(residuo, segmento.Length));
        }
        // LineNumber is 0 unless the XML was loaded with line info.
        return new { riga = ((IXmlLineInfo)e).LineNumber, percorso = percorso.ToString(), percorsoTroncato = lunghezza > percorso.Length, lunghezzaPercorso = lunghezza, id = A(e, "ID") };
    }

    public ToolDefinition Definition { get; } = new("leggi_automationml",
        "Legge un export AutomationML/CAEX locale: gerarchia, interfacce, collegamenti e attributi con righe e hash. Usa tutte le pagine e controlla i riferimenti irrisolti. Non importa hardware in TIA e non deduce indirizzi I/O o cablaggi dal nome. Non apre collegamenti o librerie esterne.",
        EffectClass.ReadOnly, new[]{new ToolParameter("area","string","originali | lavoro | artefatti | prove",true),new ToolParameter("percorso","string","File .aml o .xml relativo all'area.",true),new ToolParameter("vista","string","elementi | interfacce | collegamenti | attributi | riferimenti_esterni",false),new ToolParameter("offset","integer","Da zero; continua con prossimoOffset.",false),new ToolParameter("limite","integer","Da 1 a 200, default 50.",false)});
}
