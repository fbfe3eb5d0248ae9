namespace Zalvoro.V2.Scada;

/// <summary>
/// Profilo visuale DICHIARATO.
///
/// Nei sistemi vecchi questo profilo lo decideva il DRIVER da come era cablato il
/// controller: un ingresso digitale di un PLC con l'allarme attivo "basso" veniva
/// letto come guasto, per sempre, su tutti gli schermi. È nascosto, non detto,
/// non documentabile e non verificabile. Qui lo dichiara il PROGETTO.
/// </summary>
public enum ProfiloVisuale
{
    /// <summary>Attuatore: un comando (o lo stato di un motore), un feedback che lo conferma.</summary>
    Azione,

    /// <summary>Spia digitale: un valore bool in chiaro — DO, VD, flag. Acceso = significativo.</summary>
    SpiaDigitale,

    /// <summary>Spia d'allarme: ACCESO = guasto ("1" = guasto gruppo allarmi).</summary>
    SpiaDiAllarme,
}

/// <summary>
/// STATO VISUALE — i colori del sinottico ISA-101, più due.
///
/// Guasto e illeggibile sono PERICOLOSI per definizione: un finto verde che torna e
/// ritorna come campione fresco mentre il cavo è tagliato ingannerebbe sempre, anche
/// in una riunione.
/// </summary>
public enum Stato
{
    /// <summary>Verde.</summary>
    Attivo,

    /// <summary>Grigio: il valore c'è ma non prova nulla.</summary>
    Inattivo,

    /// <summary>Ambra: comando in corso, feedback non ancora arrivato.</summary>
    Transizione,

    /// <summary>Rosso.</summary>
    Guasto,

    /// <summary>Grigio tratteggiato: non c'è un valore leggibile ORA.</summary>
    Sconosciuto,
}

/// <summary>Tag storicizzato: nome, periodo di campionamento e banda morta.</summary>
public sealed record SerieStorico(string Tag, int OgniS, double Banda);
