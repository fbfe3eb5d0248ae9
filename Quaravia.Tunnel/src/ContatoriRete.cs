namespace Quaravia.Tunnel;

/// <summary>
/// I contatori del tunnel di rete: trame e byte passati e scarti per specie, in ciascuna direzione.
/// </summary>
/// <remarks>
/// Ogni contatore si aggiorna con <see cref="Interlocked"/>, senza blocchi.
/// </remarks>
public sealed class ContatoriRete
{
    private readonly long[] _trame = new long[2];
    private readonly long[] _byte = new long[2];
    // Un contatore per specie di scarto e per direzione.
    private readonly long[] _scarti = new long[2 * Motivi];

    private static readonly int Motivi = Enum.GetValues<MotivoScarto>().Length;

    /// <summary>Una trama passata, con la sua lunghezza.</summary>
    public void Passata(Direzione d, int lunghezza)
    {
        Interlocked.Increment(ref _trame[(int)d]);
        Interlocked.Add(ref _byte[(int)d], lunghezza);
    }

    /// <summary>Una trama cestinata, con la sua specie: un colpo solo.</summary>
    public void Scartata(Direzione d, MotivoScarto m) => Interlocked.Increment(ref _scarti[((int)d * Motivi) + (int)m]);

    public long Trame(Direzione d) => Interlocked.Read(ref _trame[(int)d]);
    public long Byte(Direzione d) => Interlocked.Read(ref _byte[(int)d]);
    public long Scarti(Direzione d, MotivoScarto m) => Interlocked.Read(ref _scarti[((int)d * Motivi) + (int)m]);
    public long Scarti(Direzione d) => Enum.GetValues<MotivoScarto>().Sum(m => Scarti(d, m));

    /// <summary>
    /// Il riepilogo per il giornale: le due direzioni e gli scarti per specie, solo quelli non a zero.
    /// </summary>
    public IReadOnlyDictionary<string, long> PerGiornale()
    {
        var totali = new Dictionary<string, long>
        {
            ["trameVersoImpianto"] = Trame(Direzione.VersoImpianto),
            ["byteVersoImpianto"] = Byte(Direzione.VersoImpianto),
            ["trameVersoTecnico"] = Trame(Direzione.VersoTecnico),
            ["byteVersoTecnico"] = Byte(Direzione.VersoTecnico),
        };
        foreach (var dir in Enum.GetValues<Direzione>())
        {
            foreach (var m in Enum.GetValues<MotivoScarto>())
            {
                var n = Scarti(dir, m);
                if (n > 0)
                {
                    totali[$"scarti{dir}.{m}"] = n;
                }
            }
        }
        return totali;
    }

    public string Riassunto()
        => $"verso l'impianto {Trame(Direzione.VersoImpianto)} trame ({Byte(Direzione.VersoImpianto)} byte), "
           + $"verso il tecnico {Trame(Direzione.VersoTecnico)} trame ({Byte(Direzione.VersoTecnico)} byte); "
           + $"scartate {Scarti(Direzione.VersoImpianto)} verso l'impianto e {Scarti(Direzione.VersoTecnico)} verso il tecnico";
}
