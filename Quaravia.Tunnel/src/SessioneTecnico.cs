using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Channels;

namespace Quaravia.Tunnel;

/// <summary>Un programma che la postazione ha agganciato sulla rete dell'impianto.</summary>
public sealed record BersaglioEsposto(Bersaglio Bersaglio, IPEndPoint Locale)
{
    public override string ToString() => $"[{Bersaglio.Indice}] {Bersaglio.Nome}  {Bersaglio.Host}:{Bersaglio.Porta}  ->  {Locale}";
}

public sealed class ConsensoNegatoException(string motivo) : Exception(motivo);
public sealed class FlussoNegatoException(string motivo) : Exception(motivo);
public sealed class SessioneChiusaException(string motivo) : Exception(motivo);

/// <summary>Chi è il tecnico, per dirlo alla postazione dopo la stretta di mano.</summary>
public sealed record PresentazioneTecnico(ChiaveIdentita Chiave, string Conto, string Modo, string Postazione = "sportello-con-codice");

/// <summary>
/// Lato del tecnico: apre i flussi chiesti dalla postazione e ci inoltra ciò che arriva
/// ai programmi in ascolto sul proprio PC.
/// </summary>
public sealed partial class SessioneTecnico : IAsyncDisposable
{
    /// <summary>Quanto si aspetta che la postazione apra un flusso chiesto. Poi la richiesta viene lasciata cadere.</summary>
    public TimeSpan AttesaApertura { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Quanto si aspetta che chi legge prenda in consegna ciò che è arrivato da un programma in ascolto. Poi la conversazione è chiusa: non si tiene aperto un canale di tutti per non aver ricevuto il punto di uno solo.</summary>
    public TimeSpan AttesaConsegna { get; set; } = TimeSpan.FromSeconds(30);

    private readonly CanaleCifrato _canale;
    private readonly CancellationTokenSource _vita = new();
    private readonly TaskCompletionSource<ConsensoPostazione> _consenso = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<string> _fine = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<InfoRete> _rete = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Channel<byte[]> _trame =
        Channel.CreateBounded<byte[]>(new BoundedChannelOptions(512) { FullMode = BoundedChannelFullMode.Wait, SingleWriter = true });
    private readonly Dictionary<uint, FlussoTecnico> _flussi = [];
    private readonly HashSet<uint> _fineMandata = [];
    private readonly List<TcpListener> _ascolti = [];
    private readonly List<BersaglioEsposto> _esposti = [];
    private readonly object _gate = new();
    private Task _ricezione = Task.CompletedTask;
    private long _trameCadute;
    private IEsposizione? _esposizione;
    private uint _prossimo;
    private int _chiusa;

    /// <summary>Il trascritto della stretta di mano che ha aperto il canale: è ciò che firma la dichiarazione d'identità.</summary>
    public byte[] Trascritto { get; private init; } = [];

    private SessioneTecnico(CanaleCifrato canale, string codice)
    {
        _canale = canale;
        CodiceVerifica = codice;
        _rete.Task.ContinueWith(t => t.Exception, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
    }

    /// <summary>Le due parole con cui vi accertate di avere la stessa conversazione cifrata davanti.</summary>
    public string CodiceVerifica { get; }

    /// <summary>
    /// Il consenso dell'amministratore di postazione: quali programmi potete toccare.
    /// <c>null</c> finché non risponde.
    /// </summary>
    public ConsensoPostazione? Consenso { get; private set; }

    /// <summary>
    /// Si completa quando la sessione è chiusa, da una parte o dall'altra, col motivo.
    /// Chi usa il canale se ne deve accorgere da qui, non aspettando che un flusso fallisca.
    /// </summary>
    public Task<string> Fine => _fine.Task;

    /// <summary>I programmi esposti finora, con la porta locale di ciascuno.</summary>
    public IReadOnlyList<BersaglioEsposto> Esposti
    {
        get { lock (_gate) return [.. _esposti]; }
    }

    /// <summary>
    /// Messaggi per chi usa la sessione: flussi aperti e chiusi, pulizie non riuscite.
    /// </summary>
    public event Action<string>? Avviso;

    /// <summary>
    /// Stringe la mano come tecnico sul trasporto dato e, se c'è <paramref name="presentazione"/>,
    /// manda alla postazione la dichiarazione d'identità firmata sul trascritto.
    /// <paramref name="presentazione"/> è <c>null</c> dove non c'è il file su chi siete.
    /// </summary>
    public static async Task<SessioneTecnico> StringiAsync(ITrasporto trasporto, CancellationToken ct, PresentazioneTecnico? presentazione = null)
    {
        Stretta.Esito sessione;
        using (var attesa = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            attesa.CancelAfter(TimeSpan.FromSeconds(30));
            sessione = await Stretta.ComeTecnicoAsync(trasporto, attesa.Token);
        }
        var s = new SessioneTecnico(sessione.Canale, sessione.CodiceVerifica) { Trascritto = sessione.Trascritto };
        if (presentazione is { } mio)
        {
            var dico = DichiarazioneIdentita.Firmata(mio.Chiave, sessione.Trascritto, mio.Conto, mio.Modo, mio.Postazione);
            await sessione.Canale.InviaAsync(new Messaggio(TipoMessaggio.Identita, 0, dico.InJson()).Codifica(), ct);
        }
        s._ricezione = s.CicloRicezioneAsync();
        return s;
    }

    /// <summary>
    /// Il consenso può arrivare in qualunque momento. Finché non c'è, potete aspettarlo.
    /// </summary>
    public Task<ConsensoPostazione> AttendiConsensoAsync(CancellationToken ct) => _consenso.Task.WaitAsync(ct);

    /// <summary>Apre un flusso verso il bersaglio scelto; completa quando la postazione ha agganciato il programma.</summary>
    public async Task<FlussoTecnico> ApriFlussoAsync(int indiceBersaglio, CancellationToken ct)
    {
        if (Consenso is null) throw new InvalidOperationException("Prima serve il consenso dell'amministratore della postazione.");
        if (_vita.IsCancellationRequested) throw new SessioneChiusaException(_fine.Task.IsCompleted ? _fine.Task.Result : "sessione chiusa");
        FlussoTecnico flusso;
        lock (_gate)
        {
            var id = ++_prossimo;
            flusso = new FlussoTecnico(this, id, indiceBersaglio);
            _flussi[id] = flusso;
        }
        try
        {
            await InviaAsync(Messaggio.ApriVerso(flusso.Id, indiceBersaglio), ct);
            await flusso.Apertura.Task.WaitAsync(AttesaApertura, ct);
            return flusso;
        }
        catch (Exception e)
        {
            Rimuovi(flusso);
            // Se la postazione ha rifiutato, di là il flusso non c'è: non serve dire che è finito.
            if (e is not FlussoNegatoException) _ = MandaFineFlussoAsync(flusso.Id);
            throw;
        }
    }

    /// <summary>
    /// Apre qui, sulla vostra rete, ogni programma che la postazione ha agganciato: una
    /// porta locale per ciascuno.
    /// </summary>
    public async Task<IReadOnlyList<BersaglioEsposto>> EsponiAsync(IEsposizione esposizione, CancellationToken ct)
    {
        var consenso = Consenso ?? throw new InvalidOperationException("Prima serve il consenso dell'amministratore della postazione.");
        lock (_gate) _esposizione = esposizione;
        foreach (var b in consenso.Bersagli)
        {
            TcpListener ascolto;
            try { ascolto = await esposizione.ApriAsync(b, ct); }
            catch (Exception) when (Volatile.Read(ref _chiusa) == 1)
            {   // Rispondere a ciò che la postazione ha appena detto: la sua causa, non "operazione annullata".
                throw new SessioneChiusaException(await _fine.Task);
            }
            bool chiusa;
            lock (_gate)
            {
                chiusa = Volatile.Read(ref _chiusa) == 1;
                if (!chiusa)
                {
                    _ascolti.Add(ascolto);
                    _esposti.Add(new BersaglioEsposto(b, (IPEndPoint)ascolto.LocalEndpoint));
                }
            }
            if (chiusa)
            {   // Abbiamo aperto dopo che la sessione è chiusa: buttiamo tutto, non resta in ascolto.
                try { ascolto.Stop(); } catch (SocketException) { }
                try { await esposizione.DisposeAsync(); }
                catch (Exception e) { Avviso?.Invoke("Pulizia degli indirizzi locali non riuscita: " + e.Message); }
                throw new SessioneChiusaException(await _fine.Task);
            }
            _ = AccettaAsync(ascolto, b);   // va da sola: un tentativo andato storto non ferma gli altri sotto ascolto
            ascolto = null;                 // la sua proprietà è passata a AccettaAsync
        }
        return Esposti;
    }

    /// <summary>
    /// Annuncia alla postazione l'indirizzo IPv4 con cui questo PC compare sulla rete dell'impianto.
    /// </summary>
    public Task AnnunciaIpAsync(IPAddress ip, CancellationToken ct)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("Nella rete dell'impianto si annuncia un indirizzo IPv4.", nameof(ip));
        return InviaAsync(new Messaggio(TipoMessaggio.AnnuncioIp, 0, ip.GetAddressBytes()), ct);
    }

    /// <summary>
    /// Ciò che il PC della postazione vede sulla propria rete.
    /// </summary>
    public ChannelReader<byte[]> Trame => _trame.Reader;

    /// <summary>
    /// Quante trame arrivate sono cadute perché nessuno le leggeva.
    /// </summary>
    public long TrameCadute => Interlocked.Read(ref _trameCadute);

    /// <summary>
    /// Il tecnico chiede alla postazione di aprirgli la rete a livello 2 col suo indirizzo Ethernet,
    /// così sulla rete dell'impianto si vede un apparato come gli altri.
    /// </summary>
    public async Task<InfoRete> ApriReteAsync(PhysicalAddress mac, CancellationToken ct)
    {
        var detto = Consenso ?? throw new InvalidOperationException("Prima serve il consenso dell'amministratore della postazione.");
        if (detto.Modo != "rete") throw new ReteNegataException("L'amministratore della postazione ha consentito solo i «Flussi», non il modo «Rete».");
        await InviaAsync(new Messaggio(TipoMessaggio.AnnuncioMac, 0, mac.GetAddressBytes()), ct);
        return await _rete.Task.WaitAsync(TimeSpan.FromSeconds(30), ct);
    }

    /// <summary>Manda un pacchetto del tecnico sulla rete dell'impianto, dal livello 2 in giù.</summary>
    public Task InviaTramaAsync(ReadOnlyMemory<byte> trama, CancellationToken ct)
    {
        if (trama.Length is < 14 or > 1518) throw new ArgumentException("Una trama va da 14 a 1518 byte.", nameof(trama));
        return InviaAsync(new Messaggio(TipoMessaggio.Trama, 0, trama), ct);
    }

    /// <summary>
    /// Chiude tutto, qualunque cosa stia facendo: flussi, canale, ascolti, indirizzi locali.
    /// </summary>
    public void Chiudi(string motivo = "chiusa dal tecnico") => Termina(motivo, avvisa: true);

    /// <summary>
    /// Chi ospita la sessione lo aspetta prima di uscire: chiude e attende che la chiusura sia finita.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Chiudi();
        await _fine.Task;
        try { await _ricezione; } catch (Exception) { }
    }

