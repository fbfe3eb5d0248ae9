using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Zalvoro.V2.Cli;
using Zalvoro.V2.Local;

namespace Zalvoro.Programmi.Tests;

public class ChatPortaleTests
{
    /// <summary>
    /// Un conto registrato sul portale (avviato qui in modo Portale) entra da «/prova» con email e
    /// password: il portale apre la sessione e risponde alla richiesta della prova, e il terminale ne
    /// mostra le parole. Una password sbagliata si ferma all'accesso, con la risposta del portale.
    /// </summary>
    [Fact]
    public async Task ProvaEntraNelPortaleConIlContoRegistratoEMostraLaSuaRisposta()
    {
        var datiPortale = Directory.CreateTempSubdirectory("zalvoro-portale-").FullName;
        var portale = Servizio.Costruisci(new OpzioniServizio(DataRoot: datiPortale, Indirizzo: "http://127.0.0.1:0",
            Argomenti: ["--Zalvoro:Modalita=Portale"]));
        await portale.StartAsync();
        try
        {
            var indirizzo = portale.Services.GetRequiredService<IServer>().Features
                .Get<IServerAddressesFeature>()!.Addresses.First();
            using (var http = new HttpClient { BaseAddress = new Uri(indirizzo) })
                Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("/api/registrazione",
                    new { email = "mario.rossi@example.com", password = "Parola-Segreta-2026" })).StatusCode);

            var dati = Directory.CreateTempSubdirectory("zalvoro-").FullName;
            using var banco = ZalvoroTests.Banco(dati, indirizzo);
            var terminale = new ZalvoroTests.TerminaleDiProva("/prova", "mario.rossi@example.com", "Password-Sbagliata-1",
                "/prova", "mario.rossi@example.com", "Parola-Segreta-2026");
            Assert.Equal(0, await new Chat(banco, terminale, new OpzioniChat(Marchio: false)).EseguiAsync());

            var uscita = string.Join("\n", terminale.Uscita);
            var sbagliata = uscita.IndexOf("  portale: " + indirizzo.TrimEnd('/'), StringComparison.Ordinal);
            var giusta = uscita.IndexOf("  portale: " + indirizzo.TrimEnd('/'), sbagliata + 1, StringComparison.Ordinal);
            Assert.True(sbagliata >= 0 && giusta > sbagliata);
            Assert.DoesNotContain("emettere licenze", uscita[..giusta]);
            // Il rifiuto che segue l'accesso riuscito è quello del portale: qui non ha la chiave per firmare licenze.
            Assert.Contains("Questo portale non è configurato per emettere licenze", uscita[giusta..]);
            Assert.Empty(Directory.GetFiles(dati, "*.licenza"));
        }
        finally
        {
            await portale.StopAsync();
            await portale.DisposeAsync();
        }
    }
}
