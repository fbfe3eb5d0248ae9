namespace Zalvoro.V2.Commerce;

/// <summary>
/// Un pacchetto di crediti che si può comprare.
///
/// Il prezzo è fisso e ha due facce: in <b>crediti</b> è ciò che l'anima vede, in <b>euro</b> è ciò
/// che Stripe incassa. Sapere quanto pesa un credito rende uguale comprare tanti pacchetti piccoli
/// o pochi grandi: niente sconti a quantità, che su un libro contato sarebbero un incentivo a
/// gonfiare le bozze.
/// </summary>
public sealed record PacchettoCrediti(string Id, string Nome, int Crediti)
{
    /// <summary>Euro incassati, due cifre dopo la virgola.</summary>
    public decimal PrezzoEuro => Crediti * 0.01m;

    /// <summary>Quanto si paga a Stripe, in centesimi come vuole l'API.</summary>
    public long CentesimiEuro => (long)Math.Round(PrezzoEuro * 100m, MidpointRounding.AwayFromZero);
}

/// <summary>Il catalogo: un solo prezzo, quattro tagli.</summary>
public static class Pacchetti
{
    public static readonly IReadOnlyList<PacchettoCrediti> Tutti =
    [
        new("ricarica-20",  "Ricarica 20 €",   2000),
        new("ricarica-50",  "Ricarica 50 €",   5000),
        new("ricarica-100", "Ricarica 100 €", 10000),
        new("ricarica-250", "Ricarica 250 €", 25000),
    ];

    public static PacchettoCrediti? PerId(string id)
        => Tutti.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
}
