namespace Zalvoro.V2.Scada;

/// <summary>L'accesso di un tag: sola lettura oppure lettura e scrittura.</summary>
public enum AccessoTag { Lettura, LetturaScrittura }
