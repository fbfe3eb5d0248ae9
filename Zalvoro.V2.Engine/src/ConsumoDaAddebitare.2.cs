namespace Zalvoro.V2.Engine;

/// <summary>Il consumo da addebitare per un esito chiuso: costo, valuta e token di input e di output.</summary>
public sealed record ConsumoDaAddebitare(string TaskId, string ReservationId, string Provider,
    string Model, decimal Costo, string Valuta, long InputTokens, long OutputTokens);
