/*
 * Declares the states a queued message passes through and the fixed set of classes a tool result
 * falls into; both enums keep default underlying values, starting at zero in declaration order.
 */
using System.Text.Json.Serialization;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

public enum StatoMessaggioInCoda
{
    InCoda,

    /// <summary>Consegnato e in attesa di risposta: si può sostituire, togliere o mandare i suoi allegati.</summary>
    InInvio,
    Inviato,
    /// <summary>Arrivato a un altro lavoro fra la consegna e la risposta: non ha mai avuto una risposta e non la avrà.</summary>
    Reindirizzato,
    Incerto,
    Rimosso
}

/// <summary>
/// Il risultato di uno strumento, classificato. Aggiungere uno strumento di codice non cambia questo elenco.
/// </summary>
public enum EsitoStrumento { Riuscita, Sconosciuto, ArgomentiNonValidi, ServeAssenso, Negata, Fallita, Ignota }
