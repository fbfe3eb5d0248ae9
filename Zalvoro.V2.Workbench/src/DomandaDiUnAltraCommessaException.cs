namespace Zalvoro.V2.Local;

/// <summary>
/// Lanciata quando la domanda arriva da una commessa diversa da quella aperta.
/// </summary>
public sealed class DomandaDiUnAltraCommessaException(string messaggio) : Exception(messaggio);
