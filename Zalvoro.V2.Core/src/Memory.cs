using System.Text.Json;

namespace Zalvoro.V2.Core;

/// <summary>
/// Ambito di una voce di memoria operativa. Gli ambiti sono tre.
/// </summary>
public enum MemoryScope
{
    /// <summary>Preferenza di un utente: vive per tenant e per utente.</summary>
    UserPreference,
    /// <summary>Fatto di un progetto: ha una provenienza e non può nascere da un'inferenza del modello.</summary>
    ProjectFact,
    /// <summary>Lezione <i>a priori</i>: nessun progetto né utente, senza dati di impianto.</summary>
    GeneralLesson
}
/// <summary>
/// Ogni voce porta <i>l'ambito</i> <b>e</b> <i>la provenienza</i>.
///
/// <para>Invariante di sostanza: <b>quel che il sistema inferisce dal modello non si registra come fatto di
/// progetto</b> — <see cref="MemoryEntry.Validate"/> lo impone.</para>
/// </summary>
public sealed record MemoryEntry(
    /// <summary>Identificatore opaco assegnato dal magazzino.</summary>
    string EntryId,
    /// <summary>L'ambito della voce: decide quali campi siano obbligatori e quali vietati.</summary>
    MemoryScope Scope,
    /// <summary>Il tenant a cui la voce appartiene.</summary>
    string TenantId,
    /// <summary>L'utente a cui la voce appartiene; obbligatorio per le preferenze utente, assente nelle lezioni generali.</summary>
    string? UserId,
    /// <summary>Il progetto a cui la voce appartiene; obbligatorio per i fatti di progetto, assente altrove.</summary>
    string? ProjectId,
    /// <summary>La chiave della voce.</summary>
    string Key,
    /// <summary>Il valore della voce.</summary>
    string Value,
    /// <summary>Da dove viene il fatto; per un fatto di progetto non è mai <see cref="SourceKind.ModelInference"/>.</summary>
    Provenance Provenance,
    /// <summary>Quando la voce è stata creata.</summary>
    DateTimeOffset CreatedAt,
    /// <summary>Quando la voce è stata aggiornata per l'ultima volta.</summary>
    DateTimeOffset UpdatedAt,
    /// <summary>L'identificatore della voce che sostituisce questa, se ne viene sostituita; <c>null</c> per le voci vigenti.</summary>
    string? SupersededBy = null)
{
    private static readonly string[] PlantMarkers =
    {
        "ip ", "ip=", "192.168.", "10.0.", "172.16.",
        "%i", "%q", "%m", "%db", "db9", "db1", "cpu ", "1515", "1516", "1200", "1500",
        "rack", "slot", "profinet", "tag ", "%iw", "%qw", "polarit", "bypass", "setpoint",
        "morsett", "canale "
    };

    /// <summary>Verifica i vincoli dell'ambito prima di accettare una voce.</summary>
    public void Validate()
    {
        switch (Scope)
        {
            case MemoryScope.UserPreference:
                if (string.IsNullOrWhiteSpace(UserId))
                    throw new PolicyViolationException("Una preferenza utente richiede UserId.");
                if (ProjectId is not null)
                    throw new PolicyViolationException("Una preferenza utente non può portare ProjectId: se il fatto riguarda l'impianto è un fatto di progetto.");
                if (LooksLikePlantData(Key, Value))
                    throw new PolicyViolationException($"'{Key}' sembra un dato di impianto (indirizzo, IP, tag, CPU, firma DB): va salvato come fatto di progetto, non come preferenza utente.");
                break;

            case MemoryScope.ProjectFact:
                if (string.IsNullOrWhiteSpace(ProjectId))
                    throw new PolicyViolationException("Un fatto di progetto richiede ProjectId.");
                if (Provenance.Kind == SourceKind.ModelInference)
                    throw new PolicyViolationException("Un'inferenza del modello non si registra come fatto di progetto: serve un documento, un campione o una dichiarazione dell'utente.");
                break;

            case MemoryScope.GeneralLesson:
                if (ProjectId is not null || UserId is not null)
                    throw new PolicyViolationException("Una lezione generale non porta progetto né utente.");
                if (LooksLikePlantData(Key, Value))
                    throw new PolicyViolationException("Una lezione generale non può contenere dati di impianto (indirizzi, IP, sigle utenza, firme DB).");
                break;
        }
    }

    // Euristica elementare e prudente: se chiave o valore sembrano dati d'impianto, va protetto come tale.
    private static bool LooksLikePlantData(string key, string value)
    {
        var hay = (key + " " + value).ToLowerInvariant();
        return PlantMarkers.Any(m => hay.Contains(m, StringComparison.Ordinal));
    }
}

public sealed record AuthorizationRequest(
    Project Project,
    string TaskId,
    string CallId,
    string ToolName,
    EffectClass Effect,
    string ArgumentsJson,
    /// <summary>
    /// Bersaglio coperto dalla autorizzazione: indirizzo ip, codice di impianto, ecc.
    /// </summary>
    string TargetFingerprint,
    /// <summary>
    /// Attributi addizionali, indirizzo, utenza, progetto, ecc., esposti anche tramite <see cref="Bersaglio"/>.
    /// </summary>
    IReadOnlyDictionary<string, string>? Attributi = null)
{
    /// <summary>Bersaglio, deriva da <see cref="Attributi"/> o ne costruisce uno vuoto.</summary>
    public IReadOnlyDictionary<string, string> Bersaglio => Attributi ?? new Dictionary<string, string>();
}

public sealed record AuthorizationDecision(
    AuthorizationOutcome Outcome,
    string Reason,
    /// <summary>
    /// Identificatore della autorizzazione emessa o null se non emessa.
    /// </summary>
    string? GrantId = null);
