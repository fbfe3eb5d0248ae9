/*
 * Three tools for Logix L5X files, plus FileLogix for path checks shared with other tools.
 * Generation reads a JSON spec from lavoro, resolves controller and version, dispatches on tipo to
 * GeneratoreL5x and runs ValidatoreL5x.PerImport, writing only when no finding is an error.
 * Validation only reads and reports; extraction finds one ST routine in an L5X and writes its text
 * to a new .st. Writes go to paths FileLogix.Nuovo found free, opened with FileMode.CreateNew.
 * Each tool turns the exception types listed in its catch into ToolResult.Failure and returns a
 * lowercase hex SHA-256 of the bytes written or read.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Zalvoro.V2.Core;
using Zalvoro.V2.Sorgenti.Logix;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Genera un L5X di import parziale (routine ST, programma, AOI o tipo di utente) da una
/// specifica JSON in lavoro, con GeneratoreL5x, e lo scrive solo se il validatore di import non
/// trova errori. Controller e versione vengono dalla specifica, altrimenti dal progetto Logix
/// collegato e dalla versione dell'ambiente: non si indovinano.
/// </summary>
public sealed class LogixGeneraL5xTool : IToolHandler
{
    /// <summary>
    /// Gives Contesto the linked Logix session and the environment's default version.
    /// </summary>
    private readonly IAmbienteEngineering _env;
    public LogixGeneraL5xTool(IAmbienteEngineering env) { _env = env; }

    public ToolDefinition Definition { get; } = new("logix_genera_l5x",
        "Genera un NUOVO file L5X di import parziale per Studio 5000 da una specifica JSON in lavoro. tipo=routine: {programma,nome,descrizione?,corpo|sorgente(.st in lavoro),tag_controller?,tag_programma?}; " +
        "tipo=programma: {nome,descrizione?,principale?,routine:[{nome,descrizione?,corpo}],tag_programma?,tag_controller?}; tipo=aoi: {nome,descrizione?,revisione?,parametri:[{nome,tipo,uso,richiesto?,visibile?,descrizione?,dimensione?,valore?}],tag_locali?,logica}; " +
        "tipo=udt: {nome,descrizione?,membri:[{nome,tipo,descrizione?,dimensione?}]}. I tag sono {nome,tipo,descrizione?,dimensione?,valore?}. Facoltativi nella specifica: controller e versione (es. 37.00), altrimenti quelli del progetto Logix collegato. " +
        "Il file e' scritto solo se la validazione di import non trova errori; e' proposto, non importato e non compilato.",
        EffectClass.LocalWrite,
        [new ToolParameter("tipo", "string", "routine | programma | aoi | udt", true),
         new ToolParameter("specifica", "string", "File JSON relativo a lavoro.", true),
         new ToolParameter("destinazione", "string", "NUOVO file .L5X relativo a lavoro.", true)]);

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    /// <summary>
    /// Case-insensitive binding lets lowercase spec keys such as "nome" fill PascalCase properties
    /// of the deserialized types.
    /// </summary>
    private static readonly JsonSerializerOptions Opzioni = new() { PropertyNameCaseInsensitive = true };

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // Cancellation is checked only here; everything after it runs synchronously.
            ct.ThrowIfCancellationRequested();
            var spec = FileLogix.Json(ctx.Project, Args.Str(a, "specifica"));
            // The destination is checked before generation, so an existing file fails fast without
            // building any text.
            var destinazione = FileLogix.Nuovo(ctx.Project, Args.Str(a, "destinazione"), ".l5x");
            // The context is resolved before the tipo switch, so a missing controller is reported
            // even when tipo is unknown.
            var contesto = Contesto(ctx.Project, spec);
            string tipo = Args.Str(a, "tipo");
            // Fields read with Testo and no default are mandatory and missing ones throw
            // ArgumentException; those with "" are optional, and missing lists become empty.
            string testo = tipo switch
            {
                "routine" => GeneratoreL5x.Routine(contesto, Testo(spec, "programma"),
                    new RoutineSt { Nome = Testo(spec, "nome"), Descrizione = Testo(spec, "descrizione", ""), Corpo = Corpo(ctx.Project, spec) },
                    Lista<TagNuovo>(spec, "tag_controller"), Lista<TagNuovo>(spec, "tag_programma")),
                "programma" => GeneratoreL5x.Programma(contesto, Testo(spec, "nome"), Testo(spec, "descrizione", ""),
                    Testo(spec, "principale", ""), Lista<RoutineSt>(spec, "routine"),
                    Lista<TagNuovo>(spec, "tag_programma"), Lista<TagNuovo>(spec, "tag_controller")),
                "aoi" => GeneratoreL5x.Aoi(contesto, Testo(spec, "nome"), Testo(spec, "descrizione", ""), Testo(spec, "revisione", ""),
                    Lista<ParametroAoi>(spec, "parametri"), Lista<TagNuovo>(spec, "tag_locali"), Testo(spec, "logica")),
                "udt" => GeneratoreL5x.Udt(contesto, Testo(spec, "nome"), Testo(spec, "descrizione", ""), Lista<MembroUdt>(spec, "membri")),
                _ => throw new ArgumentException("tipo: routine, programma, aoi oppure udt.")
            };
            // Findings with EErrore block the write; the others are returned as avvisi, which at
            // that point can only hold non-errors.
            var rilievi = ValidatoreL5x.PerImport(testo);
            // Only the first 20 errors are joined into the message.
            if (rilievi.Any(r => r.EErrore))
                return Task.FromResult(ToolResult.Failure("L5X non scritto: la validazione di import trova errori. " +
                    string.Join(" | ", rilievi.Where(r => r.EErrore).Take(20).Select(r => r.Dove + ": " + r.Testo))));
            // A UTF-8 BOM is prepended, and the hash below covers these exact bytes, BOM included.
            var byte_ = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(testo)).ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(destinazione)!);
            // CreateNew throws IOException if the file appeared after the Nuovo check; the catch
            // turns that into a failure.
            using (var f = new FileStream(destinazione, FileMode.CreateNew, FileAccess.Write, FileShare.None)) f.Write(byte_);
            return Task.FromResult(ToolResult.Success(new
            {
                destinazione = "lavoro/" + Args.Str(a, "destinazione"), sha256 = Convert.ToHexString(SHA256.HashData(byte_)).ToLowerInvariant(),
                tipo, controller = contesto.Controller, versione = contesto.RevisioneSoftware,
                avvisi = rilievi.Select(r => new { r.Codice, r.Dove, r.Testo, r.Fonte }),
                stato = StrumentiLogix.StatoDelFile
            }));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException or IOException or UnauthorizedAccessException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }

    /// <summary>
    /// The spec's controller wins, else the file name without extension of the linked session's
    /// path (a session on Linea1.ACD gives "Linea1"). Version comes from the spec, else a non-empty
    /// session version, else _env.Versione. A Collegata that throws InvalidOperationException
    /// counts as no session, and with no controller from either source the call fails.
    /// </summary>
    private ContestoL5x Contesto(Project p, JsonElement spec)
    {
        SessioneEngineering? s = null;
        try { s = _env.Collegata(p.ProjectId); } catch (InvalidOperationException) { }
        string controller = Testo(spec, "controller", "");
        if (controller.Length == 0 && s is not null) controller = Path.GetFileNameWithoutExtension(s.Percorso);
        string versione = Testo(spec, "versione", "");
        if (versione.Length == 0) versione = s?.Versione is { Length: > 0 } vs ? vs : _env.Versione;
        if (controller.Length == 0)
            throw new ArgumentException("Manca il controller: indicalo nella specifica (controller) o collega il progetto Logix.");
        // A null version becomes an empty string; the timestamp is local time with its offset.
        return new ContestoL5x { Controller = controller, RevisioneSoftware = versione ?? "", Autore = "Zalvoro", Quando = DateTimeOffset.Now };
    }

    /// <summary>
    /// A non-empty "sorgente" (an existing .st in lavoro) takes precedence; only without it is
    /// "corpo" required.
    /// </summary>
    private static string Corpo(Project p, JsonElement spec)
    {
        string sorgente = Testo(spec, "sorgente", "");
        if (sorgente.Length == 0) return Testo(spec, "corpo");
        var file = FileLogix.Esistente(p, sorgente, ".st");
        return CodificaTesto.LeggiTutto(file);
    }

    /// <summary>
    /// Missing or JSON null returns the default, or throws when there is none; any non-string value
    /// throws. So "versione": 37.00 as a number is rejected, while "37.00" is accepted.
    /// </summary>
    internal static string Testo(JsonElement e, string nome, string? predefinito = null)
    {
        if (!e.TryGetProperty(nome, out var v) || v.ValueKind == JsonValueKind.Null)
            return predefinito ?? throw new ArgumentException("Manca '" + nome + "' nella specifica.");
        return v.ValueKind == JsonValueKind.String ? v.GetString()! : throw new ArgumentException("'" + nome + "' deve essere testo.");
    }

    /// <summary>
    /// Missing or null gives an empty list, a non-array throws, and a null deserialization result
    /// also becomes an empty list.
    /// </summary>
    private static List<T> Lista<T>(JsonElement e, string nome)
    {
        if (!e.TryGetProperty(nome, out var v) || v.ValueKind == JsonValueKind.Null) return new List<T>();
        if (v.ValueKind != JsonValueKind.Array) throw new ArgumentException("'" + nome + "' deve essere un elenco.");
        return v.Deserialize<List<T>>(Opzioni) ?? new List<T>();
    }
}

/// <summary>Valida un L5X per l'import in Studio 5000 con le regole di ValidatoreL5x, senza scrivere nulla.</summary>
public sealed class LogixValidaL5xTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new("logix_valida_l5x",
        "Valida un file L5X per l'import parziale in Studio 5000 (ordine degli elementi, bersaglio unico, nomi, tipi, ST). Restituisce errori e avvisi con dove e fonte. Non importa e non compila.",
        EffectClass.ReadOnlyAnalysis,
        [new ToolParameter("area", "string", "lavoro (default) | originali | artefatti | prove", false),
         new ToolParameter("percorso", "string", "File .L5X relativo all'area.", true)]);

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // The area defaults to lavoro, and Esistente checks the .l5x extension inside that
            // area.
            string area = Args.Str(a, "area", "lavoro"), rel = Args.Str(a, "percorso");
            var file = FileLogix.Esistente(ctx.Project, rel, ".l5x", area);
            // The hash covers the raw bytes on disk, while validation runs on the decoded text.
            var byte_ = File.ReadAllBytes(file);
            var rilievi = ValidatoreL5x.PerImport(CodificaTesto.LeggiTutto(file));
            return Task.FromResult(ToolResult.Success(new
            {
                percorso = area + "/" + rel, sha256 = Convert.ToHexString(SHA256.HashData(byte_)).ToLowerInvariant(),
                importabile = !rilievi.Any(r => r.EErrore), errori = rilievi.Count(r => r.EErrore), avvisi = rilievi.Count(r => !r.EErrore),
                rilievi = rilievi.Select(r => new { r.Gravita, r.Codice, r.Dove, r.Testo, r.Fonte }),
                nota = "Controllo sul file: un L5X valido qui non e' ancora importato ne' compilato da Studio 5000."
            }));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
}

/// <summary>Estrae il corpo ST di una routine di un L5X in un nuovo file .st di lavoro, con i controlli di StLogix.</summary>
public sealed class LogixEstraiStTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new("logix_estrai_st",
        "Estrae il corpo Structured Text di una routine da un L5X in un NUOVO file .st di lavoro, per leggerlo o modificarlo. Segnala cio' che Logix rifiuterebbe nel testo. Non cambia l'L5X.",
        EffectClass.LocalWrite,
        [new ToolParameter("area", "string", "Area dell'L5X: lavoro (default) | originali | artefatti | prove", false),
         new ToolParameter("percorso", "string", "File .L5X relativo all'area.", true),
         new ToolParameter("programma", "string", "Nome del programma; vuoto se la routine e' unica nel file.", false),
         new ToolParameter("routine", "string", "Nome esatto della routine ST.", true),
         new ToolParameter("destinazione", "string", "NUOVO file .st relativo a lavoro.", true)]);

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            string area = Args.Str(a, "area", "lavoro"), rel = Args.Str(a, "percorso");
            string programma = Args.Str(a, "programma", ""), nome = Args.Str(a, "routine");
            var file = FileLogix.Esistente(ctx.Project, rel, ".l5x", area);
            var doc = XmlL5x.Carica(CodificaTesto.LeggiTutto(file), out var perche)
                      ?? throw new InvalidOperationException("L5X non leggibile: " + perche);
            // Elements are matched by local name, so XML namespaces are ignored. When a program is
            // given, any enclosing Program with that name qualifies.
            var candidate = doc.Descendants().Where(e => e.Name.LocalName == "Routine" && (string?)e.Attribute("Name") == nome)
                .Where(e => programma.Length == 0 || e.Ancestors().Any(p => p.Name.LocalName == "Program" && (string?)p.Attribute("Name") == programma))
                .ToList();
            if (candidate.Count == 0) throw new ArgumentException("Routine non trovata nel file.");
            // A name found in several programs must be narrowed with programma.
            if (candidate.Count > 1) throw new ArgumentException("Piu' routine con questo nome: indica il programma.");
            var routine = candidate[0];
            // Only a Type attribute exactly equal to "ST" is accepted.
            if ((string?)routine.Attribute("Type") != "ST") throw new ArgumentException("La routine non e' Structured Text.");
            string testo = StLogix.Testo(routine);
            var destinazione = FileLogix.Nuovo(ctx.Project, Args.Str(a, "destinazione"), ".st");
            Directory.CreateDirectory(Path.GetDirectoryName(destinazione)!);
            // Written without a BOM, unlike the generated L5X.
            var byte_ = Encoding.UTF8.GetBytes(testo);
            using (var f = new FileStream(destinazione, FileMode.CreateNew, FileAccess.Write, FileShare.None)) f.Write(byte_);
            return Task.FromResult(ToolResult.Success(new
            {
                destinazione = "lavoro/" + Args.Str(a, "destinazione"), sha256 = Convert.ToHexString(SHA256.HashData(byte_)).ToLowerInvariant(),
                sorgenteL5x = area + "/" + rel, programma = routine.Ancestors().FirstOrDefault(p => p.Name.LocalName == "Program")?.Attribute("Name")?.Value,
                routine = nome, righe = StLogix.Righe(testo).Count, rilievi = StLogix.Controlla(testo)
            }));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
}

internal static class FileLogix
{
    /// <summary>
    /// Checks run in order: extension (case-insensitive), resolution inside the area, existence,
    /// NavigazioneFile.VerificaFile, then a size cap of 32 × 1024 × 1024 = 33,554,432 bytes. A
    /// blank path fails at the first check.
    /// </summary>
    public static string Esistente(Project p, string rel, string estensione, string area = "lavoro")
    {
        if (string.IsNullOrWhiteSpace(rel) || !Path.GetExtension(rel).Equals(estensione, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Serve un percorso relativo " + estensione + " in " + area + ".");
        var file = p.Workspace.ResolveInside(area, rel);
        if (!File.Exists(file)) throw new ArgumentException("File non presente: " + area + "/" + rel);
        NavigazioneFile.VerificaFile(p.Workspace, area, file);
        if (new FileInfo(file).Length > 32 * 1024 * 1024) throw new ArgumentException("File oltre 32 MiB.");
        return file;
    }

    /// <summary>
    /// Always resolves inside lavoro and rejects an existing file or folder of that name. It
    /// creates nothing; callers create the parent folder and open the file with CreateNew.
    /// </summary>
    public static string Nuovo(Project p, string rel, string estensione)
    {
        if (string.IsNullOrWhiteSpace(rel) || !Path.GetExtension(rel).Equals(estensione, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Serve un NUOVO percorso relativo " + estensione + " in lavoro.");
        var file = p.Workspace.ResolveInside("lavoro", rel);
        if (File.Exists(file) || Directory.Exists(file)) throw new ArgumentException("lavoro/" + rel + " esiste gia': scegli un file nuovo.");
        return file;
    }

    /// <summary>
    /// The root must be a JSON object; a parse error propagates as JsonException. The root is
    /// cloned because the document is disposed on return.
    /// </summary>
    public static JsonElement Json(Project p, string rel)
    {
        var file = Esistente(p, rel, ".json");
        using var doc = JsonDocument.Parse(CodificaTesto.LeggiTutto(file));
        if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("La specifica deve essere un oggetto JSON.");
        return doc.RootElement.Clone();
    }
}
