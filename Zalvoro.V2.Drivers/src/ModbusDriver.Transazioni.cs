using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using FluentModbus;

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
public sealed partial class ModbusDriver : IPlcReader, IDisposable, IPlcWriter, IPlcLetturaRaggruppata
{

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

    async Task<bool> IPlcWriter.WriteAsync(string address, PlcDataType dataType, object? value,
                                       CancellationToken ct)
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
}
