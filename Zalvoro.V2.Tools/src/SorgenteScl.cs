using System.Text.RegularExpressions;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tools;

// Dichiarazioni di un sorgente SCL: che cosa definisce dentro.
public static class SorgenteScl
{
    // Le intestazioni dei blocchi SCL, col nome tra virgolette o senza.
    private static readonly Regex Intestazione = new(
        "^\\s*(FUNCTION_BLOCK|ORGANIZATION_BLOCK|DATA_BLOCK|FUNCTION|TYPE)\\s+(\"(?<q>[^\"]+)\"|(?<n>[A-Za-z_][A-Za-z0-9_]*))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Che cosa definisce il file, nell'ordine in cui compare: un file che non c'è o che non
    // si legge non dichiara nulla; un blocco XML ne dà uno solo, il suo tipo e il suo nome.
    public static IReadOnlyList<Dichiarato> Leggi(string percorso)
    {
        if (!File.Exists(percorso)) return Array.Empty<Dichiarato>();
        try
        {
            if (Path.GetExtension(percorso).Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                var blocco = BloccoXml.Leggi(percorso);
                return new[] { new Dichiarato(blocco.Tipo, blocco.Nome, 1) };
            }
            return Dichiarazioni(File.ReadAllLines(percorso));
        }
        catch (Exception) { return Array.Empty<Dichiarato>(); }
    }

    // Le dichiarazioni in una sequenza di righe.
    public static IReadOnlyList<Dichiarato> Dichiarazioni(IEnumerable<string> righe)
    {
        var trovati = new List<Dichiarato>();
        var n = 0;
        var inCommento = false;

        foreach (var grezza in righe)
        {
            n++;
            var riga = grezza;
            if (inCommento)
            {
                var fine = riga.IndexOf("*)", StringComparison.Ordinal);
                if (fine < 0) continue;          // tutta dentro a un commento di blocco
                riga = riga[(fine + 2)..];
                inCommento = false;
            }

            // Commenti di blocco e commenti di riga, sulla stessa riga e a fine riga.
            var aperto = riga.IndexOf("(*", StringComparison.Ordinal);
            var primoDoppio = riga.IndexOf("//", StringComparison.Ordinal);
            if (aperto >= 0 && (primoDoppio < 0 || primoDoppio > aperto))
            {
                var chiuso = riga.IndexOf("*)", aperto + 2, StringComparison.Ordinal);
                if (chiuso < 0) { riga = riga[..aperto]; inCommento = true; }
                else riga = riga[..aperto] + riga[(chiuso + 2)..];
            }

            var doppio = riga.IndexOf("//", StringComparison.Ordinal);
            if (doppio >= 0) riga = riga[..doppio];

            var m = Intestazione.Match(riga);
            if (!m.Success) continue;
            var nome = m.Groups["q"].Success ? m.Groups["q"].Value : m.Groups["n"].Value;
            trovati.Add(new Dichiarato(m.Groups[1].Value.ToUpperInvariant(), nome, n));
        }
        return trovati;
    }

    // Il tipo del solo blocco che il file dichiara, e solo se quel blocco è unico e si
    // chiama come ci si aspetta; altrimenti vuoto.
    public static string TipoDi(string percorso, string nomeAtteso)
    {
        var dichiarati = Leggi(percorso);
        if (dichiarati.Count != 1) return "";
        return string.Equals(dichiarati[0].Nome, nomeAtteso, StringComparison.OrdinalIgnoreCase)
            ? dichiarati[0].Tipo : "";
    }

    public readonly record struct Dichiarato(string Tipo, string Nome, int Riga);
}
