/*
 * Three tool handlers put the sinottico store in front of the tool engine: one reports what keeps
 * pages from being complete, one writes a text for a key and language, and one lists missing
 * translations. Each handler receives the store in its constructor and builds its ToolDefinition
 * there. In ExecuteAsync, each handler takes the project id from the execution context, reads or
 * writes the store, and returns an anonymous object wrapped in an already completed Task. Nothing
 * is awaited, and every handler returns an empty target fingerprint.
 */
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>Verifica che una pagina sia completa: non costruisce nulla, non scrive.</summary>
public sealed class ValidaPaginaTool : IToolHandler
{
    private readonly SinotticoStore _sinottico;

    public ValidaPaginaTool(SinotticoStore sinottico)
    {
        _sinottico = sinottico;
        Definition = new ToolDefinition("scada_valida_pagina",
            "Dice che cosa manca perché una pagina si possa mostrare: porte obbligatorie senza tag, tag collegati che non esistono più. Da fare prima di costruire il pacchetto.",
            EffectClass.ReadOnlyAnalysis, new[] { new ToolParameter("pagina", "string", "Nome o identificativo. Vuoto per tutte.", false) });
    }

    public ToolDefinition Definition { get; }
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        var quale = Args.Str(a, "pagina", "");
        // A non-empty name looks up one page, and a miss yields an empty array. An empty name
        // takes every page of the project, so a project with no pages still succeeds, with zero
        // defects.
        var pagine = quale.Length > 0
            ? (_sinottico.Pagina(ctx.Project.ProjectId, quale) is { } x ? new[] { x } : System.Array.Empty<Pagina>())
            : _sinottico.Pagine(ctx.Project.ProjectId);
        // This failure applies only when a specific page was requested and not found.
        if (quale.Length > 0 && pagine.Count == 0) return Task.FromResult(ToolResult.Failure($"Nessuna pagina '{quale}' in questo progetto."));

        var risultato = pagine.Select(p => new
        {
            pagina = p.Nome,
            oggetti = _sinottico.Oggetti(p.PageId).Count,
            difetti = _sinottico.ValidaPagina(ctx.Project.ProjectId, p.PageId).Select(d => new { campo = d.Campo, motivo = d.Motivo }).ToArray()
        }).ToArray();
        // This counts defects, not pages that have defects. For example, two pages with 1 and 3
        // defects give 4, and only a total of 0 selects the "complete" message.
        var conDifetti = risultato.Sum(r => r.difetti.Length);
        return Task.FromResult(ToolResult.Success(new
        {
            controllate = risultato,
            difetti = conDifetti,
            pronta = conDifetti == 0 ? "Nessun difetto. Non significa che il sinottico sia giusto: significa che è completo." : "Finché ci sono difetti, il pacchetto non si costruisce."
        }));
    }
}

/// <summary>Imposta il testo di una chiave in una lingua.</summary>
public sealed class ImpostaTestoTool : IToolHandler
{
    private readonly SinotticoStore _sinottico;
    private readonly IClockSource _clock;

    public ImpostaTestoTool(SinotticoStore sinottico, IClockSource clock)
    {
        _sinottico = sinottico;
        _clock = clock;
        Definition = new ToolDefinition("testi_imposta",
            "Imposta il testo di una chiave in una lingua (it, pl, en).",
            EffectClass.LocalWrite, new[]
            {
                new ToolParameter("chiave", "string", "La chiave, per esempio 'motore.pompa1'.", true),
                new ToolParameter("lingua", "string", "it | pl | en.", true),
                new ToolParameter("valore", "string", "Il testo.", true)
            });
    }

    public ToolDefinition Definition { get; }
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // Key, language and value are passed to the store as given, with the current clock
            // time. Any ArgumentException thrown here becomes a Failure result; other exceptions
            // are not caught.
            _sinottico.ImpostaTesto(new Testo(ctx.Project.ProjectId, Args.Str(a, "chiave"), Args.Str(a, "lingua"), Args.Str(a, "valore"), _clock.Now));
        }
        catch (System.ArgumentException e) { return Task.FromResult(ToolResult.Failure(e.Message)); }
        // The gap count is recomputed after the write and covers the whole project, not just this
        // key. A successful write may therefore still report many remaining gaps.
        var mancanti = _sinottico.TraduzioniMancanti(ctx.Project.ProjectId);
        // The arguments are read again here rather than reused from the write above.
        return Task.FromResult(ToolResult.Success(new { chiave = Args.Str(a, "chiave"), lingua = Args.Str(a, "lingua"), mancanti_rimaste = mancanti.Count }));
    }
}

/// <summary>Che cosa manca perché i testi siano tradotti in tutte le lingue.</summary>
public sealed class TestiMancantiTool : IToolHandler
{
    private readonly SinotticoStore _sinottico;

    public TestiMancantiTool(SinotticoStore sinottico)
    {
        _sinottico = sinottico;
        Definition = new ToolDefinition("testi_mancanti",
            "Elenca le traduzioni che mancano, e le chiavi che una pagina usa senza che esistano in nessuna lingua. Un'etichetta mancante in un sinottico si vede come uno spazio vuoto, e nessuno sa se è un difetto.",
            EffectClass.ReadOnlyAnalysis, System.Array.Empty<ToolParameter>());
    }

    public ToolDefinition Definition { get; }
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        var mancanti = _sinottico.TraduzioniMancanti(ctx.Project.ProjectId);
        return Task.FromResult(ToolResult.Success(new
        {
            lingue = Lingue.Tutte,
            buchi = mancanti.Count,
            elenco = mancanti.Take(200).Select(m => new { chiave = m.Chiave, lingua = m.Lingua, dove = m.Dove }).ToArray(),
            troncato = mancanti.Count > 200
        }));
    }
}
