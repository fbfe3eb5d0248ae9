namespace Zalvoro.V2.Core;

/// <summary>
/// Le edizioni restrittive di Quaravia Zalvoro. Le costanti esistono nel codice
/// ma <b>nessuna edizione distribuita le attiva</b>: oggi il confine tra una e
/// l'altra è amministrativo, non una barriera tecnica che li separi (doc/78,
/// 2026-08-16). Esporle qui significa poterle nominare senza ripeterle
/// in stringhe sparse; non significa simularle.
/// </summary>
public static class EdizioneQuaravia
{
    /// <summary>L'edizione ristretta al contatto: è l'unica che ha limiti.</summary>
    public const string Touch = "touch";

    /// <summary>
    /// Il contratto di Quaravia Touch (doc/78): non più di un PLC. Ha senso solo
    /// per lui: un PLC aggiuntivo corromperebbe il backup o li confonderebbe
    /// (FR5.4-051).
    /// </summary>
    public const int LimitePlcTouch = 1;

    /// <summary>
    /// I tag di Quaravia Touch: non più di 1.000 complessivi. Un PLC che ne ha di
    /// più <b>supera la soglia</b>, non viene tagliato (FR5.4-052): non si taglia un
    /// PLC sotto i piedi.
    /// </summary>
    public const int LimiteTagTouch = 1000;

    /// <summary>
    /// La Versione 3 è in sviluppo su codice dedicato. Questa *non* è una nuova
    /// costante di edizione: è la condizione perché l'Edizione 3 nasca come
    /// aggiornamento in-place VII1→VIM.
    /// </summary>
    public const string VersioneMinimaQuaravia = "2.26.0";

    // --- Pennello Quaravia (doc/79 §11) ---
    //
    // Quasi identica a Zalvoro Bottega: in due perché lo Strumento è edizione di
    // Quaravia e condivide il processo Node (doc/79 §11.1, scelta del 2026-08-16),
    // e perché la GUI sa dirlo senza importare Zalvoro.Bottega in Quaravia
    // (FR5.4-053, doc/79 §9.7). Alla Bottega è di più: tiene staffa e timbro (§21).

    /// <summary>La stessa edizione, come etichetta di schermo.</summary>
    public const string Scatola = "scatola";

    /// <summary>
    /// La versione di Quaravia da cui il Pennello esiste. Zalvoro Bottega nasce
    /// alla 1.2.0, in un altro repository: permettergli di bussare da una 2.25 è
    /// salvacondotto, non scopo (§11.2). Un binario *promesso* e mai distribuito
    /// in questo ramo non conta come installato.
    /// </summary>
    public const string VersioneMinimaScatola = "2.28.0";
}
