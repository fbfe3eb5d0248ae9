using Sharp7;

namespace Zalvoro.V2.Drivers;

public sealed class S7Driver : IPlcReader, IPlcWriter
{
    private readonly S7Target _target;
    private readonly IClockLike _clock;
    private readonly S7Client _client;
    private readonly SemaphoreSlim _gate;
    private bool _disposed;

    private const int FinestraMassima = 200;
    private const int BucoMassimo = 32;

    /// <remarks>
    /// <c>IsConnected</c> rispecchia lo stato che ha registrato il collegamento,
    /// non una verifica di raggiungibilità del PLC in questo istante.
    /// Il numero di telegrammi è il dato di diagnostica.
    /// </remarks>
    public S7Driver(S7Target target, IClockLike clock)
    {
        _target = target;
        _clock = clock;
        _client = new S7Client
        {
            PLCPort = _target.Port
        };
        _gate = new SemaphoreSlim(1, 1);
    }

    public long TelegrammiInviati { get; private set; }

    public string Protocol => "S7";

    public bool IsConnected => _client.Connected;

    public string Endpoint => _target.Describe();

    /// <remarks>
    /// Il collegamento è sincrono: gira fuori dal thread chiamante, e il gate fa
    /// attendere le operazioni in corso invece di rispondere prima del tempo.
    /// </remarks>
    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_client.Connected)
                return true;
            var codice = await Task.Run(() => _client.ConnectTo(_target.Host, _target.Rack, _target.Slot), ct);
            if (codice != 0)
                throw new S7DriverException($"Collegamento a {Endpoint} non riuscito: {_client.ErrorText(codice)} (codice {codice}).");
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Disconnect()
    {
        try
        {
            _client.Disconnect();
        }
        catch (Exception)
        {
            // Senza collegamento aperto non c'è nulla da chiudere: nessun effetto diverso.
        }
    }

    public async Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default)
    {
        var ora = _clock.Now;
        if (!PlcAddress.TryParse(address, dataType, out var indirizzo, out var errore))
            return PlcSample.Bad(address, dataType, ora, errore!);
        if (!_client.Connected)
            return PlcSample.Bad(address, dataType, ora, $"non collegato a {Endpoint}: senza campione non si può affermare lo stato attuale");

        await _gate.WaitAsync(ct);
        try
        {
            var buffer = new byte[indirizzo!.ByteCount];
            var codice = await Task.Run(() => LeggiByte(indirizzo, buffer), ct);
            if (codice != 0)
                return PlcSample.Bad(address, dataType, _clock.Now, $"{_client.ErrorText(codice)} (codice {codice})");
            return PlcSample.Good(address, dataType, Decodifica(buffer, 0, indirizzo), _clock.Now);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return PlcSample.Bad(address, dataType, _clock.Now, e.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<PlcSample>> ReadManyAsync(IReadOnlyList<(string Address, PlcDataType DataType)> items, CancellationToken ct = default)
    {
        var risultati = new PlcSample[items.Count];
        var ora = _clock.Now;

        var validi = new List<(int Indice, PlcAddress Indirizzo, PlcDataType Tipo)>();
        for (var i = 0; i < items.Count; i++)
        {
            if (PlcAddress.TryParse(items[i].Address, items[i].DataType, out var indirizzo, out var errore))
            {
                validi.Add((i, indirizzo!, items[i].DataType));
            }
            else
            {
                risultati[i] = PlcSample.Bad(items[i].Address, items[i].DataType, ora, errore!);
            }
        }

        if (!_client.Connected)
        {
            foreach (var v in validi)
            {
                risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, ora,
                    $"non collegato a {Endpoint}: senza campione non si puo' affermare lo stato attuale");
            }
            return risultati;
        }

        await _gate.WaitAsync(ct);
        try
        {
            foreach (var finestra in Finestre(validi))
            {
                ct.ThrowIfCancellationRequested();
                await Task.Run(() => LeggiFinestra(finestra, items, risultati), ct);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Un errore non deve cancellare i valori già letti: quelli restano buoni,
            // i rimanenti diventano non disponibili con il motivo.
            foreach (var v in validi)
            {
                risultati[v.Indice] ??= PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, _clock.Now, e.Message);
            }
        }
        finally
        {
            _gate.Release();
        }

        return risultati;
    }

    private static List<Finestra> Finestre(List<(int Indice, PlcAddress Indirizzo, PlcDataType Tipo)> validi)
    {
        var risultato = new List<Finestra>();
        foreach (var gruppo in validi.GroupBy(v => (v.Indirizzo.Area, v.Indirizzo.DbNumber)))
        {
            var ordinati = gruppo.OrderBy(v => v.Indirizzo.ByteOffset).ToList();
            var corrente = new List<(int Indice, PlcAddress Indirizzo, PlcDataType Tipo)>();
            int inizio = 0, fine = 0;

            foreach (var v in ordinati)
            {
                var inizioV = v.Indirizzo.ByteOffset;
                var fineV = v.Indirizzo.ByteOffset + v.Indirizzo.ByteCount;
                if (corrente.Count == 0)
                {
                    corrente.Add(v);
                    inizio = inizioV;
                    fine = fineV;
                    continue;
                }
                var nuovaFine = Math.Max(fine, fineV);
                if (inizioV - fine <= BucoMassimo && nuovaFine - inizio <= FinestraMassima)
                {
                    corrente.Add(v);
                    fine = nuovaFine;
                    continue;
                }
                risultato.Add(new Finestra(gruppo.Key.Area, gruppo.Key.DbNumber, inizio, fine - inizio, corrente.ToList()));
                corrente = new List<(int Indice, PlcAddress Indirizzo, PlcDataType Tipo)> { v };
                inizio = inizioV;
                fine = fineV;
            }
            if (corrente.Count > 0)
                risultato.Add(new Finestra(gruppo.Key.Area, gruppo.Key.DbNumber, inizio, fine - inizio, corrente.ToList()));
        }
        return risultato;
    }

    private void LeggiFinestra(
        Finestra finestra,
        IReadOnlyList<(string Address, PlcDataType DataType)> items,
        PlcSample[] risultati)
    {
        var buffer = new byte[finestra.Lunghezza];
        var conIl = new PlcAddress(finestra.Area, finestra.DbNumber, finestra.Inizio, 0, PlcDataType.Byte, $"finestra {finestra.Inizio}+{finestra.Lunghezza}");
        var codice = LeggiByte(conIl, buffer, finestra.Lunghezza);
        var ora = _clock.Now;

        foreach (var (indice, indirizzo, tipo) in finestra.Elementi)
        {
            if (codice != 0)
            {
                risultati[indice] = PlcSample.Bad(items[indice].Address, tipo, ora, $"{_client.ErrorText(codice)} (codice {codice})");
                continue;
            }
            var offset = indirizzo.ByteOffset - finestra.Inizio;
            risultati[indice] = PlcSample.Good(items[indice].Address, tipo, Decodifica(buffer, offset, indirizzo), ora);
        }
    }

    public async Task<bool> WriteAsync(string address, PlcDataType dataType, object value, CancellationToken ct = default)
    {
        var indirizzo = PlcAddress.Parse(address, dataType);
        if (!_client.Connected)
            throw new S7DriverException($"Non collegato a {Endpoint}: la scrittura non parte.");

        await _gate.WaitAsync(ct);
        try
        {
            var buffer = new byte[indirizzo.ByteCount];

            if (indirizzo.DataType == PlcDataType.Bool)
            {
                // Scrivere un bit non può modificare il byte intero senza rileggerlo:
                // i bit vicini sono di chi controlla il processo, e cambiarli è un
                // fatto, non un effetto collaterale da tacere.
                var lettura = await Task.Run(() => LeggiByte(indirizzo, buffer), ct);
                if (lettura != 0)
                    throw new S7DriverException($"Lettura del byte contenente {address} non riuscita prima della scrittura: {_client.ErrorText(lettura)}. Scrivere il bit senza leggere il byte cambierebbe anche i bit vicini.");
            }

            Codifica(buffer, 0, indirizzo, value);
            var codice = await Task.Run(() => ScriviByte(indirizzo, buffer), ct);
            if (codice != 0)
                throw new S7DriverException($"Scrittura di {address} non riuscita: {_client.ErrorText(codice)} (codice {codice}).");
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private int LeggiByte(PlcAddress a, byte[] buffer, int? quanti = null)
    {
        var lunghezza = quanti ?? a.ByteCount;
        TelegrammiInviati++;
        return a.Area switch
        {
            PlcArea.DataBlock => _client.DBRead(a.DbNumber, a.ByteOffset, lunghezza, buffer),
            PlcArea.Memory => _client.MBRead(a.ByteOffset, lunghezza, buffer),
            PlcArea.Input => _client.EBRead(a.ByteOffset, lunghezza, buffer),
            PlcArea.Output => _client.ABRead(a.ByteOffset, lunghezza, buffer),
            _ => throw new S7DriverException($"Area non gestita: {a.Area}")
        };
    }

    private int ScriviByte(PlcAddress a, byte[] buffer)
    {
        TelegrammiInviati++;
        return a.Area switch
        {
            PlcArea.DataBlock => _client.DBWrite(a.DbNumber, a.ByteOffset, a.ByteCount, buffer),
            PlcArea.Memory => _client.MBWrite(a.ByteOffset, a.ByteCount, buffer),
            PlcArea.Input => _client.EBWrite(a.ByteOffset, a.ByteCount, buffer),
            PlcArea.Output => _client.ABWrite(a.ByteOffset, a.ByteCount, buffer),
            _ => throw new S7DriverException($"Area non gestita: {a.Area}")
        };
    }

    private static object Decodifica(byte[] b, int offset, PlcAddress a)
    {
        return a.DataType switch
        {
            PlcDataType.Bool => S7.GetBitAt(b, offset, a.BitOffset),
            PlcDataType.Byte => b[offset],
            PlcDataType.Int => S7.GetIntAt(b, offset),
            PlcDataType.Word => S7.GetWordAt(b, offset),
            PlcDataType.DInt => S7.GetDIntAt(b, offset),
            PlcDataType.DWord => S7.GetDWordAt(b, offset),
            PlcDataType.Real => S7.GetRealAt(b, offset),
            _ => throw new S7DriverException($"Tipo non gestito: {a.DataType}")
        };
    }

    private static void Codifica(byte[] b, int offset, PlcAddress a, object value)
    {
        try
        {
            switch (a.DataType)
            {
                case PlcDataType.Bool:
                    S7.SetBitAt(b, offset, a.BitOffset, Convert.ToBoolean(value));
                    break;
                case PlcDataType.Byte:
                    b[offset] = Convert.ToByte(value);
                    break;
                case PlcDataType.Int:
                    S7.SetIntAt(b, offset, Convert.ToInt16(value));
                    break;
                case PlcDataType.Word:
                    S7.SetWordAt(b, offset, Convert.ToUInt16(value));
                    break;
                case PlcDataType.DInt:
                    S7.SetDIntAt(b, offset, Convert.ToInt32(value));
                    break;
                case PlcDataType.DWord:
                    S7.SetDWordAt(b, offset, Convert.ToUInt32(value));
                    break;
                case PlcDataType.Real:
                    S7.SetRealAt(b, offset, Convert.ToSingle(value));
                    break;
                default:
                    throw new S7DriverException($"Tipo non gestito: {a.DataType}");
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new S7DriverException($"Valore «{value}» non convertibile in {a.DataType} per {a.Original}: {e.Message}");
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        var libero = _gate.Wait(TimeSpan.FromSeconds(5));
        try
        {
            Disconnect();
        }
        finally
        {
            if (libero)
                _gate.Release();
        }
    }

    private sealed record Finestra(PlcArea Area, int DbNumber, int Inizio, int Lunghezza, List<(int Indice, PlcAddress Indirizzo, PlcDataType Tipo)> Elementi);
}

public sealed class S7DriverException : Exception
{
    public S7DriverException(string message) : base(message)
    {
    }
}
