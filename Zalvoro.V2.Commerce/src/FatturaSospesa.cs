namespace Zalvoro.V2.Commerce;

/// <summary>
/// Fattura sospesa, in attesa di essere risolta.
/// </summary>
public sealed record FatturaSospesa(
    string SospesaId,
    string ContoId,
    string ChiaveIdempotenza,
    decimal Imponibile,
    int Crediti,
    string Motivo,
    DateTimeOffset CreataIl,
    DateTimeOffset? RisoltaIl = null,
    ChiusuraSospesa? Chiusura = null);
