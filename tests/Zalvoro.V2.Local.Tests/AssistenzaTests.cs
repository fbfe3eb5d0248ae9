/*
 * Exercises the remote assistance bridge end to end, each test against its own service started in
 * portal mode. In the first test a workstation opens a desk with a one-time code and a signed-in
 * technician joins through it. The workstation session gives consent only when the verification
 * codes of both sides match, and TCP traffic sent to a port on the technician's side is relayed to
 * a local echo listener. The second test checks that a permanent desk bound to an identity key
 * rejects a challenge signed with a different key, while the real workstation stays reachable by
 * its identifier. AccediAsync supplies the technician token, EcoAsync is the echo target, and
 * EsposizioneSuQuestoPc opens the loopback listeners for exposed targets.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Quaravia.Tunnel;

namespace Zalvoro.V2.Local.Tests;

public class AssistenzaTests
{
    [Fact]
    public async Task ConIlCodice_IlTecnicoPassaDalPonteFinoAllEco_DopoIlConsenso_EIlRegistroLoScrive()
    {
        // The service, and with it the bridge and its log, is disposed by await using when the
        // test returns or fails.
        await using var s = await ServizioAvviato.AvviaAsync("--Zalvoro:Modalita=Portale");
        var portale = s.Http.BaseAddress!;
        // The technician token is the session cookie value that a fresh registration and sign-in
        // produce.
        var gettone = await AccediAsync(s, "tecnico.rossi@example.com");
        // A 60-second limit flows into every await below, so a stalled bridge fails the test
        // instead of hanging it.
        using var tempo = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var ct = tempo.Token;
        // Port 0 lets the OS pick a free loopback port, and the chosen port is read back from
        // LocalEndpoint when the target is declared.
        using var eco = new TcpListener(IPAddress.Loopback, 0);
        eco.Start();
        // The echo loop is deliberately not awaited: it runs for the whole test and stops when ct
        // is cancelled or the listener is disposed.
        _ = EcoAsync(eco, ct);

        // La postazione apre lo sportello; un codice sbagliato non entra, quello giusto si'.
        await using var sportello = await SportelloPostazione.ApriAsync(portale, "linea-1", ct);
        // The wait is started before either entry attempt, so the arrival produced by the correct
        // code can be awaited afterwards.
        var attesa = sportello.AttendiTecnicoAsync(ct);
        // The wrong code is built to differ from the real one: if the desk's code were 000000000,
        // 000000001 would be tried instead.
        var sbagliato = sportello.Codice == "000000000" ? "000000001" : "000000000";
        // The refused attempt must throw and must leave the wait pending; the portal log records
        // it as the 'rifiuto' entry checked at the end.
        await Assert.ThrowsAsync<PonteException>(() => IngressoTecnico.EntraAsync(portale, gettone, sbagliato, ct));
        var ingresso = await IngressoTecnico.EntraAsync(portale, gettone, sportello.Codice, ct);
        var arrivo = await attesa;
        Assert.Equal("tecnico.rossi@example.com", arrivo.Tecnico);

        // L'amministratore consente solo se il codice di verifica e' quello letto dal tecnico.
        var codiceDelTecnico = new TaskCompletionSource<string>();
        var giornale = new GiornaleInMemoria();
        // The workstation declares one target, identifier 0 named eco, at the echo listener's
        // port, with a 30-minute limit.
        var opzioni = new OpzioniPostazione("linea-1", arrivo.Tecnico,
            [new Bersaglio(0, "eco", "127.0.0.1", ((IPEndPoint)eco.LocalEndpoint).Port)], TimeSpan.FromMinutes(30));
        // The consent callback waits for the code the technician reads and approves only when the
        // request's CodiceVerifica equals it; any other value denies consent.
        var postazione = new SessionePostazione(arrivo.Trasporto, opzioni, giornale,
            async (r, c) => r.CodiceVerifica == await codiceDelTecnico.Task.WaitAsync(c));
        // The workstation session runs in the background; its result, awaited later, is the
        // closing reason.
        var esecuzione = postazione.EseguiAsync(ct);
        // The technician's verification code exists only after this handshake, so it is handed to
        // the waiting consent callback through the TaskCompletionSource on the next line.
        var tecnico = await SessioneTecnico.StringiAsync(ingresso.Trasporto, ct);
        codiceDelTecnico.SetResult(tecnico.CodiceVerifica);
        // Consent must list exactly one target, the echo one.
        Assert.Equal("eco", Assert.Single((await tecnico.AttendiConsensoAsync(ct)).Bersagli).Nome);
        Assert.Equal(tecnico.CodiceVerifica, postazione.CodiceVerifica);

        // Il bersaglio esposto su una porta del tecnico arriva all'eco della postazione.
        var esposto = Assert.Single(await tecnico.EsponiAsync(new EsposizioneSuQuestoPc(), ct));
        using (var programma = new TcpClient())
        {
            await programma.ConnectAsync(esposto.Locale, ct);
            // Nine ASCII bytes are written and exactly nine are read back, so the payload must
            // survive the trip through bridge and echo unchanged.
            await programma.GetStream().WriteAsync("leggi DB1"u8.ToArray(), ct);
            var letti = new byte[9];
            await programma.GetStream().ReadExactlyAsync(letti, ct);
            Assert.Equal("leggi DB1", Encoding.ASCII.GetString(letti));
        }
        // Target 7 was never declared, so opening a stream to it is refused, and the log records
        // it as FlussoRifiutato with Bersaglio 7.
        await Assert.ThrowsAsync<FlussoNegatoException>(() => tecnico.ApriFlussoAsync(7, ct));

        // «Chiudi adesso» della postazione: il tecnico ne sente il motivo.
        postazione.ChiudiAdesso("intervento finito");
        Assert.Equal("chiusa dalla postazione: intervento finito", await tecnico.Fine.WaitAsync(ct));
        Assert.Equal("intervento finito", await esecuzione);
        await tecnico.DisposeAsync();
        Assert.Contains(giornale.Eventi, e => e.Tipo == TipoEventoAssistenza.FlussoAperto);
        Assert.Contains(giornale.Eventi, e => e.Tipo == TipoEventoAssistenza.FlussoRifiutato && e.Bersaglio == 7);

        // Il registro del ponte sul portale: lo sportello, il codice sbagliato, l'incrocio, la fine.
        string[] eventi = [];
        // The portal log is written asynchronously, so it is polled every 100 ms, at most 100
        // times (about 10 seconds), until a 'fine' entry shows up.
        for (var i = 0; i < 100 && !eventi.Contains("fine"); i++)
        {
            await Task.Delay(100, ct);
            var registro = await s.Http.GetFromJsonAsync<JsonElement>("/api/assistenza/registro", ct);
            eventi = [.. registro.GetProperty("voci").EnumerateArray().Select(v => v.GetProperty("evento").GetString()!)];
        }
        // The order is part of the rule: desk opened, wrong code refused, the two sides joined,
        // then the end.
        Assert.Equal(["sportello", "rifiuto", "incrocio", "fine"], eventi);
    }

    [Fact]
    public async Task LoSportelloPermanente_RifiutaLaSfidaFirmataConUnAltraChiave_ELaPostazioneVeraResta()
    {
        await using var s = await ServizioAvviato.AvviaAsync("--Zalvoro:Modalita=Portale");
        var portale = s.Http.BaseAddress!;
        var gettone = await AccediAsync(s, "tecnico.bianchi@example.com");
        using var tempo = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var ct = tempo.Token;
        // Two independent identity keys: chiave belongs to the real workstation, and altra signs
        // the forged challenge.
        using var chiave = ChiaveIdentita.Nuova();
        using var altra = ChiaveIdentita.Nuova();
        // The identifier is derived from the public key, so anyone holding the public key can
        // claim the same id.
        var id = ProtocolloPonte.IdDaChiave(chiave.Pubblica);
        await using var sportello = await SportelloPostazione.ApriPermanenteAsync(portale, "linea-2", chiave, ct);
        var attesa = sportello.AttendiTecnicoAsync(ct);

        // Chi si spaccia per la postazione: la sua chiave pubblica, la firma di un'altra chiave.
        using var finto = new ClientWebSocket();
        await finto.ConnectAsync(ProtocolloPonte.Indirizzo(portale, "/api/assistenza/postazione-permanente"), ct);
        // The bridge's first message carries a base64 nonce, and the reply must sign the challenge
        // data built from that nonce and the id.
        var nonce = Convert.FromBase64String((await MessaggiWebSocket.LeggiTestoAsync(finto, ct))!.Campo("nonce")!);
        // The forged reply presents the real id and public key but signs with the other key, so
        // the signature does not verify against the claimed key.
        await MessaggiWebSocket.InviaTestoAsync(finto, new
        {
            tipo = "attendi",
            postazione = "linea-2",
            idPostazione = id,
            chiavePubblica = Convert.ToBase64String(chiave.Pubblica),
            firma = Convert.ToBase64String(altra.Firma(IdentitaAssistenza.DatiDellaSfida(nonce, id))),
        }, ct);
        var risposta = await MessaggiWebSocket.LeggiTestoAsync(finto, ct);
        Assert.Equal("rifiuto", risposta!.Tipo);
        Assert.Equal("la firma sulla sfida del ponte non vale", risposta.Motivo);

        // La postazione vera resta: il tecnico la trova con l'identificativo; quando lei chiude, il ponte gli dice perche'.
        var ingresso = await IngressoTecnico.ChiediPostazioneAsync(portale, gettone, id, ct);
        Assert.Equal("linea-2", ingresso.Postazione);
        var arrivo = await attesa;
        Assert.Equal("tecnico.bianchi@example.com", arrivo.Tecnico);
        // Disposing the workstation's transport ends the bridge: the technician's next receive
        // yields null and the close reason is set.
        await arrivo.Trasporto.DisposeAsync();
        Assert.Null(await ingresso.Trasporto.RiceviAsync(ct));
        Assert.Equal("chiusa dalla postazione", ingresso.Trasporto.MotivoChiusura);
        await ingresso.Trasporto.DisposeAsync();
    }

    /// <summary>
    /// Registers an account and then signs in with the same credentials; both must succeed. It
    /// returns the session cookie value, so each email must be unused in this service instance.
    /// </summary>
    private static async Task<string> AccediAsync(ServizioAvviato s, string email)
    {
        var credenziali = new { email, password = "Parola-Segreta-2026" };
        (await s.Http.PostAsJsonAsync("/api/registrazione", credenziali)).EnsureSuccessStatusCode();
        (await s.Http.PostAsJsonAsync("/api/accesso", credenziali)).EnsureSuccessStatusCode();
        return s.Cookies.GetCookies(s.Http.BaseAddress!)["zalvoro_sessione"]!.Value;
    }

    /// <summary>
    /// Accepts connections until ct is cancelled and echoes each one on its own task; a read of 0
    /// bytes ends that connection's loop and disposes the client.
    /// </summary>
    private static async Task EcoAsync(TcpListener eco, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var c = await eco.AcceptTcpClientAsync(ct);
            _ = Task.Run(async () =>
            {
                using (c)
                {
                    // A 4096-byte buffer; only the n bytes actually read are written back.
                    var b = new byte[4096];
                    int n;
                    while ((n = await c.GetStream().ReadAsync(b, ct)) > 0)
                        await c.GetStream().WriteAsync(b.AsMemory(0, n), ct);
                }
            }, ct);
        }
    }

    /// <summary>La parte dell'ospite del tecnico: ogni bersaglio su una porta libera di 127.0.0.1.</summary>
    private sealed class EsposizioneSuQuestoPc : IEsposizione
    {
        public string Descrizione => "127.0.0.1";

        /// <summary>
        /// Ignores the target and returns a started listener on a free loopback port; the caller
        /// reads the endpoint from it.
        /// </summary>
        public Task<TcpListener> ApriAsync(Bersaglio bersaglio, CancellationToken ct)
        {
            var ascolto = new TcpListener(IPAddress.Loopback, 0);
            ascolto.Start();
            return Task.FromResult(ascolto);
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
