/*
 * Reads and writes single controller tags through libplctag, and keeps each opened tag handle in a
 * dictionary keyed by its text so later cycles reuse it. A batch read first validates every
 * address and groups identical tags. It then opens the missing tags and polls up to 64 reads at
 * once, filling exactly one sample per input position. A write first reads the tag, then checks
 * the project type against the CIP type code the controller returned, builds the new buffer from
 * the bytes just read, writes it and reads it back. All library work runs under one single-entry
 * semaphore, and the connection flag follows whether the controller answered at all.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using libplctag.NativeImport;
using Zalvoro.V2.Core;
using static libplctag.NativeImport.plctag;
using static Zalvoro.V2.Drivers.EtherNetIpDriver.TipoCip;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Driver EtherNet/IP (CIP) per controllori Allen-Bradley (CompactLogix, ControlLogix e Micro820,
/// Micro850, Micro870), con <b>libplctag</b> e accesso per tag.
/// <para>Ogni tag resta aperto tra un giro e l'altro, e l'attesa della risposta non tiene mai
/// occupato il pool .<b>NET</b>. Il tipo è quello che il PLC dichiara nella risposta. Se la
/// libreria nativa manca il driver resta inerte e ogni esito ne riporta il motivo.</para>
/// <para>
/// Un tag che il PLC non riconosce fa fallire la lettura e la scrittura. Il tipo del progetto è
/// confrontato con quello che il PLC dichiara nella risposta, e se non coincidono la variabile si
/// rifiuta. Di un udt si dichiara il membro, con un punto: <c>Udt_1.Spazio</c> come <c>DInt</c> e
/// <c>Udt_1.NomeProgramma</c> come <c>String</c>.
/// </para>
/// </summary>
public sealed partial class EtherNetIpDriver : IPlcController, IPlcReader, IDisposable
{
    /// <summary>Richieste CIP tenute in volo insieme: più di così farebbe solo violenza alla PLC lenta.</summary>
    public const int MassimoInVolo = 64;

    /// <summary>Capacità di una <c>STRING</c> standard di Logix: <c>LEN</c> dichiara quanti caratteri contano.</summary>
    public const int CapacitaStringLogix = 82;

    /// <summary>
    /// libplctag reports outcomes as ints, so handles and statuses are compared with these; a value
    /// below Ok is an error code, PENDING means the request is still running.
    /// </summary>
    private const int Ok = (int)STATUS_CODES.PLCTAG_STATUS_OK;
    private const int InCorso = (int)STATUS_CODES.PLCTAG_STATUS_PENDING;

    private readonly EtherNetIpTarget _target;
    private readonly IClockLike _clock;
    private readonly TempiEtherNetIp _tempi;
    /// <summary>
    /// Serializes batch reads, writes, Disconnect and Dispose so no handle is polled by two
    /// operations at once; the dictionary also has its own lock because TagAperti reads it without
    /// the gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Tag aperti e ancora vivi nella libreria, indicizzati per il loro testo. Sotto il gate.
    private readonly Dictionary<string, Aperto> _aperti = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only by the constructor; while non-null, ConnectAsync throws and reads and writes fail
    /// every item with this text without calling the library.
    /// </summary>
    private readonly string? _nonApribile;

    /// <summary>
    /// Volatile because IsConnected and the CPU-state methods read it outside the gate while reads,
    /// writes, connect, disconnect and dispose update it.
    /// </summary>
    private volatile bool _collegato;
    private bool _disposed;

    /// <summary>
    /// <paramref name="clock"/> non è corredato da un valore predefinito <see langword="default"/>: un istante
    /// letto dal sistema nel punto sbagliato del codice produce una data di presa sbagliata senza alcun
    /// errore, e nell'automazione di una centrale del calcestruzzo è un campione perso senza traccia.
    /// Chi compone il programma deve passare l'<see cref="IClockLike"/> del giro; i test passano il proprio.
    /// </summary>
    public EtherNetIpDriver(EtherNetIpTarget target, IClockLike clock, TempiEtherNetIp? tempi = null)
    {
        _target = target;
        _clock = clock;
        // Both the TCP connect limit and the per-request response limit come from this object;
        // with null the shared defaults apply.
        _tempi = tempi ?? TempiEtherNetIp.Predefiniti;

        // libplctag scompone gli attributi dove incontra «=» e «&»: un valore del genere chiederebbe
        // una connessione verso un host diverso da quello dell'impianto. Non parte alcun tag per un
        // indirizzo che non si può comporre.
        if (target.Host.IndexOfAny(['&', '=', ':', ' ']) >= 0)
            _nonApribile = $"il gateway «{target.Host}» non si può passare a libplctag (niente «&», «=», spazi o indirizzi IPv6).";
        else if (target.Percorso.IndexOfAny(['&', '=', ' ']) >= 0)
            _nonApribile = $"il percorso «{target.Percorso}» non si può passare a libplctag.";
    }

    /// <summary>Tag aperti nella libreria: esposto per il cruscotto e per i test.</summary>
    public int TagAperti
    {
        // Locks the dictionary, not the gate, so a dashboard can read the count while a read cycle
        // is running.
        get { lock (_aperti) return _aperti.Count; }
    }

    /// <summary>Richieste CIP fatte finora: aperture incluse. Serve al cruscotto e ai test, che misurano il carico inviato al PLC.</summary>
    public long RichiesteInviate { get; private set; }

    /// <summary>Tag creati nella libreria.</summary>
    public long TagCreati { get; private set; }

    public string Protocol => "EtherNetIp";
    /// <summary>
    /// Last known state only: it changes on connect, disconnect, dispose and on the outcome of each
    /// read or write, never by a background check.
    /// </summary>
    public bool IsConnected => _collegato;
    public string Endpoint => _target.Describe();

    /// <summary>
    /// <c>protocol=ab_eip&amp;gateway=host:44818[&amp;path=1,0]&amp;plc=…&amp;elem_count=1&amp;name=tag</c>.
    /// Il PLC si dichiara con <c>plc</c>, che per il Micro800 vale <c>micro800</c>. Gli
    /// altri attributi sono tenuti al valore predefinito.
    /// </summary>
    public string Attributi(string nome) =>
        $"protocol=ab_eip&gateway={_target.Host}:{_target.Port}" +
        (_target.Percorso.Length > 0 ? $"&path={_target.Percorso}" : "") +
        $"&plc={(_target.Famiglia == FamigliaLogix.Micro800 ? "micro800" : "controllogix")}&elem_count=1&name={nome}";

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if ((_nonApribile ?? NativaPlcTag.Problema) is { } p) throw new EtherNetIpDriverException($"EtherNet/IP verso {Endpoint}: {p}");

        // A plain TCP connect only proves that host:port accepts connections; the socket is closed
        // on return, and tags later open their own connections through libplctag.
        using var tcp = new TcpClient();
        // Linked source so either the caller's token or the Collegamento limit ends the attempt;
        // with Collegamento at 3 s the wait stops after 3 s even if the caller never cancels.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(_tempi.Collegamento);
        try
        {
            await tcp.ConnectAsync(_target.Host, _target.Port, limite.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates as OperationCanceledException; a
            // cancellation caused by the time limit falls through to the next handler and is
            // reported as no answer within the limit.
            throw;
        }
        catch (Exception e)
        {
            // Any other failure, such as a refused connection or an unknown host, marks the link
            // down and is rethrown as the driver's own exception type.
            _collegato = false;
            throw new EtherNetIpDriverException(
                $"Collegamento a {Endpoint} non riuscito: {(e is OperationCanceledException ? $"nessuna risposta entro {_tempi.Collegamento.TotalMilliseconds:0} ms" : e.Message)}.");
        }

        _collegato = true;
        return true;
    }

    public void Disconnect()
    {
        // Cleared before waiting so IsConnected turns false at once, even while a read cycle still
        // holds the gate.
        _collegato = false;
        // Waits at most five seconds for the running operation; the tags are closed only if the
        // gate was obtained, so handles still in use stay open, and it is released only if taken.
        var preso = _gate.Wait(TimeSpan.FromSeconds(5));
        try { if (preso) ChiudiTutti(); }
        finally { if (preso) _gate.Release(); }
    }

    /// <summary>Un tag in errore sulla rete non tocca gli altri: ogni esito è indipendente. Lo stesso tag ripetuto si legge una volta sola e il risultato è identico.</summary>
    public async Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default) =>
        (await ReadManyAsync([(address, dataType)], ct))[0];

    public async Task<IReadOnlyList<PlcSample>> ReadManyAsync(IReadOnlyList<(string Address, PlcDataType DataType)> items, CancellationToken ct = default)
    {
        // One slot per input position; every slot ends filled, either with a good sample or with a
        // bad one for an invalid address, a closed driver, a failure or an interruption.
        var risultati = new PlcSample[items.Count];
        // This timestamp only stamps validation errors; samples produced later take their own time
        // from the clock.
        var ora = _clock.Now;

        var validi = new List<Voce>();
        for (var i = 0; i < items.Count; i++)
        {
            // A bad type or unparsable address fails only that item; the remaining items still go
            // to the controller.
            var errore = Analizza(items[i].Address, items[i].DataType, out var tag);
            if (errore is not null) risultati[i] = PlcSample.Bad(items[i].Address, items[i].DataType, ora, errore);
            else validi.Add(new Voce(i, tag!));
        }

        if (validi.Count > 0)
        {
            // Checked before waiting on the gate so a closed or unusable driver answers
            // immediately instead of queueing behind a running cycle.
            var guasto = _disposed ? "driver chiuso" : _nonApribile ?? NativaPlcTag.Problema;
            if (guasto is not null)
            {
                foreach (var v in validi) Cattivo(v, items, risultati, $"EtherNet/IP verso {Endpoint}: {guasto}");
            }
            else
            {
                await _gate.WaitAsync(ct);
                try
                {
                    // Checked again inside the gate because Dispose may have run while this call
                    // was waiting.
                    if (_disposed) { foreach (var v in validi) Cattivo(v, items, risultati, "driver chiuso"); }
                    else await LeggiAsync(validi, items, risultati, ct);
                }
                finally { _gate.Release(); }
            }
        }
        // Returns a copy, so the caller's list is independent of the working array.
        return [.. risultati];
    }

    /// <summary>
    /// Returns null with the parsed tag on success, otherwise the error text; the type check runs
    /// first, so an unsupported type is reported even when the address itself would parse.
    /// </summary>
    private static string? Analizza(string address, PlcDataType type, out LogixTag? tag)
    {
        tag = null;
        if (!DriverRegistry.EtherNetIp.SupportedTypes.Contains(type))
            return $"Il tipo {type} non si usa con EtherNet/IP. Ammessi: {string.Join(", ", DriverRegistry.EtherNetIp.SupportedTypes)}.";
        try { tag = LogixTag.Parse(address, type); return null; }
        catch (PlcAddressException e) { return e.Message; }
    }

    /// <summary>
    /// Stamps each failure with the current clock time, not the time the batch started.
    /// </summary>
    private void Cattivo(Voce v, IReadOnlyList<(string Address, PlcDataType DataType)> items, PlcSample[] risultati, string perche) =>
        risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, _clock.Now, perche);

    /// <summary>
    /// Ogni giro apre i tag che non ci sono e li legge tutti.
    /// </summary>
    private async Task LeggiAsync(List<Voce> validi, IReadOnlyList<(string Address, PlcDataType DataType)> items, PlcSample[] risultati, CancellationToken ct)
    {
        // These two flags collect the outcome of the whole cycle and decide the connection flag at
        // the end: any controller answer wins over any transport failure.
        var risposteDelPlc = false;
        var guastoDiTrasporto = false;
        // One deadline shared by all openings of this cycle; with Risposta at 2000 ms, a tag not
        // open 2000 ms after the cycle started fails as unanswered.
        var scadenza = Environment.TickCount64 + (long)_tempi.Risposta.TotalMilliseconds;

        var daLeggere = new List<(Aperto Tag, List<Voce> Voci)>();
        var inApertura = new List<(Aperto Tag, List<Voce> Voci)>();

        // Le voci sullo stesso tag si leggono con una sola richiesta.
        foreach (var gruppo in validi.GroupBy(v => v.Tag.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            // The key is LogixTag.ToString(), compared without case, so "Foo" and "foo" share one
            // handle and one request while each Voce keeps its own index and gets its own sample.
            var nome = gruppo.Key;
            var voci = gruppo.ToList();

            Aperto? t;
            // A tag left open by an earlier cycle or write is read directly, with no creation
            // request.
            lock (_aperti) _aperti.TryGetValue(nome, out t);
            if (t is not null) { daLeggere.Add((t, voci)); continue; }

            // Timeout 0 makes creation return at once; the open is then completed by polling the
            // status below. The request counter grows even when creation is refused.
            var handle = plc_tag_create(Attributi(nome), 0);
            RichiesteInviate++;
            // A value below Ok is an error code rather than a handle, and only the items of this
            // group fail.
            if (handle < Ok)
            {
                foreach (var v in voci) Cattivo(v, items, risultati, $"libplctag non apre «{nome}»: {Spiega(handle, nome)}");
                continue;
            }
            TagCreati++;

            t = new Aperto(nome, handle);
            // Registered before the open completes; Dimentica removes it again if the open fails
            // or times out, so no failed handle survives into the next cycle.
            lock (_aperti) _aperti[nome] = t;
            inApertura.Add((t, voci));
        }

        try
        {
            // Si attende che la libreria finisca di aprire i tag nuovi: quelli che non si aprono si chiudono.
            while (inApertura.Count > 0)
            {
                // Walks backwards so RemoveAt does not shift the entries still to be visited.
                for (var i = inApertura.Count - 1; i >= 0; i--)
                {
                    var (t, voci) = inApertura[i];
                    var stato = plc_tag_status(t.Handle);
                    if (stato == InCorso) continue;

                    inApertura.RemoveAt(i);
                    // Ok means the open finished and the tag joins the read list; any other final
                    // status destroys the handle, so the next cycle creates it afresh.
                    if (stato == Ok) daLeggere.Add((t, voci));
                    else { Dimentica(t); Fallito(voci, stato); }
                }
                if (inApertura.Count == 0) break;

                // On deadline or cancellation every still-pending open is destroyed and its items
                // are marked unanswered; this counts as a transport failure.
                if (Environment.TickCount64 >= scadenza || ct.IsCancellationRequested)
                {
                    foreach (var (t, voci) in inApertura)
                    {
                        Dimentica(t);
                        guastoDiTrasporto = true;
                        foreach (var v in voci) Cattivo(v, items, risultati, NessunaRisposta(v.Tag.ToString(), "apertura del tag"));
                    }
                    inApertura.Clear();
                    // Cancellation rethrows after marking; on a plain timeout the loop exits and
                    // the tags that did open are still read.
                    ct.ThrowIfCancellationRequested();
                    break;
                }
                // Yields for about a millisecond between polls rather than blocking a pool thread.
                await Task.Delay(1);
            }

            // Each read gets its own deadline measured from the moment it starts, unlike the
            // openings, which share the cycle deadline.
            var attesaMs = (long)_tempi.Risposta.TotalMilliseconds;
            var inVolo = new List<(Aperto Tag, List<Voce> Voci, long Scadenza)>();
            var prossimo = 0;
            var scadutoInLettura = false;

            while (prossimo < daLeggere.Count || inVolo.Count > 0)
            {
                // Al massimo MassimoInVolo letture insieme; dopo una scadenza non ne parte nessuna.
                while (inVolo.Count < MassimoInVolo && prossimo < daLeggere.Count && !scadutoInLettura)
                {
                    // Reads start in list order; with 100 tags, the first 64 start, and each
                    // completion frees a slot for the next one on the following pass.
                    var (t, voci) = daLeggere[prossimo++];
                    // Timeout 0 starts the read and returns; Ok means the data is already there
                    // and is decoded at once.
                    var rc = plc_tag_read(t.Handle, 0);
                    RichiesteInviate++;
                    // A BUSY return destroys the handle so the next cycle reopens the tag, while
                    // other error codes keep the handle open.
                    if (rc == InCorso) inVolo.Add((t, voci, Environment.TickCount64 + attesaMs));
                    else if (rc == Ok) { risposteDelPlc = true; Completa(t, voci, items, risultati); }
                    else { if (rc == (int)STATUS_CODES.PLCTAG_ERR_BUSY) Dimentica(t); Fallito(voci, rc); }
                }

                // One clock reading per pass, compared with every in-flight deadline.
                var adesso = Environment.TickCount64;
                for (var i = inVolo.Count - 1; i >= 0; i--)
                {
                    var (t, voci, limite) = inVolo[i];
                    var stato = plc_tag_status(t.Handle);

                    if (stato == InCorso)
                    {
                        // Under cancellation the item is left for the cancellation block below,
                        // which aborts all in-flight reads together.
                        if (adesso < limite || ct.IsCancellationRequested) continue;

                        // Il PLC non risponde: la richiesta si annulla e le letture rimaste non partono.
                        inVolo.RemoveAt(i);
                        // Aborts the request but keeps the handle registered, so the next cycle
                        // reuses it.
                        plc_tag_abort(t.Handle);

                        guastoDiTrasporto = true;
                        // After the first read that times out, no further read starts, so the rest
                        // are not each held for another full timeout.
                        scadutoInLettura = true;
                        foreach (var v in voci) Cattivo(v, items, risultati, NessunaRisposta(v.Tag.ToString(), "lettura"));
                        continue;
                    }

                    inVolo.RemoveAt(i);
                    // Any final status other than Ok fails the group, and Fallito decides whether
                    // it was a controller answer or a transport failure.
                    if (stato == Ok) { risposteDelPlc = true; Completa(t, voci, items, risultati); }
                    else Fallito(voci, stato);
                }

                // Letture non ancora partite quando il limite è scaduto: restano in errore.
                if (scadutoInLettura && prossimo < daLeggere.Count)
                {
                    // With 100 reads queued and the timeout hit after 70 had started, the
                    // remaining 30 get this message without any request sent.
                    while (prossimo < daLeggere.Count)
                        foreach (var v in daLeggere[prossimo++].Voci)
                            Cattivo(v, items, risultati, $"non letto: il giro ha superato {_tempi.Risposta.TotalMilliseconds:0} ms su un tag precedente");
                }

                // The cycle ends only when nothing is queued or in flight.
                if (inVolo.Count == 0 && prossimo >= daLeggere.Count) break;

                if (ct.IsCancellationRequested)
                {
                    foreach (var (t, voci, _) in inVolo)
                    {
                        // On cancellation every in-flight read is aborted and its items marked
                        // before the exception propagates.
                        plc_tag_abort(t.Handle);
                        guastoDiTrasporto = true;
                        foreach (var v in voci) Cattivo(v, items, risultati, NessunaRisposta(v.Tag.ToString(), "lettura"));
                    }
                    inVolo.Clear();
                    ct.ThrowIfCancellationRequested();
                    break;
                }
                await Task.Delay(1);
            }
        }
        finally
        {
            // ??= only fills slots still empty, so results already written survive, and an
            // exception or cancellation never leaves a null sample.
            foreach (var v in validi)
                risultati[v.Indice] ??= PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, _clock.Now, "lettura interrotta");
        }

        // Una risposta qualsiasi del PLC vale come collegamento; solo un guasto di trasporto senza
        // risposte lo dichiara perso.
        if (risposteDelPlc) _collegato = true;
        else if (guastoDiTrasporto) _collegato = false;

        // Local function sharing the cycle's flags: a controller rejection such as NOT_FOUND
        // counts as an answer, so a misspelled tag does not mark the link as lost.
        void Fallito(List<Voce> voci, int stato)
        {
            if (RispostaDelPlc(stato)) risposteDelPlc = true;
            else guastoDiTrasporto = true;
            foreach (var v in voci) Cattivo(v, items, risultati, Spiega(stato, v.Tag.ToString()));
        }
    }

    /// <summary>Decodifica i dati appena letti per ogni voce del tag.</summary>
    private void Completa(Aperto t, List<Voce> voci, IReadOnlyList<(string Address, PlcDataType DataType)> items, PlcSample[] risultati)
    {
        // One timestamp for every item decoded from this response.
        var ora = _clock.Now;
        byte[] tipo, dati;
        try
        {
            // Type bytes and size come from the response; if either is missing, the catch below
            // fails every item of the group with the same message.
            tipo = TipoDelTag(t.Handle);
            var capacita = plc_tag_get_size(t.Handle);
            if (capacita < 0) throw new EtherNetIpDriverException($"dimensione del tag non leggibile ({Nome(capacita)})");
            t.TipoCip = tipo;
            t.Dimensione = capacita;

            // All items of a group share the same tag text, so the first item's bit decides
            // whether the whole group addresses a bit.
            if (voci[0].Tag.Bit is int bit)
            {
                foreach (var v in voci)
                {
                    try
                    {
                        // Checked per item because items on the same tag may declare different
                        // project types; only the failing item becomes bad.
                        Confronta(items[v.Indice].Address, v.Tag.DataType, bit, tipo);
                        // A negative return from the bit accessor is an error code; 1 becomes
                        // true, 0 false.
                        var letto = plc_tag_get_bit(t.Handle, 0);
                        if (letto < 0) throw new EtherNetIpDriverException($"bit del tag non leggibile ({Nome(letto)})");
                        risultati[v.Indice] = PlcSample.Good(items[v.Indice].Address, items[v.Indice].DataType, letto == 1, ora);
                    }
                    catch (EtherNetIpDriverException e)
                    {
                        risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, ora, e.Message);
                    }
                }
                return;
            }

            // Copies the whole buffer once and decodes every item from that copy; a size of 0
            // leaves an empty array, and decoding then reports too few bytes.
            dati = new byte[capacita];
            if (capacita > 0)
            {
                var rc = plc_tag_get_raw_bytes(t.Handle, 0, dati, dati.Length);
                if (rc != Ok) throw new EtherNetIpDriverException($"dati del tag non leggibili ({Nome(rc)})");
            }
        }
        catch (EtherNetIpDriverException e)
        {
            foreach (var v in voci)
                risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, ora, e.Message);
            return;
        }

        // Decoding errors stay per item, so one mismatched declaration does not spoil the others
        // on the same tag.
        foreach (var v in voci)
        {
            try
            {
                risultati[v.Indice] = PlcSample.Good(items[v.Indice].Address, items[v.Indice].DataType,
                    Decodifica(items[v.Indice].Address, v.Tag.DataType, v.Tag.Bit, tipo, dati), ora);
            }
            catch (EtherNetIpDriverException e)
            {
                risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, ora, e.Message);
            }
        }
    }

    /// <summary><paramref name="Indice"/> è la posizione in <c>items</c>: due indirizzi identici non si sovrascrivono.</summary>
    private sealed record Voce(int Indice, LogixTag Tag);

    /// <summary>
    /// Legge il tag, confronta il tipo del progetto con quello del PLC, scrive e rilegge: un tipo
    /// incompatibile si rifiuta invece di convertirlo. Un bit si scrive con <c>plc_tag_set_bit</c>.
    /// </summary>
    public async Task<PlcWriteOutcome> WriteAsync(string address, PlcDataType dataType, object? value, CancellationToken ct = default)
    {
        // Stamps outcomes rejected before the controller is contacted.
        var istante = _clock.Now;
        var errore = Analizza(address, dataType, out var tag);
        if (errore is not null) return new PlcWriteOutcome(address, dataType, value, false, istante, null, errore);

        // The converted value is later unboxed by Codifica with the exact type for dataType, such
        // as int for DInt, bool for a bit and string for String.
        if (!PlcValueParser.TryConvert(value, dataType, out var convertito, out var rifiuto))
            return new PlcWriteOutcome(address, dataType, value, false, istante, null, rifiuto);

        // Same early check as the read path, answered without waiting on the gate.
        var guasto2 = _disposed ? "driver chiuso" : _nonApribile ?? NativaPlcTag.Problema;
        if (guasto2 is not null) return new PlcWriteOutcome(address, dataType, convertito, false, istante, null, $"EtherNet/IP verso {Endpoint}: {guasto2}");

        await _gate.WaitAsync(ct);
        try
        {
            // Checked again inside the gate in case Dispose ran while this call was waiting.
            if (_disposed) return new PlcWriteOutcome(address, dataType, convertito, false, _clock.Now, null, "driver chiuso");

            var nome = tag!.ToString();

            // Il tag si apre qui se il giro di lettura non l'ha già aperto.
            var t = await ApriEAttendiHandleAsync(nome, ct);

            // The write starts with a read: it supplies the type bytes for the comparison and the
            // current buffer that the new bytes are built on.
            await OperazioneHandleAsync(t, scrittura: false, ct);

            var tipo = TipoDelTag(t.Handle);
            var capacita = plc_tag_get_size(t.Handle);
            if (capacita < 0) throw new EtherNetIpDriverException($"dimensione del tag non leggibile ({Nome(capacita)})");

            // Lo stesso confronto del giro di lettura: il tipo del progetto deve coincidere con quello del PLC.
            if (tag!.Bit is int bit)
            {
                // For a bit only the container type and bit range are checked, and the library
                // sets the bit in its own buffer; no raw bytes are built.
                Confronta(address, tag.DataType, bit, tipo);
                var impostato = plc_tag_set_bit(t.Handle, 0, (bool)convertito! ? 1 : 0);
                if (impostato != Ok)
                    throw new EtherNetIpDriverException($"preparazione bit del tag non riuscita ({Nome(impostato)})");
            }
            else
            {
                // Current bytes let Codifica keep the tag's length and, for strings, compute the
                // capacity from it.
                var attuali = new byte[capacita];
                if (capacita > 0)
                {
                    var letti = plc_tag_get_raw_bytes(t.Handle, 0, attuali, attuali.Length);
                    if (letti != Ok)
                        throw new EtherNetIpDriverException($"lettura buffer del tag non riuscita ({Nome(letti)})");
                }

                // Bit is null here because bit addresses were handled above.
                var dati = Codifica(address, tag.DataType, null, tipo, attuali, convertito);
                var caricato = plc_tag_set_raw_bytes(t.Handle, 0, dati, dati.Length);
                if (caricato != Ok) throw new EtherNetIpDriverException($"preparazione dati del tag non riuscita ({Nome(caricato)})");
            }

            // L'istante dell'esito è quello dell'invio della scrittura.
            var invio = _clock.Now;
            // If the write fails, the catch below reports it as not done, with no readback.
            await OperazioneHandleAsync(t, scrittura: true, ct);
            // The controller confirmed the write, so the link is up.
            _collegato = true;

            // La rilettura è separata: se fallisce la scrittura resta contata.
            PlcSample dopo;
            try
            {
                // A readback failure only becomes a bad sample in dopo; the outcome still counts
                // the write as done.
                await OperazioneHandleAsync(t, scrittura: false, ct);

                var prima = new PlcSample[1];
                // A one-item list at index 0 runs the same decoding as a read cycle.
                Completa(t, [new Voce(0, tag!)], new[] { (Address: address, DataType: dataType) }, prima);
                // Fallback for the case where Completa left the slot empty.
                dopo = prima[0] ?? PlcSample.Bad(address, dataType, _clock.Now, "rilettura vuota");
            }
            catch (EtherNetIpDriverException e)
            {
                dopo = PlcSample.Bad(address, dataType, _clock.Now, e.Message);
            }

            return new PlcWriteOutcome(address, dataType, convertito, true, invio, dopo, null);
        }
        catch (EtherNetIpDriverException e)
        {
            // Any driver exception from open, read, type check, encoding or write ends here;
            // OperationCanceledException is not caught and propagates after the gate is released.
            return new PlcWriteOutcome(address, dataType, convertito, false, _clock.Now, null, e.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Reuses a registered handle, or creates one and polls until open, with the Risposta limit as
    /// deadline.
    /// </summary>
    private async Task<Aperto> ApriEAttendiHandleAsync(string nome, CancellationToken ct)
    {
        Aperto? aperto;
        lock (_aperti) _aperti.TryGetValue(nome, out aperto);
        if (aperto is not null) return aperto;

        var handle = plc_tag_create(Attributi(nome), 0);
        RichiesteInviate++;
        if (handle < Ok) throw new EtherNetIpDriverException($"libplctag non apre «{nome}»: {Spiega(handle, nome)}");
        TagCreati++;

        aperto = new Aperto(nome, handle);
        lock (_aperti) _aperti[nome] = aperto;

        var scadenza = Environment.TickCount64 + (long)_tempi.Risposta.TotalMilliseconds;
        while (true)
        {
            var stato = plc_tag_status(aperto.Handle);
            if (stato == Ok) return aperto;
            if (stato != InCorso)
            {
                Dimentica(aperto);
                // A final status that is a controller answer keeps the link up; any other marks it
                // down.
                _collegato = RispostaDelPlc(stato);
                throw new EtherNetIpDriverException(Spiega(stato, nome));
            }
            // Cancellation destroys the half-open handle before propagating, so no pending tag
            // stays registered.
            if (ct.IsCancellationRequested) { Dimentica(aperto); ct.ThrowIfCancellationRequested(); }
            if (Environment.TickCount64 >= scadenza)
            {
                Dimentica(aperto);
                _collegato = false;
                throw new EtherNetIpDriverException(NessunaRisposta(nome, "apertura del tag"));
            }
            await Task.Delay(1);
        }
    }

    /// <summary>Inizia la lettura o la scrittura e attende il PLC: senza la sua conferma l'operazione non vale come riuscita.</summary>
    private async Task OperazioneHandleAsync(Aperto t, bool scrittura, CancellationToken ct)
    {
        // Deadline measured from the start of this single request.
        var scadenza = Environment.TickCount64 + (long)_tempi.Risposta.TotalMilliseconds;
        var rc = scrittura ? plc_tag_write(t.Handle, 0) : plc_tag_read(t.Handle, 0);
        RichiesteInviate++;
        // Ok means the operation completed synchronously; PENDING falls through to the polling
        // loop.
        if (rc == Ok) return;
        if (rc != InCorso)
        {
            // BUSY destroys the handle so the next call recreates the tag; other errors keep it.
            if (rc == (int)STATUS_CODES.PLCTAG_ERR_BUSY) Dimentica(t);
            _collegato = RispostaDelPlc(rc);
            throw new EtherNetIpDriverException(Spiega(rc, t.Nome));
        }
        while (true)
        {
            var stato = plc_tag_status(t.Handle);
            if (stato == Ok) return;
            if (stato != InCorso)
            {
                _collegato = RispostaDelPlc(stato);
                throw new EtherNetIpDriverException(Spiega(stato, t.Nome));
            }
            // Aborts the request but leaves the handle registered for later use.
            if (ct.IsCancellationRequested) { plc_tag_abort(t.Handle); ct.ThrowIfCancellationRequested(); }
            if (Environment.TickCount64 >= scadenza)
            {
                plc_tag_abort(t.Handle);
                _collegato = false;
                throw new EtherNetIpDriverException(NessunaRisposta(t.Nome, scrittura ? "scrittura" : "lettura"));
            }
            await Task.Delay(1);
        }
    }

    /// <summary>Legge il tipo del tag che il PLC ha dichiarato nella risposta: senza, non si sa come leggere i byte.</summary>
    private static byte[] TipoDelTag(int handle)
    {
        // The length is read first, with -1 as default; zero or less means the response carried no
        // type bytes.
        var n = plc_tag_get_int_attribute(handle, "raw_tag_type_bytes.length", -1);
        if (n <= 0) throw new EtherNetIpDriverException("il PLC non ha dichiarato il tipo del tag nella risposta: senza, non si sa come leggere i byte");

        var tipo = new byte[n];
        // The first copied byte is the CIP type code; for a structure, bytes 2 and 3 hold its
        // handle, read by Handle.
        var rc = plc_tag_get_byte_array_attribute(handle, "raw_tag_type_bytes", tipo, tipo.Length);
        if (rc < 0) throw new EtherNetIpDriverException($"tipo del tag non leggibile ({Nome(rc)})");
        return tipo;
    }

    /// <summary>Toglie il tag dall'elenco solo se è ancora quello attivo per il suo nome, e lo chiude nella libreria.</summary>
    private void Dimentica(Aperto t)
    {
        // Removes the entry only if it is this same instance, so a name already reopened under a
        // new handle keeps its entry, while the old handle is still destroyed.
        lock (_aperti)
            if (_aperti.TryGetValue(t.Nome, out var attivo) && ReferenceEquals(attivo, t)) _aperti.Remove(t.Nome);
        // An exception from destroy is ignored, so cleanup goes on.
        try { plc_tag_destroy(t.Handle); } catch (Exception) { /* già chiuso */ }
    }

    /// <summary>
    /// Empties the dictionary under its lock first, then destroys the handles outside the lock.
    /// </summary>
    private void ChiudiTutti()
    {
        List<Aperto> tutti;
        lock (_aperti)
        {
            tutti = [.. _aperti.Values];
            _aperti.Clear();
        }
        foreach (var t in tutti)
            try { plc_tag_destroy(t.Handle); } catch (Exception) { /* processo già chiuso */ }
    }

    /// <summary>
    /// A code defined in STATUS_CODES prints its enum name; any other value prints its decimal
    /// number, culture-invariant.
    /// </summary>
    private static string Nome(int stato) =>
        Enum.IsDefined(typeof(STATUS_CODES), stato)
            ? ((STATUS_CODES)stato).ToString()
            : stato.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Vero se lo stato è una risposta del PLC, anche di rifiuto: la richiesta è arrivata e il collegamento c'è.
    /// </summary>
    internal static bool RispostaDelPlc(int stato) => (STATUS_CODES)stato is STATUS_CODES.PLCTAG_STATUS_OK
        or STATUS_CODES.PLCTAG_ERR_NOT_FOUND
        or STATUS_CODES.PLCTAG_ERR_BAD_PARAM
        or STATUS_CODES.PLCTAG_ERR_NOT_ALLOWED
        or STATUS_CODES.PLCTAG_ERR_UNSUPPORTED
        or STATUS_CODES.PLCTAG_ERR_TOO_LARGE
        or STATUS_CODES.PLCTAG_ERR_REMOTE_ERR
        or STATUS_CODES.PLCTAG_ERR_BAD_DATA;

    /// <summary>
    /// Builds a message naming the tag and status; every status not listed falls into the default
    /// case and is worded as a failed connection.
    /// </summary>
    internal static string Spiega(int stato, string tag)
    {
        var nome = Nome(stato);
        return (STATUS_CODES)stato switch
        {
            STATUS_CODES.PLCTAG_ERR_NOT_FOUND or STATUS_CODES.PLCTAG_ERR_BAD_PARAM =>
                $"il PLC non riconosce «{tag}» ({nome}): il tag non esiste, il nome è scritto diversamente, " +
                "l'indice è fuori dall'array, oppure il percorso CIP non porta alla CPU giusta",
            STATUS_CODES.PLCTAG_ERR_NOT_ALLOWED =>
                $"il PLC non permette l'accesso a «{tag}» ({nome}): tag protetto o accesso esterno negato",
            STATUS_CODES.PLCTAG_ERR_UNSUPPORTED =>
                $"il PLC non supporta la richiesta per «{tag}» ({nome})",
            STATUS_CODES.PLCTAG_ERR_TOO_LARGE =>
                $"«{tag}» è troppo grande per una richiesta ({nome})",
            STATUS_CODES.PLCTAG_ERR_REMOTE_ERR or STATUS_CODES.PLCTAG_ERR_BAD_DATA =>
                $"il PLC ha risposto con un errore per «{tag}» ({nome})",
            STATUS_CODES.PLCTAG_ERR_TIMEOUT =>
                $"nessuna risposta dal PLC per «{tag}» ({nome})",
            STATUS_CODES.PLCTAG_ERR_ABORT =>
                $"richiesta per «{tag}» annullata ({nome})",
            STATUS_CODES.PLCTAG_ERR_BUSY =>
                $"«{tag}» aveva un'operazione rimasta a metà ({nome}): si riapre al giro dopo",
            _ =>
                $"collegamento con il PLC non riuscito per «{tag}» ({nome}): " +
                "senza campione non si può affermare lo stato attuale",
        };
    }

    /// <summary>
    /// The hint about an empty CIP path is added only for a Micro800 target that has a path set.
    /// </summary>
    private string NessunaRisposta(string tag, string cosa) =>
        $"nessuna risposta da {Endpoint} entro {_tempi.Risposta.TotalMilliseconds:0} ms ({cosa} di «{tag}»): richiesta annullata" +
        (_target.Famiglia == FamigliaLogix.Micro800 && _target.Percorso.Length > 0
            ? ". Per un Micro800 collegato direttamente il percorso CIP va lasciato vuoto"
            : "");

    /// <summary>I contenitori ammessi per un bit: gli interi, con o senza segno.</summary>
    private static bool Intero(byte c) => c is >= SInt and <= ULInt;

    /// <summary>
    /// Il tipo del progetto si confronta con quello che il PLC dichiara nella risposta: se non
    /// coincidono la variabile si rifiuta, invece di convertire il dato.
    /// </summary>
    private static void Confronta(string indirizzo, PlcDataType tipo, int? bit, ReadOnlySpan<byte> tipoCip)
    {
        // An empty type span is refused here so callers can index tipoCip[0] afterwards.
        if (tipoCip.Length == 0) throw new EtherNetIpDriverException($"{indirizzo}: il PLC non ha dichiarato il tipo del tag.");
        var c = tipoCip[0];

        // Per un bit conta il contenitore che il PLC dichiara, non il tipo del progetto.
        if (bit is int n)
        {
            // Intero covers 0xC2 to 0xC9, so SINT to ULINT, signed or not, are accepted, while
            // BOOL at 0xC1 is refused.
            if (!Intero(c))
                throw new EtherNetIpDriverException(
                    $"{indirizzo} indica un bit, ma per il PLC il contenitore è {Descrivi(tipoCip)}: " +
                    "un bit si legge da un intero (SINT, INT, DINT, LINT).");
            // A DINT is 4 bytes, so bits 0 to 31 are valid and bit 32 is refused; the project type
            // is not checked for a bit.
            var larghezzaBit = Larghezza(c)!.Value;
            if (n >= larghezzaBit * 8)
                throw new EtherNetIpDriverException(
                    $"{indirizzo}: il bit {n} non sta in un {Descrivi(tipoCip)} (bit da 0 a {larghezzaBit * 8 - 1}).");
            return;
        }

        // Una String del progetto accetta la stringa CIP, quella corta e la STRING di Logix.
        if (tipo == PlcDataType.String)
        {
            // D0 and DA are accepted for a String by their code alone.
            if (c is StringCip or StringCorta) return;
            // La STRING standard di Logix è una struttura: la si riconosce dal suo handle.
            if (c == Struttura && tipoCip.Length >= 4 && Handle(tipoCip) == HandleStringLogix) return;

            throw new EtherNetIpDriverException(
                $"{indirizzo}: il progetto lo dichiara String, per il PLC è {Descrivi(tipoCip)}. " +
                "Si legge la STRING standard di Logix (82 caratteri) e la stringa del Micro800; una " +
                "stringa di lunghezza personalizzata è un UDT, e si legge membro per membro " +
                "(.LEN come DInt).");
        }

        // BYTE, WORD, DWORD e TIME hanno un codice ma il driver non li gestisce.
        if (Di(tipo) is not byte atteso || atteso != c)
        {
            // Di gives the expected code for the project type; a project DInt against a PLC INT
            // compares 0xC4 with 0xC3 and is refused, and a type with no code is always refused.
            throw new EtherNetIpDriverException(
                $"{indirizzo}: il progetto lo dichiara {tipo}, per il PLC è {Descrivi(tipoCip)}. " +
                "Nessuna conversione: correggi il tipo del tag nel progetto." +
                (c is >= TipoCip.Byte and <= TipoCip.DWord or TipoCip.Time ? " BYTE, WORD, DWORD e TIME sono tipi elementari del Micro800 non ancora gestiti da questo driver: la variabile non si legge con nessun tipo del progetto. Su ControlLogix e CompactLogix il codice DWORD (0xD3) è quello degli array di BOOL, anch'essi non gestiti." : "") +
                (c == Struttura ? " Di una struttura si legge un membro (Udt.Membro)." : ""));
        }
    }

    /// <summary>
    /// Decodifica i dati letti secondo il tipo che il PLC ha dichiarato.
    /// Un codice che non torna col progetto si rifiuta invece di trasformare il dato.
    /// <para>Una <c>STRING</c> standard di Logix è un UDT: LEN DInt e DATA di 82 caratteri, con tipo
    /// <c>A0</c> e handle <c>0x0FCE</c>.
    /// </para>
    /// </summary>
    public static object? Decodifica(string indirizzo, PlcDataType tipo, int? bit, ReadOnlySpan<byte> tipoCip, ReadOnlySpan<byte> dati)
    {
        // Confronta runs first, so tipoCip has at least one byte and a bit's container is an
        // integer of known width.
        Confronta(indirizzo, tipo, bit, tipoCip);
        var ospite = tipoCip[0];

        if (bit is int n)
        {
            Basta(indirizzo, dati, Larghezza(ospite)!.Value);
            // For bit 10 this reads dati[1], shifts it right by 2 and keeps the lowest bit.
            return ((dati[n / 8] >> (n % 8)) & 1) == 1;
        }

        // Strings have no fixed width, so they skip the width check below.
        if (tipo == PlcDataType.String) return Testo(indirizzo, tipoCip, dati);

        // Dati più corti della misura dichiarata dal PLC: errore, non un valore troncato.
        Basta(indirizzo, dati, Larghezza(ospite)!.Value);

        // All values are little-endian; a Bool is true for any non-zero byte.
        return tipo switch
        {
            PlcDataType.Bool  => dati[0] != 0,
            PlcDataType.SInt  => unchecked((sbyte)dati[0]),
            PlcDataType.Byte  => dati[0],
            PlcDataType.Int   => BinaryPrimitives.ReadInt16LittleEndian(dati),
            PlcDataType.UInt  => BinaryPrimitives.ReadUInt16LittleEndian(dati),
            PlcDataType.DInt  => BinaryPrimitives.ReadInt32LittleEndian(dati),
            PlcDataType.UDInt => BinaryPrimitives.ReadUInt32LittleEndian(dati),
            PlcDataType.LInt  => BinaryPrimitives.ReadInt64LittleEndian(dati),
            PlcDataType.ULInt => BinaryPrimitives.ReadUInt64LittleEndian(dati),
            PlcDataType.Real  => BinaryPrimitives.ReadSingleLittleEndian(dati),
            PlcDataType.LReal => BinaryPrimitives.ReadDoubleLittleEndian(dati),
            _ => throw new EtherNetIpDriverException($"{indirizzo}: tipo {tipo} non gestito su EtherNet/IP."),
        };
    }

    private static void Basta(string indirizzo, ReadOnlySpan<byte> dati, int servono)
    {
        // Shared length guard for decoding and encoding: a short buffer is an error rather than a
        // truncated value.
        if (dati.Length < servono) throw new EtherNetIpDriverException($"{indirizzo}: la risposta ha {dati.Length} byte, ne servono {servono}.");
    }

    /// <summary>
    /// Testo Latin-1 di una stringa del PLC: la lunghezza dichiarata conta i byte.
    /// <para><c>SHORT_STRING</c>: lunghezza in un byte, poi i dati. <c>STRING</c> CIP: lunghezza in due byte.
    /// La <c>STRING</c> di Logix è un UDT: <c>LEN</c> in quattro byte, testo dopo.</para>
    /// </summary>
    private static string Testo(string indirizzo, ReadOnlySpan<byte> tipoCip, ReadOnlySpan<byte> dati)
    {
        int lunghezza, capacità, inizio;
        var codice = tipoCip[0];

        // For DA with bytes 05 followed by five characters, the length is 5, the capacity is the
        // byte count after the length, and the text starts at offset 1.
        if (codice == StringCorta)
        {
            Basta(indirizzo, dati, 1);
            var lung = dati[0];
            capacità = dati.Length - 1;
            lunghezza = lung;
            inizio = 1;
        }
        else if (codice == StringCip)
        {
            Basta(indirizzo, dati, 2);
            var lung = BinaryPrimitives.ReadUInt16LittleEndian(dati);
            capacità = dati.Length - 2;
            lunghezza = lung;
            inizio = 2;
        }
        else
        {
            // La STRING di Logix: LEN in quattro byte, entro la capacità di 82 caratteri.
            Basta(indirizzo, dati, 4);
            var lung = BinaryPrimitives.ReadInt32LittleEndian(dati);
            // The capacity is the smaller of 82 and the bytes after LEN: with 86 data bytes it is
            // 82, with 10 it is 6.
            capacità = Math.Min(CapacitaStringLogix, dati.Length - 4);
            lunghezza = lung;
            inizio = 4;
        }

        // A negative LEN, possible because it is read as signed, or a LEN beyond the capacity is
        // refused instead of being truncated.
        if (lunghezza < 0 || lunghezza > capacità)
            throw new EtherNetIpDriverException($"{indirizzo}: la lunghezza della stringa è {lunghezza}, fuori dalla sua capacità di {capacità} caratteri.");

        // Latin-1 maps each byte to exactly one character, so the byte length equals the string
        // length.
        return Encoding.Latin1.GetString(dati.Slice(inizio, lunghezza));
    }

    /// <summary>
    /// Costruisce il buffer da scrivere a partire da quello appena letto.<para> Un bit si pone nel byte
    /// che lo ospita, senza toccare gli altri bit.<br/>Una stringa si scrive con la lunghezza nel suo
    /// campo e il testo dopo, entro la capacità del tag.</para>
    /// </summary>
    public static byte[] Codifica(string indirizzo, PlcDataType tipo, int? bit, ReadOnlySpan<byte> tipoCip, ReadOnlySpan<byte> attuali, object? valore)
    {
        // Same check as decoding, so a value is never written under a type that differs from the
        // controller's.
        Confronta(indirizzo, tipo, bit, tipoCip);
        var ospite = tipoCip[0];

        if (bit is int n)
        {
            Basta(indirizzo, attuali, Larghezza(ospite)!.Value);

            // Copies the current bytes and changes only the target bit; for bit 10 set to true,
            // b[1] gets 0x04 added.
            var b = attuali.ToArray();
            if ((bool)valore!) b[n / 8] |= (byte)(1 << (n % 8));
            else               b[n / 8] &= (byte)~(1 << (n % 8));
            return b;
        }

        if (tipo == PlcDataType.String)
        {
            // Latin-1 gives one byte per character, so the byte count is checked against the
            // capacity.
            var testo = Encoding.Latin1.GetBytes((string)valore!);
            // Same length as the current buffer and zero-filled, so the bytes after the text are
            // cleared and the tag size is unchanged.
            var buffer = new byte[attuali.Length];

            if (ospite == StringCorta)
            {
                Basta(indirizzo, attuali, 1);
                // With an 11-byte SHORT_STRING buffer the capacity is 10; the length must also fit
                // in one byte.
                var capacitaCorta = attuali.Length - 1;
                if (testo.Length > capacitaCorta || testo.Length > byte.MaxValue)
                    throw new EtherNetIpDriverException($"{indirizzo}: il testo ha {testo.Length} caratteri, la capacità del tag è {capacitaCorta}.");
                buffer[0] = (byte)testo.Length;
                testo.CopyTo(buffer, 1);
                return buffer;
            }

            if (ospite == StringCip)
            {
                Basta(indirizzo, attuali, 2);
                var capacitaCip = attuali.Length - 2;
                if (testo.Length > capacitaCip || testo.Length > ushort.MaxValue)
                    throw new EtherNetIpDriverException($"{indirizzo}: il testo ha {testo.Length} caratteri, la capacità del tag è {capacitaCip}.");
                BinaryPrimitives.WriteUInt16LittleEndian(buffer, (ushort)testo.Length);
                testo.CopyTo(buffer, 2);
                return buffer;
            }

            Basta(indirizzo, attuali, 4);
            // Same capacity rule as in Testo: at most 82, fewer if the buffer is shorter.
            var capacitaLogix = Math.Min(CapacitaStringLogix, attuali.Length - 4);
            if (testo.Length > capacitaLogix)
                throw new EtherNetIpDriverException($"{indirizzo}: il testo ha {testo.Length} caratteri, la capacità della STRING di Logix è {capacitaLogix}.");
            BinaryPrimitives.WriteInt32LittleEndian(buffer, testo.Length);
            testo.CopyTo(buffer, 4);
            return buffer;
        }

        // Sized to the larger of the type width and the current buffer; any bytes beyond the value
        // stay zero.
        var nuovo = new byte[Math.Max(Larghezza(ospite)!.Value, attuali.Length)];
        switch (tipo)
        {
            // true is written as 0xFF and false as 0x00.
            case PlcDataType.Bool:  nuovo[0] = (bool)valore! ? (byte)0xFF : (byte)0x00; break;
            case PlcDataType.SInt:  nuovo[0] = unchecked((byte)(sbyte)valore!); break;
            case PlcDataType.Byte:  nuovo[0] = (byte)valore!; break;
            case PlcDataType.Int:   BinaryPrimitives.WriteInt16LittleEndian(nuovo, (short)valore!); break;
            case PlcDataType.UInt:  BinaryPrimitives.WriteUInt16LittleEndian(nuovo, (ushort)valore!); break;
            case PlcDataType.DInt:  BinaryPrimitives.WriteInt32LittleEndian(nuovo, (int)valore!); break;
            case PlcDataType.UDInt: BinaryPrimitives.WriteUInt32LittleEndian(nuovo, (uint)valore!); break;
            case PlcDataType.LInt:  BinaryPrimitives.WriteInt64LittleEndian(nuovo, (long)valore!); break;
            case PlcDataType.ULInt: BinaryPrimitives.WriteUInt64LittleEndian(nuovo, (ulong)valore!); break;
            case PlcDataType.Real:  BinaryPrimitives.WriteSingleLittleEndian(nuovo, (float)valore!); break;
            case PlcDataType.LReal: BinaryPrimitives.WriteDoubleLittleEndian(nuovo, (double)valore!); break;
            default: throw new EtherNetIpDriverException($"{indirizzo}: tipo {tipo} non gestito su EtherNet/IP.");
        }
        return nuovo;
    }

    /// <summary>Lo stato RUN/STOP non passa per i tag: si riporta solo lo stato del collegamento.</summary>
    public Task<PlcCpuState> ReadCpuStateAsync(CancellationToken ct = default) =>
        Task.FromResult(new PlcCpuState(Protocol, Endpoint, _collegato ? "ONLINE" : "OFFLINE", _collegato, false, _clock.Now,
            "EtherNet/IP CIP dati tag non espone il cambio stato RUN/STOP del controllore.", null));

    /// <summary>Il cambio stato del controllore non passa per il client tag.</summary>
    public Task<PlcCpuState> SetCpuModeAsync(bool run, CancellationToken ct = default) =>
        Task.FromResult(new PlcCpuState(Protocol, Endpoint, _collegato ? "ONLINE" : "OFFLINE", _collegato, false, _clock.Now,
            "EtherNet/IP CIP dati tag non espone il cambio stato RUN/STOP del controllore.",
            $"Comando {(run ? "RUN" : "STOP")} non supportato tramite client tag EtherNet/IP."));

    public void Dispose()
    {
        // Repeat calls return at once.
        if (_disposed) return;
        // Set before waiting on the gate, so calls already queued see it once they get in and
        // answer "driver chiuso".
        _disposed = true;
        _collegato = false;

        // Same bounded wait as Disconnect: the tags are closed even if the gate was not obtained
        // within five seconds.
        var preso = _gate.Wait(TimeSpan.FromSeconds(5));
        try { ChiudiTutti(); }
        finally { if (preso) _gate.Release(); }
    }

    /// <summary>I codici CIP del tipo del tag, come li riporta l'attributo <c>raw_tag_type_bytes</c>.</summary>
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

        /// <summary>Codice di un array di Bool: quattro byte.</summary>
        public const byte ArrayDiBool = 0xD3;
        public const byte StringCorta = 0xDA;
        public const byte Struttura = 0xA0;

        // Tipi elementari del Micro800 che il driver non gestisce.
        public const byte Byte = 0xD1;
        public const byte Word = 0xD2;
        /// <summary>
        /// Same value as ArrayDiBool: Larghezza gives it four bytes, and Confronta refuses it for
        /// every project type.
        /// </summary>
        public const byte DWord = 0xD3;
        public const byte Time = 0xDB;

        /// <summary>L'handle della <c>STRING</c> standard di Logix: 4046, <c>0x0FCE</c>. Una stringa di
        /// lunghezza personalizzata ne ha un altro.</summary>
        public const ushort HandleStringLogix = 4046;

        /// <summary>
        /// Il codice CIP atteso per un tipo del progetto.
        /// <para><c>String</c> non ha un codice elementare: sul PLC è <c>D0</c>, <c>DA</c> per quella corta, o la STRING di Logix. Confronto a parte, in <see cref="Confronta"/>.</para>
        /// </summary>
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

        /// <summary>La misura in byte di un codice elementare; nessuna per gli altri codici.</summary>
        public static int? Larghezza(byte codice) => codice switch
        {
            Bool or SInt or USInt => 1,
            Int or UInt           => 2,
            DInt or UDInt or Real or ArrayDiBool => 4,
            LInt or ULInt or LReal => 8,
            _ => null,
        };

        /// <summary>Il tipo del PLC descritto per i messaggi, col suo codice in esadecimale. Di una struttura
        /// si riporta l'handle.</summary>
        public static string Descrivi(ReadOnlySpan<byte> tipo)
        {
            // Reached when a message is built for an empty type span.
            if (tipo.Length == 0) return "tipo non dichiarato";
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
            // Appends every type byte in hex, so a structure's message also shows its handle
            // bytes.
            return $"{nome} (0x{Convert.ToHexString(tipo)})";
        }

        /// <summary>
        /// Reads bytes 2 and 3 little-endian, so type bytes A0 xx CE 0F give 0x0FCE; callers check
        /// that the span has at least four bytes first.
        /// </summary>
        internal static ushort Handle(ReadOnlySpan<byte> tipo) => BinaryPrimitives.ReadUInt16LittleEndian(tipo.Slice(2, 2));
    }
}
