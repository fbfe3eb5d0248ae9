/*
 * Serves each conversation through a persisted message queue in front of an agent backend, sending
 * at most one message at a time as a backend turn. The queue pauses, and never resends by itself,
 * when a send has an uncertain outcome, a turn ends without completing, consents are pending, the
 * user stops, or the project gate (Cancello) refuses work. Public queue operations take the
 * conversation's semaphore, change the stored queue, try AvanzaSottoSerraturaAsync, then release
 * and notify in finally. ApriAsync opens or reattaches the backend session and subscribes once to
 * backend events. Each event is logged by Registra and watched by OsservaCoda, and a finished turn
 * starts the next delivery. DisposeAsync sets _codaTerminata, which stops later advancing.
 */
using System.Collections.Concurrent;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

public sealed class AgenteDiLavoro : IAsyncDisposable
{
    /// <summary>
    /// RiprendiDopoDecisioneAsync compares the pause reason with this exact string, so it lifts
    /// only a pause caused by pending consents.
    /// </summary>
    private const string AttesaAssensi = "In attesa della decisione richiesta dal lavoro corrente.";

    /// <summary>
    /// One semaphore per conversation, created on first use and never removed. It keeps queue
    /// changes and deliveries of the same conversation strictly one after another.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _serratureCoda = new(StringComparer.Ordinal);
    /// <summary>
    /// Conversations already recovered in this process. RecuperaCoda skips them unless forced.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _recuperate = new(StringComparer.Ordinal);
    private readonly object _recuperoCoda = new();
    /// <summary>
    /// Turns found open during recovery. They wait here until ApriAsync hands them out once in
    /// AperturaConversazione.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<TurnoRegistrato>> _sospesiDaDichiarare = new(StringComparer.Ordinal);
    /// <summary>
    /// The session and the backend generation at open time. A later generation mismatch makes the
    /// next open build a new session instead of reattaching.
    /// </summary>
    private readonly ConcurrentDictionary<string, (SessioneAgente Sessione, string Generazione)> _sessioniAperte = new(StringComparer.Ordinal);
    /// <summary>
    /// Finish events keyed by "conversation|turn". A turn that ends before it is registered can
    /// still be concluded by RiconciliaConclusione.
    /// </summary>
    private readonly ConcurrentDictionary<string, EventoAgente> _conclusioni = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by InterrompiAsync. While set, every turn started by a delivery or a resume is
    /// interrupted as soon as it is registered. RiprendiCodaAsync and RiprovaMessaggioAsync clear
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _stopRichiesto = new(StringComparer.Ordinal);
    /// <summary>
    /// volatile because backend event handlers and background tasks read it outside the semaphores.
    /// </summary>
    private volatile bool _codaTerminata;

    private SemaphoreSlim SerraturaCoda(string conversazioneId) => _serratureCoda.GetOrAdd(conversazioneId, _ => new SemaphoreSlim(1, 1));

    private string TurnoAttivo(string conversazioneId)
    {
        // The most recent open turn, or an empty string. An empty string is what allows a new
        // delivery.
        var aperto = _workbench.Store.SessioniAgente.Sospesi(conversazioneId).LastOrDefault();
        return aperto?.TurnoId ?? "";
    }

    public StatoCoda Coda(string conversazioneId)
    {
        // Recovery runs first, so the first read of a conversation after start already shows stale
        // deliveries reconciled.
        RecuperaCoda(conversazioneId);
        var pausa = _workbench.Store.CodaMessaggi.Pausa(conversazioneId);
        // Only messages still waiting, being delivered or uncertain are listed. Those awaiting a
        // reply, redirected or withdrawn are left out.
        return new StatoCoda(
            _workbench.Store.CodaMessaggi.Tutti(conversazioneId).Where(m =>
                m.Stato is StatoMessaggioInCoda.InAttesa or StatoMessaggioInCoda.Consegnando or StatoMessaggioInCoda.EsitoIncerto).ToArray(),
            pausa.Pausa, pausa.Motivo, TurnoAttivo(conversazioneId));
    }

    private void RecuperaCoda(string conversazioneId, bool forza = false)
    {
        lock (_recuperoCoda)
        {
            // Unknown conversations are ignored. Otherwise recovery runs once per conversation, or
            // again when forza is true.
            if (_workbench.Store.GetConversation(conversazioneId) is null || (!forza && _recuperate.ContainsKey(conversazioneId)))
                return;

            // Turns still open in the store are declared at the current time. If there are any,
            // they are kept for ApriAsync, and the queue recovery is told whether such turns
            // existed.
            var sospesi = _workbench.Store.SessioniAgente.DichiaraIgnotiISospesi(conversazioneId, _workbench.Clock.Now);
            if (sospesi.Count > 0)
                _sospesiDaDichiarare[conversazioneId] = sospesi;

            _workbench.Store.CodaMessaggi.Recupera(conversazioneId, sospesi.Count > 0);
            _recuperate[conversazioneId] = 0;
        }
    }

    private void NotificaCoda(string conversazioneId)
    {
        // Subscriber exceptions are swallowed, because this runs from finally blocks and must not
        // replace the result or the exception of the operation.
        try { CodaCambiata?.Invoke(conversazioneId); }
        catch { }
    }

    private void SospendiCoda(string conversazioneId, string motivo)
    {
        if (_workbench.Store.GetConversation(conversazioneId) is null)
            return;
        // The pause is written to the store, so it holds until an explicit resume, retry or resume
        // after a decision.
        _workbench.Store.CodaMessaggi.ImpostaPausa(conversazioneId, true, motivo);
        NotificaCoda(conversazioneId);
    }

    private void OsservaCoda(string conversazioneId, EventoAgente evento)
    {
        // After DisposeAsync, events neither pause the queue nor record conclusions.
        if (_codaTerminata)
            return;

        if (evento.Tipo == TipoEventoAgente.ErroreAgente)
            SospendiCoda(conversazioneId, "Il motore ha segnalato un errore. Verifica il risultato prima di riprendere la coda.");

        if (evento.Tipo == TipoEventoAgente.TurnoFinito && evento.TurnoId is { Length: > 0 } turno)
        {
            // The finish is stored before any pause, so RiconciliaConclusione can find it even
            // when it arrives before the turn is registered.
            _conclusioni.TryAdd(conversazioneId + "|" + turno, evento);
            // Any status other than "completed" pauses the queue. For example, "failed" gives
            // Fallito and an unrecognized string gives Incerto, and both pause.
            if (EsitoDa(evento.Testo) != EsitoTurno.Completato)
                SospendiCoda(conversazioneId, "Il turno non è completato. Verifica il risultato e riprendi la coda quando vuoi.");
        }
    }

