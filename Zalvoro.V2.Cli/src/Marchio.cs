namespace Zalvoro.V2.Cli;

/// <summary>
/// L'arte di marca del terminale, letta dal file <c>marchio.ans</c>. Si mostra solo con i colori
/// e in un terminale largo abbastanza; altrimenti resta una riga con il nome.
/// </summary>
public static class Marchio
{
    public const int LarghezzaArte = 64;   // la cornice del file, senza il margine messo davanti.

    /// <summary>
    /// Il marchio: con i colori e spazio sufficiente, l'arte; altrove una sola riga colorata.
    /// </summary>
    public static void Mostra(ITerminale term, Pennello p)
    {
        term.Riga("");
        if (p.Colori && term.Larghezza >= LarghezzaArte + 2)
        {
            foreach (var riga in Arte()) term.Riga(riga);
            return;
        }
        term.Riga(p.Tinta("\u001b[38;2;245;158;11m", "  ZALVORO")
                  + p.Tinta("\u001b[38;2;148;163;184m", " · AI Plc"));
    }

    /// <summary>Le righe dell'arte, senza il ritorno a capo finale. Vuoto se il file manca.</summary>
    public static IReadOnlyList<string> Arte()
    {
        if (_arte != null) return _arte;
        using var flusso = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Zalvoro.V2.Cli.marchio.ans");
        if (flusso is null) return _arte = Array.Empty<string>();
        using var lettore = new StreamReader(flusso, System.Text.Encoding.UTF8);
        return _arte = lettore.ReadToEnd().ReplaceLineEndings("\n").Split('\n')
            .Where(r => r.Length > 0).ToList();
    }

    private static IReadOnlyList<string>? _arte;
}
