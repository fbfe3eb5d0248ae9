/*
 * Reads back the memory stored for the current project and turns it into a plain-text report. The
 * report has up to three sections: recorded facts with their source, preferences of the people
 * working on the project, and open questions. The constructor stores the memory provider and
 * builds the tool definition. ExecuteAsync parses the optional arguments, fetches the project's
 * entries once, and filters each section by scope and by a case-insensitive substring. The number
 * of entries listed goes into the provenance attached to the successful result.
 */
using System.Text;
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Rilegge quello che la commessa sa già di sé.
/// </summary>
public sealed class LeggiMemoriaProgettoTool : IToolHandler
{
    // Il provider viene consegnato dalla composition root: nessuna riserva
    // statica, nessun project path scelto da un modello.
    private readonly IMemoriaDiProgetto _memoria;
    /// <summary>
    /// The provider is stored before any call, so every execution reads the same memory source; the
    /// definition is built once here and never changes afterwards.
    /// </summary>
    public LeggiMemoriaProgettoTool(IMemoriaDiProgetto memoria)
    {
        _memoria = memoria;
        Definition = new(
            "leggi_memoria_progetto",
            "Rilegge quello che si sa gia' di questa commessa: fatti registrati con la loro fonte, preferenze di chi lavora, domande ancora aperte. " +
                "Usalo PRIMA di chiedere qualcosa a una persona: quello che e' stato deciso in un'altra conversazione della stessa commessa e' qui.",
            EffectClass.ReadOnlyAnalysis,
            new[]
            {
                new ToolParameter("che_cosa", "string", "fatti | preferenze | domande | tutto (predefinito).", false),
                new ToolParameter("cerca", "string", "Filtra per una parola contenuta nel testo o nel soggetto.", false),
                new ToolParameter("quanti", "integer", "Quante voci al massimo per tipo (predefinito 20).", false)
            });
    }
    public ToolDefinition Definition { get; }
    /// <summary>
    /// Returns an empty fingerprint because the tool only reads and has no target file or object to
    /// identify.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // A missing "che_cosa" means all sections. A value that matches none of the four known
        // words produces no section at all, only the closing sentence.
        var che = (Args.StrOrNull(a, "che_cosa") ?? "tutto").Trim().ToLowerInvariant();
        var cerca = (Args.StrOrNull(a, "cerca") ?? "").Trim();
        // The limit applies to each section separately. For example, 0 becomes 1 and 500 becomes
        // 100, and with "tutto" and the default 20 up to 60 entries can be listed.
        var quanti = Math.Clamp(Args.Int(a, "quanti", 20), 1, 100);
        bool tutto = che == "tutto";
        // An empty filter matches everything. Otherwise a match in either text field keeps the
        // entry.
        bool inc(string testo) => cerca.Length == 0 || testo.Contains(cerca, StringComparison.OrdinalIgnoreCase);

        // Facts and preferences both come from this single list, keyed by tenant and project. Open
        // questions are fetched separately, by project id only.
        var voci = _memoria.Voci(ctx.Project.TenantId, ctx.Project.ProjectId);
        var sb = new StringBuilder();
        // Counts every entry printed across all sections, so the provenance reports the total
        // actually shown rather than what is stored.
        int letti = 0;
        if (tutto || che == "fatti")
        {
            var fatti = voci.Where(v => v.Scope == MemoryScope.ProjectFact && (inc(v.Value) || inc(v.Key))).Take(quanti).ToList();
            sb.AppendLine($"## Fatti del progetto ({fatti.Count})");
            foreach (var f in fatti)
            {
                letti++;
                sb.AppendLine($"- [{f.Key}] {f.Value}");
                // The revision part is added only when it is a non-empty string, and the
                // registration time is printed as a date only.
                sb.AppendLine($"  fonte: {f.Provenance.Kind} · {f.Provenance.Reference}{(f.Provenance.Revision is { Length: > 0 } r ? " · rev. " + r : "")}" +
                              $" · registrato il {f.CreatedAt:yyyy-MM-dd}");
            }
            if (fatti.Count == 0) sb.AppendLine("- nessun fatto registrato");
            sb.AppendLine();
        }
        if (tutto || che == "preferenze")
        {
            var prefs = voci.Where(v => v.Scope == MemoryScope.UserPreference && (inc(v.Value) || inc(v.Key))).Take(quanti).ToList();
            sb.AppendLine($"## Preferenze di chi lavora ({prefs.Count})");
            foreach (var p in prefs) { letti++; sb.AppendLine($"- [{p.Key}] {p.Value}"); }
            if (prefs.Count == 0) sb.AppendLine("- nessuna preferenza registrata");
            sb.AppendLine();
        }
        if (tutto || che == "domande")
        {
            var domande = _memoria.DomandeAperte(ctx.Project.ProjectId).Where(q => inc(q.Subject) || inc(q.Missing)).Take(quanti).ToList();
            sb.AppendLine($"## Domande aperte ({domande.Count})");
            foreach (var q in domande) { letti++; sb.AppendLine($"- [{q.Subject}] manca: {q.Missing} — conseguenza: {q.Consequence}"); }
            if (domande.Count == 0) sb.AppendLine("- nessuna domanda aperta");
            sb.AppendLine();
        }
        sb.Append("Questa memoria e' di questa commessa soltanto.");
        return Task.FromResult(ToolResult.Success(sb.ToString(),
            new Provenance(SourceKind.ProjectFile, $"memoria della commessa {ctx.Project.ProjectId} ({letti} voci)", DateTimeOffset.UtcNow)));
    }
}
