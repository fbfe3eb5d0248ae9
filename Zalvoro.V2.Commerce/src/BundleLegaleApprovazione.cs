/*
 * Records for a legal text, whose public path and HTML file name come from its Codice, Versione
 * and Data, and for a clause to approve, with the articles it cites.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Zalvoro.V2.Commerce;

public sealed record TestoLegale(string Codice, string Titolo, string Versione, string Data, string Markdown, string Html, string Impronta)
{
    public string Percorso => "/legale/" + Codice;
    public string NomeFile => $"{Codice}-{Versione}-{DataIso}.html";
    /// <summary>
    /// Turns a dd/MM/yyyy Data into yyyy-MM-dd using the invariant culture; any other format is
    /// returned unchanged, so NomeFile then contains the raw Data text.
    /// </summary>
    public string DataIso => System.DateOnly.TryParseExact(Data, "dd/MM/yyyy", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : Data;
}

public sealed record ClausolaDaApprovare(string Id, string Riferimento, string Titolo, IReadOnlyList<string> Articoli, string Testo, string Impronta);
