namespace Zalvoro.V2.Commerce;

/// <summary>L'esito di una prenotazione di saldo AI: se è fatta, se è nuova, la richiesta e il motivo del rifiuto.</summary>
public sealed record EsitoPrenotazioneAi(bool Ok, bool Nuova, RichiestaSaldoAi? Richiesta, string Motivo = "");
