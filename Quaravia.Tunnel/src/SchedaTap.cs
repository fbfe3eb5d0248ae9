using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Channels;

namespace Quaravia.Tunnel;

/// <summary>Una scheda di rete virtuale col driver TAP-Windows6.</summary>
[SupportedOSPlatform("windows")]
public sealed class SchedaTap : ISchedaTap, ISchedaLivello2, IAsyncDisposable
{
    private const int DimensioneLettura = 1600;

    /// <summary>Codice di un IOCTL del driver: come in <c>TAP_CONTROL_CODE</c> di <c>tap-common.h</c>
    /// (tipo unknown, metodo buffered).</summary>
    private static uint Codice(uint n) => (0x22u << 16) | (n << 2);

    /// <summary>Indirizzo MAC della scheda.</summary>
    public static readonly uint IoctlMac           = Codice(1);
    /// <summary>Versione del driver (maggiore e minore).</summary>
    public static readonly uint IoctlVersione      = Codice(2);
    /// <summary>MTU del percorso scheda-PC-scheda.</summary>
    public static readonly uint IoctlMtu           = Codice(3);
    /// <summary>Stato del "cavo virtuale" (link): collegato o no.</summary>
    public static readonly uint IoctlStatoCavo     = Codice(6);

    private readonly Func<IDispositivoTap> _apri;

    private IDispositivoTap? _d;
    private Thread? _lettore;
    private volatile bool _fine;
    private string? _errore;        // una sola volta: se la lettura cade non c'e' piu' nessuno che la raccolga, e Quaravia deve poterlo dire
    private int _chiusa;

    /// <param name="nome">Il nome di rete della scheda.</param>
    /// <param name="guid">Il GUID di <c>NetCfgInstanceId</c> sotto <c>HKLM\SYSTEM\CurrentControlSet\Control\Class</c>.</param>
    public SchedaTap(string nome, string guid) : this(nome, () => DispositivoTapWindows.Apri(nome, guid)) { }

    /// <summary>Crea la scheda aprendo il dispositivo con questa funzione: <see cref="ApriAsync"/> la chiama, e un test
    /// le passa un dispositivo finto.</summary>
    /// <param name="nome">Il nome di rete della scheda.</param>
    /// <param name="apri">La funzione che apre il canale.</param>
    public SchedaTap(string nome, Func<IDispositivoTap> apri)
    {
        Nome = nome;
        _apri = apri;
    }

    public string Nome { get; }
    public PhysicalAddress Mac { get; private set; } = PhysicalAddress.None;
    public int Mtu { get; private set; } = 1500;
    public string? VersioneDriver { get; private set; }
    public bool Collegata { get; private set; }

