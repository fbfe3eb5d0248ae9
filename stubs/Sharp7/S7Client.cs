// Stand-in for the Sharp7 library (S7 client by another maker, not served by NuGet here).
// Only the members Zalvoro.V2.Drivers calls. It speaks to the PLC stand-in (stubs/PlcFinto) over TCP
// with a small line protocol of its own (one request line, one answer line), not the S7 ISO-on-TCP wire.
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace Sharp7;

public enum S7Area { PE = 0x81, PA = 0x82, MK = 0x83, DB = 0x84 }

public enum S7WordLength { Bit = 0x01, Byte = 0x02 }

public static class S7Consts
{
    public const int S7CpuStatusRun = 0x08;
    public const int S7CpuStatusStop = 0x04;
}

public class S7Client
{
    // Codici d'errore del sostituto: 0 = riuscito.
    public const int ErrConnessione = 0x0001;
    public const int ErrNonCollegato = 0x0002;
    public const int ErrTrasporto = 0x0003;
    public const int ErrIndirizzo = 0x0004;
    public const int ErrAreaInesistente = 0x0005;
    public const int ErrFunzione = 0x0006;
    public const int ErrRisposta = 0x0007;

    private TcpClient? _tcp;
    private StreamReader? _in;
    private StreamWriter? _out;

    public int PLCPort { get; set; } = 102;
    public int ConnTimeout { get; set; } = 2000;
    public int SendTimeout { get; set; } = 2000;
    public int RecvTimeout { get; set; } = 2000;
    public int PduSizeNegotiated { get; private set; }

    public bool Connected => _tcp?.Connected == true && _in != null;

