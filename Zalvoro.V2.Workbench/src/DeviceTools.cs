/*
 * Three handlers edit and read the SCADA device and tag model held by ProgettoScadaStore. One
 * declares a device, one lists declared devices with their endpoints, and one creates a tag bound
 * to a device by its internal identifier. Each builds its entity from JSON arguments with defaults
 * and hands it to the store. An ArgumentException raised by the store becomes a failure result
 * instead of an exception. Devices and tags get a fresh GUID as identity, so a later rename leaves
 * references intact. After each tag creation, the project's tags are read back to report address
 * overlaps.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>Nessuno strumento fa I/O verso un PLC. Descrivono il modello: l'accesso osservabile lo<br />
/// dichiara il PLC nel suo contratto (GSD, EDS, descrizione del programma), mai un nome scelto da<br />
/// chi lo scrive qui, e scrivere sul PLC un'operazione fisica a parte, autorizzata con le sue<br />
/// verifiche del punto di rischio.</summary>
public sealed class DichiaraDispositivoTool : IToolHandler
{
    /// <summary>
    /// Rejections come from AggiungiDispositivo as ArgumentException and are returned to the
    /// assistant as the failure message.
    /// </summary>
    private readonly ProgettoScadaStore modello;
    /// <summary>
    /// Supplies the timestamp recorded on each new device.
    /// </summary>
    private readonly IClockSource clock;

    public ToolDefinition Definition { get; }

    public DichiaraDispositivoTool(ProgettoScadaStore modello, IClockSource clock)
    {
        this.modello = modello;
        this.clock = clock;
        Definition = new ToolDefinition("scada_dichiara_dispositivo",
            "Dichiara una CPU o un pannello nel progetto. L'identificativo interno resta stabile anche se il nome cambia. Per una CPU S7 indica la chiave TIA, cioè il nome del dispositivo in TIA: è ciò che lega questo dispositivo al progetto TIA. Per un PLC di un altro costruttore indica il protocollo (ModbusTcp, OpcUa, EtherNetIp) e i suoi parametri del dispositivo.",
            EffectClass.SafeWrite, new[]
            {
                new ToolParameter("nome", "string", "Nome del dispositivo. Lettere, cifre e trattino basso.", required: true),
                new ToolParameter("genere", "string", "Plc | Hmi | PcRuntime. Default Plc."),
                new ToolParameter("protocollo", "string", "S7 | ModbusTcp | OpcUa | EtherNetIp. Default S7. Tutti e quattro hanno un driver; ModbusTcp, OpcUa ed EtherNetIp sono implementati e provati con simulatore, non verificati in campo (lo dice statoDriver)."),
                new ToolParameter("driver", "string", "Sinonimo di protocollo, per compatibilità. Default S7."),
                new ToolParameter("chiave_tia", "string", "Solo S7: nome del dispositivo in TIA, come lo restituisce tia_elenca_dispositivi."),
                new ToolParameter("articolo", "string", "Numero di ordinazione, se noto."),
                new ToolParameter("firmware", "string", "Versione firmware, se nota."),
                new ToolParameter("modbus_base", "string", "Solo ModbusTcp: 0 o 1, da dove contano le forme HR<n>/IR<n>/C<n>/DI<n>. Le forme 40001 e %MW non ne hanno bisogno."),
                new ToolParameter("modbus_ordine", "string", "Solo ModbusTcp: ABCD | CDAB | BADC | DCBA, l'ordine delle parole per i valori oltre i 16 bit. Dal manuale del PLC: non ha un valore predefinito, e senza non si accettano DInt, Real e simili."),
                new ToolParameter("famiglia", "string", "Solo EtherNetIp, obbligatoria: ControlLogix | CompactLogix | Micro800.")
            });
    }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // nome has no default. It is used below both as the device name and, uppercased, as the
        // default TIA key.
        var nome = Args.Str(a, "nome", null);

        // Parsing ignores case, so "hmi" gives Hmi. An unrecognized word falls back to Plc rather
        // than failing.
        var genere = Enum.TryParse<GenereDispositivo>(Args.Str(a, "genere", "Plc"), true, out var g) ? g : GenereDispositivo.Plc;
        // protocollo wins over its synonym driver, and S7 applies only when both are absent.
        var protocollo = Args.Str(a, "protocollo", Args.Str(a, "driver", "S7"));
        // When Normalizza returns null, the raw text is kept, so an unrecognized protocol still
        // reaches the store as written.
        var canonico = Zalvoro.V2.Drivers.Protocolli.Normalizza(protocollo) ?? protocollo;
        // Only the canonical S7 selects the default TIA key and the shorter S7 result below.
        var s7 = canonico == "S7";

        // Da dove contano le forme che non dicono l'ordine da sole, l'ordine delle parole dei
        // valori larghi, la famiglia EtherNet/IP: solo quello che si dà, perché il resto è del
        // dispositivo, non di chi lo dichiara qui.
        var opzioni = new Dictionary<string, string>(StringComparer.Ordinal);
        // Maps each argument name to the option key stored on the device; for example,
        // modbus_ordine="CDAB" becomes ordine=CDAB.
        foreach (var (argomento, opzione) in new[]
        {
            ("modbus_base", "base"),
            ("modbus_ordine", "ordine"),
            ("famiglia", "famiglia")
        })
        {
            var v = Args.Str(a, argomento, "").Trim();
            // Blank and whitespace-only values are dropped, so an empty argument never records an
            // option.
            if (!string.IsNullOrEmpty(v)) opzioni[opzione] = v;
        }

        // The identifier is a new 32-hex-digit GUID without dashes, independent of the name. For a
        // Plc on S7 without chiave_tia, the key defaults to the uppercased name, so Linea_1 gives
        // LINEA_1. For any other kind or protocol it defaults to empty. Options stay null when
        // none were given.
        var d = new Dispositivo(
            Guid.NewGuid().ToString("n"), ctx.Project.ProjectId, nome, genere,
            canonico,
            Args.Str(a, "articolo", ""), Args.Str(a, "firmware", ""),
            chiaveTia: Args.Str(a, "chiave_tia", genere == GenereDispositivo.Plc && s7 ? nome.ToUpperInvariant() : ""),
            origin: ctx.Project.Revision, at: clock.Now,
            opzioni: opzioni.Count > 0 ? opzioni : null);

        // Only ArgumentException becomes a failure result; any other exception propagates to the
        // caller.
        try { modello.AggiungiDispositivo(d); }
        catch (ArgumentException x) { return Task.FromResult(ToolResult.Failure(x.Message)); }

        // S7 devices report their TIA key. Other protocols report options, address format and
        // driver status instead.
        if (s7)
            return Task.FromResult(ToolResult.Success(new
            {
                dispositivo = d.DeviceId, nome = d.Nome, genere = d.Genere.ToString(),
                driver = d.Driver, chiaveTia = d.ChiaveTia,
                nota = "L'identificativo resta lo stesso anche se il nome cambia: è a questo che si legano tag e sorgenti."
            }));
        // The descriptor gives the address format that tag addresses for this protocol must
        // follow. It also says whether a driver exists; if not, the status says targets and
        // addresses are validated but nothing is implemented yet.
        var descrittore = Zalvoro.V2.Drivers.DriverRegistry.Find(d.Driver);
        return Task.FromResult(ToolResult.Success(new
        {
            dispositivo = d.DeviceId, nome = d.Nome, genere = d.Genere.ToString(),
            protocollo = d.Driver, opzioni = d.Opzioni,
            formatoIndirizzi = descrittore.AddressFormat,
            statoDriver = Zalvoro.V2.Drivers.DriverRegistry.Implementato(descrittore)
                ? $"{descrittore.Qualification}: {Zalvoro.V2.Drivers.DriverRegistry.StatoInParole(descrittore)}."
                : "Specificato: bersaglio e indirizzi si validano, ma il driver non è ancora implementato.",
            nota = "L'identificativo resta lo stesso anche se il nome cambia: è a questo che si legano tag e sorgenti."
        }));
    }
}

/// <summary>
/// Lists every device of the context project with its stored endpoints, without contacting any PLC.
/// </summary>
public sealed class ElencaDispositiviTool : IToolHandler
{
    private readonly ProgettoScadaStore modello;

    public ToolDefinition Definition { get; }

    public ElencaDispositiviTool(ProgettoScadaStore modello)
    {
        this.modello = modello;
        Definition = new ToolDefinition("scada_elenca_dispositivi",
            "Elenca i dispositivi dichiarati nel progetto, con il loro identificativo e i recapiti già registrati. La connessione usata per leggere dal PLC è un'altra cosa: la dice plc_stato_connessione.", EffectClass.ReadOnly);
    }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // The listing is requested by the context project id, and the count reported is the size
        // of that list.
        var dispositivi = modello.Dispositivi(ctx.Project.ProjectId);
        // A device gets the detailed shape when its protocol is not S7 or it has options. A plain
        // S7 device gets the shorter shape, with its TIA key and the rack and slot of each
        // endpoint.
        return Task.FromResult(ToolResult.Success(new
        {
            quanti = dispositivi.Count,
            dispositivi = dispositivi.Select(x => x.Protocollo != "S7" || x.Opzioni is not null
                ? (object)new
                {
                    // The detailed shape reports driver status, falling back to "protocollo
                    // sconosciuto" when the registry has no descriptor. It reports endpoint
                    // parameters instead of rack and slot.
                    id = x.DeviceId, x.Nome, genere = x.Genere.ToString(),
                    protocollo = x.Protocollo, opzioni = x.Opzioni,
                    statoDriver = Zalvoro.V2.Drivers.DriverRegistry.Find(x.Driver) is { } desc
                        ? $"{desc.Qualification}: {Zalvoro.V2.Drivers.DriverRegistry.StatoInParole(desc)}."
                        : "protocollo sconosciuto",
                    x.Articolo, x.Firmware,
                    recapiti = modello.Recapiti(x.DeviceId)
                        .Select(r => new { ambiente = r.Ambiente.ToString(), r.Host, r.Porta, r.PollMs, scadutoDopoMs = r.ScadutoDopoMs, parametri = r.Parametri }).ToArray()
                }
                : new
                {
                    id = x.DeviceId, x.Nome, genere = x.Genere.ToString(),
                    x.Driver, x.Articolo, x.Firmware, chiaveTia = x.ChiaveTia,
                    recapiti = modello.Recapiti(x.DeviceId)
                        .Select(r => new { ambiente = r.Ambiente.ToString(), r.Host, r.Porta, r.Rack, r.Slot, r.PollMs, scadutoDopoMs = r.ScadutoDopoMs }).ToArray()
                }).ToArray()
        }));
    }
}

/// <summary>
/// Creates a tag in the context project under a fresh GUID, then reports overlaps found among all
/// of that project's tags.
/// </summary>
public sealed class CreaTagTool : IToolHandler
{
    private readonly ProgettoScadaStore modello;

    public ToolDefinition Definition { get; }

    public CreaTagTool(ProgettoScadaStore modello)
    {
        this.modello = modello;
        Definition = new ToolDefinition("scada_crea_tag",
            "Crea un tag nel progetto. L'identità del tag è interna e sopravvive alla rinomina: tutto quello che lo riferisce punta a quella, non al nome.",
            EffectClass.SafeWrite, new[]
            {
                new ToolParameter("dispositivo", "string", "Identificativo del dispositivo a cui appartiene.", required: true),
                new ToolParameter("nome", "string", "Nome del tag. Lettere, cifre e trattino basso.", required: true),
                new ToolParameter("tipo", "string", "Bool | Byte | Word | DWord | Int | DInt | UInt | UDInt | Real | LReal | Time | Char | String; sugli altri protocolli anche SInt | LInt | ULInt, secondo quello che il protocollo ammette.", required: true),
                new ToolParameter("indirizzo", "string", "Indirizzo nel formato del protocollo del dispositivo. S7: M10.0, DB1.DBD0. ModbusTcp: 40001, 30001, 00001, 10001, %MW100, 40001.3, HR10 (con la base dichiarata). OpcUa: ns=2;s=Linea.Livello (S7-1500: ns=3;s=\"DB_Motore\".\"Marcia\", con le virgolette; CODESYS: ns=4;s=|var|<dispositivo>.Application.GVL.bMarcia). EtherNetIp: Program:MainProgram.Livello, Ricetta[2].Tempo. Obbligatorio per i tag che vengono dal PLC."),
                new ToolParameter("origine", "string", "Plc | Calcolata | Costante | Simulata. Default Plc."),
                new ToolParameter("accesso", "string", "Lettura | LetturaScrittura. Default Lettura."),
                new ToolParameter("unita", "string", "Unità di misura, per esempio bar."),
                new ToolParameter("decimali", "integer", "Decimali da mostrare. Default 0."),
                new ToolParameter("scaduto_dopo_ms", "integer", "Default 5000."),
                new ToolParameter("commento", "string", "A cosa serve.")
            });
    }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // Device, name and type use a null default. origine and accesso parse case-insensitively
        // and fall back to Plc and Lettura on unrecognized words. decimali defaults to 0 and
        // scaduto_dopo_ms to 5000. indirizzo defaults to empty.
        var t = new Tag(
            Guid.NewGuid().ToString("n"), ctx.Project.ProjectId,
            Args.Str(a, "dispositivo", null)!, Args.Str(a, "nome", null)!,
            Args.Str(a, "tipo", null)!,
            Args.Str(a, "unita", ""), Args.Int(a, "decimali", 0), null,
            Enum.TryParse<OrigineTag>(Args.Str(a, "origine", "Plc"), true, out var o) ? o : OrigineTag.Plc,
            Enum.TryParse<AccessoTag>(Args.Str(a, "accesso", "Lettura"), true, out var s) ? s : AccessoTag.Lettura,
            Args.Str(a, "indirizzo", ""), null, Args.Int(a, "scaduto_dopo_ms", 5000), Args.Str(a, "commento", ""),
            ctx.Project.Revision);

        // Rejection by AggiungiTag arrives as ArgumentException and becomes a failure before any
        // overlap check runs.
        try { modello.AggiungiTag(t); }
        catch (ArgumentException x) { return Task.FromResult(ToolResult.Failure(x.Message)); }
        // Overlaps are checked across all of the project's tags after insertion. A clash with an
        // older tag is returned as a warning while the new tag stays created, and warnings can
        // include clashes unrelated to this tag.
        var difetti = Validazione.Sovrapposizioni(modello.Tag(ctx.Project.ProjectId));
        // The note is present only for LetturaScrittura and is null for read-only tags.
        return Task.FromResult(ToolResult.Success(new
        {
            tag = t.TagId, t.Nome, t.Tipo, t.Indirizzo,
            accesso = t.Accesso.ToString(), origine = t.Origine.ToString(),
            avvisi = difetti.Select(d => d.Motivo).ToArray(),
            nota = t.Accesso == AccessoTag.LetturaScrittura
                ? "Scrivibile nel contratto del PLC. Non autorizza nessuna scrittura: scrivere sul PLC resta un'operazione fisica, autorizzata nel punto di esecuzione."
                : null
        }));
    }
}
