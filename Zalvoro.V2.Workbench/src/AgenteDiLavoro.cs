/*
 * Runs one engine session per conversation and feeds it a durable message queue. It delivers at
 * most one message at a time, and only when no turn is open, no approval is pending and the queue
 * is not paused. Public calls take a per-conversation semaphore, make sure the session is open
 * through ApriAsync, check the project gate through Cancello, change the queue in the store and
 * then advance it. Backend events arrive through the handlers attached in Iscrivi: they are logged
 * on the task, can pause the queue, and a finished turn triggers the next delivery. Anything
 * uncertain, failed or blocked pauses the queue, and only an explicit resume, retry or removal
 * moves it again.
 */
using System.Collections.Concurrent;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// L'agente dietro la scrivania. Tiene un filo aperto per ogni contesto di lavoro.
/// Un turno è considerato concluso soltanto quando arriva l'evento definitivo: le
/// bozze intermedie e lo stato del gruppo non chiudono mai il lavoro. Gli eventi per
/// un'attività diversa da quella della vista in primo piano arrivano comunque e vengono
/// registrati: il lavoro prosegue anche se la scrivania sta guardando altro.
/// </summary>
public sealed class AgenteDiLavoro : IAsyncDisposable
{
    /// <summary>
    /// Pause reason for pending approvals; RiprendiDopoDecisioneAsync compares the stored pause
    /// reason with this exact string, so it lifts only a pause set with it and leaves every other
    /// reason in place.
    /// </summary>
    const string AttesaAssensi = "In attesa della decisione richiesta dal lavoro corrente.";
    /// <summary>
    /// One semaphore per conversation, created on first use by SerraturaCoda; the public queue
    /// operations and the event-driven advance hold it, so their queue changes run one at a time
    /// per conversation.
    /// </summary>
    readonly ConcurrentDictionary<string, SemaphoreSlim> _serratureCoda = new(StringComparer.Ordinal);
    /// <summary>
    /// Conversations whose startup recovery has already run in this process; RecuperaCoda skips
    /// them unless forced.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> _recuperate = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards RecuperaCoda so two callers cannot recover the same conversation at the same time.
    /// </summary>
    readonly object _recuperoCoda = new();
    /// <summary>
    /// Turns that recovery declared of unknown outcome; ApriAsync removes the entry when it hands
    /// them to its caller, so they are reported once.
    /// </summary>
    readonly ConcurrentDictionary<string, IReadOnlyList<TurnoRegistrato>> _sospesiDaDichiarare = new(StringComparer.Ordinal);
    /// <summary>
    /// Open session per conversation, with the backend generation it was opened under; when this
    /// differs from GenerazionePerConversazione, AssicuraApertaAsync and ApriAsync open again
    /// instead of reusing the session.
    /// </summary>
    readonly ConcurrentDictionary<string, (SessioneAgente Sessione, string Generazione)> _sessioniAperte = new(StringComparer.Ordinal);
    /// <summary>
    /// Finish events keyed as conversation|turn, keeping the first one. They let
    /// RiconciliaConclusione conclude a turn whose finish event arrived before AvviaTurno stored
    /// it, which can happen while AvviaTurnoAsync is still being awaited, because the event handler
    /// takes no semaphore.
    /// </summary>
    readonly ConcurrentDictionary<string, EventoAgente> _conclusioni = new(StringComparer.Ordinal);
    /// <summary>
    /// Conversations where the user asked to stop: a turn started while the flag is set is
    /// interrupted right after it is recorded. Resume, retry and RiprendiDopoDecisioneAsync clear
    /// it.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> _stopRichiesto = new(StringComparer.Ordinal);
    /// <summary>
    /// Set only by DisposeAsync and read from event handlers and background tasks. Once it is true,
    /// advances and event-driven pauses stop and SessionePerInviare refuses.
    /// </summary>
    volatile bool _codaTerminata;
    readonly Workbench Workbench;
    readonly IBackendAgente _backend;
    readonly Func<string> _eseguibilePonte;
    readonly Func<string> _indirizzoServizio;
    /// <summary>
    /// GetOrAdd may build a spare semaphore during a race, but every caller gets the one that was
    /// stored.
    /// </summary>
    SemaphoreSlim SerraturaCoda(string c) => _serratureCoda.GetOrAdd(c, _ => new SemaphoreSlim(1,1));
    /// <summary>
    /// The active turn is the last turn the store still lists as open for the conversation, or an
    /// empty string; every running-turn check in this class goes through it.
    /// </summary>
    string TurnoAttivo(string c) => Workbench.Store.SessioniAgente.Sospesi(c).LastOrDefault()?.TurnoId ?? "";
    /// <summary>
    /// Runs recovery first, so the first read after startup already sees recovered state. It then
    /// returns only the messages still waiting, in delivery or uncertain, with the pause flag, its
    /// reason and the active turn.
    /// </summary>
    public StatoCoda Coda(string conversazioneId){ RecuperaCoda(conversazioneId); var p=Workbench.Store.CodaMessaggi.Pausa(conversazioneId); return new StatoCoda(Workbench.Store.CodaMessaggi.Tutti(conversazioneId).Where(m=>m.Stato is StatoMessaggioInCoda.InCoda or StatoMessaggioInCoda.InInvio or StatoMessaggioInCoda.Incerto).ToArray(), p.Pausa, p.Motivo, TurnoAttivo(conversazioneId)); }
    /// <summary>
    /// Marks turns left open from before as unknown and tells the queue store whether any were
    /// found. It ignores unknown conversations and, without forza, runs once per conversation per
    /// process. Example: after a restart with one open turn, that turn comes back in recuperati, is
    /// parked in _sospesiDaDichiarare, and Recupera is called with true.
    /// </summary>
    void RecuperaCoda(string c, bool forza=false){ lock(_recuperoCoda){ if(Workbench.Store.GetConversation(c) is null || !forza && _recuperate.ContainsKey(c)) return; var recuperati=Workbench.Store.SessioniAgente.DichiaraIgnotiISospesi(c,Workbench.Clock.Now); if(recuperati.Count>0)_sospesiDaDichiarare[c]=recuperati; Workbench.Store.CodaMessaggi.Recupera(c,recuperati.Count>0); _recuperate[c]=0; } }
    /// <summary>
    /// Prima di ripresentare lavoro si controlla che nessuna chiamata sia rimasta a esito ignoto.
    /// Ciò che si ferma viene registrato sull'attività e la coda si sospende: niente si ripete
    /// da solo. Le richieste di scelta registrate non risposte possono essere chiuse solo da chi
    /// conduce: con <paramref name="chiudiLeRichieste"/> false le si aspetta com'erano; con true
    /// si chiudono rifiutandole.
    /// </summary>
    string? IgieneDelleChiamate(string c, bool chiudiLeRichieste = false)
    {if(TurnoAttivo(c).Length>0) return null; string? motivo=null;
     // Nothing is checked while a turn is active. Each task not completed or deleted goes through
     // IgieneDiRipresaPer, and each one reporting a stop gets a TaskStopped event as Waiting with
     // UnknownOutcome. The first letter of the reason is upper-cased, so 'una chiamata…' becomes
     // 'Una chiamata…'. The count of revoked single-use consents is appended when it is above
     // zero.
     foreach(var at in Workbench.Store.ListTasks(c)) if(at.Status is not (AgentTaskStatus.Completed or AgentTaskStatus.Cancelled)){var esito=Workbench.IgieneDiRipresaPer(at,chiudiLeRichieste); if(esito.Fermo is {Length:>0} f){motivo??=f;Workbench.Store.AppendEvent(at,TaskEventKind.TaskStopped,Workbench.Clock.Now,new TaskStoppedPayload(AgentTaskStatus.WaitingUser,StopReason.IndeterminatePhysicalOperation,char.ToUpperInvariant(f[0])+f[1..]+(esito.Revocati>0?$" Assensi a uso singolo già dati e non ancora usati, revocati: {esito.Revocati}.":"")+" Niente si ripete da solo: la coda resta ferma finché non la riprendi tu."));}}
     // One pause covers all stopped tasks and uses the first reason found; callers treat a
     // non-null result as a block.
     if(motivo is not null)SospendiCoda(c,"Una chiamata è rimasta a esito ignoto: "+motivo+" Riprendi la coda dopo aver verificato: nessun messaggio parte da solo.");
     return motivo;}
    /// <summary>
    /// Listener exceptions are swallowed because NotificaCoda runs in finally blocks and after
    /// event handling, where a throwing listener would replace the real result or exception.
    /// </summary>
    public event Action<string>? CodaCambiata; void NotificaCoda(string c){try{CodaCambiata?.Invoke(c);}catch{}}
    /// <summary>
    /// Pausing an unknown conversation does nothing; each call overwrites the previous reason, so
    /// the stored reason is the latest one.
    /// </summary>
    void SospendiCoda(string c,string motivo){if(Workbench.Store.GetConversation(c) is null) return; Workbench.Store.CodaMessaggi.ImpostaPausa(c,true,motivo); NotificaCoda(c); }
    /// <summary>
    /// Runs on every mapped backend event. An error pauses the queue. A finished turn with an id is
    /// remembered for RiconciliaConclusione and pauses the queue unless its state maps to
    /// Completato, so both 'failed' and an unrecognised state pause it.
    /// </summary>
    void OsservaCoda(string c,EventoAgente e){ if(_codaTerminata) return; if(e.Tipo==TipoEventoAgente.Errore) SospendiCoda(c,"Il motore ha segnalato un errore. Verifica il risultato prima di riprendere la coda."); if(e.Tipo==TipoEventoAgente.TurnoConcluso && e.TurnoId is {Length:>0} t){_conclusioni.TryAdd(c+"|"+t,e);if(EsitoDa(e.Testo)!=EsitoTurno.Completato)SospendiCoda(c,"Il turno non è completato. Verifica il risultato e riprendi la coda quando vuoi.");} }
    /// <summary>
    /// Concludes the stored turn with the remembered finish event; when no event has been seen for
    /// this turn, nothing happens.
    /// </summary>
    void RiconciliaConclusione(string c,string turno){ if(_conclusioni.TryGetValue(c+"|"+turno,out var e))Workbench.Store.SessioniAgente.ConcludiTurno(turno,EsitoDa(e.Testo),e.Testo,e.Quando); }
    /// <summary>
    /// Started without being awaited from the event handler after a finished turn. Nobody observes
    /// this task, so any exception is turned into a pause rather than being lost.
    /// </summary>
    async Task AvanzaDopoEventoAsync(string c){ var sem=SerraturaCoda(c); await sem.WaitAsync(); try{ if(!_codaTerminata)await AvanzaSottoSerraturaAsync(c, CancellationToken.None);} catch(Exception ex){ if(!_codaTerminata)SospendiCoda(c,"Coda sospesa: "+ex.Message);} finally{sem.Release(); if(!_codaTerminata)NotificaCoda(c);}}
    /// <summary>Accetta un messaggio durevole. L'idClient deduplica: l'invio HTTP può arrivare due volte ma il messaggio esiste una volta sola.</summary>
    public async Task<MessaggioInCoda> RiceviAsync(string conversazioneId, string idClient, string testo, ModelIntensity intensita, IReadOnlyList<AllegatoTurno>? allegati, CancellationToken ct)
    { if(string.IsNullOrWhiteSpace(idClient)||idClient.Length>160) throw new ArgumentException("Serve un identificativo stabile per il messaggio.",nameof(idClient)); if(string.IsNullOrWhiteSpace(testo) && (allegati?.Count??0)==0) throw new ArgumentException("Scrivi un messaggio o aggiungi un allegato.",nameof(testo)); var sem=SerraturaCoda(conversazioneId); await sem.WaitAsync(ct); try{ await AssicuraApertaAsync(conversazioneId,intensita,ct); var s=SessionePerInviare(conversazioneId); Cancello(s.ProgettoId); Workbench.Store.CodaMessaggi.Inserisci(new(idClient,conversazioneId,testo,intensita,allegati?.ToArray()??Array.Empty<AllegatoTurno>(),StatoMessaggioInCoda.InCoda,"",Workbench.Clock.Now,"")); await AvanzaSottoSerraturaAsync(conversazioneId, CancellationToken.None); return Workbench.Store.CodaMessaggi.Trova(conversazioneId,idClient)!; } finally{sem.Release(); NotificaCoda(conversazioneId);} }
    /// <summary>
    /// An open session of the current generation with a task mapping is reused as is. Otherwise the
    /// conversation must exist, the local cycle must be compatible (a non-null message is thrown)
    /// and the gate must allow the project. The first Waiting or Running task is reused, or a new
    /// Running task with default budget is created, and ApriAsync opens the session. Callers hold
    /// the conversation semaphore and ApriAsync then takes _apertura, in that order.
    /// </summary>
    async Task AssicuraApertaAsync(string c,ModelIntensity intensita,CancellationToken ct)
    { if(_sessioniAperte.TryGetValue(c,out var a) && a.Generazione==_backend.GenerazionePerConversazione(c) && _attivitaPerConversazione.ContainsKey(c))return; var conv=Workbench.Store.GetConversation(c)??throw new InvalidOperationException("Conversazione sconosciuta."); var incompatibile=Workbench.CicloNonCompatibile(c,ModoBackend.Codex); if(incompatibile is not null) throw new InvalidOperationException(incompatibile); Cancello(conv.ProjectId); var task=Workbench.Store.ListTasks(c).FirstOrDefault(t=>t.Status is AgentTaskStatus.WaitingUser or AgentTaskStatus.Running)??Workbench.Store.CreateTask(new(Guid.NewGuid().ToString("n"),c,conv.ProjectId,conv.Title,AgentTaskStatus.Running,StopReason.None,"",BudgetLimits.Default,Workbench.Clock.Now,Workbench.Clock.Now)); await ApriAsync(c,task.TaskId,intensita,ct); }
    /// <summary>
    /// Sending needs three things: a stored session, a task mapping made by ApriAsync in this
    /// process, and no shutdown in progress. A session stored before a restart is not enough until
    /// ApriAsync runs again.
    /// </summary>
    SessioneRegistrata SessionePerInviare(string c){var s=Workbench.Store.SessioniAgente.Sessione(c)??throw new InvalidOperationException("La conversazione non ha un filo aperto con il motore. Aprila prima di mandare un messaggio."); if(!_attivitaPerConversazione.ContainsKey(c)) throw new InvalidOperationException("La conversazione non ha un filo aperto con il motore. Aprila prima di mandare un messaggio."); if(_codaTerminata) throw new InvalidOperationException("Il servizio dell'agente è in chiusura."); return s;}
    /// <summary>
    /// The caller must hold the conversation semaphore. At most one message is delivered per call,
    /// and the next one is triggered by that turn's finish event. The call stops early on shutdown,
    /// when the conversation is not opened, when a turn is active, or when hygiene or an earlier
    /// pause holds the queue. Pending approvals pause it with AttesaAssensi. A message already in
    /// delivery or uncertain blocks all later ones. Otherwise the first InCoda message in store
    /// order goes next.
    /// </summary>
    async Task AvanzaSottoSerraturaAsync(string c,CancellationToken ct){ if(_codaTerminata||!_attivitaPerConversazione.ContainsKey(c)||TurnoAttivo(c).Length>0)return; IgieneDelleChiamate(c); if(Workbench.Store.CodaMessaggi.Pausa(c).Pausa)return; var a=_attivitaPerConversazione[c]; if(Workbench.AssensiPendenti(a).Count>0){SospendiCoda(c,AttesaAssensi);return;} var tutti=Workbench.Store.CodaMessaggi.Tutti(c); if(tutti.Any(m=>m.Stato is StatoMessaggioInCoda.InInvio or StatoMessaggioInCoda.Incerto))return; var prossimo=tutti.FirstOrDefault(m=>m.Stato==StatoMessaggioInCoda.InCoda); if(prossimo is null)return; var s=SessionePerInviare(c); Cancello(s.ProgettoId); await ConsegnaAsync(s,prossimo,ct); }
    /// <summary>
    /// The message is marked InConsegna before the engine call, so while the call is pending, or if
    /// it never returns, it blocks later deliveries instead of being picked again. The log gets the
    /// text plus attachment names, and a blank turn id counts as a failure. On success the turn is
    /// stored, the message becomes Inviato with the turn id, an early finish is reconciled, the
    /// trial-end check is scheduled and a pending stop is honoured. Any exception marks the message
    /// EsitoIncerto and pauses the queue.
    /// </summary>
    async Task ConsegnaAsync(SessioneRegistrata s,MessaggioInCoda m,CancellationToken ct)
    {var attivitaId=_attivitaPerConversazione[m.ConversazioneId]; Workbench.Store.CodaMessaggi.Aggiorna(m with{Stato=StatoMessaggioInCoda.InInvio,Dettaglio=""}); var task=Workbench.Store.GetTask(attivitaId); if(task is not null)Workbench.Store.AppendEvent(task,TaskEventKind.UserMessage,Workbench.Clock.Now,new UserMessagePayload(ConGliAllegati(m.Testo,m.Allegati))); try{var turno=await _backend.AvviaTurnoAsync(s.Sessione,m.Testo,m.Intensita,m.Allegati,ct); if(string.IsNullOrWhiteSpace(turno)) throw new InvalidOperationException("Il motore non ha confermato l'identità del turno."); Workbench.Store.SessioniAgente.AvviaTurno(new(turno,m.ConversazioneId,attivitaId,s.Sessione,Workbench.Clock.Now,null,null,"")); Workbench.Store.CodaMessaggi.Aggiorna(m with{Stato=StatoMessaggioInCoda.Inviato,TurnoId=turno,Dettaglio=""}); RiconciliaConclusione(m.ConversazioneId,turno); InterrompiAllaFineDellaProva(m.ConversazioneId,turno); if(_stopRichiesto.ContainsKey(m.ConversazioneId))await InterrompiTurnoRichiestoAsync(m.ConversazioneId,s.Sessione,turno,CancellationToken.None);} catch(Exception ex){Workbench.Store.CodaMessaggi.Aggiorna(m with{Stato=StatoMessaggioInCoda.Incerto,Dettaglio="Non è arrivata conferma dell'invio. Verifica il lavoro prima di riprovare. "+ex.Message}); SospendiCoda(m.ConversazioneId,"Invio con esito incerto: nessun messaggio viene ripetuto automaticamente.");}}
    /// <summary>
    /// The conversation|turn key in _interrotti, shared with InterrompiPerIlCancelloAsync, means
    /// each turn is asked to stop at most once. When the engine call fails, the queue pauses with
    /// the error text and the key stays, so no later call tries again.
    /// </summary>
    async Task InterrompiTurnoRichiestoAsync(string c,string sessione,string turno,CancellationToken ct){ if(!_interrotti.TryAdd(c+"|"+turno,0)) return; try{await _backend.InterrompiAsync(sessione,turno,ct);}catch(Exception ex){SospendiCoda(c,"Interruzione non confermata dal motore: "+ex.Message);} }
    /// <summary>
    /// Reindirizzamento leggero: il testo raggiunge il turno in volo dopo il confine sicuro ricevuto dal ponte.
    /// Se il backend non può confermare il turno target, non si ripiega su una domanda accodata: il messaggio resta in coda.
    /// </summary>
    public async Task<MessaggioInCoda> ReindirizzaAsync(string conversazioneId,string idMessaggio,string? turnoAtteso,CancellationToken ct)
    { var sem=SerraturaCoda(conversazioneId); await sem.WaitAsync(ct); try{var m=Messaggio(conversazioneId,idMessaggio); if(m.Stato==StatoMessaggioInCoda.Reindirizzato) return m; if(m.Stato!=StatoMessaggioInCoda.InCoda) throw new InvalidOperationException("Si può reindirizzare solo un messaggio ancora in coda."); var s=SessionePerInviare(conversazioneId); Cancello(s.ProgettoId); if(string.IsNullOrWhiteSpace(turnoAtteso) || TurnoAttivo(conversazioneId)!=turnoAtteso) throw new InvalidOperationException("Il turno è cambiato o è concluso. Il messaggio resta in coda."); Workbench.Store.CodaMessaggi.Aggiorna(m with{Stato=StatoMessaggioInCoda.InInvio,TurnoId=turnoAtteso,Dettaglio="Reindirizzamento in corso"}); try{var confermato=await _backend.ReindirizzaTurnoAsync(s.Sessione,turnoAtteso,m.Testo,m.Allegati,CancellationToken.None); if(confermato!=turnoAtteso) throw new InvalidOperationException("Il turno confermato non corrisponde a quello atteso."); m=m with{Stato=StatoMessaggioInCoda.Reindirizzato,TurnoId=confermato,Dettaglio=""}; Workbench.Store.CodaMessaggi.Aggiorna(m); var task=Workbench.Store.GetTask(_attivitaPerConversazione[conversazioneId]); if(task is not null)Workbench.Store.AppendEvent(task,TaskEventKind.UserMessage,Workbench.Clock.Now,new UserMessagePayload(ConGliAllegati(m.Testo,m.Allegati))); return m;} catch(Exception ex){var incerto=ex is not NotSupportedException and not ReindirizzamentoException { EsitoIncerto: false }; m=m with{Stato=incerto?StatoMessaggioInCoda.Incerto:StatoMessaggioInCoda.InCoda,TurnoId=incerto?turnoAtteso:"",Dettaglio=ex.Message}; Workbench.Store.CodaMessaggi.Aggiorna(m); SospendiCoda(conversazioneId,incerto?"Reindirizzamento con esito incerto. Verifica prima di riprovare.":"Reindirizzamento non eseguito: il messaggio è conservato in coda."); return m;}} finally{sem.Release(); NotificaCoda(conversazioneId);} }
    /// <summary>
    /// The lookup is scoped to the conversation: an id from another conversation throws the same
    /// way as an unknown id. Reroute, removal and retry use it before they look at the message
    /// state.
    /// </summary>
    MessaggioInCoda Messaggio(string c,string id)=>Workbench.Store.CodaMessaggi.Trova(c,id)??throw new InvalidOperationException("Il messaggio non appartiene a questa conversazione.");
    /// <summary>
    /// Removing an already removed message does nothing, and only InCoda or EsitoIncerto messages
    /// can be removed. Removing uncertain messages is one way to let RiprendiCodaAsync proceed. The
    /// queue is not advanced here.
    /// </summary>
    public async Task RimuoviDallaCodaAsync(string conversazioneId,string idMessaggio,CancellationToken ct)
    {var sem=SerraturaCoda(conversazioneId);await sem.WaitAsync(ct);try{var m=Messaggio(conversazioneId,idMessaggio);if(m.Stato==StatoMessaggioInCoda.Rimosso)return;if(m.Stato is not (StatoMessaggioInCoda.InCoda or StatoMessaggioInCoda.Incerto))throw new InvalidOperationException("Il messaggio è già stato consegnato: non può essere ritirato.");Workbench.Store.CodaMessaggi.Aggiorna(m with{Stato=StatoMessaggioInCoda.Rimosso});}finally{sem.Release();NotificaCoda(conversazioneId);}}
    /// <summary>
    /// Reopens the session if needed with default intensity, checks the gate, and refuses while any
    /// message is uncertain. Otherwise it clears the pause and the stop flag and tries one
    /// delivery; the pause stays cleared even when there is nothing to send.
    /// </summary>
    public async Task RiprendiCodaAsync(string conversazioneId,CancellationToken ct)
    {var sem=SerraturaCoda(conversazioneId);await sem.WaitAsync(ct);try{await AssicuraApertaAsync(conversazioneId,ModelIntensity.Automatica,ct);var s=SessionePerInviare(conversazioneId);Cancello(s.ProgettoId);if(Workbench.Store.CodaMessaggi.Tutti(conversazioneId).Any(m=>m.Stato==StatoMessaggioInCoda.Incerto))throw new InvalidOperationException("Prima verifica i messaggi con esito incerto: puoi rimuoverli o riprovarli esplicitamente.");Workbench.Store.CodaMessaggi.ImpostaPausa(conversazioneId,false,"");_stopRichiesto.TryRemove(conversazioneId,out _);await AvanzaSottoSerraturaAsync(conversazioneId, CancellationToken.None);}finally{sem.Release();NotificaCoda(conversazioneId);}}
    /// <summary>
    /// Only an EsitoIncerto message is reset; any other state is returned unchanged and the queue
    /// is not unpaused. The reset clears the turn id, notes the explicit request, lifts the pause
    /// and the stop flag and advances, and the reread record shows whether the message went out.
    /// Other uncertain messages still block delivery, so with two uncertain messages a single retry
    /// sends nothing.
    /// </summary>
    public async Task<MessaggioInCoda> RiprovaMessaggioAsync(string conversazioneId,string idMessaggio,CancellationToken ct)
    {var sem=SerraturaCoda(conversazioneId);await sem.WaitAsync(ct);try{await AssicuraApertaAsync(conversazioneId,ModelIntensity.Automatica,ct);var s=SessionePerInviare(conversazioneId);Cancello(s.ProgettoId);var m=Messaggio(conversazioneId,idMessaggio);if(m.Stato!=StatoMessaggioInCoda.Incerto)return m;m=m with{Stato=StatoMessaggioInCoda.InCoda,TurnoId="",Dettaglio="Ripetizione richiesta esplicitamente dall'utente."};Workbench.Store.CodaMessaggi.Aggiorna(m);Workbench.Store.CodaMessaggi.ImpostaPausa(conversazioneId,false,"");_stopRichiesto.TryRemove(conversazioneId,out _);await AvanzaSottoSerraturaAsync(conversazioneId, CancellationToken.None);return Messaggio(conversazioneId,idMessaggio);}finally{sem.Release();NotificaCoda(conversazioneId);}}
    /// <summary>
    /// The two delegates are called only when a session opens, so the bridge path and the service
    /// address are read at that moment, not at construction.
    /// </summary>
    public AgenteDiLavoro(Workbench w, IBackendAgente backend, Func<string> eseguibilePonte, Func<string> indirizzoServizio) { Workbench=w; _backend=backend; _eseguibilePonte=eseguibilePonte; _indirizzoServizio=indirizzoServizio; }
    public IBackendAgente Backend=>_backend;
    /// <summary>
    /// Raised for every backend event mapped to a conversation, after it is logged and after the
    /// queue has reacted; listener exceptions are swallowed.
    /// </summary>
    public event Action<string, EventoAgente>? Evento;

