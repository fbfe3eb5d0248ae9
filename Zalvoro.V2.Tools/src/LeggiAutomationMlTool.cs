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

    private static IEnumerable<XElement> Tutti(XElement radice, string nome) =>
        radice.Descendants().Where(x => x.Name.LocalName == nome);

    /// <summary>
    /// Legge il file una volta sola (hash e parsing sugli stessi byte), poi pagina la vista
    /// richiesta fino a limite voci o al budget in byte, che chiude prima la pagina. I collegamenti
    /// dicono se le due estremità "ID:Interfaccia" si risolvono dentro lo stesso file.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, System.Text.Json.JsonElement a, CancellationToken ct)
    {
        try
        {
            string area = Args.Str(a, "area"), rel = Args.Str(a, "percorso");
            string vista = Args.Str(a, "vista", "elementi");
            int offset = Args.Int(a, "offset", 0), limite = Args.Int(a, "limite", 50);
            if (offset < 0 || limite is < 1 or > 200) return Task.FromResult(ToolResult.Failure("offset da zero; limite da 1 a 200."));
            string est = Path.GetExtension(rel).ToLowerInvariant();
            if (est is not (".aml" or ".xml")) return Task.FromResult(ToolResult.Failure("Serve un file .aml o .xml."));
            string file = ctx.Project.Workspace.ResolveInside(area, rel);
            if (!File.Exists(file)) return Task.FromResult(ToolResult.Failure("File non presente: " + area + "/" + rel));
            NavigazioneFile.VerificaFile(ctx.Project.Workspace, area, file);
            if (new FileInfo(file).Length > 32L * 1024 * 1024) return Task.FromResult(ToolResult.Failure("File AutomationML oltre 32 MiB."));
            var byte_ = File.ReadAllBytes(file);
            string sha = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(byte_)).ToLowerInvariant();
            XDocument doc;
            using (var input = new MemoryStream(byte_))
            using (var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32L * 1024 * 1024 }))
                doc = XDocument.Load(reader, LoadOptions.SetLineInfo);
            var radice = doc.Root!;
            if (radice.Name.LocalName != "CAEXFile") return Task.FromResult(ToolResult.Failure("Il file non è un documento CAEX (radice " + radice.Name.LocalName + ")."));
            ct.ThrowIfCancellationRequested();

            IEnumerable<object> voci;
            switch (vista)
            {
                case "elementi":
                    voci = Tutti(radice, "InternalElement").Select(e => (object)new
                    {
                        nome = A(e, "Name"), classe = A(e, "RefBaseSystemUnitPath"),
                        figli = e.Elements().Count(x => x.Name.LocalName == "InternalElement"),
                        interfacce = e.Elements().Count(x => x.Name.LocalName == "ExternalInterface"),
                        posizione = Posizione(e)
                    });
                    break;
                case "interfacce":
                    voci = Tutti(radice, "ExternalInterface").Select(e => (object)new
                    {
                        nome = A(e, "Name"), classe = A(e, "RefBaseClassPath"), proprietario = A(e.Parent, "Name"), posizione = Posizione(e)
                    });
                    break;
                case "collegamenti":
                {
                    var perId = Tutti(radice, "InternalElement").Where(e => A(e, "ID").Length > 0)
                        .GroupBy(e => A(e, "ID")).ToDictionary(g => g.Key, g => g.First());
                    bool Risolto(string lato)
                    {
                        int d = lato.IndexOf(':');
                        if (d <= 0) return false;
                        return perId.TryGetValue(lato[..d], out var el) &&
                               el.Descendants().Any(x => x.Name.LocalName == "ExternalInterface" && A(x, "Name") == lato[(d + 1)..]);
                    }
                    voci = Tutti(radice, "InternalLink").Select(e => (object)new
                    {
                        nome = A(e, "Name"), latoA = A(e, "RefPartnerSideA"), latoB = A(e, "RefPartnerSideB"),
                        risoltoA = Risolto(A(e, "RefPartnerSideA")), risoltoB = Risolto(A(e, "RefPartnerSideB")), posizione = Posizione(e)
                    });
                    break;
                }
                case "attributi":
                    voci = Tutti(radice, "Attribute").Select(e => (object)new
                    {
                        nome = A(e, "Name"), tipo = A(e, "AttributeDataType"), unita = e.Elements().FirstOrDefault(x => x.Name.LocalName == "Unit")?.Value ?? A(e, "Unit"),
                        valore = e.Elements().FirstOrDefault(x => x.Name.LocalName == "Value")?.Value, posizione = Posizione(e)
                    });
                    break;
                case "riferimenti_esterni":
                {
                    var alias = Tutti(radice, "ExternalReference").Select(e => A(e, "Alias")).Where(x => x.Length > 0).ToHashSet(System.StringComparer.Ordinal);
                    var dichiarati = Tutti(radice, "ExternalReference").Select(e => (object)new
                    {
                        genere = "riferimento_esterno", alias = A(e, "Alias"), percorsoEsterno = A(e, "Path"), risolto = (bool?)null, posizione = Posizione(e)
                    });
                    var usati = radice.Descendants()
                        .SelectMany(e => new[] { "RefBaseSystemUnitPath", "RefBaseClassPath", "RefRoleClassPath" }.Select(n => (e, v: A(e, n))))
                        .Where(x => x.v.Contains('@'))
                        .Select(x => (object)new
                        {
                            genere = "uso_di_alias", alias = x.v[..x.v.IndexOf('@')], percorsoEsterno = x.v, risolto = (bool?)alias.Contains(x.v[..x.v.IndexOf('@')]), posizione = Posizione(x.e)
                        });
                    voci = dichiarati.Concat(usati);
                    break;
                }
                default:
                    return Task.FromResult(ToolResult.Failure("vista: elementi, interfacce, collegamenti, attributi oppure riferimenti_esterni."));
            }

            var tutte = voci.ToList();
            var pagina = new List<object>();
            long usati_ = 0;
            bool budget = false;
            foreach (var v in tutte.Skip(offset))
            {
                if (pagina.Count >= limite) break;
                long peso = Encoding.UTF8.GetByteCount(System.Text.Json.JsonSerializer.Serialize(v));
                if (usati_ + peso > BudgetPagina && pagina.Count > 0) { budget = true; break; }
                usati_ += peso;
                pagina.Add(v);
            }
            int? prossimo = offset + pagina.Count < tutte.Count ? offset + pagina.Count : null;
            return Task.FromResult(ToolResult.Success(new
            {
                area, percorso = rel, sha256 = sha, vista, versioneCaex = A(radice, "SchemaVersion"),
                totale = tutte.Count, offset, mostrati = pagina.Count, prossimoOffset = prossimo, paginaChiusaDalBudget = budget,
                voci = pagina,
                nota = "Lettura del file locale: nessun riferimento esterno aperto, nessun indirizzo I/O o cablaggio dedotto."
            }, new Provenance(SourceKind.Document, area + "/" + rel, new System.DateTimeOffset(File.GetLastWriteTimeUtc(file), System.TimeSpan.Zero),
                Sha256: sha, Quality: SampleQuality.Good)));
        }
        catch (System.Exception ex) when (ex is XmlException or IOException or System.UnauthorizedAccessException or System.InvalidOperationException or System.ArgumentException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }

    public ToolDefinition Definition { get; } = new("leggi_automationml",
        "Legge un export AutomationML/CAEX locale: gerarchia, interfacce, collegamenti e attributi con righe e hash. Usa tutte le pagine e controlla i riferimenti irrisolti. Non importa hardware in TIA e non deduce indirizzi I/O o cablaggi dal nome. Non apre collegamenti o librerie esterne.",
        EffectClass.ReadOnlyAnalysis, new[]{new ToolParameter("area","string","originali | lavoro | artefatti | prove",true),new ToolParameter("percorso","string","File .aml o .xml relativo all'area.",true),new ToolParameter("vista","string","elementi | interfacce | collegamenti | attributi | riferimenti_esterni",false),new ToolParameter("offset","integer","Da zero; continua con prossimoOffset.",false),new ToolParameter("limite","integer","Da 1 a 200, default 50.",false)});
}
