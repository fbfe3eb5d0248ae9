/*
 * Builds a case-insensitive map from PLC tag names to normalized addresses by merging five sources
 * in a fixed order: model tags, tag-table XML in the workspace, a snapshot manifest, a live tia
 * session, and finally the explicit map. A later source overwrites an earlier entry with the same
 * trimmed name, so the explicit map has the last word. The static class also pulls electrical
 * device codes out of free text and turns addresses, codes and symbols into search keys for
 * project documents. Two tool handlers read typed values from the S7 CPU declared for a project
 * and report that declaration together with the driver's registry data.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Dove il nome di una variabile diventa l'indirizzo che la CPU ha davvero.
/// </summary>
public static class RisolutoreTagPlc
{
    /// <summary>
    /// Matches an optional + or - sign, an optional 1–3 digit prefix, a device letter code, 1–4
    /// digits and an optional .1–2 digit suffix, with no letter or digit on either side. "-KM12"
    /// and "+2S3.1" match. "FB10" does not, because B10 is preceded by a letter.
    /// </summary>
    private static readonly Regex SiglaElettricaRx = new(
        @"(?<![A-Za-z0-9])(?:-|\+)?(?:[0-9]{1,3})?(?:SQ|QM|KM|KA|KT|YV|YB|B|S|F|HL|SB|SA|QF|FU|U|TA|TV|M|EV|FC|LS|PS|TS|FS|PT|TT|FT)[0-9]{1,4}(?:\.[0-9]{1,2})?(?![A-Za-z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static Dictionary<string, TagRisoltoPlc> CostruisciMappa(
        Project project,
        Func<string, IReadOnlyList<TagRisoltoPlc>>? tagModello,
        IAmbienteTia? tia,
        string? manifestFotografiaProve,
        JsonElement? mappaEsplicita)
    {
        // Keys ignore case, so "Motore" and "MOTORE" from different sources collapse into one
        // entry, and the last one registered wins.
        var mappa = new Dictionary<string, TagRisoltoPlc>(StringComparer.OrdinalIgnoreCase);
        // Every source funnels through this helper, so the trimming, quote stripping and default
        // type apply to all of them alike.
        void Registra(string nome, string indirizzo, string tipo, string commento, string fonte)
        {
            if (string.IsNullOrWhiteSpace(nome))
            {
                return;
            }
            // A null address becomes "", and an address that is not absolute S7 is kept as the
            // trimmed raw text.
            var ind = NormalizzaIndirizzoTag(indirizzo ?? "");
            // Quotes are stripped so that a symbol written as "Pompa1" and one written as Pompa1
            // share a key.
            var tn = nome.Trim().Trim('"');
            if (tn.Length == 0)
            {
                return;
            }
            // Only a null type falls back to "Bool"; an empty string stays empty after trimming.
            var voce = new TagRisoltoPlc(tn, ind, (tipo ?? "Bool").Trim(), (commento ?? "").Trim(), fonte);
            mappa[tn] = voce;
        }

        if (tagModello is not null)
        {
            foreach (var t in tagModello(project.ProjectId))
            {
                Registra(t.Nome, t.Indirizzo, t.Tipo, t.Commento, t.Fonte);
            }
        }

        // An exception from one XML file skips only that file, and the scan goes on with the
        // remaining files; entries already registered stay in the map.
        try
        {
            var root = project.Workspace.WorkPath;
            if (Directory.Exists(root))
            {
                foreach (var rel in NavigazioneFile.Scansiona(project.Workspace, "lavoro", root, CancellationToken.None).Percorsi
                             .Where(p => p.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                {
                    var file = new FileInfo(rel);
                    // Files above 5 × 1024 × 1024 = 5,242,880 bytes are skipped before they are
                    // parsed.
                    if (file.Length > 5L * 1024 * 1024)
                    {
                        continue;
                    }
                    try
                    {
                        LeggiTabellaXmlSePresente(rel, NavigazioneFile.Relativo(root, rel), Registra);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        // Snapshot tables are registered after the workspace XML, so a snapshot entry replaces an
        // XML entry with the same name.
        try
        {
            var manifest = ScegliManifestFotografia(project, manifestFotografiaProve);
            if (manifest is not null && File.Exists(manifest))
            {
                var fot = JsonSerializer.Deserialize<FotografiaTia>(File.ReadAllText(manifest), JsonOpts.Default);
                var baseDir = Path.GetDirectoryName(manifest)!;
                if (fot?.Voci is not null)
                {
                    // Only entries of type tabella_variabili that have no error and name a file
                    // are followed.
                    foreach (var v in fot.Voci.Where(x => x.Tipo == "tabella_variabili" && x.Errore is null && !string.IsNullOrWhiteSpace(x.File)))
                    {
                        // Only the file name from the manifest is kept, so every table is looked
                        // up in the manifest's own directory.
                        var f = Path.Combine(baseDir, Path.GetFileName(v.File!));
                        if (!File.Exists(f))
                        {
                            continue;
                        }
                        var tab = JsonSerializer.Deserialize<TabellaVariabili>(File.ReadAllText(f), JsonOpts.Default);
                        if (tab?.Variabili is null)
                        {
                            continue;
                        }
                        foreach (var v2 in tab.Variabili)
                        {
                            Registra(v2.Nome, v2.Indirizzo, v2.Tipo, v2.Commento, "fotografia TIA (" + tab.Tabella + ")");
                        }
                    }
                }
            }
        }
        catch
        {
        }

        // The live session is read only if the tia environment reports an attached session for the
        // project.
        if (tia is not null)
        {
            try
            {
                var sess = tia.Attached(project.ProjectId);
                if (sess is not null)
                {
                    var disp = tia.Dispositivi(project.ProjectId);
                    // With exactly one device its Id is used, with none an empty device id is
                    // passed, and with two or more the session contributes nothing at all.
                    var dev = disp.Count == 1 ? disp[0].Id : "";
                    if (disp.Count <= 1)
                    {
                        foreach (var tabV in tia.Variabili(project.ProjectId, dev))
                        {
                            foreach (var v in tabV.Variabili)
                            {
                                Registra(v.Nome, v.Indirizzo, v.Tipo, v.Commento, $"TIA PID {sess.Pid} ({tabV.Tabella})");
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        // The explicit map is applied last and accepts either a plain address string or an object
        // with indirizzo, tipo and commento.
        if (mappaEsplicita is { ValueKind: JsonValueKind.Object } me)
        {
            foreach (var p in me.EnumerateObject())
            {
                if (p.Value.ValueKind == JsonValueKind.String)
                {
                    var ind = p.Value.GetString() ?? "";
                    // The boolean result is ignored: when no absolute form comes back, the raw
                    // string is registered and the type is whatever the out value holds.
                    AnalisiLogicaPlc.EIndirizzoS7Assoluto(ind, out var assoluto, out var tipo);
                    Registra(p.Name, assoluto.Length > 0 ? assoluto : ind, tipo, "", "mappa_indirizzi parametro");
                    continue;
                }
                if (p.Value.ValueKind == JsonValueKind.Object)
                {
                    // Object values skip the absolute-address parse here, although Registra still
                    // normalizes the address; a missing tipo defaults to "Bool".
                    var ind = Args.Str(p.Value, "indirizzo", "");
                    Registra(p.Name, ind, Args.Str(p.Value, "tipo", "Bool"), Args.Str(p.Value, "commento", ""), "mappa_indirizzi parametro");
                }
            }
        }

        return mappa;
    }

    public static string NormalizzaIndirizzoTag(string grezzo)
    {
        var t = grezzo.Trim();
        if (t.Length == 0)
        {
            return "";
        }
        // Returns the absolute form when the text parses as one, otherwise the trimmed input
        // unchanged.
        return AnalisiLogicaPlc.EIndirizzoS7Assoluto(t, out var assoluto, out _) ? assoluto : t;
    }

    /// <summary>
    /// An explicit relative path wins and is resolved inside the workspace "prove" area; otherwise
    /// the most recently written manifest.json anywhere under fotografie-tia is used.
    /// </summary>
    private static string? ScegliManifestFotografia(Project project, string? relativoProve)
    {
        if (!string.IsNullOrWhiteSpace(relativoProve))
        {
            return project.Workspace.ResolveInside("prove", relativoProve);
        }
        var dir = Path.Combine(project.Workspace.EvidencePath, "fotografie-tia");
        if (!Directory.Exists(dir))
        {
            return null;
        }
        // Returns null when the directory holds no manifest, and the caller then skips the
        // snapshot source.
        return Directory.EnumerateFiles(dir, "manifest.json", SearchOption.AllDirectories)
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault()?.FullName;
    }

    private static void LeggiTabellaXmlSePresente(string file, string relativo, Action<string, string, string, string, string> registra)
    {
        // DTDs are rejected, no external resource is resolved, and a document above 8,388,608
        // characters throws.
        using var reader = System.Xml.XmlReader.Create(file, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1024L * 1024 * 8 });
        var doc = XDocument.Load(reader);
        var root = doc.Root;
        // Only the first SW.Tags.PlcTagTable that is a direct child of the root is read; any other
        // XML file registers nothing.
        var table = root?.Elements().FirstOrDefault(e => e.Name.LocalName == "SW.Tags.PlcTagTable");
        if (table is null)
        {
            return;
        }
        // Tags are collected at any depth under the table, and a tag without an AttributeList is
        // skipped.
        foreach (var tag in table.Descendants().Where(e => e.Name.LocalName == "SW.Tags.PlcTag"))
        {
            var attr = tag.Element("AttributeList");
            if (attr is null)
            {
                continue;
            }
            var nome = attr.Element("Name")?.Value;
            var tipo = attr.Element("DataTypeName")?.Value;
            var addr = attr.Element("LogicalAddress")?.Value;
            // The comment is the text of the first MultiLanguageText found at any depth, so with
            // several languages only the first one counts.
            var commento = tag.Descendants().FirstOrDefault(e => e.Name.LocalName == "MultiLanguageText")?.Value;
            if (!string.IsNullOrWhiteSpace(nome))
            {
                registra(nome, addr, tipo, commento, "lavoro/" + relativo);
            }
        }
    }

    /// <summary>Sigle elettriche internazionali in un testo libero.</summary>
    public static IReadOnlyList<string> EstraiSigleElettriche(string? testo)
    {
        if (string.IsNullOrWhiteSpace(testo))
        {
            return [];
        }
        // Results are upper-cased and de-duplicated, so "-km1" and "-KM1" in the same text yield
        // one "-KM1".
        return SiglaElettricaRx.Matches(testo)
            .Select(m => m.Value.ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Gathers candidate search keys from most to least specific, queries the document store with
    /// at most four of them, and returns at most three distinct current references.
    /// </summary>
    public static IReadOnlyList<RiferimentoSchemaPdf> CercaRiferimentiSchema(IDocumentStore documents, string? projectId, string simbolo, string? indirizzo, IReadOnlyDictionary<string, TagRisoltoPlc> mappaTag)
    {
        var chiavi = new List<string>();
        // Address keys come only from a %-prefixed address. "%I0.1" gives "%I0.1", "I0.1" and the
        // E-letter form "E0.1"; "%Q2.0" likewise adds "A2.0".
        if (!string.IsNullOrWhiteSpace(indirizzo) && indirizzo.StartsWith('%'))
        {
            chiavi.Add(indirizzo);
            chiavi.Add(indirizzo.TrimStart('%'));
            var u = indirizzo.TrimStart('%');
            if (u.StartsWith('I') && u.Length > 1 && char.IsDigit(u[1]))
            {
                chiavi.Add("E" + u[1..]);
            }
            else if (u.StartsWith('Q') && u.Length > 1 && char.IsDigit(u[1]))
            {
                chiavi.Add("A" + u[1..]);
            }
        }
        // A leading # and surrounding quotes are removed, so "#\"KM1\"" is searched as KM1.
        var s = simbolo.TrimStart('#').Trim('"');
        foreach (var sig in EstraiSigleElettriche(s))
        {
            chiavi.Add(sig);
        }
        // The lookup uses the caller's dictionary comparer; device codes in the tag comment become
        // keys too.
        if (mappaTag.TryGetValue(s, out var voce))
        {
            foreach (var sig in EstraiSigleElettriche(voce.Commento))
            {
                chiavi.Add(sig);
            }
        }
        // The bare symbol is a key only if it has at least three characters and no dot, which
        // leaves out member paths such as Db.Campo.
        if (s.Length >= 3 && !s.Contains('.'))
        {
            chiavi.Add(s);
        }

        var righe = new List<RiferimentoSchemaPdf>();
        var gia = new HashSet<string>(StringComparer.Ordinal);
        // Duplicates are removed ignoring case and only the first four keys are queried, so
        // address keys always come before symbol keys.
        foreach (var q in chiavi.Distinct(StringComparer.OrdinalIgnoreCase).Take(4))
        {
            foreach (var hit in documents.Search(projectId, q, 3))
            {
                if (!hit.Corrente)
                {
                    continue;
                }
                // One document, page and start line are reported once, even when several keys hit
                // the same spot.
                var chiave = $"{hit.DocumentId}:{hit.Pagina}:{hit.StartLine}";
                if (!gia.Add(chiave))
                {
                    continue;
                }
                // Excerpts longer than 180 characters are cut to 180 and end with an ellipsis;
                // line breaks become spaces.
                var frag = hit.Excerpt.Length > 180 ? hit.Excerpt[..180] + "…" : hit.Excerpt;
                righe.Add(new RiferimentoSchemaPdf(hit.DocumentId, hit.FileName, hit.Revisione, hit.Pagina, hit.Foglio, $"{hit.StartLine}-{hit.EndLine}", q, frag.Replace('\r', ' ').Replace('\n', ' ').Trim()));
                // Stops as soon as three references are collected, even if keys remain.
                if (righe.Count >= 3)
                {
                    return righe;
                }
            }
        }
        return righe;
    }

    public static string SlugFile(string testo, string predefinito)
    {
        // Every run of characters outside letters, digits, _ and - becomes one dash, then edge
        // dashes are trimmed and the result is lower-cased, so "Motore Nastro #2" becomes
        // "motore-nastro-2".
        var s = Regex.Replace((testo ?? "").Trim(), @"[^a-zA-Z0-9_\-]+", "-").Trim('-').ToLowerInvariant();
        if (s.Length == 0)
        {
            s = predefinito;
        }
        // The fallback is used as given and is cut to 48 characters like any other result.
        return s.Length <= 48 ? s : s[..48];
    }
}

/// <summary>
/// Pairs a CPU target with the maximum age at which a sample still counts as showing the current
/// state.
/// </summary>
public sealed record S7Connessione(S7Target Target, TimeSpan MaxSampleAge)
{
    public static TimeSpan FreschezzaPredefinita => TimeSpan.FromSeconds(5);
}

public sealed class S7ReadTool(
    Func<string, S7Connessione?> connessione,
    Func<string, IPlcReader> lettore,
    IClockSource clock) : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        Name: "s7_leggi",
        Description:
            "Legge uno o più indirizzi assoluti da una CPU Siemens S7 collegata al progetto. Formato: " +
            "DB<n>.DBX<b>.<bit>, DB<n>.DBB/DBW/DBD<b>, M<b>.<bit>, MB/MW/MD<b>, e gli stessi per I e Q. " +
            "Ogni valore torna con qualità e istante: un campione scaduto non prova lo stato attuale.",
        Effect: EffectClass.RuntimeRead,
        Parameters:
        [
            new("indirizzi", "string",
                "Indirizzi separati da virgola, ciascuno come «indirizzo:tipo». Tipi: Bool, Byte, Int, Word, DInt, DWord, Real. " +
                "Esempio: «DB1.DBW0:Int, M10.3:Bool, DB1.DBD4:Real».", Required: true),
        ]);

    /// <summary>
    /// The fingerprint combines the project, the declared target (or "assente") and the raw address
    /// text, so any change to one of these yields a different value.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) =>
        Fingerprint.Of([project.ProjectId, connessione(project.ProjectId)?.Target.Describe() ?? "assente", Args.Str(arguments, "indirizzi", "")]);

    /// <summary>
    /// Validates every entry before connecting, so one malformed entry fails the whole call without
    /// touching the CPU.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement arguments, CancellationToken ct)
    {
        var conn = connessione(ctx.Project.ProjectId);
        if (conn is null)
        {
            return ToolResult.Failure(
                "Nessuna connessione S7 dichiarata per questo progetto. Va configurata indicando indirizzo, rack e slot della CPU: il prodotto non la indovina.");
        }
        var richieste = new List<(string, PlcDataType)>();
        foreach (var voce in Args.Str(arguments, "indirizzi").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only the first colon splits, so "DB1.DBW0:Int" gives the address "DB1.DBW0" and the
            // type "Int".
            var parti = voce.Split(':', 2, StringSplitOptions.TrimEntries);
            if (parti.Length != 2)
            {
                return ToolResult.Failure($"«{voce}» non è nella forma «indirizzo:tipo». Esempio: DB1.DBW0:Int");
            }
            var ammessi = DriverRegistry.S7.SupportedTypes;
            // The type name is parsed ignoring case and must also be one of the types the S7
            // registry entry lists as supported.
            if (!Enum.TryParse<PlcDataType>(parti[1], ignoreCase: true, out var tipo) || !ammessi.Contains(tipo))
            {
                return ToolResult.Failure($"Tipo «{parti[1]}» sconosciuto. Ammessi: {string.Join(", ", ammessi)}.");
            }
            richieste.Add((parti[0], tipo));
        }
        if (richieste.Count == 0)
        {
            return ToolResult.Failure("Nessun indirizzo indicato.");
        }

        // The reader is created per call and disposed on exit; it connects only if it is not
        // already connected.
        using var driver = lettore(ctx.Project.ProjectId);
        try
        {
            // A connection failure becomes a failure result that names the target, instead of an
            // exception.
            if (!driver.IsConnected)
            {
                await driver.ConnectAsync(ct);
            }
        }
        catch (Exception ex)
        {
            return ToolResult.Failure(
                $"Collegamento alla CPU {conn.Target.Describe()} non riuscito: {ex.Message}. " +
                "Senza campione non si può affermare lo stato attuale.");
        }

        var campioni = await driver.ReadManyAsync(richieste, ct);
        // One timestamp, taken after the read, judges the freshness of every sample against the
        // connection's maximum sample age.
        var adesso = clock.Now;
        var voci = campioni.Select(c => new
        {
            indirizzo = c.Address,
            tipo = c.DataType.ToString(),
            valore = c.Value,
            qualita = c.Quality.ToString(),
            acquisitoIl = c.CapturedAt,
            provaLoStatoAttuale = c.ToProvenance(conn.MaxSampleAge).ProvesCurrentState(adesso),
            errore = c.Error,
        }).ToArray();
        // Counts the samples that prove the current state; this count drives both the summary text
        // and the overall quality.
        var attuali = voci.Count(v => v.provaLoStatoAttuale);

        // Overall quality is Good only when every returned sample proves the current state,
        // otherwise Uncertain, and it carries the connection's freshness limit.
        return ToolResult.Success(
            new
            {
                cpu = conn.Target.Describe(),
                letture = voci,
                riepilogo = $"{attuali} valori su {voci.Length} provano lo stato attuale",
                nota = "Driver S7 qualificato su banco, non su hardware reale: la lettura è reale, " +
                       "ma il comportamento con questa CPU non è ancora stato provato. I valori con qualità " +
                       "diversa da Good, o scaduti, non vanno usati come misura.",
            },
            new Provenance(
                SourceKind.LiveSample,
                "S7 " + conn.Target.Describe(),
                adesso,
                null,
                null,
                attuali == voci.Length ? SampleQuality.Good : SampleQuality.Uncertain,
                conn.MaxSampleAge));
    }
}

/// <summary>
/// Reports only declared configuration and registry metadata; it never opens a connection or reads
/// the CPU.
/// </summary>
public sealed class S7StatoTool(
    Func<string, S7Connessione?> connessione) : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        Name: "s7_stato_connessione",
        Description: "Dice se il progetto ha una CPU S7 dichiarata, con quali parametri, e fino a dove il driver è stato provato.",
        Effect: EffectClass.ReadOnlyAnalysis,
        Parameters: []);

    /// <summary>
    /// The empty fingerprint gives every call the same value, whatever the project or arguments.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    /// <summary>
    /// The freshness value is reported only when a connection is declared; the driver section
    /// always comes from the registry.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement arguments, CancellationToken ct)
    {
        var conn = connessione(ctx.Project.ProjectId);
        var driver = DriverRegistry.S7;
        return Task.FromResult(ToolResult.Success(
            new
            {
                connessioneDichiarata = conn is not null,
                cpu = conn?.Target.Describe(),
                freschezzaRichiesta = conn is not null ? conn.MaxSampleAge.ToString() : null,
                driver = new
                {
                    driver.Protocol,
                    libreria = driver.Library + " " + driver.LibraryVersion,
                    licenza = driver.License,
                    qualifica = driver.Qualification.ToString(),
                    evidenza = driver.QualificationEvidence,
                    formatoIndirizzi = driver.AddressFormat,
                    limiti = driver.Limits,
                },
                nota = conn is null
                    ? "Nessuna CPU dichiarata: gli strumenti di campo lavorano sul sistema simulato."
                    : "Da questa CPU Zalvoro legge soltanto: il driver non ha una scrittura, e non esiste uno strumento che scriva su una CPU reale.",
            }));
    }
}
