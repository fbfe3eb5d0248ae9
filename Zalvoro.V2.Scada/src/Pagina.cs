namespace Zalvoro.V2.Scada
{
    /// <summary>
    /// Una pagina sinottica.
    /// 
    /// <paramref name="SupersededBy"/> non cancella niente: segna al suo
    /// posto la revisione che la soppianta.
    /// </summary>
    public sealed record Pagina(
        string  PageId,
        string  ProjectId,
        string  Nome,
        int     Larghezza,
        int     Altezza,
        string  Layout,
        int     Ordine,
        string  Revisione,
        string? SupersededBy = null);

    /// <summary>
    /// Un simbolo piazzato. Il <b>genere</b> punta al catalogo; tutto cio'
    /// che e' specifico di questa istanza — tag, indirizzo, periodo — sta
    /// in <see cref="ProprietaJson"/>.
    /// </summary>
    public sealed record OggettoPagina(
        string ObjectId,
        string PageId,
        string Genere,
        int    X,
        int    Y,
        int    Larghezza,
        int    Altezza,
        string EtichettaChiave,
        string ProprietaJson);
}
