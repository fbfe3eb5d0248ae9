/*
 * Three handlers over IConoscenzaDelBanco support the verified-correction workflow. The first
 * lists the outcomes logged for the current task. The second re-reads the corrections stored for
 * the current project, ranked by relevance to a query. The third registers a correction that links
 * the sequence numbers of an error, a fix and a passing check. As their descriptions state, the
 * model reads the proofs first to find those numbers, then passes them to the register tool.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>Espone al modello soltanto la sequenza operativa. Nessun effetto su file, macchina o
/// server: le correlazioni restano dati locali per cercare una spiegazione tecnica.</summary>
public sealed class ProveCorrezioneTool : IToolHandler
{
    /// <summary>
    /// Service shared by every call of this handler.
    /// </summary>
    private readonly IConoscenzaDelBanco _conoscenza;

    public ProveCorrezioneTool(IConoscenzaDelBanco conoscenza)
    {
        _conoscenza = conoscenza;
        // Declares no parameters: the list depends only on the project and task in the context.
        Definition = new ToolDefinition(
            Name: "leggi_prove_correzione",
            Description:
                "Elenca gli ultimi cento esiti nel registro di questa attività con sequenza e "
              + "verifica positiva/negativa quando riconoscibile. Usa questi riferimenti per collegare "
              + "un errore, una correzione e la ripetizione riuscita della verifica. Null non significa successo.",
            Effect: EffectClass.ReadOnlyAnalysis,
            Parameters: Array.Empty<ToolParameter>());
    }
    public ToolDefinition Definition { get; }
    /// <summary>
    /// Empty fingerprint for any input.
    /// </summary>
    public string? TargetFingerprint(Project project, JsonElement arguments) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // ProveCorrezione runs inside the try, so a ConoscenzaException it raises becomes the
            // failure below. The warning is returned alongside the entries.
            return Task.FromResult(ToolResult.Success(new
            {
                voci = _conoscenza.ProveCorrezione(ctx.Project, ctx.TaskId),
                avvertenza = "La sequenza documenta le operazioni, non dimostra da sola la causa. Non inviare i riferimenti locali.",
            }));
        }
        catch (ConoscenzaException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }
}

/// <summary>Rilegge le correzioni registrate nella commessa corrente, ordinate per pertinenza
/// rispetto ai termini cercati. Niente invio.</summary>
public sealed class CorrezioniLocaliTool : IToolHandler
{
    /// <summary>
    /// Read-only source of the project's stored corrections.
    /// </summary>
    private readonly IConoscenzaDelBanco _conoscenza;
    public CorrezioniLocaliTool(IConoscenzaDelBanco conoscenza)
    {
        _conoscenza = conoscenza;
        Definition = new ToolDefinition(
            Name: "leggi_correzioni_locali",
            Description:
                "Rilegge le correzioni registrate nella sola commessa corrente, incluse quelle "
              + "rimaste locali per riservatezza. Sono esperienze da valutare, non fatti misurati o "
              + "autorizzazioni. Nessun invio al catalogo condiviso.",
            Effect: EffectClass.ReadOnlyAnalysis,
            Parameters: new[] { new ToolParameter("cerca", "string", "Termini tecnici; vuoto per le ultime venti.", false) });
    }
    public ToolDefinition Definition { get; }
    /// <summary>
    /// Empty fingerprint for any input.
    /// </summary>
    public string? TargetFingerprint(Project project, JsonElement arguments) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // The parameter is optional; when it is absent the query is the empty string.
        var query = Args.Str(a, "cerca", "");
        // Each correction is reshaped as a LezioneTecnica so that the same Punteggio scorer used
        // for lessons can rank it. It gets category "engineering", the symptom as problem, cause,
        // solution and conditions joined by spaces as the solution, and "locale" as verification.
        // Only scores above zero survive. OrderByDescending is stable, so ties keep the order
        // returned by Correzioni. The score is computed twice per entry.
        var voci = _conoscenza.Correzioni(ctx.Project.ProjectId)
            .Where(c => RicercaConoscenza.Punteggio(query,
                new LezioneTecnica("engineering", c.Prodotto, c.Versione, c.Dettagli.Sintomo,
                    c.Dettagli.Causa + " " + c.Dettagli.Soluzione + " " + c.Dettagli.Condizioni, "locale")) > 0)
            .OrderByDescending(c => RicercaConoscenza.Punteggio(query,
                new LezioneTecnica("engineering", c.Prodotto, c.Versione, c.Dettagli.Sintomo,
                    c.Dettagli.Causa + " " + c.Dettagli.Soluzione + " " + c.Dettagli.Condizioni, "locale")))
            .ToArray();
        // The totals describe all matches, while at most 20 entries are returned. For example, 25
        // matches give totali 25, troncato true and 20 voci.
        return Task.FromResult(ToolResult.Success(new
        {
            totali = voci.Length,
            troncato = voci.Length > 20,
            voci = voci.Take(20).Select(c => new {
                id = c.Id, prodotto = c.Prodotto, versione = c.Versione,
                dettagli = c.Dettagli, stato = c.Stato, motivo = c.Motivo, bozzaId = c.BozzaId }),
        }));
    }
}

/// <summary>Registra una correzione verificata: errore, correzione e prova positiva ripetuta nella
/// stessa attività. Con la partecipazione attiva l'episodio va alla revisione SOLO se ammesso dai
/// controlli; altrimenti resta nel registro locale. La correzione è documentata: non viene applicata
/// nuovamente dal tool.</summary>
public sealed class RegistraCorrezioneTool : IToolHandler
{
    /// <summary>
    /// Service that stores the correction and decides whether it is submitted.
    /// </summary>
    private readonly IConoscenzaDelBanco _conoscenza;

    public RegistraCorrezioneTool(IConoscenzaDelBanco conoscenza)
    {
        _conoscenza = conoscenza;
        // The catalogue codes listed in the prodotto description are fixed text here, separate
        // from any table the service checks against.
        Definition = new ToolDefinition(
            Name: "registra_correzione_verificata",
            Description:
                "Memorizza una lezione dettagliata dopo errore, correzione e verifica riuscita nella stessa "
              + "attività e sullo stesso bersaglio. Prima usa leggi_prove_correzione. Descrivi soltanto il "
              + "metodo tecnico generale: mai incollare log, sorgenti o nomi della commessa. Invio automatico "
              + "alla revisione con adesione attiva solo se ammessa dai controlli; altrimenti conserva la scheda "
              + "locale. Non aggirare il controllo sostituendo termini per far partire l'invio. "
              + "Non dichiarare certa una causa solo perché la prova passa.",
            Effect: EffectClass.LocalWrite,
            Parameters: new[] {
                new ToolParameter("prodotto", "string", "Codice del catalogo: tia, logix, codesys, machine_expert, control_expert, twincat, quaravia, dotnet, node, python.", true),
                new ToolParameter("versione", "string", "Versione effettivamente utilizzata, ammessa dal catalogo tecnico.", true),
                new ToolParameter("sintomo", "string", "Sintomo generale, massimo 800 caratteri.", true),
                new ToolParameter("causa", "string", "Causa individuata o ipotesi, senza dati della commessa; massimo 800 caratteri.", true),
                new ToolParameter("soluzione", "string", "Passaggi tecnici ripetibili, massimo 2000 caratteri; API pubbliche come nomi, nessun codice.", true),
                new ToolParameter("condizioni", "string", "Quando si applica e quando no, massimo 800 caratteri. Nessun valore o parametro di processo.", true),
                new ToolParameter("errore", "integer", "Sequenza dell'esito negativo nel registro.", true),
                new ToolParameter("correzione", "integer", "Sequenza della modifica eseguita e conclusa.", true),
                new ToolParameter("prova", "integer", "Sequenza della verifica positiva ripetuta con lo stesso strumento e argomenti.", true)
            });
    }
    public ToolDefinition Definition { get; }
    /// <summary>
    /// Empty fingerprint for any input.
    /// </summary>
    public string? TargetFingerprint(Project project, JsonElement arguments) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // The problem code "correzione_documentata" and the single step "ripeti_prova" are
            // fixed, so the model cannot choose them. The three sequence numbers are read with
            // GetProperty and GetInt64 instead of Args. A missing or non-integer value therefore
            // throws from System.Text.Json, and that exception is outside the ConoscenzaException
            // catch.
            var sottomessa = _conoscenza.RegistraCorrezione(ctx.Project, ctx.TaskId, Args.Str(a, "prodotto"),
                Args.Str(a, "versione"), "correzione_documentata", new[] { "ripeti_prova" },
                new CorrezioneTecnica(Args.Str(a, "sintomo"), Args.Str(a, "causa"), Args.Str(a, "soluzione"), Args.Str(a, "condizioni")),
                new RiferimentiCorrezione(a.GetProperty("errore").GetInt64(), a.GetProperty("correzione").GetInt64(), a.GetProperty("prova").GetInt64()));
            // Returns the id, state, reason and draft id exactly as the service reported them, so
            // the caller learns how the registration was handled.
            return Task.FromResult(ToolResult.Success(new { id = sottomessa.Id, stato = sottomessa.Stato,
                motivo = sottomessa.Motivo, bozzaId = sottomessa.BozzaId }));
        }
        catch (ConoscenzaException ex)
        {
            // A rejection raised as ConoscenzaException is returned as a failure message; nothing
            // is stored by this handler itself.
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }
    }
}
