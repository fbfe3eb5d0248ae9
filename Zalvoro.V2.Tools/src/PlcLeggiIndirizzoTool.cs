/*
 * Reads one controller address for the current project. It looks up the project's PLC
 * configuration and checks the requested type and address against the configured protocol. Only
 * then does it open a reader through the injected factory, connect, and read once. The sample's
 * fields come back with a freshness verdict taken against the injected clock, and the sample's
 * provenance is attached to the result. Every refusal before the read returns a failure without
 * opening a connection.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Legge davvero un indirizzo dal PLC configurato: 802.3.4-5/802.3.8-9. Sola lettura per costruzione
/// (IPlcReader non espone scritture): tipo PLC effettivo noto, qualità e istante conservati in
/// Provenance (ogni lettura torna intera con il proprio quadro), assenza/illeggibilità dichiarata con
/// il motivo, mai un valore inventato.
/// </summary>
public sealed class PlcLeggiIndirizzoTool : IToolHandler
{
    /// <summary>
    /// Looks up the controller configuration by project ID. A null result means no connection is
    /// declared, and both the fingerprint and the execution handle that case.
    /// </summary>
    private readonly Func<string, ConfigurazionePlc?> _configurazione;
    /// <summary>
    /// Factory that opens a new reader on every call. The using block disposes it, so no connection
    /// outlives one execution.
    /// </summary>
    private readonly Func<string, ConfigurazionePlc, IPlcReader> _apri;
    private readonly IClockSource _clock;

    public PlcLeggiIndirizzoTool(Func<string, ConfigurazionePlc?> configurazione,
        Func<string, ConfigurazionePlc, IPlcReader> apri, IClockSource clock)
    {
        _configurazione = configurazione;
        _apri = apri;
        _clock = clock;
        Definition = new ToolDefinition(
            "plc_leggi_indirizzo",
            "Legge un indirizzo dalla connessione PLC reale dichiarata in PLC / Comunicazione, " +
            "tramite il protocollo esatto. S7 assoluto, Modbus registri, OPC UA NodeId, EtherNet/IP " +
            "tag: tipo esplicito, qualità e istante. Nessuna scrittura o fallback simulato.",
            EffectClass.RuntimeRead,
            new[]
            {
                new ToolParameter("indirizzo", "string", "Indirizzo del protocollo dichiarato.", true),
                new ToolParameter("tipo", "string", "Tipo PLC effettivo (Bool, Int, Real...), senza conversioni.", true)
            });
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// The value changes whenever the configuration's Impronta changes. It falls back to the
    /// literal "assente" when there is no configuration, so a project without a connection still
    /// gets a stable value.
    /// </summary>
    public string? TargetFingerprint(Project project, JsonElement arguments)
        => Fingerprint.Of(project.ProjectId, _configurazione(project.ProjectId)?.Impronta ?? "assente");

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement arguments, CancellationToken ct)
    {
        var cfg = _configurazione(ctx.Project.ProjectId);
        if (cfg is null)
            return ToolResult.Failure("Nessuna connessione PLC dichiarata. Configura PLC / Comunicazione; nessuna lettura eseguita.");
        var indirizzo = Args.Str(arguments, "indirizzo");
        var tipo = IndirizziPlc.Tipo(Args.Str(arguments, "tipo"));
        if (tipo == null)
            return ToolResult.Failure("Tipo PLC sconosciuto.");
        // The check runs before any connection is opened, and the first error message it returns
        // becomes the refusal unchanged.
        if (IndirizziPlc.Controlla(cfg.Protocollo, indirizzo, tipo.Value, cfg.Opzioni, out _) is { } er)
            return ToolResult.Failure(er);
        try
        {
            using IPlcReader reader = _apri(ctx.Project.ProjectId, cfg);
            if (!await reader.ConnectAsync(ct))
                return ToolResult.Failure("Connessione PLC non riuscita; nessun campione disponibile.");
            var s = await reader.ReadAsync(indirizzo!, tipo.Value, ct);
            // The configured freshness in seconds becomes the maximum age for both the freshness
            // verdict and the provenance attached to the result.
            var maxAge = TimeSpan.FromSeconds(cfg.FreschezzaSecondi);
            return ToolResult.Success(
                new
                {
                    protocollo = cfg.Protocollo,
                    destinazione = cfg.Bersaglio().Bersaglio.Describe(),
                    s.Address,
                    tipo = s.DataType.ToString(),
                    s.Value,
                    qualita = s.Quality.ToString(),
                    s.CapturedAt,
                    s.Error,
                    provaLoStatoAttuale = s.ToProvenance(maxAge).ProvesCurrentState(_clock.Now),
                    driver = Drivers.DriverRegistry.StatoInParole(Drivers.DriverRegistry.Find(cfg.Protocollo))
                },
                provenance: s.ToProvenance(maxAge));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from the filter so that it propagates to the caller. Any
            // other exception becomes a failure carrying only its message.
            return ToolResult.Failure(ex.Message);
        }
    }
}