    private void RiconciliaConclusione(string conversazioneId, string turno)
    {
        // Runs right after a turn is registered. If its finish event was already seen, the turn is
        // concluded now instead of staying open and blocking the queue.
        if (_conclusioni.TryGetValue(conversazioneId + "|" + turno, out var conclusione))
            _workbench.Store.SessioniAgente.ConcludiTurno(turno, EsitoDa(conclusione.Testo), conclusione.Testo, conclusione.Quando);
    }

    private async Task AvanzaDopoEventoAsync(string conversazioneId)
    {
        var serratura = SerraturaCoda(conversazioneId);
        // No token is used here: the call comes from an event handler, and the delivery that
        // follows uses CancellationToken.None so a started send is not abandoned.
        await serratura.WaitAsync();
        try
        {
            if (!_codaTerminata)
                await AvanzaSottoSerraturaAsync(conversazioneId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // This task is fire-and-forget, so a failure is shown only by pausing the queue with
            // the exception message.
            if (!_codaTerminata)
                SospendiCoda(conversazioneId, "Coda sospesa: " + ex.Message);
        }
        finally
        {
            serratura.Release();
            if (!_codaTerminata)
                NotificaCoda(conversazioneId);
        }
    }

    public async Task<MessaggioInCoda> RiceviAsync(
        string conversazioneId, string idClient, string testo,
        ModelIntensity intensita, IReadOnlyList<AllegatoTurno>? allegati, CancellationToken ct)
    {
        // The client id must be non-blank and at most 160 characters. A blank text is accepted
        // only with at least one attachment.
        if (string.IsNullOrWhiteSpace(idClient) || idClient.Length > 160)
            throw new ArgumentException("Serve un identificativo stabile per il messaggio.", nameof(idClient));
        if (string.IsNullOrWhiteSpace(testo) && (allegati?.Count ?? 0) == 0)
            throw new ArgumentException("Scrivi un messaggio o aggiungi un allegato.", nameof(testo));

        var serratura = SerraturaCoda(conversazioneId);
        await serratura.WaitAsync(ct);
        try
        {
            // The session is opened before the message is stored, so a message is never queued for
            // a conversation that cannot be opened or whose project the gate refuses.
            await AssicuraApertaAsync(conversazioneId, intensita, ct);
            var sessione = SessionePerInviare(conversazioneId);
            Cancello(sessione.ProgettoId);
            _workbench.Store.CodaMessaggi.Inserisci(new MessaggioInCoda(
                idClient, conversazioneId, testo, intensita,
                allegati?.ToArray() ?? Array.Empty<AllegatoTurno>(),
                StatoMessaggioInCoda.InAttesa, "", _workbench.Clock.Now, ""));
            // Delivery is tried at once under the same lock. The returned message therefore shows
            // whether it went out, with a turn id, or is still waiting.
            await AvanzaSottoSerraturaAsync(conversazioneId, CancellationToken.None);
            return _workbench.Store.CodaMessaggi.Trova(conversazioneId, idClient)!;
        }
        finally
        {
            serratura.Release();
            NotificaCoda(conversazioneId);
        }
    }

    private async Task AssicuraApertaAsync(string conversazioneId, ModelIntensity intensita, CancellationToken ct)
    {
        // Fast path: the same backend generation and a task mapping in this process mean the
        // session is still usable.
        if (_sessioniAperte.TryGetValue(conversazioneId, out var aperta) &&
            aperta.Generazione == _backend.GenerazionePerConversazione(conversazioneId) && _attivitaPerConversazione.ContainsKey(conversazioneId))
            return;

        var conv = _workbench.Store.GetConversation(conversazioneId)
                   ?? throw new InvalidOperationException("Conversazione sconosciuta.");
        // Conversations driven by an external MCP client are refused, so a second agent loop never
        // runs on the same task.
        if (_workbench.ConversazioneDiUnClientMcp(conversazioneId))
            throw new InvalidOperationException("Questa conversazione e' del lavoro di Claude Code (zalvoro mcp): il ciclo dell'agente e' suo, e qui non parte un secondo agente sulla stessa attivita'. Da qui si danno o si negano gli assensi che Claude Code sta aspettando. Per lavorare con l'agente di Zalvoro apri una conversazione nuova.");
        Cancello(conv.ProjectId);

        // A running or draft task of the conversation is reused. Only when there is none is a new
        // running task created, with default budget limits.
        var attivita = _workbench.Store.ListTasks(conversazioneId).FirstOrDefault(t =>
            t.Status is AgentTaskStatus.Running or AgentTaskStatus.Draft);
        attivita ??= _workbench.Store.CreateTask(new AgentTask(Guid.NewGuid().ToString("n"), conversazioneId, conv.ProjectId, conv.Title,
            AgentTaskStatus.Running, StopReason.None, "", BudgetLimits.Default, _workbench.Clock.Now, _workbench.Clock.Now));
        await ApriAsync(conversazioneId, attivita.TaskId, intensita, ct);
    }

    private SessioneRegistrata SessionePerInviare(string conversazioneId)
    {
        var sessione = _workbench.Store.SessioniAgente.Sessione(conversazioneId);
        // The task mapping exists only after ApriAsync in this process, so after a restart a
        // stored session alone does not allow sending.
        if (sessione is null || !_attivitaPerConversazione.ContainsKey(conversazioneId))
            throw new InvalidOperationException("La conversazione non ha un filo aperto con il motore. Aprila prima di mandare un messaggio.");
        if (_codaTerminata)
            throw new InvalidOperationException("Il servizio dell'agente è in chiusura.");
        return sessione;
    }

    private async Task AvanzaSottoSerraturaAsync(string conversazioneId, CancellationToken ct)
    {
        // Delivery proceeds only when the agent is not shutting down, the conversation is open
        // here, no turn is active and the queue is not paused. Together these keep at most one
        // turn per conversation.
        if (_codaTerminata || !_attivitaPerConversazione.ContainsKey(conversazioneId) || TurnoAttivo(conversazioneId).Length > 0 ||
            _workbench.Store.CodaMessaggi.Pausa(conversazioneId).Pausa)
            return;

        var attivitaId = _attivitaPerConversazione[conversazioneId];
        // Pending consents pause the queue instead of sending, and the pause reason marks it for
        // RiprendiDopoDecisioneAsync.
        if (_workbench.AssensiPendenti(attivitaId).Count > 0)
        {
            SospendiCoda(conversazioneId, AttesaAssensi);
            return;
        }

        var messaggi = _workbench.Store.CodaMessaggi.Tutti(conversazioneId);
        // A message still being delivered or with an uncertain outcome blocks the whole queue.
        // Otherwise the first waiting message, in the order the store returns, is sent.
        if (messaggi.Any(m => m.Stato is StatoMessaggioInCoda.Consegnando or StatoMessaggioInCoda.EsitoIncerto))
            return;
        var prossimo = messaggi.FirstOrDefault(m => m.Stato == StatoMessaggioInCoda.InAttesa);
        if (prossimo is null)
            return;

        var sessione = SessionePerInviare(conversazioneId);
        Cancello(sessione.ProgettoId);
        await ConsegnaAsync(sessione, prossimo, ct);
    }

    private async Task ConsegnaAsync(SessioneRegistrata s, MessaggioInCoda m, CancellationToken ct)
    {
        var attivitaId = _attivitaPerConversazione[m.ConversazioneId];
        // The message is marked as being delivered before the backend call. An interrupted call
        // then shows as in flight instead of looking unsent.
        _workbench.Store.CodaMessaggi.Aggiorna(m with { Stato = StatoMessaggioInCoda.Consegnando, Dettaglio = "" });
        var attivitaDelMessaggio = _workbench.Store.GetTask(attivitaId);
        // The diary records the user message, with attachment names, before the turn starts.
        if (attivitaDelMessaggio is not null)
            _workbench.Store.AppendEvent(attivitaDelMessaggio, TaskEventKind.UserMessageReceived, _workbench.Clock.Now,
                new UserMessagePayload(ConGliAllegati(m.Testo, m.Allegati)));

        try
        {
            var turno = await _backend.AvviaTurnoAsync(s.Sessione, m.Testo, m.Intensita, m.Allegati, ct);
            // An empty turn id is thrown as an error, so it ends in the same uncertain outcome as
            // a failed call.
            if (string.IsNullOrWhiteSpace(turno))
                throw new InvalidOperationException("Il motore non ha confermato l'identità del turno.");
            // Registering the turn makes TurnoAttivo non-empty, which blocks further deliveries
            // until its finish event arrives.
            _workbench.Store.SessioniAgente.AvviaTurno(new TurnoRegistrato(turno, m.ConversazioneId, attivitaId, s.Sessione, _workbench.Clock.Now, null, null, ""));
            _workbench.Store.CodaMessaggi.Aggiorna(m with { Stato = StatoMessaggioInCoda.AttesaRisposta, TurnoId = turno, Dettaglio = "" });
            // Reconcile, schedule the trial-end check and honour a pending stop, in this order,
            // once the turn is known.
            RiconciliaConclusione(m.ConversazioneId, turno);
            InterrompiAllaFineDellaProva(m.ConversazioneId, turno);
            if (_stopRichiesto.ContainsKey(m.ConversazioneId))
                await InterrompiTurnoRichiestoAsync(m.ConversazioneId, s.Sessione, turno, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Every failure, even one after the backend may have accepted the message, is recorded
            // as uncertain. The message is never retried automatically, and only
            // RiprovaMessaggioAsync or withdrawal releases the queue.
            _workbench.Store.CodaMessaggi.Aggiorna(m with
            {
                Stato = StatoMessaggioInCoda.EsitoIncerto,
                Dettaglio = "Non è arrivata conferma dell'invio. Verifica il lavoro prima di riprovare. " + ex.Message,
            });
            SospendiCoda(m.ConversazioneId, "Invio con esito incerto: nessun messaggio viene ripetuto automaticamente.");
        }
    }

    private async Task InterrompiTurnoRichiestoAsync(string conversazioneId, string sessione, string turno, CancellationToken ct)
    {
        // Each "conversation|turn" is interrupted once. The key is shared with
        // InterrompiPerIlCancelloAsync, so whichever path claims it first does the interrupt.
        if (!_interrotti.TryAdd(conversazioneId + "|" + turno, 0))
            return;
        try
        {
            await _backend.InterrompiAsync(sessione, turno, ct);
        }
        catch (Exception ex)
        {
            // An unconfirmed interrupt pauses the queue, so nothing is sent on top of a turn that
            // may still be running.
            SospendiCoda(conversazioneId, "Interruzione non confermata dal motore: " + ex.Message);
        }
    }

    public async Task<MessaggioInCoda> ReindirizzaAsync(string conversazioneId, string idMessaggio, string? turnoAtteso, CancellationToken ct)
    {
        var serratura = SerraturaCoda(conversazioneId);
        await serratura.WaitAsync(ct);
        try
        {
            var messaggio = Messaggio(conversazioneId, idMessaggio);
            // Repeating the call on a message that is already redirected returns it unchanged.
            if (messaggio.Stato == StatoMessaggioInCoda.Reindirizzato)
                return messaggio;
            if (messaggio.Stato != StatoMessaggioInCoda.InAttesa)
                throw new InvalidOperationException("Si può reindirizzare solo un messaggio ancora in coda.");

            var sessione = SessionePerInviare(conversazioneId);
            Cancello(sessione.ProgettoId);
            // The caller must name the turn it saw as active. If that turn has ended or changed,
            // the message stays in the queue and is not pushed into another turn.
            if (string.IsNullOrWhiteSpace(turnoAtteso) || TurnoAttivo(conversazioneId) != turnoAtteso)
                throw new InvalidOperationException("Il turno è cambiato o è concluso. Il messaggio resta in coda.");

            // Marking the message as being delivered first also keeps AvanzaSottoSerraturaAsync
            // from sending it as a new turn meanwhile.
            _workbench.Store.CodaMessaggi.Aggiorna(messaggio with
            {
                Stato = StatoMessaggioInCoda.Consegnando,
                TurnoId = turnoAtteso,
                Dettaglio = "Reindirizzamento in corso",
            });
            try
            {
                // CancellationToken.None: once the redirect is started, the caller's cancellation
                // cannot leave it half done.
                var turnoConfermato = await _backend.ReindirizzaTurnoAsync(sessione.Sessione, turnoAtteso, messaggio.Testo, messaggio.Allegati, CancellationToken.None);
                if (turnoConfermato != turnoAtteso)
                    throw new InvalidOperationException("Il turno confermato non corrisponde a quello atteso.");
                messaggio = messaggio with { Stato = StatoMessaggioInCoda.Reindirizzato, TurnoId = turnoConfermato, Dettaglio = "" };
                _workbench.Store.CodaMessaggi.Aggiorna(messaggio);
                var attivita = _workbench.Store.GetTask(_attivitaPerConversazione[conversazioneId]);
                if (attivita is not null)
                    _workbench.Store.AppendEvent(attivita, TaskEventKind.UserMessageReceived, _workbench.Clock.Now,
                        new UserMessagePayload(ConGliAllegati(messaggio.Testo, messaggio.Allegati)));
                return messaggio;
            }
            catch (Exception ex)
            {
                // Only NotSupportedException, or ReindirizzamentoException with EsitoIncerto
                // false, proves the message was not delivered. Those cases return it to waiting
                // with no turn. Every other error, including a mismatched turn, counts as
                // uncertain and keeps the expected turn id. Both paths pause the queue.
                var incerto = ex is not NotSupportedException && ex is not ReindirizzamentoException { EsitoIncerto: false };
                messaggio = messaggio with
                {
                    Stato = incerto ? StatoMessaggioInCoda.EsitoIncerto : StatoMessaggioInCoda.InAttesa,
                    TurnoId = incerto ? turnoAtteso : "",
                    Dettaglio = ex.Message,
                };
                _workbench.Store.CodaMessaggi.Aggiorna(messaggio);
                SospendiCoda(conversazioneId,
                    incerto ? "Reindirizzamento con esito incerto. Verifica prima di riprovare." : "Reindirizzamento non eseguito: il messaggio è conservato in coda.");
                return messaggio;
            }
        }
        finally
        {
            serratura.Release();
            NotificaCoda(conversazioneId);
        }
    }

    private MessaggioInCoda Messaggio(string conversazioneId, string id) =>
        _workbench.Store.CodaMessaggi.Trova(conversazioneId, id)
        ?? throw new InvalidOperationException("Il messaggio non appartiene a questa conversazione.");

    public async Task RimuoviDallaCodaAsync(string conversazioneId, string idMessaggio, CancellationToken ct)
    {
        var serratura = SerraturaCoda(conversazioneId);
        await serratura.WaitAsync(ct);
        try
        {
            var messaggio = Messaggio(conversazioneId, idMessaggio);
            // Withdrawing twice is harmless. Only waiting or uncertain messages can be withdrawn,
            // and a withdrawn message is kept with its state, not deleted.
            if (messaggio.Stato == StatoMessaggioInCoda.Ritirato)
                return;
            if (messaggio.Stato is not (StatoMessaggioInCoda.InAttesa or StatoMessaggioInCoda.EsitoIncerto))
                throw new InvalidOperationException("Il messaggio è già stato consegnato: non può essere ritirato.");
            _workbench.Store.CodaMessaggi.Aggiorna(messaggio with { Stato = StatoMessaggioInCoda.Ritirato });
        }
        finally
        {
            serratura.Release();
            NotificaCoda(conversazioneId);
        }
    }

    public async Task RiprendiCodaAsync(string conversazioneId, CancellationToken ct)
    {
        var serratura = SerraturaCoda(conversazioneId);
        await serratura.WaitAsync(ct);
        try
        {
            // Resuming reopens the session if needed, at standard intensity.
            await AssicuraApertaAsync(conversazioneId, ModelIntensity.Standard, ct);
            var sessione = SessionePerInviare(conversazioneId);
            Cancello(sessione.ProgettoId);
            // Uncertain messages must be withdrawn or explicitly retried before the queue can
            // resume.
            if (_workbench.Store.CodaMessaggi.Tutti(conversazioneId).Any(m => m.Stato == StatoMessaggioInCoda.EsitoIncerto))
                throw new InvalidOperationException("Prima verifica i messaggi con esito incerto: puoi rimuoverli o riprovarli esplicitamente.");
            _workbench.Store.CodaMessaggi.ImpostaPausa(conversazioneId, false, "");
            // Resuming clears a stop request, so the next turn runs instead of being interrupted
            // at once.
            _stopRichiesto.TryRemove(conversazioneId, out _);
            await AvanzaSottoSerraturaAsync(conversazioneId, CancellationToken.None);
        }
        finally
        {
            serratura.Release();
            NotificaCoda(conversazioneId);
        }
    }

    public async Task<MessaggioInCoda> RiprovaMessaggioAsync(string conversazioneId, string idMessaggio, CancellationToken ct)
    {
        var serratura = SerraturaCoda(conversazioneId);
        await serratura.WaitAsync(ct);
        try
        {
            await AssicuraApertaAsync(conversazioneId, ModelIntensity.Standard, ct);
            var sessione = SessionePerInviare(conversazioneId);
            Cancello(sessione.ProgettoId);
            var messaggio = Messaggio(conversazioneId, idMessaggio);
            // Only an uncertain message is retried. Any other state is returned unchanged, so
            // repeating the call does nothing.
            if (messaggio.Stato != StatoMessaggioInCoda.EsitoIncerto)
                return messaggio;
            // The message goes back to waiting with no turn and is sent by the same advance as any
            // other waiting message.
            messaggio = messaggio with
            {
                Stato = StatoMessaggioInCoda.InAttesa,
                TurnoId = "",
                Dettaglio = "Ripetizione richiesta esplicitamente dall'utente.",
            };
            _workbench.Store.CodaMessaggi.Aggiorna(messaggio);
            // The pause is lifted and the stop request cleared, as in RiprendiCodaAsync.
            _workbench.Store.CodaMessaggi.ImpostaPausa(conversazioneId, false, "");
            _stopRichiesto.TryRemove(conversazioneId, out _);
            await AvanzaSottoSerraturaAsync(conversazioneId, CancellationToken.None);
            // The message is read again so the caller sees its state after the delivery attempt.
            return Messaggio(conversazioneId, idMessaggio);
        }
        finally
        {
            serratura.Release();
            NotificaCoda(conversazioneId);
        }
    }

    private Workbench _workbench;
    private IBackendAgente _backend;
    private Func<string> _eseguibilePonte;
    private Func<string> _indirizzoServizio;
    /// <summary>
    /// Backend session id to conversation. Events and questions from sessions not in this map are
    /// not routed to any conversation.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _conversazionePerSessione = new(StringComparer.Ordinal);
    /// <summary>
    /// Conversation to task id. It is set only by ApriAsync and removed by Chiudi, and its presence
    /// marks a conversation as open in this process.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _attivitaPerConversazione = new(StringComparer.Ordinal);
    /// <summary>
    /// Open permission questions from all conversations, keyed by question id.
    /// </summary>
    private readonly ConcurrentDictionary<string, ApprovazioneRichiesta> _domande = new(StringComparer.Ordinal);
    /// <summary>
    /// One semaphore for the whole agent, so session openings never run in parallel, even for
    /// different conversations.
    /// </summary>
    private readonly SemaphoreSlim _apertura = new(1, 1);
    /// <summary>
    /// Read and set only inside ApriAsync under _apertura, so the backend handlers are attached
    /// once.
    /// </summary>
    private bool _iscritto;

    /// <summary>Interruzioni già richieste, per conversazione e turno: ognuna si chiede una volta sola.</summary>
    private readonly ConcurrentDictionary<string, byte> _interrotti = new(StringComparer.Ordinal);

    /// <param name="eseguibilePonte">Come trovare il programma da cui il motore riceve e rimanda gli strumenti.</param>
    /// <param name="indirizzoServizio">L'indirizzo del servizio che applica la politica, risolto quando la sessione si apre.</param>
    public AgenteDiLavoro(Workbench w, IBackendAgente backend, Func<string> eseguibilePonte, Func<string> indirizzoServizio)
    {
        _workbench = w; _backend = backend; _eseguibilePonte = eseguibilePonte; _indirizzoServizio = indirizzoServizio;
    }
    /// <summary>
    /// Raised with the conversation id after queue changes. Handler exceptions are ignored.
    /// </summary>
    public event Action<string>? CodaCambiata;

    public IBackendAgente Backend => _backend;

    /// <summary>Gli eventi del motore, con la conversazione a cui appartengono.</summary>
    public event Action<string, EventoAgente>? Evento;

    /// <summary>Le domande di permesso ancora aperte di una conversazione.</summary>
    public IReadOnlyList<ApprovazioneRichiesta> Domande(string conversazioneId) =>
        _domande.Values
            .Where(d => _conversazionePerSessione.GetValueOrDefault(d.SessioneId, "") == conversazioneId)
            .ToList();

    private void Iscrivi()
    {
        if (_iscritto) return;
        _iscritto = true;
        _backend.Evento += e =>
        {
            // Events from sessions not mapped, for example after Chiudi, are dropped.
            var conv = _conversazionePerSessione.GetValueOrDefault(e.SessioneId, "");
            if (conv.Length == 0) return;
            // The order matters: log the event, let OsservaCoda pause if the turn failed, inform
            // listeners, then advance in the background. A pause set just before stops that
            // advance.
            Registra(conv, e);
            OsservaCoda(conv, e);
            try { Evento?.Invoke(conv, e); } catch { }
            if (e.Tipo == TipoEventoAgente.TurnoFinito && !_codaTerminata)
                _ = AvanzaDopoEventoAsync(conv);
        };
        _backend.Approvazione += d =>
        {
            // The question is stored even when its session is unmapped. If the gate refuses the
            // project when a question arrives, the running turn is interrupted in the background.
            _domande[d.Id] = d;
            var conv = _conversazionePerSessione.GetValueOrDefault(d.SessioneId, "");
            if (conv.Length == 0) return;
            var attivita = _workbench.Store.GetConversation(conv);
            if (attivita is null) return;
            var pausa = _workbench.Cancello.Giudica(attivita.ProjectId);
            if (pausa is not null)
                _ = InterrompiPerIlCancelloAsync(conv, pausa.Messaggio, CancellationToken.None);
        };
    }

    /// <summary>
    /// Sospende la coda e ferma il turno in corso quando il lavoro non è più consentito.
    /// L'interruzione parte una volta sola per turno.
    /// </summary>
    public async Task InterrompiPerIlCancelloAsync(string conversazioneId, string perche, CancellationToken ct)
    {
        // The queue is paused even when there is no session or no open turn.
        SospendiCoda(conversazioneId, perche);
        var sessione = _workbench.Store.SessioniAgente.Sessione(conversazioneId);
        if (sessione is null) return;
        var aperto = _workbench.Store.SessioniAgente.Sospesi(conversazioneId).LastOrDefault();
        if (aperto?.TurnoId is not { Length: > 0 } turno) return;
        var chiave = conversazioneId + "|" + turno;
        // A turn already interrupted, by the user or by the gate, is not interrupted again.
        if (!_interrotti.TryAdd(chiave, 0)) return;
        // The interrupt goes out with an empty turn id and its failures are ignored. The stop is
        // still written to the diary afterwards.
        try { await _backend.InterrompiAsync(sessione.Sessione, "", ct); }
        catch { }

        var attivitaId = _attivitaPerConversazione.GetValueOrDefault(conversazioneId, "");
        var snapshot = _workbench.Store.GetTask(attivitaId);
        if (snapshot is not null)
            _workbench.Store.AppendEvent(snapshot, TaskEventKind.TaskStopped, _workbench.Clock.Now,
                new TaskStoppedPayload(AgentTaskStatus.Stopped, StopReason.BudgetExceeded,
                    "Turno interrotto: " + perche.TrimEnd('.') + ". Niente si rimanda da solo."));
    }

    /// <summary>Se la prova finisce entro otto giorni, allo scadere ferma il turno ancora aperto quando il lavoro non è più consentito.</summary>
    private void InterrompiAllaFineDellaProva(string conversazioneId, string turno)
    {
        var resta = _workbench.Cancello.FinoAllaFineDellaProva();
        // No timer is set when there is no trial end or when it is more than eight days away.
        if (resta is null || resta.Value > TimeSpan.FromDays(8)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // The wait lasts until one second past the end. If the end has already passed, the
                // check runs at once.
                if (resta.Value > TimeSpan.Zero) await Task.Delay(resta.Value + TimeSpan.FromSeconds(1));
                // The interrupt goes ahead only while this turn is still among the open ones.
                var chiuso = _workbench.Store.SessioniAgente.Sospesi(conversazioneId).Any(t => t.TurnoId == turno);
                if (!chiuso) return;
                var conv = _workbench.Store.GetConversation(conversazioneId);
                // The gate is judged again at that moment, and the turn is interrupted only if
                // work is now refused.
                var pausa = conv is null ? null : _workbench.Cancello.Giudica(conv.ProjectId);
                if (pausa is not null)
                    await InterrompiPerIlCancelloAsync(conversazioneId, pausa.Messaggio, CancellationToken.None);
            }
            catch { }
        });
    }

