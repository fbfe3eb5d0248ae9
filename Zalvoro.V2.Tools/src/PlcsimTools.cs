/*
 * Three tools drive PLCSIM Advanced. The first asks the bridge for an inventory of the local
 * manager. The second has the real TIA environment compile a CPU from the working copy and export
 * its memory into a SIMATIC_MC folder under prove. That folder is zipped and hashed, and the
 * archive path (relative to prove) and the lowercase SHA-256 are returned. The third reads a test
 * plan from lavoro and verifies it. It copies the plan and that archive into a new run folder,
 * checks the copy's hash against the plan and hands everything to the bridge. So the second tool's
 * archivioMemoria and sha256Archivio are exactly the fields the third one expects in a plan.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Plcsim;

namespace Zalvoro.V2.Tools;

/// <summary>Inventario del manager PLCSIM Advanced locale, attraverso il ponte: versione, rete, istanze. Non si aggancia a nessuna istanza.</summary>
public sealed class PlcsimInventarioTool : IToolHandler
{
    private readonly IPontePlcsim _ponte;
    /// <summary>
    /// Without an injected bridge a default PontePlcsim is created.
    /// </summary>
    public PlcsimInventarioTool(IPontePlcsim? env = null) { _ponte = env ?? new PontePlcsim(); }

    public ToolDefinition Definition { get; } = new("plcsim_inventario",
        "Legge il manager PLCSIM Advanced di questo PC: versione dell'API, modalita' di rete (serve Softbus globale) e istanze registrate. Non si aggancia a istanze, non cambia rete, adattatori o licenze.",
        EffectClass.ReadOnlyAnalysis, []);

    /// <summary>
    /// Returns an empty fingerprint for every project and argument set.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // Each call gets its own folder under prove/plcsim, named with a 32-hex-character
            // GUID, which the bridge uses as its working directory.
            var dir = ctx.Project.Workspace.ResolveInside("prove", Path.Combine("plcsim", "inventario-" + Guid.NewGuid().ToString("N")));
            // The bridge's result is returned unchanged as the tool's output.
            var r = await _ponte.EseguiAsync(new { Comando = "scopri" }, 60000, dir, ct);
            return ToolResult.Success(r, new Provenance(SourceKind.ToolResult, "PLCSIM Advanced: inventario del manager locale", DateTimeOffset.UtcNow,
                Quality: SampleQuality.Good, Note: "simulatore locale, non un PLC reale"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { return ToolResult.Failure(ex.Message); }
    }
}

/// <summary>
/// Fa compilare la CPU scelta nella copia TIA e ne esporta la memoria per PLCSIM Advanced
/// (cartella SIMATIC_MC) sotto prove, poi la congela in uno ZIP con il suo SHA-256: sono
/// archivioMemoria e sha256Archivio di un piano con formatoMemoria=cartella_tia.
/// </summary>
public sealed class PlcsimPreparaMemoriaTool : IToolHandler
{
    private readonly IAmbienteTia _env;
    public PlcsimPreparaMemoriaTool(IAmbienteTia env) { _env = env; }

    public ToolDefinition Definition { get; } = new("plcsim_prepara_memoria",
        "Compila la CPU indicata nella copia TIA collegata ed esporta la sua memoria per PLCSIM Advanced in prove, poi la congela in uno ZIP con SHA-256 da citare nel piano (formatoMemoria=cartella_tia, archivioMemoria, sha256Archivio). Non scarica su PLC reali e non avvia istanze.",
        EffectClass.EngineeringOffline,
        [new ToolParameter("id_dispositivo", "string", "Identificativo esatto della CPU da tia_elenca_dispositivi.", true)]);

    /// <summary>
    /// Target attributes come from Bersaglio.Di for the project's session and arguments.
    /// </summary>
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a) => Bersaglio.Di(_env, p.ProjectId, a);
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // Require returns the project's TIA session. Its IsWorkingCopy flag and Pid are used
            // below.
            var sessione = _env.Require(ctx.Project.ProjectId);
            // Only a non-simulated environment whose concrete type is AmbienteTiaReale can export.
            // The pattern also binds that instance as reale for the export call.
            if (_env.Simulato || _env is not AmbienteTiaReale reale)
                return Task.FromResult(ToolResult.Failure("Memoria PLCSIM disponibile solo con TIA Portal reale: il simulatore non compila e non produce memoria."));
            if (!sessione.IsWorkingCopy)
                return Task.FromResult(ToolResult.Failure("Serve la copia di lavoro verificata: usa tia_prepara_copia."));
            var cpu = Args.Str(a, "id_dispositivo");
            // The CPU id must match exactly one device: zero matches or duplicates are both
            // refused.
            if (_env.Dispositivi(ctx.Project.ProjectId).Count(d => d.Id == cpu) != 1)
                return Task.FromResult(ToolResult.Failure("id_dispositivo assente o ambiguo: rileggi tia_elenca_dispositivi."));
            // The relative path uses forward slashes so it can be quoted as it stands in a plan's
            // archivioMemoria.
            var rel = Path.Combine("plcsim", "memoria-" + Guid.NewGuid().ToString("N")).Replace('\\', '/');
            var cartella = ctx.Project.Workspace.ResolveInside("prove", rel);
            // Il ponte vuole una cartella nuova (la crea lui e la toglie se l'export non si conferma).
            Directory.CreateDirectory(Path.GetDirectoryName(cartella)!);
            // Only the parent folder exists at this point; the export target itself is left for
            // the bridge to create.
            var esito = reale.EsportaMemoriaPlcsim(ctx.Project.ProjectId, cartella, cpu);
            var ramo = Path.Combine(cartella, "SIMATIC_MC");
            // Success is judged by the SIMATIC_MC folder being present, not by the returned
            // result.
            if (!Directory.Exists(ramo)) return Task.FromResult(ToolResult.Failure("Il ponte non ha prodotto SIMATIC_MC: memoria non preparata."));
            var zip = Path.Combine(cartella, "memoria.zip");
            // The zip sits beside SIMATIC_MC inside the same folder. includeBaseDirectory makes
            // every entry start with SIMATIC_MC/.
            ZipFile.CreateFromDirectory(ramo, zip, CompressionLevel.Optimal, includeBaseDirectory: true);
            string sha;
            // Lowercase hex, matching the sha256Archivio that a plan then carries.
            using (var f = File.OpenRead(zip)) sha = Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
            return Task.FromResult(ToolResult.Success(new
            {
                archivioMemoria = rel + "/memoria.zip", sha256Archivio = sha, formatoMemoria = "cartella_tia", cpu, esito,
                nota = "Memoria per il simulatore, compilata dalla copia: non e' un download su CPU reale. Nel piano servono anche avviaProgramma=true e l'articolo CPU esatto."
            }, Onesta.Provenienza(_env, $"memoria PLCSIM della CPU {cpu}, PID {sessione.Pid}")));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
}

/// <summary>
/// Esegue un piano di prova su un'istanza PLCSIM Advanced propria, creata e rimossa dal ponte:
/// ingressi, attese, cicli e asserzioni sulle aree I/Q/M. Il piano si verifica qui prima di
/// partire; l'archivio di memoria viene congelato nella cartella della prova.
/// </summary>
public sealed class PlcsimEseguiProvaTool : IToolHandler
{
    private readonly IPontePlcsim _ponte;
    public PlcsimEseguiProvaTool(IPontePlcsim? env = null) { _ponte = env ?? new PontePlcsim(); }

    /// <summary>
    /// Case-insensitive property names let the camelCase plan JSON bind to the plan type's
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Opzioni = new() { PropertyNameCaseInsensitive = true };

    public ToolDefinition Definition { get; } = new("plcsim_esegui_prova",
        "Esegue un piano di prova JSON su un'istanza PLCSIM Advanced propria e nuova: {formato:1,nome,timeoutMs,formatoMemoria,archivioMemoria?,sha256Archivio?,articoloCpu?,avviaProgramma,passi:[{nome,azione:input|attesa|asserzione|cicli|stop|run,area,offset,valori,durataMs,timeoutMs,cicli}]}. " +
        "archivioMemoria e' relativo a prove. Scrive solo ingressi I del simulatore proprio; l'esito e' una prova in simulazione, non un collaudo in campo.",
        EffectClass.EngineeringOffline,
        [new ToolParameter("piano", "string", "File JSON del piano relativo a lavoro.", true)]);

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            var relPiano = Args.Str(a, "piano");
            var filePiano = ctx.Project.Workspace.ResolveInside("lavoro", relPiano);
            if (!File.Exists(filePiano)) return ToolResult.Failure("Piano non presente: lavoro/" + relPiano);
            NavigazioneFile.VerificaFile(ctx.Project.Workspace, "lavoro", filePiano);
            // The bytes are read once and used for the hash, the deserialization and the saved
            // copy. The recorded hash therefore describes exactly the plan that runs.
            var byte_ = File.ReadAllBytes(filePiano);
            var shaPiano = Convert.ToHexString(SHA256.HashData(byte_)).ToLowerInvariant();
            // A JSON null literal deserializes to null and is turned into an ArgumentException.
            var piano = JsonSerializer.Deserialize<PianoPlcsim>(byte_, Opzioni) ?? throw new ArgumentException("Piano vuoto.");
            // Verification happens before any folder is created or any bridge call is made.
            piano.Verifica();

            // Each run gets a new GUID-named folder under prove/plcsim, returned later as the
            // prova path.
            var relProva = Path.Combine("plcsim", "prova-" + Guid.NewGuid().ToString("N")).Replace('\\', '/');
            var dir = ctx.Project.Workspace.ResolveInside("prove", relProva);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "piano.json"), byte_);
            // An empty string tells the bridge there is no initial memory archive.
            string archivio = "";
            if (!string.IsNullOrEmpty(piano.ArchivioMemoria))
            {
                var origine = ctx.Project.Workspace.ResolveInside("prove", piano.ArchivioMemoria);
                if (!File.Exists(origine)) return ToolResult.Failure("Archivio memoria non presente: prove/" + piano.ArchivioMemoria);
                NavigazioneFile.VerificaFile(ctx.Project.Workspace, "prove", origine);
                // The copy keeps the source extension, so a .zip from plcsim_prepara_memoria stays
                // a .zip.
                archivio = Path.Combine(dir, "memoria-iniziale" + Path.GetExtension(origine));
                File.Copy(origine, archivio);
                string sha;
                // The hash is taken from the copy that will be used, as uppercase hex. The
                // comparison ignores case, so the lowercase value written by
                // plcsim_prepara_memoria matches.
                using (var f = File.OpenRead(archivio)) sha = Convert.ToHexString(SHA256.HashData(f));
                // On a mismatch the run folder stays, holding the plan and the copied archive, but
                // the bridge is never called.
                if (!sha.Equals(piano.Sha256Archivio, StringComparison.OrdinalIgnoreCase))
                    return ToolResult.Failure("SHA-256 dell'archivio memoria diverso da quello del piano: prova non avviata.");
            }
            // The time limit is the plan's TimeoutMs plus 120000, so a plan with 30000 gives
            // 150000.
            var r = await _ponte.EseguiAsync(new
            {
                Comando = "prova", DirectoryProva = dir, Archivio = archivio, ProjectId = ctx.Project.ProjectId,
                PianoSha256 = shaPiano, Piano = piano
            }, piano.TimeoutMs + 120000, dir, ct);
            // The reply gives the run folder relative to the workspace, the plan hash and the
            // bridge's result unchanged.
            return ToolResult.Success(new { prova = "prove/" + relProva, pianoSha256 = shaPiano, esito = r,
                nota = "Prova in simulazione su un'istanza propria: non e' un collaudo in campo." },
                new Provenance(SourceKind.ToolResult, "PLCSIM Advanced: prova " + piano.Nome, DateTimeOffset.UtcNow, Sha256: shaPiano,
                    Quality: SampleQuality.Good, Note: "simulatore locale, non un PLC reale"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or ArgumentException or JsonException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { return ToolResult.Failure(ex.Message); }
    }
}
