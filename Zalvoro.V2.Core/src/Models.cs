namespace Zalvoro.V2.Core;

public static class ModuliQuaravia
{
    // --- Teleassistenza remota ---
    public const string Teleassistenza = "teleassistenza";
}

/// <summary>
/// Il genere di domanda che l'Agente Codex pone sospendendo il turno. Le tre voci
/// alla base: un comando e un'approvazione degli strumenti sono già trattenuti
/// prima dell'esecuzione; una modifica di file passa dal cancello comune di Zalvoro
/// a sua volta da sospendere. La quarta — `Elicitazione` — è
/// aggiuntiva e viene dallo *strumento MCP stesso*, non da Codex: la parte che di
/// solito chiede al modello quale orizzonte di progettazione adottare.
/// </summary>
public enum GenereApprovazione { Comando, ModificaFile, Permesso, Domanda, Elicitazione }

/// <summary>Come si conclude il modo di esecuzione del turno.</summary>
public enum EsitoTurno { Completato, Interrotto, Fallito, QuotaEsaurita, Ignoto }

/// <summary>
/// Il backend di esecuzione al quale la Sessione delega un'intenzione.
/// Scelta in impostazione chiusa fra tre modi di trattare il medesimo strumento
/// — <see cref="ClientMcp"/> è il terzo: il Zalvoro Core espone il
/// proprio catalogo tipizzato *come* server MCP e lo consegna a un client che lo ha
/// già preso in carico come proprio, senza policy né sessione del Core nel mezzo.
/// </summary>
public enum ModoBackend { Interno, Codex, ClientMcp }

public enum StopReason
{
    None,
    Completed,
    TokenBudgetExhausted,
    CostBudgetExhausted,
    WallClockExhausted,
    ConsecutiveToolFailures,
    NoProgress,
    AuthorizationPending,
    QuestionForUser,
    Cancelled,
    ProviderError,
    IndeterminatePhysicalOperation,
    /// Il motore sospende in attesa di un rifornimento del ciclo:
    /// la destinazione del verdetto `QuotaExhausted`. Non è un errore,
    /// non chiude la sessione, non esiste un verificatore: al rifornimento il
    /// giro riprende dal punto esatto.
    CreditiInsufficienti,
    /// Il modello si è fermato *dentro* una risposta, non dopo averne fornita
    /// una. Stavano finendo in `Conclusa`, indistinguibili dalla risposta vera:
    /// così, abilitato il backend di Codex, una risposta interrotta dalla rete
    /// sembrava la verifica portata a termine — e i turni non arrivavano mai in
    /// `Interrotto`.
    RispostaTroncata,
    /// Il modello ha rifiutato di rispondere alla richiesta. Separato dalla
    /// risposta troncata per un motivo esatto: quella invita a riprovare, questa
    /// chiede di cambiare richiesta.
    RifiutoDelModello,
    /// Motivo scritto da una versione più recente: letto, non riconosciuto.
    Unknown,
}

/// <summary>Come si conclude la verifica portata a termine dall'agente Codex durante un turno.</summary>
public enum EsitoRisposta { Ignoto, Conclusa, Strumenti, Troncata, Rifiuto }


/// <summary>Un turno di conversazione con il modello.</summary>
public enum ModelRole { System, User, Assistant, ToolResult }
