namespace Zalvoro.V2.Commerce;

/// <summary>
/// I messaggi rivolti al cliente: oggetto, testo e versione HTML.
/// </summary>
public sealed record Messaggio(string Oggetto, string Testo, string Html);
