// Stand-in for a PLC (a device): the memory of the PLC stand-in program. I/Q/M areas, a few data
// blocks, the CPU RUN/STOP state, the Modbus tables and a few named tags with their types.
using System.Globalization;

namespace PlcFinto;

public enum TipoTag { Bool, Int, DInt, Real, String }

public sealed class Tag
{
    public required string Nome { get; init; }
    public required TipoTag Tipo { get; init; }
    public required object Valore { get; set; }
    public bool SoloLettura { get; init; }
    public DateTime Cambiato { get; set; } = DateTime.UtcNow;
}

public sealed class Memoria
{
    public readonly object Lucchetto = new();

    public byte[] Ingressi { get; } = new byte[256];   // I / E
    public byte[] Uscite { get; } = new byte[256];     // Q / A
    public byte[] Merker { get; } = new byte[1024];    // M
    public Dictionary<int, byte[]> BloccoDati { get; } = new() { [1] = new byte[256], [2] = new byte[256], [10] = new byte[1024] };
    public bool InRun { get; set; } = true;

    public bool[] Coil { get; } = new bool[2000];
    public bool[] IngressiDiscreti { get; } = new bool[2000];
    public ushort[] RegistriIngresso { get; } = new ushort[1000];
    public ushort[] RegistriHolding { get; } = new ushort[1000];

    public Dictionary<string, Tag> Tag { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Memoria()
    {
        Aggiungi("Marcia", TipoTag.Bool, false);
        Aggiungi("Contatore", TipoTag.Int, (short)0);
        Aggiungi("Velocita", TipoTag.DInt, 1500);
        Aggiungi("Temperatura", TipoTag.Real, 21.5f);
        Aggiungi("Ricetta", TipoTag.String, "base");
        Aggiungi("Versione", TipoTag.String, "PlcFinto 1", soloLettura: true);
        // Qualche valore iniziale negli ingressi, come un impianto acceso.
        Ingressi[0] = 0b0000_0101;
        RegistriIngresso[0] = 230;
        IngressiDiscreti[1] = true;
    }

    private void Aggiungi(string nome, TipoTag tipo, object valore, bool soloLettura = false)
        => Tag[nome] = new Tag { Nome = nome, Tipo = tipo, Valore = valore, SoloLettura = soloLettura };

    /// <summary>L'area S7 per nome (E, A, M, DB n); null se non esiste.</summary>
    public byte[]? Area(string area, int db) => area switch
    {
        "E" => Ingressi,
        "A" => Uscite,
        "M" => Merker,
        "DB" => BloccoDati.TryGetValue(db, out var b) ? b : null,
        _ => null,
    };

    /// <summary>Un valore in testo nel tipo del tag (forma invariante).</summary>
    public static object DaTesto(TipoTag tipo, string testo) => tipo switch
    {
        TipoTag.Bool => testo is "1" || bool.Parse(testo) ,
        TipoTag.Int => short.Parse(testo, CultureInfo.InvariantCulture),
        TipoTag.DInt => int.Parse(testo, CultureInfo.InvariantCulture),
        TipoTag.Real => float.Parse(testo, CultureInfo.InvariantCulture),
        _ => testo,
    };
}
