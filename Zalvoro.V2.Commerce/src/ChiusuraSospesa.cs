namespace Zalvoro.V2.Commerce;

/// <summary>La chiusura a mano di una fattura sospesa: il documento emesso fuori dal portale (vuoto se nessuno), la nota, chi e quando.</summary>
public sealed record ChiusuraSospesa(string NumeroDocumento, DateOnly? DataDocumento, string Nota, string ChiusaDa, DateTimeOffset ChiusaIl);