    /// <summary>Domande che il motore ha consegnato senza che nessuno abbia ancora risposto.</summary>
    public IReadOnlyList<ApprovazioneRichiesta> Domande(string conversazioneId)
    {
        // A new list is built on each call, so callers get a snapshot of the questions pending at
        // that moment.
        var risultato = new List<ApprovazioneRichiesta>();
        // A question is matched through its session's mapping; once Chiudi removes that mapping,
        // its questions match no conversation and are no longer listed.
        risultato.AddRange(_domande.Values.Where(
            d => _conversazionePerSessione.GetValueOrDefault(d.SessioneId, "") == conversazioneId));
        return risultato;
    }
    readonly ConcurrentDictionary<string, string> _conversazionePerSessione = new(StringComparer.Ordinal);   // SessioneId -> ConversazioneId
    readonly ConcurrentDictionary<string, string> _attivitaPerConversazione = new(StringComparer.Ordinal);   // ConversazioneId -> TaskId
    readonly ConcurrentDictionary<string, ApprovazioneRichiesta> _domande = new(StringComparer.Ordinal);      // DomandaId -> richiesta
    /// <summary>
    /// Serialises ApriAsync across all conversations, which also guards the one-time subscription
    /// in Iscrivi.
    /// </summary>
    readonly SemaphoreSlim _apertura = new(1, 1);
    /// <summary>
    /// Read and written only inside ApriAsync while _apertura is held, so the backend handlers are
    /// attached once.
    /// </summary>
    bool _iscritto;
    /// <summary>
    /// Holds conversation|turn keys of turns already asked to stop.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> _interrotti = new(StringComparer.Ordinal);

