namespace Zalvoro.V2.Scada;

/// <summary>
/// Una riga del catalogo dei blocchi logici: dimostra l'esistenza del blocco. Da sola non dice come
/// leggerne il valore — le <see cref="SorgenteValore"/> invece richiedono questa riga come prova,
/// ma un blocco può esistere senza che nessuna sorgente lo colleghi (es. un segnale non ancora
/// mappato che si vuole comunque nel catalogo).
/// </summary>
/// <remarks>
/// <para>
/// <c>Blocco</c> è la <b>firma</b>, non il nome umano: <c>"DB_Macchina"</c> per un DB,
/// <c>"DB_Macchina.Allarmi[3].Scarto"</c> per un bit. <c>Numero</c>, quando c'è, è lo stesso
/// numero nella famiglia di lettura reale — un <c>DB12</c> prodotto da un albero diverso avrebbe
/// un altro <c>Numero</c> ma la stessa firma.
/// </para>
/// </remarks>
public sealed record SorgentePlc(
    string SourceId,
    string ProjectId,
    string DeviceId,
    string Blocco,
    TipoBlocco Tipo,
    string Linguaggio,
    int? Numero,
    Ritenzione Ritenzione,
    AccessoBlocco Accesso,
    string PercorsoRelativo,
    string Sha256,
    string Stadio,
    string Revisione,
    DateTimeOffset AggiornatoIl,
    string? SupersededBy = null);
