/*
 * Tests ScopertaCodex, which locates the engine executable and judges its version, and
 * BackendCodex, which runs a turn against the shared model server. Discovery keeps a cached
 * result, so Scoperta clears it, sets or removes the environment variable, and restores both
 * afterwards. The turn test registers the model server as provider "prova" and waits for the
 * TurnoConcluso event before checking the collected events and the generated config.toml.
 */
using System.Collections.Concurrent;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Codex.Tests;

/// <summary>
/// Il motore Codex vero (npm @openai/codex, installato da .ci/run), trovato da ScopertaCodex e fatto parlare con il
/// sostituto del modello come un fornitore proprio dell'utente.
/// </summary>
[Collection("Codex")]
public sealed class ProveCodex(ModelloInProva modello) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder,
    /// which Dispose removes.
    /// </summary>
    private readonly string _cartella = Directory.CreateTempSubdirectory("zalvoro-codex-").FullName;

    [Fact]
    public void La_scoperta_trova_il_motore_installato_e_ne_accetta_la_versione()
    {
        var esito = Scoperta(null);

        Assert.True(esito.Pronto, esito.Motivo);
        Assert.True(ScopertaCodex.Utilizzabile(esito.Versione), esito.Versione);
        Assert.True(File.Exists(esito.Eseguibile));
    }

    [Fact]
    public void La_scoperta_rifiuta_un_motore_troppo_vecchio()
    {
        // Writes a shell script named codex that only prints a version line; outside Windows it
        // must be given execute permission to be runnable.
        var finto = Path.Combine(Directory.CreateDirectory(Path.Combine(_cartella, "finto")).FullName, "codex");
        File.WriteAllText(finto, "#!/bin/sh\necho \"codex-cli 0.154.9\"\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(finto, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var esito = Scoperta(finto);

        Assert.False(esito.Pronto, esito.Motivo);
        // From the output "codex-cli 0.154.9" the version must be parsed as "0.154.9", and the
        // reason must mention "troppo".
        Assert.Equal("0.154.9", esito.Versione);
        Assert.Contains("troppo", esito.Motivo);
    }

    [Fact]
    public async Task Un_turno_con_un_fornitore_proprio_torna_con_la_risposta_del_modello()
    {
        var motore = Scoperta(null);
        Assert.True(motore.Pronto, motore.Motivo);
        var lavoro = Directory.CreateDirectory(Path.Combine(_cartella, "lavoro")).FullName;
        var eventi = new ConcurrentQueue<EventoAgente>();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // thread that raises the event.
        var concluso = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The engine's home is _cartella/codex, the same folder whose config.toml is read at the
        // end; the provider gets an empty key.
        await using var codex = new BackendCodex(new OpzioniCodex(motore.Eseguibile, Path.Combine(_cartella, "codex"),
            lavoro, Modello: "modello-finto", Provider: new ProviderCodex("prova", modello.Indirizzo, "")));
        codex.Evento += e =>
        {
            eventi.Enqueue(e);
            // TrySetResult tolerates a repeated completion event, which would then fail the Single
            // check below.
            if (e.Tipo == TipoEventoAgente.TurnoConcluso) concluso.TrySetResult();
        };

        var sessione = await codex.ApriSessioneAsync(
            new RichiestaSessione("p1", "c1", lavoro, "Sei l'agente di Zalvoro."), CancellationToken.None);
        await codex.AvviaTurnoAsync(sessione.Id, "ciao dal banco di prova", ModelIntensity.Normale, null,
            CancellationToken.None);
        // Bounds the whole turn to 90 seconds.
        await concluso.Task.WaitAsync(TimeSpan.FromSeconds(90));

        var fine = eventi.Single(e => e.Tipo == TipoEventoAgente.TurnoConcluso);
        Assert.Equal("completed", fine.Stato);
        // The model server must have echoed the user text back as the agent's message.
        Assert.Contains(eventi, e => e.Tipo == TipoEventoAgente.MessaggioAgente && e.Testo == "ciao dal banco di prova");
        Assert.Contains("model_provider = \"prova\"", File.ReadAllText(Path.Combine(_cartella, "codex", "config.toml")));
    }

    /// <summary>La scoperta da capo, con ZALVORO_CODEX indicato o tolto, e la variabile rimessa com'era.</summary>
    private EsitoScoperta Scoperta(string? indicato)
    {
        // Saves the current value so the finally block can put it back exactly.
        var prima = Environment.GetEnvironmentVariable(ScopertaCodex.VariabileAmbiente);
        Environment.SetEnvironmentVariable(ScopertaCodex.VariabileAmbiente, indicato);
        try
        {
            // The cache is cleared both before and after, so no earlier result leaks in and this
            // one does not leak out to other tests.
            ScopertaCodex.Dimentica();
            return ScopertaCodex.Stato(Path.Combine(_cartella, "codex"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(ScopertaCodex.VariabileAmbiente, prima);
            ScopertaCodex.Dimentica();
        }
    }

    public void Dispose()
    {
        // Best-effort cleanup: a folder still in use is left behind rather than failing the test.
        try { Directory.Delete(_cartella, true); } catch { }
    }
}
