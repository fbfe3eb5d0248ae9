/*
 * Takes a local, per-object snapshot of one CPU's exportable blocks and tag tables and records it
 * in a manifest. ExecuteAsync first checks the session, the CPU id and the block names. It then
 * creates a fresh folder under prove/, exports blocks in ordinal name order and writes tag tables,
 * adding one entry per object to a shared list. The manifest is rewritten from that list after
 * every block, so a partial run still leaves a readable record with its state. FotografiaTia is
 * the manifest shape, and its derived properties judge completeness and describe the scope of the
 * result.
 */
namespace Zalvoro.V2.Tools;

using System.Text.Json;
using Zalvoro.V2.Core;

public sealed record VoceFotografiaTia(string Nome, string Tipo, string Cartella, string File,
    string? Sha256, string? Errore);
public sealed record FotografiaTia(int Formato, string ProjectId, string Cpu, string ProgettoTia,
    string VersioneTia, int Pid, bool Simulato, DateTimeOffset Inizio, DateTimeOffset Fine,
    string Stato, int BlocchiAttesi, IReadOnlyList<VoceFotografiaTia> Voci, string? Errore)
{
    /// <summary>
    /// True only for a finished run with no general error, where every entry has a hash and no
    /// error and the non-table entries equal the expected block count; e.g. 3 expected blocks plus
    /// 2 tables gives 5 entries, of which 3 are counted.
    /// </summary>
    public bool CompletaPerAmbito => Stato == "conclusa" && Errore is null && Voci is not null
        && Voci.All(v => v is not null) && Voci.Count(v => v.Tipo != "tabella_variabili") == BlocchiAttesi
        && Voci.All(v => v.Errore is null && v.Sha256 is not null);
    /// <summary>Commessa e CPU della raccolta: due fotografie si confrontano solo se coincidono.</summary>
    public string TargetFingerprint => Fingerprint.Of(ProjectId, Cpu);
    /// <summary>Il perimetro raccolto: blocchi e tabelle delle variabili.</summary>
    public bool BlocchiInclusi => Voci is not null && Voci.Any(v => v is not null && v.Tipo != "tabella_variabili");
    public bool VariabiliIncluse => Voci is not null && Voci.Any(v => v is not null && v.Tipo == "tabella_variabili");
    /// <summary>Quanto il progetto poteva cambiare durante la raccolta: letture successive, non una transazione.</summary>
    public string Variabilita => $"letture successive dal {Inizio:O} al {Fine:O} ({(Fine - Inizio).TotalSeconds:0} s), non una transazione";
    public string Ambito =>
        "Blocchi esportabili e tabelle delle variabili di una CPU, offline. Esclusi tipi PLC/UDT, hardware, librerie e HMI. Non e' un backup ripristinabile del progetto. Letture successive, non una transazione: evitare modifiche concorrenti durante la raccolta.";
}

