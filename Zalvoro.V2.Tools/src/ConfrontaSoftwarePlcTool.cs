/*
 * Compares two loaded versions of PLC software and writes the result as a JSON diff and a Markdown
 * report. Each version is loaded into a map from block key to file path and a map of tag tables.
 * Block keys are walked as one sorted union: a key on one side only is reported as added or
 * removed, identical hashes as unchanged, and any other pair goes through a semantic comparison.
 * Tag tables are compared in a second pass. The clock is the only instance state; every helper is
 * static and works only on its arguments.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Confronta semanticamente due versioni del software PLC — per esempio
/// "copia ufficio" contro "copia aggiornata in impianto" — usando:
/// <list type="bullet">
/// <item><term>fotografie TIA Portal</term>
///   <description><c>manifest.json</c> prodotto da <c>tia_fotografa_software</c> (export XML SimaticML
///   dei blocchi + tabelle variabili);</description></item>
/// <item><term>cartelle di export</term>
///   <description>qualsiasi cartella di XML/SCL (anche senza fotografia/manifest);</description></item>
/// <item><term>singoli file sorgente</term>
///   <description>due <c>.xml</c> SimaticML, due <c>.scl</c>, due <c>.db</c>, due <c>.stl</c>/<c>awl</c>...</description></item>
/// </list>
/// Non si limita al byte-diff: per i blocchi sotto export SimaticML produce un vero confronto
/// <b>logico</b> (interfaccia/statiche, StartValue dei DB, reti FUP/KOP, chiamate,
/// SCL/STL, tag delle tabelle variabili) e lo traduce in modifiche leggibili:
/// reti aggiunte/rimosse, contatti <c>NO/NC</c> invertiti, rami di bypass aggiunti, parametri di una chiamata
/// cambiati, <b>StartValue</b> di DB modificati, nuovi membri di interfaccia (che toccano i <b>DB di istanza</b>).
/// Il risultato è un <b>Verbale Modifiche</b> umano (Markdown) + il JSON strutturato del diff.
/// Nessun accesso diretto al PLC reale: si lavora solo su file già fotografati offline.
/// </summary>
public sealed class ConfrontaSoftwarePlcTool : IToolHandler
{
    /// <summary>
    /// Read once per run, so the JSON timestamp, the Markdown date, the provenance and both
    /// artifacts all carry the same instant.
    /// </summary>
    private readonly IClockSource orologio;

    public ConfrontaSoftwarePlcTool(IClockSource clock)
    {
        orologio = clock;
        // The class is WriteLocal because every run writes two files under the artefatti area.
        // 'prima' and 'dopo' are required; the title and the artifact name are optional.
        Definition = new ToolDefinition(
            Name: "confronta_software_plc",
            Description:
                "Confronta semanticamente due versioni del software PLC (due manifest.json di tia_fotografa_software " +
                "anche di copie diverse ufficio/campo, due cartelle di export oppure due singoli file .xml/.scl/.st) e " +
                "produce un Verbale Modifiche umano. Traduce l'XML SimaticML KOP/FUP, il codice SCL, i valori iniziali dei " +
                "DB e le tabelle tag in modifiche leggibili: reti aggiunte/rimosse, contatti NO/NC invertiti, rami di bypass " +
                "aggiunti, parametri FB/FC cambiati, StartValue DB modificati e variazioni d'interfaccia che impattano i " +
                "DB di istanza. Salva artefatti/verbali/*.diff-plc.json e il verbale stampabile *.md.",
            Effect: EffectClass.LocalWrite,
            Parameters:
            [
                new ToolParameter("prima", "string",
                    "Versione di riferimento nel formato 'area/percorso' (es. 'prove/fotografie-tia/.../manifest.json', 'originali/ufficio', 'lavoro/FB_Prima.xml').", true),
                new ToolParameter("dopo", "string",
                    "Versione modificata nel formato 'area/percorso' (es. 'prove/fotografie-tia/.../manifest.json', 'lavoro/campo', 'lavoro/FB_Dopo.xml').", true),
                new ToolParameter("titolo_verbale", "string",
                    "Titolo facoltativo per il Verbale Modifiche (es. 'Rilievo modifiche di campo pressa linea 2').", false),
                new ToolParameter("nome_artefatto", "string",
                    "Nome base facoltativo per i file salvati in artefatti/verbali/.", false),
            ]);
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Nessun fingerprint del target condiviso: il confronto dipende da due percorsi (ognuno
    /// con l'hash del proprio manifest). Sapere che «questa» versione abbia già una SUA
    /// risposta non autorizza a ripetere questo rilievo tra due versioni differenti.
    /// </summary>
    public string? TargetFingerprint(Project project, JsonElement arguments) => "";

    /// <summary>
    /// The run has fixed stages: load both versions, compare blocks, compare tag tables, build the
    /// summary, write JSON then Markdown, and register both files as artifacts.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        UnitaRaccolta prima, dopo;
        // Only the listed exception types become a Failure result; any other exception still
        // propagates. Because 'prima' loads first, a failure there means 'dopo' is never loaded.
        try
        {
            prima = CaricaRaccolta(ctx.Project, Args.Str(a, "prima"), ct);
            dopo = CaricaRaccolta(ctx.Project, Args.Str(a, "dopo"), ct);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or PolicyViolationException or JsonException or ArgumentException)
        {
            return ToolResult.Failure("Impossibile caricare le versioni da confrontare: " + ex.Message);
        }

        // Holds one entry per block key or tag table. Unchanged objects are included so the
        // summary can count them.
        var risultati = new List<OggettoConfrontato>();
        // Keys are merged and sorted ignoring case, so output order is stable across runs. For
        // example, prima {FB1, fb2} and dopo {FB2, FC3} give FB1, fb2, FC3; the 'fb2' key still
        // finds the 'FB2' entry because both maps ignore case.
        foreach (var chiave in prima.FileBlocchi.Keys.Union(dopo.FileBlocchi.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray())
        {
            ct.ThrowIfCancellationRequested();
            bool haPrima = prima.FileBlocchi.TryGetValue(chiave, out var filePrima);
            bool haDopo = dopo.FileBlocchi.TryGetValue(chiave, out var fileDopo);
            if (!haPrima && haDopo)
            {
                // DescriviBreve swallows every parse error, so a file that cannot be analysed
                // still gets an 'aggiunto' row that carries its own hash.
                var descrizione = DescriviBreve(fileDopo!, ct);
                risultati.Add(new OggettoConfrontato(
                    descrizione.Nome, descrizione.Tipo, descrizione.Linguaggio, "aggiunto",
                    Sha256Prima: null, Sha256Dopo: Fingerprint.Sha256File(fileDopo!), ImpattoIstanzaDb: false,
                    Dettagli:
                    [
                        new ModificaDettaglio(
                            "blocco_aggiunto", descrizione.Nome, null,
                            $"{descrizione.Tipo} ({descrizione.Linguaggio}, {descrizione.Reti} reti)",
                            $"Nuovo blocco '{descrizione.Nome}' ({descrizione.Tipo} in {descrizione.Linguaggio}) presente solo nella versione successiva."),
                    ]));
            }
            else if (haPrima && !haDopo)
            {
                // The removal text depends on the 'dopo' completeness flag. When that version was
                // not declared complete, a missing block may only mean a partial export, and the
                // text asks the reader to check.
                var descrizione = DescriviBreve(filePrima!, ct);
                risultati.Add(new OggettoConfrontato(
                    descrizione.Nome, descrizione.Tipo, descrizione.Linguaggio, "rimosso",
                    Sha256Prima: Fingerprint.Sha256File(filePrima!), Sha256Dopo: null, ImpattoIstanzaDb: false,
                    Dettagli:
                    [
                        new ModificaDettaglio(
                            "blocco_rimosso", descrizione.Nome, descrizione.Tipo + " (" + descrizione.Linguaggio + ")", null,
                            "Blocco '" + descrizione.Nome + "' assente nella versione successiva" +
                            (dopo.CompletaDichiarata ? "." : " (verifica se l'export successivo era parziale).")),
                    ]));
            }
            else
            {
                // Hashing comes first so that byte-identical files skip the costlier logical
                // analysis entirely.
                var shaPrima = Fingerprint.Sha256File(filePrima!);
                var shaDopo = Fingerprint.Sha256File(fileDopo!);
                if (shaPrima == shaDopo)
                {
                    var descrizione = DescriviBreve(fileDopo!, ct);
                    risultati.Add(new OggettoConfrontato(
                        descrizione.Nome, descrizione.Tipo, descrizione.Linguaggio, "invariato",
                        shaPrima, shaDopo, ImpattoIstanzaDb: false, Dettagli: Array.Empty<ModificaDettaglio>()));
                    // An unchanged block has no details and takes no further steps.
                    continue;
                }

                // Different bytes do not always mean different logic. If the semantic pass finds
                // nothing, the block is classed 'solo_metadati_xml' rather than 'cambiato'.
                var confronto = ConfrontaDueBlocchi(chiave, filePrima!, shaPrima, fileDopo!, shaDopo, ct);
                risultati.Add(confronto);
            }
        }

        // Folder and single-file sources always have empty tag maps. So when one side is a
        // manifest and the other a folder, every table on the manifest side shows up as wholly
        // added or removed.
        foreach (var nomeTabella in prima.TabelleTag.Keys.Union(dopo.TabelleTag.Keys, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray())
        {
            ct.ThrowIfCancellationRequested();
            prima.TabelleTag.TryGetValue(nomeTabella, out var tabPrima);
            dopo.TabelleTag.TryGetValue(nomeTabella, out var tabDopo);
            var confrontoTag = ConfrontaTabellaTag(nomeTabella, tabPrima, tabDopo);
            if (confrontoTag is not null) risultati.Add(confrontoTag);
        }

        // True only when both sides came from manifests that name a TIA project and the full paths
        // differ. The comparison ignores case on Windows and is case-sensitive elsewhere.
        var progettiDistinti = prima.ProgettoTia is not null && dopo.ProgettoTia is not null &&
            !string.Equals(Path.GetFullPath(prima.ProgettoTia), Path.GetFullPath(dopo.ProgettoTia),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

        var istante = orologio.Now;
        var titolo = Args.Str(a, "titolo_verbale", "").Trim();
        // An empty or all-blank title falls back to a default built from the project name.
        if (titolo.Length == 0) titolo = "Verbale Modifiche Software PLC — " + ctx.Project.Name;
        // The JSON and the Markdown share one slug, so a slug 'x' gives 'verbali/x.diff-plc.json'
        // and 'verbali/x.md' side by side.
        var slug = RisolutoreTagPlc.SlugFile(Args.StrOrNull(a, "nome_artefatto") ?? titolo, "verbale-diff-plc");
        var relJson = "verbali/" + slug + ".diff-plc.json";
        var relMd = "verbali/" + slug + ".md";
        var fullJson = ctx.Project.Workspace.ResolveInside("artefatti", relJson);
        var fullMd = ctx.Project.Workspace.ResolveInside("artefatti", relMd);
        // Both files resolve into the same 'verbali' folder, so creating one directory covers both
        // writes.
        Directory.CreateDirectory(Path.GetDirectoryName(fullJson)!);

        // 'Modified' means any outcome other than 'invariato': added, removed, 'cambiato' and
        // 'solo_metadati_xml'.
        var modificati = risultati.Where(o => o.Esito != "invariato").ToArray();
        // Metadata-only blocks are counted apart from logic or data changes. The last figure adds
        // up the details of every object, unchanged ones included, which always have zero.
        var riepilogo = new
        {
            totaleOggetti = risultati.Count,
            invariati = risultati.Count(o => o.Esito == "invariato"),
            cambiatiLogicaODati = risultati.Count(o => o.Esito == "cambiato"),
            cambiatiSoloMetadati = risultati.Count(o => o.Esito == "solo_metadati_xml"),
            aggiunti = risultati.Count(o => o.Esito == "aggiunto"),
            rimossi = risultati.Count(o => o.Esito == "rimosso"),
            blocchiConImpattoInterfacciaDb = risultati.Count(o => o.ImpattoIstanzaDb),
            modifichePuntualiTotali = risultati.Sum(o => o.Dettagli.Count),
        };

        // The payload keeps full detail only for modified objects. Unchanged ones are cut down to
        // name, type and language to keep the file small.
        var payload = new
        {
            formatoZalvoro = "diff-plc/v1",
            titolo,
            generatoIl = istante,
            progetto = ctx.Project.Name,
            cliente = ctx.Project.Customer,
            revisione = ctx.Project.Revision,
            originePrima = new { descrizione = prima.DescrizioneOrigine, progettoTia = prima.ProgettoTia, cpu = prima.Cpu, versioneTia = prima.VersioneTia, completa = prima.CompletaDichiarata },
            origineDopo = new { descrizione = dopo.DescrizioneOrigine, progettoTia = dopo.ProgettoTia, cpu = dopo.Cpu, versioneTia = dopo.VersioneTia, completa = dopo.CompletaDichiarata },
            progettiTiaDistinti = progettiDistinti,
            artefattoVerbaleMd = "artefatti/" + relMd,
            riepilogo,
            oggettiModificati = modificati,
            oggettiInvariati = risultati.Where(o => o.Esito == "invariato").Select(o => new { o.Nome, o.Tipo, o.Linguaggio }).ToArray(),
            limiti = "Confronto semantico su export e sorgenti offline: verifica contatti KOP/FUP, espressioni SCL, parametri chiamate, StartValue DB e tabelle variabili. I valori di avvio DB non sono i valori attuali in RAM della CPU; il confronto offline non certifica compilazione o stato installato in campo.",
        };
        // The options are a copy of the shared defaults with indentation switched on, so
        // JsonOpts.Default itself stays unchanged.
        await File.WriteAllTextAsync(fullJson,
            JsonSerializer.Serialize(payload, new JsonSerializerOptions(JsonOpts.Default) { WriteIndented = true }), ct);

        // The anonymous summary is passed on and read there through dynamic binding, so its
        // property names must match what the report reads.
        var markdown = GeneraVerbaleMarkdown(titolo, ctx.Project, istante, prima, dopo, progettiDistinti, riepilogo, modificati);
        await File.WriteAllTextAsync(fullMd, markdown, ct);

        // Artifacts are built only after both writes, so the hash and size describe the files as
        // written.
        var artifact = new Artifact(Guid.NewGuid().ToString("n"), ctx.Project.ProjectId, ctx.TaskId,
            relJson, "json", Fingerprint.Sha256File(fullJson), new FileInfo(fullJson).Length,
            WorkStage.Proposed, $"{titolo} ({modificati.Length} oggetti toccati)", istante);
        var report = new Artifact(Guid.NewGuid().ToString("n"), ctx.Project.ProjectId, ctx.TaskId,
            relMd, "report", Fingerprint.Sha256File(fullMd), new FileInfo(fullMd).Length,
            WorkStage.Proposed, "Verbale Modifiche Markdown — " + titolo, istante);

        // The returned result holds at most 30 modified objects; the full list exists only in the
        // saved JSON.
        return ToolResult.Success(
            new { artefattoVista = "artefatti/" + relJson, artifactId = artifact.ArtifactId, artefattoVerbaleMd = "artefatti/" + relMd,
                artifactIdVerbaleMd = report.ArtifactId, progettiTiaDistinti = progettiDistinti, riepilogo,
                oggettiModificati = modificati.Take(30).ToArray(), nota = payload.limiti },
            new Provenance(Kind: SourceKind.ToolResult,
                Reference: $"confronta_software_plc ({prima.DescrizioneOrigine} -> {dopo.DescrizioneOrigine})",
                CapturedAt: istante),
            artifacts: new[] { artifact, report });
    }

    /// <summary>
    /// Descrizione leggera di un file-blocco (tipo, linguaggio, nome, numero di reti) per
    /// classificarlo anche quando il confronto completo non era possibile (file non SimaticML).
    /// </summary>
    private static (string Nome, string Tipo, string Linguaggio, int Reti) DescriviBreve(string file, CancellationToken ct)
    {
        // If analysis throws for any reason, the file name and extension stand in. For example,
        // 'FB_Prima.scl' gives ("FB_Prima", "Sorgente", "SCL", 0).
        try
        {
            var blocco = AnalisiLogicaPlc.AnalizzaFile(file, ct);
            return (blocco.Nome, blocco.Classe, blocco.Linguaggio, blocco.Reti.Count);
        }
        catch
        {
            return (Path.GetFileNameWithoutExtension(file), "Sorgente", Path.GetExtension(file).TrimStart('.').ToUpperInvariant(), 0);
        }
    }

    /// <summary>
    /// Confronto semantico di due versioni dello stesso blocco: interfaccia, statiche DB,
    /// StartValue, ritenzione, reti FUP/KOP, chiamate, SCL/STL.
    /// </summary>
    private static OggettoConfrontato ConfrontaDueBlocchi(
        string chiaveFallback, string filePrima, string shaPrima, string fileDopo, string shaDopo, CancellationToken ct)
    {
        // Both files are analysed before any comparison. If either fails, the pair falls back to a
        // plain text comparison.
        BloccoAnalizzatoPlc prima, dopo;
        try
        {
            prima = AnalisiLogicaPlc.AnalizzaFile(filePrima, ct);
            dopo = AnalisiLogicaPlc.AnalizzaFile(fileDopo, ct);
        }
        catch
        {
            // Sorgente non SimaticML puro o XML non conforme: confronto riga per riga
            // dei testi, resa comunque leggibile.
            var dettagliTesto = ConfrontaRigheTesto(File.ReadAllLines(filePrima), File.ReadAllLines(fileDopo), "Sorgente");
            // The fallback uses the lookup key as the name. If the text pass finds no difference,
            // for instance when only indentation or blank lines changed, the outcome is
            // 'solo_metadati_xml' even for a non-XML file.
            return new OggettoConfrontato(
                chiaveFallback, "Sorgente", Path.GetExtension(fileDopo).TrimStart('.').ToUpperInvariant(),
                dettagliTesto.Count > 0 ? "cambiato" : "solo_metadati_xml",
                shaPrima, shaDopo, ImpattoIstanzaDb: false, Dettagli: dettagliTesto);
        }

        // Details are collected in a fixed order: interface, DB statics, then each network in
        // turn. That same order appears in the report.
        var dettagli = new List<ModificaDettaglio>();

        // Set by reference inside ConfrontaMembri; only interface members can turn it on.
        var impattoIstanza = false;
        ConfrontaMembri(prima.Interfaccia, dopo.Interfaccia, isDb: false, dettagli, ref impattoIstanza);
        ConfrontaMembri(prima.MembriDb, dopo.MembriDb, isDb: true, dettagli, ref impattoIstanza);

        // Networks are paired by position, not by title. With one network inserted at the front,
        // networks 1 to 3 are each compared against their shifted neighbour, and 'Rete 4' is
        // reported as added.
        var numeroRetimax = Math.Max(prima.Reti.Count, dopo.Reti.Count);
        for (var i = 0; i < numeroRetimax; i++)
        {
            var retep = i < prima.Reti.Count ? prima.Reti[i] : null;
            var reted = i < dopo.Reti.Count ? dopo.Reti[i] : null;
            var posizione = $"Rete {i + 1}";
            if (retep is null && reted is not null)
            {
                var sintesi = SintetizzaRete(reted);
                dettagli.Add(new ModificaDettaglio("rete_aggiunta", posizione, null, sintesi,
                    "Aggiunta " + posizione + (reted.Titolo.Length > 0 ? " («" + reted.Titolo + "»)" : "") + ": " + sintesi));
                continue;
            }
            if (retep is not null && reted is null)
            {
                var sintesi = SintetizzaRete(retep);
                dettagli.Add(new ModificaDettaglio("rete_rimossa", posizione, sintesi, null,
                    "Rimossa " + posizione + (retep.Titolo.Length > 0 ? " («" + retep.Titolo + "»)" : "") + ": " + sintesi));
                continue;
            }
            if (retep!.Titolo != reted!.Titolo)
            {
                if (retep.Titolo.Length > 0 || reted.Titolo.Length > 0)
                    dettagli.Add(new ModificaDettaglio("titolo_rete", posizione, retep.Titolo, reted.Titolo,
                        $"{posizione}: titolo modificato da «{retep.Titolo}» a «{reted.Titolo}»."));
            }

            // The label carries the title from the 'dopo' side, so a renamed network is shown
            // under its new title.
            var posizioneConTitolo = reted.Titolo.Length > 0 ? posizione + " («" + reted.Titolo + "»)" : posizione;

            // Inversione di polarità dei contatti con lo stesso simbolo.
            var contattiPrima = retep.Contatti.GroupBy(c => c.Simbolo, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(c => c.Negato).Distinct().ToArray(), StringComparer.OrdinalIgnoreCase);
            var contattiDopo = reted.Contatti.GroupBy(c => c.Simbolo, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(c => c.Negato).Distinct().ToArray(), StringComparer.OrdinalIgnoreCase);
            foreach (var (simbolo, poleP) in contattiPrima)
            {
                // A symbol present on only one side is not a polarity change; the chain comparison
                // reports it instead.
                if (!contattiDopo.TryGetValue(simbolo, out var poleD)) continue;
                if (poleP.Length == 1 && poleD.Length == 1 && poleP[0] != poleD[0])
                {
                    // A negated contact is shown as normally closed, any other as normally open.
                    var etichettaP = poleP[0] ? "NC (--|/|--)" : "NO (--| |--)";
                    var etichettaD = poleD[0] ? "NC (--|/|--)" : "NO (--| |--)";
                    dettagli.Add(new ModificaDettaglio("polarita_contatto", posizioneConTitolo, etichettaP, etichettaD,
                        $"{posizioneConTitolo}: contatto '{simbolo}' invertito da {etichettaP} a {etichettaD}."));
                }
            }

            // Catene logiche (FUP/KOP): chiavi stabili bersaglio+uscita.
            var catenePrima = retep.Catene.GroupBy(c => c.Bersaglio + "|" + c.TipoUscita, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var catenedopo = reted.Catene.GroupBy(c => c.Bersaglio + "|" + c.TipoUscita, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var chiave in catenePrima.Keys.Union(catenedopo.Keys, StringComparer.OrdinalIgnoreCase))
            {
                catenePrima.TryGetValue(chiave, out var cp);
                catenedopo.TryGetValue(chiave, out var cd);
                if (cp is null && cd is not null)
                {
                    var sintesi = AnalisiLogicaPlc.SintetizzaEspressione(cd.Radice);
                    dettagli.Add(new ModificaDettaglio("logica_aggiunta", posizioneConTitolo, null, sintesi,
                        $"{posizioneConTitolo}: aggiunta scrittura su '{cd.Bersaglio}' ({cd.TipoUscita}): {sintesi}"));
                    continue;
                }
                if (cp is not null && cd is null)
                {
                    var sintesi = AnalisiLogicaPlc.SintetizzaEspressione(cp.Radice);
                    dettagli.Add(new ModificaDettaglio("logica_rimossa", posizioneConTitolo, sintesi, null,
                        $"{posizioneConTitolo}: rimossa scrittura su '{cp.Bersaglio}' ({cp.TipoUscita}): {sintesi}"));
                    continue;
                }
                var sintesiP = AnalisiLogicaPlc.SintetizzaEspressione(cp!.Radice);
                var sintesiD = AnalisiLogicaPlc.SintetizzaEspressione(cd!.Radice);
                // Chains are compared by their rendered text, ordinally. Two expressions that
                // render to the same string count as equal.
                if (!string.Equals(sintesiP, sintesiD, StringComparison.Ordinal))
                {
                    // The bypass note appears only when the old condition had no ' OR ' and the
                    // new one has. 'A AND B' becoming '(A AND B) OR Manual' is flagged, but a
                    // second OR added to an existing one is not.
                    var etichettaBypass = !sintesiP.Contains(" OR ", StringComparison.Ordinal) && sintesiD.Contains(" OR ", StringComparison.Ordinal)
                        ? " (aggiunto ramo parallelo OR / possibile bypass)" : "";
                    dettagli.Add(new ModificaDettaglio("logica_modificata", posizioneConTitolo, sintesiP, sintesiD,
                        $"{posizioneConTitolo}: modificata condizione di '{cd.Bersaglio}'{etichettaBypass}."));
                }
            }

            // Richiami di blocco: parametri attuali cambiati.
            var chiamateP = retep.Chiamate.GroupBy(c => c.NomeBlocco + "|" + c.Istanza, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var chiamateD = reted.Chiamate.GroupBy(c => c.NomeBlocco + "|" + c.Istanza, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var chiave in chiamateP.Keys.Union(chiamateD.Keys, StringComparer.OrdinalIgnoreCase))
            {
                chiamateP.TryGetValue(chiave, out var cp);
                chiamateD.TryGetValue(chiave, out var cd);
                if (cp is null && cd is not null)
                {
                    // For an added call, the 'after' value shows the instance, or the block type
                    // when there is none.
                    dettagli.Add(new ModificaDettaglio("chiamata_aggiunta", posizioneConTitolo, null,
                        cd.NomeBlocco + " (" + (cd.Istanza ?? cd.TipoBlocco) + ")",
                        $"{posizioneConTitolo}: aggiunto richiamo {cd.TipoBlocco} '{cd.NomeBlocco}'" +
                        (cd.Istanza is not null ? " su istanza '" + cd.Istanza + "'" : "") + "."));
                    continue;
                }
                if (cp is not null && cd is null)
                {
                    dettagli.Add(new ModificaDettaglio("chiamata_rimossa", posizioneConTitolo,
                        cp.NomeBlocco + " (" + (cp.Istanza ?? cp.TipoBlocco) + ")", null,
                        $"{posizioneConTitolo}: rimosso richiamo {cp.TipoBlocco} '{cp.NomeBlocco}'."));
                    continue;
                }
                // Parameter names are matched case-sensitively, unlike the other keys here. A
                // parameter present on one side only shows as '(non collegato)' in the values and
                // 'vuoto' in the text.
                foreach (var parametro in cp!.Parametri.Keys.Union(cd!.Parametri.Keys, StringComparer.Ordinal))
                {
                    cp.Parametri.TryGetValue(parametro, out var vp);
                    cd.Parametri.TryGetValue(parametro, out var vd);
                    // Two missing values compare equal, so a parameter absent on both sides is
                    // never reported.
                    if (!string.Equals(vp, vd, StringComparison.Ordinal))
                        dettagli.Add(new ModificaDettaglio("parametro_chiamata", $"{posizioneConTitolo} · {cd.NomeBlocco}.{parametro}",
                            vp ?? "(non collegato)", vd ?? "(non collegato)",
                            $"{posizioneConTitolo}: nella chiamata '{cd.NomeBlocco}' il parametro '{parametro}' cambia da '{vp ?? "vuoto"}' a '{vd ?? "vuoto"}'."));
                }
            }

            // Codice testuale (SCL/STL o porzioni non strutturate): delta per istruzione univoca.
            if (retep.RigheScl.Count > 0 || reted.RigheScl.Count > 0)
            {
                // SCL details are added only while the block has fewer than 80 details in total.
                // If the interface and network comparisons already produced 80, no SCL line is
                // reported at all.
                foreach (var dettaglio in ConfrontaRigheTesto(retep.RigheScl, reted.RigheScl, posizioneConTitolo))
                    if (dettagli.Count < 80) dettagli.Add(dettaglio);
            }
        }

        // Name, class and language are taken from the 'dopo' analysis, so a renamed block is
        // listed under its new name.
        var esito = dettagli.Count > 0 ? "cambiato" : "solo_metadati_xml";
        return new OggettoConfrontato(dopo.Nome, dopo.Classe, dopo.Linguaggio, esito, shaPrima, shaDopo, impattoIstanza, dettagli);
    }

    /// <summary>
    /// Confronto per nome (non sensibile al maiuscolo) dei membri di interfaccia o delle
    /// statiche di un DB: aggiunti/rimossi/tipo cambiato/ValoreAvvio o ritenzione modificati.
    /// </summary>
    private static void ConfrontaMembri(
        IReadOnlyList<MembroDbEstratto> prima, IReadOnlyList<MembroDbEstratto> dopo,
        bool isDb, List<ModificaDettaglio> dettagli, ref bool impattoIstanza)
    {
        // Members are matched by path, ignoring case; the first member wins when a path repeats.
        // Sorting the union keeps details in alphabetical path order.
        var mapP = prima.GroupBy(m => m.Percorso, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var mapD = dopo.GroupBy(m => m.Percorso, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var percorso in mapP.Keys.Union(mapD.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray())
        {
            mapP.TryGetValue(percorso, out var p);
            mapD.TryGetValue(percorso, out var d);
            if (p is null && d is not null)
            {
                // Un nuovo membro non temporaneo dell'interfaccia cambia la struttura dei DB di istanza.
                if (!isDb && !percorso.StartsWith("Temp/", StringComparison.OrdinalIgnoreCase) && !percorso.StartsWith("VAR_TEMP/", StringComparison.OrdinalIgnoreCase)) impattoIstanza = true;
                // The per-detail ImpattoInterfaccia flag depends only on isDb. Temporary interface
                // members therefore carry it too, even though they leave the block-level flag
                // alone.
                dettagli.Add(new ModificaDettaglio(isDb ? "membro_db_aggiunto" : "interfaccia_aggiunta", percorso, null,
                    d.Tipo + (d.ValoreAvvio is not null ? " := " + d.ValoreAvvio : ""),
                    (isDb ? $"DB membro aggiunto '{percorso}' ({d.Tipo})" : $"Parametro/variabile aggiunto '{percorso}' ({d.Tipo})") +
                    (d.ValoreAvvio is not null ? " con valore iniziale " + d.ValoreAvvio + "." : "."),
                    ImpattoInterfaccia: !isDb));
                continue;
            }
            if (p is not null && d is null)
            {
                if (!isDb && !percorso.StartsWith("Temp/", StringComparison.OrdinalIgnoreCase) && !percorso.StartsWith("VAR_TEMP/", StringComparison.OrdinalIgnoreCase)) impattoIstanza = true;
                dettagli.Add(new ModificaDettaglio(isDb ? "membro_db_rimosso" : "interfaccia_rimossa", percorso,
                    p.Tipo ?? "", null,
                    (isDb ? $"DB membro rimosso '{percorso}' ({p.Tipo})." : $"Parametro/variabile rimosso '{percorso}' ({p.Tipo})."),
                    ImpattoInterfaccia: !isDb));
                continue;
            }
            // Types are compared ignoring case. A type change on any interface member, temporary
            // or not, sets the block-level flag.
            if (!string.Equals(p!.Tipo, d!.Tipo, StringComparison.OrdinalIgnoreCase))
            {
                if (!isDb) impattoIstanza = true;
                dettagli.Add(new ModificaDettaglio("tipo_modificato", percorso, p.Tipo, d.Tipo,
                    $"Tipo di '{percorso}' cambiato da {p.Tipo} a {d.Tipo}.", ImpattoInterfaccia: !isDb));
            }
            // A missing start value counts as empty, so null against "" gives no detail. Either
            // missing side is shown as '(default)'.
            if (!string.Equals(p.ValoreAvvio ?? "", d.ValoreAvvio ?? "", StringComparison.Ordinal))
                dettagli.Add(new ModificaDettaglio("valore_avvio_modificato", percorso, p.ValoreAvvio ?? "(default)", d.ValoreAvvio ?? "(default)",
                    $"Valore iniziale di '{percorso}' cambiato da {p.ValoreAvvio ?? "(default)"} a {d.ValoreAvvio ?? "(default)"}."));
            // A missing retain setting also counts as empty; in the text it is shown as
            // 'NonRetain'.
            if (!string.Equals(p.Ritenzione ?? "", d.Ritenzione ?? "", StringComparison.Ordinal))
                dettagli.Add(new ModificaDettaglio("ritenzione_modificata", percorso, p.Ritenzione ?? "NonRetain", d.Ritenzione ?? "NonRetain",
                    $"Ritenzione di '{percorso}' cambiata da {p.Ritenzione ?? "NonRetain"} a {d.Ritenzione ?? "NonRetain"}."));
        }
    }

    /// <summary>
    /// Confronto riga per riga del testo non strutturato (codice SCL/STL o sorgente su file):
    /// riporta le istruzioni univoche in più o in meno.
    /// </summary>
    private static List<ModificaDettaglio> ConfrontaRigheTesto(IReadOnlyList<string> righeP, IReadOnlyList<string> righeD, string contesto)
    {
        var dettagli = new List<ModificaDettaglio>();
        // Lines are trimmed and blank ones dropped, so changes in indentation or spacing alone
        // never produce a detail.
        var pulitaP = righeP.Select(r => r.Trim()).Where(r => r.Length > 0).ToArray();
        var pulitaD = righeD.Select(r => r.Trim()).Where(r => r.Length > 0).ToArray();
        // Identical trimmed sequences end the comparison early. Lines that were only reordered
        // fail this test, but they yield no detail below because each line keeps its count.
        if (pulitaP.SequenceEqual(pulitaD, StringComparer.Ordinal)) return dettagli;
        // Each distinct line is mapped to how often it occurs on its side. A line is 'removed' if
        // it occurs fewer times after, and 'added' if it occurs more times.
        var conteggioP = pulitaP.GroupBy(x => x, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        var conteggioD = pulitaD.GroupBy(x => x, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        // Each side is limited to 12 lines. For example, prima ["x := 1;", "y := 2;"] and dopo ["x
        // := 5;", "y := 2;"] give removed "x := 1;" and added "x := 5;".
        var daRimuovere = conteggioP.Where(kv => conteggioD.GetValueOrDefault(kv.Key) < kv.Value).Select(kv => kv.Key).Take(12).ToArray();
        var daAggiungere = conteggioD.Where(kv => conteggioP.GetValueOrDefault(kv.Key) < kv.Value).Select(kv => kv.Key).Take(12).ToArray();
        var massimo = Math.Max(daRimuovere.Length, daAggiungere.Length);
        // Removed and added lines are paired by index into one 'modified' entry. Paired lines need
        // not be related; leftovers are reported as plain additions or removals.
        for (var i = 0; i < massimo; i++)
        {
            var prima = i < daRimuovere.Length ? daRimuovere[i] : null;
            var dopo = i < daAggiungere.Length ? daAggiungere[i] : null;
            dettagli.Add(new ModificaDettaglio("istruzione_scl", contesto, prima, dopo,
                prima is not null && dopo is not null
                    ? $"{contesto}: istruzione modificata da `{prima}` a `{dopo}`."
                    : dopo is not null
                        ? contesto + ": istruzione aggiunta `" + dopo + "`."
                        : contesto + ": istruzione rimossa `" + prima + "`."));
        }
        return dettagli;
    }

    /// <summary>
    /// The summary is chosen by precedence: logic chains, else called block names, else the first
    /// two SCL lines, else a fixed placeholder.
    /// </summary>
    private static string SintetizzaRete(ReteBloccoEstratta r)
    {
        if (r.Catene.Count > 0) return string.Join("; ", r.Catene.Select(c => AnalisiLogicaPlc.SintetizzaEspressione(c.Radice)));
        if (r.Chiamate.Count > 0) return "Chiamate: " + string.Join(", ", r.Chiamate.Select(c => c.NomeBlocco));
        if (r.RigheScl.Count > 0) return string.Join(" ", r.RigheScl.Take(2));
        return "Rete vuota o non espansa";
    }

    /// <summary>
    /// Confronto tra due tabelle di variabili del medesimo nome (o aggiunta/rimozione intera tabella):
    /// tag aggiunti, rimossi, con indirizzo o tipo o commento modificati.
    /// </summary>
    private static OggettoConfrontato? ConfrontaTabellaTag(string nomeTabella, TabellaVariabili? prima, TabellaVariabili? dopo)
    {
        // A table on one side only is reported whole, with its tag count and no hashes, because
        // tag tables are not hashed here.
        if (prima is null && dopo is not null)
            return new OggettoConfrontato(nomeTabella, "TabellaVariabili", "Tag", "aggiunto", null, null, false,
                [new ModificaDettaglio("tabella_aggiunta", nomeTabella, null, $"{dopo.Variabili.Count} tag", $"Aggiunta tabella variabili '{nomeTabella}' ({dopo.Variabili.Count} tag).")]);
        if (prima is not null && dopo is null)
            return new OggettoConfrontato(nomeTabella, "TabellaVariabili", "Tag", "rimosso", null, null, false,
                [new ModificaDettaglio("tabella_rimossa", nomeTabella, $"{prima.Variabili.Count} tag", null, "Rimossa tabella variabili '" + nomeTabella + "'.")]);
        // ToDictionary needs tag names that are unique ignoring case. A duplicate throws here,
        // outside the load error handling in ExecuteAsync.
        var mapP = prima!.Variabili.ToDictionary(v => v.Nome, v => v, StringComparer.OrdinalIgnoreCase);
        var mapD = dopo!.Variabili.ToDictionary(v => v.Nome, v => v, StringComparer.OrdinalIgnoreCase);
        var dettagli = new List<ModificaDettaglio>();
        foreach (var nome in mapP.Keys.Union(mapD.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray())
        {
            mapP.TryGetValue(nome, out var p);
            mapD.TryGetValue(nome, out var dd);
            if (p is null && dd is not null)
            {
                dettagli.Add(new ModificaDettaglio("tag_aggiunto", nome, null, dd.Indirizzo + " (" + dd.Tipo + ")", $"Tag aggiunto '{nome}' su {dd.Indirizzo} ({dd.Tipo}) — {dd.Commento}"));
                continue;
            }
            if (p is not null && dd is null)
            {
                dettagli.Add(new ModificaDettaglio("tag_rimosso", nome, p.Indirizzo + " (" + p.Tipo + ")", null, $"Tag rimosso '{nome}' (era su {p.Indirizzo})."));
                continue;
            }
            // Address and type are compared ignoring case. The comment is compared exactly, so
            // even a change in letter case is reported.
            if (!string.Equals(p!.Indirizzo, dd!.Indirizzo, StringComparison.OrdinalIgnoreCase))
                dettagli.Add(new ModificaDettaglio("indirizzo_tag_cambiato", nome, p.Indirizzo, dd.Indirizzo, $"Indirizzo fisico di '{nome}' spostato da {p.Indirizzo} a {dd.Indirizzo}!"));
            if (!string.Equals(p.Tipo, dd.Tipo, StringComparison.OrdinalIgnoreCase))
                dettagli.Add(new ModificaDettaglio("tipo_tag_cambiato", nome, p.Tipo, dd.Tipo, $"Tipo del tag '{nome}' cambiato da {p.Tipo} a {dd.Tipo}."));
            if (!string.Equals(p.Commento, dd.Commento, StringComparison.Ordinal))
                dettagli.Add(new ModificaDettaglio("commento_tag_cambiato", nome, p.Commento, dd.Commento, "Commento del tag '" + nome + "' aggiornato."));
        }
        // A table on both sides with no detail is 'invariato', so it adds to the unchanged count
        // like a block would.
        return new OggettoConfrontato(nomeTabella, "TabellaVariabili", "Tag", dettagli.Count > 0 ? "cambiato" : "invariato", null, null, false, dettagli);
    }

    /// <summary>
    /// Versione caricata: fotografia TIA Portal (manifest.json), cartella di export
    /// senza manifest oppure singolo file sorgente.
    /// </summary>
    private sealed record UnitaRaccolta(
        string DescrizioneOrigine,
        string? ProgettoTia,
        string? Cpu,
        string? VersioneTia,
        bool CompletaDichiarata,
        Dictionary<string, string> FileBlocchi,
        Dictionary<string, TabellaVariabili> TabelleTag);

    /// <summary>
    /// Carica tutti i file blocco e le tabelle variabili di una versione, dalla
    /// specifica "area/percorso" relativa alla commessa. Accetta:
    /// <list type="bullet">
    /// <item>il <c>manifest.json</c> di una fotografia TIA Portal (anche se copiata a parte)</item>
    /// <item>una cartella di semplici export XML/SCL (anche senza fotografia né manifest:
    /// il nome del blocco letto dal file ne diventa la chiave)</item>
    /// <item>un singolo file sorgente</item>
    /// </list>
    /// Ogni file del manifest viene ricontrollato con l'hash al momento del caricamento.
    /// </summary>
    private static UnitaRaccolta CaricaRaccolta(Project project, string specifica, CancellationToken ct)
    {
        // The forms are tried in order: a manifest file, then a folder, then any other single
        // file. A path matching none of them throws.
        var (area, percorso) = SeparaAreaEPercorso(specifica);
        var originale = project.Workspace.ResolveInside(area, percorso);
        // A manifest is recognised only by the file name 'manifest.json'. Any other JSON file
        // falls through to the single-file branch.
        if (File.Exists(originale)
            && Path.GetFileName(originale).Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
        {
            var manifest = JsonSerializer.Deserialize<FotografiaTia>(File.ReadAllText(originale), JsonOpts.Default)
                ?? throw new InvalidOperationException("Manifest vuoto: " + specifica);
            // A snapshot copied from another project is refused, even if every file inside it is
            // intact.
            if (manifest.ProjectId != project.ProjectId)
                throw new InvalidOperationException("Il manifest '" + specifica + "' appartiene a un'altra commessa.");

            var fileBlocchi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var tabelle = new Dictionary<string, TabellaVariabili>(StringComparer.OrdinalIgnoreCase);
            foreach (var voce in manifest.Voci)
            {
                ct.ThrowIfCancellationRequested();
                // Entries without a hash or with a recorded error are skipped, so they never
                // appear as blocks or tables.
                if (voce.Sha256 is null || voce.Errore is not null) continue;
                // Only the file name of each entry is kept and joined to the manifest's own
                // folder. A snapshot moved or copied elsewhere therefore still resolves:
                // 'fotografie-tia/x/manifest.json' with entry file '...\FB1.xml' gives
                // 'fotografie-tia/x/FB1.xml'.
                var filePercorso = project.Workspace.ResolveInside(area, Path.Combine(Path.GetDirectoryName(percorso) ?? "", Path.GetFileName(voce.File)));
                // Every file is hashed again. One missing or mismatched file aborts loading of the
                // whole version.
                if (!File.Exists(filePercorso) || Fingerprint.Sha256File(filePercorso) != voce.Sha256)
                    throw new InvalidOperationException($"File export alterato o mancante per '{voce.Nome}' in '{specifica}'.");
                if (voce.Tipo == "tabella_variabili")
                {
                    var tabella = JsonSerializer.Deserialize<TabellaVariabili>(File.ReadAllText(filePercorso), JsonOpts.Default);
                    // Tables are keyed by the name stored inside the table JSON, not by the
                    // manifest entry; a later table with the same name replaces the earlier one.
                    if (tabella is not null) tabelle[tabella.Tabella] = tabella;
                }
                else fileBlocchi[voce.Nome] = filePercorso;
            }
            return new UnitaRaccolta(specifica, manifest.ProgettoTia, manifest.Cpu, manifest.VersioneTia, manifest.CompletaPerAmbito, fileBlocchi, tabelle);
        }
        if (Directory.Exists(originale))
        {
            // Completeness for a folder comes from the scan result rather than a manifest.
            var navigazione = NavigazioneFile.Scansiona(project.Workspace, area, originale, ct);
            var fileBlocchi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in navigazione.Percorsi)
            {
                var estensione = Path.GetExtension(file).ToLowerInvariant();
                // Only the listed source extensions are kept; other files in the folder are
                // ignored.
                if (!estensione.EndsWith(".xml") && !estensione.EndsWith(".scl") && !estensione.EndsWith(".udt")
                    && !estensione.EndsWith(".pou") && !estensione.EndsWith(".awl") && !estensione.EndsWith(".stl")
                    && !estensione.EndsWith(".st") && !estensione.EndsWith(".db") && !estensione.EndsWith(".tcpou"))
                    continue;
                // The key is the block name read from the file. Two files that declare the same
                // block keep only the last one scanned.
                var chiave = NomeBloccoDaFile(file);
                fileBlocchi[chiave] = file;
            }
            if (fileBlocchi.Count == 0)
                throw new InvalidOperationException("Nessun file blocco supportato trovato nella cartella '" + specifica + "'.");
            return new UnitaRaccolta(specifica, null, null, null, navigazione.Completa, fileBlocchi, new Dictionary<string, TabellaVariabili>(StringComparer.OrdinalIgnoreCase));
        }
        if (File.Exists(originale))
        {
            // A single file is always marked complete and has no tag tables.
            var chiave = NomeBloccoDaFile(originale);
            return new UnitaRaccolta(specifica, null, null, null, true, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [chiave] = originale },
                new Dictionary<string, TabellaVariabili>(StringComparer.OrdinalIgnoreCase));
        }
        throw new InvalidOperationException("Percorso '" + specifica + "' non trovato nello spazio della commessa.");
    }

    private static string NomeBloccoDaFile(string file)
    {
        // The name comes from the XML block, else from the first SCL declaration for .scl or .db
        // files, else from the file name. Any parse failure moves on to the next source.
        if (file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            try { return BloccoXml.Leggi(file).Nome; } catch { }
        }
        if (file.EndsWith(".scl", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var dichiarati = SorgenteScl.Dichiarazioni(File.ReadAllLines(file));
                if (dichiarati.Count > 0) return dichiarati[0].Nome;
            }
            catch { /* file vuoto o non riconosciuto dal parser */ }
        }
        return Path.GetFileNameWithoutExtension(file);
    }

    private static (string Area, string Percorso) SeparaAreaEPercorso(string specifica)
    {
        // Backslashes are turned into slashes and a leading slash is removed before matching the
        // area prefix. For example, '\lavoro\campo' gives ("lavoro", "campo").
        var normalizzato = specifica.Trim().Replace('\\', '/').TrimStart('/');
        foreach (var area in new[] { "prove/", "lavoro/", "originali/", "artefatti/" })
        {
            if (normalizzato.StartsWith(area, StringComparison.OrdinalIgnoreCase))
                return (area[..^1].ToLowerInvariant(), normalizzato[area.Length..]);
        }
        // A bare area name maps to that area's root, so 'Prove' gives ("prove", "").
        if (normalizzato is "prove" or "lavoro" or "originali" or "artefatti")
            return (normalizzato.ToLowerInvariant(), "");
        // Compatibilità con le fotografie già create in prove/fotografie-tia/...
        if (normalizzato.StartsWith("fotografie-tia/", StringComparison.OrdinalIgnoreCase))
            return ("prove", normalizzato);
        // Any path without a known area prefix is taken to be under 'lavoro'.
        return ("lavoro", normalizzato);
    }

    private static string GeneraVerbaleMarkdown(
        string titolo, Project p, DateTimeOffset istante, UnitaRaccolta prima, UnitaRaccolta dopo,
        bool progettiDistinti, dynamic riepilogo, IReadOnlyList<OggettoConfrontato> modificati)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# {titolo}");
        sb.AppendLine();
        sb.AppendLine($"- **Commessa / Impianto**: {p.Name} — Cliente: {p.Customer} (Rev. {p.Revision})");
        // The date includes the UTC offset so reports from different sites are not ambiguous.
        sb.AppendLine($"- **Data rilievo**: {istante:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine("- **Versione PRIMA**: `" + prima.DescrizioneOrigine + "`" + (prima.ProgettoTia is not null ? $" ({prima.Cpu} — `{prima.ProgettoTia}`)" : ""));
        sb.AppendLine("- **Versione DOPO**: `" + dopo.DescrizioneOrigine + "`" + (dopo.ProgettoTia is not null ? $" ({dopo.Cpu} — `{dopo.ProgettoTia}`)" : ""));
        if (progettiDistinti) sb.AppendLine("- **Avvertenza provenienza**: le due fotografie provengono da percorsi progetto TIA distinti (es. copia ufficio vs copia impianto).");
        sb.AppendLine();
        sb.AppendLine("## Riepilogo esecutivo");
        sb.AppendLine();
        sb.AppendLine($"- Oggetti esaminati: **{riepilogo.totaleOggetti}** ({riepilogo.invariati} invariati)");
        sb.AppendLine($"- Modificati nella logica o nei dati: **{riepilogo.cambiatiLogicaODati}**");
        sb.AppendLine($"- Aggiunti: **{riepilogo.aggiunti}** · Rimossi: **{riepilogo.rimossi}**");
        // The summary arrives as dynamic, so the count is cast to int explicitly before the
        // numeric comparison.
        if ((int)riepilogo.blocchiConImpattoInterfacciaDb > 0)
            sb.AppendLine($"- **ATTENZIONE DB ISTANZA**: **{riepilogo.blocchiConImpattoInterfacciaDb}** blocchi hanno cambiato interfaccia (un eventuale caricamento su CPU reinizializza i relativi DB di istanza!).");
        sb.AppendLine();
        if (modificati.Count == 0)
        {
            sb.AppendLine("Nessuna differenza rilevata tra le due versioni analizzate.");
        }
        else
        {
            sb.AppendLine("## Dettaglio modifiche per blocco / tabella");
            sb.AppendLine();
            foreach (var o in modificati)
            {
                // The outcome label is uppercased; a metadata-only block shows as
                // 'SOLO_METADATI_XML'.
                sb.AppendLine($"### `{o.Nome}` ({o.Tipo} · {o.Linguaggio}) — **{o.Esito.ToUpperInvariant()}**");
                if (o.ImpattoIstanzaDb) sb.AppendLine("> **Impatto interfaccia**: modificati parametri/statiche del blocco; verificare valori attuali e ritenzione dei DB di istanza prima di ogni trasferimento.");
                if (o.Dettagli.Count == 0)
                {
                    sb.AppendLine("- Modificati soltanto metadati/attributi XML senza differenze logiche rilevate.");
                }
                else
                {
                    foreach (var d in o.Dettagli)
                    {
                        sb.AppendLine($"- **{d.Posizione}**: {d.Spiegazione}");
                        // The before/after line is written only when at least one value exists; a
                        // missing side is shown as a dash.
                        if (d.Prima is not null || d.Dopo is not null)
                            sb.AppendLine($"  - Prima: `{d.Prima ?? "—"}`  →  Dopo: `{d.Dopo ?? "—"}`");
                    }
                }
                sb.AppendLine();
            }
        }
        sb.AppendLine("---");
        sb.AppendLine("*Verbale generato da Zalvoro su export e sorgenti offline. Non attesta da solo lo stato attualmente in esecuzione nella CPU né sostituisce il collaudo funzionale.*");
        return sb.ToString();
    }

    /// <summary>Differenza rilevante all'interno di un blocco (rete, membro, chiamata, codice).</summary>
    public sealed record ModificaDettaglio(
        string Categoria,
        string Posizione,
        string? Prima,
        string? Dopo,
        string Spiegazione,
        bool ImpattoInterfaccia = false);

    /// <summary>Risultato di confronto di un blocco o di una tabella tag tra le due versioni.</summary>
    public sealed record OggettoConfrontato(
        string Nome,
        string Tipo,
        string Linguaggio,
        string Esito,
        string? Sha256Prima,
        string? Sha256Dopo,
        bool ImpattoIstanzaDb,
        IReadOnlyList<ModificaDettaglio> Dettagli);
}
