/*
 * Declares a local tool that reads an AutomationML/CAEX file from a project area, with parameters
 * for area, path, view, paging offset and limit. Its helpers read an attribute without failing on
 * a missing element or attribute. They also describe an element's position as a line number plus a
 * bounded ancestor path.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Lettura solo locale di un documento AutomationML/CAEX. Non apre riferimenti né librerie.
/// </summary>
public sealed class LeggiAutomationMlTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "leggi_automationml",
        "Legge un export AutomationML/CAEX locale: gerarchia, interfacce, collegamenti e attributi con righe e hash. Usa tutte le pagine e controlla i riferimenti irrisolti. Non importa hardware in TIA e non deduce indirizzi I/O o cablaggi dal nome. Non apre collegamenti o librerie esterne.",
        EffectClass.Locale,
        new[]
        {
            new ToolParameter("area", "string", "originali | lavoro | artefatti | prove", true),
            new ToolParameter("percorso", "string", "File .aml o .xml relativo all'area.", true),
            new ToolParameter("vista", "string", "elementi | interfacce | collegamenti | attributi | riferimenti_esterni"),
            new ToolParameter("offset", "integer", "Da zero; continua con prossimoOffset."),
            new ToolParameter("limite", "integer", "Da 1 a 200, default 50."),
        });

    /// <summary>
    /// The fingerprint is the empty string for every project and argument set.
    /// </summary>
    public string TargetFingerprint(Project p, JsonElement a) => "";
    private const int BudgetPagina = 393216;

    /// <summary>
    /// Both a null element and a missing attribute give "".
    /// </summary>
    private static string A(XElement e, string name) => (string?)e?.Attribute(name) ?? "";
    private static object Posizione(XElement e)
    {
        // The path joins each ancestor from the root down as LocalName[Name], and an element
        // without a Name attribute shows as "[]". Only the first 4096 characters are kept, while
        // total counts the full length. For example, a 5000-character path gives a 4096-character
        // percorso, percorso_troncato true and lunghezza_percorso 5000.
        var path = new StringBuilder(4096); var total = 0;
        foreach (var a in e.AncestorsAndSelf().Reverse())
        {
            var part = (total > 0 ? "/" : "") + a.Name.LocalName + "[" + A(a, "Name") + "]";
            total += part.Length; var room = 4096 - path.Length; if (room > 0) path.Append(part, 0, Math.Min(room, part.Length));
        }
        // LineNumber is 0 when the document was loaded without line information.
        return new { riga = ((IXmlLineInfo)e).LineNumber, percorso = path.ToString(), percorso_troncato = total > path.Length, lunghezza_percorso = total, instance_uuid = A(e, "ID") };
    }
}
