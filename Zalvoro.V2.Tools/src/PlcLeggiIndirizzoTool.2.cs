/*
 * Reads one address from the PLC connection configured for the project. Two injected delegates
 * split the work: one looks up the project's ConfigurazionePlc by project id, the other opens an
 * IPlcReader for that configuration. ExecuteAsync checks the configuration, the data type and the
 * address before any network activity. It then connects, reads once and disposes the reader. The
 * sample is returned with provenance built from the configured freshness window, and the injected
 * clock decides whether the sample counts as current. The same configuration lookup feeds
 * TargetFingerprint.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Lettura operativa minima dalla connessione dichiarata dal cliente. Apre la connessione,
/// legge un indirizzo, la chiude e riporta istante, ora acquisita e qualità. Una connessione
/// rifiutata o un indirizzo errato sono una FAILURE esplicita: mai un valore inventato al suo posto.
/// </summary>
public sealed class PlcLeggiIndirizzoTool : IToolHandler
{
    /// <summary>
    /// Returns null when the project has no declared connection; both callers handle that case.
    /// </summary>
    private readonly System.Func<string, ConfigurazionePlc?> _configurazione;
    /// <summary>
    /// Factory for a reader bound to a project and configuration; the caller owns and disposes what
    /// it returns.
    /// </summary>
    private readonly System.Func<string, ConfigurazionePlc, IPlcReader> _apri;
    private readonly IClockSource _clock;

    public PlcLeggiIndirizzoTool(
        System.Func<string, ConfigurazionePlc?> configurazione,
        System.Func<string, ConfigurazionePlc, IPlcReader> apri,
        IClockSource clock)
    {
        _configurazione = configurazione;
        _apri = apri;
        _clock = clock;

        Definition = new ToolDefinition(
            Name: "plc_leggi_indirizzo",
            Description:
                "Legge un indirizzo dalla connessione PLC reale dichiarata in PLC / Comunicazione, "
              + "tramite il protocollo esatto. S7 assoluto, Modbus registri, OPC UA NodeId, EtherNet/IP "
              + "tag: tipo esplicito, qualità e istante. Nessuna scrittura o fallback simulato.",
            Effect: EffectClass.ExternalRead,
            Parameters: new[]
            {
                new ToolParameter("indirizzo", "string", "Indirizzo del protocollo dichiarato.", true),
                new ToolParameter("tipo", "string", "Tipo PLC effettivo (Bool, Int, Real...), senza conversioni.", true),
            });
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Combines the project id with the configuration's Impronta, or with "assente" when none
    /// exists, so the fingerprint changes when the configuration changes or is removed. The address
    /// and type arguments do not take part.
    /// </summary>
    public string? TargetFingerprint(Project p, JsonElement a) =>
        Fingerprint.Of(p.ProjectId, _configurazione(p.ProjectId)?.Impronta ?? "assente");

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        var configurazione = _configurazione(ctx.Project.ProjectId);
        if (configurazione is null)
            return ToolResult.Failure(
                "Nessuna connessione PLC dichiarata. Configura PLC / Comunicazione; nessuna lettura eseguita.");

        var indirizzo = Args.Str(a, "indirizzo");
        // An unrecognised type string yields null and fails here, before the address check or any
        // connection.
        var tipo = IndirizziPlc.Tipo(Args.Str(a, "tipo"));
        if (tipo is null) return ToolResult.Failure("Tipo PLC sconosciuto.");

        // The address is validated against the configured protocol and options; the parsed output
        // is discarded. A non-null return is the error text sent back.
        var errore = IndirizziPlc.Controlla(
            configurazione.Protocollo, indirizzo, tipo.Value, configurazione.Opzioni, out _);
        if (errore is not null) return ToolResult.Failure(errore);

        try
        {
            // The using declaration disposes the reader on every exit: a refused connection, a
            // successful read or an exception.
            using var reader = _apri(ctx.Project.ProjectId, configurazione);
            // A false result from ConnectAsync ends the call with no read attempted.
            if (!await reader.ConnectAsync(ct)) return ToolResult.Failure(
                "Connessione PLC non riuscita; nessun campione disponibile.");
            var campione = await reader.ReadAsync(indirizzo!, tipo.Value, ct);
            // FreschezzaSecondi becomes the validity window; for example, 5 gives a 5-second span
            // for both the current-state check and the attached provenance.
            var durata = TimeSpan.FromSeconds(configurazione.FreschezzaSecondi);
            // ToProvenance is called twice with the same window: once for the osservazioneCorrente
            // flag, evaluated at the clock's Now, and once as the provenance attached to the
            // result.
            return ToolResult.Success(new
            {
                protocollo = configurazione.Protocollo,
                bersaglio = configurazione.Bersaglio().Bersaglio.Describe(),
                indirizzo = campione.Address,
                tipoPlc = campione.DataType.ToString(),
                valore = campione.Value,
                qualita = campione.Quality.ToString(),
                istante = campione.CapturedAt,
                errore = campione.Error,
                osservazioneCorrente = campione.ToProvenance(durata).ProvesCurrentState(_clock.Now),
                protocolloVerificatoFinoA = DriverRegistry.StatoInParole(DriverRegistry.Find(configurazione.Protocollo)),
            }, campione.ToProvenance(durata));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets OperationCanceledException propagate, so cancellation is not
            // reported as a read failure. Any other exception becomes a failure carrying its
            // message.
            return ToolResult.Failure(ex.Message);
        }
    }
}
