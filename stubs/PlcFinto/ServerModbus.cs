// Stand-in for a Modbus TCP server device: real Modbus TCP (MBAP + functions 1, 2, 3, 4, 5, 6, 16),
// exception 1 for an unknown function, 2 for an address outside the tables, 3 for a bad quantity.
using System.Buffers.Binary;
using System.Net.Sockets;

namespace PlcFinto;

public sealed class ServerModbus(Memoria m)
{
    public async Task ServiAsync(TcpClient tcp)
    {
        using var _ = tcp;
        var s = tcp.GetStream();
        var testa = new byte[7];
        while (true)
        {
            try { await s.ReadExactlyAsync(testa); }
            catch (EndOfStreamException) { return; }
            var lunghezza = BinaryPrimitives.ReadUInt16BigEndian(testa.AsSpan(4));
            if (lunghezza < 2 || lunghezza > 260) return;
            var pdu = new byte[lunghezza - 1];
            await s.ReadExactlyAsync(pdu);
            var risposta = Rispondi(pdu);
            var adu = new byte[7 + risposta.Length];
            testa.AsSpan(0, 4).CopyTo(adu);
            BinaryPrimitives.WriteUInt16BigEndian(adu.AsSpan(4), (ushort)(risposta.Length + 1));
            adu[6] = testa[6];
            risposta.CopyTo(adu, 7);
            await s.WriteAsync(adu);
        }
    }

    private static byte[] Eccezione(byte funzione, byte codice) => [(byte)(funzione | 0x80), codice];

    private byte[] Rispondi(byte[] pdu)
    {
        var f = pdu[0];
        // Any PDU shorter than five bytes gets exception 3 whatever its function code, so, for
        // example, a one-byte function 7 request is answered with 3; the Modbus spec checks the
        // function code first and answers exception 1 for one the server does not support.
        if (pdu.Length < 5) return Eccezione(f, 3);
        int inizio = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
        int secondo = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
        lock (m.Lucchetto)
        {
            switch (f)
            {
                case 1:
                case 2:
                {
                    var bit = f == 1 ? m.Coil : m.IngressiDiscreti;
                    if (secondo is < 1 or > 2000) return Eccezione(f, 3);
                    if (inizio + secondo > bit.Length) return Eccezione(f, 2);
                    var dati = new byte[(secondo + 7) / 8];
                    for (var i = 0; i < secondo; i++)
                        if (bit[inizio + i]) dati[i / 8] |= (byte)(1 << (i % 8));
                    return [f, (byte)dati.Length, .. dati];
                }
                case 3:
                case 4:
                {
                    var reg = f == 3 ? m.RegistriHolding : m.RegistriIngresso;
                    if (secondo is < 1 or > 125) return Eccezione(f, 3);
                    if (inizio + secondo > reg.Length) return Eccezione(f, 2);
                    var dati = new byte[secondo * 2];
                    for (var i = 0; i < secondo; i++) BinaryPrimitives.WriteUInt16BigEndian(dati.AsSpan(i * 2), reg[inizio + i]);
                    return [f, (byte)dati.Length, .. dati];
                }
                case 5:
                    // The address is checked before the value here, so a request wrong in both
                    // gets exception 2, while the Modbus spec checks the output value first and
                    // would answer exception 3.
                    if (inizio >= m.Coil.Length) return Eccezione(f, 2);
                    if (secondo is not (0xFF00 or 0x0000)) return Eccezione(f, 3);
                    m.Coil[inizio] = secondo == 0xFF00;
                    return pdu[..5];
                case 6:
                    if (inizio >= m.RegistriHolding.Length) return Eccezione(f, 2);
                    m.RegistriHolding[inizio] = (ushort)secondo;
                    return pdu[..5];
                case 16:
                {
                    if (secondo is < 1 or > 123 || pdu.Length < 6 || pdu[5] != secondo * 2 || pdu.Length < 6 + secondo * 2) return Eccezione(f, 3);
                    if (inizio + secondo > m.RegistriHolding.Length) return Eccezione(f, 2);
                    for (var i = 0; i < secondo; i++)
                        m.RegistriHolding[inizio + i] = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(6 + i * 2));
                    return pdu[..5];
                }
                default:
                    return Eccezione(f, 1);
            }
        }
    }
}
