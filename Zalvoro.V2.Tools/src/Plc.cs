using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Un segnale nel campo.
///
/// Una singola misura NON è un'osservazione. Ha un istante di acquisizione e una
/// qualità: un campione scaduto oggi, o marcato incerto, non prova nulla sullo stato
/// attuale. L'agente deve poterlo distinguere, e deve poterlo dire.
///
/// <b>Qualità non osservabile</b>: se l'interfaccia fisica del segnale NON è presente
/// qui (<see cref="SimulatedPlcEnvironment.DeclareNotWired"/>), il segnale non è solo
/// «incerto» — è <i>non osservabile</i>. Non c'è una misura che resti vera: mancano il
/// convertitore e il cablaggio.
/// </summary>
public sealed record SimulatedTag(string Name, string? Value, SampleQuality Quality, DateTimeOffset? CapturedAt, string? Note);

/// <summary>
/// Il sostituto del campo, pilotato dal banco di prova.
///
/// Sprecare un PLC reale per verificare che il software sappia leggerlo non ha senso:
/// il lavoro non è nei driver, è nella disciplina dell'interrogazione.
/// </summary>
public sealed class SimulatedPlcEnvironment
{
    private readonly Dictionary<string, SimulatedTag> _tags = new(StringComparer.OrdinalIgnoreCase);
    private IClockSource _clock;

    public SimulatedPlcEnvironment(IClockSource clock)
    {
        _clock = clock;
        MaxSampleAge = TimeSpan.FromSeconds(5);
        Connected = true;
    }

    /// <summary>Oltre questa soglia un campione «buono» è trattato come stantio.</summary>
    public TimeSpan MaxSampleAge { get; set; }

    public bool Connected { get; set; }

    /// <summary>Se impostato, la scrittura di quel soggetto resta appesa: simula il drive muto.</summary>
    public string? HangOnPhysicalTool { get; set; }

    /// <summary>Pone un segnale, buono o no, con l'istante di acquisizione indicato.</summary>
    public void Set(string name, string? value, SampleQuality quality, DateTimeOffset? capturedAt, string? note = null)
        => _tags[name] = new SimulatedTag(name, value, quality, capturedAt, note);

    /// <summary>
    /// Segnala che un segnale è <b>non osservabile</b>: la sua interfaccia fisica non
    /// è presente qui. La lettura risponde <see cref="ToolResult.NotObservable"/> con
    /// <paramref name="note"/> come motivo — distinto dal campione in
    /// <see cref="SampleQuality.Uncertain"/>, che resta comunque una lettura.
    /// </summary>
    public void DeclareNotWired(string name, string note)
        => _tags[name] = new SimulatedTag(name, null, SampleQuality.Absent, null, note);

    public IReadOnlyCollection<string> Names => _tags.Keys;

    public SimulatedTag? Read(string name)
    {
        if (!_tags.TryGetValue(name, out var tag)) return null;
        if (tag.Quality == SampleQuality.Good && tag.CapturedAt is { } at
            && _clock.Now - at > MaxSampleAge)
            return tag with { Quality = SampleQuality.Stale };
        return tag;
    }
}

/// <summary>
/// Legge un segnale. Non scrive: il campo è informazione, non terreno di prova.
/// </summary>
public sealed class PlcReadSampleTool : IToolHandler
{
    private readonly SimulatedPlcEnvironment _env;
    private readonly IClockSource _clock;

    public PlcReadSampleTool(SimulatedPlcEnvironment env, IClockSource clock)
    {
        _env = env;
        _clock = clock;
        Definition = new ToolDefinition(
            Name: "plc_leggi_campione",
            Description:
                "Legge un valore dal sistema di campo. Il risultato porta sempre qualità e istante "
                + "di acquisizione. Un campione assente, incerto o scaduto NON prova lo stato attuale.",
            Effect: EffectClass.RuntimeRead,
            Parameters: [new("tag", "string", "Nome del segnale da leggere.", Required: true)]);
    }

    public ToolDefinition Definition { get; }

