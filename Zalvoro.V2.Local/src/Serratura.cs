namespace Zalvoro.V2.Core;

/// <summary>
/// La serratura della stessa origine: una richiesta che cambia qualcosa sotto <c>/api/</c>
/// gira solo se arriva dalla pagina del servizio stesso.
/// </summary>
internal static class Serratura
{
    /// <summary>Se il metodo cambia qualcosa: POST, PUT, PATCH, DELETE.</summary>
    public static bool CambiaQualcosa(string metodo)
        => metodo.Equals("POST", StringComparison.OrdinalIgnoreCase)
           || metodo.Equals("PUT", StringComparison.OrdinalIgnoreCase)
           || metodo.Equals("PATCH", StringComparison.OrdinalIgnoreCase)
           || metodo.Equals("DELETE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Se la richiesta arriva da un'altra origine: un'intestazione Origin diversa dalla propria,
    /// oppure, senza Origin, un Sec-Fetch-Site che il browser dichiara «cross-site». Senza
    /// nessuna delle due (un programma, non un browser) la richiesta non è di un'altra pagina.
    /// </summary>
    public static bool DaUnAltraOrigine(string miaOrigine, string? origine, string? secFetchSite)
    {
        if (!string.IsNullOrWhiteSpace(origine))
            return !string.Equals(origine.Trim().TrimEnd('/'), miaOrigine.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        return string.Equals(secFetchSite, "cross-site", StringComparison.OrdinalIgnoreCase);
    }
}
