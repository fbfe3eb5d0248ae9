namespace Zalvoro.V2.Core;

/// <summary>
/// Le edizioni restrittive di Quaravia Zalvoro. Le costanti esistono nel codice
/// ma <b>nessuna edizione distribuita le attiva</b>: oggi il confine tra una e
/// l'altra è amministrativo, non una barriera tecnica che li separi.
/// Esporle qui significa poterle nominare senza ripeterle
/// in stringhe sparse; non significa simularle.
/// </summary>
public static class EdizioneQuaravia
{
    /// <summary>L'edizione ristretta al contatto: è l'unica che ha limiti.</summary>
    public const string Touch = "touch";

    /// <summary>
    /// Il contratto di Quaravia Touch: non più di un PLC. Ha senso solo
    /// per lui: un PLC aggiuntivo corromperebbe il backup o li confonderebbe.
    /// </summary>
    public const int LimitePlcTouch = 1;

    /// <summary>
    /// I tag di Quaravia Touch: non più di 1.000 complessivi. Un PLC che ne ha di
    /// più <b>supera la soglia</b>, non viene tagliato: non si taglia un
    /// PLC sotto i piedi.
    /// </summary>
    public const int LimiteTagTouch = 1000;

    /// <summary>
    /// La Versione 3 è in sviluppo su codice dedicato. Questa *non* è una nuova
    /// costante di edizione: è la condizione perché l'Edizione 3 nasca come
    /// aggiornamento in-place VII1→VIM.
    /// </summary>
    public const string VersioneMinimaQuaravia = "2.26.0";

    // --- Pennello Quaravia ---
    //
    // Quasi identica a Zalvoro Bottega: in due perché lo Strumento è edizione di
    // Quaravia e condivide il processo Node,
    // e perché la GUI sa dirlo senza importare Zalvoro.Bottega in Quaravia.
    // Alla Bottega è di più: tiene staffa e timbro.

    /// <summary>La stessa edizione, come etichetta di schermo.</summary>
    public const string Scatola = "scatola";

    /// <summary>
    /// La versione di Quaravia da cui il Pennello esiste. Zalvoro Bottega nasce
    /// alla 1.2.0, in un altro repository: permettergli di bussare da una 2.25 è
    /// salvacondotto, non scopo. Un binario *promesso* e mai distribuito
    /// in questo ramo non conta come installato.
    /// </summary>
    public const string VersioneMinimaScatola = "2.28.0";
}
