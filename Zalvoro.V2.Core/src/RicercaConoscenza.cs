namespace Zalvoro.V2.Core;

/// <summary>
/// Il punteggio di una lezione per una ricerca a parole: quante parole della ricerca compaiono
/// nella lezione, e il problema conta il doppio. Una ricerca vuota trova tutto (punteggio 1);
/// zero vuol dire che la lezione non c'entra.
/// </summary>
public static class RicercaConoscenza
{
    public static int Punteggio(string? cerca, LezioneTecnica lezione)
    {
        var parole = Parole(cerca);
        if (parole.Count == 0) return 1;
        var problema = Parole(lezione.Problema);
        var resto = Parole(string.Join(' ', lezione.Prodotto, lezione.Versione, lezione.Soluzione, lezione.Verifica, lezione.Categoria));
        var punti = 0;
        foreach (var p in parole)
        {
            if (problema.Contains(p)) punti += 2;
            else if (resto.Contains(p)) punti += 1;
        }
        return punti;
    }

    private static HashSet<string> Parole(string? testo) =>
        new((testo ?? "").ToLowerInvariant()
                .Split((char[])[' ', '\t', '\r', '\n', '.', ',', ';', ':', '(', ')', '[', ']', '"', '\'', '/', '\\', '-', '_'],
                    StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.Length >= 2),
            StringComparer.Ordinal);
}