    /// <summary>La barriera vale a ogni gesto, non solo al primo: una commessa può chiudersi mentre il filo è già aperto.</summary>
    private void Cancello(string progettoId)
    {
        // Throws LavoroNonConsentito with the gate's verdict. Callers run it before each
        // operation, not only on open.
        var pausa = _workbench.Cancello.Giudica(progettoId);
        if (pausa is not null) throw new LavoroNonConsentito(pausa);
    }

    /// <summary>
    /// Riporta gli eventi del motore nel diario dell'attività della conversazione.
    /// </summary>
    private void Registra(string conversazioneId, EventoAgente e)
    {
        var attivitaId = _attivitaPerConversazione.GetValueOrDefault(conversazioneId, "");
        // Without a task mapping or a stored task, nothing is written to the diary. OsservaCoda
        // still runs for the event.
        if (attivitaId.Length == 0) return;
        var snapshot = _workbench.Store.GetTask(attivitaId);
        if (snapshot is null) return;

        switch (e.Tipo)
        {
            case TipoEventoAgente.Messaggio when e.Testo.Length > 0:
                _workbench.Store.AppendEvent(snapshot, TaskEventKind.AssistantMessage, e.Quando,
                    new AssistantMessagePayload(e.Testo, _backend.Nome, ModelloDelFilo(conversazioneId),
                        Intensita: null, Grezzo: null, PalcoscenicoFase: e.Fase, PalcoscenicoItem: e.ItemId,
                        PalcoscenicoTurno: e.TurnoId));
                break;
            case TipoEventoAgente.ErroreAgente:
                _workbench.Store.AppendEvent(snapshot, TaskEventKind.ErroreAgente, e.Quando,
                    new ErroreAgentePayload(e.TurnoId ?? "", e.Testo, e.DatiJson));
                break;
            case TipoEventoAgente.TurnoFinito when e.TurnoId is { Length: > 0 } conclusoId:
                {
                    var esito = EsitoDa(e.Testo);
                    // The store concludes every finished turn, but only a turn that did not
                    // complete also gets a diary event, with its outcome.
                    _workbench.Store.SessioniAgente.ConcludiTurno(conclusoId, esito, e.Testo, e.Quando);
                    // Un turno non completato finisce anche nel diario, con il suo esito.
                    if (esito != EsitoTurno.Completato)
                        _workbench.Store.AppendEvent(snapshot, TaskEventKind.EsitoTurnoAgente, e.Quando,
                            new EsitoTurnoAgentePayload(conclusoId, esito, e.Testo));
                    break;
                }
            case TipoEventoAgente.ConfermaAutomatica:
                _workbench.Store.AppendEvent(snapshot, TaskEventKind.ConfermaAutomatica, e.Quando,
                    new ConfermaAutomaticaPayload(e.TurnoId ?? "", e.Testo));
                break;
            case TipoEventoAgente.DomandaConsumata when e.ItemId is { Length: > 0 } consumata:
                // A consumed question is removed, so Domande no longer lists it.
                _domande.TryRemove(consumata, out _);
                break;
        }

        // Ogni avanzo del filo finisce anche nel diario del lavoro.
        if (e.Tipo is TipoEventoAgente.TurnoIniziato or TipoEventoAgente.ItemIniziato or TipoEventoAgente.ItemAggiornato or TipoEventoAgente.ItemFinito
            or TipoEventoAgente.TestoRagionamento or TipoEventoAgente.RagionamentoSpezzato or TipoEventoAgente.PianoAggiornato
            or TipoEventoAgente.TurnoFinito or TipoEventoAgente.AgentiAggiornati or TipoEventoAgente.NotaDiBackend)
            _workbench.Store.AppendEvent(snapshot, TaskEventKind.AttivitaAgente, e.Quando,
                new AttivitaAgentePayload(e.Tipo.ToString(), e.ItemId ?? "", e.TurnoId ?? "", e.Testo, e.Stato ?? "", e.Quando, e.Piano, e.Agenti));
    }

