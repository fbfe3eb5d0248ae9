/*
 * Runs a full tunnel session over an in-memory transport. Each test calls ApriAsync, which starts
 * the workstation's run loop, lets the technician complete the handshake and waits for consent,
 * then checks one behaviour. The behaviours are matching verification codes and identity, bytes
 * relayed to a loopback TCP listener, refusal of an unlisted target, a spoofed Ethernet frame
 * being discarded, and the session closing after a tampered message. Corsa keeps the run task,
 * journal and technician-side transport so tests can inspect or alter them afterwards.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Quaravia.Tunnel;
using Quaravia.Tunnel.Finti;

namespace Quaravia.Tunnel.Tests;

public sealed class SessioniTests
{
    /// <summary>
    /// Static, so the 30-second timer starts once, when the class is first initialised, and bounds
    /// all its tests together rather than each one.
    /// </summary>
    private static readonly CancellationToken Ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    /// <summary>
    /// CapoTecnico is the technician's end of the transport, whose Altera hook lets a test tamper
    /// with outgoing messages. Richieste collects every consent request the workstation raised.
    /// </summary>
    private sealed record Corsa(SessionePostazione Postazione, Task<string> Esecuzione, SessioneTecnico Tecnico,
        GiornaleInMemoria Giornale, TrasportoInMemoria CapoTecnico, List<RichiestaConsenso> Richieste);

    /// <summary>Postazione e tecnico uniti dal trasporto in memoria; l'amministratore consente; si arriva al consenso.</summary>
    private static async Task<Corsa> ApriAsync(IReadOnlyList<Bersaglio> bersagli, OpzioniRete? rete = null,
        PresentazioneTecnico? presentazione = null)
    {
        // The two ends are linked, so whatever one sends the other receives.
        var (capoPostazione, capoTecnico) = TrasportoInMemoria.Coppia();
        var giornale = new GiornaleInMemoria();
        var richieste = new List<RichiestaConsenso>();
        // IdentitaAnnunciata is true only when a presentation is passed, so the workstation
        // expects an identity exactly when the technician will send one.
        var opzioni = new OpzioniPostazione("banco", "tecnico@esempio", bersagli, TimeSpan.FromMinutes(5)) { Rete = rete, IdentitaAnnunciata = presentazione is not null };
        // The consent callback records each request and always approves, so consent is reached
        // without interaction.
        var postazione = new SessionePostazione(capoPostazione, opzioni, giornale, (r, _) => { richieste.Add(r); return Task.FromResult(true); });
        // Started but not awaited, so the workstation runs alongside the technician's handshake.
        // Its task is kept for tests that wait for the session to end.
        var esecuzione = postazione.EseguiAsync(Ct);
        var tecnico = await SessioneTecnico.StringiAsync(capoTecnico, Ct, presentazione);
        // Every test therefore begins with a session the administrator has already accepted.
        await tecnico.AttendiConsensoAsync(Ct);
        return new Corsa(postazione, esecuzione, tecnico, giornale, capoTecnico, richieste);
    }

    [Fact]
    public async Task LaStrettaDaLoStessoCodiceAiDueLatiEIlTrascrittoReggeLaFirmaDelTecnico()
    {
        using var chiave = ChiaveIdentita.Nuova();
        var c = await ApriAsync([], presentazione: new PresentazioneTecnico(chiave, "tecnico@esempio", "flussi"));
        // Two groups of three digits separated by a space, for example "123 456".
        Assert.Matches(@"^\d{3} \d{3}$", c.Tecnico.CodiceVerifica);
        Assert.Equal(c.Tecnico.CodiceVerifica, c.Postazione.CodiceVerifica);
        // Assert.Single also proves the consent callback ran exactly once.
        Assert.Equal(c.Tecnico.CodiceVerifica, Assert.Single(c.Richieste).CodiceVerifica);
        // The workstation saw the same fingerprint as the key the technician presented.
        Assert.Equal(chiave.Impronta, c.Postazione.Identita?.Impronta);
    }

    [Fact]
    public async Task UnFlussoVersoUnBersaglioConsentitoPortaIByteNeiDueSensi()
    {
        // Port 0 lets the OS choose a free port, which is read back on the next lines.
        using var plc = new TcpListener(IPAddress.Loopback, 0);
        plc.Start();
        var porta = ((IPEndPoint)plc.LocalEndpoint).Port;
        var c = await ApriAsync([new Bersaglio(0, "plc", "127.0.0.1", porta)]);

        var flusso = await c.Tecnico.ApriFlussoAsync(0, Ct);
        // Accepted only after ApriFlussoAsync, because the workstation connects to the target when
        // the stream opens.
        using var lato = await plc.AcceptTcpClientAsync(Ct);
        var rete = lato.GetStream();
        await flusso.InviaAsync(Encoding.ASCII.GetBytes("leggi DB1"), Ct);
        // Nine bytes is the length of "leggi DB1". ReadExactlyAsync waits until all of them have
        // arrived.
        var letti = new byte[9];
        await rete.ReadExactlyAsync(letti, Ct);
        Assert.Equal("leggi DB1", Encoding.ASCII.GetString(letti));

        await rete.WriteAsync(Encoding.ASCII.GetBytes("42"), Ct);
        Assert.Equal("42", Encoding.ASCII.GetString((await flusso.RiceviAsync(Ct))!));
        // The listener's remote endpoint is the workstation's outgoing socket, so EUnFlusso must
        // recognise that address and port as one of its streams.
        Assert.True(c.Postazione.EUnFlusso(((IPEndPoint)lato.Client.RemoteEndPoint!).Address, ((IPEndPoint)lato.Client.RemoteEndPoint!).Port));
    }

    [Fact]
    public async Task UnBersaglioFuoriElencoERifiutato()
    {
        // Only target 0 is listed. Port 1 is never contacted, because the request for 5 is refused
        // first.
        var c = await ApriAsync([new Bersaglio(0, "plc", "127.0.0.1", 1)]);
        await Assert.ThrowsAsync<FlussoNegatoException>(() => c.Tecnico.ApriFlussoAsync(5, Ct));
        Assert.Contains(c.Giornale.Eventi, e => e.Tipo == TipoEventoAssistenza.FlussoRifiutato && e.Bersaglio == 5);
        // A refused stream leaves the session active.
        Assert.Equal(StatoPostazione.Attiva, c.Postazione.Stato);
    }

    [Fact]
    public async Task UnaTramaCheIlFiltroRifiutaESCartataEContata()
    {
        var segmento = new SegmentoEthernet();
        var macPostazione = PhysicalAddress.Parse("02-00-00-00-00-01");
        var macTecnico = PhysicalAddress.Parse("02-00-00-00-00-02");
        var info = new InfoRete("impianto", IPAddress.Parse("192.168.0.10"), 24, 1500);
        var rete = new OpzioniRete(info, mac => new SchedaNpcapFinta(segmento, "impianto", macPostazione, mac), new RegoleRete());
        var c = await ApriAsync([], rete);
        // ApriReteAsync returns the same network info the workstation was configured with.
        Assert.Equal(info, await c.Tecnico.ApriReteAsync(macTecnico, Ct));
        // A device on the same fake segment receives whatever the filter lets through.
        var apparato = segmento.AttaccaScheda([0x02, 0, 0, 0, 0, 0x03]);

        // LLDP in broadcast: una a nome di un altro MAC, una col MAC del tecnico.
        byte[] Trama(byte ultimoSorgente) => [.. Ethernet.Broadcast, 0x02, 0, 0, 0, 0, ultimoSorgente, 0x88, 0xCC, 1, 2, 3, 4];
        // Source ending 0x09 differs from the technician's MAC 02-00-00-00-00-02, so this frame is
        // expected to be discarded as MacSorgenteFalso. The next one, ending 0x02, matches.
        await c.Tecnico.InviaTramaAsync(Trama(0x09), Ct);
        await c.Tecnico.InviaTramaAsync(Trama(0x02), Ct);

        // The first frame the device receives equals the second one sent, which shows the first
        // never reached the segment.
        var passata = await apparato.RiceviAsync(Ct);
        Assert.Equal(Trama(0x02), passata);
        // One discard and one passed frame, both toward the plant.
        Assert.Equal(1, c.Postazione.ContatoriRete!.Scarti(Direzione.VersoImpianto, MotivoScarto.MacSorgenteFalso));
        Assert.Equal(1, c.Postazione.ContatoriRete.Trame(Direzione.VersoImpianto));
        Assert.Single(c.Giornale.Eventi, e => e.Tipo == TipoEventoAssistenza.TramaScartata);
    }

    [Fact]
    public async Task UnMessaggioAlteratoSulCanaleERifiutato()
    {
        var c = await ApriAsync([new Bersaglio(0, "plc", "127.0.0.1", 1)]);
        // Flips the lowest bit of the last byte of every message the technician sends, for example
        // 0x10 becomes 0x11.
        c.CapoTecnico.Altera = m => { m[^1] ^= 0x01; return m; };
        await c.Tecnico.AnnunciaIpAsync(IPAddress.Parse("192.168.0.20"), Ct);

        // The run task ends with a reason string. WaitAsync bounds the wait with the shared token.
        var motivo = await c.Esecuzione.WaitAsync(Ct);
        Assert.StartsWith("canale compromesso", motivo);
        Assert.Contains(c.Giornale.Eventi, e => e.Tipo == TipoEventoAssistenza.CanaleCompromesso);
        Assert.Equal(StatoPostazione.Chiusa, c.Postazione.Stato);
    }
}
