namespace Zalvoro.V2.Local;

/// <summary>Cosa arriva quando si chiede la disdetta.</summary>
public sealed record RichiestaDisdetta(bool? Disdici);
