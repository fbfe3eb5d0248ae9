namespace Zalvoro.V2.Commerce;

/// <summary>La tariffa di un modello: prezzo per milione di token in ingresso e in uscita, valuta, fonte e data da cui vale.</summary>
public sealed record Tariffa(string Provider, string Modello, decimal InputPerMilione, decimal OutputPerMilione,
    string Valuta, string Fonte, DateOnly Dal);
