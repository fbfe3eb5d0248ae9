/*
 * Drives one S7 controller over TCP through a single Sharp7 client, and serializes every use of
 * that client behind a one-slot semaphore. ConnectAsync records that a connection was asked for.
 * From then on each read, write or CPU call first reopens a dropped session under the semaphore,
 * then runs the blocking library call on a background thread. ReadManyAsync parses addresses,
 * groups them per area and DB into byte windows, reads each window once, and splits a failing
 * window in half until the error rests on single items. Failures come back as bad samples or
 * failed outcomes, while cancellation is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sharp7;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Controllo comune e lettura campioni di un <strong>PLC Siemens S7</strong>,
/// parlato via S7 sopra TCP.
/// </summary>
public sealed partial class S7Driver : IPlcController, IPlcReader, IDisposable
{
    /// <summary>
    /// Dimensione massima della finestra che un'unica lettura deve contenere.
    /// </summary>
    private const int FinestraMassima = 200;

    /// <summary>
    /// Buco massimo accettato tra due elementi di una stessa finestra.
    /// </summary>
    private const int BucoMassimo = 32;

    /// <summary>
    /// Gives host, port, rack and slot for the connection, and the text used as Endpoint in every
    /// message.
    /// </summary>
    private readonly S7Target _target;
    /// <summary>
    /// Supplies every timestamp put on samples, write outcomes and CPU states.
    /// </summary>
    private readonly IClockLike _clock;
    /// <summary>
    /// The only client instance; it is reused across reconnects and is touched only while _gate is
    /// held or during shutdown.
    /// </summary>
    private readonly S7Client _client;
    /// <summary>
    /// Holds one slot, so at most one operation talks to the controller at a time; every public
    /// operation releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    /// <summary>
    /// Vero quando il collegamento è stato chiesto esplicitamente: solo allora
    /// una sessione caduta viene riaperta da sé.
    /// </summary>
    private volatile bool _collegatoVolontario;

    /// <summary>
    /// Set once by Dispose and checked by the reconnect helper so that no session is reopened after
    /// disposal.
    /// </summary>
    private bool _disposed;

    public S7Driver(S7Target target, IClockLike clock)
    {
        _target = target;
        _clock = clock;
        // The timeouts are in milliseconds, so a dead host fails a connect, send or receive after
        // about 3 s.
        _client = new S7Client { PLCPort = _target.Port, ConnTimeout = 3000, SendTimeout = 3000, RecvTimeout = 3000 };
        _gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Letture spedite a questa CPU.
    /// </summary>
    public long TelegrammiInviati { get; private set; }

    public string Protocol => "S7";

    /// <summary>
    /// Reports the library's live socket state, which can be true or false independently of whether
    /// a connection was requested.
    /// </summary>
    public bool IsConnected => _client.Connected;

    public string Endpoint => _target.Describe();

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        // The wait honours cancellation, and the gate is taken before the try, so a cancelled wait
        // never reaches the Release in finally.
        await _gate.WaitAsync(ct);
        try
        {
            // Already connected: only the intent is recorded, so later operations will reconnect
            // after a drop.
            if (_client.Connected) { _collegatoVolontario = true; return true; }

            // Bloccante dentro: la libreria non ha operazioni asincrone, e il
            // timeout di risposta sta a 3 s (impostato sopra).
            int x = await Task.Run(() => _client.ConnectTo(_target.Host, _target.Rack, _target.Slot), ct);
            // A failed connect throws rather than returning false, and leaves _collegatoVolontario
            // untouched, so an earlier intent is neither set nor cleared.
            if (x != 0) throw new S7DriverException($"Collegamento a {Endpoint} non riuscito: {_client.ErrorText(x)} (codice {x}).");

            _collegatoVolontario = true;
            return true;
        }
        finally { _gate.Release(); }
    }

    public void Disconnect()
    {
        // The intent is cleared before waiting, so an operation still holding the gate will not
        // reopen the session.
        _collegatoVolontario = false;
        // Waits at most 5 s for a running operation and closes the socket even when the wait times
        // out.
        bool hoAcquisito = _gate.Wait(TimeSpan.FromSeconds(5));
        try { ChiudiSenzaCancello(); }
        finally { if (hoAcquisito) _gate.Release(); }
    }

    /// <summary>
    /// Chiusura nuda, da chiamare solo a cancello già acquisito o quando non ci
    /// può correre altro.
    /// </summary>
    private void ChiudiSenzaCancello()
    {
        try { _client.Disconnect(); } catch { /* già giù */ }
    }

    /// <summary>
    /// Da chiamare sotto cancello. Se il collegamento è stato chiesto ma la
    /// sessione è caduta, la riapre.
    /// </summary>
    private bool AssicuraCollegamentoSottoCancello()
    {
        // Reconnection happens only after an explicit ConnectAsync and never after Dispose; in
        // both other cases the caller reports "not connected".
        if (!_collegatoVolontario || _disposed) return false;
        if (_client.Connected) return true;

        // Rotta: la si butta prima di ricomporla.
        ChiudiSenzaCancello();
        // Blocking connect: callers run this helper through Task.Run or from code already on a
        // background thread, and a non-zero library code means false.
        return _client.ConnectTo(_target.Host, _target.Rack, _target.Slot) == 0;
    }

    public async Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default)
    {
        // Parse failures are stamped with this first timestamp, while later results take a fresh
        // one after the I/O.
        var now = _clock.Now;

        if (!PlcAddress.TryParse(address, dataType, out var parsed, out var error))
            return PlcSample.Bad(address, dataType, now, error);

        // Quick exit before waiting on the gate; the intent is checked again inside the helper,
        // because Disconnect may clear it meanwhile.
        if (!_collegatoVolontario)
            return PlcSample.Bad(address, dataType, now, $"non collegato a {Endpoint}: senza campione non si può affermare lo stato attuale");

        await _gate.WaitAsync(ct);
        try
        {
            // Sotto cancello: riconnettere prima di prendere il cancello elude la
            // serializzazione.
            if (!await Task.Run(AssicuraCollegamentoSottoCancello, ct))
                return PlcSample.Bad(address, dataType, _clock.Now, $"non collegato a {Endpoint}: senza campione non si può affermare lo stato attuale");

            // Sized to the parsed address, for example 4 bytes for a DInt, so the read starts at
            // offset 0 of this buffer.
            var buffer = new byte[parsed.ByteCount];
            // Bloccante dentro la libreria: va spostata su un thread di sfondo.
            int code = await Task.Run(() =>
            {
                int t = LeggiByte(parsed, buffer);
                // Retries once, and only when the failure came with a dropped session that the
                // helper could reopen; a protocol error on a live session is returned as it is.
                if (t != 0 && !_client.Connected && AssicuraCollegamentoSottoCancello()) t = LeggiByte(parsed, buffer);
                return t;
            }, ct);

            if (code != 0)
                return PlcSample.Bad(address, dataType, _clock.Now, $"{_client.ErrorText(code)} (codice {code})");

            // Offset 0 is passed because this buffer holds only the requested item.
            return PlcSample.Good(address, dataType, Decodifica(buffer, 0, parsed), _clock.Now);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from the filter so it reaches the caller, while every other
            // failure, such as an unsupported area, becomes a bad sample.
            return PlcSample.Bad(address, dataType, _clock.Now, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Legge più indirizzi aggregando quelli di una stessa area e di uno stesso DB
    /// in finestre a buco limitato.
    /// </summary>
    public async Task<IReadOnlyList<PlcSample>> ReadManyAsync(IReadOnlyList<(string Address, PlcDataType DataType)> items, CancellationToken ct = default)
    {
        // Holds one slot per input item in input order; every slot is filled by a parse error, a
        // not-connected sample, a window result or the catch block.
        var risultati = new PlcSample[items.Count];
        var now = _clock.Now;

        // Keeps the original index with each parsed address so window results can be written back
        // to the right slot.
        var validi = new List<(int Indice, PlcAddress Address, PlcDataType DataType)>();
        for (int i = 0; i < items.Count; i++)
        {
            if (PlcAddress.TryParse(items[i].Address, items[i].DataType, out var parsed, out var error))
                validi.Add((i, parsed, items[i].DataType));
            else
                risultati[i] = PlcSample.Bad(items[i].Address, items[i].DataType, now, error);
        }

        // Only valid items are marked here; slots for invalid addresses already hold their parse
        // error.
        if (!_collegatoVolontario)
        {
            foreach (var v in validi)
                risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, now,
                    $"non collegato a {Endpoint}: senza campione non si puo' affermare lo stato attuale");
            return risultati;
        }

        await _gate.WaitAsync(ct);
        try
        {
            // Sotto cancello, come in ReadAsync.
            if (!await Task.Run(AssicuraCollegamentoSottoCancello, ct))
            {
                var adesso = _clock.Now;
                foreach (var v in validi)
                    risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, adesso,
                        $"non collegato a {Endpoint}: senza campione non si puo' affermare lo stato attuale");
                return risultati;
            }

            // Windows are read one by one under the same gate hold, and cancellation is checked
            // between windows; results already stored are kept if it fires.
            foreach (var finestra in Finestre(validi))
            {
                ct.ThrowIfCancellationRequested();
                await Task.Run(() => LeggiFinestra(finestra, items, risultati), ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Nessun risultato deve restare nullo.
            foreach (var v in validi)
                risultati[v.Indice] ??= PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, _clock.Now, ex.Message);
        }
        finally
        {
            _gate.Release();
        }

        return risultati;
    }

    /// <summary>
    /// Raduna gli indirizzi per area e DB, e all'interno di ciascun gruppo in
    /// finestre che rispettano <see cref="FinestraMassima"/> e
    /// <see cref="BucoMassimo"/>.
    /// </summary>
    private static List<Finestra> Finestre(List<(int Indice, PlcAddress Address, PlcDataType DataType)> validi)
    {
        var finestre = new List<Finestra>();
        // Items in different areas or DBs are never combined; each area and DB pair gets its own
        // list of windows.
        foreach (var gruppo in validi.GroupBy(v => (v.Address.Area, v.Address.DbNumber)))
        {
            // Sorting by offset lets one forward pass build windows, so the input order of the
            // items does not matter.
            var ordinati = gruppo.OrderBy(v => v.Address.ByteOffset).ToList();
            var correnti = new List<(int Indice, PlcAddress Address, PlcDataType DataType)>();
            var inizio = 0;
            var fine = 0;

            foreach (var v in ordinati)
            {
                var i0 = v.Address.ByteOffset;
                var i1 = v.Address.ByteOffset + v.Address.ByteCount;
                // The first item of a group opens a window spanning its own bytes.
                if (correnti.Count == 0) { correnti.Add(v); inizio = i0; fine = i1; continue; }

                // Overlapping items give a negative gap and are always accepted; Math.Max keeps
                // the end from shrinking when an item lies inside the window.
                var nuovaFine = Math.Max(fine, i1);
                // Example in one DB: items at 0 (4 bytes), 10 (2 bytes) and 60 (4 bytes). The item
                // at 10 has a gap of 6 and a span of 12, so it joins and gives window 0 with
                // length 12. The item at 60 has a gap of 48, which exceeds 32, so it starts a new
                // window at 60 with length 4.
                if (i0 - fine <= BucoMassimo && nuovaFine - inizio <= FinestraMassima) { correnti.Add(v); fine = nuovaFine; continue; }

                // The list is copied before the next window starts, so each window owns its
                // element list.
                finestre.Add(new Finestra(gruppo.Key.Area, gruppo.Key.DbNumber, inizio, fine - inizio, correnti.ToList()));
                correnti = [v];
                inizio = i0;
                fine = i1;
            }
            // Closes the last window of the group, which the loop itself never emits.
            if (correnti.Count > 0) finestre.Add(new Finestra(gruppo.Key.Area, gruppo.Key.DbNumber, inizio, fine - inizio, correnti.ToList()));
        }
        return finestre;
    }

    /// <param name="Inizio">Offset in byte del primo elemento della finestra.</param>
    /// <param name="Lunghezza">Lunghezza della finestra in byte.</param>
    private sealed record Finestra(PlcArea Area, int DbNumber, int Inizio, int Lunghezza, List<(int Indice, PlcAddress Address, PlcDataType DataType)> Elementi);

    private void LeggiFinestra(Finestra finestra, IReadOnlyList<(string Address, PlcDataType DataType)> items, PlcSample[] risultati)
    {
        var buffer = new byte[finestra.Lunghezza];
        // A synthetic Byte address at the window start; its own length is ignored because the
        // window length is passed as quanti.
        var indirizzoFinestra = new PlcAddress(finestra.Area, finestra.DbNumber, finestra.Inizio, 0, PlcDataType.Byte, $"finestra {finestra.Inizio}+{finestra.Lunghezza}");
        var code = LeggiByte(indirizzoFinestra, buffer, quanti: finestra.Lunghezza);
        // Same single retry rule as ReadAsync: the window is re-read only after a drop that the
        // helper could reopen.
        if (code != 0 && !_client.Connected && AssicuraCollegamentoSottoCancello()) code = LeggiByte(indirizzoFinestra, buffer, quanti: finestra.Lunghezza);

        // Se la finestra fallisce a sessione viva, la si divide a metà e si
        // rilegge ogni parte, così l'errore resta agli elementi che lo causano.
        if (code != 0 && finestra.Elementi.Count > 1 && _client.Connected)
        {
            // Example: 5 elements give halves of 2 and 3, each regrouped by Finestre. The
            // recursion stops at windows of one element, which take the error themselves.
            var meta = finestra.Elementi.Count / 2;
            var q = finestra.Elementi.Take(meta).ToList();
            var r = finestra.Elementi.Skip(meta).ToList();
            // The halves may come back as several narrower windows, and each one is read and, if
            // needed, split again.
            foreach (var sotto in new[] { Finestre(q), Finestre(r) }.SelectMany(x => x)) LeggiFinestra(sotto, items, risultati);
            return;
        }

        var istante = _clock.Now;
        foreach (var (indice, parsed, dataType) in finestra.Elementi)
        {
            // With the session down or a single element, every element in the window gets the same
            // library error.
            if (code != 0) risultati[indice] = PlcSample.Bad(items[indice].Address, dataType, istante, $"{_client.ErrorText(code)} (codice {code})");
            else risultati[indice] = PlcSample.Good(items[indice].Address, dataType, Decodifica(buffer, parsed.ByteOffset - finestra.Inizio, parsed), istante);
        }
    }

    /// <summary>
    /// Legge byte dall'area dell'indirizzo; <paramref name="quanti"/>, se dato,
    /// sostituisce la lunghezza dell'indirizzo.
    /// </summary>
    private int LeggiByte(PlcAddress a, byte[] buffer, int? quanti = null)
    {
        var da = quanti ?? a.ByteCount;
        // Counts every request sent, including retries, split halves and write read-backs.
        TelegrammiInviati++;
        return a.Area switch
        {
            PlcArea.DataBlock => _client.DBRead(a.DbNumber, a.ByteOffset, da, buffer),
            PlcArea.Memory    => _client.MBRead(a.ByteOffset, da, buffer),
            PlcArea.Input     => _client.EBRead(a.ByteOffset, da, buffer),
            PlcArea.Output    => _client.ABRead(a.ByteOffset, da, buffer),
            _ => throw new S7DriverException($"Area non gestita: {a.Area}")
        };
    }

    public async Task<PlcWriteOutcome> WriteAsync(string address, PlcDataType dataType, object value, CancellationToken ct = default)
    {
        var now = _clock.Now;

        if (!PlcAddress.TryParse(address, dataType, out var parsed, out var addrError))
            return new PlcWriteOutcome(address, dataType, value, false, now, null, addrError);

        // The value is converted before any I/O, and the outcome reports the converted value from
        // here on, or the raw value if conversion fails.
        if (!PlcValueParser.TryConvert(value, dataType, out var convertito, out var valueError))
            return new PlcWriteOutcome(address, dataType, value, false, now, null, valueError);

        if (!_collegatoVolontario)
            return new PlcWriteOutcome(address, dataType, convertito, false, now, null, $"Non collegato a {Endpoint}: aprire prima la connessione.");

        await _gate.WaitAsync(ct);
        try
        {
            if (!await Task.Run(AssicuraCollegamentoSottoCancello, ct))
                return new PlcWriteOutcome(address, dataType, convertito, false, _clock.Now, null, $"Non collegato a {Endpoint}.");

            // The write is stamped with the time just before sending, not the time after the
            // read-back.
            var istanteInvio = _clock.Now;
            int code = await Task.Run(() => ScriviSottoCancello(parsed, convertito), ct);

            if (code != 0) return new PlcWriteOutcome(address, dataType, convertito, false, istanteInvio, null, $"{_client.ErrorText(code)} (codice {code})");

            var bufferRilettura = new byte[parsed.ByteCount];
            // The read-back is not retried; its failure becomes a bad sample inside a write that
            // is still reported as successful.
            int codeRead = await Task.Run(() => LeggiByte(parsed, bufferRilettura), ct);

            var ritorno = codeRead == 0
                ? PlcSample.Good(address, dataType, Decodifica(bufferRilettura, 0, parsed), _clock.Now)
                : PlcSample.Bad(address, dataType, _clock.Now, $"{_client.ErrorText(codeRead)} (codice {codeRead})");

            // Success means the write itself returned 0, and the read-back sample shows what the
            // controller holds now.
            return new PlcWriteOutcome(address, dataType, convertito, true, istanteInvio, ritorno, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new PlcWriteOutcome(address, dataType, convertito, false, _clock.Now, null, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    private int ScriviSottoCancello(PlcAddress a, object convertito)
    {
        if (a.DataType == PlcDataType.Bool)
        {
            // Il bit si scrive da solo, indirizzato in bit, senza toccare il
            // resto del byte.
            var area = a.Area switch
            {
                PlcArea.DataBlock => S7Area.DB,
                PlcArea.Memory    => S7Area.MK,
                PlcArea.Input     => S7Area.PE,
                PlcArea.Output    => S7Area.PA,
                _ => throw new S7DriverException($"Area non gestita: {a.Area}")
            };
            var dbNumber = a.Area == PlcArea.DataBlock ? a.DbNumber : 0;
            // The library's Bit length takes a bit address; for example, byte 3 bit 5 becomes 3 *
            // 8 + 5 = 29.
            var bit = a.ByteOffset * 8 + a.BitOffset;
            var dato = new[] { (byte)((bool)convertito ? 1 : 0) };
            return _client.WriteArea(area, dbNumber, bit, 1, S7WordLength.Bit, dato);
        }

        // The S7 setters store the value big-endian at offset 0, filling the whole buffer sized by
        // ByteCount.
        var buffer = new byte[a.ByteCount];
        switch (a.DataType)
        {
            // These are unboxing casts, so the converted object must have exactly this type or an
            // InvalidCastException reaches WriteAsync's catch.
            case PlcDataType.Byte:  S7.SetByteAt(buffer, 0, (byte)convertito); break;
            case PlcDataType.Int:   S7.SetIntAt(buffer, 0, (short)convertito); break;
            case PlcDataType.Word:  S7.SetWordAt(buffer, 0, (ushort)convertito); break;
            case PlcDataType.DInt:  S7.SetDIntAt(buffer, 0, (int)convertito); break;
            case PlcDataType.DWord: S7.SetDWordAt(buffer, 0, (uint)convertito); break;
            case PlcDataType.Real:  S7.SetRealAt(buffer, 0, (float)convertito); break;
            default: throw new S7DriverException($"Tipo non gestito: {a.DataType}");
        }

        // Non-bit types go out as a whole-byte write at the address's offset in the chosen area.
        return a.Area switch
        {
            PlcArea.DataBlock => _client.DBWrite(a.DbNumber, a.ByteOffset, buffer.Length, buffer),
            PlcArea.Memory    => _client.MBWrite(a.ByteOffset, buffer.Length, buffer),
            PlcArea.Input     => _client.EBWrite(a.ByteOffset, buffer.Length, buffer),
            PlcArea.Output    => _client.ABWrite(a.ByteOffset, buffer.Length, buffer),
            _ => throw new S7DriverException($"Area non gestita: {a.Area}")
        };
    }

    public async Task<PlcCpuState> ReadCpuStateAsync(CancellationToken ct = default)
    {
        // Without a requested connection the result is reported OFFLINE with no I/O and without
        // waiting on the gate.
        if (!_collegatoVolontario) return new PlcCpuState(Protocol, Endpoint, "OFFLINE", false, false, _clock.Now, null, "Non collegato alla CPU.");

        await _gate.WaitAsync(ct);
        try
        {
            if (!await Task.Run(AssicuraCollegamentoSottoCancello, ct))
                return new PlcCpuState(Protocol, Endpoint, "OFFLINE", false, false, _clock.Now, null, "Collegamento alla CPU non disponibile.");

            return await Task.Run(StatoCpuSottoCancello, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The reported state follows the live socket, so an exception with the session still
            // open is reported ONLINE.
            return new PlcCpuState(Protocol, Endpoint, _client.Connected ? "ONLINE" : "OFFLINE", _client.Connected, false, _clock.Now, null, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<PlcCpuState> SetCpuModeAsync(bool run, CancellationToken ct = default)
    {
        if (!_collegatoVolontario) return new PlcCpuState(Protocol, Endpoint, "OFFLINE", false, false, _clock.Now, null, "Non collegato alla CPU.");

        await _gate.WaitAsync(ct);
        try
        {
            if (!await Task.Run(AssicuraCollegamentoSottoCancello, ct))
                return new PlcCpuState(Protocol, Endpoint, "OFFLINE", false, false, _clock.Now, null, "Collegamento alla CPU non disponibile.");

            return await Task.Run(() =>
            {
                var code = run ? _client.PlcHotStart() : _client.PlcStop();
                // Se il riavvio a caldo va a vuoto, si prova il riavvio a freddo.
                if (run && code != 0 && _client.Connected) code = _client.PlcColdStart();

                // The state is re-read after every command, because the return code alone does not
                // decide the result.
                var stato = StatoCpuSottoCancello();
                // Conta lo stato riletto: se corrisponde a quello chiesto il
                // comando è riuscito anche con codice diverso da 0.
                var esitoUtenteOk = run && string.Equals(stato.OperatingState, "RUN", StringComparison.OrdinalIgnoreCase)
                                 || !run && string.Equals(stato.OperatingState, "STOP", StringComparison.OrdinalIgnoreCase);
                if (code != 0 && !esitoUtenteOk)
                {
                    // A refused command leaves the status read intact but marks run/stop control
                    // unavailable, and keeps any limitation text already set.
                    var rifiuto = stato with
                    {
                        CanControlRunStop = false,
                        LimitationReason = stato.LimitationReason ?? "Il firmware della CPU rifiuta il comando RUN/STOP su S7 classico porta 102 (tipico di S7-1200/1500)."
                    };
                    return rifiuto with { Error = $"Comando {(run ? "RUN" : "STOP")} rifiutato dalla CPU: {_client.ErrorText(code)} (codice {code})." };
                }
                return stato;
            }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new PlcCpuState(Protocol, Endpoint, _client.Connected ? "ONLINE" : "OFFLINE", _client.Connected, false, _clock.Now, null, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Legge lo stato RUN/STOP della CPU; da chiamare sotto cancello.
    /// </summary>
    private PlcCpuState StatoCpuSottoCancello()
    {
        var status = 0;
        // status is filled by the library only when the call succeeds; a non-zero code is handled
        // before it is used.
        var code = _client.PlcGetStatus(ref status);
        var adesso = _clock.Now;
        // A failed status read is returned as a limitation without an error, and the control flag
        // is false.
        if (code != 0) return new PlcCpuState(Protocol, Endpoint, _client.Connected ? "ONLINE" : "OFFLINE", _client.Connected, false, adesso, "Connesso, ma la CPU non espone stato/telecomando RUN-STOP su S7 porta 102 (" + _client.ErrorText(code) + " — bloccato dal firmware su S7-1200/1500).", null);

        var stato = status switch
        {
            S7Consts.S7CpuStatusStop => "STOP",
            S7Consts.S7CpuStatusRun => "RUN",
            _ => "ONLINE"
        };
        return new PlcCpuState(Protocol, Endpoint, stato, true, stato is "RUN" or "STOP", adesso, stato is "RUN" or "STOP" ? null : "La CPU non riporta uno stato RUN/STOP distinto su S7 porta 102.", null);
    }

    /// <summary>
    /// Reads the item's type at the given offset of a window or single-item buffer; Bool also uses
    /// the bit offset within that byte.
    /// </summary>
    private static object Decodifica(byte[] b, int offset, PlcAddress a) => a.DataType switch
    {
        PlcDataType.Bool  => S7.GetBitAt(b, offset, a.BitOffset),
        PlcDataType.Byte  => b[offset],
        PlcDataType.Int   => S7.GetIntAt(b, offset),
        PlcDataType.Word  => S7.GetWordAt(b, offset),
        PlcDataType.DInt  => S7.GetDIntAt(b, offset),
        PlcDataType.DWord => S7.GetDWordAt(b, offset),
        PlcDataType.Real  => S7.GetRealAt(b, offset),
        _ => throw new S7DriverException($"Tipo non gestito: {a.DataType}")
    };

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        // Both flags are set before the wait, so an operation still running cannot reopen the
        // session once it is closed.
        _collegatoVolontario = false;
        // Sotto cancello, dentro un tempo limitato: il Dispose arriva anche
        // quando qualche operazione è ancora a metà.
        bool hoAcquisito = _gate.Wait(TimeSpan.FromSeconds(5));
        try
        {
            ChiudiSenzaCancello();
        }
        finally
        {
            if (hoAcquisito) _gate.Release();
        }
    }
}

/// <summary>
/// Thrown for failed connects and for areas or data types with no mapping; the read and write paths
/// turn it into bad results.
/// </summary>
public sealed class S7DriverException : Exception
{
    public S7DriverException(string message) : base(message) { }
}
