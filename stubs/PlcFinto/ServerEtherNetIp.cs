// Stand-in for a Logix controller's tag service: serves the libplctag stand-in (stubs/libplctag) with
// its line protocol. «LEGGI nome» → «OK tipoCIP dati [bit]», «SCRIVI nome dati» → «OK»; errors are
// libplctag status codes (-19 tag not found, -4 bad data, -18 not allowed). Data are little-endian.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace PlcFinto;

public sealed class ServerEtherNetIp(Memoria m)
{
    private const int NonTrovato = -19, DatiCattivi = -4, NonAmmesso = -18;
    private const int CapacitaString = 82;

    public Task ServiAsync(TcpClient tcp) => ServerS7.ServiRigheAsync(tcp, Rispondi);

    private string Rispondi(string[] p)
    {
        if (p.Length < 2) return $"ERR {DatiCattivi}";
        // «Velocita.3» è il bit 3 del tag Velocita.
        var nome = p[1];
        int? bit = null;
        var punto = nome.LastIndexOf('.');
        if (punto > 0 && int.TryParse(nome[(punto + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var b))
        {
            bit = b;
            nome = nome[..punto];
        }
        lock (m.Lucchetto)
        {
            if (!m.Tag.TryGetValue(nome, out var tag)) return $"ERR {NonTrovato}";
            if (bit is not null && (tag.Tipo is not (TipoTag.Int or TipoTag.DInt) || bit >= Larghezza(tag.Tipo) * 8)) return $"ERR {NonTrovato}";
            switch (p[0])
            {
                case "LEGGI":
                    return $"OK {TipoCip(tag.Tipo)} {Codifica(tag)}" + (bit is { } n ? $" {n}" : "");
                case "SCRIVI":
                    if (tag.SoloLettura) return $"ERR {NonAmmesso}";
                    if (p.Length < 3) return $"ERR {DatiCattivi}";
                    try
                    {
                        var dati = Convert.FromHexString(p[2]);
                        tag.Valore = Decodifica(tag.Tipo, dati);
                        tag.Cambiato = DateTime.UtcNow;
                        return "OK";
                    }
                    catch (Exception e) when (e is FormatException or ArgumentException or ArgumentOutOfRangeException)
                    {
                        return $"ERR {DatiCattivi}";
                    }
                default:
                    return $"ERR {DatiCattivi}";
            }
        }
    }

    private static int Larghezza(TipoTag t) => t switch { TipoTag.Int => 2, TipoTag.DInt or TipoTag.Real => 4, _ => 1 };

    /// <summary>Il tipo CIP: C1 BOOL, C3 INT, C4 DINT, CA REAL; la STRING di Logix è una struttura A0 02 CE 0F.</summary>
    private static string TipoCip(TipoTag t) => t switch
    {
        TipoTag.Bool => "C100",
        TipoTag.Int => "C300",
        TipoTag.DInt => "C400",
        TipoTag.Real => "CA00",
        _ => "A002CE0F",
    };

    private static string Codifica(Tag tag)
    {
        byte[] d;
        switch (tag.Tipo)
        {
            case TipoTag.Bool: d = [(bool)tag.Valore ? (byte)1 : (byte)0]; break;
            case TipoTag.Int: d = new byte[2]; BinaryPrimitives.WriteInt16LittleEndian(d, (short)tag.Valore); break;
            case TipoTag.DInt: d = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(d, (int)tag.Valore); break;
            case TipoTag.Real: d = new byte[4]; BinaryPrimitives.WriteSingleLittleEndian(d, (float)tag.Valore); break;
            default:
                // LEN (DINT) + DATA[82] + riempimento fino a 88 byte.
                d = new byte[88];
                var testo = Encoding.Latin1.GetBytes((string)tag.Valore);
                BinaryPrimitives.WriteInt32LittleEndian(d, testo.Length);
                testo.CopyTo(d, 4);
                break;
        }
        return Convert.ToHexString(d);
    }

    private static object Decodifica(TipoTag t, byte[] d) => t switch
    {
        TipoTag.Bool => d[0] != 0,
        TipoTag.Int => BinaryPrimitives.ReadInt16LittleEndian(d),
        TipoTag.DInt => BinaryPrimitives.ReadInt32LittleEndian(d),
        TipoTag.Real => BinaryPrimitives.ReadSingleLittleEndian(d),
        _ => BinaryPrimitives.ReadInt32LittleEndian(d) is var n && n >= 0 && n <= CapacitaString && n <= d.Length - 4
            ? Encoding.Latin1.GetString(d, 4, n)
            : throw new ArgumentException("lunghezza della stringa fuori capacità"),
    };
}
