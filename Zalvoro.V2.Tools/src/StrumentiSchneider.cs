/*
 * Builds the tool lists for Control Expert and the CODESYS family, and defines three of those
 * tools. Generation reads an .st body and a JSON spec, optionally takes the header from a model
 * export, and produces an .XST plus, when variables are given, a .XSY beside it. Every text is
 * checked with ValidatoreXst and, when a schema folder is set, against XSD; nothing is written if
 * any finding is an error. Validation runs the same checks read-only, and the CODESYS tool reports
 * how StCodesys.Dividi splits a file. Path checks and spec reading reuse FileLogix and
 * LogixGeneraL5xTool.Testo.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Sorgenti.ControlExpert;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Strumenti sui file dei progetti Schneider e CODESYS: per Control Expert estrarre l'ST di una
/// sezione, generare sezione e variabili da importare a mano e rileggerle; per la famiglia
/// CODESYS vedere come un .st si divide in dichiarazione e implementazione prima dell'import.
/// </summary>
public static class StrumentiSchneider
{
    /// <summary>
    /// The schema folder is passed as a delegate, shared by the generate and validate tools and
    /// read at each execution, so a changed setting applies without rebuilding the list.
    /// </summary>
    public static IReadOnlyList<IToolHandler> PerControlExpert(Func<string> cartellaSchemi) => new IToolHandler[]
    {
        new ControlExpertEstraiStTool(), new ControlExpertGeneraXstTool(cartellaSchemi), new ControlExpertValidaXstTool(cartellaSchemi)
    };

    /// <summary>
    /// The profile supplies the family's tool name and the wording of its description.
    /// </summary>
    public static IReadOnlyList<IToolHandler> PerCodesys(ProfiloFamigliaCodesys profilo) => new IToolHandler[]
    {
        new CodesysValidaStTool(profilo)
    };
}

/// <summary>
/// Genera da un sorgente .st di lavoro una sezione .XST (e, se indicate, le variabili .XSY accanto)
/// con GeneratoreXst, e le scrive solo se il controllo per l'import non trova errori; con la
/// cartella degli schemi XSD dichiarata li valida anche contro quelli.
/// </summary>
public sealed class ControlExpertGeneraXstTool : IToolHandler
{
    private readonly Func<string> _schemi;
    public ControlExpertGeneraXstTool(Func<string> cartellaSchemi) { _schemi = cartellaSchemi; }

    private static readonly JsonSerializerOptions Opzioni = new() { PropertyNameCaseInsensitive = true };

    public ToolDefinition Definition { get; } = new("control_expert_genera_xst",
        "Genera una sezione ST di Control Expert (.XST) da un file .st in 'lavoro' e da una specifica JSON (nome, task, variabili nuove, modello); le variabili nuove vanno nel file .XSY accanto. " +
        "Un export di Control Expert indicato come modello ne fornisce l'intestazione. I file sono scritti solo se il controllo per l'import non trova errori; sono proposti, da importare a mano in Control Expert, non importati e non compilati. Il task SAFE non si genera.",
        EffectClass.LocalWrite,
        [new ToolParameter("sorgente", "string", "File .st in 'lavoro' con il solo corpo della sezione.", true),
         new ToolParameter("specifica", "string", "File JSON in 'lavoro': {nome,task,variabili?:[{nome,tipo,indirizzo?,commento?,valore?}],modello?}; modello e' un export .XST/.XSY in 'lavoro'.", true),
         new ToolParameter("destinazione", "string", "NUOVO file .XST in 'lavoro'; le variabili vanno nel .XSY accanto.", true)]);

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // Cancellation is checked only once; the rest runs synchronously.
            ct.ThrowIfCancellationRequested();
            var p = ctx.Project;
            // The source is read and the .XST destination is checked before the spec is parsed.
            var corpo = CodificaTesto.LeggiTutto(FileLogix.Esistente(p, Args.Str(a, "sorgente"), ".st"));
            var relXst = Args.Str(a, "destinazione");
            var xst = FileLogix.Nuovo(p, relXst, ".xst");
            var spec = FileLogix.Json(p, Args.Str(a, "specifica"));
            var intestazione = new IntestazioneXst();
            // The model is optional; when given it is resolved inside lavoro and only its
            // existence is checked here.
            var relModello = LogixGeneraL5xTool.Testo(spec, "modello", "");
            if (relModello.Length > 0)
            {
                var modello = p.Workspace.ResolveInside("lavoro", relModello);
                if (!File.Exists(modello)) throw new ArgumentException("Modello non presente: lavoro/" + relModello);
                // A null result from DaEsportazione comes with a reason, reported as an argument
                // error.
                intestazione = IntestazioneXst.DaEsportazione(CodificaTesto.LeggiTutto(modello), Path.GetFileName(modello), out var perche)
                               ?? throw new ArgumentException("Modello non utilizzabile: " + perche);
            }
            // One timestamp is shared by both generated files.
            var quando = DateTime.Now;
            var file = new List<(string Percorso, string Relativo, string Testo)>
            {
                (xst, relXst, GeneratoreXst.Sezione(intestazione, LogixGeneraL5xTool.Testo(spec, "nome"), LogixGeneraL5xTool.Testo(spec, "task"), corpo, quando))
            };
            // The .XSY is planned only for a non-empty variables array; otherwise its path is
            // neither computed nor checked.
            if (spec.TryGetProperty("variabili", out var elenco) && elenco.ValueKind == JsonValueKind.Array && elenco.GetArrayLength() > 0)
            {
                var variabili = elenco.Deserialize<List<VariabileNuova>>(Opzioni) ?? new List<VariabileNuova>();
                // The extension is replaced with ".XSY": "sez/Main.xst" becomes "sez/Main.XSY",
                // which Nuovo's case-insensitive check accepts as .xsy.
                var relXsy = Path.ChangeExtension(relXst, ".XSY");
                file.Add((FileLogix.Nuovo(p, relXsy, ".xsy"), relXsy, GeneratoreXst.Variabili(intestazione, variabili, quando)));
            }

            // A null folder counts as empty, and then only Zalvoro's check runs.
            var schemi = (_schemi() ?? "").Trim();
            var rilievi = new List<(string File, RilievoXst R)>();
            foreach (var f in file)
            {
                // Each finding is tagged with its file's relative path, so the messages say which
                // file it concerns.
                rilievi.AddRange(ValidatoreXst.PerImport(f.Testo).Select(r => (f.Relativo, r)));
                if (schemi.Length > 0) rilievi.AddRange(ValidatoreXst.ConSchemi(f.Testo, schemi).Select(r => (f.Relativo, r)));
            }
            // Any error in either file blocks both; only the first 20 errors are listed.
            if (rilievi.Any(x => x.R.Gravita == "errore"))
                return Task.FromResult(ToolResult.Failure("File non scritti: il controllo per l'import trova errori. " +
                    string.Join(" | ", rilievi.Where(x => x.R.Gravita == "errore").Take(20).Select(x => x.File + " " + x.R.Dove + ": " + x.R.Testo))));

            var scritti = new List<object>();
            // Files are written one after another: if the .XSY write fails, the .XST already
            // written stays on disk and the call returns a failure.
            foreach (var f in file)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f.Percorso)!);
                // Written without a BOM, unlike the L5X generator.
                var byte_ = new UTF8Encoding(false).GetBytes(f.Testo);
                using (var s = new FileStream(f.Percorso, FileMode.CreateNew, FileAccess.Write, FileShare.None)) s.Write(byte_);
                // Backslashes are turned into slashes in the reported path.
                scritti.Add(new { percorso = "lavoro/" + f.Relativo.Replace('\\', '/'), sha256 = Convert.ToHexString(SHA256.HashData(byte_)).ToLowerInvariant() });
            }
            return Task.FromResult(ToolResult.Success(new
            {
                file = scritti,
                schemi = schemi.Length > 0 ? "validati anche contro gli schemi XSD di " + schemi : "nessuna cartella di schemi XSD dichiarata: controllo solo di Zalvoro",
                avvisi = rilievi.Select(x => new { file = x.File, x.R.Codice, x.R.Dove, x.R.Testo, x.R.Fonte }),
                stato = "Proposto: da importare a mano in Control Expert; non importato, non compilato.",
                intestazioneDa = intestazione.DaModello ? intestazione.Modello : "intestazione di Zalvoro"
            }));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException or IOException or UnauthorizedAccessException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
}

/// <summary>Rilegge un .XST o .XSY con il controllo di Zalvoro per l'import e, se dichiarata la cartella, contro gli schemi XSD di Control Expert.</summary>
public sealed class ControlExpertValidaXstTool : IToolHandler
{
    private readonly Func<string> _schemi;
    public ControlExpertValidaXstTool(Func<string> cartellaSchemi) { _schemi = cartellaSchemi; }

    public ToolDefinition Definition { get; } = new("control_expert_valida_xst",
        "Rilegge un file .XST (sezione) o .XSY (variabili) e dice che cosa l'import in Control Expert rifiuterebbe, con il controllo di Zalvoro e, se e' stata indicata la cartella degli schemi XSD di Control Expert, anche contro quelli. Non importa e non compila.",
        EffectClass.ReadOnlyAnalysis,
        [new ToolParameter("area", "string", "lavoro (default) | originali | artefatti | prove", false),
         new ToolParameter("percorso", "string", "File .XST o .XSY relativo all'area.", true)]);

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            string area = Args.Str(a, "area", "lavoro"), rel = Args.Str(a, "percorso");
            // The lowercased extension is both the gate here and the extension Esistente checks,
            // case-insensitively.
            var est = Path.GetExtension(rel).ToLowerInvariant();
            if (est is not (".xst" or ".xsy")) throw new ArgumentException("Serve un file .XST o .XSY.");
            var file = FileLogix.Esistente(ctx.Project, rel, est, area);
            var testo = CodificaTesto.LeggiTutto(file);
            var schemi = (_schemi() ?? "").Trim();
            // Schema findings are appended after Zalvoro's own findings, and importabile considers
            // both.
            var rilievi = ValidatoreXst.PerImport(testo).Concat(schemi.Length > 0 ? ValidatoreXst.ConSchemi(testo, schemi) : Array.Empty<RilievoXst>()).ToList();
            return Task.FromResult(ToolResult.Success(new
            {
                percorso = area + "/" + rel, sha256 = Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(file),
                importabile = !rilievi.Any(r => r.Gravita == "errore"),
                rilievi = rilievi.Select(r => new { r.Gravita, r.Codice, r.Dove, r.Testo, r.Fonte }),
                schemi = schemi.Length > 0 ? "validato anche contro gli schemi XSD di " + schemi : "nessuna cartella di schemi XSD dichiarata: controllo solo di Zalvoro"
            }));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
}

/// <summary>
/// Mostra come Zalvoro divide un .st della famiglia CODESYS in dichiarazione e implementazione
/// (StCodesys.Dividi, lo stesso taglio dell'import) e che cosa impedisce l'import, prima dell'assenso.
/// </summary>
public sealed class CodesysValidaStTool : IToolHandler
{
    /// <summary>
    /// The tool name and description come from the profile, so each family gets its own name.
    /// </summary>
    public CodesysValidaStTool(ProfiloFamigliaCodesys profilo)
    {
        Definition = new ToolDefinition(profilo.NomeStrumento("valida_st"),
            $"Legge un file .st in 'lavoro' come lo fara' {profilo.StrumentoImporta}: nome e tipo della POU, dichiarazione, riga da cui comincia il corpo e che cosa ne impedisce l'import. Non apre {profilo.Ambiente} e non scrive nulla.",
            EffectClass.ReadOnlyAnalysis,
            [new ToolParameter("percorso", "string", "File .st relativo a 'lavoro'.", true)]);
    }

    public ToolDefinition Definition { get; }
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            var rel = Args.Str(a, "percorso");
            var pou = Zalvoro.V2.Sorgenti.Codesys.StCodesys.Dividi(CodificaTesto.LeggiTutto(FileLogix.Esistente(ctx.Project, rel, ".st")));
            return Task.FromResult(ToolResult.Success(new
            {
                percorso = "lavoro/" + rel, nome = pou.Nome, tipo = pou.Tipo, tipoRitorno = pou.TipoRitorno,
                importabile = pou.Importabile, osservazioni = pou.Osservazioni, rigaImplementazione = pou.RigaImplementazione,
                dichiarazione = pou.Dichiarazione,
                righeImplementazione = pou.Implementazione.Split('\n').Length
            }));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
}
