using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using libplctag.NativeImport;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// EtherNet/IP (CIP) verso un PLC Rockwell: ControlLogix, CompactLogix, Compact GuardLogix, Micro800.
/// </summary>
/// <remarks>
/// Il protocollo lo parla libplctag: si apre il tag per attributi ed è la libreria a gestire la sessione.
/// I canali aperti si tengono e si riusano, e le letture sono a finestra (<see cref="MassimoInVolo"/>).
/// </remarks>
public sealed class EtherNetIpDriver : IPlcReader, IDisposable, IPlcWriter, IPlcLetturaRaggruppata
{
    /// <summary>
    /// Quanti tag si tengono in volo insieme: poi se ne prende in consegna uno solo quando uno davanti ha
    /// finito.
    /// </summary>
    public const int MassimoInVolo = 64;

    private const int Ok = 0;
    private const int InCorso = 1;

    private readonly EtherNetIpTarget _target;
    private readonly IClockLike _clock;
    private readonly TempiEtherNetIp _tempi;
    private readonly string? _nonApribile;
    private volatile bool _collegato;
    private bool _disposed;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, Aperto> _aperti = new(StringComparer.OrdinalIgnoreCase);

    public EtherNetIpDriver(EtherNetIpTarget target, IClockLike clock, TempiEtherNetIp? tempi = null)
    {
        _target = target;
        _clock = clock;
        _tempi = tempi ?? TempiEtherNetIp.Predefiniti;

        if (target.Host.IndexOfAny(['&', '=', ':', ' ']) >= 0)
            _nonApribile = $"il gateway «{target.Host}» non si può passare a libplctag (niente «&», «=», spazi o indirizzi IPv6).";
        else if (target.Percorso.IndexOfAny(['&', '=', ' ']) >= 0)
            _nonApribile = $"il percorso «{target.Percorso}» non si può passare a libplctag.";
    }

    #region Stato dei collegamenti

    /// <summary>
    /// Quante richieste sono partite verso il PLC: aperture di tag, letture e scritture.
    /// </summary>
    public long RichiesteInviate { get; private set; }

    /// <summary>
    /// Quante richieste sono di scrittura.
    /// </summary>
    public long ScrittureInviate { get; private set; }

    /// <summary>
    /// Quanti tag libplctag ha creato davvero in questa vita. Se cresce mentre le operazioni sono sempre le
    /// stesse, i tag non si tengono aperti ma si aprono e si chiudono a ogni giro.
    /// </summary>
    public long TagCreati { get; private set; }

    /// <summary>
    /// I canali aperti sul PLC adesso.
    /// </summary>
    public int TagAperti
    {
        get { lock (_aperti) { return _aperti.Count; } }
    }

    public string Protocol => "EtherNetIp";

    public bool IsConnected => _collegato;

    public string Endpoint => _target.Describe();

    public string Attributi(string nome) =>
        $"protocol=ab_eip&gateway={_target.Host}:{_target.Port}" +
        (_target.Percorso.Length > 0 ? $"&path={_target.Percorso}" : string.Empty) +
        $"&plc={(_target.Famiglia == FamigliaLogix.Micro800 ? "micro800" : "controllogix")}" +
        "&elem_count=1&name=" + nome;

    #endregion

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var barare = _nonApribile ?? NativaPlcTag.Problema;
        if (barare is not null)
            throw new EtherNetIpDriverException($"EtherNet/IP verso {Endpoint}: {barare}", recuperabile: false);

        // Si prova solo il gateway: i tag li apre poi libplctag.
        using var tcp = new TcpClient();
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(_tempi.Collegamento);

        try
        {
            await tcp.ConnectAsync(_target.Host, _target.Port, limite.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e)
        {
            _collegato = false;
            var perche = e is OperationCanceledException
                ? $"nessuna risposta entro {_tempi.Collegamento.TotalMilliseconds:0} ms"
                : e.Message;
            throw new EtherNetIpDriverException($"Collegamento a {Endpoint} non riuscito: {perche}.", recuperabile: false);
        }

        _collegato = true;
        return true;
    }

    /// <summary>
    /// Chiude i tag aperti e azzera lo stato.
    /// </summary>
    public void Disconnect()
    {
        _collegato = false;
        var preso = _gate.Wait(TimeSpan.FromSeconds(5));
        try
        {
            ChiudiTutti();
        }
        finally
        {
            if (preso) _gate.Release();
        }
    }

    #region Lettura

