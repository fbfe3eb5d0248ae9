/*
 * Runs the real service in process for end-to-end HTTP tests. `ServizioAvviato` builds it over a
 * fresh temporary data folder on a port the system picks, starts it, and exposes a client aimed at
 * the address the server reports. `ServizioTests` drives the JSON API through that client in three
 * ways: the default mode, the mode chosen by a configuration argument with a full registration and
 * login, and the block on work without a licence. Each test disposes the instance, which stops the
 * service and removes its folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Zalvoro.V2.Local;

namespace Zalvoro.V2.Local.Tests;

/// <summary>Il servizio avviato davvero, su 127.0.0.1 e una porta libera, con i dati in una cartella temporanea.</summary>
public sealed class ServizioAvviato : IAsyncDisposable
{
    private readonly WebApplication _app;
    public WebApplication App => _app;
    public HttpClient Http { get; }
    public CookieContainer Cookies { get; } = new();
    public string Dati { get; }
    /// <summary>L'indirizzo su cui il servizio ascolta, com'è dato dal server.</summary>
    public string Indirizzo { get; }

    /// <summary>
    /// The constructor only wires fields; callers go through `AvviaConAsync`, which has already
    /// started the app and read its real address.
    /// </summary>
    private ServizioAvviato(WebApplication app, string dati, string indirizzo)
    {
        _app = app;
        Dati = dati;
        Indirizzo = indirizzo;
        // The handler shares `Cookies`, so any cookie set by a response is sent back on later
        // requests from this client. The login test relies on this to reach `/api/conto` after
        // `/api/accesso`.
        Http = new HttpClient(new HttpClientHandler { UseCookies = true, CookieContainer = Cookies })
        { BaseAddress = new Uri(indirizzo) };
    }

    public static Task<ServizioAvviato> AvviaAsync(params string[] argomenti) => AvviaConAsync(null, argomenti);

    /// <summary>Come <see cref="AvviaAsync"/>, con il trasporto dei download dell'AI locale dato dalla prova.</summary>
    public static async Task<ServizioAvviato> AvviaConAsync(Func<HttpMessageHandler>? trasportoAi, params string[] argomenti)
    {
        // Each instance gets its own folder, so tests running side by side never share data files.
        var dati = Directory.CreateTempSubdirectory("zalvoro-013-").FullName;
        var app = Servizio.Costruisci(new OpzioniServizio(
            DataRoot: dati, Indirizzo: "http://127.0.0.1:0", Argomenti: argomenti, TrasportoAi: trasportoAi));
        await app.StartAsync();
        var indirizzo = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First();
        return new ServizioAvviato(app, dati, indirizzo);
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Pooled SQLite connections can keep database files in the folder open, which would make
        // the delete below fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Cleanup is best effort: a file still held open leaves the folder behind instead of
        // failing the test.
        try { Directory.Delete(Dati, true); } catch (IOException) { }
    }
}

public class ServizioTests
{
    [Fact]
    public async Task LaPostazioneRispondeAllo_Stato()
    {
        // With no arguments the service comes up in `Postazione` mode.
        await using var s = await ServizioAvviato.AvviaAsync();
        var stato = await s.Http.GetFromJsonAsync<JsonElement>("/api/stato");
        Assert.Equal("Postazione", stato.GetProperty("modalita").GetString());
    }

    [Fact]
    public async Task IlPortaleScelto_DallImpostazione_RegistraEFaEntrare()
    {
        await using var s = await ServizioAvviato.AvviaAsync("--Zalvoro:Modalita=Portale");
        var stato = await s.Http.GetFromJsonAsync<JsonElement>("/api/stato");
        Assert.Equal("Portale", stato.GetProperty("modalita").GetString());

        // The password check below works against this account, created in the same service
        // instance.
        var iscrizione = await s.Http.PostAsJsonAsync("/api/registrazione",
            new { email = "mario.rossi@example.com", password = "Parola-Segreta-2026" });
        Assert.Equal(HttpStatusCode.OK, iscrizione.StatusCode);

        var sbagliata = await s.Http.PostAsJsonAsync("/api/accesso",
            new { email = "mario.rossi@example.com", password = "Un-Altra-Parola-2026" });
        Assert.Equal(HttpStatusCode.Unauthorized, sbagliata.StatusCode);

        var accesso = await s.Http.PostAsJsonAsync("/api/accesso",
            new { email = "mario.rossi@example.com", password = "Parola-Segreta-2026" });
        Assert.Equal(HttpStatusCode.OK, accesso.StatusCode);
        var conto = await s.Http.GetFromJsonAsync<JsonElement>("/api/conto");
        Assert.Equal("mario.rossi@example.com", conto.GetProperty("email").GetString());
        // The only account registered in this instance is reported with role `titolare`.
        Assert.Equal("titolare", conto.GetProperty("ruolo").GetString());
    }

    [Fact]
    public async Task SenzaLicenza_IlLavoroDellaPostazioneRisponde402()
    {
        await using var s = await ServizioAvviato.AvviaAsync();
        var progetti = await s.Http.GetAsync("/api/progetti");
        Assert.Equal(HttpStatusCode.PaymentRequired, progetti.StatusCode);
        // Lo stato della licenza resta leggibile: è da lì che la si carica.
        var licenza = await s.Http.GetAsync("/api/licenza");
        Assert.Equal(HttpStatusCode.OK, licenza.StatusCode);
    }
}
