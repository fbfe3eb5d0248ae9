namespace Zalvoro.V2.Commerce;

/// <summary>
/// Un avviso di rinnovo in uscita: a chi, per quale abbonamento, con quale fine periodo e a quale prezzo.
/// </summary>
public sealed record AvvisoDaMandare(Abbonamento Abbonamento, VoceListino Voce, string Email,
                                     DateTimeOffset FinePeriodo, PrezzoVendita Prezzo);
