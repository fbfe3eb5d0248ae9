/*
 * Keeps one monitor session per project in a concurrent map, created on first use and keyed by
 * project id, and passes every status, catalog, read-command, authorized-write and CPU-command
 * call on to that session, which receives this instance and the project id. It also scans the
 * project's work and originals folders for TIA watch tables, Rockwell L5X and Schneider XST/XSY
 * exports and turns them into importable variable groups. Static helpers map vendor type names to
 * canonical ones, turn sample values into doubles, check a read-back value against the written one
 * and evaluate logger trigger conditions. Dispose disposes every session once and empties the map.
 * InvalidaProgetto blocks writes and disconnects only a session that already exists.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Gestore del readback PLC tipato: Monitor / Logger / Scrittura guardata su
/// PLC della commessa e PLCSIM Advanced.
/// </summary>
public sealed partial class GestoreMonitorLoggerPlc : IBancoMonitorControlloPlc, IBancoMonitorLetturaPlc, IDisposable
{
    /// <summary>
    /// These three public limits cap rows per table, live trend points and logger samples.
    /// </summary>
    public const int MaxRighePerTabella = 1000;
    public const int MaxPuntiTrendLive = 160;
    public const int MaxCampioniLogger = 100_000;

    private readonly Func<string, Project> leggiProgetto;
    /// <summary>
    /// Called with the project id. A null result means no PLC is configured, and
    /// DescriviBersaglioAttivo then reports "plc_commessa:assente".
    /// </summary>
    private readonly Func<string, ConfigurazionePlc?> configurazionePlc;
    private readonly Func<string, ConfigurazionePlc, IPlcReader?> apriLettore;
    private readonly Func<string, ConfigurazionePlc, IPlcController?> apriControllore;
    private readonly Func<string, IReadOnlyList<TagRisoltoPlc>?> tagModello;
    private readonly Func<string, IAmbienteTia> ambienteTia;
    private readonly Action<Artifact> salvaArtefatto;
    private readonly IClockSource clock;
    /// <summary>
    /// Optional and null when the constructor argument is left out.
    /// </summary>
    private readonly Func<string, string>? cartellaCommessa;

    /// <summary>Stato per-project delle sessioni di monitor.</summary>
    private readonly ConcurrentDictionary<string, SessioneProgetto> _sessioni = new(StringComparer.Ordinal);
    /// <summary>
    /// Never null after construction, because the constructor falls back to a new PontePlcsim.
    /// </summary>
    private readonly IPontePlcsim _pontePlcsim;
    /// <summary>
    /// Set by the first Dispose call so that later calls return at once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Stores each dependency as given. Only the PLCSIM bridge has a default.
    /// </summary>
    public GestoreMonitorLoggerPlc(
        Func<string, Project> leggiProgettoIn,
        Func<string, ConfigurazionePlc?> configurazionePlcIn,
        Func<string, ConfigurazionePlc, IPlcReader?> apriLettoreIn,
        Func<string, ConfigurazionePlc, IPlcController?> apriControlloreIn,
        Func<string, IReadOnlyList<TagRisoltoPlc>?> tagModelloIn,
        Func<string, IAmbienteTia> ambienteTiaIn,
        IPontePlcsim? pontePlcsim,
        Action<Artifact> salvaArtefattoIn,
        IClockSource clockIn,
        Func<string, string>? cartellaCommessaIn = null)
    {
        leggiProgetto = leggiProgettoIn;
        configurazionePlc = configurazionePlcIn;
        apriLettore = apriLettoreIn;
        apriControllore = apriControlloreIn;
        tagModello = tagModelloIn;
        ambienteTia = ambienteTiaIn;
        salvaArtefatto = salvaArtefattoIn;
        clock = clockIn;
        cartellaCommessa = cartellaCommessaIn;
        _pontePlcsim = pontePlcsim ?? new PontePlcsim();
    }

    // ----- sessioni per-project ---------------------------------------------

    private SessioneProgetto Sessione(Project project) =>
        _sessioni.GetOrAdd(project.ProjectId, _ => new SessioneProgetto(this, project.ProjectId));

    /// <summary>Modifica porta/rack/bersaglio della commessa: riaggancio (scritture ribloccate).</summary>
    public void InvalidaProgetto(string projectId)
    {
        // Uses TryGetValue rather than Sessione, so invalidating a project that never opened a
        // session does nothing and creates no session.
        if (_sessioni.TryGetValue(projectId, out var sessione))
            sessione.BloccaEDisconnetti("Configurazione PLC modificata: scritture ribloccate in sola lettura.");
    }

    /// <summary>Bersaglio effettivamente agganciato (per la guardia di scrittura).</summary>
    public string DescriviBersaglioAttivo(string projectId, string? bersaglioRichiesto)
    {
        // Looks the session up without creating one, so describing the target never starts a
        // session as a side effect.
        var sessione = _sessioni.TryGetValue(projectId, out var s) ? s : null;
        // The requested target wins when it is non-blank. Otherwise the session's selected target
        // is used, and otherwise "plc_commessa".
        var richiesto = NormalizzaCodiceBersaglio(bersaglioRichiesto, sessione?.BersaglioSelezionato);
        // A PLCSIM target code, matched on its prefix without regard to case, is returned exactly
        // as normalized.
        if (richiesto.StartsWith("plcsim_adv:", StringComparison.OrdinalIgnoreCase)) return richiesto;
        var cfg = configurazionePlc(projectId);
        // Any other code is reported as the project PLC tagged with the configuration's
        // fingerprint, so the same request gives a different string after the configuration
        // changes.
        return cfg is null ? "plc_commessa:assente" : "plc_commessa:" + cfg.Impronta;
    }

    /// <summary>
    /// Trims the request and falls back in order. Example: ("  ", null) gives "plc_commessa", and
    /// (" plcsim_adv:A ", anything) gives "plcsim_adv:A".
    /// </summary>
    private static string NormalizzaCodiceBersaglio(string? richiesto, string? corrente)
    {
        var trim = (richiesto ?? "").Trim();
        if (trim.Length > 0) return trim;
        return string.IsNullOrWhiteSpace(corrente) ? "plc_commessa" : corrente;
    }

    // ----- IBancoMonitorControlloPlc / IBancoMonitorLetturaPlc --------------

    public Task<object> StatoAsync(Project project, bool rinfrescaSubito, CancellationToken ct)
        => Sessione(project).StatoAsync(project, rinfrescaSubito, ct);

    public Task<object> ScopriImportabiliAsync(Project project, CancellationToken ct)
        => Sessione(project).ScopriImportabiliAsync(project, ct);

    public Task<object> CercaCatalogoAsync(Project project, string? query, string? gruppoId, string? categoria,
                                           string? filtroIndirizzo, int offset, int limite,
                                           bool forzaRiscansione, CancellationToken ct)
        => Sessione(project).CercaCatalogoAsync(project, query, gruppoId, categoria, filtroIndirizzo,
                                                offset, limite, forzaRiscansione, ct);

    /// <summary>
    /// Read commands go to the session marked as non-operator, with the caller's task id passed
    /// through unchanged.
    /// </summary>
    public Task<object> EseguiComandoLetturaAsync(Project project, JsonElement comando,
                                                  string? taskId, CancellationToken ct)
        => Sessione(project).EseguiComandoMonitorPlcAsync(comando, project, taskId, consentiOperazioniOperatore: false, ct);

    /// <summary>
    /// Operator commands share the same session path but are marked operatore: true with the fixed
    /// task id "monitor-logger".
    /// </summary>
    public Task<object> EseguiComandoOperatoreAsync(Project project, JsonElement comando, CancellationToken ct)
        => Sessione(project).EseguiComandoMonitorPlcAsync(comando, project, "monitor-logger", consentiOperazioniOperatore: true, ct);

    /// <summary>
    /// The authorized write path always passes scrivibileAPrescindere: true to the session, along
    /// with the pulse length, the rest value, the origin and the reason.
    /// </summary>
    public Task<EsitoScritturaMonitorPlc> ScriviAutorizzataAsync(
        Project project, string? bersaglioRichiesto, string indirizzo, string? tipo, object? valore,
        int impulsoMs, object? valoreRiposo, string origine, string? motivo, CancellationToken ct)
        => Sessione(project).InviaImpulsoAsync(project, indirizzo, tipo, valore, origine, motivo, ct,
                                         autorizzataEsplicitamente: true, bersaglioRichiesto: bersaglioRichiesto,
                                         impulsoMs: impulsoMs, valoreRiposoRaw: valoreRiposo);

    /// <summary>
    /// CPU run/stop requests from this entry point are always flagged as operator requests.
    /// </summary>
    public Task<PlcCpuState> ComandaCpuAutorizzataAsync(
        Project project, string? bersaglioRichiesto, bool run, string origine, string? motivo, CancellationToken ct)
        => Sessione(project).ComandaCpuAsync(project, bersaglioRichiesto, run, autorizzataEsplicitamente: true,
                                              origine, motivo, ct);

    public void Dispose()
    {
        // Dispose can be called more than once. Only the first call disposes the sessions.
        if (_disposed) return;
        _disposed = true;
        // Sessions are disposed before the map is cleared, so each stored session is disposed
        // exactly once here.
        foreach (var sessione in _sessioni.Values) sessione.Dispose();
        _sessioni.Clear();
    }

    // ----- importazione automatica per scoperta -----------------------------

    private static void ScansionaSorgentiProgetto(Project project, List<GruppoImportabilePlc> gruppi)
    {
        // Scans the work root first and then the originals root, so groups from the work folder
        // come first in the list.
        foreach (var (tipoRadice, radiceCorrente) in new[]
        {
            ("lavoro", project.Workspace.WorkPath),
            ("originali", project.Workspace.OriginalsPath)
        })
        {
            // A root folder that does not exist is skipped without error.
            if (!Directory.Exists(radiceCorrente)) continue;
            IEnumerable<string> files;
            try
            {
                // If scanning a root fails, that whole root is skipped and the other root is still
                // scanned.
                files = NavigazioneFile.Scansiona(project.Workspace, tipoRadice, radiceCorrente, CancellationToken.None).Percorsi;
            }
            catch
            {
                continue;
            }
            foreach (var file in files)
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                // Only these four extensions are parsed. Both .xst and .xsy go to the Schneider
                // parser.
                if (ext is not (".xml" or ".l5x" or ".xst" or ".xsy")) continue;
                try
                {
                    var fi = new FileInfo(file);
                    // Files larger than 6 MiB (6 × 1024 × 1024 = 6,291,456 bytes) are skipped, and
                    // so are files that disappeared after the scan.
                    if (!fi.Exists || fi.Length > 6L * 1024L * 1024L) continue;
                    // The root kind, a slash and the path relative to that root become the source
                    // label and the input for each group id.
                    var relativo = tipoRadice + "/" + NavigazioneFile.Relativo(radiceCorrente, file);
                    // Any parser exception is caught below, so one bad file never stops the scan
                    // of the others.
                    if (ext == ".xml") EstraiWatchTableSimaticMl(file, relativo, gruppi);
                    else if (ext == ".l5x") EstraiTagLogixL5X(file, relativo, gruppi);
                    else EstraiTagSchneiderXst(file, relativo, gruppi);
                }
                catch { /* ignora singoli file malformati/illeggibili */ }
            }
        }
    }

    /// <summary>
    /// Matches on LocalName, so the XML namespace does not matter. Only the first element whose
    /// name contains PlcWatchTable and does not end in Entry is read, so a file gives at most one
    /// group.
    /// </summary>
    private static void EstraiWatchTableSimaticMl(string file, string relativo, List<GruppoImportabilePlc> gruppi)
    {
        var doc = System.Xml.Linq.XDocument.Load(file);
        var wt = doc.Descendants().FirstOrDefault(e =>
            e.Name.LocalName.Contains("PlcWatchTable", StringComparison.Ordinal) &&
            !e.Name.LocalName.EndsWith("Entry", StringComparison.Ordinal));
        if (wt is null) return;
        // The table name is the first descendant named Name at any depth under the table. If it is
        // blank, the file name without its extension is used.
        var nomeWt = wt.Descendants().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value?.Trim();
        if (string.IsNullOrWhiteSpace(nomeWt)) nomeWt = Path.GetFileNameWithoutExtension(file);
        var vars = new List<VariabileImportabilePlc>();
        foreach (var e in wt.Descendants().Where(x => x.Name.LocalName.EndsWith("WatchTableEntry", StringComparison.Ordinal)))
        {
            var attrs = e.Elements().FirstOrDefault(x => x.Name.LocalName == "AttributeList");
            if (attrs is null) continue;
            // Address, Symbol/Name and DisplayFormat/DataTypeName are read only from the entry's
            // direct AttributeList child. Missing elements become empty strings.
            var addr = attrs.Elements().FirstOrDefault(x => x.Name.LocalName == "Address")?.Value?.Trim() ?? "";
            var sym = attrs.Elements().FirstOrDefault(x => x.Name.LocalName == "Symbol" || x.Name.LocalName == "Name")?.Value?.Trim() ?? "";
            var dataType = attrs.Elements().FirstOrDefault(x => x.Name.LocalName == "DisplayFormat" || x.Name.LocalName == "DataTypeName")?.Value?.Trim() ?? "";
            var comment = e.Descendants().FirstOrDefault(x => x.Name.LocalName == "MultiLanguageText")?.Value?.Trim() ?? "";
            // A present address is normalized and used. Otherwise the symbol stands in as the
            // address, and entries with neither are dropped.
            var at = addr.Length > 0 ? RisolutoreTagPlc.NormalizzaIndirizzoTag(addr) : sym;
            if (at.Length == 0) continue;
            var tipo = DeduciTipoDaIndirizzoOFormato(at, dataType);
            // The display name is the symbol when there is one and the address otherwise.
            vars.Add(new VariabileImportabilePlc(sym.Length > 0 ? sym : at, at, tipo, nomeWt, comment, "Watch Table TIA (" + relativo + ")"));
        }
        // The group id is "wt-" plus the first ten characters of the fingerprint of the relative
        // path, so rescanning the same file gives the same id. A table with no usable entries adds
        // no group.
        if (vars.Count > 0)
            gruppi.Add(new GruppoImportabilePlc("wt-" + Fingerprint.Of(relativo)[..10], "Watch Table TIA · " + nomeWt, relativo, vars));
    }
    /// <summary>
    /// Reads every Tag element at any depth. Unnamed tags and array tags (any non-empty Dimensions)
    /// are skipped.
    /// </summary>
    private static void EstraiTagLogixL5X(string file, string relativo, List<GruppoImportabilePlc> gruppi)
    {
        var doc = System.Xml.Linq.XDocument.Load(file);
        var vars = new List<VariabileImportabilePlc>();
        foreach (var tag in doc.Descendants().Where(e => e.Name.LocalName == "Tag"))
        {
            var nome = (tag.Attribute("Name")?.Value ?? "").Trim();
            var dt = (tag.Attribute("DataType")?.Value ?? "").Trim();
            var dim = (tag.Attribute("Dimensions")?.Value ?? "").Trim();
            if (nome.Length == 0 || dim.Length > 0) continue;
            var normDt = NormalizzaTipoLogix(dt);
            // Types that NormalizzaTipoLogix does not list, such as structured or user types, give
            // null and the tag is skipped.
            if (normDt is null) continue;
            // Tags inside a Program element get the address "Program:<program>.<tag>" and are
            // grouped under the program name. Controller-scoped tags keep the plain name and the
            // group "Controller".
            var programma = tag.Ancestors().FirstOrDefault(a => a.Name.LocalName == "Program")?.Attribute("Name")?.Value?.Trim();
            var indirizzo = string.IsNullOrEmpty(programma) ? nome : $"Program:{programma}.{nome}";
            var comment = tag.Descendants().FirstOrDefault(d => d.Name.LocalName == "Description")?.Value?.Trim() ?? "";
            vars.Add(new VariabileImportabilePlc(nome, indirizzo, normDt, programma ?? "Controller", comment, "Rockwell L5X (" + relativo + ")"));
            // Stops after 400 accepted tags per file. Skipped tags do not count toward the limit.
            if (vars.Count >= 400) break;
        }
        if (vars.Count > 0)
            gruppi.Add(new GruppoImportabilePlc("l5x-" + Fingerprint.Of(relativo)[..10], "Tag Logix · " + Path.GetFileName(file), relativo, vars));
    }

    /// <summary>
    /// Each element named "variables" is one variable, and a missing typeName is treated as BOOL.
    /// </summary>
    private static void EstraiTagSchneiderXst(string file, string relativo, List<GruppoImportabilePlc> gruppi)
    {
        var doc = System.Xml.Linq.XDocument.Load(file);
        var vars = new List<VariabileImportabilePlc>();
        foreach (var v in doc.Descendants().Where(e => e.Name.LocalName == "variables"))
        {
            var name = (v.Attribute("name")?.Value ?? "").Trim();
            var ta = (v.Attribute("topologicalAddress")?.Value ?? "").Trim();
            var typeName = (v.Attribute("typeName")?.Value ?? "BOOL").Trim();
            if (name.Length == 0) continue;
            // Only variables whose topological address starts with %M, which includes %MW, are
            // kept. Variables with other prefixes or no address are skipped.
            if (!ta.StartsWith("%MW", StringComparison.OrdinalIgnoreCase) && !ta.StartsWith("%M", StringComparison.OrdinalIgnoreCase)) continue;
            var normTipo = NormalizzaNomeTipo(typeName);
            var comment = v.Descendants().FirstOrDefault(d => d.Name.LocalName == "comment")?.Value?.Trim() ?? "";
            // The address is stored in upper case, so "%mw10" becomes "%MW10".
            vars.Add(new VariabileImportabilePlc(name, ta.ToUpperInvariant(), normTipo, "Schneider Topological", comment, "Schneider (" + relativo + ")"));
            if (vars.Count >= 400) break;
        }
        if (vars.Count > 0)
            gruppi.Add(new GruppoImportabilePlc("xst-" + Fingerprint.Of(relativo)[..10], "Variabili Modbus Schneider · " + Path.GetFileName(file), relativo, vars));
    }
    /// <summary>
    /// Maps vendor and IEC type names to canonical names without regard to case. Examples: "int32"
    /// gives "DInt", "usint" gives "Byte", "double" gives "LReal", and empty or null gives "Bool".
    /// Unlisted names go to IndirizziPlc.Tipo, and "Bool" is used when that yields null.
    /// </summary>
    internal static string NormalizzaNomeTipo(string? raw)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return "Bool";
        return s.ToUpperInvariant() switch
        {
            "BOOL" or "BIT" => "Bool",
            "BYTE" or "USINT" => "Byte",
            "SINT" => "SInt",
            "INT" or "INT16" => "Int",
            "WORD" => "Word",
            "UINT" or "UINT16" => "UInt",
            "DINT" or "INT32" => "DInt",
            "DWORD" => "DWord",
            "UDINT" or "UINT32" => "UDInt",
            "LINT" or "INT64" => "LInt",
            "ULINT" or "UINT64" => "ULInt",
            "REAL" or "FLOAT" => "Real",
            "LREAL" or "DOUBLE" => "LReal",
            "STRING" or "WSTRING" => "String",
            "TIME" => "Time",
            _ => IndirizziPlc.Tipo(s)?.ToString() ?? "Bool"
        };
    }

    /// <summary>
    /// Unlike NormalizzaNomeTipo, this has no fallback: any type not listed here returns null,
    /// which tells the L5X parser to skip the tag.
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
        _ => null
    };

    /// <summary>
    /// The declared data type is used when its normalized name is recognized by IndirizziPlc.Tipo
    /// and it is not "Struct". Otherwise the primitive name decides, and unknown primitives become
    /// "Bool".
    /// </summary>
    private static string MappaTipoPlcsim(string dataType, string prim)
    {
        var norm = NormalizzaNomeTipo(dataType);
        var riconosciuto = norm != "Bool" || dataType.Trim().Equals("Bool", StringComparison.OrdinalIgnoreCase) ||
                           dataType.Trim().Equals("Bit", StringComparison.OrdinalIgnoreCase) || IndirizziPlc.Tipo(dataType.Trim()) is not null;
        if (riconosciuto && IndirizziPlc.Tipo(norm) is not null && !dataType.Equals("Struct", StringComparison.OrdinalIgnoreCase)) return norm;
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
            _ => "Bool"
        };
    }

    /// <summary>
    /// When the address parses as an absolute S7 address with a type, that type is kept unless the
    /// display format says otherwise. A Float or Real format forces "Real", and a Hex format turns
    /// "Int" into "Word" and "DInt" into "DWord". Without such an address the format string is
    /// normalized as a type name.
    /// </summary>
    private static string DeduciTipoDaIndirizzoOFormato(string indirizzo, string formato)
    {
        if (AnalisiLogicaPlc.EIndirizzoS7Assoluto(indirizzo, out var _, out var tipoNome) && !string.IsNullOrEmpty(tipoNome))
        {
            if (formato.Contains("Float", StringComparison.OrdinalIgnoreCase) ||
                formato.Contains("Real", StringComparison.OrdinalIgnoreCase)) return "Real";
            if (formato.Contains("Hex", StringComparison.OrdinalIgnoreCase))
            {
                if (tipoNome == "Int") return "Word";
                if (tipoNome == "DInt") return "DWord";
            }
            return tipoNome;
        }
        return NormalizzaNomeTipo(formato);
    }

    // ----- formattazione valori per la tabella/trend -------------------------

    internal static string FormattaValore(object? v) => v switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        float f => f.ToString("0.######", CultureInfo.InvariantCulture),
        double d => d.ToString("0.########", CultureInfo.InvariantCulture),
        IFormattable fmt => fmt.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? ""
    };

    /// <summary>
    /// Returns null unless the quality is "Good" (case ignored) and the value is non-null. Bools
    /// become 1 or 0, and NaN or infinity become null.
    /// </summary>
    private static double? ProvaNumero(object? v, string qualita)
    {
        if (!string.Equals(qualita, "Good", StringComparison.OrdinalIgnoreCase) || v is null) return null;
        if (v is bool bp) return bp ? 1.0 : 0.0;
        if (v is float gp)
        {
            if (float.IsNaN(gp) || float.IsInfinity(gp)) return null;
            // passaggio dal testo "G7" per non introdurre gli extra-bit della
            // conversione diretta float→double.
            var rt = gp.ToString("G7", CultureInfo.InvariantCulture);
            // The float is read back from its G7 text, so 0.1f gives 0.1 rather than
            // 0.100000001490116. If that parse fails, the float is rounded to five decimals
            // instead.
            if (!double.TryParse(rt, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var ddRt))
                ddRt = Math.Round(gp, 5);
            return ddRt;
        }
        if (v is IConvertible conv)
        {
            try
            {
                // Strings are parsed with the invariant culture, so "3.5" gives 3.5. Text that
                // does not convert, such as "abc", throws and ends up as null.
                var dd = Convert.ToDouble(conv, CultureInfo.InvariantCulture);
                return double.IsNaN(dd) || double.IsInfinity(dd) ? null : dd;
            }
            catch { return null; }
        }
        return null;
    }

    /// <summary>
    /// Checks a read-back value against the value written. A null read-back never matches, and two
    /// bools must be equal.
    /// </summary>
    private static bool ValoriCoerenti(object? riletto, object? atteso)
    {
        if (riletto is null) return false;
        if (riletto is bool bR && atteso is bool bA) return bR == bA;
        if (riletto is float or double || atteso is float or double)
        {
            try
            {
                var a = Convert.ToDouble(riletto, CultureInfo.InvariantCulture);
                var b = Convert.ToDouble(atteso, CultureInfo.InvariantCulture);
                // Tolerance is the larger of 1e-5 and 1e-5 × |expected|. Example: expected 1000
                // allows ±0.01, while expected 0.5 allows ±0.00001.
                return Math.Abs(a - b) <= Math.Max(1e-5, Math.Abs(b) * 1e-5);
            }
            catch { return false; }
        }
        // Other pairs compare their invariant-formatted text without regard to case. Example:
        // read-back string "True" matches expected bool true, because "True" and "true" differ
        // only in case.
        return string.Equals(FormattaValore(riletto), FormattaValore(atteso),
                             StringComparison.OrdinalIgnoreCase);
    }

    // ----- condizioni di trigger del Logger ---------------------------------

    private static bool ValutaTriggerLogger(PlcSample? prec, PlcSample attuale, string condizione,
                                            string? soglia, out string? dettaglio)
    {
        // dettaglio stays null unless a trigger fires. A current sample whose quality is not Good
        // never fires.
        dettaglio = null;
        if (attuale.Quality != SampleQuality.Good) return false;
        // Condition names are matched exactly and with case. Unknown names fall to the default
        // branch and never fire.
        switch (condizione)
        {
            case "fronte_salita":
            {
                // Edge triggers need a Good previous sample, so the first sample after a gap
                // cannot count as an edge.
                if (prec is null || prec.Quality != SampleQuality.Good) return false;
                var a = ProvaNumero(prec.Value, "Good");
                var b = ProvaNumero(attuale.Value, "Good");
                // Only an exact step from 0 to 1 fires. Bools convert to 0 and 1, so false→true
                // fires, but 0→2 or 1→2 does not.
                if (a == 0 && b == 1)
                {
                    dettaglio = $"Fronte di salita 0->1 su {attuale.Address}";
                    return true;
                }
                return false;
            }
            case "fronte_discesa":
            {
                if (prec is null || prec.Quality != SampleQuality.Good) return false;
                var a = ProvaNumero(prec.Value, "Good");
                var b = ProvaNumero(attuale.Value, "Good");
                if (a == 1 && b == 0)
                {
                    dettaglio = $"Fronte di discesa 1->0 su {attuale.Address}";
                    return true;
                }
                return false;
            }
            case "cambiamento":
            {
                if (prec is null || prec.Quality != SampleQuality.Good) return false;
                // Change is judged on the formatted text, so 1 stored as int and as long count as
                // the same value and do not fire.
                var a = FormattaValore(prec.Value);
                var b = FormattaValore(attuale.Value);
                if (!string.Equals(a, b, StringComparison.Ordinal))
                {
                    dettaglio = $"Cambiamento {a}->{b} su {attuale.Address}";
                    return true;
                }
                return false;
            }
            case "uguale":
            case "diverso":
            {
                // Despite its name, this holds the current value as text. It is compared with the
                // threshold, and no previous sample is needed, so every matching sample fires.
                var atteso = FormattaValore(attuale.Value);
                var sogliaNorm = (soglia ?? "").Trim();
                // For a bool value, a threshold of "1" or "0" is rewritten to "true" or "false" so
                // that it matches the text FormattaValore produces for bools.
                if (attuale.Value is bool && sogliaNorm == "1") sogliaNorm = "true";
                else if (attuale.Value is bool && sogliaNorm == "0") sogliaNorm = "false";
                var eguale = string.Equals(atteso, sogliaNorm,
                                           StringComparison.OrdinalIgnoreCase);
                var match = condizione == "uguale" ? eguale : !eguale;
                if (match) dettaglio = $"{attuale.Address} {condizione} {sogliaNorm}";
                return match;
            }
            case "minore":
            case "maggiore":
            {
                var n = ProvaNumero(attuale.Value, "Good");
                // Fires only when the value is numeric and the threshold parses with the invariant
                // culture. The comparison is strict: value 7.5 with threshold "5" fires maggiore,
                // but 5 with threshold "5" does not.
                if (n is null || !double.TryParse(soglia, System.Globalization.NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var sog)) return false;
                var match = condizione == "maggiore" ? n > sog : n < sog;
                if (match) dettaglio = $"{attuale.Address}={n!.Value.ToString(CultureInfo.InvariantCulture)} {condizione} {soglia}";
                return match;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Stato di una riga della tabella locale durante la lettura periodica.
    /// </summary>
    private sealed class StatoLiveRiga
    {
        /// <summary>
        /// A new row starts with no value, placeholder text "—", quality "Absent", no timestamp, no
        /// error, no minimum or maximum and zero variations.
        /// </summary>
        public object? Valore;
        public string ValoreTesto = "—";
        public string Qualita = "Absent";
        public DateTimeOffset? Istante;
        public string? Errore;
        public double? Minimo;
        public double? Massimo;
        public long Variazioni;
        public DateTimeOffset? UltimoCambiamento;
    }

    private 
    sealed partial record MantenimentoCiclico(string Indirizzo, PlcDataType Tipo, object? Valore,
                                      string ValoreTesto, DateTimeOffset AttivatoIl);
}
