using System.Text.Json;

namespace Zalvoro.V2.Local;

/// <summary>La larghezza dei due riquadri verticali della scrivania, in punti.</summary>
public sealed record LarghezzeInterfaccia(int Progetti = 260, int Dettagli = 320);

/// <summary>La disposizione delle due barre laterali della scrivania.</summary>
public static class DisposizioneInterfaccia
{
    /// <summary>Quanto si può allargare o restringere un riquadro.</summary>
    public static bool Valida(LarghezzeInterfaccia v) =>
        v.Progetti is >= 180 and <= 480 && v.Dettagli is >= 220 and <= 560;

    /// <summary>Le larghezze salvate, o quelle di sempre se non ci sono o non si leggono.</summary>
    public static LarghezzeInterfaccia Leggi(string radice)
    {
        lock (Serratura)
        {
            try
            {
                var v = JsonSerializer.Deserialize<LarghezzeInterfaccia>(
                    File.ReadAllText(Path.Combine(radice, NomeFile)));
                if (v is not null && Valida(v)) return v;
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
            return new LarghezzeInterfaccia();
        }
    }

    /// <summary>Le scrive: temporaneo più atomico, come il resto del portale.</summary>
    public static void Salva(string radice, LarghezzeInterfaccia v)
    {
        if (!Valida(v)) throw new ArgumentOutOfRangeException(nameof(v));
        lock (Serratura)
        {
            Directory.CreateDirectory(radice);
            var dove = Path.Combine(radice, NomeFile);
            File.WriteAllText(dove + ".tmp", JsonSerializer.Serialize(v));
            File.Move(dove + ".tmp", dove, overwrite: true);
        }
    }

    private const string NomeFile = "disposizione-interfaccia.json";
    private static readonly object Serratura = new();
}
