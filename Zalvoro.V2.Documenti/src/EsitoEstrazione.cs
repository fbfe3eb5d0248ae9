namespace Zalvoro.V2.Documenti;

/// Il testo estratto da un documento, la nota su come è stato letto, e se
/// l'estrazione è incerta (per esempio un foglio troncato al limite di righe).
public sealed record EsitoEstrazione(string Testo, string Note, bool Incerto);
