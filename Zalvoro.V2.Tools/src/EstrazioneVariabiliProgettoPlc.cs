/*
 * Builds one catalog of PLC variables for a project. All sources write raw candidates into a
 * single shared list and record DB-name-to-number pairs in a single shared map. CostruisciAsync
 * calls the sources in a fixed order: the attached engineering tool, the newest saved snapshot
 * manifest, an optional tag-model delegate, an optional simulator bridge, and finally workspace
 * and linked-folder files. The files are read twice: the first pass only collects UDT layouts and
 * DB numbers, and the second pass runs one extractor per format. Data-block members get byte and
 * bit offsets from a cursor that packs them in standard (non-optimized) layout. ConsolidaERisolvi
 * then turns symbolic members into absolute addresses, resolves symbols against entries that carry
 * direct addresses, drops duplicates by category priority, and groups the survivors for display.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Costruisce il catalogo delle variabili PLC di un progetto: candidati da TIA Portal (live), fotografie TIA,
/// modello commessa, PLCSIM Advanced e file sorgente del workspace vengono fusi, deduplicati e risolti
/// in indirizzi assoluti prima di essere raggruppati per la UI.
/// </summary>
public static class EstrazioneVariabiliProgettoPlc
{
    // ════════════════════════════════════════════════════════════════════════
    // ██ COSTANTI DI CONFIGURAZIONE
    // ════════════════════════════════════════════════════════════════════════

    public const int MassimoVariabiliCatalogo = 25000;
    /// <summary>
    /// Caps the linked-folder walk at this many files. The spreadsheet reader also uses it as the
    /// maximum number of rows kept per sheet.
    /// </summary>
    public const int MassimoFileEsterniScansionati = 6000;
    /// <summary>
    /// Only this many leading elements of each data-block array become candidates. The remaining
    /// elements still move the offset cursor, so members after a long array keep their correct
    /// offsets.
    /// </summary>
    public const int MassimoElementiArrayEspansi = 64;

    /// <summary>
    /// Directory names skipped only by ScansionaCartellaCollegataSicura when it walks the linked
    /// folder. The workspace roots are walked by NavigazioneFile.Scansiona, which does not consult
    /// this set.
    /// </summary>
    private static readonly HashSet<string> CartelleEscluse = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git",".svn",".vs",".vscode",".idea","node_modules","bin","obj","packages",
        "__pycache__","apps","runtimes","publish","release","payload","motore-cache",
        "Vci","XRef","IM","System","AdditionalFiles","Logs","evidence","test-results",
        "$RECYCLE.BIN","System Volume Information",".zalvoro-monitor","registrazioni",
    };

    /// <summary>
    /// Extensions a file must have to be queued. .udt files are queued and read in the first pass
    /// for type layouts, but the second-pass switch has no case for them, so they never emit
    /// candidates themselves.
    /// </summary>
    private static readonly HashSet<string> EstensioniSorgenti = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xml",".scl",".db",".udt",".awl",".st",".pou",".tcpou",".tcdut",".tcgvl",
        ".l5x",".xst",".xsy",".aml",".sdf",".asc",".xlsx",".xlsm",".csv",".tsv",".md",".json"
    };

    /// <summary>
    /// Progetti TIA (anche archiviati): vengono solo elencati, non analizzati.
    /// </summary>
    private static readonly HashSet<string> EstensioniProgettiTia = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ap15",".ap15_1",".ap16",".ap17",".ap18",".ap19",".ap20",
        ".zap15",".zap15_1",".zap16",".zap17",".zap18",".zap19",".zap20"
    };

    // ════════════════════════════════════════════════════════════════════════
    // ██ REGEX E STATO STATICO
    // ════════════════════════════════════════════════════════════════════════

    private static readonly Regex ModbusNumericoRx = new(
        @"^(?:[0134]\d{4,5}(?:\.(?:1[0-5]|[0-9]))?|(?:HR|IR|CO|DI)\d+(?:\.(?:1[0-5]|[0-9]))?)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>Notazione Schneider topologica (`%MW100`, `%IW0.0`).</summary>
    private static readonly Regex SchneiderTopoRx = new(
        @"^%(?:M|MW|MD|MF|I|IW|Q|QW)\d+(?:\.\d+)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Finds absolute addresses inside free text, with or without a leading %. It accepts DB forms
    /// (DBn.DBXb.bit, DBn.DBBn/DBWn/DBDn) and area forms (letter plus X b.bit, B/W/D n, or a bare
    /// b.bit). The lookarounds reject matches glued to identifier characters, so "M10.3" matches
    /// but "XM10.3" and "M10.3a" do not.
    /// </summary>
    private static readonly Regex IndirizzoS7NelTestoRx = new(
        @"(?<![A-Za-z0-9_])%?(?:DB\d+\.DB(?:X\d+\.[0-7]|[BWD]\d+)|(?:I|Q|M|E|A|PI|PQ|PE|PA)(?:X\d+\.[0-7]|[BWD]\d+|\d+\.[0-7]))(?![A-Za-z0-9_])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a quoted DB name that starts with DB_ or ends with _DB, followed by one or more
    /// dotted segments, each with an optional [n] index. Every segment is kept in the Captures of
    /// "seg". Example: "DB_Pump"."Motor".Speed[2] gives db=DB_Pump and segments Motor, Speed.
    /// </summary>
    private static readonly Regex AccessoDbSclRx = new("\"(?<db>DB_[A-Za-z0-9_]+|[A-Za-z0-9_]+_DB)\"(?:\\.\"?(?<seg>[A-Za-z0-9_]+)\"?(?:\\[(?<idx>\\d+)\\])?)+", RegexOptions.Compiled);
    /// <summary>
    /// Matches "Name" := expression; where the quoted left side starts with a letter and is at
    /// least three characters long. The right side runs up to the first semicolon.
    /// </summary>
    private static readonly Regex AssegnazioneQuotataSclRx = new("\"(?<lhs>[A-Za-z][A-Za-z0-9_]{2,})\"\\s*:=\\s*(?<rhs>[^;]+);", RegexOptions.Compiled);
    /// <summary>
    /// Matches a quoted operand that is read on the right of an assignment, optionally negated, as
    /// in := NOT "Pump_Run";. The tag must be at least four characters long.
    /// </summary>
    private static readonly Regex LetturaQuotataBoolSclRx = new(":=\\s*(?:NOT\\s+)?\"(?<tag>[A-Za-z][A-Za-z0-9_]{3,})\"\\s*;", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures DB number hints in prose in two shapes. The first is the number before the name,
    /// with optional separators or quotes: "DB12 = DB_Tank" or "DB12 - \"DB_Tank\"". The second is
    /// the name followed by the number in brackets: "\"DB_Tank\" (DB12)". Both yield DB_Tank -&gt;
    /// 12.
    /// </summary>
    private static readonly Regex HintNumeroDbTestoRx = new(@"\bDB(?<num>\d{1,5})\s*(?:[:=\-–—(]+\s*)?""?(?<nome>DB_[A-Za-z0-9_]+)""?|""(?<nome2>DB_[A-Za-z0-9_]+)""\s*\(\s*DB(?<num2>\d{1,5})\s*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <remarks>
    /// Costruisce il catalogo completo delle variabili per il progetto corrente combinando tutte le fonti
    /// disponibili (TIA live, PLCSIM Advanced, archivi sorgente, modelli). Le uniche attese asincrone sono
    /// le richieste a PLCSIM e la lettura dei file Markdown per i numeri DB.
    /// </remarks>
    public static async Task<CatalogoVariabiliProgetto> CostruisciAsync(
        Project project,
        ConfigurazionePlc cfg,
        Func<string, IReadOnlyList<TagRisoltoPlc>>? tagModello,
        IAmbienteTia? tia,
        IPontePlcsim? pontePlcsim,
        string? bersaglioSelezionato,
        string? cartellaCommessaEsterna,
        IReadOnlyDictionary<string, int>? mappaNumeriDbUtente,
        CancellationToken ct)
    {
        // Times the whole build. The elapsed milliseconds are returned in the catalog.
        var sw = Stopwatch.StartNew();
        // Receives raw candidates from every source, duplicates included. Nothing is merged until
        // ConsolidaERisolvi, so the order in which sources append decides which entry wins ties
        // later.
        var candidati = new List<CandidatoGrezzo>(2048);
        // Shared DB number map, keyed by names with quotes stripped and compared
        // case-insensitively. User entries are written first. The attached tool, XML block
        // attributes and SCL header handling assign with the indexer and can replace them. Text
        // hints use TryAdd and only fill names still missing.
        var mappaDbNumeri = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (mappaNumeriDbUtente is not null)
            foreach (var kv in mappaNumeriDbUtente)
            {
                var simbolo = PulisciNomeSimbolo(kv.Key);
                // User entries with an empty name or a number of zero or less are ignored.
                // Example: key "\"DB_Tank\"" with value 12 is stored as DB_Tank -> 12.
                if (simbolo.Length > 0 && kv.Value > 0) mappaDbNumeri[simbolo] = kv.Value;
            }
        // Filled only during the first file pass. A data block read in the second pass can
        // therefore expand a member typed with a UDT declared in any file, whatever the file
        // order.
        var udtMap = new Dictionary<string, IReadOnlyList<CampoStrutturaDb>>(StringComparer.OrdinalIgnoreCase);

        // ── Fonte 1: TIA Portal attached (live) ────
        var progettiTia = new List<string>();
        // Receives the attached session flagged true, or, when nothing is attached, every detected
        // session with a project path, flagged false.
        var sessioniRilevate = new List<SessioneTiaRilevataPlc>();
        EstraiDaTia(project, tia, candidati, mappaDbNumeri, sessioniRilevate);

        // Fotografie TIA salvate tra le prove della commessa
        EstraiDaFotografieProve(project, candidati, mappaDbNumeri);

        // ── Fonte 2: tag-modello commessa ────
        if (tagModello is not null)
        {
            // If the delegate throws partway through, candidates already added stay in the list
            // and the remaining entries are lost.
            try
            {
                foreach (var t in tagModello(project.ProjectId))
                {
                    // Entries with neither a name nor an address carry nothing to catalog.
                    if (string.IsNullOrWhiteSpace(t.Nome) && string.IsNullOrWhiteSpace(t.Indirizzo)) continue;
                    var addr = RisolutoreTagPlc.NormalizzaIndirizzoTag(t.Indirizzo ?? "");
                    // When the name is empty, the normalized address becomes the symbol. When the
                    // address normalizes to empty, the name becomes the address, so the entry is
                    // later treated as symbolic and looked up in the symbol table.
                    candidati.Add(new CandidatoGrezzo
                    {
                        Simbolo = string.IsNullOrWhiteSpace(t.Nome)? addr : t.Nome.Trim(),
                        Indirizzo = addr.Length>0? addr : (t.Nome?.Trim() ?? ""),
                        Tipo = GestoreMonitorLoggerPlc.NormalizzaNomeTipo(t.Tipo),
                        Categoria = "tabella_tag",
                        Gruppo = string.IsNullOrWhiteSpace(t.Fonte)? "Modello commessa" : t.Fonte!,
                        Commento = t.Commento ?? "",
                        Fonte = string.IsNullOrWhiteSpace(t.Fonte)? "Modello commessa" : t.Fonte!,
                    });
                }
            }
            catch { /* modello opzionale: non blocca l'import */ }
        }

        // ── Fonte 3 (opzionale): PLCSIM Advanced — una sola richiesta "scopri" per esecuzione ────
        var probePlcsimInfo = new List<object>();
        // Holds the message of the exception that ended the simulator probe. Instances already
        // discovered remain in probePlcsimInfo.
        string? probePlcsimErrore = null;
        // The simulator bridge is queried only on Windows and only when a bridge object was
        // supplied.
        if (OperatingSystem.IsWindows() && pontePlcsim is not null)
        {
            try
            {
                // One discovery request with an 8-second timeout. The cancellation token is passed
                // through.
                var scoperta = await pontePlcsim.EseguiAsync(
                    new { Comando = "scopri" },
                    timeoutMs: 8000, null, ct);
                // A reply without an "istanze" array yields no instances and no error.
                if (scoperta.TryGetProperty("istanze", out var istanze) && istanze.ValueKind == JsonValueKind.Array)
                    foreach (var item in istanze.EnumerateArray())
                    {
                        var nome = Args.Str(item, "nome","").Trim();
                        // The instance id defaults to 0 when it is missing or not a number.
                        var id = item.TryGetProperty("id", out var vid) && vid.ValueKind == JsonValueKind.Number? vid.GetInt32() : 0;
                        // The target code uses the same "plcsim_adv:" prefix that the selection
                        // check below expects, so an instance picked from this list routes its
                        // live tags into the catalog.
                        if (nome.Length>0)
                            probePlcsimInfo.Add(new { id, nome, codiceBersaglio = "plcsim_adv:" + nome });
                    }

                // Tag live dell'istanza attiva selezionata.
                var r = bersaglioSelezionato ?? "";
                if (r.StartsWith("plcsim_adv:", StringComparison.OrdinalIgnoreCase))
                {
                    var nome = r.Substring("plcsim_adv:".Length).Trim();
                    if (nome.Length>0)
                    {
                        // A read-only tag listing (ScritturaAbilitata false) with a 12-second
                        // timeout, sent for the selected instance only.
                        var tagsResp = await pontePlcsim.EseguiAsync(
                            new { Comando = "live", IstanzaLive = nome, OperazioneLive = "elenca_tag", ScritturaAbilitata = false },
                            timeoutMs: 12000, null, ct);
                        if (tagsResp.TryGetProperty("tags", out var tags) && tags.ValueKind==JsonValueKind.Array)
                            foreach (var tg in tags.EnumerateArray())
                            {
                                // The simulator reports only a tag name, which serves as both
                                // symbol and address. Entries with an empty name are skipped.
                                var addr = Args.Str(tg,"nome","").Trim();
                                if (addr.Length==0) continue;
                                var area = Args.Str(tg,"area","Tag");
                                var prim = Args.Str(tg,"primitivo","Bool");
                                // The declared type falls back to the primitive type, and the
                                // primitive defaults to Bool. MappaTipoPlcsim then chooses between
                                // them.
                                var raw = Args.Str(tg,"tipo",prim);
                                var tipo = MappaTipoPlcsim(raw,prim);
                                candidati.Add(new CandidatoGrezzo
                                {
                                    Simbolo = addr, Indirizzo = addr, Tipo = tipo, Categoria = "plcsim_live",
                                    Gruppo  = $"PLCSIM · {nome} ({area})", Commento = $"Tag live PLCSIM Advanced ({area})",
                                    Fonte   = $"PLCSIM Advanced ({nome})",
                                });
                            }
                    }
                }
            }
            catch (Exception plcsimEx)
            {
                // This catch handles any exception from either bridge call, including a
                // cancellation raised inside them. It records only the message and the build goes
                // on.
                probePlcsimErrore = plcsimEx.Message;
            }
        }

        // ── Fonte 4: file sorgente — prima passata per UDT e numeri DB, poi estrazione variabili
        var raccoltiFile = RaccogliFileSorgenti(project, cartellaCommessaEsterna, progettiTia, ct);
        // First pass. UDT layouts and DB numbers must be known before any data block is emitted,
        // because member offsets and absolute addresses depend on them. Reading every file here
        // first removes any dependence on file order.
        foreach (var fp in raccoltiFile)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // SCL-like text (.udt, .scl, .db) up to 4 MiB supplies TYPE structs and DB number
                // hints.
                if ((fp.Estensione == ".udt" || fp.Estensione == ".scl" || fp.Estensione == ".db")
                    && fp.Lunghezza <= 4_194_304)
                {
                    EstraiUdtENumeriDbDaTestoScl(fp.PercorsoAssoluto, udtMap, mappaDbNumeri);
                }
                else if (fp.Estensione == ".xml" && fp.Lunghezza <= 12 * 1024 * 1024)
                {
                    // XML up to 12 MiB supplies UDT structs and numbers of root-level
                    // GlobalDB/InstanceDB blocks.
                    EstraiUdtENumeriDbDaXml(fp.PercorsoAssoluto, udtMap, mappaDbNumeri);
                }
                else if (fp.Estensione == ".md" && fp.Lunghezza <= 2 * 1024 * 1024)
                {
                    // Markdown contributes only DB number hints here. Hints never replace a number
                    // already known.
                    var testo = await File.ReadAllTextAsync(fp.PercorsoAssoluto, ct);
                    EstraiHintNumeriDbDaTesto(testo, mappaDbNumeri);
                }
            }
            catch { /* ignora file non parsabili in fase di hint */ }
        }
        // Counts files whose extractor returned without throwing. XML files that fail the
        // signature check, and files over their size ceiling, are not counted.
        var elaboratiConBloccoDb = 0;
        foreach (var fileScelto in raccoltiFile)
        {
            ct.ThrowIfCancellationRequested();
            // The 75,000 cap on raw candidates is checked only between files, so one file can push
            // past it. The catalog is trimmed again to MassimoVariabiliCatalogo after merging.
            if (candidati.Count >= 75_000) break;
            try
            {
                // Each format has its own size ceiling. A file above it, or with an extension that
                // has no case here such as .udt, falls through and yields nothing.
                switch (fileScelto.Estensione)
                {
                    // The 14 MiB byte ceiling is below the 16M-character limit of CaricaXmlSicuro.
                    case ".xml" when fileScelto.Lunghezza <= 14 * 1024 * 1024:
                        // DOCTYPE/risorse esterne disabilitati in CaricaXmlSicuro.
                        if (!PreverificaXmlPlc(fileScelto.PercorsoAssoluto)) break;
                        EstraiDaXmlUnificato(fileScelto.PercorsoAssoluto, fileScelto.EtichettaRelativa, udtMap, mappaDbNumeri, candidati);
                        elaboratiConBloccoDb++;
                        break;
                    case ".scl" or ".awl" or ".pou" or ".db" or ".st" or ".tcpou" or ".tcdut" or ".tcgvl"
                        when fileScelto.Lunghezza <= 6 * 1024 * 1024:
                        EstraiDaSorgenteTestualePlc(fileScelto.PercorsoAssoluto, fileScelto.EtichettaRelativa, udtMap, mappaDbNumeri, candidati);
                        elaboratiConBloccoDb++;
                        break;
                    case ".xlsx" or ".xlsm" when fileScelto.Lunghezza <= 20 * 1024 * 1024:
                        EstraiDaExcelOpenXml(fileScelto.PercorsoAssoluto, fileScelto.EtichettaRelativa, candidati);
                        elaboratiConBloccoDb++;
                        break;
                    case ".csv" or ".tsv" or ".sdf" or ".asc" when fileScelto.Lunghezza <= 10 * 1024 * 1024:
                        EstraiDaTabellaCsvOSdf(fileScelto.PercorsoAssoluto, fileScelto.EtichettaRelativa, candidati);
                        elaboratiConBloccoDb++;
                        break;
                    case ".md" when fileScelto.Lunghezza <= 3 * 1024 * 1024:
                        EstraiDaTabellaMarkdown(fileScelto.PercorsoAssoluto, fileScelto.EtichettaRelativa, candidati);
                        elaboratiConBloccoDb++;
                        break;
                    case ".json" when fileScelto.Lunghezza <= 42 * 1024 * 1024:
                        EstraiDaJsonPlc(fileScelto.PercorsoAssoluto, fileScelto.EtichettaRelativa, mappaDbNumeri, candidati);
                        elaboratiConBloccoDb++;
                        break;
                    case ".l5x" when fileScelto.Lunghezza <= 20 * 1024 * 1024:
                        EstraiDaRockwellL5X(fileScelto.PercorsoAssoluto, fileScelto.EtichettaRelativa, candidati);
                        elaboratiConBloccoDb++;
                        break;
                    case ".xst" or ".xsy" when fileScelto.Lunghezza <= 16 * 1024 * 1024:
                        EstraiDaSchneiderXst(fileScelto.PercorsoAssoluto, fileScelto.EtichettaRelativa, candidati);
                        elaboratiConBloccoDb++;
                        break;
                    case ".aml" when fileScelto.Lunghezza <= 20 * 1024 * 1024:
                        EstraiDaAutomationMl(fileScelto.PercorsoAssoluto, fileScelto.EtichettaRelativa, candidati);
                        elaboratiConBloccoDb++;
                        break;
                }
            }
            catch { /* file potenzialmente corrotto: saltato */ }
        }

        // ── Consolida, deduplica logica, risolvi indirizzi simbolici→assoluti ────────────
        var (gruppi, irrisolti, totali, conIndirizzoDiretto, conSimboloPuro)
            = ConsolidaERisolvi(candidati, mappaDbNumeri, cfg?.Protocollo);

        sw.Stop();
        // The DB number map is copied into a new dictionary, so the returned catalog does not
        // share the map used during the build.
        return new CatalogoVariabiliProgetto(
            cfg?.Protocollo,
            cfg?.Bersaglio().Bersaglio?.Describe(),
            string.IsNullOrWhiteSpace(cartellaCommessaEsterna)? null : cartellaCommessaEsterna,
            progettiTia,
            sessioniRilevate,
            probePlcsimInfo,
            probePlcsimErrore,
            new Dictionary<string, int>(mappaDbNumeri, StringComparer.OrdinalIgnoreCase),
            irrisolti,
            totali,
            conIndirizzoDiretto,
            conSimboloPuro,
            elaboratiConBloccoDb,
            sw.ElapsedMilliseconds,
            gruppi);
    }

    // ════════════════════════════════════════════════════════════════════════
    // ██ FONTE 1: TIA PORTAL ATTACHED
    // ════════════════════════════════════════════════════════════════════════

    private static void EstraiDaTia(
        Project project,
        IAmbienteTia? tia,
        List<CandidatoGrezzo> candidati,
        Dictionary<string, int> mappaDbNumeri,
        List<SessioneTiaRilevataPlc> sessioniRilevate)
    {
        // With no tool object there are no sessions and no candidates.
        if (tia is null) return;
        TiaSession? attaccata = null;
        // A failing Attached call is treated the same as no attached session.
        try { attaccata = tia.Attached(project.ProjectId); } catch { /* niente attached */ }
        if (attaccata is null)
        {
            // Anche scollegata: elenca sessioni per suggerire il bersaglio (non il catalogo).
            if (!tia.Simulato && !string.IsNullOrWhiteSpace(tia.Versione))
            {
                try
                {
                    // Detected sessions are listed only for a real, installed tool (not simulated,
                    // with a version). They help choose a target but add nothing to the catalog.
                    foreach (var s in tia.Sessioni())
                        if (!string.IsNullOrWhiteSpace(s.ProjectPath))
                            sessioniRilevate.Add(new SessioneTiaRilevataPlc(s.Pid, s.ProjectPath!,
                                Path.GetFileNameWithoutExtension(s.ProjectPath!), false));
                }
                catch { }
            }
            // When nothing is attached, the method returns without adding candidates or DB
            // numbers.
            return;
        }
        sessioniRilevate.Add(new SessioneTiaRilevataPlc(attaccata.Pid, attaccata.ProjectPath!,
            Path.GetFileNameWithoutExtension(attaccata.ProjectPath), true));

        try
        {
            // With no devices, the loop still runs once with an empty device id.
            var devs = tia.Dispositivi(project.ProjectId);
            var devIds = devs.Count == 0 ? new[] { "" } : devs.Select(d => d.Id).ToArray();
            foreach (var deviceId in devIds)
            {
                // The device prefix is added to group names only when there are several devices,
                // so equal table names on different devices stay in separate groups.
                var prefix = devs.Count > 1 ? deviceId + " · " : "";
                // Each device gets its own try blocks for blocks and for tag tables. A device that
                // fails on one of them does not stop the others.
                try
                {
                    foreach (var blocco in tia.Blocchi(project.ProjectId, deviceId))
                    {
                        // Only blocks whose kind contains "DB", with a positive number and a name,
                        // are registered. The assignment replaces any number the user supplied for
                        // the same name.
                        if (blocco.Number > 0 && blocco.Kind.Contains("DB", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(blocco.Name))
                            mappaDbNumeri[PulisciNomeSimbolo(blocco.Name)] = blocco.Number;
                    }
                }
                catch { /* dispositivo senza blocchi leggibili */ }
                try
                {
                    // Every tag table of the device is read. Each variable becomes a "tia_live"
                    // candidate, which is the highest category priority when duplicates are
                    // merged.
                    foreach (var tab in tia.Variabili(project.ProjectId, deviceId, ""))
                    {
                        foreach (var v in tab.Variabili)
                        {
                            var addr = RisolutoreTagPlc.NormalizzaIndirizzoTag(v.Indirizzo ?? "");
                            // Variables with neither a name nor an address are skipped. The symbol
                            // and address fallbacks work as in the model source.
                            if (string.IsNullOrWhiteSpace(v.Nome) && addr.Length==0) continue;
                            candidati.Add(new CandidatoGrezzo
                            {
                                Simbolo  = string.IsNullOrWhiteSpace(v.Nome)? addr : v.Nome.Trim(),
                                Indirizzo= addr.Length>0? addr : v.Nome?.Trim() ?? "",
                                Tipo     = GestoreMonitorLoggerPlc.NormalizzaNomeTipo(v.Tipo),
                                Categoria= "tia_live",
                                Gruppo   = $"{prefix}TIA · {tab.Tabella}",
                                Commento = v.Commento ?? "",
                                Fonte    = $"TIA PID {attaccata.Pid} ({tab.Tabella})",
                            });
                        }
                    }
                }
                catch { /* dispositivo senza PLC tag table (DP slave puro) è legittimo */ }
            }
        }
        catch { /* elenco dispositivi non disponibile */ }
    }

    /// <summary>
    /// Legge le tabelle variabili dell'ultima fotografia TIA salvata tra le prove della commessa.
    /// </summary>
    private static void EstraiDaFotografieProve(
        Project project,
        List<CandidatoGrezzo> candidati,
        Dictionary<string, int> mappaDbNumeri)
    {
        try
        {
            // Only the "fotografie-tia" folder under the evidence path is searched.
            var radiceFotografie = Path.Combine(project.Workspace.EvidencePath, "fotografie-tia");
            if (!Directory.Exists(radiceFotografie)) return;
            // Among all manifest.json files in any subfolder, only the most recently written one
            // is read.
            var manifestPath = Directory.EnumerateFiles(radiceFotografie, "manifest.json", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f))
                .OrderByDescending(fi => fi.LastWriteTimeUtc)
                .FirstOrDefault()
                ?.FullName;
            if (manifestPath is null) return;
            // A fixed label is used as the source, so candidates from snapshots are grouped under
            // "Fotografia TIA" whatever folder the manifest sits in.
            LeggiManifestFotografiaTia(manifestPath, "prove/fotografie-tia", candidati, mappaDbNumeri);
        }
        catch { /* prove assenti nella commessa o cartella inaccessibile */ }
    }

    private static void LeggiManifestFotografiaTia(
        string manifestPath,
        string etichettaFonte,
        List<CandidatoGrezzo> candidati,
        Dictionary<string, int> mappaDbNumeri)
    {
        // Throws on malformed JSON. Both callers catch the exception, so one broken snapshot never
        // stops the build.
        var manifest = JsonSerializer.Deserialize<FotografiaTia>(File.ReadAllText(manifestPath), JsonOpts.Default);
        if (manifest?.Voci is null) return;

        var cartellaFotografie = Path.GetDirectoryName(manifestPath)!;
        foreach (var voce in manifest.Voci)
        {
            // Only entries of type "tabella_variabili" that have no error and name a file are
            // read.
            if (voce.Tipo != "tabella_variabili" || voce.Errore is not null || string.IsNullOrWhiteSpace(voce.File)) continue;
            // Path.GetFileName drops any directory part of the entry's file name, so only files
            // beside the manifest are opened.
            var percorso = Path.Combine(cartellaFotografie, Path.GetFileName(voce.File));
            if (!File.Exists(percorso)) continue;

            var tabella = JsonSerializer.Deserialize<TabellaVariabili>(File.ReadAllText(percorso), JsonOpts.Default);
            if (tabella?.Variabili is null) continue;
            foreach (var variabile in tabella.Variabili)
            {
                var addr = RisolutoreTagPlc.NormalizzaIndirizzoTag(variabile.Indirizzo ?? "");
                // Variables with neither a name nor an address are skipped. Otherwise the symbol
                // and address fallbacks match those of the live tool source.
                if (string.IsNullOrWhiteSpace(variabile.Nome) && addr.Length == 0) continue;
                candidati.Add(new CandidatoGrezzo
                {
                    Simbolo = string.IsNullOrWhiteSpace(variabile.Nome) ? addr : variabile.Nome.Trim(),
                    Indirizzo = addr.Length > 0 ? addr : variabile.Nome?.Trim() ?? "",
                    Tipo = GestoreMonitorLoggerPlc.NormalizzaNomeTipo(variabile.Tipo),
                    Categoria = "tabella_tag",
                    Gruppo = "Fotografia TIA · " + tabella.Tabella,
                    Commento = variabile.Commento ?? "",
                    Fonte = etichettaFonte + " (" + tabella.Tabella + ")",
                });
            }
        }
    }

    // ════════════════════════════════════════════════════════════════════════
    // ██ RACCOLTA FILE SORGENTI
    // ════════════════════════════════════════════════════════════════════════

    private static List<VoceFileScansione> RaccogliFileSorgenti(
        Project project,
        string? cartellaEsterna,
        List<string> progettiTia,
        CancellationToken ct)
    {
        // Internal and external files go to separate lists so that internal files come first in
        // the returned order.
        var raccoltiInterni = new List<VoceFileScansione>(256);
        var raccoltiEsterni = new List<VoceFileScansione>(512);
        // Fingerprints of the form "lowercase name|length" for files that are neither
        // .quaravia.json files nor external block sources. The first file seen with a given
        // fingerprint wins. Workspace roots are registered before the linked folder, so an
        // internal copy beats an identical external one.
        var impronteNomeDim = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keeps one .quaravia.json file per family, the one with the latest write time.
        var quaraviaPerFamiglia = new Dictionary<string, VoceFileScansione>(StringComparer.OrdinalIgnoreCase);
        // Keeps one external block source per lowercase file name, the one with the latest write
        // time, even when the lengths differ.
        var blocchiEsterniPiuRecenti = new Dictionary<string, VoceFileScansione>(StringComparer.OrdinalIgnoreCase);

        // Handles every file found, internal or external, and sorts it into the right collection.
        // The esterno flag marks files from the linked folder.
        void RegistraInterno(string fullPath, string etichettaRel, bool esterno)
        {
            var ext = Path.GetExtension(fullPath).ToLowerInvariant();
            if (EstensioniProgettiTia.Contains(ext))
            {
                // Project archives are only listed: at most 30 labels, with repeats ignored. They
                // are never parsed.
                if (progettiTia.Count < 30 && !progettiTia.Contains(etichettaRel, StringComparer.OrdinalIgnoreCase))
                    progettiTia.Add(etichettaRel);
                return;
            }
            if (!EstensioniSorgenti.Contains(ext)) return;
            FileInfo fi;
            try
            {
                fi = new FileInfo(fullPath);
                // Missing files, files of two bytes or less, and reparse points are skipped. A
                // failure reading attributes also skips the file.
                if (!fi.Exists || fi.Length <= 2 || (fi.Attributes & FileAttributes.ReparsePoint) != 0) return;
            }
            catch { return; }

            // Tra più ".quaravia.json" della stessa famiglia conserva il più recente.
            if (fi.Name.EndsWith(".quaravia.json", StringComparison.OrdinalIgnoreCase))
            {
                // The family is the file name up to the first '-', '_' or '.'. Example:
                // "pump_a.quaravia.json" and "pump-b.quaravia.json" both belong to family "pump",
                // and only the newer of the two is kept.
                var famiglia = fi.Name.Split('-', '_', '.')[0];
                if (!quaraviaPerFamiglia.TryGetValue(famiglia, out var esistente)
                    || fi.LastWriteTimeUtc > esistente.UltimaModificaUtc)
                {
                    quaraviaPerFamiglia[famiglia] = new VoceFileScansione(
                        fullPath, etichettaRel, ext, fi.Length, fi.LastWriteTimeUtc);
                }
                return;
            }
            // JSON di configurazione build/package: esclusi
            if (ext == ".json")
            {
                // JSON files with these names are skipped before queuing, whatever their content.
                if (fi.Name.Equals("SHA256.json", StringComparison.OrdinalIgnoreCase)
                    || fi.Name.Equals("package.json", StringComparison.OrdinalIgnoreCase)
                    || fi.Name.Equals("package-lock.json", StringComparison.OrdinalIgnoreCase)
                    || fi.Name.StartsWith("compile", StringComparison.OrdinalIgnoreCase)
                    || fi.Name.StartsWith("compilazione", StringComparison.OrdinalIgnoreCase)
                    || fi.Name.StartsWith("tsconfig", StringComparison.OrdinalIgnoreCase))
                    return;
            }
            var voce = new VoceFileScansione(fullPath, etichettaRel, ext, fi.Length, fi.LastWriteTimeUtc);

            // Cartella collegata: per i blocchi sorgente con lo stesso nome tiene solo la copia più recente.
            if (esterno && ext is ".xml" or ".scl" or ".db" or ".udt" or ".awl" or ".st")
            {
                // External .xml, .scl, .db, .udt, .awl and .st files with the same name (ignoring
                // case) collapse to the newest copy. The name/size fingerprint is not applied to
                // them.
                var chiaveBlocco = fi.Name.ToLowerInvariant();
                if (!blocchiEsterniPiuRecenti.TryGetValue(chiaveBlocco, out var corrente)
                    || voce.UltimaModificaUtc > corrente.UltimaModificaUtc)
                {
                    blocchiEsterniPiuRecenti[chiaveBlocco] = voce;
                }
                return;
            }

            var impronta = $"{fi.Name.ToLowerInvariant()}|{fi.Length}";
            // HashSet.Add returns false for a fingerprint already seen, so the later copy is
            // dropped.
            if (!impronteNomeDim.Add(impronta)) return;
            if (esterno) raccoltiEsterni.Add(voce);
            else raccoltiInterni.Add(voce);
        }

        // Each workspace root has a label prefix that becomes part of every candidate's Fonte,
        // such as "lavoro/plc/DB_Tank.scl".
        var sorgentiWorkspace = new[]
        {
            ("lavoro", project.Workspace.WorkPath),
            ("originali", project.Workspace.OriginalsPath),
            ("prove", project.Workspace.EvidencePath),
        };
        foreach (var (prefisso, radice) in sorgentiWorkspace)
        {
            if (!Directory.Exists(radice)) continue;
            try
            {
                // A root that fails to scan is skipped as a whole. The other roots still run.
                var nav = NavigazioneFile.Scansiona(project.Workspace, prefisso, radice, ct);
                foreach (var percorso in nav.Percorsi)
                    RegistraInterno(percorso, prefisso + "/" + NavigazioneFile.Relativo(radice, percorso), false);
            }
            catch { /* Workspace isolato senza alcuni prefissi è legittimo */ }
        }

        // Cartella ESTERNA collegata dall'operatore (no percorsi UNC)
        if (!string.IsNullOrWhiteSpace(cartellaEsterna) && Directory.Exists(cartellaEsterna)
            && !cartellaEsterna.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // The linked folder is walked only when it exists and is not a UNC path (leading
            // double backslash). Its files are registered with esterno set.
            ScansionaCartellaCollegataSicura(cartellaEsterna,
                (fp, rel) => RegistraInterno(fp, rel, true),
                ct);
        }

        // Ordine di elaborazione: prima registri/tabelle strutturate, poi JSON, Markdown, sorgenti e infine il resto.
        static int PrioritaFormatoFile(VoceFileScansione v) =>
            v.Estensione switch
            {
                ".xlsx" or ".xlsm" or ".csv" or ".tsv" or ".sdf" or ".asc" or ".l5x" or ".xst" or ".xsy" => 0, // registri/tabelle strutturate
                ".json" => 1,
                ".md" => 2,
                ".scl" or ".udt" or ".pou" or ".db" or ".st" or ".tcgvl" => 3, // blocchi sorgente
                _ => 4,
            };

        // Final order: internal files by format priority and then newest first, then the kept
        // .quaravia.json files newest first, then external files by the same priority. Order
        // matters because the 75,000 cap drops the last files, the symbol table keeps the first
        // match, and duplicates of equal priority keep the earlier entry.
        var risultato = new List<VoceFileScansione>(raccoltiInterni.Count + quaraviaPerFamiglia.Count + raccoltiEsterni.Count + blocchiEsterniPiuRecenti.Count);
        risultato.AddRange(raccoltiInterni
            .OrderBy(PrioritaFormatoFile)
            .ThenByDescending(v => v.UltimaModificaUtc));
        risultato.AddRange(quaraviaPerFamiglia.Values.OrderByDescending(v => v.UltimaModificaUtc));
        risultato.AddRange(raccoltiEsterni.Concat(blocchiEsterniPiuRecenti.Values)
            .OrderBy(PrioritaFormatoFile)
            .ThenByDescending(v => v.UltimaModificaUtc));
        return risultato;
    }

    private static void ScansionaCartellaCollegataSicura(
        string radice,
        Action<string, string> registra,
        CancellationToken ct)
    {
        try
        {
            // The root is resolved to a full path first. A root that is itself a reparse point is
            // refused.
            var dir0 = new DirectoryInfo(Path.GetFullPath(radice));
            if (!dir0.Exists || (dir0.Attributes & FileAttributes.ReparsePoint) != 0) return;
            var coda = new Queue<DirectoryInfo>();
            coda.Enqueue(dir0);
            var trovati = 0;
            var passi = 0;
            // Breadth-first walk that stops after MassimoFileEsterniScansionati matching files or
            // after 4000 directories have been dequeued, whichever comes first.
            while (coda.Count > 0 && trovati < MassimoFileEsterniScansionati && passi < 4000)
            {
                // The cancellation this throws is absorbed by the outer empty catch, so cancelling
                // ends only this walk. The later file passes check the token again.
                ct.ThrowIfCancellationRequested();
                var dir = coda.Dequeue();
                passi++;
                FileInfo[] files;
                // A directory that cannot be listed is skipped, along with its subdirectories.
                try { files = dir.GetFiles(); }
                catch { continue; }
                foreach (var fi in files)
                {
                    var ext = fi.Extension;
                    // Counting happens before RegistraInterno applies its own filters, so files it
                    // later rejects (tiny files, excluded JSON names) still count toward the cap.
                    if (!EstensioniSorgenti.Contains(ext) && !EstensioniProgettiTia.Contains(ext)) continue;
                    if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    // Labels are relative to the linked root, use forward slashes and start with
                    // "cartella/", for example "cartella/plc/DB_Tank.scl".
                    var relDal = Path.GetRelativePath(dir0.FullName, fi.FullName).Replace('\\', '/');
                    registra(fi.FullName, "cartella/" + relDal);
                    trovati++;
                    if (trovati >= MassimoFileEsterniScansionati) break;
                }
                DirectoryInfo[] subs;
                try { subs = dir.GetDirectories(); }
                catch { continue; }
                foreach (var sub in subs)
                {
                    // Excluded names and reparse-point subdirectories are not entered, so links
                    // cannot lead the walk elsewhere.
                    if (CartelleEscluse.Contains(sub.Name)) continue;
                    if ((sub.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    coda.Enqueue(sub);
                }
            }
        }
        catch { }
    }

    // ════════════════════════════════════════════════════════════════════════
    // ██ ESTRAZIONE UDT / NUMERI DB DA XML E STRUCT TESTUALE
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Preverifica economica (primi 768 byte): ammette solo XML con firme plausibili
    /// Siemens / Rockwell / Schneider / AutomationML / PLCopen.
    /// </summary>
    private static bool PreverificaXmlPlc(string file)
    {
        // FileShare.ReadWrite lets the check read a file that another process holds open for
        // writing.
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // At most the first 768 bytes are decoded as UTF-8. The markers must appear within that
        // head, otherwise the whole file is skipped.
        Span<byte> buffer = stackalloc byte[768];
        var letti = fs.Read(buffer);
        if (letti <= 0) return false;
        var testa = Encoding.UTF8.GetString(buffer[..letti]);
        // All markers are matched case-sensitively except "plcopen". Both XML passes call this
        // check before a full load.
        return testa.Contains("SW.", StringComparison.Ordinal)
            || testa.Contains("<Document", StringComparison.Ordinal)
            || testa.Contains("PlcWatchTable", StringComparison.Ordinal)
            || testa.Contains("PlcTagTable", StringComparison.Ordinal)
            || testa.Contains("RSLogix5000Content", StringComparison.Ordinal)
            || testa.Contains("VariablesExchangeFile", StringComparison.Ordinal)
            || testa.Contains("CAEXFile", StringComparison.Ordinal)
            || testa.Contains("plcopen", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Carica XML con hardening: niente DTD/risorse esterne (XXE), dimensione massima limitata da <c>maxChars</c>.
    /// </summary>
    private static XDocument CaricaXmlSicuro(string file, long maxChars = 16 * 1024 * 1024)
    {
        // DTD processing is prohibited and there is no resolver, so external entities are never
        // fetched. A document longer than maxChars raises XmlException, which every caller
        // catches.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = maxChars,
        };
        using var reader = XmlReader.Create(file, settings);
        return XDocument.Load(reader);
    }

    /// <summary>
    /// First pass for XML. Only UDT layouts and DB numbers are read here, into the shared maps.
    /// </summary>
    private static void EstraiUdtENumeriDbDaXml(string file,
        Dictionary<string, IReadOnlyList<CampoStrutturaDb>> udtMap,
        Dictionary<string, int> dbNumbers)
    {
        if (!PreverificaXmlPlc(file)) return;
        var root = CaricaXmlSicuro(file).Root;
        if (root is null) return;
        // Only direct children of the root are examined. Blocks nested deeper add nothing here,
        // although EstraiDaXmlUnificato still finds them through Descendants.
        foreach (var sw in root.Elements())
        {
            var ln = sw.Name.LocalName;
            if (ln == "SW.Types.PlcStruct" || ln == "PlcStruct")
            {
                // The UDT name comes from AttributeList/Name.
                var nome = sw.Element("AttributeList")?.Elements().FirstOrDefault(x => x.Name.LocalName == "Name")?.Value?.Trim();
                // The member section is the first Section anywhere under the type, or else one
                // found under the AttributeList Interface element.
                var section = sw.Descendants().FirstOrDefault(x => x.Name.LocalName == "Section")
                              ?? sw.Element("AttributeList")?.Elements().FirstOrDefault(x => x.Name.LocalName == "Interface")
                                  ?.Descendants().FirstOrDefault(x => x.Name.LocalName == "Section");
                if (!string.IsNullOrWhiteSpace(nome) && section is not null)
                {
                    var membri = LeggiMembriXmlSimatic(section);
                    // Only types with at least one member are stored. A later file declaring the
                    // same name replaces the earlier layout.
                    if (membri.Count > 0) udtMap[PulisciNomeSimbolo(nome)] = membri;
                }
            }
            else if (ln == "SW.Blocks.GlobalDB" || ln == "SW.Blocks.InstanceDB")
            {
                var al = sw.Elements().FirstOrDefault(x => x.Name.LocalName == "AttributeList");
                var nome = al?.Elements().FirstOrDefault(x => x.Name.LocalName == "Name")?.Value?.Trim();
                var numeroTesto = al?.Elements().FirstOrDefault(x => x.Name.LocalName == "Number")?.Value?.Trim();
                // The number must parse as a positive integer. The assignment replaces any number
                // from the user or the attached tool.
                if (!string.IsNullOrWhiteSpace(nome) && int.TryParse(numeroTesto, out var numero) && numero > 0)
                    dbNumbers[PulisciNomeSimbolo(nome)] = numero;
            }
        }
    }

    private static void EstraiDaXmlUnificato(string file, string relativo,
        IReadOnlyDictionary<string, IReadOnlyList<CampoStrutturaDb>> udtMap, Dictionary<string, int> dbNumbers, List<CandidatoGrezzo> candidati)
    {
        // The whole document is loaded again here, although the first pass already loaded it,
        // because this pass walks every descendant.
        var root = CaricaXmlSicuro(file).Root;
        if (root is null) return;

        // CODESYS / PLCopen: variabili globali (GVL)
        if (root.Name.LocalName.Equals("project", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var globalVars in root.Descendants().Where(x => x.Name.LocalName == "globalVars"))
            {
                // Each list's name attribute becomes the alias. When it is missing, the file name
                // is used.
                var alias = globalVars.Attribute("name")?.Value?.Trim() ?? Path.GetFileNameWithoutExtension(file);
                foreach (var variabile in globalVars.Elements().Where(x => x.Name.LocalName == "variable"))
                {
                    var nomeVar = variabile.Attribute("name")?.Value?.Trim() ?? "";
                    var addr = variabile.Attribute("address")?.Value?.Trim() ?? "";
                    // The type is the element name of the first child of the first "type"
                    // descendant. Example: <type><INT/></type> gives "INT". Without a type, BOOL
                    // is used.
                    var tipo = GestoreMonitorLoggerPlc.NormalizzaNomeTipo(variabile.Descendants().FirstOrDefault(x => x.Name.LocalName == "type")?.Elements().FirstOrDefault()?.Name.LocalName ?? "BOOL");
                    var commento = variabile.Descendants().FirstOrDefault(x => x.Name.LocalName == "documentation")?.Value?.Trim() ?? "";
                    if (nomeVar.Length==0) continue;
                    // Without an address attribute the address becomes "alias.name". That text is
                    // symbolic and is resolved later through the symbol table.
                    var addrFinale = addr.Length>0 ? RisolutoreTagPlc.NormalizzaIndirizzoTag(addr) : alias + "." + nomeVar;
                    candidati.Add(new CandidatoGrezzo
                    {
                        Simbolo = alias + "." + nomeVar, Indirizzo = addrFinale, Tipo = tipo,
                        Categoria = "tabella_tag", Gruppo = "CODESYS GVL · " + alias, Commento = commento, Fonte = relativo,
                    });
                }
            }
            return;
        }

        // TIA TagTable
        foreach (var tagTable in root.Descendants().Where(e => e.Name.LocalName == "SW.Tags.PlcTagTable"))
        {
            // A table without a Name falls back to the file name as its group label.
            var attributi = tagTable.Elements().FirstOrDefault(x => x.Name.LocalName == "AttributeList");
            var nomeTab = attributi?.Elements().FirstOrDefault(x => x.Name.LocalName == "Name")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(nomeTab)) nomeTab = Path.GetFileNameWithoutExtension(file);
            foreach (var tag in tagTable.Descendants().Where(e => e.Name.LocalName == "SW.Tags.PlcTag"))
            {
                var al = tag.Elements().FirstOrDefault(x => x.Name.LocalName == "AttributeList");
                if (al is null) continue;
                var nomeTag = al.Elements().FirstOrDefault(x => x.Name.LocalName == "Name")?.Value?.Trim() ?? "";
                var tipo = al.Elements().FirstOrDefault(x => x.Name.LocalName == "DataTypeName")?.Value?.Trim() ?? "Bool";
                var addr = RisolutoreTagPlc.NormalizzaIndirizzoTag(
                    al.Elements().FirstOrDefault(x => x.Name.LocalName == "LogicalAddress")?.Value ?? "");
                // The comment is the first non-blank MultiLanguageText under the tag, whatever its
                // language.
                var commento = tag.Descendants().FirstOrDefault(e => e.Name.LocalName is ("MultiLanguageText") && !string.IsNullOrWhiteSpace(e.Value))?.Value?.Trim() ?? "";
                // A tag needs a name or a logical address. Whichever is present fills the missing
                // one of symbol and address.
                if (nomeTag.Length ==0 && addr.Length==0) continue;
                candidati.Add(new CandidatoGrezzo
                {
                    Simbolo = nomeTag.Length>0? nomeTag : addr,
                    Indirizzo = addr.Length>0? addr : nomeTag,
                    Tipo = GestoreMonitorLoggerPlc.NormalizzaNomeTipo(tipo),
                    Categoria = "tabella_tag", Gruppo = $"Tag Table TIA · {nomeTab}", Commento = commento, Fonte = relativo,
                });
            }
        }

        // Watch Table
        foreach (var watchTable in root.Descendants().Where(e => e.Name.LocalName.Contains("PlcWatchTable", StringComparison.Ordinal)
                                                                 && !e.Name.LocalName.EndsWith("Entry", StringComparison.Ordinal)))
        {
            // The table label is the first Name element anywhere below the table. When it is
            // blank, the file name is used.
            var nomeTabella = watchTable.Descendants().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(nomeTabella)) nomeTabella = Path.GetFileNameWithoutExtension(file);
            foreach (var entry in watchTable.Descendants().Where(e => e.Name.LocalName.EndsWith("WatchTableEntry", StringComparison.Ordinal)))
            {
                var al = entry.Elements().FirstOrDefault(e => e.Name.LocalName == "AttributeList");
                if (al is null) continue;
                var indirizzo = al.Elements().FirstOrDefault(e => e.Name.LocalName == "Address")?.Value?.Trim() ?? "";
                var simboloGrezzo = al.Elements().FirstOrDefault(e => e.Name.LocalName is ("Symbol" or "Name"))?.Value?.Trim() ?? "";
                var fmt = al.Elements().FirstOrDefault(e => e.Name.LocalName is ("DisplayFormat" or "DataTypeName"))?.Value?.Trim() ?? "";
                var comm = entry.Descendants().FirstOrDefault(e => e.Name.LocalName == "MultiLanguageText" && !string.IsNullOrWhiteSpace(e.Value))?.Value?.Trim() ?? "";
                // An entry without an address keeps its raw symbol as the address, so it stays
                // symbolic.
                var addr = indirizzo.Length>0 ? RisolutoreTagPlc.NormalizzaIndirizzoTag(indirizzo) : simboloGrezzo;
                if (addr.Length==0) continue;
                // The type is derived from the width of the address and the display format.
                // Example: DB5.DBD4 shown as a floating-point format gives Real.
                var tipoStimato = DeduciTipoDaIndirizzoOFormato(addr, fmt, simboloGrezzo);
                // The DB name is taken from the symbol when there is one, otherwise from the
                // address. It is only used later to list DB names that have no known number.
                var dbPuro = EstraiNomeDbDaSimbolo(simboloGrezzo.Length>0? simboloGrezzo : addr);
                candidati.Add(new CandidatoGrezzo
                {
                    Simbolo = simboloGrezzo.Length>0? simboloGrezzo : addr,
                    Indirizzo = addr, Tipo = tipoStimato, Categoria = "watch_table",
                    Gruppo = $"Watch Table · {nomeTabella}", Commento = comm, Fonte = relativo, NomeBloccoDb = dbPuro,
                });
            }
        }

        // DataBlock Siemens (XML GlobalDB/InstanceDB)
        foreach (var blocco in root.Descendants().Where(e => e.Name.LocalName is ("SW.Blocks.GlobalDB" or "SW.Blocks.InstanceDB")))
        {
            var attribute = blocco.Elements().FirstOrDefault(x => x.Name.LocalName == "AttributeList");
            var nome = attribute?.Elements().FirstOrDefault(x => x.Name.LocalName == "Name")?.Value?.Trim() ?? Path.GetFileNameWithoutExtension(file);
            var numeroDb = attribute?.Elements().FirstOrDefault(x => x.Name.LocalName == "Number")?.Value?.Trim();
            // Offsets are computed only when MemoryLayout equals "Standard". Any other value
            // leaves the members symbolic.
            var standard = (attribute?.Elements().FirstOrDefault(x => x.Name.LocalName == "MemoryLayout")?.Value?.Trim() ?? "").Equals("Standard", StringComparison.OrdinalIgnoreCase);
            int? numDb = int.TryParse(numeroDb, out var n) && n > 0 ? n : null;
            // The number is recorded again here, which also covers blocks nested too deep for the
            // first pass.
            if (numDb is not null) dbNumbers[PulisciNomeSimbolo(nome)] = numDb.Value;
            // Preferisce la sezione `Static` (o `None`), altrimenti la prima sezione trovata.
            var contenitoreMembri = attribute?.Descendants().FirstOrDefault(x => x.Name.LocalName == "Section"
                                        && (string.Equals(x.Attribute("Name")?.Value, "Static", StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(x.Attribute("Name")?.Value, "None", StringComparison.OrdinalIgnoreCase)))
                                    ?? attribute?.Descendants().FirstOrDefault(x => x.Name.LocalName == "Section");
            // A block without any Section yields nothing.
            if (contenitoreMembri is null) continue;
            var membri = LeggiMembriXmlSimatic(contenitoreMembri);
            // All members share one offset cursor that starts at byte 0.
            EmettiMembriDataBlock(nome, numDb, standard, membri, udtMap, relativo, candidati);
        }

        // Blocchi FB/FC/OB: accessi a variabili globali (Access Scope=GlobalVariable).
        // Il simbolo è ricostruito dai Component (con indice da ConstantValue); l'eventuale Area dell'indirizzo va nel commento.
        foreach (var bloccoXml in root.Descendants().Where(e => e.Name.LocalName is ("SW.Blocks.FB" or "SW.Blocks.FC" or "SW.Blocks.OB")))
        {
            var atr = bloccoXml.Elements().FirstOrDefault(x => x.Name.LocalName == "AttributeList");
            var nomeB = atr?.Elements().FirstOrDefault(x => x.Name.LocalName == "Name")?.Value?.Trim() ?? Path.GetFileNameWithoutExtension(file);
            // Only Access elements with Scope GlobalVariable inside FB, FC and OB blocks are
            // collected. Local accesses are ignored.
            foreach (var access in bloccoXml.Descendants().Where(x => x.Name.LocalName == "Access"
                                                                    && string.Equals(x.Attribute("Scope")?.Value, "GlobalVariable", StringComparison.OrdinalIgnoreCase)))
            {
                var symbol = access.Elements().FirstOrDefault(x => x.Name.LocalName == "Symbol");
                if (symbol is null) continue;
                var comps = new List<string>();
                foreach (var comp in symbol.Elements().Where(x => x.Name.LocalName == "Component"))
                {
                    var n = comp.Attribute("Name")?.Value?.Trim();
                    if (string.IsNullOrEmpty(n)) continue;
                    var constant = comp.Descendants().FirstOrDefault(x => x.Name.LocalName == "ConstantValue");
                    // A Component with a constant index becomes name[index]. Example: Name="CMD"
                    // with ConstantValue 0 gives "CMD[0]".
                    if (constant is not null && int.TryParse(constant.Value.Trim(), out var idx)) n = $"{n}[{idx}]";
                    comps.Add(n);
                }

                if (comps.Count==0) continue;
                // Several components give a quoted first part and a dotted rest. Example: DB_Line,
                // Motor, Speed gives "DB_Line".Motor.Speed, group "DB_Line · Motor" and DB name
                // DB_Line. A single component stays a bare tag in group "Tag globali (block)".
                var simbolo = comps.Count>1 ? "\""+comps[0]+"\"." + string.Join('.', comps.Skip(1)) : comps[0];
                // The Area attribute of the address is only appended to the comment. It never
                // becomes the address.
                var addr = access.Descendants().FirstOrDefault(x => x.Name.LocalName=="Address")?.Attribute("Area")?.Value;
                // The type is guessed from the last component name alone, because the access
                // carries no data type.
                var tipo = InferisciTipoDaNomeSimbolo(comps[comps.Count-1]);
                var gruppo = comps.Count >= 2 ? comps[0] + " · " + SottogruppoDaPercorso(comps) : "Tag globali (" + nomeB + ")";
                candidati.Add(new CandidatoGrezzo
                {
                    Simbolo = simbolo, Indirizzo = simbolo, Tipo = tipo, Categoria = "logica_plc",
                    Gruppo = gruppo, Commento = "Usato in " + nomeB + (addr is not null ? " (" + addr + ")" : ""), Fonte = relativo, NomeBloccoDb = comps.Count>1 ? comps[0] : null,
                });
            }
        }
    }

    /// <summary>
    /// Recursively turns Member elements into CampoStrutturaDb records. The nesting of the records
    /// follows the nesting of the XML.
    /// </summary>
    private static List<CampoStrutturaDb> LeggiMembriXmlSimatic(XElement contenitore)
    {
        var campi = new List<CampoStrutturaDb>();
        foreach (var member in contenitore.Elements().Where(e => e.Name.LocalName == "Member"))
        {
            var nome = member.Attribute("Name")?.Value?.Trim() ?? "";
            // A member without a Datatype attribute is typed Bool.
            var tipo = member.Attribute("Datatype")?.Value?.Trim() ?? "Bool";
            if (nome.Length==0) continue;
            var commento = member.Descendants().FirstOrDefault(x => x.Name.LocalName=="MultiLanguageText" && !string.IsNullOrWhiteSpace(x.Value))?.Value?.Trim();
            var start = member.Descendants().FirstOrDefault(x => x.Name.LocalName=="StartValue")?.Value?.Trim();
            // Struct annidati: sotto-sezione "Sections/Section" oppure Member figli diretti.
            IReadOnlyList<CampoStrutturaDb>? subs = null;
            // Children are read from Member elements directly under the member when there are any.
            // Otherwise they come from the first Section inside its Sections element. A member
            // with neither has no children.
            if (!member.Elements().Any(x => x.Name.LocalName == "Member"))
            {
                var childSections = member.Elements().FirstOrDefault(x => x.Name.LocalName == "Sections");
                var sectChild = childSections?.Elements().FirstOrDefault(x => x.Name.LocalName == "Section");
                if (sectChild is not null)
                    subs = LeggiMembriXmlSimatic(sectChild);
            }
            else
            {
                subs = LeggiMembriXmlSimatic(member);
            }

            IReadOnlyList<CampoStrutturaDb>? subsFinal = subs;
            // Array types also store their bounds and element type, so the layout code can repeat
            // the element. Example: "Array[0..3] of Int" stores 0, 3 and Int.
            if (ProvaParseArrayType(tipo, out var hlo, out var hhi, out var helemTipo))
                campi.Add(new CampoStrutturaDb(nome, tipo, commento, start, subsFinal, hlo, hhi, helemTipo));
            else
                campi.Add(new CampoStrutturaDb(nome, tipo, commento, start, subsFinal));
        }
        return campi;
    }

    /// <summary>
    /// First pass for SCL-like text. DB hints are taken from anywhere in the text, and TYPE ...
    /// STRUCT ... END_TYPE declarations become UDT layouts.
    /// </summary>
    private static void EstraiUdtENumeriDbDaTestoScl(string file, Dictionary<string, IReadOnlyList<CampoStrutturaDb>> udtMap, Dictionary<string, int> dbNumbers)
    {
        var testo = File.ReadAllText(file);
        EstraiHintNumeriDbDaTesto(testo, dbNumbers);
        // The body runs from the first STRUCT after the type name up to END_TYPE. The parser
        // stops at the END_STRUCT that closes the outer level.
        var rx = new Regex(
            @"TYPE\s+""?(?<name>[A-Za-z0-9_]+)""?[\s\S]*?\bSTRUCT\b(?<body>[\s\S]*?)\bEND_TYPE\b",
            RegexOptions.IgnoreCase);
        foreach (Match m in rx.Matches(testo))
        {
            var nome = PulisciNomeSimbolo(m.Groups["name"].Value);
            var righe = m.Groups["body"].Value.Split('\n');
            var i = 0;
            // The body lines are parsed from index 0. Nested STRUCT members are read by the
            // recursive parser.
            var campi = ParseCampiStructTestuale(righe, ref i);
            // Empty names and empty member lists are not stored. A later file with the same type
            // name replaces the earlier layout.
            if (nome.Length > 0 && campi.Count > 0)
                udtMap[nome] = campi;
        }
    }

    /// <summary>
    /// Hints use TryAdd. A name that already has a number from the user, the tool or block
    /// attributes keeps it, and only the first hint for a new name counts.
    /// </summary>
    private static void EstraiHintNumeriDbDaTesto(string testo, Dictionary<string, int> dbNumbers)
    {
        foreach (Match m in HintNumeroDbTestoRx.Matches(testo))
        {
            var nome = m.Groups["nome"].Success ? m.Groups["nome"].Value : m.Groups["nome2"].Value;
            var diTesto = m.Groups["num"].Success ? m.Groups["num"].Value : m.Groups["num2"].Value;
            // The number must be 1 to 5 digits and positive. A name from either alternative of the
            // regex is accepted.
            if (string.IsNullOrWhiteSpace(nome) || !int.TryParse(diTesto, out var numero) || numero <= 0) continue;
            dbNumbers.TryAdd(PulisciNomeSimbolo(nome), numero);
        }
    }

    // ════════════════════════════════════════════════════════════════════════
    // ██ SORGENTI TESTUALI SCL / AWL
    // ════════════════════════════════════════════════════════════════════════

    private static void EstraiDaSorgenteTestualePlc(string file, string relativo,
        IReadOnlyDictionary<string, IReadOnlyList<CampoStrutturaDb>> udtMap, Dictionary<string, int> dbNumbers, List<CandidatoGrezzo> candidati)
    {
        var testo = File.ReadAllText(file);
        var nomeBase = Path.GetFileNameWithoutExtension(file);
        // The DATA_BLOCK header must start a line. The name is quoted, a "DB n" token, or a bare
        // identifier. Example: DATA_BLOCK DB 12 gives the token "DB 12", which becomes "DB12".
        var matchDb = Regex.Match(testo, @"^\s*DATA_BLOCK\s+(?:""(?<sym>[^""]+)""|(?<numtok>DB\s*\d+)|(?<bare>[A-Za-z0-9_]+))",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (matchDb.Success)
        {
            var nomeDb = matchDb.Groups["sym"].Success ? matchDb.Groups["sym"].Value
                : matchDb.Groups["bare"].Success ? matchDb.Groups["bare"].Value
                : matchDb.Groups["numtok"].Value.Replace(" ","");
            int? numeroDb = null;
            // A name like DB12 gives the number directly. Other names look up the map that the
            // first pass filled.
            if (Regex.IsMatch(nomeDb, "^DB\\d+$", RegexOptions.IgnoreCase)) { numeroDb = int.Parse(nomeDb[2..]); dbNumbers[PulisciNomeSimbolo(nomeDb)] = numeroDb.Value; }
            else if (dbNumbers.TryGetValue(PulisciNomeSimbolo(nomeDb), out var nTrovato)) numeroDb = nTrovato;
            var layoutStd = Regex.IsMatch(testo, @"S7_Optimized_Access\s*:=\s*'FALSE'", RegexOptions.IgnoreCase);
            var layoutTrue = Regex.IsMatch(testo, @"S7_Optimized_Access\s*:=\s*'TRUE'", RegexOptions.IgnoreCase);
            // The layout is standard when the text sets S7_Optimized_Access to 'FALSE', or when it
            // does not set it to 'TRUE' and a number is known. Without the attribute and without a
            // number, members keep symbolic addresses.
            var standard = layoutStd || (!layoutTrue && numeroDb is not null);

            var righe = testo.Split('\n');
            var iniziale = -1;
            // The declaration body starts on the line after the first VAR or STRUCT line, and the
            // search stops at the first BEGIN. Without such a line, no members are read.
            for (var i = 0; i < righe.Length; i++)
            {
                var riga = righe[i].Trim();
                if (riga.StartsWith("BEGIN", StringComparison.OrdinalIgnoreCase)) break;
                if (Regex.IsMatch(riga, @"^(?:VAR|STRUCT)\b", RegexOptions.IgnoreCase)) { iniziale = i + 1; break; }
            }
            if (iniziale >=0)
            {
                var idx = iniziale;
                var campiDb = ParseCampiStructTestuale(righe, ref idx);
                if (campiDb.Count > 0)
                {
                    EmettiMembriDataBlock(nomeDb, numeroDb, standard, campiDb, udtMap, relativo, candidati);
                    // A data block with members yields only member candidates. The global, address
                    // and access scans below are skipped for that file.
                    return;
                }
            }
        }

        // VAR_GLOBAL libero
        var rxGlobal = new Regex(@"\bVAR_GLOBAL\b(?:\s+(?:CONSTANT|RETAIN|PERSISTENT))?(?<body>[\s\S]*?)\bEND_VAR\b", RegexOptions.IgnoreCase);
        foreach (Match g in rxGlobal.Matches(testo))
        {
            foreach (var riga in g.Groups["body"].Value.Split('\n'))
            {
                var (senza, comm) = SeparaCommentoScl(riga);
                // Reads "name [AT %address] : type". Example: "Start AT %I0.0 : BOOL; // button"
                // gives the address from %I0.0, the symbol "file.Start" and the comment "button".
                var rx = Regex.Match(senza, @"^\s*(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*(?:AT\s+(?<at>%[A-Za-z0-9_.]+))?\s*:\s*(?<type>[A-Za-z0-9_]+)", RegexOptions.IgnoreCase);
                if (!rx.Success) continue;
                var nomeVar = rx.Groups["name"].Value;
                var addr = rx.Groups["at"].Success ? RisolutoreTagPlc.NormalizzaIndirizzoTag(rx.Groups["at"].Value) : "";
                var tipo = GestoreMonitorLoggerPlc.NormalizzaNomeTipo(rx.Groups["type"].Value);
                // Without an AT clause, the address is the symbolic "file.variable" and is left
                // for the symbol table to resolve.
                candidati.Add(new CandidatoGrezzo
                {
                    Simbolo = nomeBase + "." + nomeVar, Indirizzo = addr.Length>0? addr : nomeBase + "." + nomeVar,
                    Tipo = tipo, Categoria = "tabella_tag", Gruppo = "VAR_GLOBAL · " + nomeBase, Commento = comm, Fonte = relativo,
                });
            }
        }

        // Indirizzi S7 assoluti sparsi
        foreach (Match m in IndirizzoS7NelTestoRx.Matches(testo))
        {
            // Keeps only matches that the address helper accepts, using its normalized area text
            // as both symbol and address.
            if (!AnalisiLogicaPlc.EIndirizzoS7Assoluto(m.Value, out var area, out var tipo)) continue;
            if (area.Length==0) continue;
            // DB addresses are grouped by the text before their first dot, so DB5.DBW2 goes to
            // "DB5". Other areas are grouped by their first letter and the file name.
            var gruppo = area.StartsWith("DB", StringComparison.OrdinalIgnoreCase)
                ? area.Split('.', 2)[0]
                : ($"Area {area[0]} ({nomeBase})");
            candidati.Add(new CandidatoGrezzo
            {
                Simbolo = area, Indirizzo = area, Tipo = tipo, Categoria = "logica_plc",
                Gruppo = gruppo, Commento = "Indirizzo diretto in " + nomeBase, Fonte = relativo,
            });
        }

        // Accessi ai DB nel corpo del blocco
        foreach (Match acc in AccessoDbSclRx.Matches(testo))
        {
            var dbName = acc.Groups["db"].Value;
            var segmenti = acc.Groups["seg"].Captures.Select(c => c.Value).ToList();
            if (segmenti.Count == 0) continue;
            var ultimo = segmenti[^1];
            // The type comes from a literal assigned right after the access, or else from the last
            // segment's name.
            var tipoCaptures = InferisciTipoDaContestoScl(testo, acc.Index, acc.Length, ultimo);
            // Quotes after the DB name are removed and indexes are kept. Example:
            // "DB_Pump"."Motor".Speed[2] becomes "DB_Pump".Motor.Speed[2].
            var simbolo = "\"" + dbName + "\"." + acc.Value[(acc.Value.IndexOf('.') + 1)..].Replace("\"","");
            // Two or more segments group by DB and first segment, as in "DB_Pump · Motor". A
            // single segment groups under the DB alone.
            var gruppo = segmenti.Count >= 2 ? dbName + " · " + segmenti[0] : dbName;
            candidati.Add(new CandidatoGrezzo
            {
                Simbolo = simbolo, Indirizzo = simbolo, Tipo = tipoCaptures,
                Categoria = "logica_plc", Gruppo = gruppo, Commento = "Riferimento in " + nomeBase, Fonte = relativo, NomeBloccoDb = dbName,
            });
        }

        // Tag globali letti come operando booleano diretto (`:= "tag";`)
        foreach (Match g in LetturaQuotataBoolSclRx.Matches(testo))
        {
            var tag = g.Groups["tag"].Value;
            // Quoted names starting with DB_, FB_ or FC_ are block names, not tags, and are
            // skipped.
            if (tag.StartsWith("DB_", StringComparison.OrdinalIgnoreCase) || tag.StartsWith("FB_", StringComparison.OrdinalIgnoreCase) || tag.StartsWith("FC_", StringComparison.OrdinalIgnoreCase)) continue;
            candidati.Add(new CandidatoGrezzo
            {
                Simbolo = tag, Indirizzo = tag, Tipo = InferisciTipoDaNomeSimbolo(tag),
                Categoria = "logica_plc", Gruppo = "Tag globali · " + nomeBase,
                Commento = "Tag globale in " + nomeBase, Fonte = relativo,
            });
        }

        // Assegnazioni a tag globali quotati (`"tag" := valore;`)
        foreach (Match a in AssegnazioneQuotataSclRx.Matches(testo))
        {
            var lhs = a.Groups["lhs"].Value;
            var rhs = a.Groups["rhs"].Value.Trim();
            if (lhs.StartsWith("DB_", StringComparison.OrdinalIgnoreCase) || lhs.StartsWith("FB_", StringComparison.OrdinalIgnoreCase) || lhs.StartsWith("FC_", StringComparison.OrdinalIgnoreCase)) continue;
            // The type comes from the right-hand literal: TRUE/FALSE gives Bool, T# gives Time, a
            // decimal number gives Real, and anything else falls back to the name heuristic.
            var tipo = rhs == "TRUE" || rhs == "FALSE" || rhs == "true" || rhs == "false" ? "Bool"
                : rhs.StartsWith("T#", StringComparison.OrdinalIgnoreCase) ? "Time"
                : Regex.IsMatch(rhs, @"^-?\d+\.\d+$") ? "Real"
                : InferisciTipoDaNomeSimbolo(lhs);
            candidati.Add(new CandidatoGrezzo
            {
                Simbolo = lhs, Indirizzo = lhs, Tipo = tipo, Categoria = "logica_plc",
                Gruppo = "Tag globali · " + nomeBase, Commento = "Tag globale scritto in " + nomeBase, Fonte = relativo,
            });
        }
    }

    /// <summary>
    /// Splits one line into code and comment. A "//" comment is checked first. Otherwise the first
    /// "(* ... *)" block is used, and an unclosed block runs to the end of the line. Example: "x :
    /// INT; // speed" gives ("x : INT; ", "speed").
    /// </summary>
    private static (string senza, string commento) SeparaCommentoScl(string riga)
    {
        var idxLine = riga.IndexOf("//", StringComparison.Ordinal);
        if (idxLine >=0) return (riga[..idxLine], riga[(idxLine + 2)..].Trim());
        var idxBlock = riga.IndexOf("(*", StringComparison.Ordinal);
        if (idxBlock >= 0)
        {
            var fine = riga.IndexOf("*)", idxBlock + 2, StringComparison.Ordinal);
            var commento = fine > idxBlock ? riga[(idxBlock + 2)..fine].Trim() : riga[(idxBlock + 2)..].Trim();
            return (riga[..idxBlock], commento);
        }
        return (riga, "");
    }

    /// <summary>
    /// Recursive descent over a shared index. Each nested call consumes lines up to its own
    /// terminator and returns with i after it, so the caller carries on with the next sibling.
    /// </summary>
    private static List<CampoStrutturaDb> ParseCampiStructTestuale(string[] righe, ref int i)
    {
        var campi = new List<CampoStrutturaDb>();
        while (i < righe.Length)
        {
            var (rawRiga,comm) = SeparaCommentoScl(righe[i]);
            // Attribute blocks in braces are removed before parsing, so "{ S7_SetPoint := 'True'}"
            // does not hide the declaration.
            var riga = Regex.Replace(rawRiga, @"\{[^}]*\}","").Trim();
            // The index moves on before the checks, so a terminator line is consumed by the level
            // that stops on it.
            i++;
            if (riga.Length==0) continue;
            // END_STRUCT ends the current level. END_VAR, BEGIN, END_DATA_BLOCK and END_TYPE end
            // it as well, which also stops every enclosing level in turn.
            if (Regex.IsMatch(riga, @"^(?:END_STRUCT|END_VAR|BEGIN|END_DATA_BLOCK|END_TYPE)\b", RegexOptions.IgnoreCase)) break;
            // Section headers such as VAR or RETAIN without a colon are skipped.
            if (Regex.IsMatch(riga, @"^(?:VAR|STRUCT|NON_RETAIN|RETAIN)\b", RegexOptions.IgnoreCase) && !riga.Contains(':')) continue;
            var idxColon = riga.IndexOf(':');
            if (idxColon <=0) continue;
            var nome = riga[..idxColon].Trim().Trim('"');
            var resto = riga[(idxColon + 1)..].Trim();
            string? startVal = null;
            var idxAssegn = resto.IndexOf(":=", StringComparison.Ordinal);
            // The start value is the text after ":=", without the trailing semicolon. Example:
            // "Speed : Real := 1.5;" gives name Speed, type Real and start value 1.5.
            if (idxAssegn >=0) { startVal = resto[(idxAssegn + 2)..].Trim().TrimEnd(';').Trim(); resto = resto[..idxAssegn].Trim(); }
            resto = resto.TrimEnd(';').Trim();
            // A name containing a space is not a declaration and is skipped.
            if (nome.Length==0 || nome.Contains(' ')) continue;
            // Array[lo..hi] of T - elemento array Struct annidato se T == "Struct"
            if (ProvaParseArrayType(resto, out var lo, out var hi, out var elemTipo))
            {
                // For "Array[0..3] of Struct" the element's members are read from the following
                // lines, and TipoGrezzo keeps the full array text.
                if (elemTipo.Equals("Struct", StringComparison.OrdinalIgnoreCase))
                {
                    var baseChildren = ParseCampiStructTestuale(righe, ref i);
                    campi.Add(new CampoStrutturaDb(nome, resto, comm, startVal, baseChildren, lo, hi, "Struct"));
                }
                else
                {
                    campi.Add(new CampoStrutturaDb(nome, resto, comm, startVal, null, lo, hi, elemTipo));
                }
                continue;
            }
            // A plain Struct member parses its children recursively. The parser resumes after the
            // matching END_STRUCT.
            if (resto.Equals("Struct", StringComparison.OrdinalIgnoreCase))
            {
                var children = ParseCampiStructTestuale(righe, ref i);
                campi.Add(new CampoStrutturaDb(nome, "Struct", comm, startVal, children));
            }
            else
            {
                // Quotes around a type name are removed so UDT names match udtMap keys. Example:
                // "\"UDT_Motor\"" becomes UDT_Motor.
                campi.Add(new CampoStrutturaDb(nome, resto.Trim('"'), comm, startVal));
            }
        }
        return campi;
    }

    /// <summary>
    /// Lays out a data block with one offset cursor shared across all recursion, so offsets
    /// continue through nested structs and arrays. Each emitted member becomes a "blocco_db"
    /// candidate.
    /// </summary>
    private static void EmettiMembriDataBlock(string nomeDbRaw, int? numeroDb, bool layoutStandard,
        IReadOnlyList<CampoStrutturaDb> campiRadice,
        IReadOnlyDictionary<string, IReadOnlyList<CampoStrutturaDb>> udtMap,
        string relativo, List<CandidatoGrezzo> candidati)
    {
        var nomeDb = PulisciNomeSimbolo(nomeDbRaw);
        var cursore = new CursoreOffsetS7();
        // At most 2500 members are emitted per block. Once the limit is hit, nothing more is
        // emitted and the cursor stops moving.
        var emessi = 0;

        void Emetti(IReadOnlyList<CampoStrutturaDb> campi, string prefissoPercorso, string gruppoCorrente, int profondita)
        {
            // Nesting deeper than 8 levels is ignored, which stops runaway recursion through
            // self-referencing UDT names.
            if (profondita > 8 || emessi >= 2500) return;
            foreach (var campo in campi)
            {
                if (emessi>= 2500) return;
                var percorsoMembro = prefissoPercorso.Length==0 ? campo.Nome : prefissoPercorso + "." + campo.Nome;
                var gruppoEffettivo = prefissoPercorso.Length==0 ? nomeDb : gruppoCorrente;

                if (campo.ArrayInizio is not null && campo.ArrayFine is not null && campo.ArrayElementoTipo is not null)
                {
                    // Arrays start on an even byte and end on one. Example: an array after a
                    // single Bool at 0.0 starts at byte 2.
                    cursore.AllineaPari();
                    var lo = campo.ArrayInizio.Value;
                    var hi = campo.ArrayFine.Value;
                    var elemTipoTrim = campo.ArrayElementoTipo.Trim('"');
                    IReadOnlyList<CampoStrutturaDb>? subCampiArr = campo.SottoCampi;
                    // When an array of a UDT has no inline children, the layout is looked up in
                    // udtMap by the unquoted element type.
                    if (subCampiArr is null && udtMap.TryGetValue(elemTipoTrim, out var udtReg)) subCampiArr = udtReg;
                    for (var idx = lo; idx <= hi; idx++)
                    {
                        // Only the first MassimoElementiArrayEspansi elements are emitted, but
                        // every element still moves the cursor. Example: Array[0..99] of Int emits
                        // 64 Ints at bytes 0 to 126, and the next member starts at byte 200.
                        var espandi = (idx - lo) < MassimoElementiArrayEspansi;
                        var percorsoIdx = $"{percorsoMembro}[{idx}]";
                        if (subCampiArr is not null)
                        {
                            // Each struct element starts and ends on an even byte, so every
                            // element has the same stride.
                            cursore.AllineaPari();
                            if (espandi)
                            {
                                Emetti(subCampiArr, percorsoIdx, $"{nomeDb} · {campo.Nome}[{idx}]", profondita + 1);
                            }
                            else
                            {
                                // Elements past the cap advance the cursor through the same layout
                                // rules without adding candidates.
                                AvanzaCursoreSenzaEmettere(subCampiArr, cursore, udtMap, profondita + 1);
                            }
                            cursore.AllineaPari();
                        }
                        else
                        {
                            // Scalar elements past the cap call EmettiScalare with emetti false,
                            // which moves the cursor but adds nothing.
                            EmettiScalare(percorsoIdx, elemTipoTrim, campo.Commento, campo.ValoreIniziale,
                                nomeDb + " · " + campo.Nome, espandi);
                        }
                    }
                    cursore.AllineaPari();
                    continue;
                }

                IReadOnlyList<CampoStrutturaDb>? subCampi = campo.SottoCampi;
                // A member whose type names a known UDT is expanded like an inline struct.
                if (subCampi is null && udtMap.TryGetValue(campo.TipoGrezzo.Trim('"'), out var udt)) subCampi = udt;

                if (subCampi is not null)
                {
                    // Struttura/UDT: allinea e scende nei sotto-campi
                    cursore.AllineaPari();
                    // A top-level struct opens its own group, "DB · member". Deeper structs
                    // inherit their parent's group.
                    Emetti(subCampi, percorsoMembro, prefissoPercorso.Length==0? nomeDb + " · " + campo.Nome : gruppoEffettivo, profondita + 1);
                    cursore.AllineaPari();
                }
                else
                {
                    EmettiScalare(percorsoMembro, campo.TipoGrezzo, campo.Commento, campo.ValoreIniziale, gruppoEffettivo, emetti: true);
                }
            }
        }

        // Takes the next offset for one scalar and advances the cursor. It adds a candidate only
        // when emetti is true and the type is known.
        void EmettiScalare(string percorsoMembro, string tipoRaw, string? comm, string? startVal, string grp, bool emetti)
        {
            var (tipoNorm, sizeByte, isBool, noWordAlign) = ClassificaScalareS7(tipoRaw);
            int byteOff, bitOff;
            // Bools pack into consecutive bits. Example: three Bools take 0.0, 0.1 and 0.2, and an
            // Int after them starts at byte 2.
            if (isBool)
            {
                byteOff = cursore.Byte; bitOff = cursore.Bit;
                cursore.Bit++;
                if (cursore.Bit >= 8) { cursore.Byte++; cursore.Bit = 0; }
            }
            else
            {
                // When the fourth tuple value is true (every multi-byte or unknown type), the
                // value starts on an even byte. For Byte and SInt, only an open bit byte is
                // closed.
                if (noWordAlign) cursore.AllineaPari();
                else cursore.ChiudiBit();
                byteOff = cursore.Byte; bitOff = 0;
                // Example: String[10] has size 12, so placed at byte 2 it fills bytes 2 to 13 and
                // leaves the cursor at 14.
                cursore.Byte += sizeByte;
                // String: l'occupazione resta sempre pari
                if (tipoNorm == "String" && (cursore.Byte & 1) != 0) cursore.Byte++;
            }
            // An unknown type still reserves 2 bytes at an even offset but produces no candidate.
            if (!emetti || tipoNorm == null) return;

            emessi++;
            var simbolo = "\"" + nomeDb + "\"." + percorsoMembro;
            // The address is absolute only for a standard layout with a known number. Otherwise it
            // is the symbolic "DB".path, which ConsolidaERisolvi rewrites if a number turns up
            // later.
            var indirizzo = layoutStandard && numeroDb is not null
                ? FormattaIndirizzoDbS7(numeroDb.Value, tipoNorm, byteOff, bitOff)
                : simbolo;

            var commenti = new List<string>();
            if (!string.IsNullOrWhiteSpace(comm)) commenti.Add(comm);
            // The offset is recorded in the comment only for standard layouts. Optimized layouts
            // have no fixed offsets.
            if (layoutStandard) commenti.Add($"offset +{byteOff}.{bitOff}");
            if (!string.IsNullOrWhiteSpace(startVal)) commenti.Add("init=" + startVal);

            // OffsetByte and OffsetBit are stored only for standard layouts. ConsolidaERisolvi
            // uses them to rebuild the absolute address once the DB number is known.
            candidati.Add(new CandidatoGrezzo
            {
                Simbolo = simbolo, Indirizzo = indirizzo, Tipo = tipoNorm, Categoria = "blocco_db",
                Gruppo = numeroDb is not null ? $"DB{numeroDb.Value} ({nomeDb})" : grp,
                Commento = string.Join(" · ", commenti),
                Fonte = relativo, NomeBloccoDb = nomeDb, OffsetByte = layoutStandard ? byteOff : null,
                OffsetBit = layoutStandard ? bitOff : null, DbStandard = layoutStandard,
            });
        }

        // Starts at depth 0 with the DB name as the root group.
        Emetti(campiRadice, "", nomeDb, 0);
    }

    /// <summary>
    /// Repeats the layout rules of Emetti and EmettiScalare without emitting anything. Any change
    /// to alignment or sizes must be made in both places, or offsets after truncated arrays shift.
    /// </summary>
    private static void AvanzaCursoreSenzaEmettere(IReadOnlyList<CampoStrutturaDb> campi, CursoreOffsetS7 cursore,
        IReadOnlyDictionary<string, IReadOnlyList<CampoStrutturaDb>> udtMap, int profondita)
    {
        if (profondita > 8) return;
        foreach (var campo in campi)
        {
            if (campo.ArrayInizio is not null && campo.ArrayFine is not null && campo.ArrayElementoTipo is not null)
            {
                cursore.AllineaPari();
                var lo = campo.ArrayInizio.Value;
                var hi = campo.ArrayFine.Value;
                // Reversed bounds give zero elements, so the array only aligns the cursor.
                var count = Math.Max(0, hi - lo + 1);
                var elemTipoTrim = campo.ArrayElementoTipo.Trim('"');
                IReadOnlyList<CampoStrutturaDb>? subCampiArr = campo.SottoCampi;
                if (subCampiArr is null && udtMap.TryGetValue(elemTipoTrim, out var udtReg)) subCampiArr = udtReg;
                for (var idx = 0; idx < count; idx++)
                {
                    if (subCampiArr is not null)
                    {
                        cursore.AllineaPari();
                        AvanzaCursoreSenzaEmettere(subCampiArr, cursore, udtMap, profondita + 1);
                        cursore.AllineaPari();
                    }
                    else
                    {
                        // The element is classified once per index. The result is the same for
                        // every index.
                        var (tipoNorm, sizeByte, isBool, noWordAlign) = ClassificaScalareS7(elemTipoTrim);
                        if (isBool)
                        {
                            cursore.Bit++;
                            if (cursore.Bit >= 8) { cursore.Byte++; cursore.Bit = 0; }
                        }
                        else
                        {
                            if (noWordAlign) cursore.AllineaPari();
                            else cursore.ChiudiBit();
                            cursore.Byte += sizeByte;
                            if (tipoNorm == "String" && (cursore.Byte & 1) != 0) cursore.Byte++;
                        }
                    }
                }
                cursore.AllineaPari();
                continue;
            }
            var subCampi = campo.SottoCampi;
            if (subCampi is null && udtMap.TryGetValue(campo.TipoGrezzo.Trim('"'), out var udt)) subCampi = udt;
            if (subCampi is not null)
            {
                cursore.AllineaPari();
                AvanzaCursoreSenzaEmettere(subCampi, cursore, udtMap, profondita + 1);
                cursore.AllineaPari();
            }
            else
            {
                var (tipoNorm, sizeByte, isBool, noWordAlign) = ClassificaScalareS7(campo.TipoGrezzo);
                if (isBool)
                {
                    cursore.Bit++;
                    if (cursore.Bit >= 8) { cursore.Byte++; cursore.Bit = 0; }
                }
                else
                {
                    if (noWordAlign) cursore.AllineaPari();
                    else cursore.ChiudiBit();
                    cursore.Byte += sizeByte;
                    if (tipoNorm == "String" && (cursore.Byte & 1) != 0) cursore.Byte++;
                }
            }
        }
    }

    /// <summary>
    /// Returns the normalized type name, its byte size, whether it is a Bool, and whether it starts
    /// on an even byte. Bool has size 0 because it consumes bits through the cursor.
    /// </summary>
    private static (string? tipo, int size, bool isBool, bool noWordAlign) ClassificaScalareS7(string raw)
    {
        var t = raw.Trim().Trim('"');
        if (t.StartsWith("String", StringComparison.OrdinalIgnoreCase))
        {
            var m = Regex.Match(t, @"\[(\d+)\]");
            // The declared String length is clamped to 1..254, and 254 is used when none is given.
            // Two header bytes are added, so String[20] takes 22 bytes and a bare String 256.
            var cap = m.Success && int.TryParse(m.Groups[1].Value, out var c) ? Math.Clamp(c, 1, 254) : 254;
            return ("String", 2 + cap, false, true);
        }
        if (t.StartsWith("WString", StringComparison.OrdinalIgnoreCase))
        {
            var mw = Regex.Match(t, @"\[(\d+)\]");
            var capW = mw.Success && int.TryParse(mw.Groups[1].Value, out var cw) ? cw : 254;
            return (null, 4 + 2 * capW, false, true);
        }
        // Date and S5Time map to Word, TOD to DWord, and LWord, ULInt and LTime to ULInt.
        // Byte-sized types need no even start.
        return t.ToUpperInvariant() switch
        {
            "BOOL" => ("Bool", 0, true, false),
            "BYTE" or "CHAR" or "USINT" => ("Byte", 1, false, false),
            "SINT" => ("SInt", 1, false, false),
            "INT" => ("Int", 2, false, true),
            "WORD" or "DATE" or "S5TIME" => ("Word", 2, false, true),
            "UINT" => ("UInt", 2, false, true),
            "DINT" => ("DInt", 4, false, true),
            "DWORD" or "TOD" or "TIME_OF_DAY" => ("DWord", 4, false, true),
            "UDINT" => ("UDInt", 4, false, true),
            "TIME" => ("Time", 4, false, true),
            "REAL" => ("Real", 4, false, true),
            "LREAL" => ("LReal", 8, false, true),
            "LINT" => ("LInt", 8, false, true),
            "LWORD" or "ULINT" or "LTIME" => ("ULInt", 8, false, true),
            "DTL" => (null, 12, false, true),
            "DATE_AND_TIME" or "DT" => (null, 8, false, true),
            _ => (null, 2, false, true),
        };
    }

    /// <summary>
    /// Indirizzo assoluto in un DB a layout standard: Bool = "DB&lt;nr&gt;.DBX&lt;byte&gt;.&lt;bit&gt;", altri tipi = "DB&lt;nr&gt;.DB&lt;B|W|D&gt;&lt;offset&gt;".
    /// </summary>
    internal static string FormattaIndirizzoDbS7(int numeroDb, string tipoNorm, int byteOff, int bitOff) => tipoNorm switch
    {
        "Bool" => $"DB{numeroDb}.DBX{byteOff}.{bitOff}",
        "Byte" or "SInt" => $"DB{numeroDb}.DBB{byteOff}",
        "Int" or "Word" or "UInt" => $"DB{numeroDb}.DBW{byteOff}",
        _ => $"DB{numeroDb}.DBD{byteOff}",
    };

    // ════════════════════════════════════════════════════════════════════════
    // ██ EXCEL OPEN XML (xlsx/xlsm senza dipendenze NuGet)
    // ════════════════════════════════════════════════════════════════════════

    private static void EstraiDaExcelOpenXml(string file, string relativo, List<CandidatoGrezzo> candidati)
    {
        // Reads .xlsx/.xlsm directly as a zip archive with LINQ to XML, without a spreadsheet
        // library.
        using var archive = System.IO.Compression.ZipFile.OpenRead(file);
        // sharedStrings
        var sharedStrings = new List<string>();
        // Shared strings are stored in workbook order so "s" cells can index them. Rich-text runs
        // are joined into one string.
        var entryStrings = archive.GetEntry("xl/sharedStrings.xml");
        if (entryStrings is not null)
        {
            using var s = entryStrings.Open();
            var docS = XDocument.Load(s);
            foreach (var si in docS.Root?.Elements() ?? System.Linq.Enumerable.Empty<XElement>())
            {
                if (si.Name.LocalName != "si") continue;
                // Stringa semplice o rich text (più segmenti `t`)
                var testoSi = string.Concat(si.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value));
                sharedStrings.Add(testoSi);
            }
        }

        // Without workbook.xml, sheet names are unknown and the file yields nothing.
        var entryWb = archive.GetEntry("xl/workbook.xml");
        if (entryWb is null) return;
        var sheetNames = new List<string>();
        var sheetRelIds = new List<string?>();
        using (var sw = entryWb.Open())
        {
            var docWb = XDocument.Load(sw);
            foreach (var sheet in docWb.Descendants().Where(e => e.Name.LocalName == "sheet"))
            {
                sheetNames.Add(sheet.Attribute("name")?.Value?.Trim() ?? "Sheet" + (sheetNames.Count+1));
                sheetRelIds.Add(sheet.Attributes().FirstOrDefault(a => a.Name.LocalName == "id" && a.Name.Namespace != XNamespace.None)?.Value);
            }
        }
        var relTargets = new Dictionary<string, string>(StringComparer.Ordinal);
        var entryRels = archive.GetEntry("xl/_rels/workbook.xml.rels");
        if (entryRels is not null)
        {
            using var rs = entryRels.Open();
            foreach (var rel in XDocument.Load(rs).Descendants().Where(e => e.Name.LocalName == "Relationship"))
            {
                var relId = rel.Attribute("Id")?.Value;
                var relTarget = rel.Attribute("Target")?.Value;
                if (!string.IsNullOrEmpty(relId) && !string.IsNullOrEmpty(relTarget))
                    relTargets[relId] = relTarget.StartsWith('/') ? relTarget.TrimStart('/') : "xl/" + relTarget;
            }
        }

        for (var idx = 0; idx < sheetNames.Count; idx++)
        {
            // Each sheet is read from the part its relationship id points to, or from
            // xl/worksheets/sheet{n}.xml when no relationship is found. When that part is missing,
            // the sheet is skipped.
            var percorsoFoglio = sheetRelIds[idx] is { } rid && relTargets.TryGetValue(rid, out var tgt)
                ? tgt
                : $"xl/worksheets/sheet{idx + 1}.xml";
            var entrySheet = archive.GetEntry(percorsoFoglio);
            if (entrySheet is null) continue;
            using var ss = entrySheet.Open();
            var docSheet = XDocument.Load(ss);
            // Griglia righe (max 32 colonne per riga)
            var rowsAll = new List<string[]>();
            foreach (var row in docSheet.Descendants().Where(e => e.Name.LocalName == "row"))
            {
                var celleR = new Dictionary<int, string>();
                var maxCol = -1;
                var counter = 0;
                foreach (var cell in row.Elements().Where(e => e.Name.LocalName == "c"))
                {
                    // The column comes from the cell reference letters. Without a reference, the
                    // cell takes the column after the previous one.
                    var idxCell = IndiceColonnaExcel(cell.Attribute("r")?.Value, counter);
                    counter = idxCell + 1;
                    var tipo = cell.Attribute("t")?.Value;
                    string testo;
                    // "s" cells index the shared strings, and an index out of range gives an empty
                    // text. "inlineStr" cells join their t runs. Other cells use their raw v
                    // value.
                    if (tipo == "s")
                    {
                        var v = cell.Elements().FirstOrDefault(x => x.Name.LocalName == "v")?.Value ?? "";
                        testo = int.TryParse(v, out var vIdx) && vIdx >=0 && vIdx < sharedStrings.Count ? sharedStrings[vIdx] : "";
                    }
                    else if (tipo == "inlineStr")
                    {
                        testo = string.Concat(cell.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value));
                    }
                    else
                    {
                        testo = cell.Elements().FirstOrDefault(x => x.Name.LocalName == "v")?.Value ?? "";
                    }
                    testo = testo.Trim();
                    if (testo.Length >0)
                    {
                        celleR[idxCell] = testo;
                        if (idxCell > maxCol) maxCol = idxCell;
                    }
                }
                // Rows without any non-empty cell are dropped.
                if (maxCol < 0) continue;
                // Rows are cut to 32 columns. Cells beyond column AF are ignored, and gaps are
                // filled with empty strings so column positions stay aligned.
                var arr = new string[Math.Min(maxCol + 1, 32)];
                for (var c = 0; c < arr.Length; c++)
                    arr[c] = celleR.TryGetValue(c, out var t) ? t : "";
                rowsAll.Add(arr);
                if (rowsAll.Count >= MassimoFileEsterniScansionati) break;
            }
            var file2 = Path.GetFileNameWithoutExtension(file);
            var nomeFoglio = idx < sheetNames.Count ? (sheetNames[idx]?.Trim() ?? "") : "";
            // The group label is the file name, plus " · sheet" when the sheet name differs from
            // it.
            var sorgenteEff = string.IsNullOrEmpty(nomeFoglio) || nomeFoglio.Equals(file2, StringComparison.OrdinalIgnoreCase)
                ? file2
                : file2 + " · " + nomeFoglio;
            EstraiVariabiliDaGrigliaTabellare(rowsAll, sorgenteEff, relativo, candidati);
        }
    }

    /// <summary>Indice 0..n per <c>r="A5"</c>; fallback sequenza se assente o illeggibile.</summary>
    private static int IndiceColonnaExcel(string? cellRef, int fallback)
    {
        // Letters are read in base 26. Example: "AB12" gives 1*26+2 = 28, which becomes index 27.
        // A reference without leading letters returns the fallback.
        if (string.IsNullOrEmpty(cellRef)) return fallback;
        var col = 0;
        var letters = 0;
        foreach (var ch in cellRef)
        {
            if (ch is >= 'A' and <= 'Z') { col = col * 26 + (ch - 'A' + 1); letters++; }
            else if (ch is >= 'a' and <= 'z') { col = col * 26 + (ch - 'a' + 1); letters++; }
            else break;
        }
        return letters <= 0 ? fallback : col - 1;
    }

    // ════════════════════════════════════════════════════════════════════════
    // ██ CSV/SDF (STEP 7), ASC (simboli STEP 7), CSV/TSV generici, MARKDOWN
    // ════════════════════════════════════════════════════════════════════════

    private static void EstraiDaTabellaCsvOSdf(string file, string relativo, List<CandidatoGrezzo> candidati)
    {
        var righe = File.ReadAllLines(file);
        if (righe.Length==0) return;

        // Tabella simboli STEP 7 (.asc): righe a larghezza fissa con prefisso "126,".
        if (file.EndsWith(".asc", StringComparison.OrdinalIgnoreCase) && righe[0].StartsWith("126,", StringComparison.Ordinal))
        {
            foreach (var r in righe)
            {
                // Only lines starting with that prefix and at least 40 characters long are read.
                if (!r.StartsWith("126,", StringComparison.Ordinal) || r.Length < 40) continue;
                // The symbol is taken from characters 4 to 27, and the address, type and comment
                // from character 28 on.
                var parti = r.Substring(4, Math.Min(24, r.Length - 4)).Trim();
                var resto = r.Substring(28).Trim();
                // Example: remainder "M 10.3  BOOL  Pump on" gives the address built from "M10.3",
                // type BOOL and comment "Pump on". Lines that do not match are skipped.
                var m = Regex.Match(resto, @"^(?<area>[IQMEAB]+)\s*(?<off>\d+(?:\.\d+)?)\s+(?<tp>[A-Za-z0-9_]+)\s*(?<comm>.*)$");
                if (!m.Success) continue;
                var addr = RisolutoreTagPlc.NormalizzaIndirizzoTag(m.Groups["area"].Value + m.Groups["off"].Value);
                candidati.Add(new CandidatoGrezzo
                {
                    Simbolo = parti.Length >0 ? parti : addr,
                    Indirizzo = addr,
                    Tipo = GestoreMonitorLoggerPlc.NormalizzaNomeTipo(m.Groups["tp"].Value),
                    Categoria = "tabella_tag",
                    Gruppo = "Simboli STEP 7 · " + Path.GetFileNameWithoutExtension(file),
                    Commento = m.Groups["comm"].Value.Trim(),
                    Fonte = relativo,
                });
            }
            return;
        }

        var headerLine = righe.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "";
        // Picks the separator from the first non-blank line. Semicolons win ties with commas, and
        // a tab wins when it outnumbers the winner. Example: "Name;Address;Type" has two
        // semicolons and no commas or tabs, so ';' is used.
        var sep = headerLine.Count(c => c == ';') >= headerLine.Count(c => c == ',') ? (headerLine.Count(c => c == '\t') > headerLine.Count(c => c == ';') ? '\t' : ';') : (headerLine.Count(c => c == '\t') > headerLine.Count(c => c == ',') ? '\t' : ',');
        var grid = new List<string[]>(Math.Min(righe.Length, 5000));
        // Only the first 5000 lines are read, and blank lines are dropped.
        foreach (var r in righe.Take(5000))
        {
            if (string.IsNullOrWhiteSpace(r)) continue;
            grid.Add(SplitRigaCsv(r, sep));
        }

        // In an .sdf file whose first row has at least three fields and a direct address in the
        // second field, every row is read as Symbol;Address;Type;Comment with no header.
        if (file.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase) && grid.Count>0 && grid[0].Length >= 3)
        {
            var indirizzoRaw = RisolutoreTagPlc.NormalizzaIndirizzoTag(grid[0][1].Replace(" ",""));
            if (EIndirizzoProtocolloDiretto(indirizzoRaw))
            {
                // SDF canonico STEP 7: Symbol;Address;DataType;Comment
                foreach (var fields in grid)
                {
                    if (fields.Length < 3) continue;
                    var addr = RisolutoreTagPlc.NormalizzaIndirizzoTag(fields[1].Replace(" ",""));
                    if (addr.Length==0) continue;
                    candidati.Add(new CandidatoGrezzo
                    {
                        Simbolo = fields[0].Length >0? fields[0] : addr,
                        Indirizzo = addr,
                        Tipo = GestoreMonitorLoggerPlc.NormalizzaNomeTipo(fields[2]),
                        Categoria = "tabella_tag",
                        Gruppo = "Simboli SDF · " + Path.GetFileNameWithoutExtension(file),
                        Commento = fields.Length > 3? fields[3] : "",
                        Fonte = relativo,
                    });
                }
                return;
            }
        }

        // Anything else goes to the generic grid reader, which must find a header row itself.
        EstraiVariabiliDaGrigliaTabellare(grid, Path.GetFileNameWithoutExtension(file), relativo, candidati);
    }

    /// <summary>
    /// Reads every pipe table in a Markdown file separately. The most recent heading names the
    /// group, and each table is passed to the generic grid reader.
    /// </summary>
    private static void EstraiDaTabellaMarkdown(string file, string relativo, List<CandidatoGrezzo> candidati)
    {
        var righe = File.ReadAllLines(file);
        var bloccoCorrente = new List<string[]>();
        var ultimoTitolo = Path.GetFileNameWithoutExtension(file);

        void ScaricaBlocco()
        {
            if (bloccoCorrente.Count >= 2)
                EstraiVariabiliDaGrigliaTabellare(bloccoCorrente, ultimoTitolo, relativo, candidati);
            bloccoCorrente.Clear();
        }

        foreach (var r in righe)
        {
            var t = r.Trim();
            if (t.StartsWith('#'))
            {
                // A heading ends the current table before it changes the group title.
                ScaricaBlocco();
                var titolo = t.TrimStart('#').Trim();
                if (titolo.Length >0) ultimoTitolo = Path.GetFileNameWithoutExtension(file) + " · " + titolo;
                continue;
            }
            // Only lines that start and end with '|' and are longer than three characters count as
            // table rows. Any other line ends the current table.
            if (t.StartsWith('|') && t.EndsWith('|') && t.Length >3)
            {
                // Backticks and asterisks around cells are trimmed. Example: "`DB5.DBX0.0`"
                // becomes DB5.DBX0.0.
                var celle = t[1..^1].Split('|').Select(c => c.Trim().Trim('`','*')).ToArray();
                // Separator rows such as "|---|:--:|" are dropped, so the header row sits directly
                // above the data rows.
                if (celle.All(c => c.Length==0 || Regex.IsMatch(c, @"^:?-{2,}:?$"))) continue;
                bloccoCorrente.Add(celle);
            }
            else if (bloccoCorrente.Count >0) ScaricaBlocco();
        }
        // Flushes the last table, which may end at the end of the file.
        ScaricaBlocco();
    }

    /// <summary>
    /// Turns a grid of text cells into candidates. It finds a header row, maps columns to roles,
    /// then reads every row below the header.
    /// </summary>
    private static void EstraiVariabiliDaGrigliaTabellare(
        IReadOnlyList<string[]> griglia, string nomeSorgente, string relativo, List<CandidatoGrezzo> candidati)
    {
        if (griglia.Count < 2) return;
        // Intestazione cercata tra le prime 20 righe: serve una colonna indirizzo, oppure una colonna simbolo
        // accompagnata da colonne di confronto (prima/before/proposta).
        var idxRigaHeader = -1;
        int colDiretto = -1, colSimbolo = -1, colTipo = -1, colSlot = -1, colQuadro = -1, colFoglio = -1;
        var colPath = -1;
        var colCommentiExtra = new List<int>();
        // Only the first 20 rows are searched for a header, and never the last row, so at least
        // one data row remains.
        for (var r = 0; r < Math.Min(20, griglia.Count - 1); r++)
        {
            var header = griglia[r];
            if (header.Count(c => c.Length > 0) < 2) continue;
            var cDiretto = -1;
            var cSim = -1;
            var cTp = -1;
            var cSl = -1;
            var cQt = -1;
            var cFg = -1;
            var cPath = -1;
            var commentiExtra = new List<int>();
            for (var c = 0; c < header.Length; c++)
            {
                var t = header[c].Trim().ToLowerInvariant();
                if (t.Length == 0) continue;
                // Each header cell takes at most one role, checked in this order: address, symbol,
                // type, slot, cabinet, sheet, path, comment. Within each role, only the first
                // matching column is kept.
                if (cDiretto < 0 && t is "indirizzo" or "indirizzo plc" or "indirizzo cpu" or "address" or "operand" or "logical address"
                    or "plc address" or "bit" or "i/o" or "operando" or "canale" or "io" or "registro plc")
                    cDiretto = c;
                else if (cSim < 0 && t is "nome" or "name" or "nome variabile" or "symbol" or "simbolo" or "segnale" or "tag" or "sigla/item"
                         or "sigla" or "campo" or "segnale progetto" or "parametro" or "variable")
                    cSim = c;
                else if (cTp < 0 && t is "tipo" or "data type" or "datatype" or "type" or "formato")
                    cTp = c;
                else if (cSl < 0 && t is "slot" or "modulo" or "scheda")
                    cSl = c;
                else if (cQt < 0 && t is "quadro" or "cabinet" or "panel")
                    cQt = c;
                else if (cFg < 0 && t is "foglio" or "pagina" or "sheet")
                    cFg = c;
                else if (cPath < 0 && t is "path" or "area" or "percorso" or "famiglia" or "macchina" or "gruppo" or "utenza" or "group" or "analizzatore")
                    cPath = c;
                else if (t.Contains("comment") || t.Contains("descri") || t.Contains("note") || t.Contains("nota")
                         || t is "unità" or "unita" or "unit" or "divisore" or "morsetto oem")
                    commentiExtra.Add(c);
            }
            if (cDiretto < 0)
            {
                // A header without an address column is accepted only when it has a symbol column
                // and some header cell mentions "prima", "before" or "proposta".
                if (cSim < 0) continue;
                // Senza colonna indirizzo accetta solo fogli con colonne di confronto.
                if (!header.Any(x => x.Contains("prima", StringComparison.OrdinalIgnoreCase)
                    || x.Contains("before", StringComparison.OrdinalIgnoreCase)
                    || x.Contains("proposta", StringComparison.OrdinalIgnoreCase)))
                    continue;
            }
            // The first row that qualifies becomes the header. Rows above it are ignored.
            idxRigaHeader = r;
            colDiretto = cDiretto;
            colSimbolo = cSim;
            colTipo = cTp;
            colSlot = cSl;
            colQuadro = cQt;
            colFoglio = cFg;
            colPath = cPath;
            colCommentiExtra = commentiExtra;
            break;
        }
        if (idxRigaHeader < 0) return;

        var occorrenzeIndirizzo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Counts how often each raw address text appears below the header, but only when there is
        // also a slot column. The counts feed the repeated-channel check.
        if (colDiretto >= 0 && colSlot >= 0)
        {
            for (var r = idxRigaHeader + 1; r < griglia.Count; r++)
            {
                var row = griglia[r];
                if (colDiretto >= row.Length) continue;
                var aRaw = row[colDiretto].Trim();
                if (aRaw.Length >0)
                    occorrenzeIndirizzo[aRaw] = occorrenzeIndirizzo.GetValueOrDefault(aRaw) + 1;
            }
        }
        for (var r = idxRigaHeader + 1; r < griglia.Count; r++)
        {
            var row = griglia[r];
            var addrRaw0 = colDiretto >= 0 && colDiretto < row.Length ? row[colDiretto].Trim() : "";
            var vera = colSimbolo >= 0 && colSimbolo < row.Length ? row[colSimbolo].Trim() : "";
            var tp = colTipo >= 0 && colTipo < row.Length ? row[colTipo].Trim() : "";
            var percorso = colPath >= 0 && colPath < row.Length ? row[colPath].Trim() : "";
            var sl = colSlot >= 0 && colSlot < row.Length ? row[colSlot].Trim() : "";
            var qt = colQuadro >= 0 && colQuadro < row.Length ? row[colQuadro].Trim() : "";
            var fg = colFoglio >= 0 && colFoglio < row.Length ? row[colFoglio].Trim() : "";
            // Every comment column with text contributes, except cells that hold just "—".
            var commenti = colCommentiExtra
                .Where(idx => idx < row.Length && !string.IsNullOrWhiteSpace(row[idx]) && row[idx] != "—")
                .Select(idx => row[idx].Trim()).ToList();
            var addrRaw = RisolutoreTagPlc.NormalizzaIndirizzoTag(addrRaw0.Replace(" ",""));
            var diretto = addrRaw.Length >0 && EIndirizzoProtocolloDiretto(addrRaw);
            // A row without a direct address is kept only when its symbol contains a dot or starts
            // with DB_. All other rows are dropped.
            var simbolicoNudo = !diretto && (vera.Contains('.') || vera.StartsWith("DB_", StringComparison.OrdinalIgnoreCase));
            if (!diretto && !simbolicoNudo) continue;

            // Stesso indirizzo ripetuto su più slot: è un canale di scheda, non un indirizzo CPU;
            // le righe senza simbolo né commento vengono scartate.
            var firmaDup = diretto && colSlot >= 0 && sl.Length > 0
                && occorrenzeIndirizzo.GetValueOrDefault(addrRaw0) > 1;
            // A repeated channel row with no symbol and no comment has nothing to tell it apart
            // and is dropped.
            if (firmaDup && vera.Length ==0 && commenti.Count ==0)
                continue;

            // The symbol falls back to the first two comment cells joined, then to the address.
            var simbolo = vera.Length > 0 ? vera : (commenti.Count > 0 ? string.Join(" · ", commenti.Take(2)) : addrRaw);
            // A path value of 16 characters or less is prefixed to the symbol, unless the symbol
            // already starts with it.
            if (percorso.Length > 0 && !simbolo.StartsWith(percorso, StringComparison.OrdinalIgnoreCase) && percorso.Length <= 16)
                simbolo = percorso + " · " + simbolo;
            // A repeated channel gets an address built as cabinet_slot_address, for example
            // "Q1_3_I0.0". Rows without a direct address use their symbol as the address.
            var addrRaw2 = firmaDup
                ? (qt.Length > 0 ? qt + "_" : "") + sl + "_" + addrRaw
                : (diretto ? addrRaw : vera);
            // A type column wins. Otherwise the type is derived from the address and the symbol.
            var tipoFinale = tp.Length > 0 ? GestoreMonitorLoggerPlc.NormalizzaNomeTipo(tp) : DeduciTipoDaIndirizzoOFormato(addrRaw2, "", simbolo);
            var gruppoParts = new List<string>();
            if (firmaDup)
            {
                gruppoParts.Add($"Canale scheda {sl} ({addrRaw}) — verificare offset I/O CPU");
            }
            else if (sl.Length > 0)
                gruppoParts.Add("Slot " + sl);
            if (qt.Length > 0) gruppoParts.Add("Quadro " + qt);
            if (fg.Length > 0) gruppoParts.Add("Foglio " + fg);
            gruppoParts.AddRange(commenti);
            // The group is the source name plus the cabinet, or else plus the path value. The
            // slot, sheet and comments go into the comment field.
            var gruppoEff = qt.Length > 0
                ? nomeSorgente + " · Quadro " + qt
                : percorso.Length > 0
                    ? nomeSorgente + " · " + percorso
                    : nomeSorgente;
            candidati.Add(new CandidatoGrezzo
            {
                Simbolo = simbolo,
                Indirizzo = addrRaw2,
                Tipo = tipoFinale,
                Categoria = (relativo.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || relativo.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase)) ? "tabella_tag" : "tabella_doc",
                Gruppo = gruppoEff,
                Commento = string.Join(" · ", gruppoParts),
                Fonte = relativo,
                NomeBloccoDb = EstraiNomeDbDaSimbolo(addrRaw2),
            });
        }
    }

    /// <summary>
    /// Splits one line on sep outside double quotes. A doubled quote inside quotes becomes one
    /// literal quote. Example with ';': a;"b;c";"d""e" gives a, b;c and d"e. Fields are trimmed.
    /// </summary>
    private static string[] SplitRigaCsv(string riga, char sep)
    {
        // Parser a stati minimale con supporto alle doppie virgolette.
        var campi = new List<string>();
        var cur = new System.Text.StringBuilder();
        var dentro = false;
        for (var i = 0; i < riga.Length; i++)
        {
            var ch = riga[i];
            if (ch == '"')
            {
                if (dentro && i + 1 < riga.Length && riga[i + 1] == '"')
                {
                    cur.Append('"');
                    i++;
                    continue;
                }
                dentro = !dentro;
                continue;
            }
            if (ch == sep && !dentro)
            {
                campi.Add(cur.ToString().Trim());
                cur.Clear();
                continue;
            }
            cur.Append(ch);
        }
        campi.Add(cur.ToString().Trim());
        return campi.ToArray();
    }

    // ════════════════════════════════════════════════════════════════════════
    // ██ JSON: ELENCHI TAG E MAPPE CHIAVE-VALORE
    // ════════════════════════════════════════════════════════════════════════

    private static void EstraiDaJsonPlc(string file, string relativo, Dictionary<string, int> mappaDbNumeri, List<CandidatoGrezzo> candidati)
    {
        // A manifest.json is first read as a snapshot manifest. It is then still parsed below as a
        // generic JSON catalog.
        if (Path.GetFileName(file).Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
        {
            try { LeggiManifestFotografiaTia(file, relativo, candidati, mappaDbNumeri); }
            catch { /* JSON imperfetto: continua con gli altri sorgenti del workspace */ }
        }
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var doc = JsonDocument.Parse(fs);
        var root = doc.RootElement;
        // Only an object root is read. Arrays and scalars yield nothing.
        if (root.ValueKind != JsonValueKind.Object) return;
        var gruppo = Path.GetFileNameWithoutExtension(file);

        // Elenco tag (tags: [...])
        foreach (var arrKey in new[]{ "tags","variabili","signals" })
        if (root.TryGetProperty(arrKey, out var el) && el.ValueKind == JsonValueKind.Array)
        {
            // Each array has its own counter, which both caps the array at 10,000 items and
            // decides whether the array produced anything.
            var counter = 0;
            foreach (var item in el.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // PrimoStringa takes the first key holding a non-empty string. Numeric values
                // under these keys are ignored.
                var nomeT = PrimoStringa(item, "name","nome","simbolo","symbol","tag","id");
                var addr = PrimoStringa(item, "address","indirizzo","plcAddress","logicalAddress","nodeId");
                var tipo = PrimoStringa(item, "dataType","tipo","type");
                var comm = PrimoStringa(item, "description","commento","comment","label","unit");
                if (nomeT.Length ==0 && addr.Length==0) continue;
                var addrOk = RisolutoreTagPlc.NormalizzaIndirizzoTag(addr);
                // An item without an address uses its name as the address.
                if (addrOk.Length==0) addrOk = nomeT;
                // Only direct addresses and dotted names are kept. A bare word like "Pump" is
                // skipped.
                if (!EIndirizzoProtocolloDiretto(addrOk) && !addrOk.Contains('.')) continue;
                var tipoNorm = tipo.Length>0? GestoreMonitorLoggerPlc.NormalizzaNomeTipo(tipo) : DeduciTipoDaIndirizzoOFormato(addrOk, "", nomeT);
                var gruppoEff = SottogruppoDaCatalogoJson(nomeT, addrOk, gruppo);
                candidati.Add(new CandidatoGrezzo
                {
                    Simbolo = nomeT.Length>0? nomeT : addrOk,
                    Indirizzo = addrOk, Tipo = tipoNorm, Categoria = "mappa_db_scada",
                    Gruppo = gruppoEff,
                    Commento = comm, Fonte = relativo, NomeBloccoDb = EstraiNomeDbDaSimbolo(nomeT),
                });
                counter++;
                if (counter >= 10_000) break;
            }
            // The first array that accepts any item ends the method, so key/value maps in the same
            // file are never read.
            if (counter >0) return;
        }

        // Mappa key=>value (stile export DB)
        var bestVal = default(JsonElement);
        // The first object found under values, parameters, liveValues or tagsMap is read as a map
        // of names to values.
        var bestOk = false;
        foreach (var vkKey in new[]{ "values","parameters","liveValues","tagsMap" })
        if (root.TryGetProperty(vkKey, out var vk) && vk.ValueKind == JsonValueKind.Object)
        {
            bestVal = vk;
            bestOk = true;
            break;
        }

        if (!bestOk)
        {
            // Without such a key, the root itself is read as a map when at least 3 of its first 12
            // properties, and at least half of those checked, are DB_ names or direct addresses.
            // Example: 12 checked with 6 hits qualifies, 5 hits does not.
            var hit = 0;
            var censiti = 0;
            foreach (var p in root.EnumerateObject())
            {
                censiti++;
                if (p.Name.StartsWith("DB_", StringComparison.OrdinalIgnoreCase)
                    || EIndirizzoProtocolloDiretto(p.Name))
                    hit++;
                if (censiti >= 12) break;
            }
            if (hit >= 3 && hit >= censiti / 2)
            {
                bestVal = root;
                bestOk = true;
            }
        }

        if (!bestOk) return;
        var contatore = 0;
        foreach (var property in bestVal.EnumerateObject())
        {
            var nomeProprieta = property.Name.Trim();
            // Property names shorter than three characters are skipped.
            if (nomeProprieta.Length < 3) continue;
            var addrRaw = RisolutoreTagPlc.NormalizzaIndirizzoTag(nomeProprieta);
            // A name must be a direct address or contain a dot. Anything else is dropped.
            var addrOk = EIndirizzoProtocolloDiretto(addrRaw) ? addrRaw : (nomeProprieta.Contains('.') ? nomeProprieta : string.Empty);
            if (addrOk.Length==0) continue;
            // Il valore serve a inferire il tipo e compare nel commento
            string tipoInferito;
            string commentoVal = "";
            // The value's JSON kind sets the type. Objects, arrays and null skip the property.
            switch (property.Value.ValueKind)
            {
                case JsonValueKind.True:
                case JsonValueKind.False:
                    tipoInferito = "Bool"; commentoVal = property.Value.GetBoolean() ? "true" : "false"; break;
                case JsonValueKind.Number:
                    {
                        var raw = property.Value.GetRawText();
                        // A number with '.', 'e' or 'E' in its raw text is Real. Integers are
                        // typed from the name, so "Tank.Level" gives Real and "Count" gives DInt.
                        tipoInferito = raw.Contains('.') || raw.Contains('e') || raw.Contains('E') ? "Real" : InferisciTipoNumericoDaNome(nomeProprieta);
                        commentoVal = raw;
                        break;
                    }
                case JsonValueKind.String:
                    {
                        var s = property.Value.GetString() ?? "";
                        tipoInferito = s.StartsWith("T#", StringComparison.OrdinalIgnoreCase) ? "Time" : "String";
                        // String values longer than 24 characters are cut and an ellipsis is
                        // appended in the comment.
                        commentoVal = s.Length <= 24 ? s : s[..24] + "\u2026";
                        break;
                    }
                default:
                    continue;
            }
            var segmenti = nomeProprieta.Replace("\"","").Split('.');
            // Example: "DB_Tank.Level.Value" becomes the symbol "DB_Tank".Level.Value, the group
            // "DB_Tank · Level" and the DB name DB_Tank. Direct addresses keep their own text as
            // symbol.
            var gruppoFile = !EIndirizzoProtocolloDiretto(addrOk) && segmenti.Length>=2 && segmenti[0].StartsWith("DB_", StringComparison.OrdinalIgnoreCase)
                ? "\"" + segmenti[0] + "\"." + string.Join('.', segmenti.Skip(1))
                : nomeProprieta;
            var gruppoEff = segmenti.Length>=3 ? segmenti[0] + " · " + segmenti[1] : segmenti[0];
            candidati.Add(new CandidatoGrezzo
            {
                Simbolo = gruppoFile,
                Indirizzo = EIndirizzoProtocolloDiretto(addrOk) ? addrOk : gruppoFile,
                Tipo = tipoInferito, Categoria = "mappa_db_scada",
                Gruppo = gruppoEff,
                Commento = commentoVal.Length>0? "Valore rilevato in " + gruppo + ": " + commentoVal : "Da " + gruppo,
                Fonte = relativo,
                NomeBloccoDb = !EIndirizzoProtocolloDiretto(addrOk) && segmenti.Length >=2? segmenti[0] : null,
            });
            contatore++;
            // At most 5000 map entries are read per file.
            if (contatore >= 5000) break;
        }
    }

    // ════════════════════════════════════════════════════════════════════════
    // ██ ROCKWELL L5X
    // ════════════════════════════════════════════════════════════════════════

    private static void EstraiDaRockwellL5X(string file, string relativo, List<CandidatoGrezzo> candidati)
    {
        // L5X files may reach 24M characters, above the default XML limit.
        var doc = CaricaXmlSicuro(file, 24 * 1024 * 1024);
        var datatypes = new Dictionary<string, List<(string nome,string tipo,string commento)>>(StringComparer.OrdinalIgnoreCase);
        // First collects the member lists of every user-defined type. Hidden members are left out,
        // and BIT is read as BOOL. Descendants flattens nested members into one list per type.
        foreach (var datatype in doc.Descendants().Where(x => x.Name.LocalName=="DataType"))
        {
            var nomeDT = datatype.Attribute("Name")?.Value?.Trim() ?? "";
            if (nomeDT.Length==0) continue;
            var membri = new List<(string,string,string)>();
            foreach (var member in datatype.Descendants().Where(x => x.Name.LocalName == "Member"))
            {
                if (string.Equals(member.Attribute("Hidden")?.Value, "true", StringComparison.OrdinalIgnoreCase)) continue;
                var nome = member.Attribute("Name")?.Value?.Trim() ?? "";
                var dt = member.Attribute("DataType")?.Value?.Trim() ?? "";
                if (dt.Equals("BIT", StringComparison.OrdinalIgnoreCase)) dt = "BOOL";
                var commento = member.Descendants().FirstOrDefault(d => d.Name.LocalName == "Description")?.Value?.Trim() ?? "";
                if (nome.Length >0 && dt.Length >0) membri.Add((nome, dt, commento));
            }
            if (membri.Count>0) datatypes[nomeDT] = membri;
        }

        foreach (var tag in doc.Descendants().Where(e => e.Name.LocalName == "Tag"))
        {
            var nomeTag = tag.Attribute("Name")?.Value?.Trim() ?? "";
            var typ = tag.Attribute("DataType")?.Value?.Trim() ?? "";
            var dims = tag.Attribute("Dimensions")?.Value?.Trim() ?? "";
            // Tags with more than one dimension (a space or comma in Dimensions) are skipped.
            if (nomeTag.Length==0 || dims.Contains(' ') || dims.Contains(',')) continue;
            var program = tag.Ancestors().FirstOrDefault(a => a.Name.LocalName == "Program")?.Attribute("Name")?.Value?.Trim();
            // Program-scoped tags get a "Program:<name>." prefix in the address only. The symbol
            // stays the bare tag name.
            var simb0 = string.IsNullOrEmpty(program) ? nomeTag : "Program:" + program + "." + nomeTag;
            var gruppoEff = string.IsNullOrEmpty(program) ? "Logix Controller · " + Path.GetFileNameWithoutExtension(file) : "Logix Program · " + program;
            var commento = tag.Descendants().FirstOrDefault(d => d.Name.LocalName=="Description")?.Value?.Trim() ?? "";
            // A one-dimensional array gets one candidate per element, at most 32. A Dimensions
            // value that does not parse is treated as a scalar.
            var arraySize = dims.Length>0 && int.TryParse(dims, out var v) && v>0 ? Math.Min(v, 32) : 0;

            // A null type means the data type is not atomic. The tag is then looked up as a
            // user-defined type.
            var tipo = NormalizzaTipoLogix(typ);
            if (tipo is not null)
            {
                if (arraySize == 0)
                {
                    candidati.Add(new CandidatoGrezzo
                    {
                        Simbolo = nomeTag, Indirizzo = simb0, Tipo = tipo, Categoria = "tabella_tag",
                        Gruppo = gruppoEff, Commento = commento, Fonte = relativo,
                    });
                }
                else
                {
                    for (var k = 0; k < arraySize; k++)
                    {
                        candidati.Add(new CandidatoGrezzo
                        {
                            Simbolo = nomeTag + "[" + k + "]", Indirizzo = simb0 + "[" + k + "]", Tipo = tipo, Categoria = "tabella_tag",
                            Gruppo = gruppoEff, Commento = commento, Fonte = relativo,
                        });
                    }
                }
            }
            else if (arraySize == 0 && datatypes.TryGetValue(typ, out var membri))
            {
                // A UDT tag contributes one candidate per atomic member, one level deep. Arrays of
                // UDTs and non-atomic members add nothing.
                foreach (var (membro,tipoMembro,comm) in membri)
                {
                    var t2 = NormalizzaTipoLogix(tipoMembro);
                    if (t2 is null) continue;
                    candidati.Add(new CandidatoGrezzo
                    {
                        Simbolo = nomeTag + "." + membro, Indirizzo = simb0 + "." + membro, Tipo = t2, Categoria = "blocco_db",
                        Gruppo = gruppoEff + " · " + nomeTag, Commento = comm.Length>0? comm : commento, Fonte = relativo,
                    });
                }
            }
        }
    }

    // ════════════════════════════════════════════════════════════════════════
    // ██ SCHNEIDER XST / XSY
    // ════════════════════════════════════════════════════════════════════════

    private static void EstraiDaSchneiderXst(string file, string relativo, List<CandidatoGrezzo> candidati)
    {
        // Reads every "variables" element, wherever it appears in the document.
        foreach (var variables in CaricaXmlSicuro(file).Descendants().Where(e => e.Name.LocalName == "variables"))
        {
            var nome = variables.Attribute("name")?.Value?.Trim() ?? "";
            var topo = variables.Attribute("topologicalAddress")?.Value?.Trim() ?? "";
            var typeName = variables.Attribute("typeName")?.Value?.Trim() ?? "BOOL";
            if (nome.Length == 0 && topo.Length == 0) continue;
            // A variable with a topological address that fails SchneiderTopoRx is skipped
            // entirely. One without an address keeps its name as the address.
            if (topo.Length > 0 && !SchneiderTopoRx.IsMatch(topo)) continue;
            // The topological address is uppercased, so %mw100 and %MW100 later merge into one
            // entry.
            var simb0 = topo.Length>0? topo.ToUpperInvariant() : nome;
            var commento = variables.Descendants().FirstOrDefault(d => d.Name.LocalName=="comment")?.Value?.Trim() ?? "";
            candidati.Add(new CandidatoGrezzo
            {
                Simbolo = nome.Length>0? nome : simb0, Indirizzo = simb0,
                Tipo = GestoreMonitorLoggerPlc.NormalizzaNomeTipo(typeName), Categoria = "tabella_tag",
                Gruppo = "Schneider · " + Path.GetFileNameWithoutExtension(file),
                Commento = commento, Fonte = relativo,
            });
        }
    }

    // ════════════════════════════════════════════════════════════════════════
    // ██ AUTOMATIONML
    // ════════════════════════════════════════════════════════════════════════

    private static void EstraiDaAutomationMl(string file, string relativo, List<CandidatoGrezzo> candidati)
    {
        // Reads InternalElement nodes that have a child Attribute whose Name contains "Address".
        // The address is the text of that attribute's Value child.
        foreach (var elemento in CaricaXmlSicuro(file).Descendants().Where(x => x.Name.LocalName == "InternalElement"))
        {
            var nomeEl = elemento.Attribute("Name")?.Value?.Trim() ?? "";
            var addrEl = elemento.Elements().FirstOrDefault(x => x.Name.LocalName == "Attribute" && x.Attribute("Name")?.Value?.Contains("Address", StringComparison.OrdinalIgnoreCase)==true);
            var addr = addrEl?.Elements().FirstOrDefault(x => x.Name.LocalName == "Value")?.Value?.Trim() ?? "";
            if (addr.Length==0) continue;
            var addrRaw = RisolutoreTagPlc.NormalizzaIndirizzoTag(addr);
            // Only direct addresses are kept. Elements that hold symbolic references add nothing.
            if (!EIndirizzoProtocolloDiretto(addrRaw)) continue;
            candidati.Add(new CandidatoGrezzo
            {
                Simbolo = nomeEl.Length>0? nomeEl : addrRaw, Indirizzo = addrRaw,
                Tipo = DeduciTipoDaIndirizzoOFormato(addrRaw, "", nomeEl), Categoria = "tabella_tag",
                Gruppo = "AutomationML · " + Path.GetFileNameWithoutExtension(file),
                Commento = "Estratto da AutomationML", Fonte = relativo,
            });
        }
    }

    // ════════════════════════════════════════════════════════════════════════
    // ██ CONSOLIDAMENTO, RISOLUZIONE E RAGGRUPPAMENTO
    // ════════════════════════════════════════════════════════════════════════

    private static (IReadOnlyList<GruppoCatalogoPlc> gruppi, IReadOnlyList<string> irrisolti,
        int totali, int conIndirizzoDiretto, int conSimboloPuro)
        ConsolidaERisolvi(
        List<CandidatoGrezzo> candidati,
        IReadOnlyDictionary<string, int> mappaDbNumeri,
        string? protocolloCommessa)
    {
        // ── A. Membri di DB standard: numero DB noto → indirizzo assoluto, altrimenti DB irrisolto
        var irrisolti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Step A. A standard-layout DB member is rebuilt as an absolute address once its number is
        // known. Example: offset 4.0, type Real and DB_Tank -> 12 give DB12.DBD4 in group "DB12
        // (DB_Tank)". Members without a number are listed as unresolved.
        foreach (var candidato in candidati)
        {
            if (candidato.DbStandard && candidato.OffsetByte is not null && !string.IsNullOrEmpty(candidato.NomeBloccoDb))
            {
                var nomeDb = PulisciNomeSimbolo(candidato.NomeBloccoDb);
                if (mappaDbNumeri.TryGetValue(nomeDb, out var nDb) && nDb > 0)
                {
                    candidato.Indirizzo = FormattaIndirizzoDbS7(nDb, candidato.Tipo, candidato.OffsetByte.Value, candidato.OffsetBit ?? 0);
                    if (!candidato.Gruppo.StartsWith($"DB{nDb}", StringComparison.OrdinalIgnoreCase))
                        candidato.Gruppo = $"DB{nDb} ({nomeDb})";
                }
                else
                {
                    irrisolti.Add(nomeDb);
                }
            }
            else if (!string.IsNullOrEmpty(candidato.NomeBloccoDb))
            {
                var nomeDb = PulisciNomeSimbolo(candidato.NomeBloccoDb);
                // Other references report a DB as unresolved only when its name starts with DB_
                // and no number is known for it.
                if (!mappaDbNumeri.ContainsKey(nomeDb) && nomeDb.StartsWith("DB_", StringComparison.OrdinalIgnoreCase))
                    irrisolti.Add(nomeDb);
            }
        }

        // ── B. Tabella simbolo→indirizzo dai candidati con indirizzo diretto, usata per risolvere i simbolici
        var tabelleSimboli = new Dictionary<string, (string indirizzo, string tipo, string commento)>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in candidati)
        {
            // Step B. Builds a table from normalized symbol to direct address. Entries whose
            // symbol is itself an address are left out. TryAdd keeps the first entry, so earlier
            // sources win.
            if (!EIndirizzoProtocolloDiretto(c.Indirizzo, protocolloCommessa)) continue;
            var chiaveSimbolo = ChiaveSimboloNormalizzata(c.Simbolo);
            if (chiaveSimbolo.Length ==0 || EIndirizzoProtocolloDiretto(chiaveSimbolo, protocolloCommessa)) continue;
            tabelleSimboli.TryAdd(chiaveSimbolo, (c.Indirizzo, c.Tipo, c.Commento));
        }

        foreach (var c in candidati)
        {
            if (EIndirizzoProtocolloDiretto(c.Indirizzo, protocolloCommessa)) continue;
            var chiaveSimbolo = ChiaveSimboloNormalizzata(c.Simbolo);
            var chiaveIndirizzo = ChiaveSimboloNormalizzata(c.Indirizzo);
            // A symbolic candidate is looked up first by its symbol, then by its address text.
            // Example: a tag table mapping Start to I0.0 turns a logic reference "Start" into
            // I0.0.
            if (tabelleSimboli.TryGetValue(chiaveSimbolo, out var hit) || tabelleSimboli.TryGetValue(chiaveIndirizzo, out hit))
            {
                c.Indirizzo = hit.indirizzo;
                // The looked-up type replaces only a Bool. Bool is the default that the name
                // heuristics fall back to.
                if (c.Tipo == "Bool" && hit.tipo != "Bool") c.Tipo = hit.tipo;
                if (c.Commento.Length ==0 && hit.commento.Length >0) c.Commento = hit.commento;
            }
            else if (string.Equals(protocolloCommessa, "OpcUa", StringComparison.OrdinalIgnoreCase)
                     && !c.Indirizzo.StartsWith("ns=", StringComparison.OrdinalIgnoreCase)
                     && c.Indirizzo.Contains('.'))
            {
                // For OPC UA projects, a dotted symbol with no match becomes a string node id.
                c.Indirizzo = ConvertiSimboloInNodeIdOpcUaS7(c.Indirizzo);
            }
        }

        // ── C. Deduplica
        var catalogo = new Dictionary<string, CandidatoGrezzo>(StringComparer.OrdinalIgnoreCase);
        // Indirizzi diretti che hanno già un simbolo proprio: i riferimenti `logica_plc` nudi allo stesso
        // indirizzo (simbolo == indirizzo) sono ridondanti e vengono scartati.
        var aliasLogicaSoloSimbolo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Collects direct addresses that some candidate labels with a real symbol.
        foreach (var c in candidati)
        {
            if (!EIndirizzoProtocolloDiretto(c.Indirizzo, protocolloCommessa)) continue;
            if (string.Equals(c.Simbolo, c.Indirizzo, StringComparison.OrdinalIgnoreCase)) continue;
            aliasLogicaSoloSimbolo.Add(c.Indirizzo);
        }
        foreach (var c in candidati)
        {
            // A "logica_plc" entry whose symbol equals its address adds nothing when another entry
            // already names that address, so it is dropped.
            if (c.Categoria == "logica_plc" && string.Equals(c.Simbolo, c.Indirizzo, StringComparison.OrdinalIgnoreCase) && aliasLogicaSoloSimbolo.Contains(c.Indirizzo))
                continue;
            var diretto = EIndirizzoProtocolloDiretto(c.Indirizzo, protocolloCommessa);
            // A direct entry is keyed by its address and its symbol, so one address with two
            // symbols stays as two entries. Symbolic entries are keyed by their normalized address
            // alone.
            var chiave = diretto ? "DIR|" + c.Indirizzo.ToUpperInvariant() + "|" + ChiaveSimboloNormalizzata(c.Simbolo)
                                    : "SYM|" + ChiaveSimboloNormalizzata(c.Indirizzo);
            if (!catalogo.TryGetValue(chiave, out var esistente))
            {
                catalogo[chiave] = c;
                continue;
            }
            // Vince la categoria con priorità maggiore; a parità, il commento più lungo.
            var esistenteDiretto = EIndirizzoProtocolloDiretto(esistente.Indirizzo, protocolloCommessa);
            var prioC = PrioritaCategoria(c.Categoria, diretto);
            var prioE = PrioritaCategoria(esistente.Categoria, esistenteDiretto);
            if (prioC > prioE || (c.Commento.Length > esistente.Commento.Length && prioC == PrioritaCategoria(esistente.Categoria, diretto)))
            {
                // A replacement with no comment inherits the comment of the entry it replaces.
                if (c.Commento.Length == 0 && esistente.Commento.Length >0) c.Commento = esistente.Commento;
                catalogo[chiave] = c;
            }
        }

        // Sorting puts direct addresses and higher-priority categories first, so the
        // MassimoVariabiliCatalogo cut drops symbolic, low-priority entries first.
        var variabiliOrdinate = catalogo.Values
            .OrderByDescending(c => EIndirizzoProtocolloDiretto(c.Indirizzo, protocolloCommessa))
            .ThenByDescending(c => PrioritaCategoria(c.Categoria, EIndirizzoProtocolloDiretto(c.Indirizzo, protocolloCommessa)))
            .ThenBy(c => c.Gruppo, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Simbolo, StringComparer.OrdinalIgnoreCase)
            .Take(MassimoVariabiliCatalogo)
            .Select(c =>
            {
                var diretto = EIndirizzoProtocolloDiretto(c.Indirizzo, protocolloCommessa);
                // Only direct addresses have their type matched to the address width.
                var tipoFinale = diretto? AdattaTipoPerIndirizzoS7(c.Indirizzo, c.Tipo) : c.Tipo;
                // The id is the first 12 characters of Fingerprint.Of over address, symbol and
                // final type. The offset text has the form "+4.0" and appears only for
                // standard-layout members.
                return new VariabileCatalogoPlc(
                    Fingerprint.Of($"{c.Indirizzo}|{c.Simbolo}|{tipoFinale}").Substring(0, 12),
                    c.Simbolo, c.Indirizzo, tipoFinale,
                    c.Categoria, c.Gruppo, c.Commento, c.Fonte,
                    diretto, c.NomeBloccoDb != null ? PulisciNomeSimbolo(c.NomeBloccoDb) : null,
                    c.DbStandard && c.OffsetByte is not null ? $"+{c.OffsetByte}.{c.OffsetBit ?? 0}" : null);
            })
            .ToList();

        // ── D. Raggruppamento per categoria e gruppo
        var gruppi = variabiliOrdinate
            .GroupBy(v => (v.Categoria, v.Gruppo))
            .Select(g =>
            {
                var vs = g.ToList();
                var diretti = vs.Count(x => x.IndirizzoDiretto);
                // A group's DB name comes from its first member that has one, and its DB number
                // from the map.
                var nomiDb = vs.Select(x => x.NomeBloccoDb).FirstOrDefault(x => !string.IsNullOrEmpty(x));
                int? numDbReale = nomiDb != null && mappaDbNumeri.TryGetValue(nomiDb, out var nd) ? nd : (int?)null;
                // The group id is built the same way from category and group name, with a "grp-"
                // prefix.
                return new GruppoCatalogoPlc(
                    "grp-" + Fingerprint.Of($"{g.Key.Item1}|{g.Key.Item2}").Substring(0, 12),
                    g.Key.Item1, EtichettaCategoria(g.Key.Item1),
                    g.Key.Item2, vs[0].Fonte, vs.Count,
                    diretti, vs.Count - diretti,
                    nomiDb, numDbReale, vs);
            })
            .OrderByDescending(g => g.Diretti > 0)
            .ThenByDescending(g => PrioritaCategoria(g.Categoria, g.Diretti > 0))
            .ThenBy(g => g.Nome, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Totals count the trimmed catalog. Symbolic entries are the total minus the direct ones.
        var conDiretto = variabiliOrdinate.Count(v => v.IndirizzoDiretto);
        return (gruppi,
            irrisolti.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray(),
            variabiliOrdinate.Count, conDiretto, variabiliOrdinate.Count - conDiretto);
    }

    /// <summary>
    /// Allinea il tipo logico del candidato al tipo naturale dell'indirizzo S7 assoluto
    /// (es. un Bool dichiarato su un indirizzo word diventa Int; Word/UInt restano Word, Real/DWord su doppia word restano tali).
    /// </summary>
    private static string AdattaTipoPerIndirizzoS7(string indirizzo, string tipo)
    {
        // When the address helper reports no natural type, the declared type is kept.
        if (!AnalisiLogicaPlc.EIndirizzoS7Assoluto(indirizzo, out _, out var naturaleFisica) || string.IsNullOrEmpty(naturaleFisica))
            return tipo;
        // Follows the natural type of the address. On an "Int" address, Word and UInt become Word
        // and anything else becomes Int. On a "DInt" address, Real stays, DWord and UDInt become
        // DWord, and anything else becomes DInt.
        return naturaleFisica switch
        {
            "Int" when tipo is "Word" or "UInt" => "Word",
            "Int" => "Int",
            "DInt" when tipo is "Real" => "Real",
            "DInt" when tipo is "DWord" or "UDInt" => "DWord",
            "DInt" => "DInt",
            "Bool" => "Bool",
            "Byte" => "Byte",
            _ => tipo,
        };
    }

    /// <summary>
    /// Riconosce un indirizzo diretto: S7 assoluto, Modbus numerico (40001, HR10…), Schneider topologico,
    /// OPC UA NodeId; per EtherNet/IP anche un nome logico non quotato e senza spazi.
    /// </summary>
    public static bool EIndirizzoProtocolloDiretto(string? indirizzo, string? protocolloCommessa = null)
    {
        // Checks in order: absolute address, Modbus, topological address, OPC UA node id. Blank
        // input is never direct.
        if (string.IsNullOrWhiteSpace(indirizzo)) return false;
        var t = indirizzo.Trim();
        if (AnalisiLogicaPlc.EIndirizzoS7Assoluto(t, out _, out _)) return true;
        // Modbus forms are 5 or 6 digits starting with 0, 1, 3 or 4, or HR/IR/CO/DI plus a number,
        // each with an optional bit .0 to .15. Examples: "40001", "HR10.3".
        if (ModbusNumericoRx.IsMatch(t)) return true;
        if (SchneiderTopoRx.IsMatch(t)) return true; // `%MW100`, `%IW0.0`
        // A node id must start with "ns=" and contain a semicolon.
        if (t.StartsWith("ns=", StringComparison.OrdinalIgnoreCase) && t.Contains(';')) return true;
        // EtherNet/IP Logix: nome logico diretto se non quotato e senza spazi.
        if (string.Equals(protocolloCommessa, "EtherNetIp", StringComparison.OrdinalIgnoreCase)
            && !t.Contains('"') && !t.Contains(' ')) return true;
        return false;
    }

    private static string ConvertiSimboloInNodeIdOpcUaS7(string simbolo)
    {
        // Each dotted part loses its quotes and is requoted, with any index kept outside the
        // quotes. Example: "DB_Tank".Level[2] gives ns=3;s="DB_Tank"."Level"[2].
        var segmenti = simbolo.Split('.')
            .Select(p => p.Trim().Trim('"'))
            .Where(p => p.Length >0)
            .Select(p =>
            {
                var bracket = p.IndexOf('[');
                return bracket >0 ? "\"" + p[..bracket] + "\"" + p[bracket..] : "\"" + p + "\"";
            });
        return "ns=3;s=" + string.Join('.', segmenti);
    }

    /// <summary>
    /// Ranks categories when duplicates are merged and when the catalog is sorted.
    /// </summary>
    private static int PrioritaCategoria(string cat, bool diretto)
    {
        var p = cat switch
        {
            // Fonti live sopra qualunque fonte statica.
            "tia_live" => 90,
            "plcsim_live" => 85,
            "tabella_tag" => 80,
            "blocco_db" => 75,
            "tabella_doc" => 70,
            "mappa_db_scada" => 65,
            "watch_table" => 60,
            "logica_plc" => 40,
            _ => 30,
        };
        // A direct address adds 100, so any direct entry outranks any symbolic one. Example: a
        // direct tag table entry scores 180, above a symbolic live entry at 90.
        return p + (diretto? 100 : 0);
    }

    /// <summary>
    /// Display label for each category. Unknown categories all show as "Altre Fonti".
    /// </summary>
    private static string EtichettaCategoria(string cat) => cat switch
    {
        "tia_live" => "TIA Portal Live",
        "plcsim_live" => "PLCSIM Advanced Live",
        "tabella_tag" => "Tabelle Tag & I/O",
        "blocco_db" => "Data Block (DB / UDT)",
        "tabella_doc" => "Mappe & Tabelle Segnali",
        "mappa_db_scada" => "Catalogo DB & Telemetria",
        "watch_table" => "Watch Table Progetto",
        "logica_plc" => " Riferimenti Logica (FB/FC/SCL)",
        _ => "Altre Fonti",
    };

    /// <summary>
    /// Parses one-dimensional "Array[lo..hi] of T". Example: "Array[1..10] of Int" gives 1, 10 and
    /// Int. Reversed bounds, spans where hi - lo exceeds 4096, and a missing element type return
    /// false.
    /// </summary>
    private static bool ProvaParseArrayType(string raw, out int lo, out int hi, out string elemType)
    {
        lo = 0; hi = -1; elemType = "";
        var m = Regex.Match(raw.Trim(),
            @"^Array\s*\[\s*(-?\d+)\s*\.\.\s*(-?\d+)\s*\]\s*of\s+(.+)$",
            RegexOptions.IgnoreCase);
        if (!m.Success) return false;
        if (!int.TryParse(m.Groups[1].Value, out lo)) return false;
        if (!int.TryParse(m.Groups[2].Value, out hi)) return false;
        if (hi < lo) return false;
        if (hi - lo > 4096) return false;
        elemType = m.Groups[3].Value.Trim();
        return elemType.Length >0;
    }

    /// <summary>
    /// Key form for the DB and UDT maps: outer whitespace and quotes removed. Example: "
    /// \"DB_Tank\" " becomes DB_Tank.
    /// </summary>
    private static string PulisciNomeSimbolo(string? raw) => (raw ?? "").Trim().Trim('"');

    /// <summary>
    /// Lookup key for symbols: every quote and space removed and the text lowercased. Example:
    /// "\"DB_Tank\".Level" becomes db_tank.level.
    /// </summary>
    private static string ChiaveSimboloNormalizzata(string? raw) =>
        (raw ?? "").Trim().Replace("\"","").Replace(" ","").ToLowerInvariant();

    /// <summary>
    /// Returns the text before the first dot when it names a DB block. Examples:
    /// "\"DB_Tank\".Level" gives DB_Tank, "Motor_DB.Speed" gives Motor_DB, and numeric "DB5.DBX0.0"
    /// or "Tank.Level" give null.
    /// </summary>
    private static string? EstraiNomeDbDaSimbolo(string? raw)
    {
        var t = (raw ?? "").Trim();
        if (!t.Contains('.')) return null;
        var pre = t.Split('.', 2)[0].Trim('"');
        if (Regex.IsMatch(pre, @"^DB\d+$", RegexOptions.IgnoreCase)) return null;
        if (pre.StartsWith("DB", StringComparison.OrdinalIgnoreCase) || pre.EndsWith("_DB", StringComparison.OrdinalIgnoreCase))
            return pre;
        return null;
    }

    /// <summary>
    /// Callers pass at least two components, so the single-component branch only returns the name
    /// itself.
    /// </summary>
    private static string SottogruppoDaPercorso(IReadOnlyList<string> comps)
    {
        // Sottogruppo = secondo componente senza indice (es. "CMD" da "Static", "CMD[0]").
        if (comps.Count <= 1) return comps[0];
        var seg = comps[1];
        var idx = seg.IndexOf('[');
        return idx > 0 ? seg[..idx] : seg;
    }

    /// <summary>
    /// Gruppo per un tag JSON: "DB · prefisso.campo" se l'indirizzo è in un DB, altrimenti "prefisso · campo";
    /// senza punto nel nome ricade sul nome file.
    /// </summary>
    private static string SottogruppoDaCatalogoJson(string nome, string indirizzo, string nomeFileBase)
    {
        // Example: name "Tank.Level[3]" at address "DB5.DBD4" gives "DB5 · Tank.Level". Without a
        // DB address it gives "Tank · Level". A name without a dot at a DB address gives "DB5
        // (file)".
        var dbPiu = indirizzo.StartsWith("DB", StringComparison.OrdinalIgnoreCase) && indirizzo.Contains('.')
            ? indirizzo.Split('.', 2)[0].ToUpperInvariant() : "";
        if (nome.Contains('.'))
        {
            var comps = nome.Split('.');
            var prefissoGruppo = comps[0];
            var campoSecco = comps.Length>=2 ? comps[1] : comps[0];
            var i = campoSecco.IndexOf('[');
            if (i >0) campoSecco = campoSecco[..i];
            return dbPiu.Length >0 ? $"{dbPiu} · {prefissoGruppo}.{campoSecco}" : prefissoGruppo + " · " + campoSecco;
        }
        return dbPiu.Length > 0 ? dbPiu + " (" + nomeFileBase + ")" : nomeFileBase;
    }

    /// <summary>
    /// Returns the first key holding a non-blank string, trimmed. Non-string values are skipped,
    /// and an empty string means nothing was found.
    /// </summary>
    private static string PrimoStringa(JsonElement obj, params string[] chiavi)
    {
        foreach (var c in chiavi)
        {
            if (!obj.TryGetProperty(c, out var v) || v.ValueKind != JsonValueKind.String) continue;
            var t = v.GetString()?.Trim();
            if (!string.IsNullOrEmpty(t)) return t;
        }
        return "";
    }

    /// <summary>
    /// Looks up to 40 characters past the access for ":= value". Example: := TRUE or := NOT gives
    /// Bool, := 2.5 gives Real, and := 55 is typed from the last segment's name. Reads and other
    /// contexts use the name alone.
    /// </summary>
    private static string InferisciTipoDaContestoScl(string testo, int startIdx, int len, string ultimoSeg)
    {
        // Se subito dopo l'accesso c'è un'assegnazione (es. `:= 55;`) il valore indica il tipo
        var fine = Math.Min(testo.Length, startIdx + len + 40);
        var endChunk = testo[(startIdx + len) ..fine];
        var rx = Regex.Match(endChunk, @"^\s*:=\s*([^\s;]+)");
        if (rx.Success)
        {
            var val = rx.Groups[1].Value;
            if (val.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || val.Equals("FALSE", StringComparison.OrdinalIgnoreCase) || val.Equals("NOT", StringComparison.OrdinalIgnoreCase)) return "Bool";
            if (val.StartsWith("T#", StringComparison.OrdinalIgnoreCase)) return "Time";
            if (Regex.IsMatch(val, @"^-?\d+\.\d+$")) return "Real";
            if (Regex.IsMatch(val, @"^-?\d+$")) return InferisciTipoNumericoDaNome(ultimoSeg);
        }
        return InferisciTipoDaNomeSimbolo(ultimoSeg);
    }

    /// <summary>
    /// Substring rules checked in order, so the first match wins. Example: "FlowTotal" is Real
    /// because "flow" is checked before "total". Names without any keyword are Int.
    /// </summary>
    private static string InferisciTipoNumericoDaNome(string nome)
    {
        var l = nome.ToLowerInvariant();
        if (l.Contains("pct") || l.Contains("bar") || l.Contains("temp") || l.Contains("flow") || l.Contains("m3h") || l.Contains("level") || l.Contains("scaled") || l.Contains("freq") || l.Contains("hz") || l.Contains("ch4") || l.Contains("co2") || l.Contains("o2") || l.Contains("press") || l.Contains("real"))
            return "Real";
        if (l.Contains("ms") || l.Contains("time") || l.Contains("delay") || l.Contains("timeout"))
            return "Time";
        if (l.Contains("count") || l.Contains("total") || l.Contains("seq") || l.Contains("cycles"))
            return "DInt";
        return "Int";
    }

    /// <summary>
    /// Like the numeric rules, but the default is Bool, and state names containing "alarm" are not
    /// typed Int. Example: "Tank_Max" gives Real and "RunTime" gives Time.
    /// </summary>
    private static string InferisciTipoDaNomeSimbolo(string nome)
    {
        var l = nome.ToLowerInvariant();
        if (l.Contains("scaled") || l.Contains("pct") || l.Contains("temp") || l.Contains("press") || l.Contains("bar") || l.Contains("flow") || l.Contains("level") || l.Contains("setpoint") || l.Contains("speed") || l.Contains("value") || l.Contains("real") || l.Contains("min") || l.Contains("max") || l.Contains("limit") || l.Contains("hyst"))
            return "Real";
        if (l.Contains("delay") || l.Contains("timeout") || l.Contains("duration") || l.EndsWith("time") || l.EndsWith("ms"))
            return "Time";
        if ((l.Contains("state") && !l.Contains("alarm")) || l.Contains("step") || l.Contains("mode") || l.Contains("status") || l.Contains("code") || l.Contains("raw"))
            return "Int";
        if (l.Contains("count") || l.Contains("total") || l.Contains("cycles"))
            return "DInt";
        return "Bool";
    }

    /// <summary>
    /// An absolute address sets the base type and the display format adjusts it. Float or Real
    /// formats give Real, Hex turns Int into Word and DInt into DWord, and a DInt with a
    /// real-sounding name becomes Real. Without an absolute address, the format and then the name
    /// decide.
    /// </summary>
    private static string DeduciTipoDaIndirizzoOFormato(string indirizzo, string formato, string simbolo)
    {
        if (AnalisiLogicaPlc.EIndirizzoS7Assoluto(indirizzo, out _, out var tipoF) && !string.IsNullOrEmpty(tipoF))
        {
            if (formato.Contains("Float", StringComparison.OrdinalIgnoreCase) || formato.Contains("Real", StringComparison.OrdinalIgnoreCase))
                return "Real";
            if (formato.Contains("Hex", StringComparison.OrdinalIgnoreCase)) return tipoF == "Int" ? "Word" : tipoF == "DInt" ? "DWord" : tipoF;
            if (tipoF == "DInt" && InferisciTipoNumericoDaNome(simbolo) == "Real") return "Real";
            return tipoF;
        }
        if (!string.IsNullOrWhiteSpace(formato)) return GestoreMonitorLoggerPlc.NormalizzaNomeTipo(formato);
        return InferisciTipoDaNomeSimbolo(simbolo);
    }

    /// <summary>
    /// Atomic L5X types only. Null tells the caller the type is user-defined.
    /// </summary>
    private static string? NormalizzaTipoLogix(string dt) => dt.ToUpperInvariant() switch
    {
        "BOOL" => "Bool",
        "SINT" => "SInt",
        "USINT" => "Byte",
        "INT" => "Int",
        "UINT" => "UInt",
        "DINT" => "DInt",
        "UDINT" => "UDInt",
        "LINT" => "LInt",
        "ULINT" => "ULInt",
        "REAL" => "Real",
        "LREAL" => "LReal",
        "STRING" => "String",
        "BIT" => "Bool",
        _ => null,
    };

    /// <summary>
    /// Tipo di un tag PLCSIM Advanced: il tipo dichiarato se riconosciuto (e non Struct),
    /// altrimenti quello derivato dal tipo primitivo.
    /// </summary>
    private static string MappaTipoPlcsim(string dataType, string prim)
    {
        // The declared type is used when IndirizziPlc.Tipo accepts its normalized name and it is
        // not Struct. Otherwise the primitive decides, and unknown primitives give Bool.
        var nt = GestoreMonitorLoggerPlc.NormalizzaNomeTipo(dataType);
        if (IndirizziPlc.Tipo(nt) is not null && !dataType.Equals("Struct", StringComparison.OrdinalIgnoreCase))
            return nt;
        return prim switch
        {
            "Bool" => "Bool",
            "Int8" => "SInt",
            "UInt8" => "Byte",
            "Int16" => "Int",
            "UInt16" => "UInt",
            "Int32" => "DInt",
            "UInt32" => "UDInt",
            "Int64" => "LInt",
            "UInt64" => "ULInt",
            "Float" => "Real",
            "Double" => "LReal",
            _ => "Bool",
        };
    }

    // ════════════════════════════════════════════════════════════════════════
    // ██ HELPER RECORDS E STATO D'APPOGGIO ██
    // ════════════════════════════════════════════════════════════════════════

    private sealed class CursoreOffsetS7
    {
        /// <summary>
        /// Next free byte of the data block being laid out.
        /// </summary>
        public int Byte;
        /// <summary>
        /// Next free bit within Byte, from 0 to 7. It is non-zero only while Bools are being
        /// packed.
        /// </summary>
        public int Bit;
        /// <summary>
        /// Moves past a partly used bit byte. Example: Byte 3, Bit 2 becomes Byte 4, Bit 0. With
        /// Bit 0 nothing changes.
        /// </summary>
        public void ChiudiBit()
        {
            if (this.Bit >0)
            {
                this.Byte++;
                this.Bit = 0;
            }
        }

        /// <summary>
        /// Closes any open bit byte, then rounds up to an even byte. Examples: 3.0 becomes 4, and
        /// 4.1 becomes 5 and then 6.
        /// </summary>
        public void AllineaPari()
        {
            ChiudiBit();
            if ((this.Byte & 1) != 0) this.Byte++;
        }
    }

    /// <summary>
    /// A parsed member. SottoCampi holds inline struct children. The three array fields are either
    /// all set or all null, and TipoGrezzo keeps the full declared type text, including "Array[..]
    /// of".
    /// </summary>
    private sealed record CampoStrutturaDb(
        string Nome, string TipoGrezzo, string? Commento, string? ValoreIniziale,
        IReadOnlyList<CampoStrutturaDb>? SottoCampi = null, int? ArrayInizio = null, int? ArrayFine = null, string? ArrayElementoTipo = null);

    /// <summary>
    /// Mutable raw entry. Symbol, address, type, group and comment are rewritten during
    /// consolidation, while category and source stay as created.
    /// </summary>
    private sealed class CandidatoGrezzo
    {
        public required string Simbolo { get; set; }
        /// <summary>
        /// Either a direct address or symbolic text. ConsolidaERisolvi may replace symbolic text
        /// with a direct address.
        /// </summary>
        public required string Indirizzo { get; set; }
        public required string Tipo { get; set; }
        public required string Categoria { get; init; }
        public required string Gruppo { get; set; }
        public required string Commento { get; set; }
        public required string Fonte { get; init; }
        /// <summary>
        /// The DB name drives the unresolved list and the DB number shown on groups.
        /// </summary>
        public string? NomeBloccoDb { get; init; }
        /// <summary>
        /// Set only for standard-layout DB members. Together with OffsetBit and DbStandard it lets
        /// step A rebuild the absolute address.
        /// </summary>
        public int? OffsetByte { get; init; }
        public int? OffsetBit { get; init; }
        public bool DbStandard { get; init; }
    }

    /// <summary>
    /// One queued file. The length picks the size ceiling, and the write time orders files within
    /// the same priority.
    /// </summary>
    private sealed record VoceFileScansione(
        string PercorsoAssoluto, string EtichettaRelativa, string Estensione, long Lunghezza, DateTime UltimaModificaUtc);
}
