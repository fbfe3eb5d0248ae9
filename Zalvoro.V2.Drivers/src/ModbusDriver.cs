/*
 * Reads Modbus TCP tables for a tag server and decodes each requested field into a sample, one
 * sample per requested item and in the same order. ReadManyAsync parses every address, takes the
 * gate, reconnects if needed, then asks Gruppi to pack the fields into as few requests per table
 * as the gap and PDU limits allow, and reads each group in turn. Every wire exchange passes
 * through TransazioneAsync, which leaves the link open on a Modbus exception response but closes
 * it on timeouts and transport errors. The next read then reopens it, once the wait between
 * attempts has passed. Connect, reads, disconnect and dispose all share the one-slot gate and the
 * socket fields it protects.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using FluentModbus;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Drivers;

/// <summary>
///   Driver Modbus TCP via FluentModbus: pura .NET, né P/Invoke né port a mano del client.
///   Modbus non è un PLC: è la lingua con cui un PLC, un termoregolatore, un contatore o
///   un'interfaccia parlano avendo quattro tabelle di registri — 00001 bobine, 10001 ingressi
///   discreti, 30001 registri d'ingresso, 40001 registri di holding — ciascuna con un indirizzo
///   di PLC e uno di protocollo (vedi <see cref="ModbusAddress"/>).
///   - i campi vicini vengono fusi in una sola richiesta per tabella (fino alla soglia Modbus
///     di 125 registri / 2000 bit), a patto che il salto tra i due entri nel buco configurato;
///   - una risposta di eccezione non chiude il socket: rifiuta solo la richiesta. Il socket si
///     chiude su timeout o errore di trasporto, e anche allora il driver non si ferma: ritenta
///     il collegamento alla lettura successiva, rispettando l'attesa fra i tentativi.
/// </summary>
public sealed partial class ModbusDriver : IPlcController, IPlcReader, IDisposable
{
    /// <summary>
    ///   Più registri della soglia Modbus, in una richiesta sola non si chiedono mai
    ///   — è il limite del PDU Modbus.
    /// </summary>
    public const int MassimoRegistriPerRichiesta = 125;

    /// <summary>
    ///   Più bit in una richiesta sola non si chiedono mai (PDU Modbus).
    /// </summary>
    public const int MassimoBitPerRichiesta = 2000;

    /// <summary>
    ///   Buco massimo, in registri, che il driver accetta di leggere tra due campi pur di
    ///   fonderli in una richiesta sola.
    /// </summary>
    public const int BucoMassimoRegistri = 16;

    /// <summary>
    ///   Stesso buco, in bit.
    /// </summary>
    public const int BucoMassimoBit = 128;

    /// <summary>
    /// Host, port, unit id, address base and word order of the device; every request and message
    /// reads them from here.
    /// </summary>
    private readonly ModbusTarget _target;
    private readonly IClockLike _clock;
    /// <summary>
    /// Connection and response time limits and the wait between reconnect attempts.
    /// </summary>
    private readonly TempiModbus _tempi;

    /// <summary>
    /// One slot: connecting, reading and closing never overlap, so the socket fields below change
    /// under one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(initialCount: 1, maxCount: 1);
    private TcpClient? _tcp;
    private ModbusTcpClient? _client;
    /// <summary>
    /// Volatile because IsConnected and the CPU-state methods read it without taking the gate.
    /// </summary>
    private volatile bool _collegato;
    /// <summary>
    /// TickCount64 of the last failed connect, in milliseconds; null after a successful one, which
    /// lifts the retry wait.
    /// </summary>
    private long? _ultimoFallimento;
    private bool _disposed;

    /// <summary>
    ///   Le zone che un giro largo ha provato a fondere e che sono andate in eccezione:
    ///   i giri dopo le leggono una per zona, così una sola richiesta storta costa i suoi campi
    ///   e non tutto quello che ci stava vicino.
    /// </summary>
    private readonly HashSet<(AreaModbus Area, int Inizio, int Quanti)> _daSoli = new();

    public ModbusDriver(ModbusTarget target, IClockLike clock, TempiModbus? tempi = null)
    {
        _target = target;
        _clock = clock;
        // A null argument falls back to the shared defaults.
        _tempi = tempi ?? TempiModbus.Predefiniti;
    }

    /// <summary>
    ///   Quante transazioni Modbus il driver ha inviato: un campo solo si legge in un'unica
    ///   richiesta, le parole vicine in una sola.
    /// </summary>
    public long RichiesteInviate { get; private set; }

    /// <summary>
    ///   Quanti collegamenti TCP il driver ha aperto con successo in tutto: cresce di uno a ogni
    ///   ApriAsync riuscito — ConnectAsync il primo, ogni ritentativo di re-collegamento dopo.
    /// </summary>
    public long Collegamenti { get; private set; }

    public string Protocol => "ModbusTcp";

    /// <summary>
    /// Read without the gate, so it can turn false at any moment while a read is running.
    /// </summary>
    public bool IsConnected => _collegato;

    public string Endpoint => _target.Describe();

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        // Checked before waiting, so a disposed driver fails at once instead of queueing on the
        // gate.
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(ct);
        try
        {
            // Already connected: no new socket is opened and Collegamenti does not grow.
            if (_collegato)
                return true;
            await ApriAsync(ct);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Disconnect()
    {
        // Waits at most five seconds for a running read, then closes anyway.
        var giusto = _gate.Wait(TimeSpan.FromSeconds(5));
        try
        {
            Chiudi();
        }
        finally
        {
            // Releases only a slot it actually took, so the gate never counts above one.
            if (giusto)
                _gate.Release();
        }
    }

    private async Task ApriAsync(CancellationToken ct)
    {
        // Any earlier socket is released before a new one replaces it in the fields.
        Chiudi();
        var tcp = new TcpClient { NoDelay = true };
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the attempt either on the caller's token or after the connection
        // time, whichever comes first.
        limite.CancelAfter(_tempi.Collegamento);
        try
        {
            await tcp.ConnectAsync(_target.Host, _target.Port, limite.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancel by the caller is passed on as is and does not start the retry wait.
            tcp.Dispose();
            throw;
        }
        catch (Exception ex)
        {
            tcp.Dispose();
            // A refused connection or an expired time limit starts the retry wait that
            // RicollegaAsync checks.
            _ultimoFallimento = Environment.TickCount64;
            // When the cancel came from the time limit the message gives that limit, for example
            // 'nessuna risposta entro 3000 ms'.
            var motivo = ex is OperationCanceledException
                ? $"nessuna risposta entro {_tempi.Collegamento.TotalMilliseconds:0} ms"
                : ex.Message;
            throw new ModbusDriverException($"Collegamento a {Endpoint} non riuscito: {motivo}.");
        }

        var client = new ModbusTcpClient();
        // Registers travel big-endian on the wire, so the bytes returned keep the wire order that
        // Decodifica reads.
        client.Initialize(tcp, ModbusEndianness.BigEndian);
        _tcp = tcp;
        _client = client;
        // The fields are set only after the socket is connected, so a failed attempt leaves the
        // driver marked disconnected.
        _collegato = true;
        _ultimoFallimento = null;
        Collegamenti++;
    }

    private void Chiudi()
    {
        // Cleared first, so readers see the link down even while closing is still in progress.
        _collegato = false;
        // Errors while closing are swallowed: a broken link must still end up with both fields
        // null.
        try { _client?.Disconnect(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        _client = null;
        _tcp = null;
    }

    /// <summary>
    ///   Ritenta il collegamento se è caduto, rispettando l'intervallo tra tentativi.
    ///   Restituisce null se sta collegato, la causa se no.
    /// </summary>
    private async Task<string?> RicollegaAsync(CancellationToken ct)
    {
        if (_disposed)
            return "driver chiuso";
        if (_collegato)
            return null;
        // Example: with a 5000 ms wait and a failure 1200 ms ago, it returns at once and says the
        // next try is in 3800 ms.
        if (_ultimoFallimento is { } fallito)
        {
            var da = Environment.TickCount64 - fallito;
            if (da < (long)_tempi.AttesaFraTentativi.TotalMilliseconds)
                return $"l'ultimo tentativo di collegamento è fallito {da} ms fa, il prossimo fra "
                    + $"{(long)_tempi.AttesaFraTentativi.TotalMilliseconds - da} ms";
        }
        try
        {
            await ApriAsync(ct);
            return null;
        }
        catch (ModbusDriverException ex)
        {
            // A failed attempt becomes a reason string; the caller marks its fields bad and does
            // not throw.
            return ex.Message;
        }
    }
    /// <summary>
    /// A real exception response carries a code that is not OK and is named in the enum; anything
    /// else is not treated as a reply from the device.
    /// </summary>
    private static bool RispostaDiEccezione(ModbusException ex)
        => ex.ExceptionCode != ModbusExceptionCode.OK
        && Enum.IsDefined(ex.ExceptionCode);

    /// <summary>
    /// Turns the exception code into the text placed in a bad sample; a code without its own case
    /// still shows its number.
    /// </summary>
    private static string Eccezione(ModbusException ex) => ex.ExceptionCode switch
    {
        ModbusExceptionCode.IllegalFunction => "eccezione Modbus 1, funzione non ammessa",
        ModbusExceptionCode.IllegalDataAddress => "eccezione Modbus 2, indirizzo fuori dal campo del PLC",
        ModbusExceptionCode.IllegalDataValue => "eccezione Modbus 3, valore o quantità non ammessi",
        ModbusExceptionCode.ServerDeviceFailure => "eccezione Modbus 4, guasto dell'apparecchio durante l'esecuzione",
        ModbusExceptionCode.Acknowledge => "eccezione Modbus 5, richiesta accettata e in esecuzione",
        ModbusExceptionCode.ServerDeviceBusy => "eccezione Modbus 6, apparecchio occupato",
        ModbusExceptionCode.MemoryParityError => "eccezione Modbus 8, errore di parità della memoria",
        ModbusExceptionCode.GatewayPathUnavailable => "eccezione Modbus 10, percorso del gateway non disponibile",
        ModbusExceptionCode.GatewayTargetDeviceFailedToRespond => "eccezione Modbus 11, l'apparecchio dietro al gateway non risponde",
        _ => $"eccezione Modbus {(int)ex.ExceptionCode}"
    };

    /// <summary>
    /// A single read is a batch of one, so it goes through the same parsing, gate and reconnect
    /// path.
    /// </summary>
    public async Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default)
        => (await ReadManyAsync(new[] { (address, dataType) }, ct))[0];

    public async Task<IReadOnlyList<PlcSample>> ReadManyAsync(
        IReadOnlyList<(string Address, PlcDataType DataType)> items,
        CancellationToken ct = default)
    {
        // Indexed like items: each Voce keeps its position, so results come back in request order
        // whatever the grouping.
        var risultati = new PlcSample[items.Count];
        // Address errors all carry the time the call started; errors found later take the clock at
        // that moment.
        var adesso = _clock.Now;
        var validi = new List<Voce>();
        for (var i = 0; i < items.Count; i++)
        {
            var errore = Analizza(items[i].Address, items[i].DataType, out var indirizzo);
            if (errore is not null)
                risultati[i] = PlcSample.Bad(items[i].Address, items[i].DataType, adesso, errore);
            else
                validi.Add(new Voce(i, indirizzo!));
        }

        // With no valid address the gate is never taken and no reconnect is attempted.
        if (validi.Count > 0)
        {
            await _gate.WaitAsync(ct);
            try
            {
                // Reconnects at most once per call; if that fails, every valid field gets the same
                // bad sample and nothing is sent.
                var ricollegato = await RicollegaAsync(ct);
                if (ricollegato is not null)
                {
                    foreach (var v in validi)
                        risultati[v.Indice] = PlcSample.Bad(
                            items[v.Indice].Address, items[v.Indice].DataType, _clock.Now,
                            $"non collegato a {Endpoint} ({ricollegato}): senza campione non si può "
                            + "affermare lo stato attuale");
                }
                else
                {
                    foreach (var g in Gruppi(validi))
                    {
                        ct.ThrowIfCancellationRequested();
                        // A group read earlier in this call may have closed the link; the
                        // remaining groups are marked not read instead of being sent.
                        if (!_collegato)
                        {
                            foreach (var v in g.Voci)
                                risultati[v.Indice] = PlcSample.Bad(
                                    items[v.Indice].Address, items[v.Indice].DataType, _clock.Now,
                                    $"collegamento con {Endpoint} caduto durante questo giro: non letto");
                            continue;
                        }
                        await LeggiGruppoAsync(g, items, risultati, ct);
                    }
                }
            }
            finally
            {
                _gate.Release();
            }
        }
        // A fresh list, so the caller does not hold the array this method filled.
        return new List<PlcSample>(risultati);
    }

    /// <summary>
    ///   Legge l'indirizzo e controlla che un tipo su più registri abbia l'ordine delle
    ///   parole dichiarato sul dispositivo.
    /// </summary>
    private string? Analizza(string address, PlcDataType type, out ModbusAddress? risultato)
    {
        risultato = null;
        try
        {
            // ModbusAddress.Parse signals a bad address by throwing; the message becomes the
            // sample's error text.
            risultato = ModbusAddress.Parse(address, type, _target.Base);
        }
        catch (PlcAddressException ex)
        {
            return ex.Message;
        }
        // Any type wider than one register needs the device's word order, because Decodifica
        // cannot decode such a type without it.
        if (risultato.Registri > 1 && _target.Ordine is null)
            return $"Indirizzo {address}: un {type} occupa {risultato.Registri} registri e l'ordine delle parole non è dichiarato "
                + "sul dispositivo. Modbus non lo stabilisce: un ordine sbagliato non dà un errore, dà un numero.";
        return null;
    }

    /// <summary>
    /// Coils and discrete inputs are addressed and counted in bits; the other two tables are
    /// counted in registers.
    /// </summary>
    private static bool DiBit(AreaModbus area) => area is AreaModbus.Coil or AreaModbus.IngressoDiscreto;

    /// <summary>
    ///   Chiude ogni tabella in una o più richieste: dentro la stessa tabella i campi ordinati
    ///   per offset, e ogni nuovo campo entra in quella aperta solo se il buco che c'è tra loro
    ///   sta sotto <see cref="BucoMassimoRegistri"/>/<see cref="BucoMassimoBit"/> e la lunghezza
    ///   complessiva della richiesta non sfora il massimo del PDU: il campo 40001 di un DInt e il
    ///   40003 di un Int sono una sola lettura, il 40042 lì vicino resta una seconda richiesta.
    /// </summary>
    private List<Gruppo> Gruppi(List<Voce> validi)
    {
        var gruppi = new List<Gruppo>();
        // Fields never share a request across tables, because each table has its own read
        // function.
        foreach (var tabella in validi.GroupBy(v => v.Indirizzo.Area))
        {
            var bit = DiBit(tabella.Key);
            var massimo = bit ? MassimoBitPerRichiesta : MassimoRegistriPerRichiesta;
            var buco = bit ? BucoMassimoBit : BucoMassimoRegistri;

            // Prima le zone da leggere da sole: una difettosa è difettosa anche dentro una
            // richiesta più larga, e la sua risposta di eccezione non dice quale dei suoi campi
            // la scatena.
            foreach (var gia in tabella.Where(v => _daSoli.Contains(v.Chiave)).GroupBy(v => v.Chiave))
                gruppi.Add(new Gruppo(tabella.Key, gia.Key.Inizio, gia.Key.Quanti, gia.ToList()));

            var voci = new List<Voce>();
            int inizio = 0, fine = 0;
            // Sorted by offset, so each field only has to be checked against the end of the group
            // still open.
            foreach (var v in tabella.Where(v => !_daSoli.Contains(v.Chiave)).OrderBy(v => v.Indirizzo.Offset))
            {
                // testa and coda are the field's first offset and the offset just past it; a DInt
                // at offset 10 spans 10 to 12.
                int testa = v.Indirizzo.Offset, coda = testa + v.Indirizzo.Registri;
                if (voci.Count == 0)
                {
                    voci.Add(v);
                    inizio = testa;
                    fine = coda;
                    continue;
                }
                var fineNuova = Math.Max(fine, coda);
                // Example with registers: the open group covers 0 to 3, a field at 19 leaves a gap
                // of 16 and joins, while a field at 20 starts a new group; overlapping fields give
                // a negative gap and always join if the length fits.
                if (testa - fine <= buco && fineNuova - inizio <= massimo)
                {
                    voci.Add(v);
                    fine = fineNuova;
                    continue;
                }
                // The open group is closed with its length in registers or bits and the current
                // field starts the next one.
                gruppi.Add(new Gruppo(tabella.Key, inizio, fine - inizio, voci));
                voci = new List<Voce> { v };
                inizio = testa;
                fine = coda;
            }
            // The last open group of the table is closed here.
            if (voci.Count > 0)
                gruppi.Add(new Gruppo(tabella.Key, inizio, fine - inizio, voci));
        }
        return gruppi;
    }

    /// <summary>
    ///   Rilegge un gruppo andato in eccezione una zona alla volta. Se nessuna delle zone è
    ///   finita da sola tra quelle da leggere a parte, da qui in avanti lo diventano tutte.
    /// </summary>
    private async Task SpezzaAsync(
        Gruppo g,
        List<(AreaModbus Area, int Inizio, int Quanti)> chiavi,
        IReadOnlyList<(string Address, PlcDataType DataType)> items,
        PlcSample[] risultati,
        CancellationToken ct)
    {
        var qualcunoDaSolo = false;
        foreach (var chiave in chiavi)
        {
            ct.ThrowIfCancellationRequested();
            // Every field of the group that has exactly this key, so several fields at the same
            // address are read together.
            var voci = g.Voci.Where(v => v.Chiave == chiave).ToList();
            // A link closed while reading an earlier key leaves this key unread, with a bad sample
            // for each of its fields.
            if (!_collegato)
            {
                foreach (var v in voci)
                    risultati[v.Indice] = PlcSample.Bad(
                        items[v.Indice].Address, items[v.Indice].DataType, _clock.Now,
                        $"collegamento con {Endpoint} caduto durante questo giro: non letto");
                continue;
            }
            await LeggiGruppoAsync(new Gruppo(g.Area, chiave.Inizio, chiave.Quanti, voci), items, risultati, ct);
            // qualcunoDaSolo becomes true when, after its read, a key is found among the zones
            // read alone.
            if (_daSoli.Contains(chiave))
                qualcunoDaSolo = true;
        }
        // All keys are marked only when none of them is, so later calls read this group key by key
        // from the start.
        if (!qualcunoDaSolo)
        {
            foreach (var chiave in chiavi)
                _daSoli.Add(chiave);
        }
    }

    private object Decodifica(byte[] dati, int relativo, ModbusAddress indirizzo)
    {
        // Bits are packed starting from the lowest bit: relative position 10 is bit 2 of byte 1.
        if (DiBit(indirizzo.Area))
            return ((dati[relativo / 8] >> (relativo % 8)) & 1) == 1;
        // A bit inside a register: the two bytes form a big-endian word, then the bit is taken
        // from it; bit 3 of the second register is read from bytes 2 and 3.
        if (indirizzo.Bit is { } bit)
            return ((((dati[relativo * 2] << 8) | dati[relativo * 2 + 1]) >> bit) & 1) == 1;

        // The slice covers only this field's registers, starting at its position relative to the
        // start of the group.
        var registri = dati.AsSpan(relativo * 2, indirizzo.Registri * 2);
        // Several registers are reordered with the declared word order, which Analizza has already
        // required; one register is used as it came.
        var parole = indirizzo.Registri != 1
            ? OrdineParole.DaiRegistri(registri, _target.Ordine!.Value)
            : registri.ToArray();
        return indirizzo.DataType switch
        {
            PlcDataType.Int => (object)BinaryPrimitives.ReadInt16BigEndian(parole),
            PlcDataType.Word or PlcDataType.UInt => (object)BinaryPrimitives.ReadUInt16BigEndian(parole),
            PlcDataType.DInt => (object)BinaryPrimitives.ReadInt32BigEndian(parole),
            PlcDataType.DWord or PlcDataType.UDInt => (object)BinaryPrimitives.ReadUInt32BigEndian(parole),
            PlcDataType.Real => (object)BinaryPrimitives.ReadSingleBigEndian(parole),
            PlcDataType.LInt => (object)BinaryPrimitives.ReadInt64BigEndian(parole),
            PlcDataType.ULInt => (object)BinaryPrimitives.ReadUInt64BigEndian(parole),
            PlcDataType.LReal => (object)BinaryPrimitives.ReadDoubleBigEndian(parole),
            _ => throw new ModbusDriverException($"Tipo non gestito su Modbus: {indirizzo.DataType}")
        };
    }

    /// <summary>
    /// Converts a value into the big-endian bytes of its type, the reverse of Decodifica; v must be
    /// boxed as the exact type of the case, otherwise the unboxing cast throws
    /// InvalidCastException.
    /// </summary>
    private static byte[] CodificaBigEndian(PlcDataType tipo, object v)
    {
        byte[] dati;
        switch (tipo)
        {
            case PlcDataType.Int:
                dati = new byte[2];
                BinaryPrimitives.WriteInt16BigEndian(dati, (short)v);
                return dati;
            case PlcDataType.Word:
            case PlcDataType.UInt:
                dati = new byte[2];
                BinaryPrimitives.WriteUInt16BigEndian(dati, (ushort)v);
                return dati;
            case PlcDataType.DInt:
                dati = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(dati, (int)v);
                return dati;
            case PlcDataType.DWord:
            case PlcDataType.UDInt:
                dati = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(dati, (uint)v);
                return dati;
            case PlcDataType.Real:
                dati = new byte[4];
                BinaryPrimitives.WriteSingleBigEndian(dati, (float)v);
                return dati;
            case PlcDataType.LInt:
                dati = new byte[8];
                BinaryPrimitives.WriteInt64BigEndian(dati, (long)v);
                return dati;
            case PlcDataType.ULInt:
                dati = new byte[8];
                BinaryPrimitives.WriteUInt64BigEndian(dati, (ulong)v);
                return dati;
            case PlcDataType.LReal:
                dati = new byte[8];
                BinaryPrimitives.WriteDoubleBigEndian(dati, (double)v);
                return dati;
            default:
                throw new ModbusDriverException($"Tipo non gestito su Modbus: {tipo}");
        }
    }

    /// <summary>
    /// La scrittura per chi comanda: la via di <see cref="IPlcWriter"/>, poi la rilettura. Un rifiuto
    /// diventa un esito non accettato con il motivo, non un'eccezione.
    /// </summary>
    public async Task<PlcWriteOutcome> WriteAsync(string address, PlcDataType dataType, object value, CancellationToken ct = default)
    {
        var istante = _clock.Now;
        if (!PlcValueParser.TryConvert(value, dataType, out var convertito, out var rifiuto))
            return new PlcWriteOutcome(address, dataType, value, false, istante, null, rifiuto);
        try
        {
            await ((IPlcWriter)this).WriteAsync(address, dataType, convertito!, ct);
        }
        catch (Exception ex) when (ex is ModbusDriverException or PlcAddressException or ObjectDisposedException)
        {
            return new PlcWriteOutcome(address, dataType, convertito, false, istante, null, ex.Message);
        }
        return new PlcWriteOutcome(address, dataType, convertito, true, istante, await ReadAsync(address, dataType, ct), null);
    }

    /// <summary>
    /// Sends nothing to the device: it reports only the local connection flag and the clock, with
    /// the reason RUN/STOP cannot be read.
    /// </summary>
    public Task<PlcCpuState> ReadCpuStateAsync(CancellationToken ct = default)
        => Task.FromResult(new PlcCpuState(
            Protocol,
            Endpoint,
            _collegato ? "ONLINE" : "OFFLINE",
            _collegato,
            false,
            _clock.Now,
            "Il protocollo Modbus TCP standard non prevede lettura o comando remoto dello stato RUN/STOP della CPU.",
            null));

    /// <summary>
    /// The command is never sent; the reply carries the state of the link and a message that RUN or
    /// STOP is not supported.
    /// </summary>
    public Task<PlcCpuState> SetCpuModeAsync(bool run, CancellationToken ct = default)
        => Task.FromResult(new PlcCpuState(
            Protocol,
            Endpoint,
            _collegato ? "ONLINE" : "OFFLINE",
            _collegato,
            false,
            _clock.Now,
            "Il protocollo Modbus TCP standard non prevede comandi remoti di RUN/STOP della CPU.",
            $"Comando {(run ? "RUN" : "STOP")} non supportato su protocollo Modbus TCP."));

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set before waiting, so connecting fails and reconnecting stops even while the gate is
        // still held.
        _disposed = true;
        // Same five-second limit as Disconnect, and the slot is released only if it was taken.
        var giusto = _gate.Wait(TimeSpan.FromSeconds(5));
        try
        {
            Chiudi();
        }
        finally
        {
            if (giusto)
                _gate.Release();
        }
    }

    /// <summary>
    /// Indice is the position in the caller's list; Indirizzo is the parsed address that gives the
    /// table, offset and width.
    /// </summary>
    private sealed record Voce(int Indice, ModbusAddress Indirizzo)
    {
        /// <summary>
        /// A zone is identified by table, offset and width, so fields with the same address and
        /// width share the key used in _daSoli.
        /// </summary>
        public (AreaModbus Area, int Inizio, int Quanti) Chiave
            => (Indirizzo.Area, Indirizzo.Offset, Indirizzo.Registri);
    }

    /// <summary>
    /// One request: the table, its first offset, its length in registers or bits, and the fields
    /// whose values are taken from the reply.
    /// </summary>
    private sealed record Gruppo(AreaModbus Area, int Inizio, int Quanti, List<Voce> Voci);
}
