// Stand-in for an S7 CPU's communication: serves the Sharp7 stand-in (stubs/Sharp7) with its line
// protocol (CONNETTI, LEGGI, SCRIVI, SCRIVIBIT, STATO, AVVIA, FERMA; answers «OK ...» or «ERR code»).
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace PlcFinto;

public sealed class ServerS7(Memoria m)
{
    // Gli stessi codici del sostituto di Sharp7.
    private const int ErrIndirizzo = 4, ErrAreaInesistente = 5, ErrFunzione = 6;
    public const int Pdu = 480;

    public Task ServiAsync(TcpClient tcp) => ServiRigheAsync(tcp, Rispondi);

    /// <summary>Il protocollo a righe dei sostituti (S7, EtherNet/IP): una riga di domanda, una di risposta.</summary>
    internal static async Task ServiRigheAsync(TcpClient tcp, Func<string[], string> rispondi)
    {
        using var _ = tcp;
        var s = tcp.GetStream();
        var leggi = new StreamReader(s, Encoding.ASCII);
        var scrivi = new StreamWriter(s, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
        while (await leggi.ReadLineAsync() is { } riga)
            await scrivi.WriteLineAsync(rispondi(riga.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
    }

    private string Rispondi(string[] p)
    {
        int N(int i) => int.Parse(p[i], CultureInfo.InvariantCulture);
        try
        {
            lock (m.Lucchetto)
            {
                switch (p[0])
                {
                    case "CONNETTI":
                        // The PDU size is fixed at 480 and whatever the client sends with CONNETTI
                        // is ignored; a real S7 CPU negotiates it, answering with the smaller of
                        // the requested size and its own limit.
                        return $"OK {Pdu}";
                    case "STATO":
                        return m.InRun ? "OK 8" : "OK 4";
                    case "AVVIA":
                        m.InRun = true;
                        return "OK";
                    case "FERMA":
                        m.InRun = false;
                        return "OK";
                    case "LEGGI":
                    {
                        var area = m.Area(p[1], N(2));
                        if (area is null) return $"ERR {ErrAreaInesistente}";
                        int inizio = N(3), quanti = N(4);
                        if (inizio < 0 || quanti < 1 || inizio + quanti > area.Length || quanti > Pdu - 18) return $"ERR {ErrIndirizzo}";
                        return "OK " + Convert.ToHexString(area, inizio, quanti);
                    }
                    case "SCRIVI":
                    {
                        var area = m.Area(p[1], N(2));
                        if (area is null) return $"ERR {ErrAreaInesistente}";
                        var dati = Convert.FromHexString(p[4]);
                        var inizio = N(3);
                        if (inizio < 0 || inizio + dati.Length > area.Length) return $"ERR {ErrIndirizzo}";
                        dati.CopyTo(area, inizio);
                        return "OK";
                    }
                    case "SCRIVIBIT":
                    {
                        var area = m.Area(p[1], N(2));
                        if (area is null) return $"ERR {ErrAreaInesistente}";
                        int b = N(3), bit = N(4);
                        if (b < 0 || b >= area.Length || bit is < 0 or > 7) return $"ERR {ErrIndirizzo}";
                        area[b] = p[5] == "1" ? (byte)(area[b] | (1 << bit)) : (byte)(area[b] & ~(1 << bit));
                        return "OK";
                    }
                    default:
                        return $"ERR {ErrFunzione}";
                }
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
        {
            return $"ERR {ErrFunzione}";
        }
    }
}
