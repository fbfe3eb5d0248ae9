namespace Zalvoro.V2.Scada;

/// <summary>
/// Un campione osservato: il valore come stringa, o buono=false quando la lettura non è
/// riuscita (in quel caso alla macchina a stati resta solo Grigio).
/// </summary>
public sealed record Campione(string? Valore, bool Buono, TimeSpan Eta);
