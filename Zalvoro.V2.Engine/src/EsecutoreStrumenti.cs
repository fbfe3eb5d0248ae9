/*
 * Runs one tool call requested by the assistant through a fixed pipeline and turns every outcome
 * into a RisultatoEsecuzione instead of an exception. EseguiAsync resolves the tool and parses its
 * JSON arguments. It then computes a target fingerprint, records the request and blocks a repeat
 * of a write that is still open. Next it asks the policy, consumes the permit and executes the
 * tool, and finally it records the completion, the artifacts and any open question. The store is
 * shared state: its call rows carry a status that the repeat check reads back, and its per-task
 * event list is what Negata scans for earlier denials. Every write to the store is stamped with
 * the injected clock.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>
/// L'unico posto del programma autorizzato a mettere mano a qualcosa di esterno al foglio di
/// lavoro: per questo è l'unico che chiama <see cref="IToolHandler.ExecuteAsync"/>. Il ciclo,
/// il modello e i profili delegati ricevono una richiesta e tornano con un <see cref="RisultatoEsecuzione"/>.
///
/// La sequenza, in quest'ordine e senza vie d'uscita:
/// 1. la chiamata viene iscritta nel registro del lavoro, con la sua classe e il suo argomento,
///    <b>prima</b> di qualsiasi cosa e anche se le mancasse uno strumento;
/// 2. si calcola l'impronta di ciò che si vuole fare e si scrive un <see cref="TaskEventKind.ToolCallRequested"/>;
/// 3. la politica decide con <see cref="IAuthorizationPolicy.Evaluate"/>: se chiede approvazione
///    l'attività resta <c>WaitingForApproval</c> e lo strumento non viene eseguito
///    — una chiamata di strumento non approvata non esiste;
/// 4. solo <b>adesso</b> si consuma il permesso e si parte.
///
/// Se il gestore non esiste: chiamata iscritta lo stesso, esito <c>Sconosciuto</c>; se il suo
/// argomento non è JSON: chiamata iscritta lo stesso, esito <c>ArgomentiNonValidi</c>.
/// <see cref="OperationCanceledException"/> non si confonde con 'fallita': l'esito è
/// <b>ignoto</b>, e il ciclo non lo rimanda da capo.
/// </summary>
public sealed class EsecutoreStrumenti
{
    /// <summary>
    /// Holds both the per-task call rows and the event log. Every return path marks the call row
    /// Failed or Completed, with two exceptions: approval-required leaves the row as requested, and
    /// cancellation leaves it Started.
    /// </summary>
    private readonly ZalvoroStore _store;
    private readonly IToolRegistry _strumenti;
    private readonly IAuthorizationPolicy _policy;
    private readonly IClock _clock;

    public EsecutoreStrumenti(ZalvoroStore store, IToolRegistry strumenti, IAuthorizationPolicy policy, IClock clock)
    {
        _store = store;
        _strumenti = strumenti;
        _policy = policy;
        _clock = clock;
    }

    /// <summary>Il registro strumenti: quello che il modello dichiara funzione per funzione.</summary>
    public IToolRegistry Strumenti => _strumenti;

    /// <summary>
    /// callId keys the call row and all events of this call. The repeat check treats any other id
    /// that has the same tool and fingerprint as a separate, earlier attempt.
    /// </summary>
    public async Task<RisultatoEsecuzione> EseguiAsync(AgentTask attivita, Project progetto, string callId, string nomeStrumento, string argomentiJson, Action<string>? registra, CancellationToken ct)
    {
        // A null callback becomes a no-op, so the tool context always receives a usable delegate.
        registra ??= _ => { };

        // 1. prima tutto: la chiamata nel registro, così 'è partita, poi è caduto' non è possibile.
        if (!_strumenti.TryGet(nomeStrumento, out var strumento))
        {
            // The registered names go into the failure reason, so the model sees which names it
            // can use on its next request.
            var disponibili = string.Join(", ", _strumenti.Definitions.Select(d => d.Name));
            // With no tool there is no definition to read an effect class from, so the request is
            // recorded as ReadOnly with an empty fingerprint. The call is still logged before it
            // is marked failed.
            _store.RecordCallRequested(callId, attivita.TaskId, attivita.ProjectId, nomeStrumento, EffectClass.ReadOnlyAnalysis, argomentiJson, "", _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallRequested, _clock.Now,
                new ToolCallRequestedPayload(callId, nomeStrumento, EffectClass.ReadOnlyAnalysis, argomentiJson, ""));
            var motivo = $"strumento '{nomeStrumento}' non disponibile. Strumenti disponibili: {disponibili}";
            _store.MarkCallFailed(callId, "strumento sconosciuto", _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallFailed, _clock.Now,
                new ToolCallFailedPayload(callId, nomeStrumento, motivo));
            return Esito(EsitoStrumento.Sconosciuto, callId, nomeStrumento, EffectClass.ReadOnlyAnalysis, "", motivo);
        }

        var classe = strumento.Definition.Effect;

        JsonElement argomenti;
        try
        {
            // Blank or whitespace-only arguments count as an empty object, so a call that omits
            // the body still parses. Clone gives an element that is independent of the parsed
            // document; the fingerprint, the attribute lookup and the tool itself all use that
            // element later.
            argomenti = JsonDocument.Parse(string.IsNullOrWhiteSpace(argomentiJson) ? "{}" : argomentiJson).RootElement.Clone();
        }
        catch (JsonException e)
        {
            // The effect class is known here, so it is recorded. The fingerprint stays empty
            // because no target can be derived from arguments that cannot be parsed.
            _store.RecordCallRequested(callId, attivita.TaskId, attivita.ProjectId, nomeStrumento, classe, argomentiJson, "", _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallRequested, _clock.Now,
                new ToolCallRequestedPayload(callId, nomeStrumento, classe, argomentiJson, ""));
            _store.MarkCallFailed(callId, e.Message, _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallFailed, _clock.Now,
                new ToolCallFailedPayload(callId, nomeStrumento, $"argomenti non in JSON valido: {e.Message}"));
            return Esito(EsitoStrumento.ArgomentiNonValidi, callId, nomeStrumento, classe, "", $"argomenti non in JSON valido: {e.Message}");
        }

        string impronta;
        try
        {
            // The fingerprint combines the tool name with the tool's own description of its
            // target. If the tool throws, the fingerprint is empty. The repeat check below is then
            // skipped and Negata returns null, so identical operations are no longer recognised as
            // the same.
            impronta = Fingerprint.ForTool(nomeStrumento, strumento.TargetFingerprint(progetto, argomenti));
        }
        catch (Exception)
        {
            // Impronta non calcolabile: si prosegue con impronta vuota.
            impronta = "";
        }

        // The request is recorded before the repeat check and the policy. As a result, blocked,
        // denied and approval-pending calls all leave a requested row that carries their
        // fingerprint.
        _store.RecordCallRequested(callId, attivita.TaskId, attivita.ProjectId, nomeStrumento, classe, argomentiJson, impronta, _clock.Now);
        _store.AppendEvent(attivita, TaskEventKind.ToolCallRequested, _clock.Now,
            new ToolCallRequestedPayload(callId, nomeStrumento, classe, argomentiJson, impronta));

        IReadOnlyDictionary<string, string> attributi;
        try
        {
            // These are extra facts about the target, handed to the policy in the request. If the
            // tool throws, the policy receives an empty set and the call is not aborted.
            attributi = strumento.AttributiBersaglio(progetto, argomenti);
        }
        catch (Exception)
        {
            attributi = new Dictionary<string, string>();
        }

        // F-19: stesso bersaglio già iscritto come 'Started' non ancora concluso → non si riparte
        // da sola. Il rimedio è il protocollo.
        if ((classe == EffectClass.EngineeringWrite || classe == EffectClass.PhysicalOperation) && impronta.Length > 0)
        {
            // Only Write and ControlCommand calls with a non-empty fingerprint reach this check.
            // It looks for another call of the same task, with the same tool and fingerprint,
            // whose status is still Started. The current row is excluded by id because it has just
            // been recorded. Example: a write cancelled mid-run keeps status Started, so a retry
            // with a new id and the same target is refused here, before the policy is consulted.
            var gia = _store.Calls(attivita.TaskId).FirstOrDefault(c =>
                c.CallId != callId && c.Status == "Started" && c.ToolName == nomeStrumento && c.Fingerprint == impronta);
            if (gia is not null)
            {
                var motivo =
                    $"questa stessa operazione ('{nomeStrumento}', impronta {impronta}) è già stata avviata " +
                    $"(chiamata {gia.CallId}) e il suo esito non è ancora noto: non viene ripetuta da sola. " +
                    $"Fermati e dillo a chi lavora: va verificato che cosa ha fatto la prima, e il lavoro lo riprende una persona.";
                _store.MarkCallFailed(callId, motivo, _clock.Now);
                _store.AppendEvent(attivita, TaskEventKind.ToolCallFailed, _clock.Now,
                    new ToolCallFailedPayload(callId, nomeStrumento, motivo));
                return Esito(EsitoStrumento.Negata, callId, nomeStrumento, classe, impronta, motivo);
            }
        }

        // 2. la politica — si consulta per forza.
        var richiesta = new AuthorizationRequest(progetto, attivita.TaskId, callId, nomeStrumento, classe, argomentiJson, impronta, attributi);
        // Only this decision chooses the branch below. The permit is taken later, by
        // ConsumeForExecution, so the RequiresApproval and Deny branches consume nothing.
        var decisione = _policy.Evaluate(richiesta, _clock.Now);

        // Approval-required is not a failure. Only the authorization-required event is written,
        // and the call row is neither marked failed nor started.
        if (decisione.Outcome == AuthorizationOutcome.RequiresUserApproval)
        {
            _store.AppendEvent(attivita, TaskEventKind.AuthorizationRequired, _clock.Now,
                new AuthorizationPayload(callId, nomeStrumento, classe, impronta, decisione.Reason, null, null));
            // F-21: se la stessa operazione risulta già negata, lo si dice nel motivo.
            var negata = Negata(attivita.TaskId, impronta);
            // Negata finds the most recent denial recorded for the same fingerprint in this task.
            // When one exists, its reason is appended, warning the model not to insist.
            var motivo = negata is null
                ? $"{nomeStrumento} ({classe}), impronta {impronta}: {decisione.Reason}"
                : $"{nomeStrumento} ({classe}), impronta {impronta}: {decisione.Reason} " +
                  $"ATTENZIONE: questa stessa operazione è già stata NEGATA («{negata}»). " +
                  $"Non insistere su questa strada: dillo a chi lavora e fermati.";
            return Esito(EsitoStrumento.ServeAssenso, callId, nomeStrumento, classe, impronta, motivo);
        }

        if (decisione.Outcome == AuthorizationOutcome.Denied)
        {
            // This denied event carries the fingerprint, and it is the event that Negata finds
            // when a later approval request targets the same operation.
            _store.AppendEvent(attivita, TaskEventKind.AuthorizationDenied, _clock.Now,
                new AuthorizationPayload(callId, nomeStrumento, classe, impronta, decisione.Reason, null, null));
            _store.MarkCallFailed(callId, decisione.Reason, _clock.Now);
            return Esito(EsitoStrumento.Negata, callId, nomeStrumento, classe, impronta, decisione.Reason);
        }

        // 3. soltanto a questo punto il permesso si consuma, e soltanto ora parte la chiamata.
        string permesso;
        try
        {
            // Consumption can still fail after a positive evaluation. That failure is reported as
            // a denial, using the same event kind that Negata reads.
            permesso = _policy.ConsumeForExecution(richiesta, _clock.Now);
        }
        catch (PolicyViolationException e)
        {
            _store.AppendEvent(attivita, TaskEventKind.AuthorizationDenied, _clock.Now,
                new AuthorizationPayload(callId, nomeStrumento, classe, impronta, e.Message, null, null));
            _store.MarkCallFailed(callId, e.Message, _clock.Now);
            return Esito(EsitoStrumento.Negata, callId, nomeStrumento, classe, impronta, e.Message);
        }

        // Started, together with the permit, is written before the tool runs. If the run is
        // cancelled, the row stays Started and the repeat check keeps blocking the same target.
        _store.MarkCallStarted(callId, permesso, _clock.Now);
        _store.AppendEvent(attivita, TaskEventKind.ToolCallStarted, _clock.Now,
            new ToolCallStartedPayload(callId, nomeStrumento, classe, permesso));

        // 4. lo strumento.
        ToolResult risultato;
        try
        {
            var corpo = new ToolExecutionContext(progetto, attivita.TaskId, callId, registra);
            risultato = await strumento.ExecuteAsync(corpo, argomenti, ct).ConfigureAwait(true);
        }
        catch (PolicyViolationException e)
        {
            // Rifiuto della policy dentro lo strumento: registrato come fallito.
            _store.MarkCallFailed(callId, e.Message, _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallFailed, _clock.Now,
                new ToolCallFailedPayload(callId, nomeStrumento, $"rifiutato dalla policy: {e.Message}"));
            // The permit is returned in the result because it has already been consumed.
            return Esito(EsitoStrumento.Fallita, callId, nomeStrumento, classe, impronta, $"rifiutato dalla policy: {e.Message}", permesso);
        }
        catch (OperationCanceledException)
        {
            // Annullamento a metà: non è "fallita", l'esito non è noto.
            return Esito(EsitoStrumento.Ignota, callId, nomeStrumento, classe, impronta,
                $"interrotta durante '{nomeStrumento}' ({classe}): esito non noto, nessun reinvio automatico", permesso);
        }
        catch (Exception e)
        {
            // Any other exception is a known failure. OperationCanceledException is caught by the
            // earlier clause, so a cancellation never reaches this one and is never marked failed.
            _store.MarkCallFailed(callId, e.Message, _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallFailed, _clock.Now,
                new ToolCallFailedPayload(callId, nomeStrumento, e.Message));
            return Esito(EsitoStrumento.Fallita, callId, nomeStrumento, classe, impronta, e.Message, permesso);
        }

        if (!risultato.Ok)
        {
            // A tool that reports failure without an error text still gets a non-empty reason.
            var motivo = risultato.Error ?? "errore non descritto";
            _store.MarkCallFailed(callId, motivo, _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallFailed, _clock.Now,
                new ToolCallFailedPayload(callId, nomeStrumento, motivo));
            return Esito(EsitoStrumento.Fallita, callId, nomeStrumento, classe, impronta, motivo, permesso);
        }

        // Completed is written before the artifacts and the open question are handled.
        _store.MarkCallCompleted(callId, risultato.ResultJson, _clock.Now);
        _store.AppendEvent(attivita, TaskEventKind.ToolCallCompleted, _clock.Now,
            new ToolCallCompletedPayload(callId, nomeStrumento, risultato.ResultJson, risultato.Provenance));

        // Gli artefatti dichiarati dallo strumento: si salvano, poi si registra l'evento.
        if (risultato.Artifacts is { Count: > 0 })
        {
            foreach (var artefatto in risultato.Artifacts)
            {
                // Each artifact is saved before its event, so every ArtifactProduced event follows
                // a save of that same artifact.
                _store.SaveArtifact(artefatto);
                _store.AppendEvent(attivita, TaskEventKind.ArtifactSaved, _clock.Now, new ArtifactSavedPayload(artefatto));
            }
        }

        if (risultato.OpenQuestion is { } domanda)
        {
            // F-29: la domanda aperta si registra a parte.
            _store.RecordOpenQuestion(attivita.ProjectId, attivita.TaskId, domanda, _clock.Now);
            // The question is first stored under the project and task; the same object then
            // becomes the event payload.
            _store.AppendEvent(attivita, TaskEventKind.OpenQuestionRecorded, _clock.Now, domanda);
        }

        // This is the only path that returns the tool's result JSON and provenance, and its reason
        // is empty.
        return new RisultatoEsecuzione(EsitoStrumento.Riuscita, callId, nomeStrumento, classe, impronta,
            risultato.ResultJson, "", permesso, risultato.Provenance);
    }

    /// <summary>
    /// Il motivo dell'ultimo rifiuto registrato sullo stesso bersaglio, se c'è. Legge tutto il
    /// foglio di lavoro dell'attività, dal più recente al più vecchio.
    /// </summary>
    private string? Negata(string attivitaId, string impronta)
    {
        // With an empty fingerprint, every denial that also had none would match, so no lookup is
        // done.
        if (impronta.Length == 0)
        {
            return null;
        }

        // Events are read newest first, so when the same target has several denials the most
        // recent reason is returned.
        foreach (var e in Enumerable.Reverse(_store.Events(attivitaId)))
        {
            if (e.Kind != TaskEventKind.AuthorizationDenied)
            {
                continue;
            }

            AuthorizationPayload? giudizio;
            try
            {
                // Events are already filtered by kind here, so only a payload that fails to
                // deserialize is skipped.
                giudizio = e.Payload<AuthorizationPayload>();
            }
            catch (JsonException)
            {
                // Un evento terminale corrotto non ferma il lavoro.
                continue;
            }

            // The null-conditional also skips a payload that deserializes to null.
            if (giudizio?.TargetFingerprint == impronta)
            {
                return giudizio.Reason;
            }
        }

        return null;
    }

    /// <summary>
    /// Gives all non-success results one shape: an empty result JSON, null provenance, and a permit
    /// only when one was consumed.
    /// </summary>
    private static RisultatoEsecuzione Esito(EsitoStrumento e, string callId, string strumento, EffectClass classe, string impronta, string motivo, string? permesso = null)
        => new(e, callId, strumento, classe, impronta, "", motivo, permesso, null);
}