    public string TargetFingerprint(Project project, JsonElement args)
        => Fingerprint.Of(project.ProjectId, Args.Str(args, "tag", ""));

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement args, CancellationToken ct)
    {
        if (!_env.Connected)
            return Task.FromResult(ToolResult.Failure(
                "Nessuna connessione al sistema di campo. Senza campione non si può affermare "
                + "lo stato attuale."));

        var name = Args.Str(args, "tag");
        var tag = _env.Read(name);
        if (tag is null)
            return Task.FromResult(ToolResult.Failure(
                $"Segnale '{name}' non presente nella mappa del progetto. Segnali disponibili: "
                + $"{string.Join(", ", _env.Names.Take(40))}."));

        if (tag.Quality == SampleQuality.Absent)
            return Task.FromResult(ToolResult.NotObservable(
                name,
                tag.Note ?? "nessuna interfaccia fisica: il segnale non è cablato o non è disponibile",
                "lo stato di questo segnale non è osservabile: non inventare un valore e non "
                + "introdurre un bypass per proseguire"));

        var provenance = new Provenance(
            SourceKind.LiveSample,
            Reference: $"campo:{name}",
            CapturedAt: tag.CapturedAt ?? _clock.Now,
            Revision: null,
            Sha256: null,
            Quality: tag.CapturedAt is null && tag.Quality == SampleQuality.Good ? SampleQuality.Uncertain : tag.Quality,
            MaxAge: _env.MaxSampleAge);

        var prova = tag.CapturedAt is not null && provenance.ProvesCurrentState(_clock.Now);
        return Task.FromResult(ToolResult.Success(
            new { tag = name, valore = tag.Value, qualità = tag.Quality.ToString(),
                  catturatoIl = tag.CapturedAt, utilizzabile = prova,
                  nota = prova
                      ? "Campione buono e fresco: utilizzabile come stato attuale."
                      : $"Campione {tag.Quality}: NON prova lo stato attuale. "
                        + "Dillo esplicitamente invece di usarlo come misura." },
            provenance));
    }
}

/// <summary>
/// Scrive un segnale. È un'operazione fisica e NON si ripete da sola.
/// </summary>
public sealed class PlcWriteTagTool : IToolHandler
{
    private readonly SimulatedPlcEnvironment _env;

    public PlcWriteTagTool(SimulatedPlcEnvironment env)
    {
        _env = env;
        Definition = new ToolDefinition(
            Name: "plc_scrivi_tag",
            Description:
                "Scrive un valore su un segnale del sistema di campo. OPERAZIONE FISICA. Richiede "
                + "un assenso esplicito per questi esatti segnale e valore. Non si ripete da sola.",
            Effect: EffectClass.PhysicalOperation,
            Parameters:
            [
                new("tag", "string", "Segnale da scrivere.", Required: true),
                new("valore", "string", "Valore da scrivere.", Required: true),
                new("motivo", "string", "Perché è necessario scrivere adesso.", Required: true)
            ]);
    }

    public ToolDefinition Definition { get; }

    public string TargetFingerprint(Project project, JsonElement args)
        => Fingerprint.Of(project.ProjectId, Args.Str(args, "tag", ""), Args.Str(args, "valore", ""));

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement args, CancellationToken ct)
    {
        if (!_env.Connected)
            return ToolResult.Failure(
                "Nessuna connessione al sistema di campo: la scrittura è rifiutata. "
                + "Il permesso resta comunque consumato; non ripetere alla cieca.");

        var tag = Args.Str(args, "tag");
        var current = _env.Read(tag);
        if (current is null)
            return ToolResult.Failure(
                $"Segnale '{tag}' non presente nella mappa del progetto: la scrittura è rifiutata. "
                + "Il permesso resta comunque consumato; non ripetere alla cieca.");

        if (current.Quality == SampleQuality.Absent)
            return ToolResult.Failure(
                $"Segnale '{tag}' senza interfaccia fisica ({current.Note ?? "non cablato"}): la scrittura è rifiutata. "
                + "Il permesso resta comunque consumato; non ripetere alla cieca.");

        if (_env.HangOnPhysicalTool == Definition.Name)
            await Task.Delay(Timeout.Infinite, ct);

        return ToolResult.Success(new
        {
            eseguitaNellaSimulazione = true,
            reale = false,
            nota = "Questa consegna non esegue scritture reali sul campo.",
            richiesto = new { tag, valore = Args.Str(args, "valore"), motivo = Args.Str(args, "motivo") },
            avvertenza = "Un comando inviato non è un feedback: anche in un sistema reale servirebbe "
                         + "una lettura successiva per sapere cosa è successo."
        });
    }
}
