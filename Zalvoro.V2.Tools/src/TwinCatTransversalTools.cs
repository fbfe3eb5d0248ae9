/*
 * Reads and edits TwinCAT XML files in the workspace's work copy without contacting a runtime. The
 * reader resolves a .plcproj or object file through MultimarcaFile.Input. It returns either the
 * Compile references with their hashes or the ST-bearing elements, 100 per page, with a hash of
 * the file. The editor takes that hash back as sha256_atteso and rewrites Declaration or
 * Implementation/ST of one element chosen by Id. Before writing, it archives the original bytes
 * under prove. It writes in place only if the bytes still match the ones it hashed. Exceptions
 * accepted by MultimarcaFile.Expected become failed results.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Zalvoro.V2.Core;
using Zalvoro.V2.Sorgenti;

namespace Zalvoro.V2.Tools;

/// <summary>Lettura statica dei progetti TwinCAT presenti nel workspace.</summary>
public sealed class TwinCatLeggiProgettoTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new("twincat_leggi_progetto", "Legge una copia .plcproj oppure .TcPOU/.TcDUT/.TcGVL in lavoro. Restituisce oggetti ST, metodi, proprieta e riferimenti con hash; non si collega al runtime. I file referenziati devono rimanere dentro lavoro.", EffectClass.ReadOnlyAnalysis, [
        new("percorso", "string", "Percorso relativo in lavoro", true),
        new("offset", "integer", "Pagina di 100 oggetti", false)]);
    public string TargetFingerprint(Project p, JsonElement a) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        string rel;
        try
        {
            rel = Args.Str(a, "percorso")!;
            var f = MultimarcaFile.Input(ctx.Project, rel, ".plcproj", ".TcPOU", ".TcDUT", ".TcGVL");
            var doc = MultimarcaFile.Xml(File.ReadAllText(f));
            // Offset defaults to 0; a negative value is rejected before any paging.
            var offset = Args.Int(a, "offset", 0); if (offset < 0) throw new ArgumentException("offset deve essere >= 0.");
            if (Path.GetExtension(f).Equals(".plcproj", StringComparison.OrdinalIgnoreCase))
            {
                if (doc.Root?.Name.LocalName != "Project") throw new InvalidOperationException("Radice Project assente.");
                // Each Include is joined to the directory of the project's relative path and
                // passed through the same Input check. A single reference that check rejects
                // therefore fails the whole call instead of being skipped.
                var deps = doc.Descendants().Where(e => e.Name.LocalName == "Compile").Select(e => (string?)e.Attribute("Include")).Where(s => s is not null).Select(s =>
                {
                    var d = Path.Combine(Path.GetDirectoryName(rel) ?? "", s!);
                    var p = MultimarcaFile.Input(ctx.Project, d, ".TcPOU", ".TcDUT", ".TcGVL"); return new { riferimento = Path.GetRelativePath(ctx.Project.Workspace.WorkPath, p), sha256 = MultimarcaFile.Hash(p) };
                }).ToArray();
                // The hash reported here is of the .plcproj itself. For example, with 230
                // references and offset 100, the page holds items 100 to 199 and offset_successivo
                // is 200. With offset 200 the page holds 200 to 229 and the next offset is null,
                // because 300 is not below 230.
                var project = MultimarcaFile.Hash(f); int totale = deps.Length; var pagina = deps.Skip(offset).Take(100); int? prossimo = offset + 100 < deps.Length ? offset + 100 : null; return Task.FromResult(ToolResult.Success(new { sha256 = project, oggetti_totali = totale, pagina, offset_successivo = prossimo }));
            }
            if (doc.Root?.Name.LocalName != "TcPlcObject") throw new InvalidOperationException("Radice TcPlcObject assente.");
            // Elements are matched by local name, so any XML namespace is ignored. Implementazione
            // reads only an ST child, so a graphical body yields null while linguaggio still names
            // its first child element.
            var map = doc.Descendants().Where(e => e.Name.LocalName is "POU" or "DUT" or "GVL" or "Get" or "Set" or "Method" or "Action" or "Property").Select(e => new { tipo = e.Name.LocalName, nome = e.Attribute("Name")?.Value,
                    id = e.Attribute("Id")?.Value, dichiarazione = e.Element("Declaration")?.Value, implementazione = e.Element("Implementation")?.Element("ST")?.Value, linguaggio = e.Element("Implementation")?.Elements().FirstOrDefault()?.Name.LocalName }).ToArray();
            var p2 = MultimarcaFile.Hash(f); int n = map.Length; var slice = map.Skip(offset).Take(100); int? next = offset + 100 < map.Length ? offset + 100 : null;
            return Task.FromResult(ToolResult.Success(new { sha256 = p2, oggetti_totali = n, pagina = slice, offset_successivo = next, attivazione_runtime = false, provenienza = "File TwinCAT della copia locale; nessuna osservazione runtime." }));
        }
        catch (Exception x) when (MultimarcaFile.Expected(x)) { return Task.FromResult(ToolResult.Failure(x.Message)); }
    }
}

/// <summary>Modifica puntuale e non destrutiva del codice ST di una POU esistente in copia.</summary>
public sealed class TwinCatModificaPouTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new("twincat_modifica_pou", "Modifica dichiarazione e/o corpo ST di una POU/metodo/azione/proprieta gia presente in un .TcPOU della copia in lavoro. Selezione per ID esatto, SHA-256 atteso obbligatorio, archivio prima della modifica. Preserva gli oggetti figli. Non converte linguaggi grafici in ST; richiede successiva compilazione TwinCAT. Nessun runtime.", EffectClass.LocalWrite, [
        new("percorso", "string", ".TcPOU in lavoro", true),
        new("id", "string", "ID XML dell'oggetto scelto", true),
        new("sha256_atteso", "string", "Hash restituito da twincat_leggi_progetto", true),
        new("dichiarazione", "string", "Nuova dichiarazione (omessa: conserva)", false),
        new("implementazione", "string", "Nuovo corpo ST (omesso: conserva)", false)]);

    /// <summary>
    /// The fingerprint includes the file's current hash, so any change to the .TcPOU changes it
    /// even with identical arguments.
    /// </summary>
    public string TargetFingerprint(Project p, JsonElement a) => Fingerprint.Of(p.ProjectId, a.GetRawText(), MultimarcaFile.Hash(MultimarcaFile.Input(p, Args.Str(a, "percorso")!, ".TcPOU")));
    public IReadOnlyDictionary<string, string>? AttributiBersaglio(Project p, JsonElement a) => new Dictionary<string, string> { ["copia"] = p.Workspace.ResolveInside("lavoro", Args.Str(a, "percorso")!) };

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            var f = MultimarcaFile.Input(ctx.Project, Args.Str(a, "percorso")!, ".TcPOU");
            var attesoBytes = File.ReadAllBytes(f);
            // The hash covers the raw bytes, including any BOM, and is compared to the caller's
            // value without regard to letter case.
            string attesoHash = Convert.ToHexString(SHA256.HashData(attesoBytes));
            if (!attesoHash.Equals(Args.Str(a, "sha256_atteso")!, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Il file e cambiato: rileggere prima di modificare.");
            // The BOM is removed only for parsing; the archive and the concurrency check still use
            // the original bytes.
            var atteso = Encoding.UTF8.GetString(attesoBytes).TrimStart('\uFEFF');
            var doc = MultimarcaFile.Xml(atteso);
            // This compares the full XName, so a root element placed in a namespace does not pass.
            if (doc.Root?.Name != "TcPlcObject") throw new InvalidOperationException("TcPlcObject richiesto.");
            var id = Args.Str(a, "id")!; var trovati = doc.Descendants().Where(e => (string?)e.Attribute("Id") == id).ToArray();
            // Every element carrying that Id counts, so duplicate Ids anywhere in the file reject
            // the edit.
            if (trovati.Length != 1 || trovati[0].Name.LocalName is not ("POU" or "Method" or "Property" or "Action" or "Get" or "Set")) throw new InvalidOperationException("ID non identifica un unico oggetto ST modificabile.");
            var obj = trovati[0]; bool cambiato = false;
            foreach (var campo in new[] { "dichiarazione", "implementazione" })
            {
                if (!a.TryGetProperty(campo, out var v)) continue;
                // A field that is present but not a string, such as JSON null, is an error rather
                // than a request to keep the text.
                if (v.ValueKind != JsonValueKind.String || v.GetString()!.Length > 300000) throw new InvalidOperationException("Testo non valido o oltre 300000 caratteri.");
                var nodo = campo == "dichiarazione" ? obj.Element("Declaration") : obj.Element("Implementation")?.Element("ST");
                if (nodo is null) throw new InvalidOperationException("Parte testuale assente: un oggetto grafico non si converte implicitamente.");
                // ReplaceNodes swaps only the text node's content for one CDATA section; sibling
                // and child objects of the element are untouched.
                nodo.ReplaceNodes(new XCData(v.GetString()!)); cambiato = true;
            }
            // A call that supplies neither field never reaches the archive or the write.
            if (!cambiato) throw new ArgumentException("Specificare almeno dichiarazione o implementazione.");
            // The output is parsed again so that text which breaks the XML fails here, before the
            // file is touched. A missing XML declaration simply adds nothing to the front.
            var output = doc.Declaration + doc.ToString(SaveOptions.DisableFormatting); MultimarcaFile.Xml(output);
            // The original bytes go into a fresh GUID-named folder, so repeated edits of the same
            // file never overwrite earlier archives.
            var prova = ctx.Project.Workspace.ResolveInside("prove", $"twincat/{Guid.NewGuid():N}/{Path.GetFileName(f)}"); Directory.CreateDirectory(Path.GetDirectoryName(prova)!); File.WriteAllBytes(prova, attesoBytes);
            ct.ThrowIfCancellationRequested();
            // FileShare.None holds the file exclusively while its bytes are re-read. A change made
            // since the first read then aborts the edit instead of being overwritten.
            using (var stream = new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (var corrente = new MemoryStream())
            {
                stream.CopyTo(corrente);
                if (!corrente.ToArray().AsSpan().SequenceEqual(attesoBytes)) throw new IOException("Modifica concorrente: operazione annullata.");
                // UTF-8 is written without a BOM. SetLength truncates leftover bytes when the new
                // text is shorter, and Flush(true) pushes the write to disk.
                byte[] scritti = new UTF8Encoding(false).GetBytes(output);
                stream.Position = 0; stream.Write(scritti); stream.SetLength(scritti.Length); stream.Flush(true);
            }
            // The new hash is returned so that a following edit can pass it as sha256_atteso
            // without rereading the project.
            return Task.FromResult(ToolResult.Success(new { stato = "Implemented", attivazione_runtime = false, archivio = prova, nuovo_sha256 = MultimarcaFile.Hash(f), successivo = "twincat_compila_copia sulla soluzione che contiene questa POU." }));
        }
        catch (Exception x) when (MultimarcaFile.Expected(x)) { return Task.FromResult(ToolResult.Failure(x.Message)); }
    }
}
