namespace Zalvoro.V2.Engine;

/// <summary>
/// Una prenotazione di spesa che la SCADA deve far addebitare: il consumo reale
/// dell'esecuzione, quando si sa quale prenotazione l'ha autorizzata.
/// </summary>
/// <param name="TaskId">Il compito SCADA in cui è stata fatta la spedizione.</param>
/// <param name="ReservationId">La prenotazione che l'ha autorizzata.</param>
/// <param name="Provider">Il provider chiamato, per il prezzario.</param>
/// <param name="Model">Il modello, per il prezzario.</param>
/// <param name="Costo">Il consumo reale, non quello prenotato.</param>
/// <param name="Valuta">La valuta in cui il provider l'ha riportato.</param>
/// <param name="InputTokens">I token in ingresso.</param>
/// <param name="OutputTokens">In uscita.</param>
public sealed record ConsumoDaAddebitare(
    string TaskId, string ReservationId, string Provider, string Model,
    decimal Costo, string Valuta, long InputTokens, long OutputTokens);
