namespace Zalvoro.V2.Commerce;

/// <summary>Un pagamento incassato, con le sue cifre e il suo codice fattura.</summary>
public sealed record Incasso(string IncassoId, string ContoId, string AcquistoId, string PagamentoId, string LicenzaId,
    long TotaleCent, long ImpostaCent, long RimborsatoCent, string ChiaveFattura, DateTimeOffset CreatoIl);