    /// <summary>
    /// Attaches the two backend handlers on the first ApriAsync; they run outside the conversation
    /// semaphore.
    /// </summary>
    void Iscrivi()
    {
        if (_iscritto) return; _iscritto = true;
        _backend.Evento += e =>
        {
            // Events for sessions with no mapping, such as sessions of closed conversations, are
            // dropped here, so nothing is logged or queued for them.
            var c = _conversazionePerSessione.GetValueOrDefault(e.SessioneId, "");
            if (c.Length == 0) return;
            // Logging runs before OsservaCoda and before listeners, so the task log already has
            // the event when the queue pauses or listeners are told.
            Registra(c, e);
            OsservaCoda(c,e);
            try { Evento?.Invoke(c, e); } catch { }
            // Only a finished turn can free the queue, so only that event starts an advance; the
            // task is not awaited and handles its own exceptions.
            if(e.Tipo==TipoEventoAgente.TurnoConcluso && !_codaTerminata) _ = AvanzaDopoEventoAsync(c);
        };
        _backend.Approvazione += d =>
        {
            // The question is stored even when its session has no mapping yet, because Mia checks
            // the mapping only when an answer arrives. Logging failures are swallowed so they
            // cannot stop the handler.
            _domande[d.Id] = d;
            var consegnata=_conversazionePerSessione.GetValueOrDefault(d.SessioneId, "");
            if(consegnata.Length>0)
            try{RegistraApprovazione(consegnata,d,"richiesta");}catch(Exception){}
            // When the project's gate now blocks work, the request is not left open: the running
            // turn is interrupted in the background.
            if(consegnata.Length>0 && Workbench.Store.GetConversation(consegnata) is {} conv_ && Workbench.Cancello.Giudica(conv_.ProjectId) is {} blocco_)
                _ = InterrompiPerIlCancelloAsync(consegnata,blocco_.Messaggio,CancellationToken.None);
        };
    }

