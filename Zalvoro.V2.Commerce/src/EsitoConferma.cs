namespace Zalvoro.V2.Commerce;

/// <summary>
/// Esito del tentativo di confermare un'accettazione con il codice. «Caso» dice che cosa è successo:
/// «sbagliato» (restano tentativi), «scaduto» (serve un codice nuovo), «bloccato» (troppi tentativi),
/// «nessuna» (non c'è nulla da confermare); è vuoto se la conferma è riuscita.
/// </summary>
/// <param name="Fatta">Se vero, l'accettazione è confermata.</param>
/// <param name="Motivo">Il messaggio per il cliente quando la conferma non riesce; vuoto se riesce.</param>
/// <param name="Caso">«sbagliato», «scaduto», «bloccato», «nessuna», oppure vuoto se la conferma è riuscita.</param>
/// <param name="Accettazione">L'accettazione confermata — null se la conferma non è riuscita.</param>
/// <param name="TentativiRimasti">Quanti codici sbagliati restano prima del blocco.</param>
public sealed record EsitoConferma(
    bool Fatta,
    string Motivo,
    string Caso,
    Accettazione? Accettazione,
    int TentativiRimasti);
