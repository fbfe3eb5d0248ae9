using System.Collections.Generic;
using System.Linq;

namespace Zalvoro.V2.Sorgenti.ControlExpert;

/// <summary>
/// Lettura di una sezione ST di Control Expert (STExchangeFile, .XST) come sorgente.
/// </summary>
public sealed class LettoreXst : ILettoreSorgente
{
    public string Formato => "XST (sezione ST di Control Expert)";

    /// <summary>
    /// Le sezioni di un .XST come dichiarazioni; un file con un&apos;altra radice non ne ha.
    /// </summary>
    public IReadOnlyList<Dichiarazione> Dichiarazioni(string testo)
    {
        var doc = Logix.XmlL5x.Carica(testo, out _);
        if (doc?.Root is not { } radice || radice.Name.LocalName != "STExchangeFile")
        {
            return System.Array.Empty<Dichiarazione>();
        }
        return radice.Elements().Where(e => e.Name.LocalName == "program").Select(p =>
        {
            var ident = p.Elements().FirstOrDefault(e => e.Name.LocalName == "identProgram");
            var task = ((string?)ident?.Attribute("task") ?? "").Trim().ToUpperInvariant();
            int riga = ident is System.Xml.IXmlLineInfo l && l.HasLineInfo() ? l.LineNumber : 0;
            return new Dichiarazione(
                ((string?)ident?.Attribute("type") ?? "").Trim().ToUpperInvariant(),
                ((string?)ident?.Attribute("name") ?? "").Trim(),
                riga,
                "ST",
                task == "SAFE");
        }).ToList();
    }

    /// <summary>Gli errori che il controllo prima dell&apos;import trova nel file.</summary>
    public IReadOnlyList<string> Osservazioni(string testo) =>
        ValidatoreXst.PerImport(testo).Where(r => r.EErrore).Select(r => r.Testo).ToList();
}