    public async Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default)
    {
        var r = await ReadManyAsync([(address, dataType)], ct);
        return r[0];
    }

    public async Task<IReadOnlyList<PlcSample>> ReadManyAsync(IReadOnlyList<(string Address, PlcDataType DataType)> items, CancellationToken ct = default)
    {
        var risultati = new PlcSample[items.Count];
        var ora = _clock.Now;
        var validi = new List<Voce>();

        for (var i = 0; i < items.Count; i++)
        {
            var (indirizzo, tipo) = items[i];
            var errore = Analizza(indirizzo, tipo, out var tag);
            if (errore is not null)
                risultati[i] = PlcSample.Bad(indirizzo, tipo, ora, errore);
            else
                validi.Add(new Voce(i, tag!));
        }

        if (validi.Count > 0)
        {
            var barare = _disposed ? "driver chiuso" : _nonApribile ?? NativaPlcTag.Problema;
            if (barare is not null)
            {
                foreach (var v in validi)
                    Cattivo(v, items, risultati, $"EtherNet/IP verso {Endpoint}: {barare}");
            }
            else
            {
                await _gate.WaitAsync(ct);
                try
                {
                    if (_disposed)
                        foreach (var v in validi)
                            Cattivo(v, items, risultati, "driver chiuso");
                    else
                        await LeggiAsync(validi, items, risultati, ct);
                }
                finally
                {
                    _gate.Release();
                }
            }
        }

        return [.. risultati.Select(r => r!)];
    }

    private static string? Analizza(string address, PlcDataType type, out LogixTag? tag)
    {
        tag = null;
        if (!DriverRegistry.EtherNetIp.SupportedTypes.Contains(type))
            return $"Il tipo {type} non si usa con EtherNet/IP. Ammessi: " +
                   $"{string.Join(", ", DriverRegistry.EtherNetIp.SupportedTypes)}.";
        try { tag = LogixTag.Parse(address, type); }
        catch (PlcAddressException e) { return e.Message; }
        return null;
    }

    private void Cattivo(Voce v, IReadOnlyList<(string Address, PlcDataType DataType)> items,
        PlcSample?[] risultati, string perche) =>
        risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, _clock.Now, perche);

    private async Task LeggiAsync(List<Voce> validi,
        IReadOnlyList<(string Address, PlcDataType DataType)> items, PlcSample?[] risultati, CancellationToken ct)
    {
        var scadenza = Environment.TickCount64 + (long)_tempi.Risposta.TotalMilliseconds;
        var rispostaDelPlc = false;
        var guastoDiTrasporto = false;

        // Un gruppo per nome: le voci che chiedono lo stesso tag ne condividono il canale. Chi ha già un
        // canale aperto lo legge subito; chi no lo apre per primo.
        var daLeggere = new List<(Aperto Aperto, List<Voce> Voci)>();
        var nuovi = new List<(Aperto Tag, List<Voce> Voci)>();
        foreach (var g in validi.GroupBy(v => v.Tag.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            var (nome, voci) = (g.Key, g.ToList());
            Aperto? gia;
            lock (_aperti) _aperti.TryGetValue(nome, out gia);

            if (gia is not null)
                daLeggere.Add((gia, voci));
            else
            {
                var handle = plctag.plc_tag_create(Attributi(nome), 0);
                RichiesteInviate++;

                if (handle < 0)
                {
                    foreach (var v in voci)
                        Cattivo(v, items, risultati, $"libplctag non apre «{nome}»: {Spiega(handle, nome)}");
                    continue;
                }

                TagCreati++;
                var nuovo = new Aperto(nome, handle);
                lock (_aperti) _aperti[nome] = nuovo;
                nuovi.Add((nuovo, voci));
            }
        }

        try
        {
            // La prima metà (l'apertura dei tag nuovi) ha lo stesso tetto di tempo della lettura.
            var inApertura = new List<(Aperto Tag, List<Voce> Voci)>(nuovi);

            while (inApertura.Count > 0)
            {
                for (var i = inApertura.Count - 1; i >= 0; i--)
                {
                    var (t, voci) = inApertura[i];
                    var stato = plctag.plc_tag_status(t.Handle);
                    if (stato == InCorso) continue;
                    inApertura.RemoveAt(i);

                    if (stato == Ok)
                        daLeggere.Add((t, voci));
                    else
                    {
                        Dimentica(t);
                        Strappa(voci, stato);
                    }
                }

                if (inApertura.Count == 0) break;

                if (Environment.TickCount64 >= scadenza || ct.IsCancellationRequested)
                {
                    // Chi non si è aperto in tempo si chiude: al giro dopo si riapre da capo.
                    foreach (var (t, voci) in inApertura)
                    {
                        Dimentica(t);
                        guastoDiTrasporto = true;
                        foreach (var v in voci)
                            Cattivo(v, items, risultati, NessunaRisposta(v.Tag.ToString(), "apertura del tag"));
                    }
                    inApertura.Clear();
                    ct.ThrowIfCancellationRequested();
                    break;
                }
                await Task.Delay(1, CancellationToken.None);
            }

            var inVolo = new List<(Aperto Tag, List<Voce> Voci)>();
            var prossimo = 0;
            while (prossimo < daLeggere.Count || inVolo.Count > 0)
            {
                while (inVolo.Count < MassimoInVolo && prossimo < daLeggere.Count && Environment.TickCount64 < scadenza)
                {
                    var (t, voci) = daLeggere[prossimo++];
                    var attesa = plctag.plc_tag_read(t.Handle, 0);
                    RichiesteInviate++;

                    if (attesa == InCorso)
                        inVolo.Add((t, voci));
                    else if (attesa == Ok)
                    {
                        rispostaDelPlc = true;
                        Completa(t, voci, items, risultati);
                    }
                    else
                    {
                        // Un'operazione rimasta a metà: il canale si chiude e si riapre al giro dopo.
                        if (attesa == (int)STATUS_CODES.PLCTAG_ERR_BUSY)
                            Dimentica(t);

                        Strappa(voci, attesa);
                    }
                }

                for (var i = inVolo.Count - 1; i >= 0; i--)
                {
                    var (t, voci) = inVolo[i];
                    var stato = plctag.plc_tag_status(t.Handle);
                    if (stato == InCorso) continue;

                    inVolo.RemoveAt(i);
                    if (stato == Ok)
                    {
                        rispostaDelPlc = true;
                        Completa(t, voci, items, risultati);
                    }
                    else
                        Strappa(voci, stato);
                }

                if (inVolo.Count == 0 && prossimo >= daLeggere.Count) break;

                if (Environment.TickCount64 >= scadenza || ct.IsCancellationRequested)
                {
                    // Le letture ancora in volo si interrompono.
                    foreach (var (t, voci) in inVolo)
                    {
                        plctag.plc_tag_abort(t.Handle);
                        guastoDiTrasporto = true;
                        foreach (var v in voci)
                            Cattivo(v, items, risultati, NessunaRisposta(v.Tag.ToString(), "lettura"));
                    }
                    inVolo.Clear();

                    while (prossimo < daLeggere.Count)
                        foreach (var v in daLeggere[prossimo++].Voci)
                            Cattivo(v, items, risultati, $"non letto: il giro ha superato {_tempi.Risposta.TotalMilliseconds:0} ms prima di arrivare a questo tag");

                    ct.ThrowIfCancellationRequested();
                    break;
                }
                await Task.Delay(1, CancellationToken.None);
            }
        }
        finally
        {
            // Quello che nessuna via sopra ha toccato resta senza campione: lo si segna come lettura interrotta.
            foreach (var v in validi)
                risultati[v.Indice] ??= PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType,
                    _clock.Now, "lettura interrotta");
        }

        if (rispostaDelPlc) _collegato = true;
        else if (guastoDiTrasporto) _collegato = false;

        void Strappa(List<Voce> voci, int stato)
        {
            if (RispostaDelPlc(stato))
                rispostaDelPlc = true;
            else
                guastoDiTrasporto = true;

            foreach (var v in voci)
                Cattivo(v, items, risultati, Spiega(stato, v.Tag.ToString()));
        }
    }

    /// <summary>
    /// Legge dal tag appena letto il tipo dichiarato dal PLC e i byte, e ne ricava i campioni delle voci.
    /// </summary>
    private void Completa(Aperto t, List<Voce> voci,
        IReadOnlyList<(string Address, PlcDataType DataType)> items, PlcSample?[] risultati)
    {
        var quando = _clock.Now;

        byte[] tipoCip, dati;
        try
        {
            tipoCip = TipoDelTag(t.Handle);
            var dim = plctag.plc_tag_get_size(t.Handle);
            if (dim < 0)
                throw new EtherNetIpDriverException($"dimensione del tag non leggibile ({Nome(dim)})", recuperabile: false);

            if (voci[0].Tag.Bit is { } biddove)
            {
                t.TipoCip = tipoCip;
                t.Dimensione = dim;

                foreach (var v in voci)
                {
                    try
                    {
                        Confronta(items[v.Indice].Address, v.Tag.DataType, biddove, tipoCip);
                        var valore = plctag.plc_tag_get_bit(t.Handle, 0);
                        if (valore < 0)
                            throw new EtherNetIpDriverException($"bit del tag non leggibile ({Nome(valore)})", recuperabile: false);

                        risultati[v.Indice] = PlcSample.Good(items[v.Indice].Address, items[v.Indice].DataType,
                            valore == 1, quando);
                    }
                    catch (EtherNetIpDriverException errore)
                    {
                        risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, quando, errore.Message);
                    }
                }
                return;
            }

            dati = new byte[dim];
            if (dim > 0)
            {
                var stato = plctag.plc_tag_get_raw_bytes(t.Handle, 0, dati, dati.Length);
                if (stato is not 0)
                    throw new EtherNetIpDriverException($"dati del tag non leggibili ({Nome(stato)})", recuperabile: false);
            }

            t.TipoCip = tipoCip;
            t.Dimensione = dim;
        }
        catch (EtherNetIpDriverException e)
        {
            foreach (var v in voci)
                risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, quando, e.Message);
            return;
        }

        foreach (var v in voci)
        {
            try
            {
                risultati[v.Indice] = PlcSample.Good(items[v.Indice].Address, items[v.Indice].DataType,
                    Decodifica(items[v.Indice].Address, v.Tag.DataType, v.Tag.Bit, tipoCip, dati), quando);
            }
            catch (EtherNetIpDriverException e)
            {
                risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, quando, e.Message);
            }
        }
    }

    /// <summary>
    /// Il tipo che il PLC dichiara nella risposta della lettura, come lo conserva libplctag.
    /// </summary>
    private static byte[] TipoDelTag(int handle)
    {
        var lunghezza = plctag.plc_tag_get_int_attribute(handle, "raw_tag_type_bytes.length", -1);
        if (lunghezza <= 0)
            throw new EtherNetIpDriverException("il PLC non ha dichiarato il tipo del tag nella risposta: senza, non si sa come leggere i byte", recuperabile: false);

        var tipo = new byte[lunghezza];
        var stato = plctag.plc_tag_get_byte_array_attribute(handle, "raw_tag_type_bytes", tipo, tipo.Length);
        if (stato < 0)
            throw new EtherNetIpDriverException($"tipo del tag non leggibile ({Nome(stato)})", recuperabile: false);

        return tipo;
    }

    private void Dimentica(Aperto t)
    {
        lock (_aperti)
            if (_aperti.TryGetValue(t.Nome, out var gia) && ReferenceEquals(gia, t))
                _aperti.Remove(t.Nome);

        try { plctag.plc_tag_destroy(t.Handle); }
        catch (Exception) { }
    }

    private void ChiudiTutti()
    {
        List<Aperto> da;
        lock (_aperti)
        {
            da = [.. _aperti.Values];
            _aperti.Clear();
        }

        foreach (var t in da)
        {
            try { plctag.plc_tag_destroy(t.Handle); }
            catch (Exception) { }
        }
    }

    #endregion

    #region Esiti dalla libreria

    /// <summary>
    /// Il nome dello stato, o il suo numero se libplctag non lo nomina.
    /// </summary>
    private static string Nome(int stato) =>
        Enum.IsDefined(typeof(STATUS_CODES), stato) ? ((STATUS_CODES)stato).ToString() :
        stato.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Il PLC ha risposto, anche se con un rifiuto: il canale funziona.
    /// </summary>
    internal static bool RispostaDelPlc(int stato) => (STATUS_CODES)stato switch
    {
        STATUS_CODES.PLCTAG_STATUS_OK or STATUS_CODES.PLCTAG_ERR_BAD_DATA or STATUS_CODES.PLCTAG_ERR_BAD_PARAM
        or STATUS_CODES.PLCTAG_ERR_NOT_ALLOWED or STATUS_CODES.PLCTAG_ERR_NOT_FOUND
        or STATUS_CODES.PLCTAG_ERR_REMOTE_ERR or STATUS_CODES.PLCTAG_ERR_TOO_LARGE
        or STATUS_CODES.PLCTAG_ERR_UNSUPPORTED => true,
        _ => false,
    };

    /// <summary>
    /// Il significato operativo dello stato, non il suo nome in C.
    /// </summary>
    internal static string Spiega(int stato, string tag) => (STATUS_CODES)stato switch
    {
        STATUS_CODES.PLCTAG_ERR_NOT_FOUND or STATUS_CODES.PLCTAG_ERR_BAD_PARAM =>
            $"il PLC non riconosce «{tag}» ({Nome(stato)}): il tag non esiste, il nome è scritto diversamente, " +
            $"l'indice è fuori dall'array, oppure il percorso CIP non porta alla CPU giusta",
        STATUS_CODES.PLCTAG_ERR_NOT_ALLOWED =>
            $"il PLC non permette l'accesso a «{tag}» ({Nome(stato)}): tag protetto o accesso esterno negato",
        STATUS_CODES.PLCTAG_ERR_UNSUPPORTED =>
            $"il PLC non supporta la richiesta per «{tag}» ({Nome(stato)})",
        STATUS_CODES.PLCTAG_ERR_TOO_LARGE =>
            $"«{tag}» è troppo grande per una richiesta ({Nome(stato)})",
        STATUS_CODES.PLCTAG_ERR_REMOTE_ERR or STATUS_CODES.PLCTAG_ERR_BAD_DATA =>
            $"il PLC ha risposto con un errore per «{tag}» ({Nome(stato)})",
        STATUS_CODES.PLCTAG_ERR_TIMEOUT =>
            $"nessuna risposta dal PLC per «{tag}» ({Nome(stato)})",
        STATUS_CODES.PLCTAG_ERR_ABORT =>
            $"richiesta per «{tag}» annullata ({Nome(stato)})",
        STATUS_CODES.PLCTAG_ERR_BUSY =>
            $"«{tag}» aveva un'operazione rimasta a metà ({Nome(stato)}): si riapre al giro dopo",
        _ =>
            $"collegamento con il PLC non riuscito per «{tag}» ({Nome(stato)}): senza campione non si può affermare lo stato attuale",
    };

    private string NessunaRisposta(string tag, string cosa)
    {
        var percorso = _target.Famiglia == FamigliaLogix.Micro800 && _target.Percorso.Length > 0
            ? ". Per un Micro800 collegato direttamente il percorso CIP va lasciato vuoto"
            : string.Empty;
        return $"nessuna risposta da {Endpoint} entro {_tempi.Risposta.TotalMilliseconds:0} ms ({cosa} di «{tag}»): richiesta annullata{percorso}";
    }

    #endregion

    #region Decodifica e codifica, per tipo del PLC e non del tag

    /// <summary>
    /// 0xC2-0xC9: gli interi CIP, da SINT a ULINT.
    /// </summary>
    private static bool Intero(byte c) => c is >= 0xC2 and <= 0xC9;

    /// <summary>
    /// Il tipo dichiarato dal progetto contro quello del PLC: nessuna conversione.
    /// </summary>
    private static void Confronta(string indirizzo, PlcDataType tipo, int? bit, ReadOnlySpan<byte> tipoCip)
    {
        if (tipoCip.Length == 0)
            throw new EtherNetIpDriverException($"{indirizzo}: il PLC non ha dichiarato il tipo del tag.", recuperabile: false);

        var cip = tipoCip[0];

        // Il bit di un intero: la larghezza è quella del contenitore e il bit deve starci dentro.
        if (bit is { } biddove)
        {
            if (!Intero(cip))
                throw new EtherNetIpDriverException($"{indirizzo} indica un bit, ma per il PLC il contenitore è {TipoCip.Descrivi(tipoCip)}: un bit si legge da un intero (SINT, INT, DINT, LINT).", recuperabile: false);

            var larghezza = TipoCip.Larghezza(cip)!.Value * 8;
            if (biddove >= larghezza)
                throw new EtherNetIpDriverException($"{indirizzo}: il bit {biddove} non sta in un {TipoCip.Descrivi(tipoCip)} (bit da 0 a {larghezza - 1}).", recuperabile: false);

            return;
        }

        // Le forme di stringa ammesse: la STRING CIP, la stringa corta del Micro800 e la STRING standard di
        // Logix, che il PLC dichiara come struttura con il suo handle.
        if (tipo == PlcDataType.String)
        {
            if (cip == TipoCip.StringCip || cip == TipoCip.StringCorta)
                return;

            if (cip == TipoCip.Struttura && tipoCip.Length >= 4 && TipoCip.Handle(tipoCip) == TipoCip.HandleStringLogix)
                return;

            throw new EtherNetIpDriverException($"{indirizzo}: il progetto lo dichiara String, per il PLC è {TipoCip.Descrivi(tipoCip)}. Si legge la STRING standard di Logix (82 caratteri) e la stringa del Micro800; una stringa di lunghezza personalizzata è un UDT, e si legge membro per membro (.LEN come DInt).", recuperabile: false);
        }

        var aspettato = TipoCip.Di(tipo);
        if (aspettato != cip)
        {
            var perche = $"{indirizzo}: il progetto lo dichiara {tipo}, per il PLC è {TipoCip.Descrivi(tipoCip)}. Nessuna conversione: ";
            throw new EtherNetIpDriverException(perche + "correggi il tipo del tag nel progetto." +
                    (cip is TipoCip.Byte or TipoCip.Word or TipoCip.DWord or TipoCip.Time
                        ? " BYTE, WORD, DWORD e TIME sono tipi elementari del Micro800 non ancora gestiti da questo driver: la variabile non si legge con nessun tipo del progetto. Su ControlLogix e CompactLogix il codice DWORD (0xD3) è quello degli array di BOOL, anch'essi non gestiti."
                        : "") +
                    (cip == TipoCip.Struttura
                        ? " Di una struttura si legge un membro (Udt.Membro)."
                        : ""), recuperabile: false);
        }
    }

    /// <summary>
    /// I byte di risposta nel tipo di progetto, verificato prima contro il tipo che il PLC ha dichiarato.
    /// </summary>
    /// <param name="tipoCip">Il tipo del tag come lo scrive libplctag nella sua risposta.</param>
    public static object? Decodifica(string indirizzo, PlcDataType tipo, int? bit, ReadOnlySpan<byte> tipoCip, ReadOnlySpan<byte> dati)
    {
        Confronta(indirizzo, tipo, bit, tipoCip);
        var cip = tipoCip[0];

        if (bit is { } b)
        {
            Basta(indirizzo, dati, TipoCip.Larghezza(cip)!.Value);
            return ((dati[b / 8] >> (b % 8)) & 1) == 1;
        }

        if (tipo == PlcDataType.String)
            return Testo(indirizzo, tipoCip, dati);

        Basta(indirizzo, dati, TipoCip.Larghezza(cip)!.Value);
        return tipo switch
        {
            PlcDataType.Bool => dati[0] != 0,
            PlcDataType.SInt => unchecked((sbyte)dati[0]),
            PlcDataType.Byte => dati[0],
            PlcDataType.Int => BinaryPrimitives.ReadInt16LittleEndian(dati),
            PlcDataType.UInt => BinaryPrimitives.ReadUInt16LittleEndian(dati),
            PlcDataType.DInt => BinaryPrimitives.ReadInt32LittleEndian(dati),
            PlcDataType.UDInt => BinaryPrimitives.ReadUInt32LittleEndian(dati),
            PlcDataType.LInt => BinaryPrimitives.ReadInt64LittleEndian(dati),
            PlcDataType.ULInt => BinaryPrimitives.ReadUInt64LittleEndian(dati),
            PlcDataType.Real => BinaryPrimitives.ReadSingleLittleEndian(dati),
            PlcDataType.LReal => BinaryPrimitives.ReadDoubleLittleEndian(dati),
            _ => throw new EtherNetIpDriverException($"{indirizzo}: tipo {tipo} non gestito su EtherNet/IP.", recuperabile: false),
        };
    }

    /// <summary>
    /// La risposta deve avere almeno i byte che servono.
    /// </summary>
    private static void Basta(string indirizzo, ReadOnlySpan<byte> dati, int servono)
    {
        if (dati.Length < servono)
            throw new EtherNetIpDriverException($"{indirizzo}: la risposta ha {dati.Length} byte, ne servono {servono}.", recuperabile: false);
    }

    /// <summary>
    /// I caratteri di una STRING standard di Logix.
    /// </summary>
    public const int CapacitaStringLogix = 82;
    private static string Testo(string indirizzo, ReadOnlySpan<byte> tipoCip, ReadOnlySpan<byte> dati)
    {
        int lunghezza, capacita, da;
        switch (tipoCip[0])
        {
            case TipoCip.StringCip:
                // Lunghezza di due byte davanti ai caratteri.
                Basta(indirizzo, dati, 2);
                lunghezza = BinaryPrimitives.ReadUInt16LittleEndian(dati);
                capacita = dati.Length - 2;
                da = 2;
                break;

            case TipoCip.StringCorta:
                // Lunghezza di un byte davanti ai caratteri.
                Basta(indirizzo, dati, 1);
                lunghezza = dati[0];
                capacita = dati.Length - 1;
                da = 1;
                break;

            default:
                // La STRING standard di Logix: lunghezza di quattro byte, poi i caratteri.
                Basta(indirizzo, dati, 4);
                lunghezza = BinaryPrimitives.ReadInt32LittleEndian(dati);
                capacita = Math.Min(CapacitaStringLogix, dati.Length - 4);
                da = 4;
                break;
        }

        if (lunghezza < 0 || lunghezza > capacita)
            throw new EtherNetIpDriverException($"{indirizzo}: la lunghezza della stringa è {lunghezza}, fuori dalla sua capacità di {capacita} caratteri.", recuperabile: false);

        return Encoding.Latin1.GetString(dati.Slice(da, lunghezza));
    }

    /// <summary>
    /// I byte di un valore da scrivere, verificati contro il tipo del PLC.
    /// </summary>
    /// <param name="tipoCip">Il tipo che il PLC ha dichiarato nell'ultima lettura.</param>
    /// <param name="dimensione">La larghezza del tag dall'ultima lettura.</param>
    /// <exception cref="EtherNetIpDriverException"/>
    public static byte[] Codifica(string indirizzo, PlcDataType tipo, ReadOnlySpan<byte> tipoCip, int dimensione, object? valore)
    {
        Confronta(indirizzo, tipo, null, tipoCip);

        // Si scrive solo la STRING standard di Logix: lunghezza di quattro byte, poi i caratteri.
        if (tipo == PlcDataType.String)
        {
            if (tipoCip[0] != TipoCip.Struttura)
                throw new EtherNetIpDriverException($"{indirizzo}: scrivere una {TipoCip.Descrivi(tipoCip)} non è gestito: la lunghezza del telegramma cambia con il testo, e come la tratta il PLC non è stato provato. Si scrive la STRING standard di Logix.", recuperabile: false);

            var testo = valore as string;
            if (testo is null)
                throw new EtherNetIpDriverException($"{indirizzo}: per una String serve un testo, non «{valore}».", recuperabile: false);

            var capacita = Math.Min(CapacitaStringLogix, dimensione - 4);
            if (capacita < 0)
                throw new EtherNetIpDriverException($"{indirizzo}: il tag è di {dimensione} byte, troppo pochi per una STRING.", recuperabile: false);

            if (testo.Length > capacita)
                throw new EtherNetIpDriverException($"{indirizzo}: il testo è di {testo.Length} caratteri, la STRING ne tiene {capacita}. Non si tronca.", recuperabile: false);

            if (testo.Any(c => c > 0xFF))
                throw new EtherNetIpDriverException($"{indirizzo}: il testo ha caratteri che una STRING Logix non rappresenta (un byte per carattere).", recuperabile: false);

            var s = new byte[dimensione];
            BinaryPrimitives.WriteInt32LittleEndian(s, testo.Length);
            Encoding.Latin1.GetBytes(testo.AsSpan(), s.AsSpan(4));
            return s;
        }

        var a = TipoCip.Larghezza(tipoCip[0])!.Value;

        if (dimensione != a)
            throw new EtherNetIpDriverException($"{indirizzo}: il tag letto è di {dimensione} byte e un {TipoCip.Descrivi(tipoCip)} ne occupa {a}: non si scrive.", recuperabile: false);

        var b = new byte[a];
        switch (tipo)
        {
            case PlcDataType.Bool:
                b[0] = Booleano(valore, indirizzo) ? (byte)1 : (byte)0;
                break;
            case PlcDataType.SInt:
                b[0] = (byte)Intero(valore, indirizzo, tipo, d => (sbyte)d);
                break;
            case PlcDataType.Byte:
                b[0] = Intero(valore, indirizzo, tipo, d => (byte)d);
                break;
            case PlcDataType.Int:
                BinaryPrimitives.WriteInt16LittleEndian(b, Intero(valore, indirizzo, tipo, d => (short)d));
                break;
            case PlcDataType.UInt:
                BinaryPrimitives.WriteUInt16LittleEndian(b, Intero(valore, indirizzo, tipo, d => (ushort)d));
                break;
            case PlcDataType.DInt:
                BinaryPrimitives.WriteInt32LittleEndian(b, Intero(valore, indirizzo, tipo, d => (int)d));
                break;
            case PlcDataType.UDInt:
                BinaryPrimitives.WriteUInt32LittleEndian(b, Intero(valore, indirizzo, tipo, d => (uint)d));
                break;
            case PlcDataType.LInt:
                BinaryPrimitives.WriteInt64LittleEndian(b, Intero(valore, indirizzo, tipo, d => (long)d));
                break;
            case PlcDataType.ULInt:
                BinaryPrimitives.WriteUInt64LittleEndian(b, Intero(valore, indirizzo, tipo, d => (ulong)d));
                break;
            case PlcDataType.Real:
                // Il REAL è single: un numero fuori campo diventerebbe infinito in silenzio.
                var vReale = Reale(valore, indirizzo, tipo);
                if (Math.Abs(vReale) > float.MaxValue)
                    throw new EtherNetIpDriverException($"Valore «{valore}» fuori dal campo di un Real per {indirizzo}.", recuperabile: false);
                BinaryPrimitives.WriteSingleLittleEndian(b, (float)vReale);
                break;
            case PlcDataType.LReal:
                BinaryPrimitives.WriteDoubleLittleEndian(b, Reale(valore, indirizzo, tipo));
                break;
            default:
                throw new EtherNetIpDriverException($"{indirizzo}: tipo {tipo} non gestito su EtherNet/IP.", recuperabile: false);
        }
        return b;
    }

    /// <summary>Booleano, numero intero 0/1 o testo.</summary>
    private static bool Booleano(object? valore, string indirizzo)
    {
        switch (valore)
        {
            case bool b:
                return b;
            // I soli numeri validi sono 0 e 1. Un 2 è un errore, non una scrittura ambigua
            case sbyte or byte or short or ushort or int or uint or long or ulong
                when Convert.ToDecimal(valore, CultureInfo.InvariantCulture) is 0m or 1m:
                return Convert.ToDecimal(valore, CultureInfo.InvariantCulture) == 1m;
            case string t when t.Trim().ToLowerInvariant() is "true" or "1" or "vero":
                return true;
            case string t when t.Trim().ToLowerInvariant() is "false" or "0" or "falso":
                return false;
            default:
                throw new EtherNetIpDriverException($"Valore «{valore}» non è un Bool per {indirizzo}: ammessi true/false o 1/0.", recuperabile: false);
        }
    }

    // Un intero si accetta solo se è davvero intero e sta nel campo del tipo: nessun arrotondamento.
    private static T Intero<T>(object? valore, string indirizzo, PlcDataType tipo, Func<decimal, T> converti)
    {
        if (valore is bool)
            throw new EtherNetIpDriverException($"Valore «{valore}» è un Bool, non un {tipo}, per {indirizzo}.", recuperabile: false);

        decimal d;
        try
        {
            d = valore is string t
                ? decimal.Parse(t.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture)
                : Convert.ToDecimal(valore, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new EtherNetIpDriverException($"Valore «{valore}» non convertibile in {tipo} per {indirizzo}: {e.Message}", recuperabile: false);
        }

        if (decimal.Truncate(d) != d)
            throw new EtherNetIpDriverException($"Valore «{valore}» non è intero: {tipo} per {indirizzo} non si arrotonda da solo.", recuperabile: false);

        try
        {
            return converti(d);
        }
        catch (OverflowException)
        {
            throw new EtherNetIpDriverException($"Valore «{valore}» fuori dal campo di un {tipo} per {indirizzo}.", recuperabile: false);
        }
    }

    /// <summary>Le stesse verifiche del numero intero, per un numero reale finito.</summary>
    private static double Reale(object? valore, string indirizzo, PlcDataType tipo)
    {
        if (valore is bool)
            throw new EtherNetIpDriverException($"Valore «{valore}» è un Bool, non un {tipo}, per {indirizzo}.", recuperabile: false);

        double d;
        try
        {
            d = valore is string t
                ? double.Parse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)
                : Convert.ToDouble(valore, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new EtherNetIpDriverException($"Valore «{valore}» non convertibile in {tipo} per {indirizzo}: {e.Message}", recuperabile: false);
        }

        if (!double.IsFinite(d))
            throw new EtherNetIpDriverException($"Valore «{valore}» non è un numero finito: non si scrive in {indirizzo}.", recuperabile: false);

        return d;
    }

    #endregion

    /// <summary>
    /// Perché la scrittura di un bit dentro un intero si rifiuta.
    /// </summary>
    public static string PercheNonSiScriveUnBit(string address) =>
        $"{address} è un bit dentro un intero: libplctag lo scriverebbe con il servizio CIP Read-Modify-Write, che il simulatore delle prove non ha, e su un PLC vero non è stato provato. Non si scrive: per un comando usa un tag BOOL.";
    public async Task<bool> WriteAsync(string address, PlcDataType dataType, object? value, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var errore = Analizza(address, dataType, out var tag);
        if (errore is not null)
            throw new EtherNetIpDriverException(errore, recuperabile: false);

        if (tag!.Bit is not null)
            throw new EtherNetIpDriverException(PercheNonSiScriveUnBit(address), recuperabile: false);

        var barare = _nonApribile ?? NativaPlcTag.Problema;
        if (barare is not null)
            throw new EtherNetIpDriverException($"EtherNet/IP verso {Endpoint}: {barare} La scrittura non parte.", recuperabile: false);

        if (!_collegato)
            throw new EtherNetIpDriverException($"Non collegato a {Endpoint}: la scrittura non parte.", recuperabile: false);

        await _gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (!_collegato)
                throw new EtherNetIpDriverException($"Non collegato a {Endpoint}: la scrittura non parte.", recuperabile: false);

            // Si scrive sul canale già aperto da una lettura, che ha fissato il tipo dichiarato dal PLC.
            Aperto? ta;
            lock (_aperti)
                _aperti.TryGetValue(tag.ToString(), out ta);

            var cip = ta?.TipoCip;
            if (cip is null)
                throw new EtherNetIpDriverException(
                    $"{address} non è ancora stato letto da questo collegamento: il tipo che il PLC dichiara non è verificato, e senza non si sa che cosa si scriverebbe. La scrittura non parte.", recuperabile: false);

            var bytes = Codifica(address, dataType, cip, ta!.Dimensione, value);

            var dim = plctag.plc_tag_set_raw_bytes(ta.Handle, 0, bytes, bytes.Length);
            if (dim is not 0)
            {
                Dimentica(ta);
                throw new EtherNetIpDriverException($"Scrittura di {address} non partita: preparazione del buffer fallita ({Nome(dim)}).", recuperabile: false);
            }

            RichiesteInviate++;
            ScrittureInviate++;
            var stato = plctag.plc_tag_write(ta.Handle, 0);
            var scadenza = Environment.TickCount64 + (long)_tempi.Risposta.TotalMilliseconds;

            while (stato == InCorso)
            {
                if (Environment.TickCount64 >= scadenza || ct.IsCancellationRequested)
                {
                    // L'esito resta ignoto: si interrompe e si chiude il canale, senza ripetere.
                    plctag.plc_tag_abort(ta.Handle);
                    Dimentica(ta);
                    if (ct.IsCancellationRequested)
                        throw new OperationCanceledException($"Scrittura di {address} annullata mentre era in corso: esito ignoto, non è stata ripetuta.", ct);

                    throw new EtherNetIpDriverException($"Scrittura di {address}, esito ignoto: nessuna risposta da {Endpoint} entro {_tempi.Risposta.TotalMilliseconds:0} ms. Non è stata ripetuta: verifica sull'impianto.", recuperabile: true);
                }
                await Task.Delay(1, CancellationToken.None);
                stato = plctag.plc_tag_status(ta.Handle);
            }

            if (stato == Ok)
                return true;

            Dimentica(ta);
            if (RispostaDelPlc(stato))
                throw new EtherNetIpDriverException($"Il PLC ha rifiutato la scrittura di {address}: {Spiega(stato, tag.ToString())}. Non è stata ripetuta.", recuperabile: false);

            throw new EtherNetIpDriverException($"Scrittura di {address}, esito ignoto: {Spiega(stato, tag.ToString())}. Non è stata ripetuta: verifica sull'impianto.", recuperabile: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _collegato = false;

        var preso = _gate.Wait(TimeSpan.FromSeconds(5));
        try
        {
            ChiudiTutti();
        }
        finally
        {
            if (preso) _gate.Release();
        }
    }

    #region Il collegamento aperto su un PLC

    private sealed class Aperto(string nome, int handle)
    {
        public string Nome { get; } = nome;
        public int Handle { get; } = handle;

        /// <summary>
        /// Il tipo che il PLC ha dichiarato, dall'ultima lettura conclusa. Finché manca non si può scrivere.
        /// </summary>
        public byte[]? TipoCip { get; set; }

        /// <summary>La larghezza del tag, dall'ultima lettura conclusa.</summary>
        public int Dimensione { get; set; }
    }

    private sealed record Voce(int Indice, LogixTag Tag);

    /// <summary>
    /// I codici di tipo CIP che il PLC dichiara.
    /// </summary>
    public static class TipoCip
    {
        public const byte Bool = 0xC1;
        public const byte SInt = 0xC2;
        public const byte Int = 0xC3;
        public const byte DInt = 0xC4;
        public const byte LInt = 0xC5;
        public const byte USInt = 0xC6;
        public const byte UInt = 0xC7;
        public const byte UDInt = 0xC8;
        public const byte ULInt = 0xC9;
        public const byte Real = 0xCA;
        public const byte LReal = 0xCB;
        public const byte StringCip = 0xD0;
        public const byte ArrayDiBool = 0xD3;
        public const byte StringCorta = 0xDA;
        public const byte Struttura = 0xA0;
        public const byte Byte = 0xD1;
        public const byte Word = 0xD2;
        public const byte DWord = 0xD3;
        public const byte Time = 0xDB;
        public const ushort HandleStringLogix = 0x0FCE;

        /// <summary>Il codice atteso per un tipo di progetto, o null se non ne ha uno.</summary>
        public static byte? Di(PlcDataType t) => t switch
        {
            PlcDataType.Bool => Bool,
            PlcDataType.SInt => SInt,
            PlcDataType.Byte => USInt,
            PlcDataType.Int => Int,
            PlcDataType.UInt => UInt,
            PlcDataType.DInt => DInt,
            PlcDataType.UDInt => UDInt,
            PlcDataType.LInt => LInt,
            PlcDataType.ULInt => ULInt,
            PlcDataType.Real => Real,
            PlcDataType.LReal => LReal,
            _ => null,
        };

        /// <summary>I byte occupati da un tipo elementare, o null se non è elementare.</summary>
        public static int? Larghezza(byte codice) => codice switch
        {
            Bool or SInt or USInt => 1,
            Int or UInt => 2,
            DInt or UDInt or Real or DWord => 4,
            LInt or ULInt or LReal => 8,
            _ => null,
        };

        /// <summary>Il tipo in chiaro, con i suoi byte.</summary>
        public static string Descrivi(ReadOnlySpan<byte> tipo)
        {
            if (tipo.Length == 0)
                return "tipo non dichiarato";

            var nome = tipo[0] switch
            {
                Bool => "BOOL",
                SInt => "SINT",
                Int => "INT",
                DInt => "DINT",
                LInt => "LINT",
                USInt => "USINT",
                UInt => "UINT",
                UDInt => "UDINT",
                ULInt => "ULINT",
                Real => "REAL",
                LReal => "LREAL",
                StringCip => "STRING CIP",
                StringCorta => "SHORT_STRING",
                Byte => "BYTE",
                Word => "WORD",
                DWord => "DWORD",
                Time => "TIME",
                Struttura when tipo.Length >= 4 && Handle(tipo) == HandleStringLogix => "STRING di Logix",
                Struttura when tipo.Length >= 4 => $"struttura (UDT) con handle 0x{Handle(tipo):X4}",
                _ => "tipo sconosciuto",
            };

            return nome + " (0x" + Convert.ToHexString(tipo) + ")";
        }

        /// <summary>L'handle di una struttura, nei byte 2 e 3 del tipo.</summary>
        internal static ushort Handle(ReadOnlySpan<byte> tipo) =>
            BinaryPrimitives.ReadUInt16LittleEndian(tipo.Slice(2, 2));
    }

    #endregion
}