    /// <summary>L'esito è un fatto del motore; una stringa non riconosciuta non va indovinata, resta incerta.</summary>
    public static EsitoTurno EsitoDa(string stato) => stato switch
    {
        "completed" => EsitoTurno.Completato,
        "cancelled" or "aborted" or "interrupted" => EsitoTurno.Interrotto,
        "failed" => EsitoTurno.Fallito,
        "rateLimited" or "quotaExceeded" => EsitoTurno.LimiteRaggiunto,
        _ => EsitoTurno.Incerto,
    };

    /// <summary>
    /// The model of the stored session, or an empty string when there is none.
    /// </summary>
    private string ModelloDelFilo(string conversazioneId) =>
        _workbench.Store.SessioniAgente.Sessione(conversazioneId)?.Modello ?? "";

    /// <summary>
    /// Apre (o riaggancia) il filo di una conversazione. Idempotente.
    /// </summary>
    /// <param name="conversazioneId">Conversazione già scelta e col progetto nel proprio legame.</param>
    /// <param name="attivitaId">Contratto di attività della conversazione.</param>
    public async Task<AperturaConversazione> ApriAsync(string conversazioneId, string attivitaId, ModelIntensity intensita, CancellationToken ct)
    {
        await _apertura.WaitAsync(ct);
        try
        {
            Iscrivi();
            var conv = _workbench.Store.GetConversation(conversazioneId)
                       ?? throw new InvalidOperationException("Conversazione sconosciuta: " + conversazioneId);
            var progetto = _workbench.Store.GetProject(conv.ProjectId)
                           ?? throw new InvalidOperationException("Progetto sconosciuto: " + conv.ProjectId);

            // Reattach: the existing session is returned with Ripresa set and no suspended turns,
            // and the chosen backend first verifies its local state.
            if (_sessioniAperte.TryGetValue(conversazioneId, out var aperta) &&
                aperta.Generazione == _backend.GenerazionePerConversazione(conversazioneId) &&
                _attivitaPerConversazione.ContainsKey(conversazioneId))
            {
                if (_backend is BackendAiScelto scelto) await scelto.VerificaLocaleAsync(conversazioneId, ct);
                return new AperturaConversazione(
                    aperta.Sessione with { Ripresa = true },
                    Array.Empty<TurnoRegistrato>());
            }

            if (_workbench.ConversazioneDiUnClientMcp(conversazioneId))
                throw new InvalidOperationException("Questa conversazione e' del lavoro di Claude Code (zalvoro mcp): il ciclo dell'agente e' suo, e qui non parte un secondo agente sulla stessa attivita'. Da qui si danno o si negano gli assensi che Claude Code sta aspettando. Per lavorare con l'agente di Zalvoro apri una conversazione nuova.");
            Cancello(progetto.ProjectId);
            // Recovery is forced when a previous session of another generation exists, so turns
            // left open by the old session are declared again.
            RecuperaCoda(conversazioneId, _sessioniAperte.TryGetValue(conversazioneId, out var precedente) &&
                precedente.Generazione != _backend.GenerazionePerConversazione(conversazioneId));
            // Suspended turns are handed out once and then removed.
            var sospesi = _sospesiDaDichiarare.TryRemove(conversazioneId, out var registrati)
                ? registrati
                : Array.Empty<TurnoRegistrato>();
            _attivitaPerConversazione[conversazioneId] = attivitaId;

            // Il gettone entra negli strumenti del medesimo filo: senza questo nesso il motore non saprebbe dire quale contratto è suo.
            var legame = _workbench.Mcp.Apri(progetto.ProjectId, conversazioneId, attivitaId, _workbench.Options.UserId, _workbench.Options.TenantId, _backend.GenerazionePerConversazione(conversazioneId));

            // Il ponte verso qui lo apre il motore, rimandandogli quel ZALVORO_SERVIZIO fra le variabili: senza un indirizzo vero il ponte uscirebbe subito, e il motore resterebbe sospeso.
            _ = _workbench.ToolsFor(progetto.ProjectId).Definitions.Count;
            // Without a service address the bridge would exit at once and the engine would wait
            // forever for the tool list, so opening fails first.
            var indirizzoServizio = _indirizzoServizio();
            if (string.IsNullOrWhiteSpace(indirizzoServizio))
                throw new InvalidOperationException("Il servizio locale non ha ancora un indirizzo: il ponte verso gli strumenti non saprebbe a chi chiedere, uscirebbe subito, e il motore resterebbe ad aspettare un elenco che non arriva.");
            var strumenti = new StrumentiPerSessione(_eseguibilePonte(), Array.Empty<string>(), new Dictionary<string, string>
            {
                // La verità delle autorizzazioni vive qui, non nel processo del motore.
                ["ZALVORO_SERVIZIO"] = indirizzoServizio,
                // Senza il gettone il ponte dello strumento non saprebbe che contratto è.
                ["ZALVORO_GETTONE_MCP"] = legame.Gettone,
            });

            // The previous session id and model are passed so the backend can continue the same
            // thread. The original opening time is kept when the session is registered.
            var precedenteDiConversazione = _workbench.Store.SessioniAgente.Sessione(conversazioneId);
            var sessione = await _backend.ApriSessioneAsync(new RichiestaSessione(
                progetto.ProjectId, conversazioneId, progetto.Workspace.WorkPath,
                IstruzioniPer(progetto), precedenteDiConversazione?.Sessione ?? "", intensita, strumenti,
                () => _workbench.Mcp.HaChiestoStrumenti(conversazioneId), precedenteDiConversazione?.Modello ?? ""), ct);
            // The maps are updated only after the backend confirms the session, which lets its
            // events be routed from now on.
            _conversazionePerSessione[sessione.Id] = conversazioneId;
            _sessioniAperte[conversazioneId] = (sessione, _backend.GenerazionePerConversazione(conversazioneId));
            _workbench.Mcp.SessioneAgente(legame.Gettone, sessione.Id);

            _workbench.Store.SessioniAgente.Registra(new SessioneRegistrata(conversazioneId, progetto.ProjectId,
                _backend.Modo, sessione.Id, sessione.Modello, precedenteDiConversazione?.ApertaIl ?? _workbench.Clock.Now, _workbench.Clock.Now, sessione.Motivo));
            return new AperturaConversazione(sessione, sospesi);
        }
        finally { _apertura.Release(); }
    }

