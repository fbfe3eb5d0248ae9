namespace Zalvoro.V2.Pacchetto;

/// <summary>Il «N.M.K» che il manifesto e il runtime si scambiano.</summary>
public static class Versione
{
    /// <param name="testo">Il «2.40.0», eventualmente con il «-rev.1» di una ricostruzione.</param>
    public static bool Prova(string? testo, out System.Version versione)
    {
        versione = new System.Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(testo)) return false;
        var tronca = testo.Split('+', '-')[0].Trim();
        return System.Version.TryParse(tronca, out versione!);
    }
}
