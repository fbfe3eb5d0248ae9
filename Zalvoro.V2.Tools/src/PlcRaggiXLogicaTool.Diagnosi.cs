/*
 * Diagnoses a PLC logic block, either statically from its source or live against a running
 * controller. The block file is parsed into chains for the requested coil, and each chain is
 * evaluated twice. The first pass has no samples and only resolves symbols to addresses, so the
 * tool knows which operands to read. When both a configuration and a reader factory are given,
 * those operands are read in one batch. The second pass then evaluates the chains with those
 * samples and a cached lookup into PDF schematics. The result goes to a JSON file under
 * artefatti/diagnosi and is returned as an artifact, with a shorter summary.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tools;

public sealed partial class PlcRaggiXLogicaTool
{
    /// <summary>
    /// Il cuore comune della diagnosi dal vivo (plc_raggi_x_logica) e dell'analisi statica
    /// (analizza_catena_logica): estrae dal blocco le catene della bobina richiesta, risolve i
    /// simboli con la mappa dei tag, e solo con configurazione e lettore legge in un unico giro
    /// gli operandi risolti. L'albero valutato, le cause bloccanti, gli operandi non osservabili
    /// e i riferimenti agli schemi PDF importati finiscono in artefatti/diagnosi/*.diagnosi-plc.json.
    /// </summary>
    public static async Task<ToolResult> EseguiDiagnosiAsync(
        ToolExecutionContext ctx,
        JsonElement a,
        ConfigurazionePlc? cfg,
        Func<string, ConfigurazionePlc, IPlcReader?>? apri,
        IDocumentStore documents,
        IClockSource clock,
        Func<string, IReadOnlyList<TagRisoltoPlc>>? tagModello,
        IAmbienteTia? tia,
        CancellationToken ct)
    {
        try
        {
            var progetto = ctx.Project;
            // The area defaults to lavoro, and only lavoro, prove or originali are accepted.
            string area = Args.Str(a, "area", "lavoro");
            if (area is not ("lavoro" or "prove" or "originali"))
                return ToolResult.Failure("area: lavoro, prove oppure originali.");
            string rel = Args.Str(a, "percorso_blocco");
            string file = progetto.Workspace.ResolveInside(area, rel);
            if (!File.Exists(file)) return ToolResult.Failure($"Blocco non presente: {area}/{rel}");
            NavigazioneFile.VerificaFile(progetto.Workspace, area, file);
            // A network number of 0 means every network in the block.
            int rete = Args.Int(a, "numero_rete", 0);
            if (rete < 0) return ToolResult.Failure("numero_rete deve essere almeno 1.");
            // Spaces and surrounding double quotes are stripped. Matching below also ignores a
            // leading '#' and letter case.
            string bersaglio = Args.Str(a, "bersaglio", "").Trim().Trim('"');

            var blocco = AnalisiLogicaPlc.AnalizzaFile(file, ct);
            var reti = blocco.Reti.Where(r => rete == 0 || r.Numero == rete).ToList();
            var tutte = reti.SelectMany(r => r.Catene).ToList();
            // With no target, a chosen network yields all of its chains, while rete 0 yields only
            // the block's first chain. With a target, a chain matches when its coil name equals
            // the target or its network title contains it.
            var catene = bersaglio.Length == 0
                ? (rete > 0 ? tutte : tutte.Take(1).ToList())
                : tutte.Where(c => string.Equals(c.Bersaglio.Trim().Trim('"').TrimStart('#'), bersaglio.TrimStart('#'), StringComparison.OrdinalIgnoreCase)
                                   || c.TitoloRete.Contains(bersaglio, StringComparison.OrdinalIgnoreCase)).ToList();
            // The failure message lists up to 30 distinct targets from the whole block, not only
            // from the chosen network.
            if (catene.Count == 0)
                return ToolResult.Failure($"Nessuna catena per «{bersaglio}» nel blocco {blocco.Nome}" + (rete > 0 ? $", rete {rete}" : "") +
                    ". Bersagli presenti: " + string.Join(", ", blocco.Reti.SelectMany(r => r.Catene).Select(c => $"{c.Bersaglio} (rete {c.NumeroRete})").Distinct().Take(30)) + ".");

            // An explicit address map is used only when the arguments are an object and
            // mappa_indirizzi is itself a JSON object.
            JsonElement? mappaEsplicita = a.ValueKind == JsonValueKind.Object && a.TryGetProperty("mappa_indirizzi", out var m) && m.ValueKind == JsonValueKind.Object ? m : null;
            var mappa = RisolutoreTagPlc.CostruisciMappa(progetto, tagModello, tia, Args.StrOrNull(a, "manifest_fotografia"), mappaEsplicita);
            string? protocollo = cfg?.Protocollo;
            var adesso = clock.Now;
            // Freshness is at least one second and defaults to 5 seconds when there is no
            // configuration or no setting.
            var freschezza = TimeSpan.FromSeconds(Math.Max(1, cfg?.FreschezzaSecondi ?? 5));

            // Primo passo senza campioni: risolve gli indirizzi, cosi' si sa che cosa leggere.
            var risolte = catene.Select(c => AnalisiLogicaPlc.ValutaAlbero(c.Radice, mappa, null, null, freschezza, adesso, protocollo)).ToList();

            Dictionary<string, PlcSample>? campioni = null;
            string? erroreLettura = null;
            int operandiLetti = 0;
            if (cfg is not null && apri is not null)
            {
                // Operands are keyed by address without regard to case, so an address that appears
                // in several chains is read only once.
                var operandi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in risolte) AnalisiLogicaPlc.RaccogliOperandi(r, operandi, protocollo);
                // Addresses whose type IndirizziPlc cannot determine are dropped from the read
                // list and are never sampled.
                var voci = operandi.Select(o => (Indirizzo: o.Key, Tipo: IndirizziPlc.Tipo(o.Value))).Where(o => o.Tipo is not null)
                    .Select(o => (o.Indirizzo, o.Tipo!.Value)).ToList();
                // The sample dictionary exists as soon as a read is attempted, even if connecting
                // fails. That is what makes the run count as live further down.
                campioni = new Dictionary<string, PlcSample>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using var lettore = apri(progetto.ProjectId, cfg);
                    if (lettore is null) erroreLettura = "Nessun lettore per il protocollo configurato.";
                    else if (!await lettore.ConnectAsync(ct)) erroreLettura = "Collegamento al PLC non riuscito.";
                    else if (voci.Count > 0)
                    {
                        var letti = await lettore.ReadManyAsync(voci, ct);
                        // Results are paired with requests by position. If fewer values come back,
                        // only the first ones are stored, and operandiLetti reports the count
                        // actually returned.
                        for (int i = 0; i < letti.Count && i < voci.Count; i++) campioni[voci[i].Indirizzo] = letti[i];
                        operandiLetti = letti.Count;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { erroreLettura = ex.GetBaseException().Message; }
                // The time is taken again after reading, so sample age in the second pass is
                // measured from the moment the read finished.
                adesso = clock.Now;
            }

            // The cache is keyed by symbol plus address, so repeated operands hit the document
            // store only once.
            var cacheSchema = new Dictionary<string, IReadOnlyList<RiferimentoSchemaPdf>>(StringComparer.OrdinalIgnoreCase);
            IReadOnlyList<RiferimentoSchemaPdf> CercaSchema(string simbolo, string? indirizzo)
            {
                var chiave = simbolo + "|" + indirizzo;
                if (cacheSchema.TryGetValue(chiave, out var noto)) return noto;
                // The lookup terms are the symbol without a leading '#' and quotes, plus the
                // address. Terms shorter than two characters, including a null address, are
                // discarded.
                var termini = new[] { simbolo.TrimStart('#').Trim('"'), indirizzo ?? "" }.Where(t => t.Length > 1).Distinct().ToList();
                var trovati = new List<RiferimentoSchemaPdf>();
                // Each term fetches at most 5 hits. A hit is kept only if it is a PDF whose
                // excerpt really contains the term and if its document and page are not already
                // listed.
                foreach (var termine in termini)
                    foreach (var h in documents.Search(progetto.ProjectId, termine, 5))
                        if (h.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && h.Excerpt.Contains(termine, StringComparison.OrdinalIgnoreCase)
                            && !trovati.Any(t => t.DocumentoId == h.DocumentId && t.Pagina == h.Pagina))
                            trovati.Add(new RiferimentoSchemaPdf(h.DocumentId, h.FileName, h.Revisione, h.Pagina, h.Foglio,
                                $"{h.StartLine}-{h.EndLine}", termine, h.Excerpt.Length > 300 ? h.Excerpt[..300] + " …" : h.Excerpt));
                // At most 5 references are kept per key. Each excerpt is cut to 300 characters
                // plus an ellipsis.
                return cacheSchema[chiave] = trovati.Take(5).ToList();
            }

            // This is the second evaluation. It has samples (null in static mode) and the
            // schematic lookup, so leaves can carry live values and drawing references.
            var valutate = catene.Select(c => (Catena: c, Radice: AnalisiLogicaPlc.ValutaAlbero(c.Radice, mappa, campioni, CercaSchema, freschezza, adesso, protocollo))).ToList();
            var esiti = valutate.Select(v =>
            {
                var cause = new List<NodoLogicoPlc>();
                var nonOsservabili = new List<NodoLogicoPlc>();
                // Fills two lists from the evaluated tree: leaves that block the coil, and leaves
                // that cannot be observed.
                AnalisiLogicaPlc.RaccogliFoglieCritiche(v.Radice, cause, nonOsservabili);
                return new
                {
                    rete = v.Catena.NumeroRete, titolo = v.Catena.TitoloRete, bersaglio = v.Catena.Bersaglio, tipoUscita = v.Catena.TipoUscita,
                    riga = v.Catena.RigaSorgente, stato = v.Radice.StatoLogico, espressione = AnalisiLogicaPlc.SintetizzaEspressione(v.Radice),
                    cause = cause.Select(c => new { c.Simbolo, c.IndirizzoRisolto, c.ValoreLive, c.QualitaLive, spiegazione = SpiegaBloccoFoglia(c), schemi = c.RiferimentiSchema }).ToList(),
                    nonOsservabili = nonOsservabili.Select(n => new { n.Simbolo, n.IndirizzoRisolto, nota = n.NotaOsservabilita ?? "operando senza indirizzo runtime o senza campione buono" }).ToList(),
                    albero = v.Radice
                };
            }).ToList();

            bool live = campioni is not null;
            // Each run of characters outside letters, digits, '_' and '-' becomes one '-', and
            // dashes are trimmed from the ends. For example, "FB 10/Motore" becomes
            // "FB-10-Motore".
            string nome = Regex.Replace(Args.Str(a, "nome_artefatto", ""), @"[^A-Za-z0-9_\-]+", "-").Trim('-');
            // With no usable name, the block name plus a timestamp is used, for example
            // "Motore-20240101-120000".
            if (nome.Length == 0) nome = Regex.Replace(blocco.Nome, @"[^A-Za-z0-9_\-]+", "-").Trim('-') + "-" + adesso.ToString("yyyyMMdd-HHmmss");
            // Names are capped at 60 characters before the path is built.
            if (nome.Length > 60) nome = nome[..60];
            string relArt = $"diagnosi/{nome}.diagnosi-plc.json";
            string fullArt = progetto.Workspace.ResolveInside("artefatti", relArt);
            // On a name clash, 8 hex characters from a new GUID are appended. This is checked only
            // once.
            if (File.Exists(fullArt)) { relArt = $"diagnosi/{nome}-{Guid.NewGuid().ToString("N")[..8]}.diagnosi-plc.json"; fullArt = progetto.Workspace.ResolveInside("artefatti", relArt); }
            Directory.CreateDirectory(Path.GetDirectoryName(fullArt)!);
            var payload = new
            {
                formato = 1, tipo = live ? "diagnosi_live" : "analisi_statica", blocco = blocco.Nome, classe = blocco.Classe, linguaggio = blocco.Linguaggio,
                sorgente = area + "/" + rel, sha256Sorgente = ContrattoDatiTia.HashFile(file), istante = adesso,
                protocollo, operandiLetti, erroreLettura, catene = esiti,
                limiti = live
                    ? "Lettura in sola lettura in un unico giro: gli operandi senza indirizzo o con campione non buono restano non osservabili, mai presunti."
                    : "Analisi statica: nessun valore letto dal PLC, nessuno stato di campo dedotto."
            };
            // The file is written as UTF-8 without a byte order mark.
            await File.WriteAllTextAsync(fullArt, JsonSerializer.Serialize(payload, JsonOpts.Default), new UTF8Encoding(false), ct);
            // The artifact's hash and size come from the file just written, and it is registered
            // at the Proposed stage.
            var artefatto = new Artifact(Guid.NewGuid().ToString("n"), progetto.ProjectId, ctx.TaskId, relArt, "diagnosi-plc",
                ContrattoDatiTia.HashFile(fullArt), new FileInfo(fullArt).Length, WorkStage.Proposed,
                $"{(live ? "Diagnosi live" : "Analisi statica")} {blocco.Nome}: {esiti.Count} catene", adesso);

            // The reply carries only a summary: the explanation of each cause and a count of
            // unobservable operands. The full tree stays in the artifact. Provenance is a live
            // sample, with Bad quality when reading failed, or else the source file with its hash.
            return ToolResult.Success(new
            {
                artefatto = "artefatti/" + relArt, blocco = blocco.Nome, live, operandiLetti, erroreLettura,
                catene = esiti.Select(e => new { e.rete, e.bersaglio, e.stato, e.espressione, cause = e.cause.Select(c => c.spiegazione), nonOsservabili = e.nonOsservabili.Count }),
                nota = payload.limiti
            }, live
                ? new Provenance(SourceKind.LiveSample, $"{protocollo} {cfg!.Host}: operandi di {blocco.Nome}", adesso, Quality: erroreLettura is null ? SampleQuality.Good : SampleQuality.Bad, MaxAge: freschezza, Note: erroreLettura)
                : new Provenance(SourceKind.SourceCode, area + "/" + rel, adesso, Sha256: payload.sha256Sorgente),
            new[] { artefatto });
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or System.Xml.XmlException or JsonException)
        { return ToolResult.Failure(ex.Message); }
    }
}
