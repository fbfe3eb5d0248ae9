namespace Zalvoro.V2.Core;

// Supply chain delle fonti.

public interface IRisolutoreFonti
{
    EsitoFonte Risolvi(string progettoId, SourceKind tipo, string riferimento, string revisione);
}

/// <summary>
/// Un evento del turno sia quando nasce sia quando viene riletto dal registro
/// (il dizionario unico): la stessa forma per entrambi, perché non
/// esistono due storie della medesima cosa. Il testo è <i>derivato</i>, non
/// scelto: il formato che la riga portava fin dalla prima redazione diventava
/// prescrittivo dal momento in cui il pennello aveva "le stesse parole del
/// registro" scritte a mano — e la teleassistenza non si accorgeva più della
/// storia.
/// </summary>
public enum TipoEventoAgente
{
    TurnoIniziato,            // Quaravia lo scrive per sé, prima che l'Agente parli
    TestoParziale,            // AgentMessageDelta: non è (ancora) un messaggio
    MessaggioAgente,          // AgentMessageCompleted dell'Agente
    Ragionamento,             // ReasoningDelta
    Piano,                    // TurnPlanUpdated
    StrumentoIniziato,        // ItemStarted .Tool
    StrumentoConcluso,        // ItemCompleted .Tool
    ComandoEseguito,          // ItemCompleted  .Command
    ModificaFile,             // ItemCompleted  .FileChange
    ApprovazioneRichiesta,    //   .CommandApprovalRequested | .FileChangeApprovalRequested
    ApprovazioneDecaduta,     // .Resolved — la domanda non ha più una risposta valida
    ConfermaAutomatica,       //             — l'automa del banco ha risposto da sé
    TurnoConcluso,            // .Completed — ha uno Stato: Conclusa | Interrotta | Fallita
    QuotaAggiornata,          // RateLimitUpdated: lo stato della finestra di consumo
    Compattazione,            // ContextCompacted: il modello riordina la propria memoria di contesto
    Errore,                   // DomainError .Errore / .Tempestato
    // Le Collaborazioni Codex: la vita di un agente delegato, adottata
    // nel dizionario unico del turno perché il pennello, il registro e i file Thread
    // la leggano da una sola fonte. `MessaggioIniziato`, con `MessaggioAgente` che
    // prima sapeva dire soltanto le conclusioni (`AGENT_MESSAGE_COMPLETED`).
    MessaggioIniziato,
    Collaborazione,
}
