using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using FluentModbus;
using Zalvoro.V2.Core.Plc;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Il driver Modbus TCP, sopra la libreria FluentModbus.
///
/// Scelte fissate per linea guida:
///  · l'indirizzo del registro è quello del PLC, con la base del dispositivo
///    (<see cref="ModbusAddress"/>);
///  · ogni operazione ha il suo timeout e il collegamento non si riapre prima
///    dell'attesa fra i tentativi (<see cref="TempiModbus"/>);
///  · l'ordine delle parole non si inventa: un <c>REAL</c> e un <c>LREAL</c>
///    occupano 2 e 4 registri, e Modbus non dice in che ordine viaggiano. Se il
///    dispositivo non lo dichiara ci si ferma, perché un numero letto al contrario
///    non dà un errore: dà un numero sbagliato.
/// </summary>
public sealed class ModbusDriver : IPlcReader, IDisposable, IPlcWriter, IPlcLetturaRaggruppata
{
    /// <summary>
    /// Massimo di registri per una lettura di holding o input register
    /// (<c>FC3</c>/<c>FC4</c>): 125 registri da due byte stanno nel PDU Modbus.
    /// </summary>
    public const int MassimoRegistriPerRichiesta = 125;

    /// <summary>Massimo di bit per una lettura di coil o di ingressi discreti.</summary>
    public const int MassimoBitPerRichiesta = 2000;

    /// <summary>
    /// I buchi più corti di così si colmano nella stessa richiesta: risparmiano
    /// una risposta in cambio di pochi byte.
    /// </summary>
    public const int BucoMassimoRegistri = 16;

    /// <inheritdoc cref="BucoMassimoRegistri"/>
    public const int BucoMassimoBit = 128;

    private readonly ModbusTarget _target;
    private readonly IClockLike _clock;
    private readonly TempiModbus _tempi;

    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Indirizzi che, letti insieme ad altri, hanno fatto fallire la richiesta:
    /// da qui in poi il PLC viene interrogato un indirizzo per volta.
    /// </summary>
    /// <remarks>
    /// Chiave: area, offset del primo registro e numero di registri, così due
    /// tipi diversi allo stesso offset restano indirizzi distinti.
    /// </remarks>
    private readonly HashSet<(AreaModbus Area, int Offset, int Registri)> _daSoli = [];

    private TcpClient? _tcp;
    private ModbusTcpClient? _client;
    private volatile bool _collegato;
    private long? _ultimoFallimento;
    private bool _disposed;

    public ModbusDriver(ModbusTarget target, IClockLike clock, TempiModbus? tempi = null)
    {
        _target = target;
        _clock = clock;
        _tempi = tempi ?? TempiModbus.Predefiniti;
    }

    public long RichiesteInviate { get; private set; }
    public long Collegamenti { get; private set; }

    public string Protocol => "ModbusTcp";
    public bool IsConnected => _collegato;
    public string Endpoint => _target.Describe();

