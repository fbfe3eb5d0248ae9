/*
 * Runs one agent task as a loop of bounded steps and returns a RunOutcome whenever the loop stops.
 * Each step rebuilds the conversation from the stored event log, reserves budget, calls the model
 * with retries, then settles or releases the reservation. It then either asks for the rest of a
 * cut-off reply, completes the task, or runs the requested tools through Esecutore. A per-task
 * start time is set before recovery and consumed by Stop, which saves the status and then logs the
 * time worked. TempoDiLavoro reads that logged time back on a later run, so the duration budget
 * counts earlier runs too.
 */
using System.Collections.Concurrent;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Esegue una attività per passi finiti. Nessun passo è infinito. Ogni chiamata
/// a un modello passa da prenotazione e liquidazione del budget. Lo stato vive nel
/// database e non in memoria: se il processo cade, la ripresa continua da lì.
/// </summary>
public sealed class TaskRunner
{
    private readonly ZalvoroStore? _store;
    private readonly IToolRegistry? _tools;
    private readonly IModelProvider? _provider;
    private readonly BudgetAccountant? _accountant;
    private readonly IMemoryStore? _memory;
    private readonly IDocumentStore? _documents;
    private readonly RunnerOptions? _options;
    private readonly IClock? _clock;
    /// <summary>
    /// These three collaborators are optional: when one is null, the loop skips the consumption
    /// check, Recover passes a null grant store, or the per-step work gate is skipped.
    /// </summary>
    private readonly IControlloConsumo? _controlloConsumo;
    private readonly IGrantStore? _permessi;
    private readonly IControlloDelLavoro? _cancello;

    // Setato quando il loop COMINCIA un giro vero. Il timer e' ancorato all'ingresso
    // del loop, non al salvataggio del task: il tempo di un'eventuale attesa in coda
    // resta fuori. Concorrente perche' lo stesso TaskRunner puo' servire piu' giri insieme.
    private readonly ConcurrentDictionary<string, DateTimeOffset> _inizioDelGiro = new(StringComparer.Ordinal);

    /// <summary>
    /// The authorization policy is not kept as a field; it reaches only the tool executor, which is
    /// built with the same store and clock as the runner.
    /// </summary>
    public TaskRunner(
        ZalvoroStore store,
        IToolRegistry tools,
        IModelProvider provider,
        IAuthorizationPolicy policy,
        BudgetAccountant accountant,
        IMemoryStore memory,
        IDocumentStore documents,
        RunnerOptions options,
        IClock clock,
        IControlloConsumo? controlloConsumo = null,
        IGrantStore? permessi = null,
        IControlloDelLavoro? cancello = null)
    {
        _controlloConsumo = controlloConsumo;
        _permessi = permessi;
        _cancello = cancello;
        Esecutore = new EsecutoreStrumenti(store, tools, policy, clock);
        _store = store;
        _tools = tools;
        _provider = provider;
        _accountant = accountant;
        _memory = memory;
        _documents = documents;
        _options = options;
        _clock = clock;
    }

    /// <summary>
    /// Lo stesso percorso degli strumenti che il modello guida, usato dal runner
    /// e disponibile anche al programma.
    /// </summary>
    public EsecutoreStrumenti Esecutore { get; }

