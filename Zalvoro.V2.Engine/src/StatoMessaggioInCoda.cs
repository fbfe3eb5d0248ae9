namespace Zalvoro.V2.Engine;

/// <summary>
/// Stato di un elemento in coda.
/// </summary>
/// <remarks>
/// Un enum e non una stringa libera per lo stesso motivo di <c>StatoCorrezione</c>: chi scrive conosce
/// l'insieme dei valori e l'interrogazione lo ripercorre, e un refuso in un valore scritto a parole
/// significherebbe nessuna scrittura per un'interrogazione che guarda quel valore ma nessun segnale.
/// </remarks>
public enum StatoMessaggioInCoda
{
    InCoda,

    /// <summary>Il messaggio è partito e non è ancora tornato.</summary>
    InInvio,

    /// <summary>Ha risposto: con qualunque HTTP valido compreso il <c>401</c> e il <c>429</c>.</summary>
    Inviato,

    Reindirizzato,

    Incerto,

    /// <summary>Lo ha rimosso l'utente prima del suo turno.</summary>
    Rimosso,
}