    /// <summary>Apre il collegamento, se non è già aperto.</summary>
    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(ct);
        try
        {
            if (_collegato) return true;
            await ApriAsync(ct);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Disconnect() => Chiudi();

    /// <summary>
    /// Apre il socket e l'<b>unico</b> client Modbus su quel socket. Va fatto solo
    /// dentro il lock di trasmissione.
    /// </summary>
    private async Task ApriAsync(CancellationToken ct)
    {
        Chiudi();
        TcpClient tcp = new() { NoDelay = true };
        using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            limite.CancelAfter(_tempi.Collegamento);
            await tcp.ConnectAsync(_target.Host, _target.Port, limite.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            tcp.Dispose();
            throw;
        }
        catch (Exception ex)
        {
            tcp.Dispose();
            _ultimoFallimento = Environment.TickCount64;
            string perche = ex is OperationCanceledException
                                    ? $"nessuna risposta entro {_tempi.Collegamento.TotalMilliseconds:0} ms"
                                    : ex.Message;
            throw new ModbusDriverException($"Collegamento a {Endpoint} non riuscito: {perche}.");
        }

        ModbusTcpClient client = new();
        client.Initialize(tcp, ModbusEndianness.BigEndian);
        _tcp = tcp;
        _client = client;
        _collegato = true;
        _ultimoFallimento = null;
        Collegamenti++;
    }

    /// <summary>Chiude il collegamento. Si può chiamare anche senza aver preso il lock.</summary>
    private void Chiudi()
    {
        _collegato = false;
        try
        {
            _client?.Disconnect();
        }
        catch (Exception)
        {
            // il collegamento era già caduto: quel che si doveva chiudere è chiuso
        }
        try
        {
            _tcp?.Dispose();
        }
        catch (Exception)
        {
            // idem
        }
        _client = null;
        _tcp = null;
    }

    /// <summary>
    /// Ricollega se ha senso, e se l'ultimo fallimento non dice di aspettare.
    /// Il motivo piuttosto che un'eccezione: è chi legge che deve sapere se il PLC c'è.
    /// </summary>
    private async Task<string?> RicollegaAsync(CancellationToken ct)
    {
        if (_disposed) return "driver chiuso";
        if (_collegato) return null;
        if (_ultimoFallimento is { } f
            && Environment.TickCount64 - f is var scossa
            && scossa < (long)_tempi.AttesaFraTentativi.TotalMilliseconds)
        {
            return
                $"l'ultimo tentativo di collegamento è fallito {scossa} ms fa, il prossimo fra {(long)_tempi.AttesaFraTentativi.TotalMilliseconds - scossa} ms";
        }
        try
        {
            await ApriAsync(ct);
            return null;
        }
        catch (ModbusDriverException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Una transazione Modbus col suo timeout in linea. Chi chiama ha già preso il
    /// lock di trasmissione.
    /// </summary>
    private async Task<T> TransazioneAsync<T>(Func<ModbusTcpClient, CancellationToken, Task<T>> operazione, CancellationToken ct)
    {
        ModbusTcpClient client = _client ??
                                 throw new ModbusDriverException($"Non collegato a {Endpoint}.");
        RichiesteInviate++;
        using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            limite.CancelAfter(_tempi.Risposta);
            // Margine sul timeout in linea: se questo scade per primo, il collegamento
            // si chiude senza aspettare oltre la risposta.
            return await operazione(client, limite.Token)
                   .WaitAsync(_tempi.Risposta + TimeSpan.FromMilliseconds(500), ct);
        }
        catch (ModbusException ex) when (RispostaDiEccezione(ex))
        {
            throw; // la risposta c'è stata, il collegamento è sano
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Chiudi();
            throw;
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            Chiudi();
            throw new ModbusDriverException(
                $"Nessuna risposta da {Endpoint} entro {_tempi.Risposta.TotalMilliseconds:0} ms " +
                $"(l'unit id {_target.UnitId} è quello giusto?): collegamento chiuso.",
                esitoIgnoto: true);
        }
        catch (Exception ex)
        {
            Chiudi();
            throw new ModbusDriverException($"Collegamento con {Endpoint} caduto: {ex.Message}", esitoIgnoto: true);
        }
    }

    private static bool RispostaDiEccezione(ModbusException ex)
        => ex.ExceptionCode is not 0 && Enum.IsDefined(ex.ExceptionCode);

    /// <summary>
    /// Un'eccezione di questi codici è un <b>rifiuto certo</b>: il PLC ha risposto e
    /// l'operazione non è iniziata. Le altre non escludono che sia stata eseguita;
    /// <i>nessuna</i> eccezione di <b>scrittura</b> si ritenta (vedi <see cref="WriteAsync"/>).
    /// </summary>
    public static bool RifiutoCerto(ModbusExceptionCode codice)
        => codice is ModbusExceptionCode.IllegalFunction
                     or ModbusExceptionCode.IllegalDataAddress
                     or ModbusExceptionCode.IllegalDataValue
                     or ModbusExceptionCode.ServerDeviceBusy
                     or ModbusExceptionCode.GatewayPathUnavailable;

    private static string Eccezione(ModbusException ex)
        => ex.ExceptionCode switch
        {
            ModbusExceptionCode.IllegalFunction      => "eccezione Modbus 1, funzione non ammessa",
            ModbusExceptionCode.IllegalDataAddress   => "eccezione Modbus 2, indirizzo fuori dal campo del PLC",
            ModbusExceptionCode.IllegalDataValue     => "eccezione Modbus 3, valore o quantità non ammessi",
            ModbusExceptionCode.ServerDeviceFailure  => "eccezione Modbus 4, guasto dell'apparecchio durante l'esecuzione",
            ModbusExceptionCode.Acknowledge          => "eccezione Modbus 5, richiesta accettata e in esecuzione",
            ModbusExceptionCode.ServerDeviceBusy     => "eccezione Modbus 6, apparecchio occupato",
            ModbusExceptionCode.MemoryParityError    => "eccezione Modbus 8, errore di parità della memoria",
            ModbusExceptionCode.GatewayPathUnavailable
                                                     => "eccezione Modbus 10, percorso del gateway non disponibile",
            ModbusExceptionCode.GatewayTargetDeviceFailedToRespond
                                                     => "eccezione Modbus 11, l'apparecchio dietro al gateway non risponde",
            _                                        => $"eccezione Modbus {(int)ex.ExceptionCode}",
        };

    public async Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default)
    {
        IReadOnlyList<PlcSample> uno =
            await ReadManyAsync([(address, dataType)], ct);
        return uno[0];
    }

    /// <summary>
    /// Legge tanti indirizzi raggruppando per area le richieste dello stesso
    /// giro.
    /// </summary>
    /// <remarks>
    /// Non fallisce mai per intero: a ciascuno va in mano il valore oppure la ragione
    /// per cui non c'è. Un indirizzo pessimo non trascina giù la lettura degli
    /// altri: una riga di una griglia con un indirizzo di troppo non deve
    /// cambiare stato anche alle altre cento.
    /// </remarks>
    public async Task<IReadOnlyList<PlcSample>> ReadManyAsync(IReadOnlyList<(string Address, PlcDataType DataType)> items,
                                                              CancellationToken ct = default)
    {
        PlcSample[] risultati = new PlcSample[items.Count];
        DateTimeOffset quando = _clock.Now;

        // Con l'indice nell'elenco del chiamante, per rimettere ogni risultato al suo posto.
        List<Voce> validi = [];

        for (int i = 0; i < items.Count; i++)
        {
            string? errore = Analizza(items[i].Address, items[i].DataType, out ModbusAddress? a);
            if (errore is not null)
            {
                risultati[i] = PlcSample.Bad(items[i].Address, items[i].DataType, quando, errore);
            }
            else
            {
                validi.Add(new Voce(i, a!));
            }
        }

        if (validi.Count > 0)
        {
            await _gate.WaitAsync(ct);
            try
            {
                string? nonCollegato = await RicollegaAsync(ct);
                if (nonCollegato is not null)
                {
                    foreach (Voce v in validi)
                    {
                        risultati[v.Indice] = PlcSample.Bad(
                            items[v.Indice].Address, items[v.Indice].DataType, _clock.Now,
                            $"non collegato a {Endpoint} ({nonCollegato}): senza campione non si può affermare lo stato attuale");
                    }
                }
                else
                {
                    foreach (Gruppo g in Gruppi(validi))
                    {
                        ct.ThrowIfCancellationRequested();
                        // Se il collegamento è caduto in un gruppo precedente, i gruppi
                        // rimasti per questo giro non si leggono.
                        if (!_collegato)
                        {
                            foreach (Voce v in g.Voci)
                            {
                                risultati[v.Indice] = PlcSample.Bad(
                                    items[v.Indice].Address, items[v.Indice].DataType, _clock.Now,
                                    $"collegamento con {Endpoint} caduto durante questo giro: non letto");
                            }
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

        return
            [..
                risultati
            ];
    }

    /// <summary>Indirizzo e tipo analizzati, oppure il motivo per cui l'indirizzo non si può proprio leggere.</summary>
    private string? Analizza(string address, PlcDataType type, out ModbusAddress? a)
    {
        a = null;
        try
        {
            a = ModbusAddress.Parse(address, type, _target.Base);
        }
        catch (PlcAddressException ex)
        {
            return ex.Message;
        }

        if (a.Registri > 1 && _target.Ordine is null)
        {
            return
                $"Indirizzo {address}: un {type} occupa {a.Registri} registri e l'ordine delle parole non è dichiarato " +
                "sul dispositivo. Modbus non lo stabilisce: un ordine sbagliato non dà un errore, dà un numero.";
        }

        return null;
    }

    private static bool DiBit(AreaModbus area) => area is AreaModbus.Coil or AreaModbus.IngressoDiscreto;

    /// <summary>
    /// Raggruppa le letture di ogni area in richieste di al più
    /// <see cref="MassimoRegistriPerRichiesta"/> registri (o
    /// <see cref="MassimoBitPerRichiesta"/> bit), unendo gli indirizzi separati da
    /// buchi brevi. Gli indirizzi già messi da soli si leggono ciascuno per conto suo.
    /// </summary>
    private List<Gruppo> Gruppi(List<Voce> validi)
    {
        List<Gruppo> gruppi = [];
        foreach (IGrouping<AreaModbus, Voce> daArea in validi.GroupBy(v => v.Indirizzo.Area))
        {
            bool bit = DiBit(daArea.Key);
            int piano = bit ? MassimoBitPerRichiesta : MassimoRegistriPerRichiesta;
            int buco = bit ? BucoMassimoBit : BucoMassimoRegistri;

            // Prima quelli da soli: rimetterli con gli altri farebbe ripetere,
            // un giro dopo, lo stesso errore.
            foreach (IGrouping<(AreaModbus Area, int Offset, int Registri), Voce> daSolo
                     in daArea.Where(v => _daSoli.Contains(v.Chiave))
                              .GroupBy(v => v.Chiave))
            {
                gruppi.Add(new Gruppo(daArea.Key, daSolo.Key.Offset, daSolo.Key.Registri, [.. daSolo]));
            }

            List<Voce> corrente = [];
            int inizio = 0, fine = 0;
            foreach (Voce v in daArea.Where(v => !_daSoli.Contains(v.Chiave)).OrderBy(v => v.Indirizzo.Offset))
            {
                int a = v.Indirizzo.Offset;
                int b = a + v.Indirizzo.Registri;
                if (corrente.Count == 0)
                {
                    corrente.Add(v);
                    inizio = a;
                    fine = b;
                    continue;
                }
                int nuovaFine = Math.Max(fine, b);
                if (a - fine <= buco && nuovaFine - inizio <= piano)
                {
                    corrente.Add(v);
                    fine = nuovaFine;
                }
                else
                {
                    gruppi.Add(new Gruppo(daArea.Key, inizio, fine - inizio, corrente));
                    corrente = [v];
                    inizio = a;
                    fine = b;
                }
            }
            if (corrente.Count > 0)
            {
                gruppi.Add(new Gruppo(daArea.Key, inizio, fine - inizio, corrente));
            }
        }

        return gruppi;
    }

    private async Task LeggiGruppoAsync(Gruppo g,
                                        IReadOnlyList<(string Address, PlcDataType DataType)> items,
                                        PlcSample[] risultati,
                                        CancellationToken ct)
    {
        byte[] dati;
        try
        {
            dati = await LeggiTabellaAsync(g.Area, g.Inizio, g.Quanti, ct);
        }
        catch (ModbusException ex) when (RispostaDiEccezione(ex))
        {
            // Nel messaggio l'indirizzo torna con la base del dispositivo, come lo
            // scrive chi configura: un rifiuto su un indirizzo sfasato di uno è
            // quasi sempre una base sbagliata.
            string perche = $"{Eccezione(ex)} su {g.Area} {g.Inizio + _target.Base} ({g.Quanti} registri)";
            List<(AreaModbus Area, int Offset, int Registri)> chiavi = g.Voci.Select(v => v.Chiave).Distinct().ToList();
            if (RifiutoCerto(ex.ExceptionCode) && chiavi.Count > 1)
            {
                // Un rifiuto certo qui significa che uno degli indirizzi accoppiati
                // non esiste: il PLC è sano. Per scoprire quale, e salvare chi non
                // c'entrava, si chiedono uno alla volta.
                await SpezzaAsync(g, chiavi, items, risultati, ct);
                return;
            }
            // Un'eccezione che non è un rifiuto certo: gli indirizzi del gruppo da
            // qui in poi si leggono da soli, così uno cattivo non fa fallire gli altri.
            if (!RifiutoCerto(ex.ExceptionCode) && chiavi.Count > 1)
            {
                _daSoli.UnionWith(chiavi);
                await SpezzaAsync(g, chiavi, items, risultati, ct);
                return;
            }
            foreach (Voce v in g.Voci)
            {
                risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, _clock.Now, perche);
            }
            return;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Il collegamento è già stato chiuso da TransazioneAsync: gli indirizzi del
            // gruppo saranno riletti al primo giro col collegamento ritrovato.
            foreach (Voce v in g.Voci)
            {
                risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, _clock.Now,
                                                    $"lettura non riuscita ({ex.Message}): non è un'affermazione sul valore");
            }
            return;
        }

        DateTimeOffset quando = _clock.Now;
        foreach (Voce v in g.Voci)
        {
            int relativo = v.Indirizzo.Offset - g.Inizio;
            try
            {
                object? valore = Decodifica(dati, relativo, v.Indirizzo);
                risultati[v.Indice] = PlcSample.Good(items[v.Indice].Address, items[v.Indice].DataType, valore!, quando);
            }
            catch (Exception ex)
            {
                risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, quando,
                                                    $"decodifica non riuscita: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Rilegge uno per uno gli indirizzi di un gruppo fallito. Se nessuno di loro
    /// risulta da leggere da solo, li mette tutti da soli anche nei giri dopo.
    /// </summary>
    private async Task SpezzaAsync(Gruppo g,
                                   List<(AreaModbus Area, int Offset, int Registri)> chiavi,
                                   IReadOnlyList<(string Address, PlcDataType DataType)> items,
                                   PlcSample[] risultati,
                                   CancellationToken ct)
    {
        bool qualcunoDaSolo = false;
        foreach (var chiave in chiavi)
        {
            ct.ThrowIfCancellationRequested();
            // Le voci del gruppo che hanno questo indirizzo.
            List<Voce> voci = [.. g.Voci.Where(v => v.Chiave == chiave)];
            if (!_collegato)
            {
                foreach (Voce v in voci)
                {
                    risultati[v.Indice] = PlcSample.Bad(items[v.Indice].Address, items[v.Indice].DataType, _clock.Now,
                                                        $"collegamento con {Endpoint} caduto durante questo giro: non letto");
                }
                continue;
            }
            await LeggiGruppoAsync(new Gruppo(g.Area, chiave.Offset, chiave.Registri, voci), items, risultati, ct);
            if (_daSoli.Contains(chiave))
            {
                qualcunoDaSolo = true;
            }
        }
        if (!qualcunoDaSolo)
        {
            _daSoli.UnionWith(chiavi);
        }
    }

    /// <summary>
    /// Una lettura di tabella: coil e ingressi discreti tornano come bit
    /// impacchettati, i registri come due byte ciascuno.
    /// </summary>
    private async Task<byte[]> LeggiTabellaAsync(AreaModbus area, int inizio, int quanti, CancellationToken ct)
    {
        byte unita = (byte) _target.UnitId;
        byte[] dati = await TransazioneAsync(async (c, t) => area switch
        {
            AreaModbus.Coil => (await c.ReadCoilsAsync(unita, inizio, quanti, t)).ToArray(),
            AreaModbus.IngressoDiscreto
                => (await c.ReadDiscreteInputsAsync(unita, inizio, quanti, t)).ToArray(),
            AreaModbus.RegistroIngresso
                => (await c.ReadInputRegistersAsync(unita, (ushort)inizio, (ushort)quanti, t)).ToArray(),
            _ => (await c.ReadHoldingRegistersAsync(unita, (ushort)inizio, (ushort)quanti, t)).ToArray(),
        }, ct);

        int attesi = DiBit(area) ? (quanti + 7) / 8 : quanti * 2;
        if (dati.Length < attesi)
        {
            // Una risposta corta non deve passare come se i bit mancanti fossero
            // a zero, né il collegamento restare aperto fuori sincronia.
            Chiudi();
            throw new ModbusDriverException(
                $"Risposta di {Endpoint} troppo corta ({dati.Length} byte invece di {attesi}): " +
                "collegamento chiuso.", esitoIgnoto: true);
        }
        return dati;
    }

    private object? Decodifica(byte[] dati, int relativo, ModbusAddress a)
    {
        if (DiBit(a.Area))
        {
            return ((dati[relativo / 8] >> (relativo % 8)) & 1) == 1;
        }

        if (a.Bit is { } bit)
        {
            ushort parola = (ushort)((dati[relativo * 2] << 8) | dati[relativo * 2 + 1]);
            return ((parola >> bit) & 1) == 1;
        }

        // Ogni registro viaggia big-endian; l'ordine dei registri di un tipo
        // lungo è quello dichiarato sul dispositivo.
        Span<byte> grezzo = dati.AsSpan(relativo * 2, a.Registri * 2);
        byte[] math = a.Registri == 1 ? grezzo.ToArray() : OrdineParole.DaiRegistri(grezzo, _target.Ordine!.Value);

        object? valore = a.DataType switch
        {
            PlcDataType.Int   => BinaryPrimitives.ReadInt16BigEndian(math),
            PlcDataType.Word or PlcDataType.UInt  => BinaryPrimitives.ReadUInt16BigEndian(math),
            PlcDataType.DInt  => BinaryPrimitives.ReadInt32BigEndian(math),
            PlcDataType.DWord or PlcDataType.UDInt => BinaryPrimitives.ReadUInt32BigEndian(math),
            PlcDataType.Real  => BinaryPrimitives.ReadSingleBigEndian(math),
            PlcDataType.LInt  => BinaryPrimitives.ReadInt64BigEndian(math),
            PlcDataType.ULInt => BinaryPrimitives.ReadUInt64BigEndian(math),
            PlcDataType.LReal => BinaryPrimitives.ReadDoubleBigEndian(math),
            _ => throw new ModbusDriverException($"Tipo non gestito su Modbus: {a.DataType}"),
        };
        return valore;
    }

    public async Task<bool> WriteAsync(string address, PlcDataType dataType, object? value,
                                       CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        ModbusAddress a = ModbusAddress.Parse(address, dataType, _target.Base);
        if (a.SoloLettura)
        {
            throw new ModbusDriverException(
                $"{address} sta in una tabella che Modbus non permette di scrivere " +
                $"({(a.Area == AreaModbus.IngressoDiscreto ? "ingressi discreti, 1x" : "registri d'ingresso, 3x")}): " +
                "la scrittura non parte.");
        }
        if (a.Bit is not null)
        {
            throw new ModbusDriverException(PercheNonSiScriveUnBitDiRegistro(address));
        }
        if (a.Registri > 1 && _target.Ordine is null)
        {
            throw new ModbusDriverException(
                $"{address}: un {dataType} occupa {a.Registri} registri e l'ordine delle parole non è dichiarato: " +
                "la scrittura non parte.");
        }

        byte unita = (byte) _target.UnitId;

        // Tutto quel che può fallire prima di aprir bocca, fuori dal lock: un
        // valore sbagliato non tiene nessuno in attesa.
        bool? bit = a.Area == AreaModbus.Coil ? Booleano(value, a) : null;
        byte[]? registri = bit is null ? Codifica(a, value) : null;

        if (!_collegato)
        {
            throw new ModbusDriverException($"Non collegato a {Endpoint}: la scrittura non parte.");
        }

        await _gate.WaitAsync(ct);
        try
        {
            if (!_collegato)
            {
                throw new ModbusDriverException($"Non collegato a {Endpoint}: la scrittura non parte.");
            }
            try
            {
                if (bit is { } b)
                {
                    await TransazioneAsync(
                              async (c, t) =>
                              {
                                  await c.WriteSingleCoilAsync(unita, a.Offset, b, t);
                                  return 0;
                              },
                              ct);
                }
                else if (registri!.Length == 2)
                {
                    await TransazioneAsync(
                              async (c, t) =>
                              {
                                  await c.WriteSingleRegisterAsync(unita, (ushort)a.Offset, registri, t);
                                  return 0;
                              },
                              ct);
                }
                else
                {
                    await TransazioneAsync(
                              async (c, t) =>
                              {
                                  await c.WriteMultipleRegistersAsync(unita, (ushort)a.Offset, registri!, t);
                                  return 0;
                              },
                              ct);
                }
            }
            catch (ModbusException ex) when (RispostaDiEccezione(ex) && RifiutoCerto(ex.ExceptionCode))
            {
                throw new ModbusDriverException(
                    $"Il PLC ha rifiutato la scrittura di {address}: {Eccezione(ex)}. Non è stata ripetuta.");
            }
            catch (ModbusException ex) when (RispostaDiEccezione(ex))
            {
                throw new ModbusDriverException(
                    $"Scrittura di {address}, esito ignoto: il PLC ha risposto con {Eccezione(ex)}, che non esclude che l'abbia " +
                    "eseguita. Non è stata ripetuta: verifica sull'impianto.", esitoIgnoto: true);
            }
            catch (ModbusDriverException ex) when (ex.EsitoIgnoto)
            {
                throw new ModbusDriverException(
                    $"Scrittura di {address}, esito ignoto: {ex.Message} Non è stata ripetuta: verifica sull'impianto.",
                    esitoIgnoto: true);
            }
        }
        finally
        {
            _gate.Release();
        }
        return true;
    }

    /// <summary>
    /// Il motivo per cui un bit dentro un registro non si scrive.
    /// </summary>
    public static string PercheNonSiScriveUnBitDiRegistro(string address) =>
        $"{address} è un bit dentro un registro: scriverlo vorrebbe dire leggere il registro, cambiare un bit e riscriverlo tutto, " +
        "e un altro bit cambiato dal PLC nel frattempo verrebbe rimesso com'era. Non si scrive: per un comando usa un coil (00001, %M) o un registro intero.";

    private static bool Booleano(object? value, ModbusAddress a)
        => value switch
        {
            bool b => b,
            sbyte or byte or short or ushort or int or uint or long or ulong
                when Convert.ToDecimal(value, CultureInfo.InvariantCulture) is var n
                     && (n == decimal.Zero || n == decimal.One) => n == decimal.One,
            string s when s.Trim().ToLowerInvariant() is "true" or "1" or "vero" => true,
            string s when s.Trim().ToLowerInvariant() is "false" or "0" or "falso" => false,
            _ => throw new ModbusDriverException($"Valore «{value}» non è un Bool per {a.Original}: ammessi true/false o 1/0."),
        };

    private byte[] Codifica(ModbusAddress a, object? value)
    {
        byte[] grezzo = new byte[a.Registri * 2];
        switch (a.DataType)
        {
            case PlcDataType.Int:  BinaryPrimitives.WriteInt16BigEndian(grezzo,  Intero(value, a, d => (short)d)); break;
            case PlcDataType.Word or PlcDataType.UInt:
                BinaryPrimitives.WriteUInt16BigEndian(grezzo, Intero(value, a, d => (ushort)d)); break;
            case PlcDataType.DInt: BinaryPrimitives.WriteInt32BigEndian(grezzo,  Intero(value, a, d => (int)d)); break;
            case PlcDataType.DWord or PlcDataType.UDInt:
                BinaryPrimitives.WriteUInt32BigEndian(grezzo, Intero(value, a, d => (uint)d)); break;
            case PlcDataType.LInt: BinaryPrimitives.WriteInt64BigEndian(grezzo,  Intero(value, a, d => (long)d)); break;
            case PlcDataType.ULInt: BinaryPrimitives.WriteUInt64BigEndian(grezzo, Intero(value, a, d => (ulong)d)); break;
            case PlcDataType.Real:
            {
                double d = Reale(value, a);
                if (Math.Abs(d) > float.MaxValue)
                {
                    throw new ModbusDriverException($"Valore «{value}» fuori dal campo di un Real per {a.Original}.");
                }
                BinaryPrimitives.WriteSingleBigEndian(grezzo, (float)d);
                break;
            }
            case PlcDataType.LReal: BinaryPrimitives.WriteDoubleBigEndian(grezzo, Reale(value, a)); break;
            default: throw new ModbusDriverException($"Tipo non gestito su Modbus: {a.DataType}");
        }
        return a.Registri is 1 ? grezzo : OrdineParole.NeiRegistri(grezzo, _target.Ordine!.Value);
    }

    private static T Intero<T>(object? value, ModbusAddress a, Func<decimal, T> converti)
    {
        if (value is bool)
        {
            throw new ModbusDriverException($"Valore «{value}» è un Bool, non un {a.DataType}, per {a.Original}.");
        }
        decimal d;
        try
        {
            d = value is string s
                    ? decimal.Parse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture)
                    : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            throw new ModbusDriverException($"Valore «{value}» non convertibile in {a.DataType} per {a.Original}: {ex.Message}");
        }
        if (decimal.Truncate(d) != d)
        {
            throw new ModbusDriverException($"Valore «{value}» non è intero: {a.DataType} per {a.Original} non si arrotonda da solo.");
        }
        try
        {
            return converti(d);
        }
        catch (OverflowException)
        {
            throw new ModbusDriverException($"Valore «{value}» fuori dal campo di un {a.DataType} per {a.Original}.");
        }
    }

    private static double Reale(object? value, ModbusAddress a)
    {
        if (value is bool)
        {
            throw new ModbusDriverException($"Valore «{value}» è un Bool, non un {a.DataType}, per {a.Original}.");
        }
        double d;
        try
        {
            d = value is string s
                    ? double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)
                    : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            throw new ModbusDriverException($"Valore «{value}» non convertibile in {a.DataType} per {a.Original}: {ex.Message}");
        }
        if (!double.IsFinite(d))
        {
            throw new ModbusDriverException($"Valore «{value}» non è un numero finito: non si scrive in {a.Original}.");
        }
        return d;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Prendere il lock prima di chiudere: una trasmissione a metà scriverebbe
        // su un client già chiuso. Dispose resta sincrono e aspetta il lock al più
        // cinque secondi.
        bool preso = _gate.Wait(TimeSpan.FromSeconds(5));
        try
        {
            Chiudi();
        }
        finally
        {
            if (preso)
            {
                _gate.Release();
            }
        }
    }

    /// <summary>Un indirizzo analizzato, con il suo posto nell'elenco del chiamante.</summary>
    private sealed record Voce(int Indice, ModbusAddress Indirizzo)
    {
        public (AreaModbus Area, int Offset, int Registri) Chiave
            => (Indirizzo.Area, Indirizzo.Offset, Indirizzo.Registri);
    }

    private sealed record Gruppo(AreaModbus Area, int Inizio, int Quanti, List<Voce> Voci);
}