    /// <summary>Le istruzioni del lavoro per il progetto.</summary>
    private string IstruzioniPer(Project p) => IstruzioniDelLavoro.Per(_workbench, p);

    /// <summary>Mette in coda un messaggio per la conversazione.</summary>
    /// <returns>L'identificativo del turno, se è già partito; altrimenti quello del messaggio.</returns>
    public async Task<string> InviaAsync(string conversazioneId, string testo, ModelIntensity intensita,
        IReadOnlyList<AllegatoTurno>? allegati, CancellationToken ct)
    {
        // Checked before RiceviAsync so an unopened conversation fails without opening a session.
        SessionePerInviare(conversazioneId);
        var messaggio = await RiceviAsync(conversazioneId, Guid.NewGuid().ToString("n"), testo, intensita, allegati, ct);
        // The turn id is returned when the message went out at once; otherwise the generated
        // message id is returned.
        return messaggio.TurnoId.Length > 0 ? messaggio.TurnoId : messaggio.Id;
    }

    /// <summary>
    /// Riprende il lavoro dopo una decisione su una domanda di permesso: avvia un turno sul filo della sessione con una nota del servizio.
    /// </summary>
    /// <param name="conversazioneId">Conversazione interessata.</param>
    /// <param name="nota">Messaggio testuale per l'agente: contesto della ripresa.</param>
    /// <param name="ct">Cancellazione.</param>
    /// <returns>L'identificativo del turno lanciato sul filo.</returns>
    public async Task<string> RiprendiDopoDecisioneAsync(string conversazioneId, string nota, ModelIntensity intensita, CancellationToken ct)
    {
        var serratura = SerraturaCoda(conversazioneId);
        await serratura.WaitAsync(ct);
        try
        {
            var registrata = _workbench.Store.SessioniAgente.Sessione(conversazioneId)
                             ?? throw new InvalidOperationException("La conversazione non ha un filo aperto con il motore: non c'e' niente da riprendere.");
            Cancello(registrata.ProgettoId);
            // Resuming bypasses the queue, so it is refused while a turn is active.
            if (TurnoAttivo(conversazioneId).Length > 0)
                throw new InvalidOperationException("Il turno è ancora in corso: attendi la sua conclusione prima della ripresa.");

            // Only a pause for pending consents is lifted. A pause for any other reason stays,
            // although the resume turn still starts.
            if (_workbench.Store.CodaMessaggi.Pausa(conversazioneId).Motivo == AttesaAssensi)
                _workbench.Store.CodaMessaggi.ImpostaPausa(conversazioneId, false, "");

            var attivitaId = _attivitaPerConversazione.GetValueOrDefault(conversazioneId, "");
            var attivita = _workbench.Store.GetTask(attivitaId);
            if (attivita is not null)
                _workbench.Store.AppendEvent(attivita, TaskEventKind.TaskResumed, _workbench.Clock.Now, new TaskResumedPayload(nota));

            // The prefix tells the agent that the text is a service note, not user input.
            var turno = await _backend.AvviaTurnoAsync(registrata.Sessione, "[nota del servizio, non dell'utente] " + nota, intensita, null, ct);
            _workbench.Store.SessioniAgente.AvviaTurno(new TurnoRegistrato(turno, conversazioneId, attivitaId,
                registrata.Sessione, _workbench.Clock.Now, null, null, ""));
            // The same steps after a turn starts as in ConsegnaAsync: reconcile an early finish,
            // schedule the trial-end check, honour a pending stop.
            RiconciliaConclusione(conversazioneId, turno);
            InterrompiAllaFineDellaProva(conversazioneId, turno);
            if (_stopRichiesto.ContainsKey(conversazioneId))
                await InterrompiTurnoRichiestoAsync(conversazioneId, registrata.Sessione, turno, CancellationToken.None);
            return turno;
        }
        finally
        {
            serratura.Release();
            NotificaCoda(conversazioneId);
        }
    }