/// <summary>Diagnostica read-only su copia locale con export per oggetto.</summary>
public sealed class TiaFotografaSoftwareTool : IToolHandler
{
    IAmbienteTia _env; IClockSource _clock;
    public TiaFotografaSoftwareTool(IAmbienteTia env, IClockSource clock)
    { _env = env; _clock = clock; }
    public ToolDefinition Definition { get; } = new(
        "tia_fotografa_software",
        "Esporta in una raccolta locale tutti i blocchi esportabili e le tabelle variabili della CPU scelta. " +
        "Registra identita, hash ed errori per oggetto in prove/, per analizzare il software completo e confrontare prima/dopo con tia_confronta_fotografie. " +
        "Non compila, salva, importa o collega il PLC; non comprende UDT, hardware o HMI e non sostituisce l'archivio TIA. " +
        "La CPU va indicata esplicitamente.",
        EffectClass.LocalWrite,
        [new ToolParameter("id_dispositivo", "string", "Identificativo esatto restituito da tia_elenca_dispositivi.", true)]);
    public string TargetFingerprint(Project p, JsonElement a) => "";
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a) => Bersaglio.Di(_env, p.ProjectId, a);
    /// <summary>
    /// Session, CPU or block-name problems return a failure before anything is written. After that,
    /// errors of the three caught kinds end as a success result whose state is "interrotta", while
    /// cancellation propagates after the manifest is saved.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var cpu = Args.Str(a, "id_dispositivo") .Trim();
        TiaSession sessione; TiaBlock[] blocchi;
        try
        {
            sessione = _env.Require(ctx.Project.ProjectId);
            if (!_env.Dispositivi(ctx.Project.ProjectId).Any(d => d.Id == cpu))
                return Task.FromResult(ToolResult.Failure("CPU non presente: usa l'identificativo esatto di tia_elenca_dispositivi."));
            // Ordinal sorting makes the file numbering repeatable for the same set of blocks.
            blocchi = _env.Blocchi(ctx.Project.ProjectId, cpu).OrderBy(b => b.Name, StringComparer.Ordinal).ToArray();
            // Duplicate names would make the per-export identity check ambiguous, so the run stops
            // before any folder is created.
            if (blocchi.Select(b => b.Name).Distinct(StringComparer.Ordinal).Count() != blocchi.Length)
                return Task.FromResult(ToolResult.Failure("Nomi blocco ambigui nella CPU: nessun export avviato."));
        }
        catch (InvalidOperationException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }
        var inizio = _clock.Now;
        // The GUID in "N" format is 32 hex digits, so each snapshot gets its own folder, and the
        // returned path repeats this id.
        var id = "fotografie-tia/" + Guid.NewGuid().ToString("N"); var dir = ctx.Project.Workspace.ResolveInside("prove", id); Directory.CreateDirectory(dir);
        var manifest = Path.Combine(dir, "manifest.json"); var voci = new List<VoceFotografiaTia>(); string stato = "in_corso"; string? errore = null;
        // Writing to a .tmp file and then moving it over the manifest replaces the manifest as a
        // whole file on every save.
        void Salva() { var t = manifest + ".tmp"; File.WriteAllText(t, JsonSerializer.Serialize(CreaFotografia(), JsonOpts.Default)); File.Move(t, manifest, true); }
        // A session fingerprint different from the one taken at the start throws, and the outer
        // catch turns that into an interrupted state.
        void Stabile() { ct.ThrowIfCancellationRequested(); if (_env.Require(ctx.Project.ProjectId).Fingerprint != sessione.Fingerprint) throw new InvalidOperationException("La sessione TIA e' cambiata durante la raccolta: fotografia interrotta."); }
        // Built on demand, so each save carries the current state, error and entries plus a fresh
        // end time.
        FotografiaTia CreaFotografia() => new(1, ctx.Project.ProjectId, cpu, sessione.ProjectPath, sessione.Version, sessione.Pid, _env.Simulato, inizio, _clock.Now, stato, blocchi.Length, voci, errore);
        // The first manifest, with state in_corso and no entries, exists before any export starts.
        Salva();
        try
        {
            foreach (var b in blocchi)
            {
                // The file number comes from the count of entries so far, so the first block is
                // blocco-00000.xml.
                Stabile(); var nome = $"blocco-{voci.Count:D5}.xml"; var file = Path.Combine(dir, nome);
                // The export counts only if the returned block name matches the request and a
                // non-empty file exists. A session change seen by the check right after the export
                // is caught here and recorded against this block, and the next loop's check then
                // stops the run.
                try { var r = _env.EsportaBlocco(ctx.Project.ProjectId, b.Name, file, cpu); Stabile(); if (r.Blocco != b.Name || !File.Exists(file) || new FileInfo(file).Length == 0) throw new InvalidOperationException("Export assente o identita del blocco diversa dalla richiesta."); voci.Add(new(b.Name, b.Kind, b.Folder, nome, Fingerprint.Sha256File(file), null)); }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException) { voci.Add(new(b.Name, b.Kind, b.Folder, nome, null, ex.Message)); }
                // Saving after each block keeps the manifest in step with the files already on
                // disk.
                Salva(); ctx.Log($"Fotografia TIA: {voci.Count}/{blocchi.Length} blocchi esaminati.");
            }
            Stabile();
            try
            {
                // Sorting by folder and then by table name fixes the order of the tag files. Their
                // numbers continue after the blocks, so with 3 blocks the first table is
                // tag-00003.json.
                var tabelle = _env.Variabili(ctx.Project.ProjectId, cpu, "").OrderBy(t => t.Cartella, StringComparer.Ordinal)
                             .ThenBy(t => t.Tabella, StringComparer.Ordinal).ToArray();
                Stabile();
                foreach (var t in tabelle)
                {
                    ct.ThrowIfCancellationRequested(); var nome = $"tag-{voci.Count:D5}.json"; var file = Path.Combine(dir, nome);
                    // Variables are sorted by name before writing, so the hash does not depend on
                    // the order in which they were returned.
                    File.WriteAllText(file, JsonSerializer.Serialize(t with { Variabili = t.Variabili.OrderBy(v => v.Nome, StringComparer.Ordinal).ToArray() }, JsonOpts.Default));
                    voci.Add(new(t.Tabella, "tabella_variabili", t.Cartella, nome, Fingerprint.Sha256File(file), null));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            { errore = "Tabelle variabili non raccolte integralmente: " + ex.Message; }
            // A tag-table failure only sets the error, so the state can still become conclusa, but
            // that error keeps CompletaPerAmbito false.
            Stabile(); stato = "conclusa";
        }
        catch (OperationCanceledException) { stato = "interrotta"; errore = "Raccolta interrotta: gli export acquisiti restano, nessuna completezza dichiarata."; throw; }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException) { stato = "interrotta"; errore = ex.Message; }
        finally { Salva(); }
        // A fresh snapshot for the reply. Its end time can differ from the saved manifest, but
        // none of the fields used below depend on it.
        var f = CreaFotografia();
        // The manifest hash is taken after the final save in finally, so it matches the file on
        // disk. The hash and error counts include tag-table entries.
        return Task.FromResult(ToolResult.Success(new
        {
            fotografia = "prove/" + id + "/manifest.json", fotografia_sha256 = Fingerprint.Sha256File(manifest), simulato = f.Simulato, stato = f.Stato,
            completa_per_ambito = f.CompletaPerAmbito, ambito = f.Ambito, blocchi_attesi = f.BlocchiAttesi,
            blocchi_con_hash = voci.Count(v => v.Sha256 is not null), blocchi_con_errore = voci.Count(v => v.Errore is not null), errore_dati = errore,
            nota = "Leggi il manifest e i file con leggi_file/cerca_nei_file. Il confronto usa gli hash degli export, non prova equivalenza funzionale, compilazione o installazione."
        }, new Provenance(SourceKind.EngineeringResult, _env.Provenienza + ": fotografia CPU " + cpu, inizio)));
    }
}
