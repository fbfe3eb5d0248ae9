namespace Zalvoro.V2.Drivers;

/// <summary>
/// Il risultato per un bersaglio scelto come default: il bersaglio, quando la micro-sintassi è
/// valida, e l'elenco di ciò che non va (vuoto quando il bersaglio c'è).
/// </summary>
public sealed record EsitoBersaglio(IPlcTarget? Bersaglio, IReadOnlyList<string> Errori)
{
  public bool Valido => Bersaglio is not null && Errori.Count == 0;
}
