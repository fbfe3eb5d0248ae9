/*
 * Builds a separate engine setup for each test: a SQLite store in a unique temporary folder with
 * one project and one conversation, a factory for new tasks, and a TaskRunner built on that store.
 * Eco is a read-only tool that tests hand to the runner. Disposing a Banco deletes the folder.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Engine.Tests;

/// <summary>Un database su file temporaneo, un progetto, una conversazione e il runner come li monta il programma.</summary>
internal sealed class Banco : IDisposable
{
    public readonly string Cartella = Path.Combine(Path.GetTempPath(), "zalvoro-engine-" + Guid.NewGuid().ToString("N"));
    public readonly ZalvoroStore Store;
    public readonly IClock Clock = new SystemClock();
    public readonly Project Progetto;
    public readonly Conversation Conversazione;

    public Banco()
    {
        Directory.CreateDirectory(Cartella);
        Store = new ZalvoroStore(Path.Combine(Cartella, "zalvoro.db"));
        Progetto = Store.CreateProject(new Project("p1", "locale", "Prova", "Cliente", "A",
            Path.Combine(Cartella, "progetto"), Clock.Now));
        Conversazione = Store.CreateConversation(new Conversation("c1", Progetto.ProjectId, "prova", Clock.Now));
    }

    /// <summary>
    /// Each call adds a task in Created status with a fresh GUID id, under the fixed conversation
    /// and project, using the default budget limits.
    /// </summary>
    public AgentTask NuovaAttivita(string obiettivo = "fai la prova") =>
        Store.CreateTask(new AgentTask(Guid.NewGuid().ToString("N"), Conversazione.ConversationId, Progetto.ProjectId,
            obiettivo, AgentTaskStatus.Created, StopReason.None, "", BudgetLimits.Default, Clock.Now, Clock.Now));

    public TaskRunner Runner(IModelProvider provider, params IToolHandler[] strumenti)
    {
        // One grant store instance goes both to the execution-point policy and to the runner's
        // permessi argument. The cost model gets an empty rate table.
        var permessi = new SqliteGrantStore(Store);
        return new TaskRunner(Store, new ToolRegistry(strumenti), provider, new ExecutionPointPolicy(permessi),
            new BudgetAccountant(Store, new ConfiguredCostModel(new Dictionary<string, ModelRate>())),
            new SqliteMemoryStore(Store), new SqliteDocumentStore(Store), new RunnerOptions("modello-prova"), Clock,
            permessi: permessi);
    }

    public void Dispose()
    {
        Store.Dispose();
        // Clearing the SQLite pools closes pooled connections that could keep the database file
        // open, so the folder can be deleted. Any IOException that is left is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Cartella, true); } catch (IOException) { }
    }
}

/// <summary>Strumento di sola lettura: restituisce il testo ricevuto, o esegue l'azione data.</summary>
internal sealed class Eco(Func<CancellationToken, Task>? azione = null) : IToolHandler
{
    public ToolDefinition Definition { get; } = new("eco", "Ripete il testo.", EffectClass.ReadOnlyAnalysis,
        [new ToolParameter("testo", "string", "Il testo", true)]);

    /// <summary>
    /// The fingerprint is the raw argument JSON, so identical arguments give identical
    /// fingerprints.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => arguments.GetRawText();

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement arguments, CancellationToken ct)
    {
        // The optional action runs first with the call's token, so a test can block or cancel
        // while the tool is still executing.
        if (azione is not null) await azione(ct);
        return ToolResult.Success(new { eco = arguments.GetProperty("testo").GetString() });
    }
}
