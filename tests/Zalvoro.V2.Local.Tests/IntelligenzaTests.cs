using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Zalvoro.V2.Local.Tests;

/// <summary>Il sostituto del modello (stubs/ModelloFinto) avviato per una prova, su una porta libera di 127.0.0.1.</summary>
internal sealed class SostitutoAvviato : IDisposable
{
    private readonly Process _processo;
    public int Porta { get; }

    /// <summary>
    /// Built from the folder holding Directory.Build.props, the configuration in the
    /// 'Configurazione' metadata attribute, and the framework folder; First throws if that
    /// attribute is missing.
    /// </summary>
    public static string Dll => Path.Combine(Radice(), "stubs", "ModelloFinto", "bin",
        typeof(SostitutoAvviato).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "Configurazione").Value!, "net10.0", "ModelloFinto.dll");

    public SostitutoAvviato(params string[] opzioni)
    {
        // Binding port 0 and stopping at once yields a free port number, which is passed to the
        // child as --porta.
        var ascolto = new TcpListener(IPAddress.Loopback, 0);
        ascolto.Start();
        Porta = ((IPEndPoint)ascolto.LocalEndpoint).Port;
        ascolto.Stop();
        // Output and error are redirected and then drained asynchronously by the two Begin calls
        // below, so the child never blocks on a full pipe.
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Dll, "--porta", Porta.ToString() }.Concat(opzioni)) info.ArgumentList.Add(a);
        _processo = Process.Start(info)!;
        _processo.BeginOutputReadLine();
        _processo.BeginErrorReadLine();
        // Readiness is checked by connecting over TCP: up to 150 attempts, 100 ms apart, about 15
        // seconds, before the constructor throws.
        for (var i = 0; i < 150; i++)
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, Porta); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("Il sostituto del modello non ascolta.");
    }

    /// <summary>
    /// Walks up from the test binaries to the first folder containing Directory.Build.props; if
    /// there is none, d ends null and the dereference throws.
    /// </summary>
    private static string Radice()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d is not null && !File.Exists(Path.Combine(d.FullName, "Directory.Build.props"))) d = d.Parent;
        return d!.FullName;
    }

    public void Dispose()
    {
        try { _processo.Kill(true); } catch (InvalidOperationException) { }
        _processo.Dispose();
    }
}