    /// <summary>Il testo del messaggio con i nomi degli allegati, per il diario dell'attività.</summary>
    private static string ConGliAllegati(string testo, IReadOnlyList<AllegatoTurno>? allegati) =>
        allegati is { Count: > 0 }
            ? testo + "\n\n[allegati: " + string.Join(", ", allegati.Select(a => a.Nome)) + "]"
            : testo;

    /// <summary>Sospende la coda e ferma il turno in corso, se c'è.</summary>
    public async Task InterrompiAsync(string conversazioneId, CancellationToken ct)
    {
        // The stop flag is set without taking the queue lock. A delivery that registers its turn
        // right now will still find the flag and interrupt that turn.
        _stopRichiesto[conversazioneId] = 0;
        SospendiCoda(conversazioneId, "Hai fermato il lavoro. I messaggi restano in coda fino alla ripresa.");
        var sessione = _workbench.Store.SessioniAgente.Sessione(conversazioneId);
        if (sessione is null) return;
        if (TurnoAttivo(conversazioneId) is { Length: > 0 } turno)
            await InterrompiTurnoRichiestoAsync(conversazioneId, sessione.Sessione, turno, ct);
    }

    /// <summary>Risponde a una domanda di permesso dell'agente, sulla conversazione che la possiede.</summary>
    public async Task RispondiAsync(string conversazioneId, string idDomanda, DecisioneUmana decisione, string? motivo, CancellationToken ct)
    {
        // Ownership is checked first. The gate is checked only for approvals, so a denial always
        // goes through.
        Mia(conversazioneId, idDomanda);
        if (decisione is DecisioneUmana.ApprovaUnaVolta or DecisioneUmana.ApprovaTuttaLaSessione
            && _workbench.Store.GetConversation(conversazioneId) is { } conv)
            Cancello(conv.ProjectId);
        // The question is removed before the backend call, so it is no longer listed even if the
        // call fails.
        _domande.TryRemove(idDomanda, out _);
        await _backend.RispondiAsync(idDomanda, decisione, motivo, ct);
    }

