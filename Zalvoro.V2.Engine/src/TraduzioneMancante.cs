namespace Zalvoro.V2.Engine;

/// <summary>
/// Una traduzione mancante: la chiave, la lingua e il punto in cui
/// è stata richiesta.
/// </summary>
public sealed record TraduzioneMancante(string Chiave, string Lingua, string Dove);
