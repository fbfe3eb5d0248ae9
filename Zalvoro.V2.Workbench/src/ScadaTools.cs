/*
 * Exposes three SCADA project operations as tool handlers: one seeds a complete base project, one
 * declares a single device, and one lists the declared devices with their addresses. Each handler
 * builds its fixed ToolDefinition once in the constructor and returns an empty TargetFingerprint.
 * In ExecuteAsync each handler works synchronously against the stores and wraps the result in an
 * already completed Task. Store rejections arrive as exceptions and are turned into
 * ToolResult.Failure, so the caller receives a message instead of an exception.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Crea la base SCADA pronta da personalizzare. Da chiamare quando il progetto è vuoto.
/// </summary>
public sealed class CreaBaseScadaTool : IToolHandler
{
    /// <summary>
    /// All four stores are handed together to ProgettoBaseScada.Crea, which does every write of the
    /// base, so this class holds them only to pass them on.
    /// </summary>
    private readonly ProgettoScadaStore _modello;
    private readonly SinotticoStore _sinottico;
    private readonly AutomazioneStore _automazione;
    private readonly BaseScadaStore _basi;
    /// <summary>
    /// The clock is read once per execution and that single instant is given to the whole base
    /// creation.
    /// </summary>
    private readonly IClockSource _orologio;

    public CreaBaseScadaTool(ProgettoScadaStore modello, SinotticoStore sinottico,
        AutomazioneStore automazione, BaseScadaStore basi, IClockSource orologio)
    {
        _modello = modello;
        _sinottico = sinottico;
        _automazione = automazione;
        _basi = basi;
        _orologio = orologio;
        // The description builds the simulated PLC port into its text by concatenation, so the
        // text must be edited if that endpoint changes. LocalWrite marks a project write, and the
        // empty parameter array means the call takes no arguments.
        Definition = new ToolDefinition(
            "scada_crea_base",
            "Crea in questo progetto (che dev'essere vuoto) la base SCADA da cui partire: pagina principale "
            + "«Panoramica» con il riepilogo, sinottico d'esempio «Impianto», menu completo (panoramica, impianto, "
            + "allarmi, comandi, parametri, ricette, andamenti, impostazioni), 5 allarmi, 1 comando, 2 parametri, "
            + "1 ricetta con 2 record, storico di 3 misure, tema con i colori e il logo di Zalvoro, testi in it/pl/en. "
            + "Dispositivi: un PLC S7 sul PLC virtuale del banco (127.0.0.1:" + 10102
            + ") e un Modbus TCP d'esempio disattivato (senza recapito d'impianto). Nomi generici, nessun dato di commessa. "
            + "Scrive solo nel progetto: nessun PLC viene toccato.",
            EffectClass.LocalWrite,
            Array.Empty<ToolParameter>());
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// The fingerprint is the same empty string for every project and every set of arguments.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        RiepilogoBaseScada riepilogo;
        try
        {
            // The empty-project precondition stated in the definition is not checked here; any
            // rejection has to come from Crea as one of the exceptions caught below.
            riepilogo = ProgettoBaseScada.Crea(_modello, _sinottico, _automazione, _basi, ctx.Project,
                _orologio.Now);
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException message is passed through unchanged, while an
            // ArgumentException gets a prefix saying the base was not completed. Any other
            // exception type propagates to the caller.
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }
        catch (ArgumentException ex)
        {
            return Task.FromResult(ToolResult.Failure("La base non è stata completata: " + ex.Message));
        }

        // The counts and names come from the summary returned by Crea, and the follow-up steps and
        // the warning are fixed text. The steps name the tools to call next, including
        // scada_imposta_recapito on the device PLC_Simulato.
        return Task.FromResult(ToolResult.Success(new
        {
            ruolo_del_dispositivo = riepilogo.Dispositivi,
            tag_creati = riepilogo.Tag,
            pagine = riepilogo.Pagine,
            pagina_principale = riepilogo.Principale,
            comandi = riepilogo.Comandi,
            parametri = riepilogo.Parametri,
            allarmi = riepilogo.Allarmi,
            ricette = riepilogo.Ricette,
            tabelle_di_storico = riepilogo.SerieStorico,
            testi = riepilogo.Testi,
            poi_da_scegliere_tu = new[]
            {
                "colori e logo del cliente: scada_imposta_tema, scada_imposta_logo",
                "indirizzo del PLC vero: scada_imposta_recapito sul dispositivo PLC_Simulato",
                "Modbus d'esempio: dagli un recapito d'impianto per accenderlo, o lascialo spento",
                "pagine, allarmi, ricette e storico: scada_crea_pagina, scada_crea_allarme, scada_imposta_ricetta, scada_imposta_storico",
                "quando è pronto: costruisci_pacchetto",
            },
            avvertenza = "Scritto nel progetto: specificato, non installato e non provato su un impianto. I "
                       + "valori della ricetta sono d'esempio. Nessun PLC è stato toccato.",
        }));
    }
}

/// <summary>
/// Dichiara una CPU o un pannello. Per una CPU S7 indica la chiave TIA, cioè il
/// nome del dispositivo in TIA: è ciò che lega questo dispositivo al progetto TIA.
/// Per un PLC di un altro costruttore indica il protocollo e i parametri del driver.
/// </summary>
public sealed class DichiaraDispositivoTool : IToolHandler
{
    private readonly ProgettoScadaStore _modello;
    /// <summary>
    /// The clock is used only to timestamp the new device.
    /// </summary>
    private readonly IClockSource _clock;

    public DichiaraDispositivoTool(ProgettoScadaStore modello, IClockSource clock)
    {
        _modello = modello;
        _clock = clock;
        Definition = new ToolDefinition(
            "scada_dichiara_dispositivo",
            "Dichiara una CPU o un pannello nel progetto. L'identificativo interno resta stabile anche se il "
            + "nome cambia. Per una CPU S7 indica la chiave TIA, cioè il nome del dispositivo in TIA: è ciò "
            + "che lega questo dispositivo al progetto TIA. Per un PLC di un altro costruttore indica il "
            + "protocollo (ModbusTcp, OpcUa, EtherNetIp) e i suoi parametri del dispositivo.",
            EffectClass.LocalWrite,
            new[]
            {
                new ToolParameter("nome", "string", "Nome del dispositivo. Lettere, cifre e trattino basso.", true),
                new ToolParameter("genere", "string", "Plc | Hmi | PcRuntime. Default Plc.", false),
                new ToolParameter("protocollo", "string", "S7 | ModbusTcp | OpcUa | EtherNetIp. Default S7. Tutti e quattro hanno un driver; ModbusTcp, OpcUa ed EtherNetIp sono implementati e provati con simulatore, non verificati in campo (lo dice statoDriver).", false),
                new ToolParameter("driver", "string", "Sinonimo di protocollo, per compatibilità. Default S7.", false),
                new ToolParameter("chiave_tia", "string", "Solo S7: nome del dispositivo in TIA, come lo restituisce tia_elenca_dispositivi.", false),
                new ToolParameter("articolo", "string", "Numero di ordinazione, se noto.", false),
                new ToolParameter("firmware", "string", "Versione firmware, se nota.", false),
                new ToolParameter("modbus_base", "string", "Solo ModbusTcp: 0 o 1, da dove contano le forme HR<n>/IR<n>/C<n>/DI<n>. Le forme 40001 e %MW non ne hanno bisogno.", false),
                new ToolParameter("modbus_ordine", "string", "Solo ModbusTcp: ABCD | CDAB | BADC | DCBA, l'ordine delle parole per i valori oltre i 16 bit. Dal manuale del PLC: non ha un valore predefinito, e senza non si accettano DInt, Real e simili.", false),
                new ToolParameter("famiglia", "string", "Solo EtherNetIp, obbligatoria: ControlLogix | CompactLogix | Micro800.", false),
            });
    }

    public ToolDefinition Definition { get; }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        string? nome = Args.Str(a, "nome", null);
        // The kind is parsed ignoring case, and unrecognised text falls back to Plc. For example
        // "hmi" gives Hmi, while "pannello" gives Plc.
        var genere = Enum.TryParse(Args.Str(a, "genere", "Plc"), ignoreCase: true, out GenereDispositivo g)
            ? g
            : GenereDispositivo.Plc;
        // protocollo is read with the value of driver as its default, so driver counts only when
        // protocollo is absent. With neither given, the result is S7.
        string protocollo = Args.Str(a, "protocollo", Args.Str(a, "driver", "S7"));
        // When Normalizza returns null the raw text is kept, so the S7 check below compares
        // whatever string results with an ordinal equality.
        string driver = Protocolli.Normalizza(protocollo) ?? protocollo;
        bool s7 = driver == "S7";

        // Each tool argument is stored under a shorter option key. Values are trimmed and blank
        // ones are skipped, so a modbus_ordine of " CDAB " ends up as ordine = "CDAB".
        var opzioni = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (arg, chiave) in new[]
                 {
                     ("modbus_base", "base"), ("modbus_ordine", "ordine"),
                     ("famiglia", "famiglia"),
                 })
        {
            var valore = Args.Str(a, arg, "").Trim();
            if (valore.Length > 0) opzioni[chiave] = valore;
        }

        // A fresh GUID is created for each call, formatted as 32 hex digits without hyphens.
        // Declaring the same name twice therefore produces two different identifiers, unless the
        // store refuses the second one.
        var idDispositivo = Guid.NewGuid();
        // The TIA key defaults to the uppercased name only for a Plc using S7. For example, nome
        // "linea_1" gives "LINEA_1"; every other device gets an empty key. The options dictionary
        // is passed as null when no option was given.
        var nuovo = new Dispositivo(
            idDispositivo.ToString("n"),
            ctx.Project.ProjectId,
            nome!,
            genere,
            driver,
            Args.Str(a, "articolo", ""),
            Args.Str(a, "firmware", ""),
            Args.Str(a, "chiave_tia", genere == GenereDispositivo.Plc && s7 ? nome!.ToUpperInvariant() : ""),
            ctx.Project.Revision, _clock.Now,
            opzioni.Count > 0 ? opzioni : null);
        // The device is built completely before this single store call, and an ArgumentException
        // from the store becomes a failure result.
        try { _modello.AggiungiDispositivo(nuovo); }
        catch (ArgumentException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }

        // The S7 reply reports the TIA key instead of driver options and driver status.
        if (s7)
            return Task.FromResult(ToolResult.Success(new
            {
                identificativo = nuovo.DeviceId,
                nome = nuovo.Nome,
                genere = nuovo.Genere.ToString(),
                driver = nuovo.Driver,
                chiave_tia = nuovo.ChiaveTia,
                nota = "L'identificativo resta lo stesso anche se il nome cambia: è a questo che si legano tag e sorgenti.",
            }));

        // Non-S7 devices are looked up in the driver registry by their stored driver name. The
        // reply then adds the address format and either the driver's qualification or a note that
        // the package will not build until the driver exists.
        var d = DriverRegistry.Find(nuovo.Driver);
        return Task.FromResult(ToolResult.Success(new
        {
            identificativo = nuovo.DeviceId,
            nome = nuovo.Nome,
            genere = nuovo.Genere.ToString(),
            driver = nuovo.Driver,
            opzioni = nuovo.Opzioni,
            formato_degli_indirizzi = d!.AddressFormat,
            stato = DriverRegistry.Implementato(d)
                ? $"{d.Qualification}: {DriverRegistry.StatoInParole(d)}."
                : "Specificato: bersaglio e indirizzi si validano, ma il driver non è ancora implementato. Il pacchetto con questo dispositivo non si costruisce finché il driver non c'è.",
            nota = "L'identificativo resta lo stesso anche se il nome cambia: è a questo che si legano tag e sorgenti.",
        }));
    }
}

public sealed class ElencaDispositiviTool : IToolHandler
{
    private readonly ProgettoScadaStore _modello;

    public ElencaDispositiviTool(ProgettoScadaStore modello)
    {
        _modello = modello;
        Definition = new ToolDefinition(
            "scada_elenca_dispositivi",
            "Elenca i dispositivi dichiarati nel progetto, con il loro identificativo e i recapiti per ambiente.",
            EffectClass.ReadOnlyAnalysis,
            Array.Empty<ToolParameter>());
    }

    public ToolDefinition Definition { get; }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // The device list is read once per call, and its Count is reported next to the shaped
        // entries.
        var lista = _modello.Dispositivi(ctx.Project.ProjectId);
        // Shapes one device for output, choosing between two layouts depending on protocol and
        // options.
        object Elemento(Dispositivo x)
        {
            // The generic layout is used for every non-S7 protocol and also for an S7 device that
            // has options. It shows protocol, options, driver status and each address's extra
            // Parametri, but not rack, slot or TIA key.
            if (x.Protocollo != "S7" || x.Opzioni is not null)
            {
                // A driver name missing from the registry is reported as an unknown protocol
                // rather than failing the whole listing.
                var d = DriverRegistry.Find(x.Driver);
                return new
                {
                    identificativo = x.DeviceId,
                    nome = x.Nome,
                    genere = x.Genere.ToString(),
                    protocollo = x.Protocollo,
                    opzioni = x.Opzioni,
                    stato = d is not null
                        ? $"{d.Qualification}: {DriverRegistry.StatoInParole(d)}."
                        : "protocollo sconosciuto",
                    articolo = x.Articolo,
                    firmware = x.Firmware,
                    recapiti = _modello.Recapiti(x.DeviceId).Select(r => new
                    {
                        ambiente = r.Ambiente.ToString(), host = r.Host, porta = r.Porta,
                        intervallo_ms = r.PollMs, scaduto_dopo_ms = r.ScadutoDopoMs, r.Parametri,
                    }).ToArray(),
                };
            }
            // Plain S7 devices without options show the TIA key and the rack and slot of each
            // address.
            return new
            {
                identificativo = x.DeviceId,
                nome = x.Nome,
                genere = x.Genere.ToString(),
                driver = x.Driver,
                articolo = x.Articolo,
                firmware = x.Firmware,
                chiave_tia = x.ChiaveTia,
                recapiti = _modello.Recapiti(x.DeviceId).Select(r => new
                {
                    ambiente = r.Ambiente.ToString(), host = r.Host, porta = r.Porta, rack = r.Rack, slot = r.Slot,
                    intervallo_ms = r.PollMs, scaduto_dopo_ms = r.ScadutoDopoMs,
                }).ToArray(),
            };
        }
        // The addresses are queried separately for every device while the list is being shaped.
        return Task.FromResult(ToolResult.Success(new { dispositivi = lista.Count, elenco = lista.Select(Elemento).ToArray() }));
    }
}