    /// <summary>Risponde a una domanda a scelta multipla dell'agente: ogni questione è una risposta, con le opzioni scelte (più di una, se la domanda le ammette).</summary>
    public async Task RispondiADomandaAsync(string conversazioneId, string idDomanda, IReadOnlyDictionary<string, IReadOnlyList<string>> risposte, CancellationToken ct)
    {
        Mia(conversazioneId, idDomanda);
        if (_workbench.Store.GetConversation(conversazioneId) is { } conv) Cancello(conv.ProjectId);
        _domande.TryRemove(idDomanda, out _);
        await _backend.RispondiADomandaAsync(idDomanda, risposte, ct);
    }

    /// <summary>Una domanda si decide solo dalla conversazione che la possiede.</summary>
    private ApprovazioneRichiesta Mia(string conversazioneId, string idDomanda)
    {
        if (!_domande.TryGetValue(idDomanda, out var d) ||
            _conversazionePerSessione.GetValueOrDefault(d.SessioneId, "") != conversazioneId)
            throw new DomandaDiUnAltraCommessaException("Questa domanda non e' di questa conversazione: non si decide per un'altra commessa.");
        return d;
    }

    /// <summary>Chiude il filo di una conversazione.</summary>
    public void Chiudi(string conversazioneId)
    {
        // The pause stays in the store. Removing the maps makes later events of these sessions
        // drop, and a new ApriAsync is needed to send again.
        SospendiCoda(conversazioneId, "Conversazione chiusa: i messaggi attendono la ripresa.");
        _workbench.Mcp.Chiudi(conversazioneId);
        _attivitaPerConversazione.TryRemove(conversazioneId, out _);
        _sessioniAperte.TryRemove(conversazioneId, out _);
        foreach (var (sessionId, cid) in _conversazionePerSessione.ToArray())
            if (cid == conversazioneId) _conversazionePerSessione.TryRemove(sessionId, out _);
    }

    public async ValueTask DisposeAsync()
    {
        // The flag is set first, so event handlers and background tasks stop advancing before the
        // backend and the open semaphore are disposed.
        _codaTerminata = true;
        await _backend.DisposeAsync();
        _apertura.Dispose();
    }
}
