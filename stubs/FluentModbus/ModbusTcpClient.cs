// Stand-in for the FluentModbus library (Modbus TCP client by another maker, not served by NuGet here).
// Only the members Zalvoro.V2.Drivers calls. It speaks real Modbus TCP: MBAP header (transaction id,
// protocol 0, length, unit id) and the PDUs of functions 1, 2, 3, 4, 5, 6 and 16; an exception reply
// (function | 0x80, code) becomes a ModbusException.
using System.Buffers.Binary;
using System.Net.Sockets;

namespace FluentModbus;

public enum ModbusEndianness { LittleEndian = 0, BigEndian = 1 }

public enum ModbusExceptionCode : byte
{
    OK = 0,
    IllegalFunction = 1,
    IllegalDataAddress = 2,
    IllegalDataValue = 3,
    ServerDeviceFailure = 4,
    Acknowledge = 5,
    ServerDeviceBusy = 6,
    MemoryParityError = 8,
    GatewayPathUnavailable = 10,
    GatewayTargetDeviceFailedToRespond = 11,
}

public class ModbusException : Exception
{
    public ModbusException(ModbusExceptionCode exceptionCode, string message) : base(message) => ExceptionCode = exceptionCode;

    public ModbusExceptionCode ExceptionCode { get; }
}

public class ModbusTcpClient
{
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private ushort _transazione;
    private readonly SemaphoreSlim _uno = new(1, 1);

    /// <summary>Il client parla sul socket già collegato; i registri restano nell'ordine del filo (big-endian).</summary>
    public void Initialize(TcpClient tcpClient, ModbusEndianness endianness)
    {
        // The endianness argument is dropped in this stub, so no register bytes are ever swapped;
        // FluentModbus keeps it and uses it to order the values of its typed register reads and
        // writes.
        _tcp = tcpClient;
        _stream = tcpClient.GetStream();
    }

    public void Disconnect()
    {
        try { _tcp?.Close(); } catch (Exception) { }
        _tcp = null;
        _stream = null;
    }

    public Task<Memory<byte>> ReadCoilsAsync(int unitIdentifier, int startingAddress, int quantity, CancellationToken cancellationToken = default)
        => LeggiAsync(unitIdentifier, 0x01, startingAddress, quantity, (quantity + 7) / 8, cancellationToken);

    public Task<Memory<byte>> ReadDiscreteInputsAsync(int unitIdentifier, int startingAddress, int quantity, CancellationToken cancellationToken = default)
        => LeggiAsync(unitIdentifier, 0x02, startingAddress, quantity, (quantity + 7) / 8, cancellationToken);

    public Task<Memory<byte>> ReadHoldingRegistersAsync(int unitIdentifier, int startingAddress, int quantity, CancellationToken cancellationToken = default)
        => LeggiAsync(unitIdentifier, 0x03, startingAddress, quantity, quantity * 2, cancellationToken);

    public Task<Memory<byte>> ReadInputRegistersAsync(int unitIdentifier, int startingAddress, int quantity, CancellationToken cancellationToken = default)
        => LeggiAsync(unitIdentifier, 0x04, startingAddress, quantity, quantity * 2, cancellationToken);

    public async Task WriteSingleCoilAsync(int unitIdentifier, int registerAddress, bool value, CancellationToken cancellationToken = default)
    {
        var pdu = new byte[5];
        pdu[0] = 0x05;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), (ushort)registerAddress);
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), value ? (ushort)0xFF00 : (ushort)0x0000);
        await ScambiaAsync(unitIdentifier, pdu, cancellationToken);
    }

    /// <summary><paramref name="value"/> sono i due byte del registro, come vanno sul filo.</summary>
    public async Task WriteSingleRegisterAsync(int unitIdentifier, int registerAddress, byte[] value, CancellationToken cancellationToken = default)
    {
        if (value.Length != 2) throw new ArgumentException("Un registro sono due byte.", nameof(value));
        var pdu = new byte[5];
        pdu[0] = 0x06;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), (ushort)registerAddress);
        value.CopyTo(pdu, 3);
        await ScambiaAsync(unitIdentifier, pdu, cancellationToken);
    }

    public async Task WriteMultipleRegistersAsync(int unitIdentifier, int startingAddress, byte[] dataset, CancellationToken cancellationToken = default)
    {
        if (dataset.Length == 0 || dataset.Length % 2 != 0) throw new ArgumentException("Servono registri interi.", nameof(dataset));
        var pdu = new byte[6 + dataset.Length];
        pdu[0] = 0x10;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), (ushort)startingAddress);
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), (ushort)(dataset.Length / 2));
        pdu[5] = (byte)dataset.Length;
        dataset.CopyTo(pdu, 6);
        await ScambiaAsync(unitIdentifier, pdu, cancellationToken);
    }

    private async Task<Memory<byte>> LeggiAsync(int unita, byte funzione, int inizio, int quanti, int attesi, CancellationToken ct)
    {
        var pdu = new byte[5];
        pdu[0] = funzione;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), (ushort)inizio);
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), (ushort)quanti);
        var risposta = await ScambiaAsync(unita, pdu, ct);
        // risposta: funzione, conteggio byte, dati
        if (risposta.Length < 2) throw new ModbusException(ModbusExceptionCode.OK, "Risposta Modbus troppo corta.");
        var n = Math.Min(risposta[1], risposta.Length - 2);
        return new Memory<byte>(risposta, 2, n);
    }

    /// <summary>Una transazione MBAP: manda la richiesta, attende la risposta con lo stesso identificativo.</summary>
    private async Task<byte[]> ScambiaAsync(int unita, byte[] pdu, CancellationToken ct)
    {
        var stream = _stream ?? throw new InvalidOperationException("Il client Modbus non è collegato.");
        await _uno.WaitAsync(ct);
        try
        {
            var id = ++_transazione;
            var adu = new byte[7 + pdu.Length];
            BinaryPrimitives.WriteUInt16BigEndian(adu.AsSpan(0), id);
            BinaryPrimitives.WriteUInt16BigEndian(adu.AsSpan(2), 0);
            BinaryPrimitives.WriteUInt16BigEndian(adu.AsSpan(4), (ushort)(pdu.Length + 1));
            adu[6] = (byte)unita;
            pdu.CopyTo(adu, 7);
            await stream.WriteAsync(adu, ct);

            while (true)
            {
                var testa = new byte[7];
                await stream.ReadExactlyAsync(testa, ct);
                var lunghezza = BinaryPrimitives.ReadUInt16BigEndian(testa.AsSpan(4));
                if (lunghezza < 2) throw new IOException("Intestazione MBAP non valida.");
                var corpo = new byte[lunghezza - 1];
                await stream.ReadExactlyAsync(corpo, ct);
                if (BinaryPrimitives.ReadUInt16BigEndian(testa) != id) continue; // risposta di una richiesta vecchia
                if ((corpo[0] & 0x80) != 0)
                {
                    var codice = corpo.Length > 1 ? (ModbusExceptionCode)corpo[1] : ModbusExceptionCode.OK;
                    throw new ModbusException(codice, $"Il server Modbus ha risposto con l'eccezione {(int)codice}.");
                }
                if (corpo[0] != pdu[0]) throw new IOException($"Risposta Modbus alla funzione {corpo[0]} invece di {pdu[0]}.");
                return corpo;
            }
        }
        finally
        {
            _uno.Release();
        }
    }
}
