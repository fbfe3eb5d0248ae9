namespace Zalvoro.V2.Core;

// --- Memoria, onestà interattiva ---

// --- Autorizzazioni, onestà interattiva ---

public enum EffectClass
{
    ReadOnlyAnalysis,
    LocalWrite,
    EngineeringOffline,
    RuntimeRead,
    PhysicalOperation,
    EngineeringWrite
}

// --- Supply chain delle fonti ---
// Qui è presidiata la fonte; nessuna fonte dichiara una soglia di confidenza:
// stabilire quanto una fonte basti è lavoro riservato al Banco.
public enum SourceKind { Document, SourceCode, ToolResult, LiveSample, UserStatement, ModelInference, ProjectFile, ArchiveExport, EngineeringResult, CompilationLog }
public enum StatoCollegamento
{
    NonCollegato, InCorso, Autenticato, Indisponibile,
    // Esiti distinti al proprio posto, visibili all'operatore.
    PianoNonAbilitato, ReteAssente, QuotaEsaurita, ErroreServizio, SessioneScaduta
}

/// <summary>
/// Ciò di cui il Rifornimento dice la verità sul diritto:
/// <c>Valido</c> copre con margine; <c>InTolleranza</c> dice che il dato è
/// vecchio ma il ciclo ha ancora il passo alto, e l'agente spiega la scena
/// anziché aspettare una conferma che non verrebbe mai; <c>Assente</c> non ha
/// manco il ciclo triennale e manda nella locanda; <c>Sconosciuto</c> è il
/// verdetto di una lettura dello stato ancora da fare — mai un avviso.
/// </summary>
public enum StatoDiritto { Sconosciuto, Valido, InTolleranza, Scaduto, Assente, Esaurito }

/// <summary>
/// La qualità di un campione: il defunto *ha un valore
/// proprio e speciale* — "non ha più un valore sapiente presente".
/// Separarlo dall'<c>Inhibit</c> ambientale è ciò che permette di non
/// destrutturare la forma di un valore sospeso:
/// <c>Valore</c> e la *sua* qualità restano
/// leggibili quando lo stesso campione si muove in <c>PersonalitàInibita</c>.
/// </summary>
public enum SampleQuality { Absent, Good, Uncertain, Bad, Stale }

public enum WorkStage { Specified, Proposed, Implemented, Compiled, Simulated, Installed, FieldVerified, Unknown }
public enum TaskEventKind
{
    TaskCreated, UserMessage, AssistantMessage, IntensitySelected, ToolCallRequested, AuthorizationRequired, AuthorizationGranted, AuthorizationDenied,
    ToolCallStarted, ToolCallCompleted, ToolCallFailed, ToolCallIndeterminate, ArtifactSaved, OpenQuestionRecorded, UntrustedInstructionFlagged,
    BudgetReserved, BudgetSettled, BudgetReleased, TaskPaused, TaskResumed, TaskStopped, RispostaTroncata, SkillUsata,
    // Tassonomia dell'esperienza dell'operatore.
    ErroreAgente, EsitoTurnoAgente, ConfermaAutomaticaMotore,
    // Le attività della sessione Codex durante il turno: la forma Zalvoro
    // di un MCP Tool Call o Command Execution, appresa da uno `ItemStarted` o
    // `ItemCompleted` del backend. Fatti di *che cosa* l'agente ha eseguito e con
    // quale esito, non un segreto del modello: il pennello li mette in scena con la
    // stessa franchezza dei Piani e degli Strumenti, che sono ugualmente suoi. Sedute
    // *insieme*, perché vengono dallo stesso evento e accadono in ordine fra di loro:
    // separarle in due eventi significava riscriverli, e un `ItemCompleted` registrato
    // in ritardo avrebbe rimesso in coda un comando di Codex *dopo* le parole finali.
    AttivitaAgente,
    // Una richiesta di approvazione del motore dell'agente, e la sua risposta (ApprovazioneMotorePayload).
    ApprovazioneMotore,
}
