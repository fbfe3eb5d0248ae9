using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Scada;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Ciclo modello → strumenti → risultato → il modello vede il risultato → decide, finché
/// il modello risponde senza chiedere nessun altro strumento.
///
/// Prima di ogni chiamata al modello, vengono verificate: pausa, interruzione, termini dello
/// scopo, tempo massimo, budget massimo di questo giro. Il budget di una chiamata viene
/// prenotato prima e regolato dopo, e sempre una volta sola.
/// </summary>
public sealed class TaskRunner
{
    private readonly ZalvoroStore _store;
    private readonly IToolRegistry _tools;
    private readonly IModelProvider _provider;
    private readonly BudgetAccountant _budget;
    private readonly IMemoryStore _memory;
    private readonly IDocumentStore _documents;
    private readonly RunnerOptions _options;
    private readonly IClock _clock;
    private readonly IControlloConsumo? _consumo;
    private readonly IGrantStore? _grants;
    private readonly IControlloDelLavoro? _cancello;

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
        _store = store;
        _tools = tools;
        _provider = provider;
        _budget = accountant;
        _memory = memory;
        _documents = documents;
        _options = options;
        _clock = clock;
        _consumo = controlloConsumo;
        _grants = permessi;
        _cancello = cancello;
        Esecutore = new EsecutoreStrumenti(store, tools, policy, clock);
    }

    /// <summary>
    /// Strato delle chiamate agli strumenti, esposto per essere riusato fuori dal ciclo
    /// di un'attività.
    /// </summary>
    public EsecutoreStrumenti Esecutore { get; }

    /// <summary>
    /// Esegue o riprende un'attività. La ripresa continua dallo stato registrato, senza
    /// ripetere il lavoro già fatto.
    /// </summary>
    public async Task<RunOutcome> RunAsync(string taskId, CancellationToken ct = default)
    {
        var task = _store.GetTask(taskId) ?? throw new InvalidOperationException($"Attività sconosciuta: {taskId}");
        var project = _store.GetProject(task.ProjectId) ?? throw new InvalidOperationException($"Progetto sconosciuto: {task.ProjectId}");
        if (task.Status is AgentTaskStatus.Completed or AgentTaskStatus.Abandoned)
        {
            return new RunOutcome(task.Status, task.Stop, "attività già conclusa", 0);
        }

        var (ripresa, fermo) = Recover(task);
        if (fermo != null) return fermo;
        task = ripresa;

        var startedAt = _clock.Now;
        var consecutiveFailures = 0;
        var stepsWithoutProgress = 0;
        var steps = 0;
        var strumentiUsati = 0;
        var continuazioni = 0;       // risposte tagliate di fila a questo giro
        var esitiVisti = new HashSet<string>(StringComparer.Ordinal);

        task = SetStatus(task, AgentTaskStatus.Running, StopReason.None, "");

        while (true)
        {
            // --- arresto deterministico prima di una nuova chiamata -------------
            if (ct.IsCancellationRequested)
                return Stop(task, AgentTaskStatus.Adjourned, StopReason.Cancelled,
                    "interrotta prima di un nuovo passo. Lo stato è conservato: la ripresa continua da qui.", steps);

            // Il cancello del lavoro si controlla a ogni passo per accorgersi subito della
            // pausa altrui e della fine del lavoro.
            if (_cancello?.Rifiuto(task.ProjectId) is { } cancellato)
                return Stop(task, AgentTaskStatus.Adjourned, StopReason.Cancelled,
                    cancellato + " Fermata prima di un nuovo passo: lo stato è conservato, e la ripresa " +
                    "continua da qui quando l'agente può di nuovo lavorare.", steps);

            // Il consumo ribadito a ogni passo: un blocco che arriva in mezzo a questa
            // attività si sente da qui.
            if (_consumo is { } chiavi)
            {
                var (puo, perche) = chiavi.PuoProcedere();
                if (!puo)
                    return Stop(task, AgentTaskStatus.Adjourned, StopReason.ConsumptionDeferred,
                        perche + " Lo stato è conservato: la ripresa continua da qui senza ripetere il lavoro " +
                        "già fatto.", steps);
            }

            var budgetCheck = _budget.Check(task, startedAt, _clock.Now);
            if (!budgetCheck.CanProceed)
                return Stop(task, AgentTaskStatus.Adjourned, budgetCheck.Reason,
                    budgetCheck.Detail + ". Lo stato è conservato: la ripresa continua da qui senza ripetere il lavoro già fatto.", steps);

            if (consecutiveFailures >= task.Limits.MaxConsecutiveToolFailures)
                return Stop(task, AgentTaskStatus.Adjourned, StopReason.ToolFailures,
                    $"{consecutiveFailures} fallimenti consecutivi degli strumenti: serve una decisione, non un altro tentativo", steps);

            if (stepsWithoutProgress >= task.Limits.MaxStepsWithoutProgress)
                return Stop(task, AgentTaskStatus.Adjourned, StopReason.NoProgress,
                    $"{stepsWithoutProgress} passi senza progresso osservabile", steps);

            // --- contesto + richiesta --------------------------------------------
            var events = _store.EventsForConversation(task.ConversationId);
            var messages = ConversationBuilder.Build(events);
            var systemPrompt = SystemPrompt.Build(project, _options.Profilo);
            var stato = SystemPrompt.Stato(_memory.ContextFor(_options.TenantId, _options.UserId, project.ProjectId),
                                           _documents.ForProject(project.ProjectId),
                                           _store.OpenQuestions(project.ProjectId));
            if (!string.IsNullOrWhiteSpace(stato))
            {
                messages = [.. messages, new ModelMessage(ModelRole.User, stato)];
            }

            // L'intensità di questo passo è quella in vigore in questo momento: chi cambia idea
            // va servito anche a metà del lavoro.
            var intensity = Intensities.InVigore(events);
            var supported = _provider.Supports(intensity);
            var estimatedInput = ConversationBuilder.EstimateTokens(systemPrompt, messages, _tools.Definitions)
                                 + _options.MaxOutputTokens + supported.ExtraOutputTokens;
            var reservation = _budget.Prenota(task.TaskId, estimatedInput, null,
                $"chiamata modello passo {steps + 1}", _clock.Now, task.Limits.MaxTokens);
            if (!reservation.Ok)
                return Stop(task, AgentTaskStatus.Adjourned, StopReason.BudgetExhausted, reservation.Motivo, steps);
            var reservationId = reservation.Id!;

            ModelResponse response;
            var request = new ModelRequest(_options.Model, systemPrompt, messages, _tools.Definitions, _options.MaxOutputTokens, intensity, reservationId);
            try
            {
                response = await CallWithRetriesAsync(request, ct);
            }
            catch (OperationCanceledException)
            {
                _budget.Release(reservationId, "interruzione", _clock.Now);
                return Stop(task, AgentTaskStatus.Adjourned, StopReason.Cancelled,
                    "interrotta durante la chiamata al modello. Prenotazione rilasciata, nessun addebito.", steps);
            }
            catch (ModelProviderException ex)
            {
                var motivo = ex.EsitoIncerto
                    ? $"esito incerto: {ex.Message}"
                    : $"errore provider: {ex.Message}";
                _budget.Release(reservationId, motivo, _clock.Now);
                _store.AppendEvent(task, TaskEventKind.BudgetReleased, _clock.Now,
                    new BudgetReleasedPayload(reservationId, motivo));
                // Un esito incerto non è un guasto secco: il fornitore può aver elaborato la
                // richiesta anche se la risposta non è tornata. Il costo non conosciuto viene
                // segnato per la riconciliazione e la chiamata NON viene ripetuta da sola: un
                // secondo tentativo potrebbe addebitare due volte la stessa risposta.
                return Stop(task, AgentTaskStatus.Adjourned, StopReason.ProviderError,
                    ex.EsitoIncerto
                        ? $"{ex.Message}. La richiesta era partita e non si sa se il fornitore l'abbia " +
                          $"elaborata: la prenotazione {reservationId} e' rilasciata ma il costo resta DA " +
                          $"RICONCILIARE, e la chiamata non viene ripetuta da sola."
                        : $"{ex.Message}. Nessun addebito per questa chiamata; la ripresa non la riaddebita.",
                    steps);
            }
            catch (Exception ex)
            {
                _budget.Release(reservationId, $"anomalia provider: {ex.GetType().Name}: {ex.Message}", _clock.Now);
                _store.AppendEvent(task, TaskEventKind.BudgetReleased, _clock.Now,
                    new BudgetReleasedPayload(reservationId, $"anomalia provider: {ex.GetType().Name}: {ex.Message}"));
                return Stop(task, AgentTaskStatus.Adjourned, StopReason.ProviderError,
                    $"{ex.GetType().Name}: {ex.Message}. Nessun addebito per questa chiamata.", steps);
            }

            // La liquidazione conta una volta sola: se era già registrata, l'evento lo dice
            // senza un doppio addebito.
            var settled = _budget.Settle(reservationId, task.TaskId, _provider.Name, _options.Model,
                response.Usage.InputTokens, response.Usage.OutputTokens, _clock.Now);
            _store.AppendEvent(task,
                settled ? TaskEventKind.BudgetSettled : TaskEventKind.BudgetReleased,
                _clock.Now,
                settled
                    ? new BudgetSettledPayload(reservationId, response.Usage.InputTokens, response.Usage.OutputTokens, null, null)
                    : new BudgetReleasedPayload(reservationId, "liquidazione già registrata: nessun doppio addebito"));

            steps++;
            _store.AppendEvent(task, TaskEventKind.AssistantMessage, _clock.Now,
                new AssistantMessagePayload(response.Text ?? "", _provider.Name, _options.Model, intensity, response.ReasoningJson));

            // --- un'interruzione del modello non è una risposta: non si registra come esito --------
            // Un rifiuto o una risposta tagliata sono stati terminali diversi da "ha concluso da
            // sé": quel che c'è scritto va conservato e mostrato, ma non si dichiara il lavoro fatto.
            var esitoRisposta = Risposte.Classifica(response.StopReason);
            if (esitoRisposta == EsitoRisposta.Rifiutata)
            {
                return Stop(task, AgentTaskStatus.Adjourned, StopReason.Refused,
                    $"il modello si e' rifiutato di rispondere" +
                    (string.IsNullOrWhiteSpace(response.Text) ? "" : $": {Primo(response.Text, 400)}") +
                    ". Non e' un guasto e non si ripete da solo: riformula la richiesta.", steps);
            }

            if (esitoRisposta == EsitoRisposta.Troncata)
            {
                var chiamate = response.ToolCalls.Count;
                continuazioni++;
                _store.AppendEvent(task, TaskEventKind.RispostaTroncata, _clock.Now,
                    new RispostaTroncataPayload(response.StopReason, continuazioni,
                        _options.MaxContinuazioni, (response.Text ?? "").Length, chiamate));

                if (continuazioni > _options.MaxContinuazioni)
                    return Stop(task, AgentTaskStatus.Adjourned, StopReason.IncompleteOutput,
                        $"la risposta del modello e' stata tagliata {continuazioni} volte di fila: quello che ha scritto e' " +
                        "incompleto e non lo registro come risultato. Chiedi un lavoro piu' piccolo, oppure alza il tetto dei token della risposta.",
                        steps);

                var conto = _budget.Check(task, startedAt, _clock.Now);
                if (!conto.CanProceed)
                    return Stop(task, AgentTaskStatus.Adjourned, StopReason.IncompleteOutput,
                        $"la risposta e' stata tagliata e non c'e' budget per chiederne il seguito: {conto.Detail}. Quello che c'e' e' incompleto.",
                        steps);

                // La parte tagliata di una risposta da strumenti non si esegue: i suoi argomenti sono
                // a metà e un'azione a metà è il guasto più difficile da leggere dopo. Il prossimo
                // giro rilegge e decide.
                continue;
            }

            if (response.ToolCalls.Count == 0)
            {
                // Una risposta vuota senza strumenti non è "ha concluso": il fornitore ha chiuso
                // il turno senza dire niente.
                if (esitoRisposta == EsitoRisposta.Completata && string.IsNullOrWhiteSpace(response.Text))
                    return Stop(task, AgentTaskStatus.Adjourned, StopReason.ProviderError,
                        $"il fornitore ha chiuso il turno senza testo e senza strumenti, con motivo '{response.StopReason}'. " +
                        $"Non lo registro come completato.", steps);

                // Una risposta a parole, senza alcuno strumento quando ce n'erano a disposizione,
                // lo dice nel motivo: il lavoro chiesto può non essere stato fatto.
                var motivoVuoto = strumentiUsati == 0 && request.Tools.Count > 0
                    ? $"l'agente ha risposto a parole senza usare nessuno strumento, pur avendone " +
                      $"{request.Tools.Count} a disposizione: se il lavoro chiedeva di toccare file, " +
                      $"TIA o il campo, non e' stato fatto"
                    : "l'agente ha concluso senza ulteriori strumenti";
                if (esitoRisposta == EsitoRisposta.Completata)
                    motivoVuoto += " (motivo dichiarato dal fornitore: '" + response.StopReason + "')";

                return Stop(task, AgentTaskStatus.Completed, StopReason.Completed, motivoVuoto, steps);
            }

            // Una risposta che chiede strumenti chiude la serie delle risposte tagliate.
            continuazioni = 0;

            // --- strumenti -------------------------------------------------------
            var madeProgress = false;
            var needsApproval = false;
            var approvalDetail = "";
            foreach (var call in response.ToolCalls)
            {
                strumentiUsati++;
                if (ct.IsCancellationRequested)
                {
                    // L'interruzione termina i passi fra due strumenti: nessuna chiamata resta a metà.
                    return Stop(task, AgentTaskStatus.Adjourned, StopReason.Cancelled,
                        "interrotta fra due strumenti. Nessuna chiamata lasciata a metà.", steps);
                }

                // Un assenso mancante è una vera fermata dell'attività, non un fallimento
                // anonimo da "continua": il motivo deve arrivare a chi ha dato il comando.
                void LogProgress(string linea) { /* il progresso arriva come passo, non come log intermedio */ }
                var risultato = await Esecutore.EseguiAsync(task, project, call.CallId, call.ToolName, call.ArgumentsJson, LogProgress, ct);
                switch (risultato.Esito)
                {
                    case EsitoStrumento.ServeAssenso:
                        needsApproval = true;
                        approvalDetail = risultato.Motivo;
                        break;
                    case EsitoStrumento.Ignota:
                        // Un esito che non si conosce non si ritenta: il motivo resta e l'attività si ferma.
                        return Stop(task, AgentTaskStatus.Adjourned, StopReason.UnknownOutcome, risultato.Motivo, steps);
                    case EsitoStrumento.Riuscita:
                        consecutiveFailures = 0;
                        if (esitiVisti.Add(Fingerprint.Of(call.ToolName, risultato.Impronta, risultato.RisultatoJson)))
                            madeProgress = true;
                        break;
                    default:
                        // Ogni altro esito è un fallimento, restituito al modello.
                        // Ritentare alla cieca è il modo più rapido di sbagliare due volte.
                        consecutiveFailures++;
                        break;
                }
            }

            if (needsApproval)
            {
                return Stop(task, AgentTaskStatus.WaitingApproval, StopReason.NeedsApproval,
                    $"serve l'assenso esplicito per: {approvalDetail}", steps);
            }

            stepsWithoutProgress = madeProgress ? 0 : stepsWithoutProgress + 1;
        }
    }

    private async Task<ModelResponse> CallWithRetriesAsync(ModelRequest request, CancellationToken ct)
    {
        ModelProviderException? last = null;
        for (var attempt = 0; attempt <= _options.MaxProviderRetries; attempt++)
        {
            try
            {
                return await _provider.CompleteAsync(request, ct);
            }
            catch (ModelProviderException ex) when (ex.Retryable)
            {
                last = ex;
                if (attempt < _options.MaxProviderRetries)
                    await Task.Delay(TimeSpan.FromMilliseconds(200 * (attempt + 1)), ct);
            }
        }
        throw last ?? new ModelProviderException(_provider.Name, "errore non descritto");
    }

    /// <summary>
    /// Prima di riprendere: chiude le prenotazioni orfane e, se l'attività ha già una storia,
    /// applica l'igiene di ripresa e la registra.
    /// </summary>
    private (AgentTask Task, RunOutcome? Fermo) Recover(AgentTask task)
    {
        // Le prenotazioni di budget rimaste aperte da un arresto precedente vengono chiuse
        // senza riaddebito.
        var orfane = _budget.ReleaseOrphans(task.TaskId, _clock.Now);
        if (_store.Events(task.TaskId).Count <= 1) return (task, null);
        var igiene = IgieneDiRipresa.Applica(_store, _grants, _clock, task);

        // La ripresa resta nella storia dell'attività, con quello che ha sistemato.
        var sintesi = $"Prenotazioni di budget orfane rilasciate: {orfane} (nessun riaddebito). " +
                      $"Chiamate interrotte marcate a esito ignoto: {igiene.Interrotte.Count}. " +
                      $"Richieste di autorizzazione non più attuali chiuse: {igiene.Superate}.";
        _store.AppendEvent(task, TaskEventKind.TaskResumed, _clock.Now, new TaskResumedPayload(sintesi));

        // Un esito rimasto aperto non va ripetuto come se niente fosse: l'attività si ferma
        // con il motivo.
        if (igiene.Fermo is { } da)
        {
            var fermo = Stop(task, AgentTaskStatus.WaitingApproval, StopReason.UnknownOutcome, da, 0);
            return (_store.GetTask(task.TaskId)!, fermo);
        }

        return (_store.GetTask(task.TaskId)!, null);
    }

    private AgentTask SetStatus(AgentTask task, AgentTaskStatus status, StopReason reason, string detail)
    {
        var aggiornata = task with
        {
            Status = status,
            Stop = reason,
            StopDetail = detail,
            UpdatedAt = _clock.Now,
        };
        _store.SaveTaskState(aggiornata);
        return aggiornata;
    }

    /// <summary>
    /// I primi caratteri di un testo, su una riga sola.
    /// </summary>
    private static string Primo(string testo, int quanti)
    {
        var pulito = testo.Trim().ReplaceLineEndings(" ");
        return pulito.Length <= quanti ? pulito : pulito[..quanti] + "…";
    }

    private RunOutcome Stop(AgentTask task, AgentTaskStatus status, StopReason reason, string detail, int steps)
    {
        var updated = SetStatus(task, status, reason, detail);
        _store.AppendEvent(updated, TaskEventKind.TaskStopped, _clock.Now,
            new TaskStoppedPayload(status, reason, detail));
        return new RunOutcome(status, reason, detail, steps);
    }
}
