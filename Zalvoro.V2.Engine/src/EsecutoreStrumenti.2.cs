/*
 * Runs one tool call requested by the model through a fixed sequence: find the tool, parse its
 * arguments, compute a target fingerprint, ask the authorization policy, execute, then persist the
 * outcome. Each stage writes to the store in two ways, as updates to the call's record and as an
 * appended task event, and the requested record is always written before any failed, started or
 * completed mark. Unknown tools, bad JSON, policy refusals and tool errors come back as a
 * RisultatoEsecuzione carrying a status and a reason. The private Negata lookup reads earlier
 * AuthorizationDenied events, so a repeated request for an operation that was already denied gets
 * a warning attached.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Esecuzione sorvegliata degli strumenti chiamati dal modello.</summary>
public sealed class EsecutoreStrumenti
{
    private readonly ZalvoroStore _store;
    private readonly IAuthorizationPolicy _policy;
    private readonly IClock _clock;

    public EsecutoreStrumenti(ZalvoroStore store, IToolRegistry strumenti, IAuthorizationPolicy policy, IClock clock)
    {
        _store = store;
        Strumenti = strumenti;
        _policy = policy;
        _clock = clock;
    }

    /// <summary>
    /// Used both to resolve the requested tool and, when the name is unknown, to list every
    /// registered name back to the model.
    /// </summary>
    public IToolRegistry Strumenti { get; }

    /// <summary>
    /// Esegue una chiamata e torna il suo esito letterale. Un argomento malformato o uno strumento
    /// sconosciuto NON sono eccezioni: tornano come esito, registrato, perché sono cose che un
    /// modello imperfetto fa ogni giorno e che vanno lette, non subite.
    /// </summary>
    public async Task<RisultatoEsecuzione> EseguiAsync(AgentTask attivita, Project progetto, string callId, string nomeStrumento, string argomentiJson, Action<string>? registra, CancellationToken ct)
    {
        // A no-op default means the execution context further down never carries a null logger.
        registra ??= _ => { };

        // An unknown tool has no definition to read an effect class from, so it is recorded as
        // EffectClass.Read with an empty fingerprint.
        if (!Strumenti.TryGet(nomeStrumento, out var strumento))
        {
            // With tools named "a" and "b", the model receives "strumento 'x' non disponibile.
            // Strumenti disponibili: a, b" and can correct the name itself.
            var disponibili = string.Join(", ", Strumenti.Definitions.Select(d => d.Name));
            _store.RecordCallRequested(callId, attivita.TaskId, attivita.ProjectId, nomeStrumento, EffectClass.Read, argomentiJson, "", _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallRequested, _clock.Now,
                new ToolCallRequestedPayload(callId, nomeStrumento, EffectClass.Read, argomentiJson, ""));
            var messaggioNon = $"strumento '{nomeStrumento}' non disponibile. Strumenti disponibili: {disponibili}";
            // The call record keeps a short fixed reason, while the event keeps the full message
            // with the list of available tools.
            _store.MarkCallFailed(callId, "strumento sconosciuto", _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallFailed, _clock.Now,
                new ToolCallFailedPayload(callId, nomeStrumento, messaggioNon));
            return Esito(EsitoStrumento.Sconosciuto, callId, nomeStrumento, EffectClass.Read, "", messaggioNon);
        }

        var classe = strumento.Definition.Effect;
        JsonElement argomenti;
        try
        {
            // Null, empty or whitespace arguments are read as "{}". Clone produces an element that
            // does not depend on the lifetime of the parsed document.
            argomenti = JsonDocument.Parse(string.IsNullOrWhiteSpace(argomentiJson) ? "{}" : argomentiJson).RootElement.Clone();
        }
        catch (JsonException ex)
        {
            // Unlike the unknown-tool case, the effect class is known here and the raw, unparsed
            // argument text is stored as received.
            _store.RecordCallRequested(callId, attivita.TaskId, attivita.ProjectId, nomeStrumento, classe, argomentiJson, "", _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallRequested, _clock.Now,
                new ToolCallRequestedPayload(callId, nomeStrumento, classe, argomentiJson, ""));
            _store.MarkCallFailed(callId, ex.Message, _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallFailed, _clock.Now,
                new ToolCallFailedPayload(callId, nomeStrumento, $"argomenti non in JSON valido: {ex.Message}"));
            return Esito(EsitoStrumento.ArgomentiNonValidi, callId, nomeStrumento, classe, "", $"argomenti non in JSON valido: {ex.Message}");
        }

        string impronta;
        // If the tool cannot fingerprint its target, the fingerprint falls back to empty. An empty
        // fingerprint also turns off the repeat-denial lookup in Negata.
        try { impronta = Fingerprint.ForTool(nomeStrumento, strumento.TargetFingerprint(progetto, argomenti)); }
        catch (Exception) { impronta = ""; }

        _store.RecordCallRequested(callId, attivita.TaskId, attivita.ProjectId, nomeStrumento, classe, argomentiJson, impronta, _clock.Now);
        _store.AppendEvent(attivita, TaskEventKind.ToolCallRequested, _clock.Now,
            new ToolCallRequestedPayload(callId, nomeStrumento, classe, argomentiJson, impronta));

        IReadOnlyDictionary<string, string> bersaglio;
        // A failure here becomes an empty attribute map, so the policy is still consulted rather
        // than the call failing.
        try { bersaglio = strumento.AttributiBersaglio(progetto, argomenti); }
        catch (Exception) { bersaglio = new Dictionary<string, string>(); }

        var richiesta = new AuthorizationRequest(progetto, attivita.TaskId, callId, nomeStrumento, classe, argomentiJson, impronta, bersaglio);
        // Only NeedsApproval and Denied return early; every other outcome falls through to
        // execution.
        var decisione = _policy.Evaluate(richiesta, _clock.Now);
        switch (decisione.Outcome)
        {
            case AuthorizationOutcome.NeedsApproval:
            {
                _store.AppendEvent(attivita, TaskEventKind.AuthorizationRequested, _clock.Now,
                    new AuthorizationPayload(callId, nomeStrumento, classe, impronta, decisione.Reason, null));
                // No failure mark is written, so the call stays in the requested state while
                // approval is awaited. If the same fingerprint was denied earlier in this task,
                // the returned reason adds that denial's text and tells the model to stop.
                var neg = Negata(attivita.TaskId, impronta);
                var motivo = neg is null ? $"{nomeStrumento} ({classe}), impronta {impronta}: {decisione.Reason}" : $"{nomeStrumento} ({classe}), impronta {impronta}: {decisione.Reason} " +
                    $"ATTENZIONE: questa stessa operazione è già stata NEGATA («{neg}»). " +
                    "Non insistere su questa strada: dillo a chi lavora e fermati.";
                return Esito(EsitoStrumento.ServeAssenso, callId, nomeStrumento, classe, impronta, motivo);
            }
            case AuthorizationOutcome.Denied:
                _store.AppendEvent(attivita, TaskEventKind.AuthorizationDenied, _clock.Now,
                    new AuthorizationPayload(callId, nomeStrumento, classe, impronta, decisione.Reason, null));
                // A denial records an AuthorizationDenied event but no ToolCallFailed event.
                _store.MarkCallFailed(callId, decisione.Reason, _clock.Now);
                return Esito(EsitoStrumento.Negata, callId, nomeStrumento, classe, impronta, decisione.Reason);
        }

        string? permesso;
        try
        {
            // This is a second policy step after Evaluate. It returns the permit passed to
            // MarkCallStarted and to every later result, possibly null, or it throws to refuse.
            permesso = _policy.ConsumeForExecution(richiesta, _clock.Now);
        }
        catch (PolicyViolationException ex)
        {
            // The same event kind as an Evaluate denial, so Negata will also find refusals raised
            // at this step.
            _store.AppendEvent(attivita, TaskEventKind.AuthorizationDenied, _clock.Now,
                new AuthorizationPayload(callId, nomeStrumento, classe, impronta, ex.Message, null));
            _store.MarkCallFailed(callId, ex.Message, _clock.Now);
            return Esito(EsitoStrumento.Negata, callId, nomeStrumento, classe, impronta, ex.Message);
        }

        _store.MarkCallStarted(callId, permesso, _clock.Now);
        _store.AppendEvent(attivita, TaskEventKind.ToolCallStarted, _clock.Now,
            new ToolCallStartedPayload(callId, nomeStrumento, classe, permesso));

        ToolResult risultato;
        try
        {
            var contesto = new ToolExecutionContext(progetto, attivita.TaskId, callId, registra);
            risultato = await strumento.ExecuteAsync(contesto, argomenti, ct);
        }
        catch (PolicyViolationException ex)
        {
            _store.MarkCallFailed(callId, ex.Message, _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallFailed, _clock.Now,
                new ToolCallFailedPayload(callId, nomeStrumento, $"rifiutato dalla policy: {ex.Message}"));
            return Esito(EsitoStrumento.Fallita, callId, nomeStrumento, classe, impronta, $"rifiutato dalla policy: {ex.Message}", permesso);
        }
        catch (OperationCanceledException)
        {
            return Esito(EsitoStrumento.Ignota, callId, nomeStrumento, classe, impronta,
                $"interrotta durante '{nomeStrumento}' ({classe}): esito non noto, nessun reinvio automatico", permesso);
        }
        catch (Exception ex)
        {
            _store.MarkCallFailed(callId, ex.Message, _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallFailed, _clock.Now,
                new ToolCallFailedPayload(callId, nomeStrumento, ex.Message));
            return Esito(EsitoStrumento.Fallita, callId, nomeStrumento, classe, impronta, ex.Message, permesso);
        }

        // A result that is not Ok is stored as a failure, using "errore non descritto" when Error
        // is null.
        if (!risultato.Ok)
        {
            var messaggio = risultato.Error ?? "errore non descritto";
            _store.MarkCallFailed(callId, messaggio, _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.ToolCallFailed, _clock.Now,
                new ToolCallFailedPayload(callId, nomeStrumento, messaggio));
            return Esito(EsitoStrumento.Fallita, callId, nomeStrumento, classe, impronta, messaggio, permesso);
        }

        // The call is marked completed before any artifacts or open question are saved.
        _store.MarkCallCompleted(callId, risultato.ResultJson, _clock.Now);
        _store.AppendEvent(attivita, TaskEventKind.ToolCallCompleted, _clock.Now,
            new ToolCallCompletedPayload(callId, nomeStrumento, risultato.ResultJson, risultato.Provenance));

        // A null or empty artifact list is skipped; each artifact is saved and then announced with
        // its own event.
        if (risultato.Artifacts is { Count: > 0 })
        {
            foreach (var a in risultato.Artifacts)
            {
                _store.SaveArtifact(a);
                _store.AppendEvent(attivita, TaskEventKind.ArtifactSaved, _clock.Now, new ArtifactSavedPayload(a));
            }
        }

        if (risultato.OpenQuestion is { } domanda)
        {
            _store.RecordOpenQuestion(attivita.ProjectId, attivita.TaskId, domanda, _clock.Now);
            _store.AppendEvent(attivita, TaskEventKind.OpenQuestionRecorded, _clock.Now, domanda);
        }

        // This is the only path that returns the tool's ResultJson and Provenance, and it does so
        // with an empty reason.
        return new RisultatoEsecuzione(EsitoStrumento.Riuscita, callId, nomeStrumento, classe, impronta,
            risultato.ResultJson, "", permesso, risultato.Provenance);
    }

    /// <summary>
    /// Se il modello ripropone un'operazione già NEGATA in questa stessa attività, torna il motivo
    /// dell'ultimo rifiuto registrato con la stessa impronta; altrimenti null.
    /// </summary>
    string? Negata(string attivitaId, string impronta)
    {
        // An empty fingerprint never matches, so calls whose fingerprinting failed are never
        // flagged as repeats.
        if (impronta.Length == 0) return null;
        // Events are scanned newest first, so the reason returned comes from the most recent
        // matching denial.
        foreach (var ev in _store.Events(attivitaId).Reverse())
        {
            if (ev.Kind != TaskEventKind.AuthorizationDenied) continue;
            AuthorizationPayload capito;
            // A payload that cannot be deserialized is skipped instead of aborting the search.
            try { capito = ev.Payload<AuthorizationPayload>(); } catch (JsonException) { continue; }
            if (capito.TargetFingerprint == impronta) return capito.Reason;
        }
        return null;
    }

    /// <summary>
    /// Builds every non-success result, with an empty ResultJson and null provenance; the permit is
    /// filled in only for failures after ConsumeForExecution succeeded.
    /// </summary>
    private static RisultatoEsecuzione Esito(EsitoStrumento e, string callId, string strumento, EffectClass classe, string impronta, string motivo, string? permesso = null)
        => new(e, callId, strumento, classe, impronta, "", motivo, permesso, null);
}
