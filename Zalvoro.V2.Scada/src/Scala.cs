namespace Zalvoro.V2.Scada;

/// <summary>
/// La scala dal valore grezzo di campo a quello ingegneristico.
/// </summary>
public sealed record Scala(double GrezzoMin, double GrezzoMax, double IngegneristicoMin, double IngegneristicoMax);
