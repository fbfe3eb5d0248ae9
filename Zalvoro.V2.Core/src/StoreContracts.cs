namespace Zalvoro.V2.Core;

public interface IMemoryStore
{
    MemoryEntry Put(MemoryEntry entry);
    IReadOnlyList<MemoryEntry> ContextFor(string tenantId, string userId, string projectId);
    IReadOnlyList<MemoryEntry> ProjectFacts(string projectId);
}

public interface IGrantStore
{
    AuthorizationGrant FindUsable(string projectId, EffectClass effect, string targetFingerprint, DateTimeOffset now);

    /// <summary>
    /// Il permesso che copre una richiesta del cancello opaco di Codex:
    /// lo stesso genere (<paramref name="effect"/>), il perimetro
    /// del bersaglio (<paramref name="targetFingerprint"/>) e gli attributi che
    /// hanno già nominato quella richiesta (il percorso, l'azione). Senza gli
    /// attributi la pulsantiera della maschera non fa che cercare un permesso che
    /// non può serbare memoria. Restituisce `null` se non ne esiste nessuno.
    /// </summary>
    (AuthorizationGrant Permesso, string Nominato) TrovaCheCopre(string projectId, EffectClass effect, string targetFingerprint, string nomeStrumento, IReadOnlyDictionary<string, string> attributi, DateTimeOffset now);
    AuthorizationGrant Add(AuthorizationGrant grant);
    bool Consume(string grantId);
    void Revoke(string grantId, string reason);
    IReadOnlyList<AuthorizationGrant> ForProject(string projectId);
}

public interface IAuthorizationPolicy
{
    AuthorizationDecision Evaluate(AuthorizationRequest request, DateTimeOffset now);
    string ConsumeForExecution(AuthorizationRequest request, DateTimeOffset now);
}

public interface IToolRegistry
{
    IReadOnlyList<ToolDefinition> Definitions { get; }
    bool TryGet(string name, out IToolHandler handler);
}

/// <summary>
/// La Bottega delle Skill di questa Sessione, vista dal motore. Solo
/// il catalogo, non l'archivio del Pennello: quello lo tiene l'adattatore che
/// espone gli strumenti, e il motore ne userebbe solo il giudizio. Il catalogo
/// serve ai due posti in cui il modello vede l'elenco delle competenze: prima del
/// cancello, per non impegnarsi a utilizzare una Skill che non esiste, e dentro le
/// istruzioni del giro, per dirgli quali si installano e quali vanno solo
/// scaricate — che è proprio il confine, e sta scritto allora dove il
/// modello se lo ricorda.
/// </summary>
public interface IArchivioSkill
{
    /// <summary>
    /// Elenca le Skill *installate* di questa Sessione, un riassunto ciascuna
    /// col testo completo: quel testo dopo il cancello non si legge più con
    /// `zalvoro_skill_leggi`, ma lo legge il modello Codex seguendo il `path:` del
    /// riepilogo. Niente corpo completo per ogni Skill: servono i
    /// metadati per l'uso, non il testo di tutte.
    /// </summary>
    IReadOnlyList<Skill> Catalogo();
    Skill Apri(string nome);
    /// <summary>Integra ed espone come catalogo attivo della Sessione: la Bottega monta la nuova a valle della rifusione.</summary>
    Skill Installa(Skill s);
    IReadOnlyList<Skill> Versioni(string nome);
    Skill Ripristina(string nome, string versione);
}

/// <summary>
/// Il servizio delle Conoscenze del Banco: la porta per chi proponga
/// e verifichi, separata dalla vetrina con cui l'operatore le interroga — chi
/// propone e chi legge non hanno bisogno degli stessi passaporti. Il metodo
/// costituzionale qui è <see cref="Proponi"/>: scrive una <i>bozza locale</i>, nel
/// suo percorso canonico, e non promuove mai nulla (invariante costituzionale:
/// "il Core scrive bozze locali in percorsi canonici e non promuove in
/// autonomia"). La promozione è gate esclusiva del maintainer, via CLI.
/// </summary>
public interface IConoscenzaDelBanco
{
    /// <summary>
    /// Scrive la bozza di una Lezione che insegna un metodo: prodotto, versione e
    /// generi sono presi del progetto via cui l'agente ha appreso, mai ripetuti a
    /// mano: sono quelli che fanno trovare la lezione a chi lavora sullo stesso
    /// oggetto.
    /// </summary>
    BozzaConoscenza Proponi(Project progetto, string taskId, LezioneTecnica lezione);

    /// <summary>
    /// Scrive la bozza di una lezione venuta dal campo: il prodotto è
    /// scelto da chi scrive e può non essere quello che apre il progetto —
    /// insegnare che cosa un pezzo di Logix5000 fa col suo catalogo non è una
    /// lezione di CODESYS. <c>BancoResponse</c> è al plurale perché si seleziona
    /// per prodotto e il profilo non copre il plurale da solo.
    /// </summary>
    BozzaConoscenza ProponiTecnica(Project progetto, string taskId, string prodotto, string versione, string problema, string[] passi);

    /// <summary>Le prove di correzione, per il dizionario del prodotto.</summary>
    IReadOnlyList<object> ProveCorrezione(Project progetto, string taskId);

    /// <summary>La prova archiviata dalla bolletta.</summary>
    IReadOnlyList<CorrezioneLocale> Correzioni(string progetto);

    /// <summary>
    /// Registra una correzione: l'errore del modello, la correzione, e il perché
    /// e il cosa è sbagliato. Il sistema la aggregherà;
    /// <c>Sono</c> al plurale non per stile: si presentano variabili di identici
    /// sorgente e destinazione, e inferire una regola da una singola istanza
    /// insegnerebbe un'omonimia ambigua — la regola sbagliata più sbagliata della
    /// mancanza di regola.
    /// </summary>
    CorrezioneLocale RegistraCorrezione(Project progetto, string taskId, string prodotto, string versione, string problema, string[] passi, CorrezioneTecnica dettagli, RiferimentiCorrezione riferimenti);

    /// <summary>Registra qui, % delle bozze pubblicate sembrano azzeccate% / % errate% — alimenta la qualità visibile — sul magazzino se `id` è della sala, sulla prova archiviata se no (qualità visibile).</summary>
    Task<bool> RegistraRiscontroAsync(Project progetto, string taskId, string id, string impronta, string esito, long prova, CancellationToken ct);

    /// <summary>Le Lezioni del magazzino canonico che insegnano un metodo\u2005— la stessa vetrina che scrive lo Strumento, letta perché il motore possa rimetterne una in valigia a chi parli già di quell'errore: è la memoria preventiva. `Prodotto` e `Versione` sono opzionali, come nella ricerca dello Strumento.</summary>
    Task<IReadOnlyList<LezionePubblicata>> CercaAsync(string prodotto, string versione, string cerca, CancellationToken ct);
}
