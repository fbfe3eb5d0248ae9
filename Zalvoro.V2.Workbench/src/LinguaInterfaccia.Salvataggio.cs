namespace Zalvoro.V2.Local;

using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>Lingua dell'interfaccia e delle risposte dell'agente. Senza una preferenza salvata
/// vale la lingua di Windows, e se non è fra quelle supportate l'italiano. Il catalogo sta in
/// una risorsa incorporata.</summary>
public static partial class LinguaInterfaccia
{
    public static void Salva(string radice, string lingua)
    {
        if (Array.IndexOf(Supportate, lingua) < 0) throw new ArgumentException("Unsupported language.");
        lock (Serratura)
        {
            Directory.CreateDirectory(radice);
            var at = Path.Combine(radice, "lingua-interfaccia.json");
            var tmp = at + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Preferenza(lingua)));
            File.Move(tmp, at, true);
        }
    }
}
