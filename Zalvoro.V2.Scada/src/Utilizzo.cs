namespace Zalvoro.V2.Scada;

/// <summary>
/// Utilizzo di un tag — la forma comune alle motivazioni per cui un tag non può
/// sparire: il <c>Genere</c> dell'utilizzo e l'oggetto (<c>OggettoId</c>) che lo usa.
/// </summary>
public sealed record Utilizzo(
    string TagId,
    GenereUtilizzo Genere,
    string OggettoId,
    string Descrizione);
