namespace Zalvoro.V2.Core;

/// <summary>
/// Un permesso concreto: un effetto, un bersaglio esatto, un uso, una data.
///
/// Quando la classe di effetto lo prevede (<see cref="EffectClass.EngineeringWrite"/>
/// e <see cref="EffectClass.PhysicalOperation"/>) il permesso è USA E GETTA e
/// consumabile UNA sola volta (<see cref="SingleUse"/> / <see cref="Consumed"/>):
/// una sola volta, non per numero di tentativi.
///
/// Non è l'autorizzazione a SCRIVERE nel progetto in generale, non è quella a
/// FAR ESEGUIRE un'operazione file generica, e non è la sola autorizzazione a
/// collegarsi a un'API o a un servizio a runtime (quella si dà alla connessione sul
/// proprio confine): serve in aggiunta a quelle
/// per l'effetto che il singolo comando dev'esercire.
///
/// Il campo <see cref="Ambito"/> aggiunge, facoltativo, la DELIMITAZIONE dell'effetto
/// autorizzato — quale blocco può cambiare, quale CPU può operare, quali operazioni,
/// dove e a quale contenuto si applica. Senza delimitazione (campo <c>null</c>) il
/// permesso non è delimitato.
/// </summary>
public sealed record AuthorizationGrant(
    string GrantId,
    string ProjectId,
    EffectClass Effect,
    // Impronta esatta del bersaglio dell'effetto; obbligatoria quando
    // l'effetto deve essere provato contro un progetto reale.
    string? TargetFingerprint,
    // Se il permesso è consumabile una sola volta; per le scritture e le
    // operazioni fisiche è true, salvo il permesso di bottega delimitato.
    bool SingleUse,
    bool Consumed,
    string GrantedBy,
    DateTimeOffset GrantedAt,
    DateTimeOffset? ExpiresAt,
    string? RevokedReason,
    // Delimitazione dell'effetto autorizzato (vedi AmbitoPermesso).
    // null = non delimitata.
    AmbitoPermesso? Ambito = null)
{
    /// <summary>
    /// La delimitazione vigente: quella dichiarata, oppure <see cref="AmbitoPermesso.Tutto"/>
    /// se non c'è. Il permesso delimita, non esegue.
    /// </summary>
    public AmbitoPermesso Delimitazione => Ambito ?? AmbitoPermesso.Tutto;

    public bool IsUsable(DateTimeOffset now) =>
        !Consumed && RevokedReason is null && (ExpiresAt is null || ExpiresAt > now);
}
