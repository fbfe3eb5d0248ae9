using System.Buffers.Binary;
using System.Net.NetworkInformation;

namespace Quaravia.Tunnel;

/// <summary>
/// Un'istruzione del filtro BPF: 64 bit, nell'ordine in cui la vuole il kernel.
/// </summary>
/// <param name="Codice">La categoria dell'istruzione: caricamento, salto condizionato, ritorno.</param>
/// <param name="SeVero">Salti in avanti da fare se la condizione si verifica.</param>
/// <param name="SeFalso">Salti in avanti da fare se non si verifica.</param>
/// <param name="K">
/// La posizione da caricare, il valore da confrontare o quanti byte della trama restituire. Un indirizzo
/// MAC non ci sta in 32 bit, quindi si confronta in due pezzi: prima la parola da quattro byte, poi la
/// mezza parola da due.
/// </param>
public readonly record struct IstruzioneBpf(ushort Codice, byte SeVero, byte SeFalso, uint K)
{
    public const ushort CaricaParolaAssoluta = 0x20;
    public const ushort CaricaMezzaAssoluta = 0x28;
    public const ushort SaltaSeUguale = 0x15;
    public const ushort Restituisci = 0x06;
}

/// <summary>
/// Il filtro che sta nel kernel: scarta le trame del tecnico stesso e fa passare solo quelle per il
/// tecnico, broadcast, DCP o LLDP.
/// </summary>
public static class FiltroBpf
{
    /// <remarks>Quanti byte restituisce il filtro per una trama presa: tutta la trama.</remarks>
    public const uint TramaIntera = 262144;

    /// <summary>Il programma del filtro per il MAC del tecnico.</summary>
    public static IReadOnlyList<IstruzioneBpf> Programma(PhysicalAddress macTecnico)
    {
        var sulCavo = macTecnico.GetAddressBytes();
        if (sulCavo.Length != 6)
        {
            throw new ArgumentException("Il MAC del tecnico deve avere 6 byte.", nameof(macTecnico));
        }

        byte[][] gruppi = [sulCavo, Ethernet.Broadcast, Ethernet.MulticastDcp, Ethernet.MulticastLldp];

        var programma = new List<(ushort Codice, string? Vero, string? Falso, uint K, string? Etichetta)>();
        void passo(ushort codice, uint k, string? vero = null, string? falso = null, string? etichetta = null)
            => programma.Add((codice, vero, falso, k, etichetta));

        // Prima la sorgente: una trama del tecnico stesso non torna indietro.
        passo(IstruzioneBpf.CaricaParolaAssoluta, 6);
        passo(IstruzioneBpf.SaltaSeUguale, Parola(sulCavo, 0), null, "destinazione");
        passo(IstruzioneBpf.CaricaMezzaAssoluta, 10);
        passo(IstruzioneBpf.SaltaSeUguale, Mezza(sulCavo, 4), "via", "destinazione");

        // Poi la destinazione: il tecnico, broadcast, DCP o LLDP.
        for (int g = 0; g < gruppi.Length; g++)
        {
            var gruppo = gruppi[g];
            string prossimo = g + 1 < gruppi.Length ? "d" + (g + 1) : "via";
            passo(IstruzioneBpf.CaricaParolaAssoluta, 0, etichetta: g == 0 ? "destinazione" : "d" + g);
            passo(IstruzioneBpf.SaltaSeUguale, Parola(gruppo, 0), null, prossimo);
            passo(IstruzioneBpf.CaricaMezzaAssoluta, 4);
            passo(IstruzioneBpf.SaltaSeUguale, Mezza(gruppo, 4), "passa", prossimo);
        }

        passo(IstruzioneBpf.Restituisci, 0, etichetta: "via");
        passo(IstruzioneBpf.Restituisci, TramaIntera, etichetta: "passa");

        // Le etichette, in un dizionario: troppo lungo, e troppo facile sbagliare il numero di passi.
        var dove = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < programma.Count; i++)
        {
            if (programma[i].Etichetta is { } etichetta)
            {
                dove[etichetta] = i;
            }
        }

        static byte uno(int da, string? a, Dictionary<string, int> dove)
        {
            if (a is null)
            {
                return 0;
            }
            int fin_qui = dove[a] - da - 1;
            if (fin_qui < 0 || fin_qui > byte.MaxValue)
            {
                throw new InvalidOperationException("salto BPF fuori portata");
            }
            return (byte)fin_qui;
        }

        return new List<IstruzioneBpf>(programma.Select((x, i) => new IstruzioneBpf(x.Codice, uno(i, x.Vero, dove), uno(i, x.Falso, dove), x.K)));
    }

    /// <summary>Le istruzioni così come le vuole il kernel: ognuna 8 byte, in questo ordine.</summary>
    public static byte[] InByte(IReadOnlyList<IstruzioneBpf> programma)
    {
        var dati = new byte[programma.Count * 8];
        for (int i = 0; i < programma.Count; i++)
        {
            var riga = dati.AsSpan(i * 8, 8);
            BitConverter.TryWriteBytes(riga[..2], programma[i].Codice);
            riga[2] = programma[i].SeVero;
            riga[3] = programma[i].SeFalso;
            BitConverter.TryWriteBytes(riga[4..], programma[i].K);
        }
        return dati;
    }

    private static uint Parola(byte[] m, int da) => BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(da, 4));
    private static uint Mezza(byte[] m, int da) => BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(da, 2));
}