    /// <summary>Il contesto non ha più il permesso: la pausa diventa concreta anche per la richiesta già aperta dal motore.</summary>
    public async Task InterrompiPerIlCancelloAsync(string conversazioneId,string perche,CancellationToken ct)
    {
        // The pause comes first and happens even without a session or a turn, so nothing new is
        // delivered either way.
        SospendiCoda(conversazioneId,perche);
        var registrata=Workbench.Store.SessioniAgente.Sessione(conversazioneId);
        if(registrata is null) return;
        var turno=Workbench.Store.SessioniAgente.Sospesi(conversazioneId).LastOrDefault()?.TurnoId;
        // Uses the same key as InterrompiTurnoRichiestoAsync, so a turn the user already stopped
        // is not stopped or logged again.
        if(turno is null||turno.Length==0 || !_interrotti.TryAdd(conversazioneId+"|"+turno,0)) return;
        // The engine call passes an empty turn id, and a failure is ignored; the stop is still
        // logged below.
        try{await _backend.InterrompiAsync(registrata.Sessione,"",ct);}catch{}
        var task=_attivitaPerConversazione.GetValueOrDefault(conversazioneId,"");
        // Example: perche 'Progetto sospeso.' becomes 'Turno interrotto: Progetto sospeso. Niente
        // si rimanda da solo.', because trailing dots are trimmed before the fixed sentence is
        // added.
        if(Workbench.Store.GetTask(task) is {} t)
            Workbench.Store.AppendEvent(t,TaskEventKind.TaskStopped,Workbench.Clock.Now,new TaskStoppedPayload(AgentTaskStatus.Cancelled,StopReason.Cancelled,"Turno interrotto: "+perche.TrimEnd('.')+". Niente si rimanda da solo."));
    }
    /// <summary>
    /// Schedules a check for the end of the trial, and schedules nothing when there is no remaining
    /// time or more than 8 days remain. Example: with 30 minutes left it waits 30 minutes and 1
    /// second; with zero or less it checks at once.
    /// </summary>
    void InterrompiAllaFineDellaProva(string conversazioneId,string turno)
    {var manca=Workbench.Cancello.FinoAllaFineDellaProva();if(manca is not {} m||m>TimeSpan.FromDays(8))return;
     _ = Task.Run(async()=>{try{if(m>TimeSpan.Zero)await Task.Delay(m+TimeSpan.FromSeconds(1));
      // At that point the turn must still be open and the gate must block the project; otherwise
      // nothing happens, and any exception in the background task is swallowed.
      if(Workbench.Store.SessioniAgente.Sospesi(conversazioneId).Any(t=>t.TurnoId==turno)&&
         Workbench.Store.GetConversation(conversazioneId) is {} cv&&Workbench.Cancello.Giudica(cv.ProjectId) is {} blocco)
        await InterrompiPerIlCancelloAsync(conversazioneId,blocco.Messaggio,CancellationToken.None);}catch{}});}
    /// <summary>
    /// The guard runs before each step that starts or continues work; a blocked project throws
    /// LavoroNonConsentito carrying the gate's verdict.
    /// </summary>
    void Cancello(string progettoId) { if (Workbench.Cancello.Giudica(progettoId) is { } blocco) throw new LavoroNonConsentito(blocco); }

