/*
 * Captures and sends raw Ethernet frames on a Windows adapter through Npcap, loading wpcap.dll at
 * run time and binding its exports to delegates in Funzioni. ApriAsync loads the library, creates
 * and configures the capture handle, activates it, checks the link type and installs a filter,
 * then starts a background thread. That thread moves frames into a bounded channel, and
 * LeggiTramaAsync drains the channel. ScriviTramaAsync sends under a lock that DisposeAsync also
 * takes, so the handle is not closed during a send. DisposeAsync runs once, stops the reader, and
 * frees the handle and the library only if the thread stopped within two seconds.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Channels;

namespace Quaravia.Tunnel;

/// <summary>Una scheda di rete Ethernet letta e scritta attraverso Npcap (<c>wpcap.dll</c>).</summary>
[SupportedOSPlatform("windows")]
public sealed class SchedaNpcap : ISchedaLivello2, IAsyncDisposable
{
    /// <summary>
    /// Link-layer type that pcap_datalink must report after activation; any other value makes
    /// ApriAsync fail.
    /// </summary>
    private const int DltEthernet = 1;
    /// <summary>
    /// Bounds how long pcap_next_ex waits with no frame, so the reader loop re-checks _fine at
    /// least this often.
    /// </summary>
    private const int AttesaLetturaMs = 100;
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes of driver buffer, passed to pcap_set_buffer_size.
    /// </summary>
    private const int DimensioneBufferDriver = 4 * 1024 * 1024;

    private readonly string _wpcap;
    private readonly string _dispositivo;
    private readonly PhysicalAddress _macTecnico;

    private nint _libreria;
    /// <summary>
    /// Zero means not open or already closed; ApriAsync, ScriviTramaAsync and Errore test it.
    /// </summary>
    private nint _pcap;
    private Funzioni _f = null!;
    private Thread? _lettore;
    /// <summary>
    /// Set only by DisposeAsync and read by the reader thread, hence volatile.
    /// </summary>
    private volatile bool _fine;
    /// <summary>
    /// Written by the reader only when capture ends while _fine is still false; LeggiTramaAsync
    /// turns it into an exception.
    /// </summary>
    private string? _errore;
    private long _perse;
    private int _chiusa;

    /// <summary>
    /// The reader uses TryWrite, so when all 1024 slots are full a frame is dropped and counted in
    /// _perse rather than blocking the capture thread.
    /// </summary>
    private readonly Channel<byte[]> _arrivi = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(1024) { FullMode = BoundedChannelFullMode.Wait, SingleWriter = true });

    /// <summary>Un invio alla volta, e mai insieme alla chiusura della cattura.</summary>
    private readonly object _invio = new();

    /// <param name="wpcap">Il percorso di <c>wpcap.dll</c>.</param>
    /// <param name="idScheda">L'identificativo della scheda, come nel nome <c>\Device\NPF_...</c>.</param>
    /// <param name="nome">Il nome di rete della scheda.</param>
    /// <param name="mac">L'indirizzo MAC della scheda.</param>
    /// <param name="macTecnico">L'indirizzo MAC da cui il filtro prende le trame a lui destinate e scarta quelle che manda.</param>
    public SchedaNpcap(string wpcap, string idScheda, string nome, PhysicalAddress mac, PhysicalAddress macTecnico)
    {
        _wpcap = wpcap;
        _dispositivo = @"\Device\NPF_" + idScheda;
        Nome = nome;
        Mac = mac;
        _macTecnico = macTecnico;
    }

    public string Nome { get; }
    public PhysicalAddress Mac { get; }

    /// <summary>Le trame catturate e buttate perche' la coda era piena.</summary>
    public long Perse => Interlocked.Read(ref _perse);

    /// <summary>Il percorso di <c>wpcap.dll</c> di Npcap, o <c>null</c> se Npcap non e' installato.</summary>
    public static string? PercorsoWpcap()
    {
        // Looks only under the system directory's Npcap folder; any other install location yields
        // null.
        var percorso = Path.Combine(Environment.SystemDirectory, "Npcap", "wpcap.dll");
        return File.Exists(percorso) ? percorso : null;
    }

    public Task ApriAsync(CancellationToken ct)
    {
        // A handle that is still open makes a second call fail instead of leaking the first
        // handle.
        if (_pcap != IntPtr.Zero) throw new InvalidOperationException("Scheda gia' aperta.");

        try { _libreria = NativeLibrary.Load(_wpcap); }
        catch (Exception e) when (e is DllNotFoundException or BadImageFormatException)
        {
            throw new SchedaException($"Npcap non si carica ({_wpcap}): {e.Message}");
        }

        _f = new Funzioni(_libreria);
        // pcap_create fills this with its error text when it returns a null handle.
        var errore = new StringBuilder(256);
        _pcap = _f.Create(_dispositivo, errore);
        if (_pcap == IntPtr.Zero) throw new SchedaException($"Npcap non apre la scheda «{Nome}»: {errore}");

        try
        {
            // These setters apply before pcap_activate, so the order create, set, activate
            // matters. Leggi skips any frame where caplen differs from len, so a snaplen of 65536
            // keeps whole frames.
            Controlla(_f.SetSnaplen(_pcap, 65536), "snaplen");
            Controlla(_f.SetPromisc(_pcap, 1), "promisc");
            Controlla(_f.SetTimeout(_pcap, AttesaLetturaMs), "timeout");
            Controlla(_f.SetImmediateMode(_pcap, 1), "immediate_mode");
            Controlla(_f.SetBufferSize(_pcap, DimensioneBufferDriver), "buffer_size");

            // Negative results are errors; positive warning codes are accepted.
            var esito = _f.Activate(_pcap);
            if (esito < 0)
                throw new SchedaException($"Npcap non attiva la scheda «{Nome}» (codice {esito}): {Errore()}. " +
                    "Se Npcap e' installato «solo per gli amministratori», Quaravia deve girare come amministratore.");

            if (_f.Datalink(_pcap) != DltEthernet)
                throw new SchedaException($"La scheda «{Nome}» non e' Ethernet: il modo «Rete» non la usa.");

            ImpostaFiltro();
        }
        catch
        {
            // On any failure after create, the handle is closed and zeroed, so a later ApriAsync
            // passes the open check.
            _f.Close(_pcap);
            _pcap = IntPtr.Zero;
            throw;
        }

        // A background thread does not keep the process alive if DisposeAsync is never called.
        _lettore = new Thread(Leggi) { IsBackground = true, Name = "Quaravia rete " + Nome };
        _lettore.Start();
        return Task.CompletedTask;
    }

    /// <summary>Lascia passare solo le trame per il tecnico, i broadcast e i multicast di DCP e LLDP, e mai quelle che il
    /// tecnico stesso manda.</summary>
    private void ImpostaFiltro()
    {
        var tecnico = Ethernet.Mac(_macTecnico);
        // Drops everything the technician's MAC sends, and keeps frames addressed to it,
        // broadcasts and the two multicast destinations.
        var filtro = $"not ether src {tecnico} and (ether dst {tecnico} or ether broadcast or " +
            $"ether dst {Ethernet.Mac(Ethernet.MulticastDcp)} or ether dst {Ethernet.Mac(Ethernet.MulticastLldp)})";

        // bpf_program: una lunghezza e un puntatore, allineati a puntatore.
        var dimensione = 2 * IntPtr.Size;
        // On a 64-bit process this is 2 * 8 = 16 bytes; it is zeroed before pcap_compile fills in
        // the length and the instruction pointer.
        var programma = Marshal.AllocHGlobal(dimensione);
        try
        {
            Marshal.Copy(new byte[dimensione], 0, programma, dimensione);
            // Optimisation is on; uint.MaxValue is libpcap's "netmask unknown" value.
            if (_f.Compile(_pcap, programma, filtro, 1, uint.MaxValue) != 0)
                throw new SchedaException($"Filtro «{filtro}» non compilato: {Errore()}");
            try
            {
                // FreeCode releases the instructions compiled into the struct whether or not
                // SetFilter succeeds; the outer finally then frees the struct itself.
                if (_f.SetFilter(_pcap, programma) != 0)
                    throw new SchedaException($"Filtro non impostato sulla scheda «{Nome}»: {Errore()}");
            }
            finally { _f.FreeCode(programma); }
        }
        finally { Marshal.FreeHGlobal(programma); }
    }

    private void Leggi()
    {
        while (!_fine)
        {
            // pcap_next_ex returns 1 for a frame, 0 on timeout and a negative code on error, with
            // -2 meaning the loop was broken.
            var esito = _f.NextEx(_pcap, out var intestazione, out var dati);
            if (esito == 0) continue;   // scaduta l'attesa senza trame
            if (esito < 0)
            {
                // Errors seen after _fine is set are not recorded, so shutdown makes
                // LeggiTramaAsync return null instead of throwing.
                if (!_fine) _errore = esito == -2 ? "cattura interrotta" : Errore();
                break;
            }

            // pcap_pkthdr: l'ora (8 byte), poi caplen e len.
            var catturati = Marshal.ReadInt32(intestazione, 8);
            var lunghezza = Marshal.ReadInt32(intestazione, 12);
            // Truncated or empty frames are skipped: a capture of 70 bytes out of a 1514-byte
            // frame never reaches the channel.
            if (catturati != lunghezza || catturati <= 0) continue;

            // pcap's data pointer is valid only until the next pcap_next_ex call, so the frame is
            // copied out first.
            var trama = new byte[catturati];
            Marshal.Copy(dati, trama, 0, catturati);
            if (!_arrivi.Writer.TryWrite(trama)) Interlocked.Increment(ref _perse);
        }
        // Completing the channel makes waiting readers end once the queued frames are read.
        _arrivi.Writer.TryComplete();
    }

    public async Task<byte[]?> LeggiTramaAsync(CancellationToken ct)
    {
        try { return await _arrivi.Reader.ReadAsync(ct); }
        catch (ChannelClosedException)
        {
            // ReadAsync throws only after every queued frame has been returned; then a recorded
            // error throws, otherwise the result is null.
            if (_errore is not null) throw new SchedaException($"Cattura sulla scheda «{Nome}» interrotta: {_errore}");
            return null;
        }
    }

    public Task ScriviTramaAsync(ReadOnlyMemory<byte> trama, CancellationToken ct)
    {
        // The copy is made outside the lock, because the delegate needs a byte array.
        var dati = trama.ToArray();
        lock (_invio)
        {
            // The check runs inside the lock, so DisposeAsync cannot close the handle between this
            // check and the send.
            if (_pcap == IntPtr.Zero || _fine) throw new SchedaException($"La scheda «{Nome}» e' chiusa.");
            if (_f.SendPacket(_pcap, dati, dati.Length) != 0)
                throw new SchedaException($"Npcap non ha mandato la trama sulla scheda «{Nome}»: {Errore()}");
        }
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _chiusa, 1) == 1) return ValueTask.CompletedTask;

        _fine = true;
        // The reader normally notices _fine within one AttesaLetturaMs timeout; two seconds is the
        // most it waits.
        var fermo = _lettore is null || _lettore.Join(TimeSpan.FromSeconds(2));
        // The channel is completed even when the reader is stuck, so LeggiTramaAsync callers are
        // released.
        _arrivi.Writer.TryComplete();

        // Col lettore ancora dentro pcap_next_ex la cattura resta aperta.
        if (!fermo) return ValueTask.CompletedTask;

        // Waits for any send in progress before closing the handle.
        lock (_invio)
        {
            if (_pcap != IntPtr.Zero) _f.Close(_pcap);
            _pcap = IntPtr.Zero;
        }

        // The library is freed only after pcap_close, since every delegate points into it.
        if (_libreria != IntPtr.Zero) NativeLibrary.Free(_libreria);
        _libreria = IntPtr.Zero;
        return ValueTask.CompletedTask;
    }

    private void Controlla(int esito, string cosa)
    {
        // cosa is the setter's suffix: "snaplen" gives the message "pcap_set_snaplen".
        if (esito != 0) throw new SchedaException($"Npcap: pcap_set_{cosa} non riuscito sulla scheda «{Nome}» (codice {esito}).");
    }

    private string Errore()
    {
        // Before open or after close there is no handle to ask for an error.
        if (_pcap == IntPtr.Zero || _f is null) return "errore sconosciuto";
        return Marshal.PtrToStringAnsi(_f.GetErr(_pcap)) ?? "errore sconosciuto";
    }

    /// <summary>Le funzioni di <c>wpcap.dll</c> usate qui, prese dalla libreria caricata.</summary>
    private sealed class Funzioni
    {
        /// <summary>
        /// Each export is bound once; a missing one throws during ApriAsync, right after the
        /// library loads.
        /// </summary>
        public Funzioni(nint lib)
        {
            Create = F<CreateD>(lib, "pcap_create");
            SetSnaplen = F<IntIntD>(lib, "pcap_set_snaplen");
            SetPromisc = F<IntIntD>(lib, "pcap_set_promisc");
            SetTimeout = F<IntIntD>(lib, "pcap_set_timeout");
            SetImmediateMode = F<IntIntD>(lib, "pcap_set_immediate_mode");
            SetBufferSize = F<IntIntD>(lib, "pcap_set_buffer_size");
            Activate = F<IntD>(lib, "pcap_activate");
            Datalink = F<IntD>(lib, "pcap_datalink");
            Compile = F<CompileD>(lib, "pcap_compile");
            SetFilter = F<SetFilterD>(lib, "pcap_setfilter");
            FreeCode = F<FreeCodeD>(lib, "pcap_freecode");
            NextEx = F<NextExD>(lib, "pcap_next_ex");
            SendPacket = F<SendPacketD>(lib, "pcap_sendpacket");
            GetErr = F<GetErrD>(lib, "pcap_geterr");
            Close = F<CloseD>(lib, "pcap_close");
        }

        public CreateD Create { get; }
        public IntIntD SetSnaplen { get; }
        public IntIntD SetPromisc { get; }
        public IntIntD SetTimeout { get; }
        public IntIntD SetImmediateMode { get; }
        public IntIntD SetBufferSize { get; }
        public IntD Activate { get; }
        public IntD Datalink { get; }
        public CompileD Compile { get; }
        public SetFilterD SetFilter { get; }
        public FreeCodeD FreeCode { get; }
        public NextExD NextEx { get; }
        public SendPacketD SendPacket { get; }
        public GetErrD GetErr { get; }
        public CloseD Close { get; }

        private static T F<T>(nint lib, string nome) where T : Delegate
        {
            if (!NativeLibrary.TryGetExport(lib, nome, out var indirizzo))
                throw new SchedaException($"wpcap.dll non ha la funzione {nome}: Npcap troppo vecchio?");
            // The delegate stays callable only while the library remains loaded.
            return Marshal.GetDelegateForFunctionPointer<T>(indirizzo);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CloseD(nint p);

        /// <summary>
        /// The filter expression is marshalled as an ANSI string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int CompileD(nint p, nint programma, string espressione, int ottimizza, uint maschera);

        /// <summary>
        /// The device name goes in as ANSI, and the StringBuilder receives the error text.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate nint CreateD(string sorgente, StringBuilder errore);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FreeCodeD(nint programma);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate nint GetErrD(nint p);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int IntD(nint p);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int IntIntD(nint p, int v);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int NextExD(nint p, out nint intestazione, out nint dati);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SendPacketD(nint p, byte[] dati, int lunghezza);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SetFilterD(nint p, nint programma);
    }
}