    private async Task AccettaAsync(TcpListener ascolto, Bersaglio b)
    {
        while (!_vita.IsCancellationRequested)
        {
            TcpClient locale;
            try { locale = await ascolto.AcceptTcpClientAsync(_vita.Token); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { break; }
            _ = ServiLocaleAsync(locale, b);
        }
    }

    private async Task ServiLocaleAsync(TcpClient locale, Bersaglio b)
    {
        using (locale)
        {
            locale.NoDelay = true;
            FlussoTecnico flusso;
            try { flusso = await ApriFlussoAsync(b.Indice, _vita.Token); }
            catch (Exception e) { Avviso?.Invoke($"Collegamento a {b.Nome} non aperto: {e.Message}"); return; }
            Avviso?.Invoke($"Flusso {flusso.Id} aperto verso {b.Nome} ({b.Host}:{b.Porta}).");
            var rete = locale.GetStream();
            using var vita = CancellationTokenSource.CreateLinkedTokenSource(_vita.Token, flusso.Finito);
            var ct = vita.Token;
            var versoPostazione = Task.Run(async () =>
            {
                var buffer = new byte[32 * 1024];
                while (true)
                {
                    var n = await rete.ReadAsync(buffer.AsMemory(), ct);
                    if (n == 0) return;
                    await flusso.InviaAsync(buffer.AsMemory(0, n), ct);
                }
            });
            var versoLocale = Task.Run(async () =>
            {
                while (true)
                {
                    var dati = await flusso.RiceviAsync(ct);
                    if (dati is null) break;
                    await rete.WriteAsync(dati, ct);
                }
            });
            try { await Task.WhenAny(versoPostazione, versoLocale); } catch (Exception) { }
            locale.Close();
            await flusso.ChiudiAsync();
            try { await Task.WhenAll(versoPostazione, versoLocale); } catch (Exception) { }
            Avviso?.Invoke($"Flusso {flusso.Id} verso {b.Nome} chiuso.");
        }
    }

    /// <summary>Manda un messaggio sul canale cifrato, se la sessione è ancora aperta.</summary>
    internal Task InviaAsync(Messaggio m, CancellationToken ct)
    {
        if (_vita.IsCancellationRequested) throw new SessioneChiusaException("sessione chiusa");
        return _canale.InviaAsync(m.Codifica(), ct);
    }

    internal void Rimuovi(FlussoTecnico f) { lock (_gate) _flussi.Remove(f.Id); }

    /// <summary>
    /// Dice alla postazione che da questo lato il flusso è finito.
    /// Una volta sola per flusso: chi si ritrova a chiudere due volte non confonde la postazione.
    /// </summary>
    internal async Task MandaFineFlussoAsync(uint id)
    {
        lock (_gate) { if (!_fineMandata.Add(id)) return; }
        try
        {
            if (_vita.IsCancellationRequested) return;
            await _canale.InviaAsync(new Messaggio(TipoMessaggio.FineFlusso, id, ReadOnlyMemory<byte>.Empty).Codifica(), _vita.Token);
        }
        catch (Exception) { /* per questa strada i flussi vanno già giù tutti con la sessione */ }
    }

    /// <summary>
    /// La postazione parla di un flusso che qui non c'è più: se il numero è stato dato da qui,
    /// le si dice che il flusso è finito, così può sciogliere il suo.
    /// </summary>
    private void Sconosciuto(uint id)
    {
        lock (_gate) { if (id == 0 || id > _prossimo) return; }   // non è un numero dato da qui
        _ = MandaFineFlussoAsync(id);
    }

    private void Termina(string motivo, bool avvisa)
    {
        if (Interlocked.Exchange(ref _chiusa, 1) == 1) return;
        _consenso.TrySetException(new SessioneChiusaException(motivo));
        _rete.TrySetException(new SessioneChiusaException(motivo));
        _trame.Writer.TryComplete();
        _ = Task.Run(async () =>
        {
            try
            {
                if (avvisa) await SessionePostazione.ProvaAMandare(_canale, Messaggio.ConTesto(TipoMessaggio.Chiudi, 0, motivo));
                try { _vita.Cancel(); }
                catch (ObjectDisposedException) { }
                List<FlussoTecnico> flussi;
                List<TcpListener> ascolti;
                IEsposizione? esposizione;
                lock (_gate) { flussi = [.. _flussi.Values]; ascolti = [.. _ascolti]; esposizione = _esposizione; _flussi.Clear(); }
                // I flussi per primi: chi li usa deve saperlo subito, non solo quando il canale è chiuso.
                foreach (var f in flussi) f.TerminaDaRemoto(new SessioneChiusaException(motivo));
                foreach (var a in ascolti) { try { a.Stop(); } catch (SocketException) { } }
                if (esposizione is not null)
                {
                    try { await esposizione.DisposeAsync(); }
                    catch (Exception e) { Avviso?.Invoke("Pulizia degli indirizzi locali non riuscita: " + e.Message); }
                }
                try { await _canale.DisposeAsync(); }
                catch (Exception) { }
            }
            finally { _fine.TrySetResult(motivo); }
        });
    }
}