public class IntelligenzaTests
{
    [Fact]
    public async Task AiGestita_SenzaSaldoRifiuta_ConSaldoPrenotaChiamaIlFornitoreELiquida()
    {
        using var fornitore = new SostitutoAvviato("--modello", "gpt-6.1-sol");
        await using var s = await ServizioAvviato.AvviaAsync("--Zalvoro:Modalita=Portale", "--Zalvoro:Ai:Attiva=true",
            "--Zalvoro:Ai:OpenAiKey=chiave-di-prova", $"--Zalvoro:Ai:OpenAiIndirizzo=http://127.0.0.1:{fornitore.Porta}/v1",
            "--ZALVORO_AI_CACHE_KEY=" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        var credenziali = new { email = "lucia.bianchi@example.com", password = "Parola-Segreta-2026" };
        (await s.Http.PostAsJsonAsync("/api/registrazione", credenziali)).EnsureSuccessStatusCode();
        (await s.Http.PostAsJsonAsync("/api/accesso", credenziali)).EnsureSuccessStatusCode();
        var contoId = (await s.Http.GetFromJsonAsync<JsonElement>("/api/conto")).GetProperty("id").GetString()!;

        // A new message is built per call because an HttpRequestMessage can be sent only once;
        // each carries a work id and a 5-euro budget header.
        HttpRequestMessage Domanda(string testo)
        {
            var r = new HttpRequestMessage(HttpMethod.Post, "/api/ai/v1/responses")
            { Content = JsonContent.Create(new { model = "gpt-6.1-sol", input = testo }) };
            r.Headers.Add("X-Zalvoro-Work-Id", "conversazione-1");
            r.Headers.Add("X-Zalvoro-Budget-Eur", "5");
            return r;
        }

        // With no credit lot the balance is empty, so the proxy answers 402 Payment Required.
        var rifiutata = await s.Http.SendAsync(Domanda("prima della ricarica"));
        Assert.Equal(HttpStatusCode.PaymentRequired, rifiutata.StatusCode);

        // Una ricarica di 20 euro già pagata: la scrive la prova, come farebbe l'avviso di Stripe.
        using (var cn = new SqliteConnection("Data Source=" + Path.Combine(s.Dati, "zalvoro-v2.db")))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // A purchased lot of 20000000 micro-euro (20 euro) with an empty expiry for the
            // signed-in account; the creation time uses the round-trip "O" format.
            cmd.CommandText = "INSERT INTO ai_lotti(id,conto_id,tipo,riferimento,iniziale,scade_il,creato_il) VALUES('acquisto:prova',$c,'acquistato','prova',20000000,'',$q);";
            cmd.Parameters.AddWithValue("$c", contoId);
            cmd.Parameters.AddWithValue("$q", DateTimeOffset.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
        }

        var risposta = await s.Http.SendAsync(Domanda("ciao dal portale"));
        Assert.Equal(HttpStatusCode.OK, risposta.StatusCode);
        var corpo = await risposta.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("ciao dal portale", corpo.GetProperty("output")[0].GetProperty("content")[0].GetProperty("text").GetString());

        var stato = await s.Http.GetFromJsonAsync<JsonElement>("/api/ai/stato");
        var consumo = stato.GetProperty("movimenti").EnumerateArray().Single(m => m.GetProperty("tipo").GetString() == "consumo");
        // Consumption movements are negative, so negating gives the charge, which must lie between
        // 1 micro-euro and 1 euro.
        long addebito = -consumo.GetProperty("microEuro").GetInt64();
        Assert.InRange(addebito, 1, 1_000_000);
        Assert.Equal(0, stato.GetProperty("saldo").GetProperty("prenotatoMicroEuro").GetInt64());
        // After settlement nothing stays reserved and available is 20000000 minus the charge: a
        // charge of 1500 leaves 19998500.
        Assert.Equal(20_000_000 - addebito, stato.GetProperty("saldo").GetProperty("disponibileMicroEuro").GetInt64());

        // Il ragionamento di Anthropic reso da Converti torna al fornitore nella richiesta seguente.
        var preparata = AnthropicResponses.Prepara(new JsonObject { ["input"] = "prima domanda" }, "claude-prova", 1000);
        // Converti turns a reply with a signed thinking block into output items; the first item,
        // cloned and sent back next to a user message, must come out as the first content of the
        // first message that Prepara builds.
        var resa = AnthropicResponses.Converti(JsonNode.Parse("""{"id":"msg_1","stop_reason":"end_turn","content":[{"type":"thinking","thinking":"ci penso","signature":"firma"}],"usage":{"input_tokens":1,"output_tokens":1}}""")!.AsObject(), preparata);
        var seguito = AnthropicResponses.Prepara(new JsonObject { ["input"] = new JsonArray(resa["output"]![0]!.DeepClone(), new JsonObject { ["role"] = "user", ["content"] = "seconda domanda" }) }, "claude-prova", 1000);
        Assert.Equal("ci penso", seguito.Corpo["messages"]![0]!["content"]![0]!["thinking"]!.GetValue<string>());
    }

    [Fact]
    public async Task AiLocale_DaAssenteAInstallata_RispondeDalPonteResponses()
    {
        // I file dell'installazione, serviti in HTTPS dal sostituto: il modello, il suo modello di
        // conversazione, una licenza e il runtime, che avvia il sostituto stesso come llama-server.
        var cartella = Directory.CreateTempSubdirectory("zalvoro-ia-file-").FullName;
        // The model is 4096 random bytes; the catalog below records its size and SHA-256 next to
        // those of the other files.
        File.WriteAllBytes(Path.Combine(cartella, "modello.gguf"), RandomNumberGenerator.GetBytes(4096));
        File.WriteAllText(Path.Combine(cartella, "chat_template.jinja"), "{{ messages }}");
        File.WriteAllText(Path.Combine(cartella, "LICENSE"), "licenza di prova");
        using (var zip = ZipFile.Open(Path.Combine(cartella, "runtime.zip"), ZipArchiveMode.Create))
        using (var script = new StreamWriter(zip.CreateEntry("llama-server").Open()))
            script.Write($"#!/bin/sh\nexec dotnet \"{SostitutoAvviato.Dll}\" \"$@\"\n");
        // The certificate and the catalog sit beside the temporary folder, not inside it, so the
        // finally block deletes them separately.
        var certificato = Path.Combine(cartella, "..", Path.GetFileName(cartella) + ".pem");
        using var download = new SostitutoAvviato("--cartella", cartella, "--certificato", certificato);
        string impronta = X509Certificate2.CreateFromPem(File.ReadAllText(certificato)).Thumbprint;

        var artefatti = new[] { "modello.gguf", "chat_template.jinja", "LICENSE", "runtime.zip" }.Select(nome => new
        {
            nome,
            indirizzo = $"https://127.0.0.1:{download.Porta}/{nome}",
            @byte = new FileInfo(Path.Combine(cartella, nome)).Length,
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(cartella, nome)))),
        });
        var catalogo = Path.Combine(cartella, "..", Path.GetFileName(cartella) + ".json");
        File.WriteAllText(catalogo, JsonSerializer.Serialize(new
        {
            identita = "prova-locale", artefatti, modelloFile = "modello.gguf", templateFile = "chat_template.jinja",
            runtimeZip = "runtime.zip", runtimeExe = "llama-server"
        }));

        try
        {
            await using var s = await ServizioAvviato.AvviaConAsync(
                () => new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c?.Thumbprint == impronta },
                "--Zalvoro:Locale:Catalogo=" + catalogo);
            var installazione = s.App.Services.GetRequiredService<AiLocaleInstallazione>();
            var prima = await installazione.StatoAsync();
            Assert.False(prima.Installata);
            Assert.Equal("idle", prima.Fase);

            // Installa starts the installation without waiting; the wait is bounded at 2 minutes,
            // and the state's error text becomes the assertion message.
            installazione.Installa();
            await installazione.AttendiAsync().WaitAsync(TimeSpan.FromMinutes(2));
            var dopo = await installazione.StatoAsync();
            Assert.True(dopo.Installata, dopo.Errore);
            Assert.True(dopo.Pronto);
            Assert.Equal("ready", dopo.Fase);
            // La qualifica che /api/ai/locale/verifica e /installazione/usa eseguono passa; le rotte stanno
            // dietro il cancello della licenza, e senza licenza si fermano lì.
            await s.App.Services.GetRequiredService<ModelloLocale>().VerificaAsync(dopo.Profilo, default);
            Assert.Equal(HttpStatusCode.PaymentRequired, (await s.Http.PostAsJsonAsync("/api/ai/locale/verifica", dopo.Profilo)).StatusCode);

            // Il profilo dell'installazione, collegato come lo collega il motore dell'agente.
            var collegamento = s.App.Services.GetRequiredService<ModelloLocale>().Collega(dopo.Profilo);
            var domanda = new HttpRequestMessage(HttpMethod.Post, "/api/ai/locale/v1/responses")
            { Content = JsonContent.Create(new { model = dopo.Profilo.Modello, input = "ciao dal modello locale" }) };
            // The bearer token is the one the link would put in the agent's environment under
            // VariabileGettone.
            domanda.Headers.Authorization = new AuthenticationHeaderValue("Bearer", collegamento.Ambiente[ModelloLocale.VariabileGettone]);
            var risposta = await s.Http.SendAsync(domanda);
            Assert.Equal(HttpStatusCode.OK, risposta.StatusCode);
            var corpo = await risposta.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal("ciao dal modello locale", corpo.GetProperty("output")[0].GetProperty("content")[0].GetProperty("text").GetString());

            // La porta salvata presa da un altro programma: la nuova installazione ne sceglie un'altra e riparte.
            await installazione.FermaAsync();
            // Once the runtime is stopped, another listener takes its saved port; the reinstall
            // must become ready on a different port.
            var occupata = new Uri(dopo.Profilo!.Endpoint).Port;
            var altro = new TcpListener(IPAddress.Loopback, occupata);
            altro.Start();
            try
            {
                installazione.Installa();
                await installazione.AttendiAsync().WaitAsync(TimeSpan.FromMinutes(2));
                var reinstallata = await installazione.StatoAsync();
                Assert.True(reinstallata.Pronto, reinstallata.Errore);
                Assert.NotEqual(occupata, new Uri(reinstallata.Profilo!.Endpoint).Port);
            }
            finally { altro.Stop(); }
        }
        finally
        {
            // Removes the served folder and the certificate and catalog kept beside it, whether
            // the test passed or not.
            Directory.Delete(cartella, true);
            File.Delete(certificato);
            File.Delete(catalogo);
        }
    }
}
