/*
 * Runs the engine end to end on a Banco: schema migration on a new and a reopened database, a task
 * that calls one tool and finishes, a task cancelled inside a tool and then resumed, and retries
 * after provider failures. ScriptedProvider picks each reply from the call number; FailingProvider
 * always fails.
 */
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Engine.Migrazioni;
using Zalvoro.V2.Engine.Providers;

namespace Zalvoro.V2.Engine.Tests;

public class MotoreTests
{
    [Fact]
    public void DatabaseNuovoArrivaAllUltimoPassoERiapertoNonCambia()
    {
        using var b = new Banco();
        // A new database applies every migration, so the schema version equals the migration
        // count. Reopening the file applies none and keeps the version.
        Assert.Equal(Migratore.Tutte.Count, b.Store.VersioneSchema);
        Assert.Equal(Migratore.Tutte.Count, b.Store.MigrazioniApplicate.Count);

        using var riaperto = new ZalvoroStore(b.Store.DatabasePath);
        Assert.Equal(Migratore.Tutte.Count, riaperto.VersioneSchema);
        Assert.Empty(riaperto.MigrazioniApplicate);
    }

    [Fact]
    public async Task AttivitaChiamaUnoStrumentoEConclude()
    {
        using var b = new Banco();
        var task = b.NuovaAttivita();
        b.Store.AppendEvent(task, TaskEventKind.UserMessage, b.Clock.Now, new UserMessagePayload("ripeti ciao"));
        var provider = new ScriptedProvider((req, n) =>
        {
            // Lo stato strutturato arriva al modello come messaggio che i fornitori convertono.
            Assert.DoesNotContain(req.Messages, m => m.Role == ModelRole.System);
            // Call 1 asks for eco and call 2 answers with text, so the run ends after exactly two
            // provider calls and one recorded tool call.
            return n == 1
                ? ScriptedProvider.Call("k1", "eco", """{"testo":"ciao"}""")
                : ScriptedProvider.Say("fatto");
        });

        var esito = await b.Runner(provider, new Eco()).RunAsync(task.TaskId);

        Assert.Equal(AgentTaskStatus.Completed, esito.Status);
        Assert.Equal(2, provider.Calls);
        var tipi = b.Store.Events(task.TaskId).Select(e => e.Kind).ToList();
        Assert.Contains(TaskEventKind.ToolCallStarted, tipi);
        Assert.Contains(TaskEventKind.ToolCallCompleted, tipi);
        Assert.Contains(TaskEventKind.TaskStopped, tipi);
        // Un'attività nuova non è una ripresa.
        Assert.DoesNotContain(TaskEventKind.TaskResumed, tipi);
        Assert.Equal("Completed", Assert.Single(b.Store.Calls(task.TaskId)).Status);
        Assert.Equal(AgentTaskStatus.Completed, b.Store.GetTask(task.TaskId)!.Status);
    }

    [Fact]
    public async Task InterrottaDuranteUnoStrumentoERipresaSegnaLEsitoIgnoto()
    {
        using var b = new Banco();
        var task = b.NuovaAttivita();
        using var cts = new CancellationTokenSource();
        // The tool cancels the run's own token and then waits on that token, so the cancellation
        // lands while the tool call is still open.
        var lento = new Eco(async ct => { cts.Cancel(); await Task.Delay(Timeout.Infinite, ct); });
        var primo = await b.Runner(new ScriptedProvider((_, _) => ScriptedProvider.Call("k1", "eco", """{"testo":"x"}""")), lento)
            .RunAsync(task.TaskId, cts.Token);
        Assert.Equal(AgentTaskStatus.Paused, primo.Status);
        // The paused run leaves the call in Started. The resumed run's provider only answers with
        // text, and the call ends up Indeterminate.
        Assert.Equal("Started", Assert.Single(b.Store.Calls(task.TaskId)).Status);

        var ripresa = await b.Runner(new ScriptedProvider((_, _) => ScriptedProvider.Say("verifico")), new Eco())
            .RunAsync(task.TaskId);

        Assert.Equal(AgentTaskStatus.Completed, ripresa.Status);
        Assert.Equal("Indeterminate", Assert.Single(b.Store.Calls(task.TaskId)).Status);
        var tipi = b.Store.Events(task.TaskId).Select(e => e.Kind).ToList();
        Assert.Contains(TaskEventKind.TaskResumed, tipi);
        Assert.Contains(TaskEventKind.ToolCallIndeterminate, tipi);
    }

    [Theory]
    [InlineData(true, 3)]
    [InlineData(false, 1)]
    public async Task SoloLErroreRipetibileSiRiprova(bool ripetibile, int chiamate)
    {
        using var b = new Banco();
        var task = b.NuovaAttivita();
        var provider = new FailingProvider("servizio non disponibile", ripetibile);

        // No tools are registered. A retryable failure reaches 3 provider calls with Banco's
        // options, a non-retryable one stops after 1, and both end with ProviderError.
        var esito = await b.Runner(provider).RunAsync(task.TaskId);

        Assert.Equal(chiamate, provider.Calls);
        Assert.Equal(StopReason.ProviderError, esito.Reason);
    }
}
