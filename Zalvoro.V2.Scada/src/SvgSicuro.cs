namespace Zalvoro.V2.Scada;

using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// SVG Sicuro: prima di un logo caricato, il file viene ricostruito come
/// albero nuovo, tenendo solo gli elementi di forma; resta fuori ogni cosa
/// che porti script, rimandi verso altri file o istruzioni di movimento.
/// </summary>
public static class SvgSicuro
{
    private static readonly XNamespace Ns = "http://www.w3.org/2000/svg";

    /// <summary>Gli elementi che hanno una forma da colorare.</summary>
    private static readonly HashSet<string> Elementi = new(StringComparer.Ordinal)
    {
        "svg", "g", "path", "rect", "circle", "ellipse", "line", "polyline", "polygon",
        "text", "tspan", "defs", "linearGradient", "radialGradient", "stop", "clipPath",
        "title", "desc",
    };

    /// <summary>Gli elementi che non tengo, e che fanno rifiutare il file.</summary>
    private static readonly HashSet<string> Pericolosi = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "foreignObject", "image", "use", "a", "style", "iframe", "embed",
        "object", "animate", "animateMotion", "animateTransform", "animateColor",
        "set", "feImage", "handler", "listener", "pattern", "mask", "filter", "symbol",
        "marker", "switch", "cursor", "font", "font-face",
    };

    private static readonly HashSet<string> Silenziosi = new(StringComparer.Ordinal) { "metadata" };

    private static readonly HashSet<string> Attributi = new(StringComparer.Ordinal)
    {
        "id", "d", "x", "y", "x1", "y1", "x2", "y2", "cx", "cy", "r", "rx", "ry", "fx", "fy",
        "width", "height", "viewBox", "preserveAspectRatio", "points", "transform",
        "fill", "fill-opacity", "fill-rule", "stroke", "stroke-width", "stroke-opacity",
        "stroke-linecap", "stroke-linejoin", "stroke-miterlimit", "stroke-dasharray",
        "stroke-dashoffset", "opacity", "clip-path", "clip-rule", "clipPathUnits", "offset",
        "stop-color", "stop-opacity", "gradientUnits", "gradientTransform", "spreadMethod",
        "font-family", "font-size", "font-weight", "font-style", "text-anchor",
        "dominant-baseline", "letter-spacing", "dx", "dy", "display", "visibility", "style",
    };

    /// <summary>Le sole proprietà di stile che si tengono: un
    /// <c>@import</c> o un <c>behavior</c> dentro uno style non portano
    /// forma, e non gli lascio la via.</summary>
    private static readonly HashSet<string> ProprietaStile = new(StringComparer.OrdinalIgnoreCase)
    {
        "fill", "fill-opacity", "fill-rule", "stroke", "stroke-width", "stroke-opacity",
        "stroke-linecap", "stroke-linejoin", "stroke-miterlimit", "stroke-dasharray",
        "stroke-dashoffset", "opacity", "clip-rule", "stop-color", "stop-opacity",
        "font-family", "font-size", "font-weight", "font-style", "text-anchor",
        "dominant-baseline", "letter-spacing", "display", "visibility",
    };

    /// <summary>Esito sul logo: il testo SVG ripulito e la
    /// dimensione che dichiara. O il motivo per cui si rifiuta.</summary>
    public static string? Pulisci(string testo, out string? errore,
        out int larghezza, out int altezza)
    {
        larghezza = altezza = 0;
        errore = null;

        XDocument documento;
        try
        {
            using var lettore = XmlReader.Create(new StringReader(testo),
                new XmlReaderSettings
                {
                    // niente entità esterne, DTD chiuso
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                    IgnoreComments = true, IgnoreProcessingInstructions = true,
                    MaxCharactersInDocument = 1_000_000,
                });
            documento = XDocument.Load(lettore);
        }
        catch (XmlException e)
        {
            errore = $"L'SVG non è XML leggibile: {e.Message}";
            return null;
        }

        if (documento.Root is not { } alla || alla.Name != Ns + "svg")
        {
            errore = "Il file non comincia con un elemento <svg> nello spazio dei nomi SVG.";
            return null;
        }

        var problemi = new List<string>();
        var pulito = Copia(alla, problemi);
        if (problemi.Count > 0)
        {
            errore = "L'SVG contiene cose che un logo non deve contenere, e non " +
                     "lo accetto: " + string.Join("; ", problemi.Distinct().Take(5)) + ".";
            return null;
        }
        if (!Dimensioni(pulito!, out larghezza, out altezza))
        {
            errore = "L'SVG non dichiara né un viewBox né larghezza e altezza numeriche: " +
                     "non si sa quanto è grande.";
            return null;
        }

        return pulito!.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>Copia le forme ammesse in elementi nuovi, per non
    /// avere mai nodi del file sorgente nell'albero. I difetti vanno in
    /// <c>problemi</c>.</summary>
    private static XElement? Copia(XElement e, List<string> problemi)
    {
        if (e.Name.Namespace != Ns)
            return null;                   // niente namespace esterno
        var nome = e.Name.LocalName;
        if (Silenziosi.Contains(nome))
            return null;
        if (Pericolosi.Contains(nome))
        {
            problemi.Add($"l'elemento <{nome}>");
            return null;
        }
        if (!Elementi.Contains(nome))
        {
            problemi.Add($"l'elemento <{nome}>, che non è nell'elenco di quelli ammessi");
            return null;
        }

        var copia = new XElement(Ns + nome);

        // attributi: solo quelli dello spazio SVG, e url() nello style solo interni
        foreach (var attributo in e.Attributes())
        {
            if (attributo.IsNamespaceDeclaration) continue;
            var nomeAttr = attributo.Name.LocalName;
            // gli handler di eventi (onload, onclick e simili) nel nome
            if (nomeAttr.StartsWith("on", StringComparison.OrdinalIgnoreCase))
            { problemi.Add($"il gestore di eventi «{nomeAttr}»"); continue; }
            // collegamenti verso l'esterno nel nome
            if (nomeAttr is "href" or "src")
            { problemi.Add($"il collegamento «{attributo.Name}»"); continue; }
            // solo attributi senza spazio dei nomi e presenti nell'elenco
            if (attributo.Name.Namespace != XNamespace.None || !Attributi.Contains(nomeAttr))
                continue;
            var valore = nomeAttr == "style" ? Stile(attributo.Value, problemi)
                                             : Valore(attributo.Value, nomeAttr, problemi);
            if (valore is { Length: > 0 })
                copia.SetAttributeValue(nomeAttr, valore);
        }

        // figli: solo elementi e, dove servono, testo
        foreach (var nodo in e.Nodes())
        {
            switch (nodo)
            {
                case XElement figlio:
                    if (Copia(figlio, problemi) is { } fi) copia.Add(fi);
                    break;
                case XText t when nome is "text" or "tspan" or "title" or "desc":
                    if (t.Value.Trim().Length > 0) copia.Add(new XText(t.Value));
                    break;
                default:
                    break;                 // commenti e processing instruction
            }
        }
        return copia;
    }

    /// <summary>Un valore di attributo resta così com'è se non chiama
    /// dentro nulla; <c>javascript:</c>, <c>url(http…)</c>, <c>expression(</c>
    /// diventano difetti.</summary>
    private static string? Valore(string valore, string attributo, List<string> problemi)
    {
        var t = valore.Trim();
        var minuscolo = t.ToLowerInvariant();
        if (minuscolo.Contains("javascript:") || minuscolo.Contains("expression(")
            || minuscolo.Contains("@import") || minuscolo.Contains("data:")
            || t.Contains('<') || t.Contains('\\'))
        { problemi.Add($"il valore dell'attributo «{attributo}»"); return null; }
        // gli url() ammessi sono solo i riferimenti interni al file (#id)
        var i = 0;
        while ((i = minuscolo.IndexOf("url(", i, StringComparison.Ordinal)) >= 0)
        {
            var dentro = minuscolo[(i + 4)..].TrimStart(' ', '\'', '"');
            if (!dentro.StartsWith('#'))
            { problemi.Add($"un riferimento esterno in «{attributo}»"); return null; }
            i += 4;
        }
        return t;
    }

    /// <summary>Sullo style si tengono solo le proprietà di forma e di
    /// testo; url() e import sono il punto dove l'SVG esce dal file.</summary>
    private static string? Stile(string stile, List<string> problemi)
    {
        var tenute = new List<string>();
        foreach (var p in stile.Split(';', StringSplitOptions.TrimEntries |
                                            StringSplitOptions.RemoveEmptyEntries))
        {
            var coppia = p.Split(':', 2, StringSplitOptions.TrimEntries);
            if (coppia.Length != 2 || !ProprietaStile.Contains(coppia[0]))
                continue;
            var v = Valore(coppia[1], "style", problemi);
            if (v is { Length: > 0 })
                tenute.Add(coppia[0].ToLowerInvariant() + ":" + v);
        }
        return tenute.Count == 0 ? null : string.Join(";", tenute);
    }

    /// <summary>viewBox o width/height (anche con <c>px</c>).</summary>
    private static bool Dimensioni(XElement svg, out int larghezza, out int altezza)
    {
        larghezza = altezza = 0;
        if ((string?)svg.Attribute("viewBox") is { } vb)
        {
            var p = vb.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 4 && NumeroFinito(p[2], out var w) && NumeroFinito(p[3], out var h) && w > 0 && h > 0)
            { larghezza = Math.Max(1, (int)Math.Round(w)); altezza = Math.Max(1, (int)Math.Round(h)); return true; }
        }
        if (NumeroFinito((string?)svg.Attribute("width") is { } lw ? lw.Replace("px", "") : "", out var fw)
            && NumeroFinito((string?)svg.Attribute("height") is { } lh ? lh.Replace("px", "") : "", out var fh)
            && fw > 0 && fh > 0)
        { larghezza = Math.Max(1, (int)Math.Round(fw)); altezza = Math.Max(1, (int)Math.Round(fh)); return true; }
        return false;
    }
    internal static bool NumeroFinito(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
        && double.IsFinite(v);
}