    private readonly Channel<byte[]> _arrivi = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(1024) { FullMode = BoundedChannelFullMode.Wait, SingleWriter = true });

    /// <summary>Le scritture passano una alla volta attraverso <c>await</c>, senza tenersi il filo ne' bloccare il pool;
    /// anche la chiusura lo prende prima di liberare il dispositivo.</summary>
    private readonly SemaphoreSlim _scrittura = new(1, 1);

    /// <summary>Il messaggio per una scheda TAP che non si apre, dato il codice d'errore di Windows.</summary>
    /// <param name="nome">Il nome di rete della scheda.</param>
    /// <param name="errore">Il codice d'errore Win32.</param>
    public static string PercheNonSiApre(string nome, int errore)
    {
        var messaggio = new Win32Exception(errore).Message;
        // 5 accesso negato, 31 dispositivo che non funziona, 32 gia' aperto da un altro processo
        if (errore is not (5 or 31 or 32))
            return $"La scheda TAP «{nome}» non si apre: {messaggio}";

        return $"La scheda TAP «{nome}» e' gia' usata da un altro programma (OpenVPN?), oppure non si puo' aprire " +
            $"(errore {errore}: {messaggio}): chiudi l'altro programma o scegli un'altra scheda con --tap.";
    }

    /// <inheritdoc />
    public Task ApriAsync(CancellationToken ct)
    {
        var d = _apri();
        try
        {
            _d = d;
            var versione = Ioctl(IoctlVersione, null, 12, 12);
            VersioneDriver = $"{BitConverter.ToUInt32(versione, 0)}.{BitConverter.ToUInt32(versione, 4)}";
            if (BitConverter.ToUInt32(versione, 0) < 9)
                throw new SchedaException($"Il driver TAP della scheda «{Nome}» e' la versione {VersioneDriver}: serve tap-windows6 (9.x).");

            Mac = new PhysicalAddress(Ioctl(IoctlMac, null, 6, 6));
            Mtu = (int)BitConverter.ToUInt32(Ioctl(IoctlMtu, null, 4, 4), 0);
        }
        catch
        {
            // Lo si chiude qui oltre che in Dispose: una scheda invalida o che rifiuta l'IOCTL non per questo va lasciata
            // aperta, e chi non riceve la scheda non la puo' chiudere.
            _d = null;
            d.Dispose();
            throw;
        }

        _lettore = new Thread(Leggi) { IsBackground = true, Name = "QuaraviaClient TAP " + Nome };
        _lettore.Start();
        return Task.CompletedTask;
    }

    public Task ImpostaCollegataAsync(bool collegata, CancellationToken ct)
    {
        if (collegata) _collegamentoTentato = true;
        var buono = BitConverter.GetBytes(collegata ? 1u : 0u);
        Ioctl(IoctlStatoCavo, buono, 4, 0);   // niente da rileggere
        Collegata = collegata;
        return Task.CompletedTask;
    }

    private void Leggi()
    {
        var b = new byte[DimensioneLettura];
        try
        {
            while (!_fine)
            {
                int n;
                try { n = _d!.Leggi(b); }
                catch (OperationCanceledException) { return; } // la lettura annullata dalla chiusura non e' un guasto
                catch (Exception e) { if (!_fine) _errore = e.Message; return; }
                if (n > 0) _arrivi.Writer.TryWrite(b[..n]);
            }
        }
        // Cosi' chi legge vede la fine, invece di restare in attesa su un canale senza piu' nessuno dentro.
        finally { _arrivi.Writer.TryComplete(); }
    }

    public async Task<byte[]?> LeggiTramaAsync(CancellationToken ct)
    {
        try { return await _arrivi.Reader.ReadAsync(ct); }
        catch (ChannelClosedException)
        {
            if (_errore is not null) throw new SchedaException($"Lettura dalla scheda TAP «{Nome}» interrotta: {_errore}");
            return null;
        }
    }

    public async Task ScriviTramaAsync(ReadOnlyMemory<byte> trama, CancellationToken ct)
    {
        await _scrittura.WaitAsync(ct);
        try
        {
            var d = _d;
            if (d is null || _fine) throw new SchedaException($"La scheda TAP «{Nome}» e' chiusa.");

            await Task.Run(() => d.Scrivi(trama.Span), ct);
        }
        finally { _scrittura.Release(); }
    }

    private byte[] Ioctl(uint codice, byte[]? ingresso, int uscita, int minimo)
    {
        var d = _d ?? throw new SchedaException($"La scheda TAP «{Nome}» non e' aperta.");
        var risposta = new byte[Math.Max(1, uscita)];
        var n = d.Ioctl(codice, ingresso, risposta);
        if (n < minimo) throw new SchedaException($"Il driver TAP ha risposto {n} byte invece di {minimo} (IOCTL {codice:x}).");
        return risposta[..Math.Min(n, uscita)];
    }

    /// <summary>Se si e' mai chiesto di collegare il cavo: alla chiusura va scollegato.</summary>
    private bool _collegamentoTentato;

    public async ValueTask DisposeAsync()
    {
        // Il finale deve essere una cosa sola.
        if (Interlocked.Exchange(ref _chiusa, 1) == 1) return;

        var d = _d;
        if (d is null) return;

        if (Collegata || _collegamentoTentato)
        {
            // Se questa chiusura fallisce il valore sul canale non serve piu' a nessuno.
            try { await ImpostaCollegataAsync(false, CancellationToken.None); } catch (SchedaException) { }
        }

        _fine = true;

        // Un solo annullamento puo' arrivare prima che la lettura sia stata emessa e non annullare niente: si ripete finche'
        // il lettore non esce, per al piu' cinque secondi.
        var presto = System.Diagnostics.Stopwatch.StartNew();
        Thread? lettore;
        do
        {
            d.AnnullaLetture();
            lettore = _lettore;
        }
        while (lettore is not null && !lettore.Join(TimeSpan.FromMilliseconds(100)) && presto.Elapsed < TimeSpan.FromSeconds(5));

        await _scrittura.WaitAsync();
        try
        {
            var filo = _lettore;
            if (filo is null || !filo.IsAlive) d.Dispose();
            // Altrimenti resta aperta: il canale muore piu' tardi, con il processo.
        }
        finally { _scrittura.Release(); }
    }
}