    /// <param name="ct">Annullamento. Fermarsi alla fine del passo corrente, mai a metà di una scrittura.</param>
    public async Task<RunOutcome> RunAsync(string taskId, CancellationToken ct = default)
    {
        // An unknown task or project throws before anything is written, so no status change or
        // event is recorded for it.
        var task = _store.GetTask(taskId) ?? throw new InvalidOperationException("Attività sconosciuta: " + taskId);
        var project = _store.GetProject(task.ProjectId)
            ?? throw new InvalidOperationException("Progetto sconosciuto: " + task.ProjectId);

        // A finished task returns at once with zero steps, before the timer anchor is set, so no
        // stop event or worked time is logged for it.
        if (task.Status is AgentTaskStatus.Completed or AgentTaskStatus.Cancelled)
            return new RunOutcome(task.Status, task.Stop, "attività già conclusa", 0);

        // L'ANCORA DEL TIMER: il giro comincia quando il loop ha iniziato a GIRARE, non quando
        // il task e' stato accodato. Messa in _inizioDelGiro PRIMA di Recover, perche' Recover
        // puo' gia' fermare il giro (e fermarlo detrae il giro in corso).
        _inizioDelGiro[task.TaskId] = _clock.Now;

        (task, var preFermo) = Recover(task);
        // A stop from Recover has already saved the status and logged the stop, which also
        // consumed the timer anchor.
        if (preFermo is not null) return preFermo;
        // Il tempo gia' speso nei giri precedenti, riletto dal registro, conta nel budget di durata.
        var startedAt = _clock.Now - TempoDiLavoro.GiaSpeso(_store.Events(task.TaskId));
        // All counters are local, so a resumed run starts each of them at zero.
        int consecutiveFailures = 0, stepsWithoutProgress = 0, steps = 0, strumentiUsati = 0,
            continuazioni = 0;                                            // vedi il punto in cui incrementa
        // Ogni esito registrato nel giro: la ripetizione dello stesso va riconosciuta.
        // Vedi il punto in cui e' letto.
        var esitiVisti = new HashSet<string>(StringComparer.Ordinal);
        // Running is saved with an empty detail, clearing the detail text of the previous stop.
        task = SetStatus(task, AgentTaskStatus.Running, StopReason.None, "");

        while (true)
        {
            // The checks at the top of each step run in a fixed order: cancellation, work gate,
            // consumption, budget, then the failure and no-progress limits. The first one that
            // fails decides the stop reason.
            if (ct.IsCancellationRequested)
                return Stop(task, AgentTaskStatus.Paused, StopReason.Cancelled,
                    "interrotta prima di un nuovo passo. Lo stato è conservato: la ripresa continua da qui.", steps);

            // Il cancello e' il primo, e torna A OGNI PASSO: il fermo puo' arrivare
            // dopo che il giro e' gia' cominciato.
            var fermoDelLavoro = _cancello?.Rifiuto(task.ProjectId);
            if (fermoDelLavoro is not null)
                return Stop(task, AgentTaskStatus.Paused, StopReason.Cancelled,
                    fermoDelLavoro + " Fermata prima di un nuovo passo: lo stato è conservato, e la "
                    + "ripresa continua da qui quando l'agente può di nuovo lavorare.", steps);

            // Prima di proseguire: il controllo del consumo decide se si puo' continuare a spendere.
            if (_controlloConsumo is not null)
            {
                var (puo, motivoC) = _controlloConsumo.PuoProcedere();
                if (!puo) return Stop(task, AgentTaskStatus.Paused, StopReason.CreditiInsufficienti, motivoC + " Lo stato è conservato: la ripresa continua da qui senza ripetere il lavoro già fatto.", steps);
            }

            var check = _accountant.Check(task, startedAt, _clock.Now);
            if (!check.CanProceed)
                return Stop(task, AgentTaskStatus.Paused, check.Reason, check.Detail + ". Lo stato è conservato: la ripresa continua da qui senza ripetere il lavoro già fatto.", steps);
            // A limit of 3 stops the task at the start of the step after the third consecutive
            // tool failure.
            if (consecutiveFailures >= task.Limits.MaxConsecutiveToolFailures)
                return Stop(task, AgentTaskStatus.Paused, StopReason.ConsecutiveToolFailures, $"{consecutiveFailures} fallimenti consecutivi degli strumenti: serve una decisione, non un altro tentativo", steps);
            // With a limit of 3, three steps whose successful tool results were all seen before
            // stop the task here on the fourth pass.
            if (stepsWithoutProgress >= task.Limits.MaxStepsWithoutProgress)
                return Stop(task, AgentTaskStatus.Paused, StopReason.NoProgress, $"{stepsWithoutProgress} passi senza progresso osservabile", steps);

            // Contesto ricostruito dal disco AD OGNI PASSO: mai dall'oggetto C#.
            var events = _store.EventsForConversation(task.ConversationId);
            // The events include earlier assistant messages and the log of any truncation, so a
            // follow-up call sees the partial text of a reply that was cut off.
            var conversation = ConversationBuilder.Build(events);
            var promptDiBase = SystemPrompt.Build(project, _options.Profilo);
            // Lo stato strutturato (slot + documenti) va DOPO la base, in coda alla
            // conversazione: gli slot non riscrivono l'identita' dell'agente.
            var statoStrutturato = SystemPrompt.Stato(
                _memory.ContextFor(_options.TenantId, _options.UserId, project.ProjectId),
                _documents.ForProject(project.ProjectId),
                _store.OpenQuestions(project.ProjectId));
            if (!string.IsNullOrWhiteSpace(statoStrutturato))
                conversation = [.. conversation, new ModelMessage(ModelRole.User, statoStrutturato)];
            // INTENSITA': quella in vigore ora per questa attivita', letta dal registro
            // degli eventi. Arriva al provider con ogni chiamata.
            var livelloInVigore = Intensities.InVigore(events);
            // The reservation is the estimated input plus the output cap plus the extra output
            // this intensity needs, e.g. 3000 + 1024 + 2048 = 6072 tokens, checked against the
            // task's token limit.
            var supporto = _provider.Supports(livelloInVigore);
            // La prenotazione copre anche l'output in piu' che serve a questa intensita'.
            var prenotazione = _accountant.Prenota(task.TaskId,
                ConversationBuilder.EstimateTokens(promptDiBase, conversation, _tools.Definitions)
                    + _options.MaxOutputTokens + supporto.ExtraOutputTokens,
                null, $"chiamata modello passo {steps + 1}", _clock.Now,
                task.Limits.MaxTokens);
            // A refused reservation stops the task before any request is sent, so nothing is
            // charged.
            if (!prenotazione.Ok)
                return Stop(task, AgentTaskStatus.Paused, StopReason.TokenBudgetExhausted, prenotazione.Motivo, steps);
            var reservationId = prenotazione.Id;

            // The reservation id travels with the request, linking the provider call to the budget
            // entry.
            var request = new ModelRequest(_options.Model, promptDiBase, conversation,
                _tools.Definitions, _options.MaxOutputTokens, livelloInVigore, reservationId);
            ModelResponse response;
            try
            {
                // Non-retryable provider errors reach the handlers below at once; retryable ones
                // only after the retries run out.
                response = await CallWithRetriesAsync(request, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only tells the accountant; unlike the provider-error paths, no
                // BudgetReleased event is appended here.
                _accountant.Release(reservationId, "interruzione", _clock.Now);
                return Stop(task, AgentTaskStatus.Paused, StopReason.Cancelled, "interrotta durante la chiamata al modello. Prenotazione rilasciata, nessun addebito.", steps);
            }
            catch (ModelProviderException mx)
            {
                // La prenotazione va chiusa con qualunque esito; se l'esito e' incerto,
                // il costo resta da riconciliare.
                var motivo = mx.EsitoIncerto ? "esito incerto: " + mx.Message : "errore provider: " + mx.Message;
                // The reservation is released whether or not the outcome is known; the uncertain
                // case differs only in the stop detail, and the call is not repeated.
                _accountant.Release(reservationId, motivo, _clock.Now);
                _store.AppendEvent(task, TaskEventKind.BudgetReleased, _clock.Now,
                    new BudgetReleasedPayload(reservationId, motivo));
                return Stop(task, AgentTaskStatus.Paused, StopReason.ProviderError,
                    mx.EsitoIncerto
                        ? $"{mx.Message}. La richiesta era partita e non si sa se il fornitore l'abbia "
                          + $"elaborata: la prenotazione {reservationId} e' rilasciata ma il costo resta DA "
                          + "RICONCILIARE, e la chiamata non viene ripetuta da sola."
                        : mx.Message + ". Nessun addebito per questa chiamata; la ripresa non la riaddebita.", steps);
            }
            catch (Exception ex)
            {
                // Any other exception is handled like a provider error: release, log the release,
                // stop.
                _accountant.Release(reservationId, "anomalia provider: " + ex.GetType().Name + ": " + ex.Message, _clock.Now);
                _store.AppendEvent(task, TaskEventKind.BudgetReleased, _clock.Now,
                    new BudgetReleasedPayload(reservationId, "anomalia provider: " + ex.GetType().Name + ": " + ex.Message));
                return Stop(task, AgentTaskStatus.Paused, StopReason.ProviderError,
                    ex.GetType().Name + ": " + ex.Message + ". Nessun addebito per questa chiamata.", steps);
            }
            // Usage is charged from the tokens the provider reports, not from the estimate used to
            // reserve.
            var accepted = _accountant.Settle(reservationId, task.TaskId, _provider.Name, _options.Model,
                response.Usage.InputTokens, response.Usage.OutputTokens, _clock.Now);
            // When Settle returns false, a release event is logged instead of a second settlement,
            // so the log never shows two charges for one reservation.
            _store.AppendEvent(task, accepted ? TaskEventKind.BudgetSettled : TaskEventKind.BudgetReleased, _clock.Now,
                accepted ? (object)new BudgetSettledPayload(reservationId, response.Usage.InputTokens,
                    response.Usage.OutputTokens)
                         : new BudgetReleasedPayload(reservationId, "liquidazione già registrata: nessun doppio addebito"));
            // Steps count only model calls that returned a response; a failed or cancelled call
            // does not count.
            steps++;

            // The reply is stored before it is classified, so even refused or cut-off text stays
            // in the conversation rebuilt on the next step.
            _store.AppendEvent(task, TaskEventKind.AssistantMessage, _clock.Now,
                new AssistantMessagePayload(response.Text ?? "", _provider.Name, _options.Model,
                    livelloInVigore, response.ReasoningJson));

            // Il motivo di chiusura dichiarato dal fornitore, classificato in un solo punto.
            var esito = Risposte.Classifica(response.StopReason);

            // A refusal stops the task; the detail quotes at most 400 characters of the reply,
            // flattened to one line by Primo.
            if (esito == EsitoRisposta.Rifiuto)
                return Stop(task, AgentTaskStatus.Paused, StopReason.RifiutoDelModello,
                    "il modello si e' rifiutato di rispondere" +
                    (string.IsNullOrWhiteSpace(response.Text) ? "" : ": " + Primo(response.Text, 400)) +
                    ". Non e' un guasto e non si ripete da solo: riformula la richiesta.", steps);

            // A cut-off reply does not run its tool calls; it only records how many there were.
            if (esito == EsitoRisposta.Troncata)
            {
                // Una risposta tagliata non e' un risultato: si registra il taglio e si chiede il seguito.
                var andranno = response.ToolCalls.Count;
                // The counter rises on each consecutive cut and is reset only after a complete
                // reply with tool calls.
                continuazioni++;
                _store.AppendEvent(task, TaskEventKind.RispostaTroncata, _clock.Now,
                    new RispostaTroncataPayload(response.StopReason, continuazioni,
                        _options.MaxContinuazioni, (response.Text ?? "").Length, andranno));
                // With MaxContinuazioni at 2, the first two cuts ask for a follow-up and the third
                // stops the task, since 3 > 2.
                if (continuazioni > _options.MaxContinuazioni)
                    return Stop(task, AgentTaskStatus.Paused, StopReason.RispostaTroncata,
                        $"la risposta del modello e' stata tagliata {continuazioni} volte di fila: quello che ha " +
                        "scritto e' incompleto e non lo registro come risultato. Chiedi un lavoro piu' piccolo, " +
                        "oppure alza il tetto dei token della risposta.", steps);
                // Il seguito si chiede solo se il budget lo consente.
                var continuazione = _accountant.Check(task, startedAt, _clock.Now);
                // Continuing skips the failure and progress limits, leaves the no-progress count
                // unchanged, and starts the next step from the top, so the next model call still
                // needs a new reservation.
                if (continuazione.CanProceed) continue;
                return Stop(task, AgentTaskStatus.Paused, StopReason.RispostaTroncata,
                    "la risposta e' stata tagliata e non c'e' budget per chiederne il seguito: " + continuazione.Detail +
                    ". Quello che c'e' e' incompleto.", steps);
            }

            // A reply without tool calls ends the run. Only an unknown stop reason with empty text
            // counts as a provider error; any other reply completes the task.
            if (response.ToolCalls.Count == 0)
            {
                // NESSUN testo, NESSUN strumento, NESSUNA tagliatura: il fornitore ha concluso il turno
                // senza dire nulla e senza fare nulla. Non e' un completamento.
                if (esito == EsitoRisposta.Ignoto && string.IsNullOrWhiteSpace(response.Text))
                    return Stop(task, AgentTaskStatus.Paused, StopReason.ProviderError,
                        "il fornitore ha chiuso il turno senza testo e senza strumenti, con motivo '" +
                        response.StopReason + "'. Non lo registro come completato.", steps);

                // Il messaggio distingue un giro chiuso a sole parole, senza alcuno strumento,
                // da uno che ha lavorato con gli strumenti.
                var w = strumentiUsati == 0 && request.Tools.Count > 0
                    ? "l'agente ha risposto a parole senza usare nessuno strumento, pur avendone "
                      + request.Tools.Count + " a disposizione: se il lavoro chiedeva di toccare file, "
                      + "TIA o il campo, non e' stato fatto"
                    : "l'agente ha concluso senza ulteriori strumenti";
                // An unrecognised stop reason still completes the task, but its raw value is kept
                // in the detail.
                if (esito == EsitoRisposta.Ignoto)
                    w += " (motivo dichiarato dal fornitore: '" + response.StopReason + "')";
                // Completion returns from inside the loop, so continuazioni is not reset on this
                // path.
                return Stop(task, AgentTaskStatus.Completed, StopReason.Completed, w, steps);
            }
            // Qui e' finita una risposta intera: il conteggio dei seguiti riparte da zero.
            continuazioni = 0;

            // These flags cover only the tool calls of this one reply.
            bool madeProgress = false, needsApproval = false;
            string approvalDetail = "";
            // Calls run one after another in the order the model gave them.
            foreach (var call in response.ToolCalls)
            {
                // The counter rises before the cancellation check, so a call that is skipped here
                // still counts as used.
                strumentiUsati++;
                if (ct.IsCancellationRequested)
                    return Stop(task, AgentTaskStatus.Paused, StopReason.Cancelled, "interrotta fra due strumenti. Nessuna chiamata lasciata a metà.", steps);

                // Every call goes through the shared executor, with the same approval checks a
                // program caller gets.
                var r = await Esecutore.EseguiAsync(task, project, call.CallId, call.ToolName, call.ArgumentsJson, _ok => { }, ct);
                switch (r.Esito)
                {
                    // A call needing approval does not stop the remaining calls; if several need
                    // it, only the last reason reaches the stop detail.
                    case EsitoStrumento.ServeAssenso:
                        needsApproval = true; approvalDetail = r.Motivo; break;
                    // An unknown outcome stops at once, leaving the remaining calls of this reply
                    // unrun.
                    case EsitoStrumento.Ignota:
                        return Stop(task, AgentTaskStatus.Paused, StopReason.IndeterminatePhysicalOperation, r.Motivo, steps);
                    // Success resets the failure streak even if the result repeats an earlier one.
                    case EsitoStrumento.Riuscita:
                        consecutiveFailures = 0;
                        // Progress needs a fingerprint not yet seen in this run; repeating the
                        // same tool with the same result adds nothing.
                        if (esitiVisti.Add(Fingerprint.Of(call.ToolName, r.Impronta, r.RisultatoJson)))
                            madeProgress = true;
                        break;
                    // Every outcome not listed above counts as a failure toward the
                    // consecutive-failure limit.
                    default:
                        consecutiveFailures++;
                        break;
                }
            }
            // The approval stop comes after all calls of the reply have run, so successful calls
            // in the same reply are already recorded.
            if (needsApproval)
                return Stop(task, AgentTaskStatus.WaitingUser, StopReason.AuthorizationPending, "serve l'assenso esplicito per: " + approvalDetail, steps);

            // One new result resets the count to zero; a step with none adds one.
            stepsWithoutProgress = madeProgress ? 0 : stepsWithoutProgress + 1;
        }
    }

    /// <remarks>
    /// Riprova solo gli errori del fornitore marcati Retryable, con attese in crescita
    /// fra un tentativo e l'altro.
    /// </remarks>
    private async Task<ModelResponse> CallWithRetriesAsync(ModelRequest request, CancellationToken ct)
    {
        // Only retryable errors are kept; any other exception leaves the method at once.
        ModelProviderException? last = null;
        // The loop makes MaxProviderRetries + 1 attempts: with 2 retries, up to three calls.
        for (int attempt = 0; attempt <= _options.MaxProviderRetries; attempt++)
        {
            // The token also cancels the delay, so cancellation during a wait surfaces as
            // OperationCanceledException in RunAsync.
            try { return await _provider.CompleteAsync(request, ct); }
            catch (ModelProviderException ex) when (ex.Retryable)
            {
                last = ex;
                // The wait grows linearly, 200 ms then 400 ms with 2 retries, and there is no wait
                // after the last attempt.
                if (attempt < _options.MaxProviderRetries)
                    await Task.Delay(TimeSpan.FromMilliseconds(200L * (attempt + 1)), ct);
            }
        }
        // The fallback exception is used only when no attempt ran, which needs a negative retry
        // count.
        throw last ?? new ModelProviderException(_provider.Name, "errore non descritto", false, false);
    }

    /// <summary>
    /// Recupero all'avvio di una ripresa: le prenotazioni orfane vengono rilasciate e
    /// le chiamate rimaste a metà diventano interruzioni a esito ignoto — mai un
    /// riaddebito, mai una chiamata ripetuta da sola. Le richieste di autorizzazione
    /// non più attuali vengono chiuse.
    /// </summary>
    private (AgentTask, RunOutcome?) Recover(AgentTask task)
    {
        // Orphaned reservations are released even on a first run, before the event log is read.
        int released = _accountant.ReleaseOrphans(task.TaskId, _clock.Now);
        // A log holding only what is written before a first run (creation, user message, chosen
        // intensity) is a fresh task: nothing is logged and no cleanup runs.
        if (_store.Events(task.TaskId).All(e => e.Kind is TaskEventKind.TaskCreated
                or TaskEventKind.UserMessage or TaskEventKind.IntensitySelected))
            return (task, null);
        // The cleanup result gives the interrupted calls, the number of stale approval requests
        // closed, and an optional blocking reason.
        var igiene = IgieneDiRipresa.Applica(_store, _permessi, _clock, task, true, false);
        var dettaglio =
            $"Prenotazioni di budget orfane rilasciate: {released} (nessun riaddebito). " +
            $"Chiamate interrotte marcate a esito ignoto: {igiene.Interrotte.Count}. " +
            $"Richieste di autorizzazione non più attuali chiuse: {igiene.Superate}.";
        // The resumed event also opens a new time window for TempoDiLavoro.
        _store.AppendEvent(task, TaskEventKind.TaskResumed, _clock.Now, new TaskResumedPayload(dettaglio));
        // A blocking reason ends the run before the loop starts, waiting for approval and
        // reporting zero steps.
        var conSbarramenti = igiene.Fermo;
        // L'attività restituita si rilegge dal disco, per non riscrivere mai stato stantio.
        if (conSbarramenti is not null)
            return (_store.GetTask(task.TaskId)!, Stop(task, AgentTaskStatus.WaitingUser,
                StopReason.AuthorizationPending, conSbarramenti, 0));
        return (_store.GetTask(task.TaskId)!, null);
    }

    /// <summary>
    /// Every status change is written to the store before the new record is returned, and callers
    /// carry on with the returned copy.
    /// </summary>
    private AgentTask SetStatus(AgentTask task, AgentTaskStatus status, StopReason reason, string detail)
    {
        var updated = task with { Status = status, Stop = reason, StopDetail = detail, UpdatedAt = _clock.Now };
        _store.SaveTaskState(updated);
        return updated;
    }

    /// <summary>La testa di un testo, su una sola riga, tagliata a una lunghezza massima.</summary>
    private static string Primo(string testo, int quanti)
    {
        // Trim runs first and line endings become spaces before the length is measured: Primo("
        // ciao\nmondo ", 4) gives "ciao…".
        var t = testo.Trim().ReplaceLineEndings(" ");
        return t.Length <= quanti ? t : t[..quanti] + "…";
    }

    /// <summary>
    /// Chiude il giro: salva lo stato dell'attività, poi accoda l'evento di fermata
    /// con il tempo lavorato in questo giro.
    /// </summary>
    private RunOutcome Stop(AgentTask task, AgentTaskStatus status, StopReason reason, string detail, int steps)
    {
        // The status is saved before the stop event is appended.
        var updated = SetStatus(task, status, reason, detail);
        var finito = _clock.Now;
        // Il tempo lavorato si misura dall'ancora messa all'ingresso del loop,
        // qualunque sia il motivo della fermata.
        TimeSpan lavorato;
        // TryRemove clears the anchor, so a second Stop for the same run records zero; a missing
        // anchor or a clock that went backwards also gives zero.
        lavorato = _inizioDelGiro.TryRemove(task.TaskId, out var inizioDelGiro) && finito > inizioDelGiro
            ? finito - inizioDelGiro
            : TimeSpan.Zero;
        // The worked time is stored on the stop event, and TempoDiLavoro sums it on a later run.
        _store.AppendEvent(updated, TaskEventKind.TaskStopped, finito,
            new TaskStoppedPayload(status, reason, detail, lavorato));
        return new RunOutcome(status, reason, detail, steps);
    }
}

/// <summary>
/// Il tempo che un'attività ha GIA' speso, ricostruito dal suo registro: per ogni
/// fermata il tempo lavorato che vi e' scritto, oppure, se manca, la finestra fra
/// la ripresa e la fermata. Solo registro: nessuna rete, nessun orologio, nessuno stato.
/// </summary>
public static class TempoDiLavoro
{
    /// <summary>
    /// Events are read in order and each stop closes a window. A run that logged its worked time
    /// adds that value. A resume followed by other events and then another resume adds the gap up
    /// to the last event: resumed at 10:00, last event at 10:05, resumed again at 11:00 adds 5
    /// minutes.
    /// </summary>
    public static TimeSpan GiaSpeso(IReadOnlyList<TaskEvent> eventi)
    {
        var so = TimeSpan.Zero;
        // ripreso marks the start of an open window; fermo tracks the latest event seen inside it.
        DateTimeOffset? ripreso = null, fermo = null;
        foreach (var ev in eventi)
        {
            switch (ev.Kind)
            {
                case TaskEventKind.TaskResumed:
                    // A resume closes the previous window only if no stop was logged for it.
                    if (ripreso is { } inizio && fermo is { } tardi && tardi > inizio)
                        so += tardi - inizio;
                    ripreso = ev.At; fermo = ev.At;
                    break;
                // A stop is read as a TaskStoppedPayload; if that throws a JSON or
                // invalid-operation error, or Lavorato is null, the time falls back to the span
                // from the last resume.
                case TaskEventKind.TaskStopped:
                    TimeSpan? gia = null;
                    try { gia = ev.Payload<TaskStoppedPayload>().Lavorato; }
                    catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { /* giornale storico: resta finestra-based */ }
                    // A zero or negative logged time adds nothing and does not fall back to the
                    // window.
                    if (gia is { } g)
                    {
                        if (g > TimeSpan.Zero) so += g;
                    }
                    else if (ripreso is { } dalla && ev.At > dalla) so += ev.At - dalla;
                    // Clearing both markers means events after a stop count toward no window until
                    // the next resume.
                    ripreso = null; fermo = null;
                    break;
                default:
                    // Events outside an open window are ignored.
                    if (ripreso is not null) fermo = ev.At;
                    break;
            }
        }
        // A window still open at the end of the log adds nothing.
        return so;
    }
}