    /// <summary>Registra l'intera vita di una richiesta di approvazione: la richiesta, la risposta
    /// della persona (e chi la fa valere), la decadenza quando il motore la ritira da sé. Senza questo
    /// il log è muto per le chiamate che non arrivano mai a terminare.</summary>
    void RegistraApprovazione(string conversazioneId,ApprovazioneRichiesta d,string fase,string? decisione=null,string? da=null,string? motivo=null,bool? consegnata=null)
    {
        // Without a task mapping or a stored task, the approval is not logged at all.
        var attivitaId=_attivitaPerConversazione.GetValueOrDefault(conversazioneId,"");if(attivitaId.Length==0)return;
        if(Workbench.Store.GetTask(attivitaId) is not {} attivita)return;
        System.Text.Json.Nodes.JsonNode? j=null;
        // Invalid JSON is tolerated: j stays null and only the raw text is logged.
        try{j=System.Text.Json.Nodes.JsonNode.Parse(d.DettagliJson);}
        catch(System.Text.Json.JsonException){}
        string? comando=null;
        if(d.Genere==GenereApprovazione.Comando)
            comando=(j?["command"]??j?["item"]?["command"]) switch{System.Text.Json.Nodes.JsonArray arr=>string.Join(' ',arr.Select(x=>x?.ToString()??"")),{} c=>c.ToString(),_=>null};
        var cartella=(j?["cwd"]??j?["item"]?["cwd"])?.ToString();
        // Raw details are capped at 4000 characters, and a marker is appended when they are cut.
        var dettagli=d.DettagliJson.Length<=4000?d.DettagliJson:d.DettagliJson[..4000]+"… (tagliato)";
        // The responder is recorded only in the risposta phase and falls back to the configured
        // user id when blank; a blank reason becomes null.
        Workbench.Store.AppendEvent(attivita,TaskEventKind.ApprovazioneMotore,Workbench.Clock.Now,
            new ApprovazioneMotorePayload(fase,d.Id,d.Genere.ToString(),d.Descrizione,comando,cartella,null,dettagli,j?["turnId"]?.ToString(),decisione,fase=="risposta"?(string.IsNullOrWhiteSpace(da)?Workbench.Options.UserId:da):null,string.IsNullOrWhiteSpace(motivo)?null:motivo,consegnata));
    }
    void Registra(string conversazioneId, EventoAgente e)
    {
        // Without a mapping or a stored task, the event is not logged.
        var attivitaId = _attivitaPerConversazione.GetValueOrDefault(conversazioneId, "");
        if (attivitaId.Length == 0) return;
        if (Workbench.Store.GetTask(attivitaId) is not { } t) return;
        switch (e.Tipo)
        {
            // Empty assistant texts are skipped; the model is the one stored for the
            // conversation's session.
            case TipoEventoAgente.MessaggioAgente when e.Testo.Length > 0:
                Workbench.Store.AppendEvent(t, TaskEventKind.AssistantMessage, e.Quando,
                    new AssistantMessagePayload(e.Testo, _backend.Nome, ModelloDelFilo(conversazioneId),
                        null, null, e.Fase, e.ItemId, e.TurnoId));
                break;
            case TipoEventoAgente.Errore:
                Workbench.Store.AppendEvent(t, TaskEventKind.ErroreAgente, e.Quando, new ErroreAgentePayload(e.TurnoId ?? "", e.Testo, e.DatiJson));
                break;
            case TipoEventoAgente.TurnoConcluso:
                if (e.TurnoId is { Length: > 0 } turno)
                {
                    // The turn is concluded in the store every time, but an outcome entry is added
                    // only when the outcome is not Completato, so normal completions add no
                    // separate outcome entry.
                    var esito = EsitoDa(e.Testo);
                    Workbench.Store.SessioniAgente.ConcludiTurno(turno, esito, e.Testo, e.Quando);
                    if (esito != EsitoTurno.Completato)
                        Workbench.Store.AppendEvent(t, TaskEventKind.EsitoTurnoAgente, e.Quando, new EsitoTurnoAgentePayload(turno, esito, e.Testo));
                }
                break;
            case TipoEventoAgente.ConfermaAutomatica:
                Workbench.Store.AppendEvent(t, TaskEventKind.ConfermaAutomaticaMotore, e.Quando, new ConfermaAutomaticaPayload(e.TurnoId ?? "", e.Testo));
                break;
            case TipoEventoAgente.ApprovazioneDecaduta:
                // Il motore ha ritirato una sua richiesta (turno concluso prima della risposta, o abort):
                // ciò che vi fa riferimento non si adempie. Mai presentarla a chi risponderebbe a vuoto.
                if (e.ItemId is { Length: >0 } decaduta && _domande.TryRemove(decaduta,out var dec))
                    RegistraApprovazione(conversazioneId,dec,"decaduta",motivo:"il motore ha ritirato la richiesta prima che qualcuno rispondesse");
                break;
        }
        // Ogni segnale del lavoro di fondo arriva nello stesso filo: il lavoratore comincia,
        // scrive, si ferma, finisce — così a posteriori si ricostruisce cosa è successo.
        if(e.Tipo is TipoEventoAgente.TurnoIniziato or TipoEventoAgente.StrumentoIniziato or TipoEventoAgente.ComandoEseguito or
           TipoEventoAgente.StrumentoConcluso or TipoEventoAgente.QuotaAggiornata or TipoEventoAgente.Piano or
           TipoEventoAgente.ModificaFile or TipoEventoAgente.TurnoConcluso or TipoEventoAgente.Collaborazione)
            Workbench.Store.AppendEvent(t,TaskEventKind.AttivitaAgente,e.Quando,new AttivitaAgentePayload(e.Tipo.ToString(),e.ItemId??"",e.TurnoId??"",e.Testo,e.Stato??"",e.Quando,e.Piano,e.Agenti));
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Null and any unlisted state give Sconosciuto, which
    /// OsservaCoda treats as not completed, so the queue pauses.
    /// </summary>
    public static EsitoTurno EsitoDa(string? stato) => stato switch
    {
        "completed" => EsitoTurno.Completato,
        "cancelled" or "aborted" or "interrupted" => EsitoTurno.Interrotto,
        "failed" => EsitoTurno.Fallito,
        "rateLimited" or "quotaExceeded" => EsitoTurno.QuotaEsaurita,
        _ => EsitoTurno.Ignoto,
    };

    /// <summary>
    /// Empty when no session is stored.
    /// </summary>
    string ModelloDelFilo(string conversazioneId) => Workbench.Store.SessioniAgente.Sessione(conversazioneId)?.Modello ?? "";

    /// <summary>
    /// Opens or resumes the engine session while _apertura is held, and returns the session with
    /// the turns recovery found open; those turns are handed out only once.
    /// </summary>
    public async Task<AperturaConversazione> ApriAsync(string conversazioneId, string attivitaId,
        ModelIntensity intensita, CancellationToken ct)
    {
        await _apertura.WaitAsync(ct);
        try
        {
            Iscrivi();
            var conv = Workbench.Store.GetConversation(conversazioneId)
                ?? throw new InvalidOperationException("Conversazione sconosciuta: " + conversazioneId);
            var progetto = Workbench.Store.GetProject(conv.ProjectId)
                ?? throw new InvalidOperationException("Progetto sconosciuto: " + conv.ProjectId);
            // When the session is already open for the current generation, a BackendAiScelto
            // backend first runs its local check, then the stored session is returned marked
            // Ripresa with no recovered turns.
            if (_sessioniAperte.TryGetValue(conversazioneId, out var aperta) && aperta.Generazione==_backend.GenerazionePerConversazione(conversazioneId) && _attivitaPerConversazione.ContainsKey(conversazioneId))
            { if(_backend is BackendAiScelto sceltoHot)await sceltoHot.VerificaLocaleAsync(conversazioneId,ct); return new(aperta.Sessione with { Ripresa = true }, Array.Empty<TurnoRegistrato>()); }   // già vivo e della scelta corrente
            var incompatibile=Workbench.CicloNonCompatibile(conversazioneId,ModoBackend.Codex); if(incompatibile is not null) throw new InvalidOperationException(incompatibile);
            // Il permesso si guarda prima di aprire la memoria del progetto:
            // un contesto sospeso è un divieto, non un invito a toccare altro.
            Cancello(progetto.ProjectId);
            // Recovery is forced when an earlier open session belongs to another backend
            // generation, so a generation switch rechecks open turns; otherwise it runs once per
            // process.
            RecuperaCoda(conversazioneId,_sessioniAperte.TryGetValue(conversazioneId,out var residua)&&residua.Generazione!=_backend.GenerazionePerConversazione(conversazioneId));
            // Recovered turns are removed so a later open does not report them again, and hygiene
            // may then pause the queue before anything is sent.
            var sospesi=_sospesiDaDichiarare.TryRemove(conversazioneId,out var recuperati)?recuperati:Array.Empty<TurnoRegistrato>(); IgieneDelleChiamate(conversazioneId);
            // This mapping is one of the conditions that SessionePerInviare and
            // AvanzaSottoSerraturaAsync require; Chiudi removes it.
            _attivitaPerConversazione[conversazioneId] = attivitaId;
            // The binding returned here supplies the token the bridge receives, and it is tied to
            // the new session id once that session exists.
            var legame = Workbench.Mcp.Apri(progetto.ProjectId, conversazioneId, attivitaId, Workbench.Options.UserId, Workbench.Options.TenantId, _backend.GenerazionePerConversazione(conversazioneId));
            _ = Workbench.ToolsFor(progetto.ProjectId).Definitions.Count;   // un registro che non si costruisce non si distribuisce
            var indirizzo=_indirizzoServizio();
            // Senza l'indirizzo del servizio il ponte non sa a chi chiedere gli strumenti:
            // uscirebbe subito, e il backend resterebbe in attesa di un elenco che non arriva mai.
            if (string.IsNullOrWhiteSpace(indirizzo))
                throw new InvalidOperationException("Il servizio locale non ha ancora un indirizzo: il ponte verso gli strumenti non saprebbe a chi chiedere, uscirebbe subito, e il motore resterebbe ad aspettare un elenco che non arriva.");
            // The bridge gets no arguments; the service address and the token reach it as
            // environment variables.
            var strumenti = new StrumentiPerSessione(_eseguibilePonte(), Array.Empty<string>(),
                new Dictionary<string, string>
                {
                    ["ZALVORO_SERVIZIO"] = indirizzo,
                    ["ZALVORO_GETTONE_MCP"] = legame.Gettone,
                });
            // When a session was stored earlier, its session id and model are passed to the
            // backend, and its presence makes IstruzioniPer add recent exchanges.
            var precedente=Workbench.Store.SessioniAgente.Sessione(conversazioneId);
            var s = await _backend.ApriSessioneAsync(new RichiestaSessione(progetto.ProjectId, conversazioneId,
                progetto.Workspace.WorkPath, IstruzioniPer(progetto, conversazioneId, precedente), precedente?.Sessione??"", intensita, strumenti,()=>Workbench.Mcp.HaChiestoStrumenti(conversazioneId),precedente?.Modello??""), ct);
            // Only once this mapping exists do the backend handlers route this session's events
            // and approvals to the conversation.
            _conversazionePerSessione[s.Id] = conversazioneId;
            _sessioniAperte[conversazioneId]=(s,_backend.GenerazionePerConversazione(conversazioneId));
            Workbench.Mcp.SessioneAgente(legame.Gettone, s.Id);
            // The original opening time is kept when a session was stored before, while the
            // last-open time is always now.
            Workbench.Store.SessioniAgente.Registra(new(conversazioneId, progetto.ProjectId, _backend.Modo, s.Id, s.Modello,
                precedente?.ApertaIl??Workbench.Clock.Now, Workbench.Clock.Now, s.Motivo));
            return new(s,sospesi);
        }
        finally { _apertura.Release(); }
    }

    /// <summary>
    /// Le istruzioni sono scritte in testa a ogni sessione. Quando la sessione sostituisce
    /// una precedente, vi si aggiungono gli ultimi scambi registrati della conversazione.
    /// </summary>
    string IstruzioniPer(Project p,string? conversazioneId = null, SessioneRegistrata? precedente = null)
    {
        var baseIstruzioni=IstruzioniDelLavoro.Per(Workbench,p);
        // Se stiamo creando una sessione nuova perché la precedente è scaduta/persa
        // (precedente != null), includiamo ultimi scambi della conversazione per
        // contestualizzare il nuovo contesto. Il motore non vede la cronologia persa alle sue spalle;
        // l'utente non deve ripetere tutto.
        if(precedente is null || string.IsNullOrWhiteSpace(conversazioneId))return baseIstruzioni;
        // Only the last 12 events of the conversation are examined, of any kind, so fewer than six
        // exchanges may be added when other events are recent.
        var eventi=Workbench.Store.EventsForConversation(conversazioneId);
        if(eventi.Count==0)return baseIstruzioni;
        var scambi=new List<string>();
        foreach(var e in eventi.TakeLast(12))
        {
            if(e.Kind!=TaskEventKind.UserMessage&&e.Kind!=TaskEventKind.AssistantMessage)continue;
            try{
                using var doc=System.Text.Json.JsonDocument.Parse(e.PayloadJson);
                var root=doc.RootElement;
                // Both text and Text property names are accepted; events without text, or whose
                // payload fails to parse, are skipped.
                string? txt=root.TryGetProperty("text",out var t)?t.GetString():root.TryGetProperty("Text",out var t2)?t2.GetString():null;
                if(string.IsNullOrWhiteSpace(txt))continue;
                // Each exchange is flattened to one line and cut at 260 characters with an
                // ellipsis.
                var s=txt.ReplaceLineEndings(" ").Trim();if(s.Length>260)s=s[..260]+"…";
                var ruolo=e.Kind==TaskEventKind.UserMessage?"Operatore":"Assistente";
                scambi.Add("- "+ruolo+": "+s);
            }catch{}
        }
        if(scambi.Count==0)return baseIstruzioni;
        var ist=new System.Text.StringBuilder(baseIstruzioni);
        ist.AppendLine();ist.AppendLine();
        ist.AppendLine("## Ultimi scambi registrati in questa conversazione (nel caso il filo venga ricreato)");
        // At most the last six exchanges are added, oldest first.
        foreach(var s in scambi.TakeLast(6))ist.AppendLine(s);
        return ist.ToString();
    }

    /// <summary>
    /// Fails fast, without the semaphore, when the conversation is not open, then queues the text
    /// under a fresh random id, so separate calls do not deduplicate. RiceviAsync validates the
    /// input, opens the session if needed, checks the gate, inserts the message and tries one
    /// delivery, all under the semaphore. The result is the turn id when the message went out at
    /// once, and otherwise the message id, for example while the queue is paused.
    /// </summary>
    public async Task<string> InviaAsync(string conversazioneId, string testo, ModelIntensity intensita, IReadOnlyList<AllegatoTurno>? allegati, CancellationToken ct)
    { SessionePerInviare(conversazioneId); var messaggio=await RiceviAsync(conversazioneId,Guid.NewGuid().ToString("n"),testo,intensita,allegati,ct); return messaggio.TurnoId.Length>0?messaggio.TurnoId:messaggio.Id; }

    /// <summary>
    /// A domanda risposta il turno è finito e il motore non riprende da solo: si apre un
    /// turno nuovo sullo stesso filo. La nota è del servizio, non dell'operatore, e si vede
    /// nel registro.
    /// </summary>
    public async Task<string> RiprendiDopoDecisioneAsync(string conversazioneId, string nota,
        ModelIntensity intensita, CancellationToken ct)
    {
        // Holding the conversation semaphore keeps this resume turn from racing a queued delivery.
        var sem = SerraturaCoda(conversazioneId);
        await sem.WaitAsync(ct);
        try
        {
            var registrata = Workbench.Store.SessioniAgente.Sessione(conversazioneId)
                ?? throw new InvalidOperationException("La conversazione non ha un filo aperto con il motore: non c'e' niente da riprendere.");
            Cancello(registrata.ProgettoId);
            // Refused while a turn is open.
            if(TurnoAttivo(conversazioneId).Length>0)throw new InvalidOperationException("Il turno è ancora in corso: attendi la sua conclusione prima della ripresa.");
            // Hygiene here closes unanswered requests by refusing them; when a call is still of
            // unknown outcome, the queue is paused and the resume is refused.
            if(IgieneDelleChiamate(conversazioneId,chiudiLeRichieste:true) is {} blocco)throw new InvalidOperationException("La ripresa non parte: "+blocco+" La coda è ferma: riprendila dopo aver verificato.");
            _stopRichiesto.TryRemove(conversazioneId,out _);
            // Only a pause set for pending approvals is lifted; pauses for errors, stops or
            // closure stay in place.
            if(Workbench.Store.CodaMessaggi.Pausa(conversazioneId).Motivo==AttesaAssensi)Workbench.Store.CodaMessaggi.ImpostaPausa(conversazioneId,false,"");
            var attivitaId = _attivitaPerConversazione.GetValueOrDefault(conversazioneId, "");
            if (Workbench.Store.GetTask(attivitaId) is { } t)
                Workbench.Store.AppendEvent(t, TaskEventKind.TaskResumed, Workbench.Clock.Now, new TaskResumedPayload(nota));
            // The turn is started directly, bypassing the queue, with the note marked as coming
            // from the service; queued messages are not advanced here.
            var turno = await _backend.AvviaTurnoAsync(registrata.Sessione,
                "[nota del servizio, non dell'utente] " + nota, intensita, null, ct);
            Workbench.Store.SessioniAgente.AvviaTurno(new(turno, conversazioneId, attivitaId,
                registrata.Sessione, Workbench.Clock.Now, null, null, ""));
            // Same follow-up as a queued delivery: reconcile an early finish, schedule the
            // trial-end check and honour a stop requested in the meantime.
            RiconciliaConclusione(conversazioneId,turno); InterrompiAllaFineDellaProva(conversazioneId,turno); if(_stopRichiesto.ContainsKey(conversazioneId))await InterrompiTurnoRichiestoAsync(conversazioneId,registrata.Sessione,turno,CancellationToken.None);
            return turno;
        }
        finally { sem.Release(); NotificaCoda(conversazioneId); }
    }
    /// <summary>
    /// Used only for the log entry, since the engine receives text and attachments separately.
    /// Example: 'ciao' with a.txt and b.png gives 'ciao', a blank line, then '[allegati: a.txt,
    /// b.png]'.
    /// </summary>
    static string ConGliAllegati(string testo, IReadOnlyList<AllegatoTurno>? allegati)
        => allegati is { Count: > 0 } a ? testo + "\n\n[allegati: " + string.Join(", ", a.Select(x => x.Nome)) + "]" : testo;

    public async Task InterrompiAsync(string conversazioneId, CancellationToken ct)
    {
        // The stop flag is set before anything else, so a delivery already in progress interrupts
        // its turn as soon as the turn is recorded; this method does not take the conversation
        // semaphore.
        _stopRichiesto[conversazioneId]=0; SospendiCoda(conversazioneId,"Hai fermato il lavoro. I messaggi restano in coda fino alla ripresa.");
        var s = Workbench.Store.SessioniAgente.Sessione(conversazioneId);
        if (s is null) return;
        var id = TurnoAttivo(conversazioneId);
        // A turn already asked to stop is not asked again.
        if (id.Length > 0)await InterrompiTurnoRichiestoAsync(conversazioneId,s.Sessione,id,ct);
    }

    public async Task RispondiAsync(string conversazioneId, string idDomanda, DecisioneUmana decisione,
        string? motivo, CancellationToken ct, string? da = null)
    {
        // Mia throws unless the question is pending and belongs to this conversation.
        var domanda=Mia(conversazioneId,idDomanda);
        // Only approvals pass the gate check; a refusal is delivered even when the project is
        // blocked.
        if(decisione is DecisioneUmana.Approva && Workbench.Store.GetConversation(conversazioneId) is {} conv)
            Cancello(conv.ProjectId); // la decisione che dà avvio al lavoro passa sempre dal blocco del contesto
        // The question is removed before delivery, so it stays out of Domande even if delivery
        // fails; the failure then shows only in the log and in the thrown exception.
        _domande.TryRemove(idDomanda, out _);
        await RispostaNelRegistroAsync(conversazioneId,domanda,decisione.ToString(),motivo,da,()=>_backend.RispondiAsync(idDomanda, decisione, motivo, ct));
    }

    /// <summary>
    /// Risposta a una domanda posta all'operatore: i valori sono già quelli da consegnare al motore.
    /// </summary>
    public async Task RispondiADomandaAsync(string conversazioneId, string idDomanda,
        IReadOnlyDictionary<string, IReadOnlyList<string>> risposte, CancellationToken ct, string? da = null)
    {
        var domanda=Mia(conversazioneId,idDomanda);
        // The gate is checked for every answer here, unlike RispondiAsync, where refusals skip it.
        if(Workbench.Store.GetConversation(conversazioneId) is {} conv)Cancello(conv.ProjectId);
        _domande.TryRemove(idDomanda,out _);
        // Il valore digitato non si registra mai: nel registro finiscono solo le chiavi a cui si è risposto.
        await RispostaNelRegistroAsync(conversazioneId,domanda,"Risposte","risposto a: "+string.Join(", ",risposte.Keys.Order(StringComparer.Ordinal)),da,()=>_backend.RispondiADomandaAsync(idDomanda,risposte,ct));
    }

    /// <summary>
    /// Logs the answer first and then delivers it. On failure it writes a second risposta entry
    /// marking the answer as not delivered, with the error; a failure of that write is ignored, and
    /// the original exception is rethrown.
    /// </summary>
    async Task RispostaNelRegistroAsync(string conversazioneId,ApprovazioneRichiesta domanda,string decisione,string? motivo,string? da,Func<Task> consegna)
    {
        RegistraApprovazione(conversazioneId,domanda,"risposta",decisione,da,motivo);
        try{await consegna();}
        catch(Exception ex){try{RegistraApprovazione(conversazioneId,domanda,"risposta",decisione,da,"non consegnata al motore: "+ex.Message,false);}catch(Exception){}throw;}
    }

    ApprovazioneRichiesta Mia(string conversazioneId, string idDomanda)
    {
        // An unknown id and a question from another conversation both throw
        // DomandaDiUnAltraCommessaException, so callers cannot tell the two cases apart.
        if (!_domande.TryGetValue(idDomanda, out var domanda)
            || _conversazionePerSessione.GetValueOrDefault(domanda.SessioneId, "") != conversazioneId)
            throw new DomandaDiUnAltraCommessaException(
                "Questa domanda non e' di questa conversazione: non si decide per un'altra commessa.");
        return domanda;
    }

    /// <summary>
    /// Tolta dalla scrivania non si chiude: si lascia. La coda si sospende e i legami della
    /// conversazione con il motore si sciolgono; alla riapertura il lavoro riparte da dove era.
    /// </summary>
    public void Chiudi(string conversazioneId)
    {
        // Pausing first keeps queued messages from going out when the session is reopened; nothing
        // stored is deleted.
        SospendiCoda(conversazioneId,"Conversazione chiusa: i messaggi attendono la ripresa.");
        Workbench.Mcp.Chiudi(conversazioneId);
        // Removing the mappings makes SessionePerInviare refuse, makes the handlers drop backend
        // events for these sessions, and hides their pending questions from Domande and Mia.
        _attivitaPerConversazione.TryRemove(conversazioneId, out _);
        _sessioniAperte.TryRemove(conversazioneId, out _);
        // Removing entries from a ConcurrentDictionary while enumerating it is allowed, so every
        // session mapped to this conversation is removed in one pass.
        foreach (var (s, c) in _conversazionePerSessione)
            if (c == conversazioneId) _conversazionePerSessione.TryRemove(s, out _);
    }

    /// <summary>Stop del processo di chiusura dell'applicazione (non la chiusura di una finestra di conversazione).</summary>
    public async ValueTask DisposeAsync()
    {
        // The flag is raised before the backend is disposed, so handlers and pending advances stop
        // touching the queue during shutdown.
        _codaTerminata=true;
        await _backend.DisposeAsync();
        _apertura.Dispose();
    }
}