    public int ConnectTo(string address, int rack, int slot)
    {
        Disconnect();
        var tcp = new TcpClient { NoDelay = true, SendTimeout = SendTimeout, ReceiveTimeout = RecvTimeout };
        try
        {
            if (!tcp.ConnectAsync(address, PLCPort).Wait(ConnTimeout)) { tcp.Dispose(); return ErrConnessione; }
        }
        catch (Exception) { tcp.Dispose(); return ErrConnessione; }
        var s = tcp.GetStream();
        _tcp = tcp;
        _in = new StreamReader(s, Encoding.ASCII);
        _out = new StreamWriter(s, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
        var (codice, resto) = Chiedi($"CONNETTI {rack} {slot}");
        if (codice != 0) { Disconnect(); return codice; }
        PduSizeNegotiated = int.Parse(resto, CultureInfo.InvariantCulture);
        return 0;
    }

    public int Disconnect()
    {
        try { _tcp?.Dispose(); } catch (Exception) { }
        _tcp = null; _in = null; _out = null; PduSizeNegotiated = 0;
        return 0;
    }

    public string ErrorText(int error) => error switch
    {
        0 => "OK",
        ErrConnessione => "TCP : Unreachable peer",
        ErrNonCollegato => "CLI : Client not connected",
        ErrTrasporto => "TCP : Connection reset",
        ErrIndirizzo => "CPU : Address out of range",
        ErrAreaInesistente => "CPU : Item not available",
        ErrFunzione => "CPU : Function not available",
        ErrRisposta => "ISO : Invalid PDU received",
        _ => $"CLI : Unknown error (0x{error:X})",
    };

    public int DBRead(int dbNumber, int start, int size, byte[] buffer) => Leggi("DB", dbNumber, start, size, buffer);
    public int MBRead(int start, int size, byte[] buffer) => Leggi("M", 0, start, size, buffer);
    public int EBRead(int start, int size, byte[] buffer) => Leggi("E", 0, start, size, buffer);
    public int ABRead(int start, int size, byte[] buffer) => Leggi("A", 0, start, size, buffer);

    public int DBWrite(int dbNumber, int start, int size, byte[] buffer) => Scrivi("DB", dbNumber, start, size, buffer);
    public int MBWrite(int start, int size, byte[] buffer) => Scrivi("M", 0, start, size, buffer);
    public int EBWrite(int start, int size, byte[] buffer) => Scrivi("E", 0, start, size, buffer);
    public int ABWrite(int start, int size, byte[] buffer) => Scrivi("A", 0, start, size, buffer);

    /// <summary>Con <see cref="S7WordLength.Bit"/> start è l'indirizzo in bit (byte*8+bit).</summary>
    public int WriteArea(S7Area area, int dbNumber, int start, int amount, S7WordLength wordLen, byte[] buffer)
    {
        var nome = NomeArea(area);
        if (wordLen != S7WordLength.Bit) return Scrivi(nome, dbNumber, start, amount, buffer);
        for (var i = 0; i < amount; i++)
        {
            var bit = start + i;
            var (codice, _) = Chiedi($"SCRIVIBIT {nome} {dbNumber} {bit / 8} {bit % 8} {(buffer[i] != 0 ? 1 : 0)}");
            if (codice != 0) return codice;
        }
        return 0;
    }

    public int PlcHotStart() => Chiedi("AVVIA").Codice;
    /// <summary>
    /// Cold start sends the same "AVVIA" request as hot start in this stub, so the two behave
    /// identically, whereas Sharp7 sends a separate cold-start command to the CPU.
    /// </summary>
    public int PlcColdStart() => Chiedi("AVVIA").Codice;
    public int PlcStop() => Chiedi("FERMA").Codice;

    public int PlcGetStatus(ref int status)
    {
        var (codice, resto) = Chiedi("STATO");
        if (codice == 0) status = int.Parse(resto, CultureInfo.InvariantCulture);
        return codice;
    }

    private static string NomeArea(S7Area a) => a switch
    {
        S7Area.PE => "E",
        S7Area.PA => "A",
        S7Area.MK => "M",
        _ => "DB",
    };

    private int Leggi(string area, int db, int start, int size, byte[] buffer)
    {
        if (size > buffer.Length) return ErrIndirizzo;
        var (codice, resto) = Chiedi($"LEGGI {area} {db} {start} {size}");
        if (codice != 0) return codice;
        var dati = Convert.FromHexString(resto);
        if (dati.Length != size) return ErrRisposta;
        dati.CopyTo(buffer, 0);
        return 0;
    }

    private int Scrivi(string area, int db, int start, int size, byte[] buffer)
    {
        if (size > buffer.Length) return ErrIndirizzo;
        return Chiedi($"SCRIVI {area} {db} {start} {Convert.ToHexString(buffer, 0, size)}").Codice;
    }

    /// <summary>Una richiesta, una risposta: «OK [resto]» oppure «ERR codice».</summary>
    private (int Codice, string Resto) Chiedi(string richiesta)
    {
        if (_in is null || _out is null) return (ErrNonCollegato, "");
        try
        {
            _out.WriteLine(richiesta);
            var riga = _in.ReadLine();
            if (riga is null) { Disconnect(); return (ErrTrasporto, ""); }
            if (riga == "OK") return (0, "");
            if (riga.StartsWith("OK ", StringComparison.Ordinal)) return (0, riga[3..]);
            if (riga.StartsWith("ERR ", StringComparison.Ordinal)
                && int.TryParse(riga[4..].Split(' ')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) && c != 0)
                return (c, "");
            return (ErrRisposta, "");
        }
        catch (Exception)
        {
            Disconnect();
            return (ErrTrasporto, "");
        }
    }
}

/// <summary>Conversioni big-endian dei valori S7 in un buffer.</summary>
public static class S7
{
    public static bool GetBitAt(byte[] buffer, int pos, int bit) => (buffer[pos] & (1 << bit)) != 0;

    public static void SetBitAt(byte[] buffer, int pos, int bit, bool value)
    {
        if (value) buffer[pos] = (byte)(buffer[pos] | (1 << bit));
        else buffer[pos] = (byte)(buffer[pos] & ~(1 << bit));
    }

    public static short GetIntAt(byte[] buffer, int pos) => System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(buffer.AsSpan(pos));
    public static ushort GetWordAt(byte[] buffer, int pos) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(pos));
    public static int GetDIntAt(byte[] buffer, int pos) => System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(pos));
    public static uint GetDWordAt(byte[] buffer, int pos) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(pos));
    public static float GetRealAt(byte[] buffer, int pos) => System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(buffer.AsSpan(pos));

    public static void SetByteAt(byte[] buffer, int pos, byte value) => buffer[pos] = value;
    public static void SetIntAt(byte[] buffer, int pos, short value) => System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(buffer.AsSpan(pos), value);
    public static void SetWordAt(byte[] buffer, int pos, ushort value) => System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(pos), value);
    public static void SetDIntAt(byte[] buffer, int pos, int value) => System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(pos), value);
    public static void SetDWordAt(byte[] buffer, int pos, uint value) => System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(pos), value);
    public static void SetRealAt(byte[] buffer, int pos, float value) => System.Buffers.Binary.BinaryPrimitives.WriteSingleBigEndian(buffer.AsSpan(pos), value);
}
