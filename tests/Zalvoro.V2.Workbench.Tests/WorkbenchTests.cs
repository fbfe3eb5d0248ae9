/*
 * Tests for the local workbench. Each test builds a workbench over a private temporary folder,
 * then checks one of four things: that the work gate and the authorization policy refuse without a
 * license, how license files on disk are judged, which tools a project exposes, and that a SCADA
 * tool's output can be read back.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Local;

namespace Zalvoro.V2.Workbench.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so each test gets its own temporary folder, removed
/// again in Dispose.
/// </summary>
public sealed class WorkbenchTests : IDisposable
{
    private readonly string _cartella = Directory.CreateTempSubdirectory("zalvoro-wb-").FullName;
    /// <summary>
    /// This is the same data folder that Banco passes to the workbench, so license files written
    /// here are the ones the workbench reads.
    /// </summary>
    private string Dati => Path.Combine(_cartella, "dati");

    /// <summary>Un banco senza modello su dati e progetti nella cartella data. Il portale è un'impostazione:
    /// senza indicarlo punta a una porta chiusa di 127.0.0.1.</summary>
    internal static Local.Workbench Banco(string cartella, string portale = "http://127.0.0.1:9") => new(
        new WorkbenchOptions(Path.Combine(cartella, "dati"), Path.Combine(cartella, "progetti"), Local.Workbench.ModelloNonConfigurato,
            "non-configurato", Portale: portale),
        Fornitori.Crea("", null, _ => new HttpClient()));

    private Local.Workbench Nuovo() => Banco(_cartella);

    public void Dispose()
    {
        // The recursive delete can fail with an IOException, for example while a file is still
        // open; the test ignores it so cleanup never turns a passing test into a failure.
        try { Directory.Delete(_cartella, true); } catch (IOException) { }
    }

    /// <summary>Una licenza per questa impronta, firmata con la chiave privata data.</summary>
    private static string Licenza(string chiavePrivata, Impronta impronta, DateTimeOffset? scade) =>
        LicenzaFirmata.Firma(new CorpoLicenza(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), "Zalvoro", "conto",
            "Officina Prova", impronta.Codice, 1, DateTimeOffset.UtcNow.AddDays(-60), DateTimeOffset.UtcNow.AddDays(-60),
            scade, 7, []), chiavePrivata);

    [Fact]
    public async Task SenzaLicenza_IlCancelloFermaIlLavoroELaPolicyNegaOgniStrumento()
    {
        using var wb = Nuovo();
        var p = wb.CreateProject("Forno Nord", "Cliente", "A");

        // No license file is written, so the gate must refuse the project.
        var rifiuto = await Assert.ThrowsAsync<LavoroNonConsentito>(() => wb.Cancello.ControllaAsync(p.ProjectId, default));
        var decisione = wb.Policy.Evaluate(new AuthorizationRequest(p, "t1", "c1", "scada_crea_pagina",
            EffectClass.LocalWrite, "{}", ""), DateTimeOffset.UtcNow);

        Assert.Equal(AuthorizationOutcome.Denied, decisione.Outcome);
        // The test expects the policy's denial reason to be exactly the gate's refusal message.
        Assert.Equal(rifiuto.Rifiuto.Messaggio, decisione.Reason);
        // Besides Evaluate, consuming an authorization for execution must also fail with the same
        // request.
        Assert.Throws<PolicyViolationException>(() => wb.Policy.ConsumeForExecution(new AuthorizationRequest(p, "t1", "c1",
            "scada_crea_pagina", EffectClass.LocalWrite, "{}", ""), DateTimeOffset.UtcNow));
    }

    [Fact]
    public void LicenzaFirmataDaUnAltraChiave_NonVale()
    {
        using var wb = Nuovo();
        var p = wb.CreateProject("Forno Nord", "Cliente", "A");
        // Each test uses a new random machine fingerprint, so any license it writes can only match
        // this run.
        var impronta = ImprontaMacchina.DaLinux(Guid.NewGuid().ToString("N"));
        // Only the private half of the new pair is used, so the license's signature cannot verify
        // against the product key passed below.
        var (privataEstranea, _) = LicenzaFirmata.NuovaCoppia();
        File.WriteAllText(Path.Combine(Dati, "zalvoro.licenza"), Licenza(privataEstranea, impronta, null));

        // La chiave pubblica resta quella del prodotto; si fissa solo l'impronta della macchina.
        var licenza = new LicenzaDiPostazione(Dati, new SystemClock(), () => ChiaviPubbliche.Portale, () => impronta);
        using var cancello = new CancelloDelLavoro(licenza, wb.Store);

        Assert.False(licenza.Guarda().Vale);
        // A non-null result from Giudica means the gate refuses the project.
        Assert.NotNull(cancello.Giudica(p.ProjectId));
    }

    [Fact]
    public void LicenzaScadutaOltreLaTolleranza_NonVale()
    {
        using var wb = Nuovo();
        var p = wb.CreateProject("Forno Nord", "Cliente", "A");
        var impronta = ImprontaMacchina.DaLinux(Guid.NewGuid().ToString("N"));
        var (privata, pubblica) = LicenzaFirmata.NuovaCoppia();
        // The expiry is set 30 days in the past, which the test expects to fall outside the
        // tolerance.
        File.WriteAllText(Path.Combine(Dati, "zalvoro.licenza"), Licenza(privata, impronta, DateTimeOffset.UtcNow.AddDays(-30)));

        // The public key comes from the same pair that signed the file, so the signature is valid
        // and expiry is the only thing that can fail.
        var licenza = new LicenzaDiPostazione(Dati, new SystemClock(), () => pubblica, () => impronta);
        using var cancello = new CancelloDelLavoro(licenza, wb.Store);

        var stato = licenza.Guarda();
        Assert.False(stato.Vale);
        Assert.Equal("scaduta", stato.Caso);
        Assert.Equal(StatoDiritto.Scaduto, stato.Esito.Stato);
        // The gate's refusal must report the same case as the license state.
        Assert.Equal("scaduta", cancello.Giudica(p.ProjectId)?.Caso);
    }

    [Fact]
    public void ToolsFor_ElencaGliStrumentiDelProgetto_ScadaCompresi()
    {
        using var wb = Nuovo();
        var p = wb.CreateProject("Forno Nord", "Cliente", "A");

        var nomi = wb.ToolsFor(p.ProjectId).Definitions.Select(d => d.Name).ToHashSet();

        Assert.Contains("cerca_nelle_fonti", nomi);
        Assert.Contains("leggi_contesto_commessa", nomi);
        Assert.Contains("tia_compila", nomi);
        Assert.Contains("scada_crea_tag", nomi);
        foreach (var scada in new[] { "scada_imposta_recapito", "scada_crea_pagina", "scada_collega_binding", "testi_imposta",
                     "scada_anteprima_pagina", "scada_crea_allarme", "scada_imposta_tema", "scada_crea_base",
                     "costruisci_pacchetto", "verifica_pacchetto" })
            Assert.Contains(scada, nomi);
    }

    [Fact]
    public async Task ScadaCreaPagina_LaPaginaSiRileggeDalSuoArchivio()
    {
        using var wb = Nuovo();
        var p = wb.CreateProject("Forno Nord", "Cliente", "A");
        // The tool is looked up by name, and the test requires the lookup to succeed before
        // running it.
        Assert.True(wb.ToolsFor(p.ProjectId).TryGet("scada_crea_pagina", out var strumento));

        using var argomenti = JsonDocument.Parse("""{"nome":"Panoramica","larghezza":1024,"altezza":600}""");
        // The progress callback does nothing; only the result and the stored page are checked.
        var esito = await strumento.ExecuteAsync(new ToolExecutionContext(p, "t1", "c1", _ => { }), argomenti.RootElement, default);

        // The tool's error text is the assertion message, so a failure shows why.
        Assert.True(esito.Ok, esito.Error);
        // The page is read back from the synoptic store, not from the tool's result.
        var pagina = Assert.Single(wb.Sinottico.Pagine(p.ProjectId));
        Assert.Equal("Panoramica", pagina.Nome);
        Assert.Equal(1024, pagina.Larghezza);
    }
}
