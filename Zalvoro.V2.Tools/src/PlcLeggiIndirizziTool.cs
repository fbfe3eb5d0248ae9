/*
 * Reads a batch of controller addresses for the current project in one connection. First it checks
 * the configuration, the shape of the "voci" array and its size. Then it validates every item in
 * order against the configured protocol, and the whole call is refused at the first bad item
 * before anything is read. The validated pairs go to the reader in one ReadManyAsync call. Each
 * returned sample is reported with its own freshness verdict, together with good/bad totals and
 * one representative provenance for the whole result.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Legge in un solo giro una manciata di indirizzi dal PLC configurato. Il
/// raggruppamento è del protocollo (finestre S7 per vicinanza, Multiple Read OPC UA, multi-service
/// CIP): uno degli indirizzi non raggiungibile non invalida gli altri. Sola lettura per costruzione
/// (IPlcReader non espone scritture): per ogni voce valore, qualità e istante, con il relativo
/// Provenance; ogni rifiuto porta il suo motivo; niente valori inventati.
/// </summary>
public sealed class PlcLeggiIndirizziTool : IToolHandler
{
    /// <summary>Coerente con "massimo 100 indirizzi" del 802.3.15-16: oltre non si legge da questo giro.</summary>
    public const int MassimoPerGiro = 100;

    private readonly Func<string, ConfigurazionePlc?> _configurazione;
    private readonly Func<string, ConfigurazionePlc, IPlcReader> _apri;
    private readonly IClockSource _clock;

    public PlcLeggiIndirizziTool(Func<string, ConfigurazionePlc?> configurazione,
        Func<string, ConfigurazionePlc, IPlcReader> apri, IClockSource clock)
    {
        _configurazione = configurazione;
        _apri = apri;
        _clock = clock;
        Definition = new ToolDefinition(
            "plc_leggi_indirizzi",
            "Legge in un solo giro più indirizzi dalla connessione PLC reale dichiarata in PLC / " +
            "Comunicazione, sfruttando il raggruppamento nativo del protocollo (finestre S7/Modbus, " +
            "Read unica OPC UA, multi-service CIP). Sola lettura per costruzione: ogni campione " +
            "porta valore, qualità, istante e provenienza.",
            EffectClass.RuntimeRead,
            new[]
            {
                new ToolParameter("voci", "array",
                    "Elenco di oggetti {\"indirizzo\":\"...\",\"tipo\":\"Bool|Byte|Int|Word|DInt|DWord|Real\"} " +
                    "(da 1 a 100).", true)
            });
    }

    public ToolDefinition Definition { get; }

    public string? TargetFingerprint(Project project, JsonElement arguments)
        => Fingerprint.Of(project.ProjectId, _configurazione(project.ProjectId)?.Impronta ?? "assente");

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement arguments, CancellationToken ct)
    {
        var cfg = _configurazione(ctx.Project.ProjectId);
        if (cfg is null)
            return ToolResult.Failure("Nessuna connessione PLC dichiarata. Configura PLC / Comunicazione; nessuna lettura eseguita.");
        if (!arguments.TryGetProperty("voci", out var voci) || voci.ValueKind != JsonValueKind.Array)
            return ToolResult.Failure("Parametro 'voci' obbligatorio: deve essere un array di oggetti {\"indirizzo\",\"tipo\"}.");
        // The count is checked before any item is parsed. An empty array, or one with 101 items,
        // is refused as a whole, and the message carries the received count.
        int n = voci.GetArrayLength();
        if (n < 1 || n > MassimoPerGiro)
            return ToolResult.Failure($"Indica da 1 a {MassimoPerGiro} indirizzi per chiamata (ricevuti: {n}).");
        var richieste = new List<(string Indirizzo, PlcDataType Tipo)>(n);
        // i is incremented before the checks, so refusals number items from 1. For example, an
        // unknown type in the third element reports "Voce #3", and nothing is read for any item.
        int i = 0;
        foreach (var el in voci.EnumerateArray())
        {
            i++;
            if (el.ValueKind != JsonValueKind.Object)
                return ToolResult.Failure($"Voce #{i} non valida: atteso oggetto {{\"indirizzo\",\"tipo\"}}.");
            var indirizzo = Args.Str(el, "indirizzo");
            var tipo = IndirizziPlc.Tipo(Args.Str(el, "tipo"));
            if (tipo == null)
                return ToolResult.Failure($"Voce #{i} ('{indirizzo}'): tipo PLC sconosciuto.");
            if (IndirizziPlc.Controlla(cfg.Protocollo, indirizzo, tipo.Value, cfg.Opzioni, out _) is { } er)
                return ToolResult.Failure($"Voce #{i} ('{indirizzo}'): {er}");
            // The list keeps the request order and stores the already-parsed type, so the reader
            // receives exactly the validated pairs.
            richieste.Add((indirizzo!, tipo.Value));
        }
        try
        {
            using IPlcReader reader = _apri(ctx.Project.ProjectId, cfg);
            if (!await reader.ConnectAsync(ct))
                return ToolResult.Failure("Connessione PLC non riuscita; nessun campione disponibile.");
            var campioni = await reader.ReadManyAsync(richieste, ct);
            var maxAge = TimeSpan.FromSeconds(cfg.FreschezzaSecondi);
            // Now is read once, so every sample in the batch is judged against the same instant.
            var adesso = _clock.Now;
            var voci2 = campioni.Select(s => new
            {
                s.Address,
                tipo = s.DataType.ToString(),
                s.Value,
                qualita = s.Quality.ToString(),
                s.CapturedAt,
                s.Error,
                provaLoStatoAttuale = s.ToProvenance(maxAge).ProvesCurrentState(adesso)
            }).ToArray();
            // The result's provenance comes from the first Good sample, or from the first sample
            // when none is Good. With qualities Bad, Good, Good, the second sample provides it.
            var riferimento = campioni.FirstOrDefault(s => s.Quality == SampleQuality.Good)?.ToProvenance(maxAge)
                              ?? campioni[0].ToProvenance(maxAge);
            return ToolResult.Success(
                new
                {
                    protocollo = cfg.Protocollo,
                    destinazione = cfg.Bersaglio().Bersaglio.Describe(),
                    totale = campioni.Count,
                    buoni = campioni.Count(s => s.Quality == SampleQuality.Good),
                    cattivi = campioni.Count(s => s.Quality != SampleQuality.Good),
                    campioni = voci2,
                    driver = Drivers.DriverRegistry.StatoInParole(Drivers.DriverRegistry.Find(cfg.Protocollo))
                },
                provenance: riferimento);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from the filter so that it propagates to the caller. Any
            // other exception becomes a single failure for the whole batch, carrying only its
            // message.
            return ToolResult.Failure(ex.Message);
        }
    }
}
