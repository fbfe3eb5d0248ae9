/*
 * Cross-checks the I/O addresses found in imported electrical documents against the PLC tag map,
 * the contacts used in exported PLC blocks and, when a TIA session is attached, the hardware
 * channel ranges. ExecuteAsync runs a fixed sequence: it turns document text into VoceSchema rows,
 * indexes tags by address, gathers block contacts and hardware scales, and then compares these per
 * address to produce RepertoAudit findings. NormalizzaIndirizzoFisico is the shared key, so every
 * source is reduced to the same %I/%Q spelling before any lookup. The only output is two report
 * files written under artefatti/audit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;
using Zalvoro.V2.Documenti;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Audit trasversale Schema Elettrico ↔ Software PLC.
///
/// Il tool incrocia ciò che l'elettricista ha messo nella morsettiera/schema con
/// ciò che il programmatore ha dichiarato nel PLC e con ciò che la logica
/// letterale realmente legge/scrive. Le tre fonti sono distinte e nessuna viene
/// appiattita su un'altra: schema estratto dalle Fonti importate, tabella tag
/// PLC, blocchi analizzati da <see cref="AnalisiLogicaPlc"/>. I
/// documenti non-sorgente (PDF/Excel/Office/immagine) sono solo un elenco:
/// questo tool legge i testi già estratti dal documentale.
///
/// Anomalie emesse:
///   • indirizzo nello schema assente dalla tabella PLC;
///   • tag fisico PLC assente negli schemi/liste I/O/uscite;
///   • sigla elettrica (-SQ, -B, -YV, -QM...) discordante col tag;
///   • contatto negato (-|/| o NOT) su consenso con schema NC;
///   • contatto diretto (-| |-) su allarme con schema NC;
///   • scala analogica (4..20 mA, ±10 V, 0..10 V) disallineata.
///
/// Non modifica lo schema/PLC: scrive audit in artefatti/audit.
/// </summary>
public sealed class VerificaSchemaPlcTool : IToolHandler
{
    // `%I124.5`, varianti `IX/IW`, icone E/A del TIA Address Editor.
    private static readonly Regex IndirizzoSchemaRx = new(
        @"(?<![A-Za-z0-9_])(?<addr>%(?:I|Q|E|A)(?:X|[BWD])?\d+(?:\.\d+)?|(?:I|Q|E|A)\d+\.\d+|(?:IW|QW|EW|AW|PEW|PAW|IB|QB|EB|AB|ID|QD|ED|AD)\d+)(?![A-Za-z0-9_])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Only the first match on a line is used, and its "range" group is passed to NormalizzaScala,
    /// so "4 - 20 mA" and "4..20mA" both become "4..20 mA".
    /// </summary>
    private static readonly Regex RangeAnalogicoRx = new(
        @"(?<range>4\s*(?:\.\.|-|÷|to)\s*20\s*mA|0\s*(?:\.\.|-|÷|to)\s*20\s*mA|0\s*(?:\.\.|-|÷|to)\s*10\s*V|(?:\+|-|±|\+/-)\s*10\s*V|-10\s*(?:\.\.|-|÷)\s*\+?10\s*V|PT\s*1000?|Ni\s*1000|Termocoppia|RTD)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// These words are NC hints, and device words such as thermal relay, motor protector and
    /// emergency stop count as hints too. The letter lookarounds stop "NC" from matching inside a
    /// longer word.
    /// </summary>
    private static readonly Regex IndizioNcRx = new(
        @"(?<![A-Za-z])(?:N\.?\s*C\.?|norm(?:almente)?\s+chiuso|chiuso\s+a\s+riposo|contatto\s+chiuso|scatto\s+termico|rel[eè]\s+termico|salvamotore|fungo\s+emergenza|arresto\s+emergenza|extracorsa)(?![A-Za-z])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A line only gets a polarity when exactly one of the NC and NO patterns matches it. A line
    /// that matches both gets none.
    /// </summary>
    private static readonly Regex IndizioNoRx = new(
        @"(?<![A-Za-z])(?:N\.?\s*O\.?|norm(?:almente)?\s+aperto|aperto\s+a\s+riposo|contatto\s+aperto)(?![A-Za-z])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Parole-semaforo del bersaglio logico: un contatto diretto che alimenta un
    // `Allarme`/`Fault` con schema NC è sospetto.
    private static readonly Regex BersaglioAllarmeRx = new(
        @"(?:allarm|alarm|fault|guast|anomali|err|trip|scatt|blocc|emerg|stop|fermo|warn|avvis)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Consensi/abilitazioni/marce: qui è sospetto l'errore opposto, un
    // contatto negato (-|/|) logico su schema NC a riposo.
    private static readonly Regex BersaglioConsensoRx = new(
        @"(?:consens|abilit|enable|marcia|start|avvio|cmd|comand|run|ok|permess|disces|salit|apertura|chiusura|avanti|indietro)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// This store supplies the project's document list and the paged text chunks that the schema
    /// addresses are read from.
    /// </summary>
    private readonly IDocumentStore _documents;
    private readonly IClockSource _clock;
    /// <summary>
    /// This is optional and is only handed to RisolutoreTagPlc.CostruisciMappa as one of the
    /// sources for the tag map.
    /// </summary>
    private readonly Func<string, IReadOnlyList<TagRisoltoPlc>>? _tagModello;
    /// <summary>
    /// This is optional. When it is null, no hardware scales are read and the analog range check
    /// finds nothing to compare.
    /// </summary>
    private readonly IAmbienteTia? _tia;

    /// <summary>
    /// Both optional dependencies may be null. The tool then still runs, using whatever tag sources
    /// and block exports the workspace provides.
    /// </summary>
    public VerificaSchemaPlcTool(
        IDocumentStore documents,
        IClockSource clock,
        Func<string, IReadOnlyList<TagRisoltoPlc>>? tagModello = null,
        IAmbienteTia? tia = null)
    {
        _documents = documents;
        _clock = clock;
        _tagModello = tagModello;
        _tia = tia;
        // The description and the parameter list are what a caller sees. Every parameter is
        // optional, and the defaults are applied inside ExecuteAsync.
        Definition = new ToolDefinition(
            "verifica_schema_plc",
            "Incrocia automaticamente gli schemi elettrici e le liste I/O importati nelle Fonti della commessa (PDF, Excel, Word, CSV) con le tabelle tag PLC, la configurazione canali hardware TIA (se disponibile) e i contatti NO/NC usati nei blocchi KOP/FUP/SCL. Segnala con pagina/riga esatta: indirizzi nello schema assenti nel PLC, tag fisici PLC assenti nello schema, sigle elettriche (-SQ, -QM, -YV, -B...) discordanti, possibili inversioni di polarità NO/NC su sicurezze/termici/consensi e scale analogiche disallineate (es. 4..20 mA vs 0..10 V). Salva sia la vista interattiva in artefatti/audit/*.audit-schema.json sia il rapporto leggibile *.md.",
            EffectClass.LocalWrite,
            new List<ToolParameter>
            {
                new("area_blocchi", "string", "Area in cui leggere i blocchi PLC esportati per la verifica dei contatti NO/NC: lavoro | prove | originali (default lavoro).", false),
                new("sottocartella_blocchi", "string", "Sottocartella relativa dei blocchi PLC (opzionale; se vuota esamina anche l'ultima fotografia TIA in prove/).", false),
                new("manifest_fotografia", "string", "Percorso relativo in prove/ al manifest.json di tia_fotografa_software (opzionale).", false),
                new("filtro_documento", "string", "Filtro facoltativo sul nome del documento/schema da verificare (vuoto = tutti i documenti correnti non-sorgente).", false),
                new("nome_artefatto", "string", "Nome base facoltativo per i file salvati in artefatti/audit/.", false),
            });
    }

    public ToolDefinition Definition { get; }
    /// <summary>
    /// An empty fingerprint is returned for every project and every argument set.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    /// <summary>
    /// One row is created for each address match in one text line, so an address that appears on
    /// several pages produces several rows. These rows are grouped by IndirizzoNormalizzato later.
    /// </summary>
    private sealed record VoceSchema(
        string IndirizzoNormalizzato,
        string IndirizzoOriginale,
        IReadOnlyList<string> Sigle,
        string? PolaritaSchema,    // "NC" | "NO" | null
        string? ScalaAnalogica,    // normalizzata
        string DocumentoId,
        string FileDocumento,
        string Revisione,
        int? Pagina,
        string? Foglio,
        int Riga,
        string EstrattoRiga);

    /// <summary>
    /// Each numbered step below feeds the next one. The schema rows, the tag index, the contacts
    /// grouped by address and the hardware scales are all keyed by the normalized address, and the
    /// comparison loop reads these four maps.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // Cancellation is checked here and again for every batch of chunks and every block file.
        ct.ThrowIfCancellationRequested();
        var filtroDoc = Args.Str(a, "filtro_documento", "").Trim();
        // Only current documents that are not of kind "sorgente" are audited. The filter is a
        // case-insensitive substring match on the file name, and an empty filter keeps them all.
        var docsCorrenti = _documents.ForProject(ctx.Project.ProjectId)
            .Where(d => d.Corrente && d.Kind != "sorgente" &&
                        (filtroDoc.Length == 0 || d.FileName.Contains(filtroDoc, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // The failure message differs depending on whether a filter caused the empty result.
        if (docsCorrenti.Length == 0)
            return ToolResult.Failure(filtroDoc.Length > 0
                ? $"Nessun documento corrente corrisponde al filtro '{filtroDoc}'."
                : "Nessun documento/schema importato nelle Fonti della commessa. Importa prima lo schema elettrico PDF o la lista I/O.");

        // 1) Estrazione dello schema per riga/pagina dai chunk testuali.
        var puntiSchema = new List<VoceSchema>();
        foreach (var documento in docsCorrenti)
        {
            // Chunks are fetched in pages of 25. For example, ChunkCount 60 gives the offsets 0,
            // 25 and 50, and the last request asks for 25 chunks but only 10 remain.
            for (var offset = 0; offset < documento.ChunkCount; offset += 25)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var chunk in _documents.Chunks(ctx.Project.ProjectId, documento.DocumentId, offset, 25))
                {
                    // Line endings are normalized first so that a CRLF text does not leave a
                    // trailing '\r' on every line.
                    var righe = chunk.Text.Replace("\r\n", "\n").Split('\n');
                    for (var i = 0; i < righe.Length; i++)
                    {
                        var raw = righe[i];
                        if (string.IsNullOrWhiteSpace(raw)) continue;

                        // Una tabella I/O a due righe per record (es. riga indirizzo + riga sigla/descrizione)
                        // viene unita con la riga successiva se quest'ultima è breve e senza indirizzi.
                        var occorrenze0 = IndirizzoSchemaRx.Matches(raw);
                        // Lines without any address are skipped, including the continuation lines
                        // that were already appended to the line above them.
                        if (occorrenze0.Count == 0) continue;

                        // The extended line is used only for labels, scale and polarity. The
                        // excerpt and the row number still refer to the line that holds the
                        // address.
                        var rigaEstesa = raw;
                        // The next line is appended only when it has no address of its own and is
                        // shorter than 120 characters. This keeps two address lines from being
                        // merged together.
                        if (i + 1 < righe.Length &&
                            IndirizzoSchemaRx.Matches(righe[i + 1]).Count == 0 &&
                            righe[i + 1].Length < 120)
                            rigaEstesa = raw + " " + righe[i + 1];

                        // Every address on the same line shares these labels, this scale and this
                        // polarity, because they are computed once for the whole line.
                        var sigle = RisolutoreTagPlc.EstraiSigleElettriche(rigaEstesa);
                        var mScala = RangeAnalogicoRx.Match(rigaEstesa);
                        var scala = mScala.Success ? NormalizzaScala(mScala.Groups["range"].Value) : null;
                        var nc = IndizioNcRx.IsMatch(rigaEstesa);
                        var no = IndizioNoRx.IsMatch(rigaEstesa);
                        // For example, "contatto NC salvamotore" gives "NC", while a line that
                        // says both "NC" and "NO" gives null.
                        var polarita = (nc && !no) ? "NC" : (no && !nc) ? "NO" : null;

                        foreach (Match match in occorrenze0)
                        {
                            var addr = match.Groups["addr"].Value;
                            // A match that the normalizer rejects returns "" and is dropped, so
                            // only the canonical %I/%Q forms ever reach the comparison.
                            var norm = NormalizzaIndirizzoFisico(addr);
                            if (norm.Length == 0) continue;
                            var estratto = raw.Trim();
                            // Excerpts longer than 180 characters are cut to 180 characters and
                            // then followed by an ellipsis.
                            if (estratto.Length > 180) estratto = estratto[..180] + "…";
                            // The document row is the chunk's StartLine plus the index of the line
                            // inside the chunk.
                            puntiSchema.Add(new VoceSchema(
                                norm, addr, sigle, polarita, scala,
                                documento.DocumentId, documento.FileName, documento.Revision,
                                chunk.Page, chunk.Sheet, chunk.StartLine + i, estratto));
                        }
                    }
                }
            }
        }

        // 2) Tabella tag PLC (matrice gerarchica o manifest TIA).
        var manifestFoto = Args.StrOrNull(a, "manifest_fotografia");
        // The resulting map is used in two ways: its values give the declared addresses, and its
        // keys are looked up by symbol when block contacts are resolved below.
        var tutti = RisolutoreTagPlc.CostruisciMappa(ctx.Project, _tagModello, _tia, manifestFoto, null);
        // Tags without an address, or with an address the normalizer rejects, are left out.
        // Several tags on the same address stay together in one array, and the first of them is
        // treated as the reference tag.
        var tagPerIndirizzo = tutti.Values
            .Where(t => !string.IsNullOrWhiteSpace(t.Indirizzo))
            .GroupBy(t => NormalizzaIndirizzoFisico(t.Indirizzo!), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Key.Length > 0)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);

        // 3) Analisi logica dei blocchi PLC (contatti NO/NC reali).
        var area = Args.Str(a, "area_blocchi", "lavoro").Trim().ToLowerInvariant();
        // Only these three area names are accepted. Any other value returns a failure before any
        // block is read.
        if (area is not ("lavoro" or "prove" or "originali"))
            return ToolResult.Failure("area_blocchi non valida: usa lavoro, prove oppure originali.");
        var sottocartella = Args.Str(a, "sottocartella_blocchi", "").Trim();
        var contattiBlocchi = new List<ContattoUsatoPlc>();
        // The returned count is the number of files analyzed successfully, not the number of
        // contacts. The contacts themselves are appended to contattiBlocchi.
        var blocchiLetti = RaccogliBlocchiPerAudit(ctx.Project, area, sottocartella, manifestFoto, contattiBlocchi, ct);

        var polaritaLogicaPerIndirizzo = new Dictionary<string, List<ContattoUsatoPlc>>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in contattiBlocchi)
        {
            string? key = null;
            // A leading '#' and surrounding quotes are stripped, so that "#Start" and "\"Start\""
            // are treated the same as Start.
            var clean = c.Simbolo.TrimStart('#').Trim('"');
            // An absolute address is used directly. A symbol is resolved through the tag map's
            // address, and a contact that resolves to neither is ignored.
            if (AnalisiLogicaPlc.EIndirizzoS7Assoluto(clean, out var cfg, out _))
                key = NormalizzaIndirizzoFisico(cfg);
            else if (tutti.TryGetValue(clean, out var col) && !string.IsNullOrWhiteSpace(col.Indirizzo))
                key = NormalizzaIndirizzoFisico(col.Indirizzo!);
            if (key is null || key.Length == 0) continue;
            if (!polaritaLogicaPerIndirizzo.TryGetValue(key, out var lst))
                polaritaLogicaPerIndirizzo[key] = lst = new List<ContattoUsatoPlc>();
            lst.Add(c);
        }

        // 4) Hardware: scale analogiche configurate per indirizzo fisico.
        var canaliHardware = LeggiCanaliHardwareSeDisponibili(ctx.Project, _tia);

        // 5) Incrocio e produzione anomalie.
        var anomalie = new List<RepertoAudit>();
        var allineati = new List<object>();
        // The schema rows are grouped and sorted by address, so the findings from the comparison
        // come out in address order, followed by the tag-only findings from step 6.
        var schemaPerIndirizzo = puntiSchema
            .GroupBy(v => v.IndirizzoNormalizzato, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var gruppo in schemaPerIndirizzo)
        {
            var indirizzo = gruppo.Key;
            // The first occurrence gives the document, page and row that every finding for this
            // address points to.
            var env = gruppo.First();
            // The labels are merged from all occurrences, while the polarity and the scale are
            // each taken from the first occurrence that has one.
            var sigleSchema = gruppo.SelectMany(g => g.Sigle).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var polaritaSchema = gruppo.Select(g => g.PolaritaSchema).FirstOrDefault(p => p is not null);
            var scalaSchema = gruppo.Select(g => g.ScalaAnalogica).FirstOrDefault(s => s is not null);

            tagPerIndirizzo.TryGetValue(indirizzo, out var tagIndirizzo);
            polaritaLogicaPerIndirizzo.TryGetValue(indirizzo, out var usiLogici);
            var primoTag = tagIndirizzo?.FirstOrDefault();

            // A) Indirizzo assente del tutto dal PLC.
            if (tagIndirizzo is null || tagIndirizzo.Length == 0)
            {
                // An address that is missing from the tags but is used by a block contact is not
                // reported here. It continues to the later checks with no reference tag.
                if (usiLogici is null || usiLogici.Count == 0)
                {
                    anomalie.Add(new RepertoAudit(
                        "alta", "indirizzo_assente_nel_plc",
                        indirizzo, null, sigleSchema.FirstOrDefault(),
                        $"Indirizzo {indirizzo} presente nello schema ma assente nel PLC",
                        $"Trovato in '{env.FileDocumento}'{(env.Pagina.HasValue ? $" pag. {env.Pagina}" : "")}{(sigleSchema.Length > 0 ? $" (sigla {string.Join(", ", sigleSchema)})" : "")}, ma non risulta dichiarato nelle tabelle tag né usato nei {blocchiLetti} blocchi PLC esaminati.",
                        env.DocumentoId, env.FileDocumento, env.Pagina, env.Foglio, env.Riga));
                    // This finding already covers the address, so it skips all the later checks
                    // and is also kept out of the aligned list.
                    continue;
                }
            }

            // B) Sigla elettrica discordante.
            var siglaDisallineata = false;
            // The label check needs both a reference tag and at least one label from the schema,
            // so an address with no tag never reaches it.
            if (primoTag is not null && sigleSchema.Length > 0)
            {
                // The labels for the PLC side are taken from the tag's name and comment together.
                // If neither contains a label, no finding is raised.
                var sigleTag = RisolutoreTagPlc.EstraiSigleElettriche(primoTag.Nome + " " + primoTag.Commento);
                if (sigleTag.Count > 0 &&
                    !sigleTag.Any(sp => sigleSchema.Any(ss => NormalizzaSigla(sp) == NormalizzaSigla(ss))))
                {
                    // The address is a mismatch only when no PLC label equals any schema label
                    // after NormalizzaSigla. For example, "-SQ1" and "SQ1" count as equal.
                    siglaDisallineata = true;
                    anomalie.Add(new RepertoAudit(
                        "alta", "sigla_disallineata",
                        indirizzo, primoTag.Nome, string.Join(", ", sigleSchema),
                        $"Sigla elettrica discordante su {indirizzo}: schema {string.Join("/", sigleSchema)} vs PLC {string.Join("/", sigleTag)}",
                        $"Lo schema '{env.FileDocumento}'{(env.Pagina is not null ? $" pag. {env.Pagina}" : "")} associa {indirizzo} a {string.Join(", ", sigleSchema)}, mentre il tag PLC '{primoTag.Nome}' ({primoTag.Commento}) indica {string.Join(", ", sigleTag)}.",
                        env.DocumentoId, env.FileDocumento, env.Pagina, env.Foglio, env.Riga));
                }
            }

            // C) Polarità NO/NC invertita su segnali di sicurezza/termico/consenso.
            if (polaritaSchema == "NC" && usiLogici is not null && usiLogici.Count > 0)
            {
                // A use counts as an enable only if its target text matches the enable words and
                // not the alarm words, and the reverse holds for an alarm. A target that matches
                // both is neither.
                foreach (var uso in usiLogici)
                {
                    var isConsenso = BersaglioConsensoRx.IsMatch(uso.ContestoBersaglio) && !BersaglioAllarmeRx.IsMatch(uso.ContestoBersaglio);
                    var isAllarme = BersaglioAllarmeRx.IsMatch(uso.ContestoBersaglio) && !BersaglioConsensoRx.IsMatch(uso.ContestoBersaglio);
                    if (isConsenso && uso.Negato)
                    {
                        siglaDisallineata = true;
                        anomalie.Add(new RepertoAudit(
                            "alta", "polarita_da_verificare",
                            indirizzo, tagIndirizzo?[0].Nome ?? uso.Simbolo, sigleSchema.FirstOrDefault(),
                            $"Possibile polarità NC invertita su consenso ({indirizzo})",
                            $"Lo schema indica contatto NC (1 quando sano/a riposo), ma '{uso.Blocco}' rete {uso.NumeroRete} usa contatto negato (--|/|-- / NOT) verso '{uso.ContestoBersaglio}'. Verifica che il consenso non sia attivo solo a contatto aperto.",
                            env.DocumentoId, env.FileDocumento, env.Pagina, env.Foglio, env.Riga, uso.Blocco, uso.NumeroRete));
                        // Only the first suspicious use creates a finding, so each address gets at
                        // most one polarity finding.
                        break;
                    }
                    if (isAllarme && !uso.Negato)
                    {
                        siglaDisallineata = true;
                        // An alarm fed by a direct contact is rated "media", while an enable fed
                        // by a negated contact is rated "alta".
                        anomalie.Add(new RepertoAudit(
                            "media", "polarita_da_verificare",
                            indirizzo, tagIndirizzo?[0].Nome ?? uso.Simbolo, sigleSchema.FirstOrDefault(),
                            $"Possibile polarità NC invertita su allarme ({indirizzo})",
                            $"Lo schema indica contatto NC/termico (1 quando sano, 0 quando scatta), ma '{uso.Blocco}' rete {uso.NumeroRete} usa contatto diretto (--| |--) verso '{uso.ContestoBersaglio}'. Verifica che l'allarme non sia alto a macchina sana.",
                            env.DocumentoId, env.FileDocumento, env.Pagina, env.Foglio, env.Riga, uso.Blocco, uso.NumeroRete));
                        break;
                    }
                }
            }

            // D) Scala analogica disallineata.
            if (scalaSchema is not null && canaliHardware.TryGetValue(indirizzo, out var scalaHw) && !ScaleCompatibili(scalaSchema, scalaHw))
            {
                // This check needs a scale from the schema and an entry for this address in the
                // hardware. Without TIA, the hardware map is empty and this check never fires.
                siglaDisallineata = true;
                anomalie.Add(new RepertoAudit(
                    "alta", "scala_analogica_disallineata",
                    indirizzo, tagIndirizzo?[0].Nome, sigleSchema.FirstOrDefault(),
                    $"Scala analogica discordante su {indirizzo}: schema {scalaSchema} vs hardware {scalaHw}",
                    $"Lo schema '{env.FileDocumento}'{(env.Pagina is not null ? $" pag. {env.Pagina}" : "")} dichiara {scalaSchema}, mentre la configurazione hardware riporta '{scalaHw}'.",
                    env.DocumentoId, env.FileDocumento, env.Pagina, env.Foglio, env.Riga));
            }

            // The flag is set by every finding from checks B, C and D. An address goes into the
            // aligned list only when none of them fired.
            if (!siglaDisallineata)
            {
                allineati.Add(new
                {
                    indirizzo,
                    simboloPlc = tagIndirizzo?[0].Nome ?? usiLogici?.FirstOrDefault()?.Simbolo,
                    commentoPlc = tagIndirizzo?[0].Commento,
                    sigleSchema,
                    polaritaSchema,
                    scalaSchema,
                    documento = env.FileDocumento,
                    pagina = env.Pagina,
                    usatoNeiBlocchi = usiLogici?.Select(u => u.Blocco).Distinct().ToArray() ?? Array.Empty<string>()
                });
            }
        }

        // 6) Tag PLC fisici che nessun punto-schema estratto menziona (rischio di
        //    sovrapproduzione in morsettiera — segnalabile come bassa severità).
        var indirizziSchema = schemaPerIndirizzo.Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in tagPerIndirizzo.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            var addr = kv.Key;
            var tags = kv.Value;
            if (addr.StartsWith("%I", StringComparison.OrdinalIgnoreCase) ||
                addr.StartsWith("%Q", StringComparison.OrdinalIgnoreCase))
            {
                if (!indirizziSchema.Contains(addr))
                {
                    // The first tag on the address is the one reported in the finding.
                    var tag = tags[0];
                    anomalie.Add(new RepertoAudit(
                        "bassa", "tag_plc_assente_nello_schema",
                        addr, tag.Nome, null,
                        $"Tag fisico PLC {addr} ('{tag.Nome}') non trovato negli schemi importati",
                        $"Presente in {tag.Fonte} ({tag.Tipo}, '{tag.Commento}'), ma nessun indirizzo {addr} è emerso dal testo estratto dei {docsCorrenti.Length} documenti esaminati (verifica riserve o pagine non testuali).",
                        null, null, null, null, null));
                }
            }
        }

        // 7) Persistenza artefatti e risposta.
        var istante = _clock.Now;
        // The artifact name becomes the file slug, and when no name is given, "audit-schema-plc"
        // is used instead.
        var slug = RisolutoreTagPlc.SlugFile(Args.StrOrNull(a, "nome_artefatto") ?? "audit-schema-plc", "audit-schema-plc");
        var relJson = $"audit/{slug}.audit-schema.json";
        var relMd = $"audit/{slug}.md";
        // Both paths are resolved inside the artefatti area. Since they share the audit folder,
        // creating one directory is enough.
        var fullJson = ctx.Project.Workspace.ResolveInside("artefatti", relJson);
        var fullMd = ctx.Project.Workspace.ResolveInside("artefatti", relMd);
        Directory.CreateDirectory(Path.GetDirectoryName(fullJson)!);

        // The findings are counted per category for the summary, for example
        // {"sigla_disallineata": 2, "tag_plc_assente_nello_schema": 5}.
        var categorie = anomalie.GroupBy(r => r.Categoria).ToDictionary(g => g.Key, g => g.Count());
        // puntiSchemaEstratti counts distinct addresses, not VoceSchema rows, so ten mentions of
        // %I0.0 count as one.
        var payload = new
        {
            formatoZalvoro = "audit-schema/v1",
            generatoIl = istante,
            progetto = ctx.Project.Name,
            revisione = ctx.Project.Revision,
            copertura = new
            {
                documentiEsaminati = docsCorrenti.Select(d => new { d.DocumentId, d.FileName, d.Revision, d.Sha256 }).ToArray(),
                puntiSchemaEstratti = schemaPerIndirizzo.Length,
                tagPlcConIndirizzo = tagPerIndirizzo.Count,
                blocchiPlcAnalizzati = blocchiLetti,
                canaliHardwareLetti = canaliHardware.Count,
            },
            riepilogo = new
            {
                allineati = allineati.Count,
                anomalieTotali = anomalie.Count,
                altaSeverita = anomalie.Count(r => r.Severita == "alta"),
                mediaSeverita = anomalie.Count(r => r.Severita == "media"),
                bassaSeverita = anomalie.Count(r => r.Severita == "bassa"),
                perCategoria = categorie,
            },
            anomalie,
            allineati,
            limiti = "Confronto basato sul testo estraibile dei documenti importati e sugli export/tag offline della commessa. Simboli grafici puri nei PDF non vettoriali/testuali e cablaggi fisici in morsettiera richiedono verifica visiva e strumentale.",
        };
        // Both files are written before the artifacts are built, because the hash and the size are
        // read back from disk.
        await File.WriteAllTextAsync(fullJson, JsonSerializer.Serialize(payload, new JsonSerializerOptions(JsonOpts.Default) { WriteIndented = true }), ct);
        await File.WriteAllTextAsync(fullMd, GeneraMarkdownAudit(ctx.Project, istante, docsCorrenti, schemaPerIndirizzo.Length, tagPerIndirizzo.Count, blocchiLetti, anomalie, allineati.Count), ct);

        // The JSON gets its own artifact id, and that id is also returned to the caller as the
        // main view.
        var jsonArt = new Artifact(
            Guid.NewGuid().ToString("n"), ctx.Project.ProjectId, ctx.TaskId,
            relJson, "json", Fingerprint.Sha256File(fullJson), new FileInfo(fullJson).Length,
            WorkStage.Proposed, $"Audit Schema ↔ PLC ({anomalie.Count} anomalie, {allineati.Count} allineati)", istante);
        var mdArt = new Artifact(
            Guid.NewGuid().ToString("n"), ctx.Project.ProjectId, ctx.TaskId,
            relMd, "report", Fingerprint.Sha256File(fullMd), new FileInfo(fullMd).Length,
            WorkStage.Proposed, "Rapporto Markdown Audit Schema ↔ PLC", istante);

        // Only the first 25 findings go into the reply. The full list is in the saved files.
        return ToolResult.Success(new
        {
            artefattoVista = "artefatti/" + relJson,
            artifactId = jsonArt.ArtifactId,
            artefattoMarkdown = "artefatti/" + relMd,
            payload.copertura,
            payload.riepilogo,
            primeAnomalie = anomalie.Take(25).ToArray(),
            nota = payload.limiti
        }, new Provenance(
            SourceKind.ToolResult,
            $"verifica_schema_plc su {docsCorrenti.Length} documenti e {blocchiLetti} blocchi",
            istante), new[] { jsonArt, mdArt });
    }

    /// <summary>
    /// Raccoglie i contatti NO/NC effettivamente usati dalla logica nelle
    /// cartelle selezionate e nell'ultima fotografia TIA disponibile. I file
    /// sono deduplicati per percorso completo (l'area prove e la fotografia
    /// possono puntare alla stessa cartella esportata).
    /// </summary>
    private static int RaccogliBlocchiPerAudit(
        Project project,
        string area,
        string sottocartella,
        string? manifestFoto,
        List<ContattoUsatoPlc> contattiDestinazione,
        CancellationToken ct)
    {
        // This set collects the full paths of the files analyzed successfully. It removes
        // duplicates across the area folder and the snapshot folder, and its size is the value
        // returned.
        var fileAnalizzati = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void EsaminaCartella(string nomeArea, string dir)
        {
            if (!Directory.Exists(dir)) return;
            var elenco = NavigazioneFile.Scansiona(project.Workspace, nomeArea, dir, ct);
            foreach (var file in elenco.Percorsi)
            {
                ct.ThrowIfCancellationRequested();
                var ext = Path.GetExtension(file).ToLowerInvariant();
                // Only exported logic formats are analyzed, and any other extension is skipped
                // silently.
                if (ext is not (".xml" or ".scl" or ".st" or ".pou" or ".tcpou")) continue;
                // Files larger than 10 MiB are skipped without being counted.
                if (new FileInfo(file).Length > 10L * 1024 * 1024) continue;
                var key = Path.GetFullPath(file);
                if (!fileAnalizzati.Add(key)) continue;
                try
                {
                    var analisi = AnalisiLogicaPlc.AnalizzaFile(file, ct);
                    foreach (var rete in analisi.Reti)
                        contattiDestinazione.AddRange(rete.Contatti);
                }
                catch { fileAnalizzati.Remove(key); }
            }
        }

        var areaSpecifica = project.Workspace.ResolveInside(area, sottocartella);
        EsaminaCartella(area, areaSpecifica);

        // The TIA snapshot is searched when a manifest is given, when no subfolder is given, or
        // when the chosen area gave no analyzable file at all.
        if (fileAnalizzati.Count == 0 || !string.IsNullOrWhiteSpace(manifestFoto) || string.IsNullOrWhiteSpace(sottocartella))
        {
            // Fallback sulla fotografia TIA.
            var manifest = !string.IsNullOrWhiteSpace(manifestFoto)
                ? Path.GetDirectoryName(project.Workspace.ResolveInside("prove", manifestFoto!))
                : (Directory.Exists(Path.Combine(project.Workspace.EvidencePath, "fotografie-tia"))
                    ? Directory.EnumerateFiles(Path.Combine(project.Workspace.EvidencePath, "fotografie-tia"), "manifest.json", SearchOption.AllDirectories)
                        .Select(f => new FileInfo(f)).OrderByDescending(fi => fi.LastWriteTimeUtc).FirstOrDefault()?.DirectoryName
                    : null);
            if (manifest is not null) EsaminaCartella("prove", manifest);
        }
        return fileAnalizzati.Count;
    }

    /// <summary>
    /// Lettura opzionale della configurazione PLC corrente: struttura
    /// {indirizzo_fisico_normalizzato → scala_testuale}. Non fallisce: se
    /// l'ambiente non è attivo o la struttura non è riconosciuta, restituisce
    /// un dizionario vuoto e la verifica analogica viene saltata.
    /// </summary>
    private static Dictionary<string, string> LeggiCanaliHardwareSeDisponibili(Project project, IAmbienteTia? tia)
    {
        // This method never throws. Any failure leaves the map empty, and the scale check then has
        // nothing to compare.
        var destinazione = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (tia is null) return destinazione;
        try
        {
            // Hardware is read only when a session is attached to this project.
            var sessione = tia.Attached(project.ProjectId);
            if (sessione is null) return destinazione;
            var riepilogo = tia.Hardware(project.ProjectId, "", 0, 200);
            EstraiCanaliDaJson(riepilogo, destinazione);
        }
        catch { }
        return destinazione;
    }

    /// <summary>
    /// The walk is recursive over the whole JSON tree. Any object that has both an address-like
    /// property and a range-like property, each holding a string, adds one entry.
    /// </summary>
    private static void EstraiCanaliDaJson(JsonElement el, Dictionary<string, string> destinazione)
    {
        if (el.ValueKind == JsonValueKind.Object)
        {
            string? indirizzo = null, range = null;
            foreach (var p in el.EnumerateObject())
            {
                // Property names are matched by substring, so names such as "indirizzoIngresso" or
                // "startAddress" qualify too. A later matching property replaces an earlier one.
                if (p.Name.Contains("indirizz", StringComparison.OrdinalIgnoreCase) ||
                    p.Name.Contains("address", StringComparison.OrdinalIgnoreCase))
                    indirizzo = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : null;
                if (p.Name.Contains("range", StringComparison.OrdinalIgnoreCase) ||
                    p.Name.Contains("tipoMisura", StringComparison.OrdinalIgnoreCase) ||
                    p.Name.Contains("measurement", StringComparison.OrdinalIgnoreCase))
                    range = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : null;
                // Nested values are walked before the entry of the enclosing object is recorded.
                // When two objects share an address, the one visited last wins.
                EstraiCanaliDaJson(p.Value, destinazione);
            }
            if (!string.IsNullOrWhiteSpace(indirizzo) && !string.IsNullOrWhiteSpace(range))
            {
                // For example, {"indirizzo":"IW64","range":"4-20 mA"} is stored as "%IW64" mapped
                // to "4..20 mA".
                var norm = NormalizzaIndirizzoFisico(indirizzo!);
                if (norm.Length > 0)
                    destinazione[norm] = NormalizzaScala(range!);
            }
        }
        else if (el.ValueKind == JsonValueKind.Array)
            foreach (var item in el.EnumerateArray()) EstraiCanaliDaJson(item, destinazione);
    }

    // ── Normalizzatori ──────────────────────────────────────────────

    public static string NormalizzaIndirizzoFisico(string raw)
    {
        // The input is uppercased and any '%' is dropped first, so "%ix10.3", "IX10.3" and
        // "ix10.3" all start the same path.
        var p = raw.Trim().TrimStart('%').ToUpperInvariant();
        // Periferica diretta S7:  PEW124 = IW124, PAW124 = QW124.
        if (p.StartsWith("PEW", StringComparison.Ordinal)) p = "IW" + p[3..];
        else if (p.StartsWith("PAW", StringComparison.Ordinal)) p = "QW" + p[3..];
        // Icona E/A del TIA Address Editor: EW/AW, EX/AX, E10.3/A10.3.
        else if (p.StartsWith('E') && p.Length > 1 && (char.IsDigit(p[1]) || p[1] is 'B' or 'W' or 'D' or 'X'))
            p = "I" + (p[1] == 'X' ? p[2..] : p[1..]);
        else if (p.StartsWith('A') && p.Length > 1 && (char.IsDigit(p[1]) || p[1] is 'B' or 'W' or 'D' or 'X'))
            p = "Q" + (p[1] == 'X' ? p[2..] : p[1..]);
        // Bit string compatte con byte a più cifre: IX10.3 → I10.3.
        else if (p.StartsWith("IX", StringComparison.Ordinal) || p.StartsWith("QX", StringComparison.Ordinal))
        {
            // For example, "IX10.3" becomes "I10.3", and the regex below then returns "%I10.3".
            // Similarly, "PEW124" becomes "%IW124" and "EX10.3" becomes "%I10.3".
            if (p.Length > 2 && char.IsDigit(p[2]))
                p = p[..1] + p[2..];
        }
        // Only an I/Q bit address with a byte and a bit, or an I/Q address with a B, W or D width
        // and a number, is accepted. Anything else, such as "IW" without a number, returns "".
        if (Regex.IsMatch(p, @"^(?:I|Q)(?:[BWD]\d+|\d+\.\d+)$"))
            return "%" + p;
        return "";
    }

    /// <summary>
    /// Leading '-' and '+' are removed before comparing, so "-SQ1", "+SQ1" and "sq1" all become
    /// "SQ1".
    /// </summary>
    private static string NormalizzaSigla(string s)
        => s.Trim().TrimStart('-', '+').ToUpperInvariant();

    private static string NormalizzaScala(string raw)
    {
        // Spaces are removed before testing, so "4 - 20 mA" becomes "4-20MA" and maps to "4..20
        // mA".
        var upper = raw.ToUpperInvariant().Replace(" ", "");
        if (upper.Contains("4..20MA") || upper.Contains("4-20MA") || upper.Contains("4÷20MA") || upper.Contains("4TO20MA"))
            return "4..20 mA";
        if (upper.Contains("0..20MA") || upper.Contains("0-20MA") || upper.Contains("0÷20MA") || upper.Contains("0TO20MA"))
            return "0..20 mA";
        if (Regex.IsMatch(upper, @"(?<!\d)-10") || upper.Contains("±10") || upper.Contains("+/-10"))
            return "±10 V";
        if (upper.Contains("0..10V") || upper.Contains("0-10V") || upper.Contains("0÷10V") || upper.Contains("0TO10V"))
            return "0..10 V";
        // PT1000 is tested before PT100 because "PT1000" also contains "PT100".
        if (upper.Contains("PT1000")) return "PT1000";
        if (upper.Contains("PT100")) return "PT100";
        // Unrecognized text, such as "Termocoppia", is kept trimmed as it was written.
        return raw.Trim();
    }

    /// <summary>
    /// Both sides are normalized again. The canonical forms map back to themselves, so a hardware
    /// value that is already normalized does not change.
    /// </summary>
    private static bool ScaleCompatibili(string a, string b)
        => string.Equals(NormalizzaScala(a), NormalizzaScala(b), StringComparison.OrdinalIgnoreCase);

    // ── Rapporto ────────────────────────────────────────────────────

    private static string GeneraMarkdownAudit(
        Project p, DateTimeOffset istante,
        IReadOnlyList<PlantDocument> docs,
        int puntiSchema, int tagPlc, int blocchi,
        IReadOnlyList<RepertoAudit> anomalie, int allineati)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# Audit Schema Elettrico ↔ Software PLC — {p.Name}");
        sb.AppendLine();
        sb.AppendLine($"- **Commessa**: {p.Name} ({p.Customer}, rev. {p.Revision})");
        sb.AppendLine($"- **Data verifica**: {istante:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"- **Documenti esaminati**: {string.Join(", ", docs.Select(d => d.FileName + " (rev. " + d.Revision + ")"))}");
        sb.AppendLine($"- **Copertura**: {puntiSchema} indirizzi estratti dallo schema · {tagPlc} tag PLC indirizzati · {blocchi} blocchi analizzati");
        sb.AppendLine($"- **Esito**: **{anomalie.Count} anomalie da verificare** · **{allineati} segnali allineati**");
        sb.AppendLine();
        if (anomalie.Count == 0)
        {
            sb.AppendLine("Nessuna discrepanza rilevata sul perimetro testuale estratto.");
        }
        else
        {
            sb.AppendLine("## Discrepanze e punti da verificare");
            sb.AppendLine();
            sb.AppendLine("| Severità | Indirizzo | Sigla Schema | Tag PLC | Riferimento | Descrizione |");
            sb.AppendLine("|---|---|---|---|---|---|");
            foreach (var f in anomalie)
            {
                string fonte;
                // The reference column shows the page when there is one and otherwise the document
                // row. When there is no document, it shows the PLC block, or the tag table for
                // tag-only findings.
                if (f.FileDocumento is not null)
                    fonte = f.FileDocumento + (f.Pagina is not null ? $" p.{f.Pagina}" : $" r.{f.RigaDocumento}");
                else
                    fonte = f.BloccoPlc ?? "Tabella tag PLC";
                // Pipes in the detail text are replaced by "/" so that they do not split the
                // Markdown table cell.
                sb.AppendLine($"| {f.Severita.ToUpperInvariant()} | `{f.Indirizzo}` | {f.SiglaSchema ?? "—"} | `{f.SimboloPlc ?? "—"}` | {fonte} | {f.Dettaglio.Replace("|", "/")} |");
            }
        }
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine("*Nota: verifica automatica su testo estratto e sorgenti offline; non sostituisce la battitura dei fili in morsettiera né il collaudo funzionale delle sicurezze.*");
        return sb.ToString();
    }

    /// <summary>Anomalia persistibile in <c>artefatti/audit/*.audit-schema.json</c>.</summary>
    private sealed record RepertoAudit(
        string Severita,
        string Categoria,
        string Indirizzo,
        string? SimboloPlc,
        string? SiglaSchema,
        string Titolo,
        string Dettaglio,
        string? DocumentoId,
        string? FileDocumento,
        int? Pagina,
        string? Foglio,
        int? RigaDocumento,
        string? BloccoPlc = null,
        int? RetePlc = null);
}
