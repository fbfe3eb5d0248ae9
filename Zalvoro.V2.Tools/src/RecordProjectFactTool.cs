/*
 * Validates a project fact and stores it in the memory store. The tool parses tipo_fonte into a
 * SourceKind and rejects ModelInference. When a resolver is present, it checks the reference
 * against it. It then builds a ProjectFact entry for the tenant given at construction and the
 * context's project, and writes it with Put. A policy violation from the store becomes a failure
 * result. Any other exception propagates. The success payload reports whether the source counted
 * as verified.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Stores source-specific facts about the current project in project-scoped memory.
/// </summary>
public sealed class RecordProjectFactTool : IToolHandler
{
    private readonly IMemoryStore _memory;
    private readonly IClockSource _clock;
    private readonly string _tenantId;
    /// <summary>
    /// Optional. When it is null, no resolution takes place, so every parseable non-inference fact
    /// is stored and reported with verificata false.
    /// </summary>
    private readonly IRisolutoreFonti? _fonti;

    public RecordProjectFactTool(IMemoryStore memory, IClockSource clock, string tenantId, IRisolutoreFonti? fonti = null)
    {
        _memory = memory;
        _clock = clock;
        _tenantId = tenantId;
        _fonti = fonti;

        // The parameter text lists five source kinds, but the parse below accepts any SourceKind
        // name, which is why ModelInference needs its own rejection.
        Definition = new ToolDefinition(
            Name: "registra_fatto_di_progetto",
            Description: "Registra un fatto o una decisione di QUESTO progetto, con la sua fonte. " +
                         "Una tua deduzione non è un fatto: serve un documento, un campione o una " +
                         "dichiarazione dell'utente. Il riferimento viene VERIFICATO contro quello " +
                         "che c'è davvero: un documento che non risulta importato non vale come " +
                         "fonte, e scegliere «Document» scrivendo un nome inventato non trasforma " +
                         "una deduzione in un fatto.",
            Effect: EffectClass.LocalWrite,
            Parameters: new[]
            {
                new ToolParameter("chiave", "string", "Nome breve del fatto, es. 'CPU.indirizzo' o 'V130A.stato_automatico'.", true),
                new ToolParameter("valore", "string", "Il fatto.", true),
                new ToolParameter("tipo_fonte", "string", "Document | SourceCode | ToolResult | LiveSample | UserStatement", true),
                new ToolParameter("riferimento_fonte", "string", "File e righe, identificativo del campione, o «detto dall'utente il ...».", true),
                new ToolParameter("revisione", "string", "Revisione della fonte, se esiste.", false)
            });
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Returns an empty string for every project and argument set.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        string? sourceTypeName = Args.Str(a, "tipo_fonte");
        // Parsing ignores case, so "document" becomes Document. A missing argument makes TryParse
        // return false, and the failure message then shows empty quotes.
        if (!Enum.TryParse<SourceKind>(sourceTypeName, ignoreCase: true, out SourceKind source))
            return Task.FromResult(ToolResult.Failure(
                $"Tipo di fonte '{sourceTypeName}' non valido. Ammessi: Document, SourceCode, ToolResult, LiveSample, UserStatement."));

        // ModelInference is a valid enum name, so it gets past the parse and is stopped only here.
        if (source == SourceKind.ModelInference)
            return Task.FromResult(ToolResult.Failure(
                "Un'inferenza del modello non si registra come fatto di progetto. " +
                "Cita il documento, il campione o la dichiarazione dell'utente."));

        string? riferimento = Args.Str(a, "riferimento_fonte");
        // Revision is optional, so it is read with StrOrNull and passed both to the resolver and
        // to the provenance.
        string? revisione = Args.StrOrNull(a, "revisione");

        // Una fonte che non si riesce a raggiungere non produce un fatto: registrarlo
        // lo renderebbe indistinguibile da uno verificato.
        EsitoFonte? esito = _fonti?.Risolvi(ctx.Project.ProjectId, source, riferimento, revisione);
        // With no resolver, esito is null and this check is skipped. An unresolved source stops
        // the call before anything is written, and the resolver's Motivo is put into the message.
        if (esito is not null && !esito.Risolta)
            return Task.FromResult(ToolResult.Failure(
                "La fonte non si risolve, quindi il fatto non viene registrato come verificato. " +
                esito.Motivo + " Se e' qualcosa che ti ha detto una persona, registralo con " +
                "tipo_fonte = UserStatement: resta una fonte legittima e resta distinguibile " +
                "da un documento."));

        // Each call gets a fresh hex Guid as EntryId. Quality is fixed to Good, and Sha256 is left
        // null.
        var entry = new MemoryEntry(
            EntryId: Guid.NewGuid().ToString("n"),
            Scope: MemoryScope.ProjectFact,
            TenantId: _tenantId,
            UserId: null,
            ProjectId: ctx.Project.ProjectId,
            Key: Args.Str(a, "chiave")!,
            Value: Args.Str(a, "valore")!,
            Provenance: new Provenance(Kind: source, Reference: riferimento, CapturedAt: _clock.Now,
                                   Revision: revisione, Sha256: null,
                                   Quality: SampleQuality.Good, MaxAge: null, Note: null),
            CreatedAt: _clock.Now,
            UpdatedAt: _clock.Now);

        try
        {
            _memory.Put(entry);
        }
        catch (PolicyViolationException ex)
        {
            // Only policy violations are turned into a failure result. The entry was built but not
            // stored.
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }

        string? dove = esito?.Dove;
        // All three conditions must hold. For example, with no resolver esito is null, so
        // verificata is false even though the fact has just been stored.
        bool verificata = esito is not null && esito.Risolta && Fonti.Risolvibile(source);

        // When there is no resolver or no location, dove is an empty string rather than null.
        return Task.FromResult(ToolResult.Success(new
        {
            registrato = entry.Key,
            ambito = "fatto di questo progetto",
            dove = dove ?? "",
            verificata,
            nota = "Resta legato a questo progetto: non diventa un default per altri impianti."
        }));
    }
}
