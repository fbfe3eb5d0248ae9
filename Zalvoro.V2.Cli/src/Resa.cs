using Zalvoro.V2.Core;

namespace Zalvoro.V2.Cli;

/// <summary>
/// La resa di un evento della pista nelle righe della sessione interattiva: è la parte
/// pura, senza la console sotto e senza il ciclo. La discussione e la scrittura restano
/// sempre visibili.
/// </summary>
public static class Resa
{
    private const string Soffuso = "\u001B[38;2;148;163;184m";
    private const string Ambra = "\u001B[38;2;245;158;11m";
    private const string Attenzione = "\u001B[38;2;251;191;36m";
    private const string Verde = "\u001B[38;2;74;222;128m";
    private const string Errore = "\u001B[38;2;248;113;113m";
    private const string Azzurro = "\u001B[38;2;125;211;252m";

    /// <summary>
    /// Le righe con cui un evento si presenta nella sessione: il filo della discussione e
    /// della scrittura, con i suoi toni. Nessuna viene nascosta. Il
    /// <paramref name="costruttore"/> decide la parola con cui si nomina la scrittura nel progetto.
    /// </summary>
    public static IReadOnlyList<string> Righe(TaskEvent ev, Pennello p, int larghezza, string? costruttore = null)
    {
        var cap = Math.Max(24, larghezza - 4);
        var rig = new List<string>();

        switch (ev.Kind)
        {
            case TaskEventKind.UserMessage:
                var u = ev.Payload<UserMessagePayload>();
                rig.Add(p.Tinta(Soffuso, "  tu"));
                foreach (var r in Testo.AMandare(u.Text, cap)) rig.Add("  " + r);
                break;

            case TaskEventKind.AssistantMessage:
                var a = ev.Payload<AssistantMessagePayload>();
                if (!string.IsNullOrWhiteSpace(a.Text))
                {
                    // Le righe della discussione di Zalvoro dichiarano con chi si parla e,
                    // quando la risposta ha un livello, anche quale — chi guarda resta nel
                    // flusso senza cercare altrove i nomi delle cose.
                    var nome = a.Intensity is { } liv
                        ? $"Zalvoro · intensità {liv.ToString().ToLowerInvariant()}"
                        : "Zalvoro";
                    rig.Add(p.Tinta(Ambra, "» " + nome));
                    foreach (var r in Testo.AMandare(a.Text, cap)) rig.Add("  " + r);
                }
                break;

            case TaskEventKind.IntensitySelected:
                var iz = ev.Payload<IntensitySelectedPayload>();
                rig.Add(p.Tinta(iz.Applied ? Soffuso : Attenzione, Testo.Tronca($"· intensità «{iz.Intensity.ToString().ToLowerInvariant()}» — {iz.Note}", cap)));
                break;

            case TaskEventKind.ToolCallRequested:
                var rc = ev.Payload<ToolCallRequestedPayload>();
                // Il rischio in italiano: la parola col colore della sua classe, e per la
                // scrittura nel progetto la parola del costruttore.
                rig.Add("  " + p.Tinta(Colore(rc.Effect), Etichetta(rc.Effect, costruttore)) + " " + p.Forte(rc.ToolName)
                    + (string.IsNullOrEmpty(rc.TargetFingerprint) ? "" : p.Tinta(Soffuso, "  impronta " + rc.TargetFingerprint)));
                var arg = Testo.JsonInRiga(rc.ArgumentsJson, cap - 6);
                if (arg.Length > 0) rig.Add(p.Tinta(Soffuso, "     " + arg));
                break;

            case TaskEventKind.ToolCallCompleted:
                var ok = ev.Payload<ToolCallCompletedPayload>();
                // Una riga soffusa accanto all'esito: l'estratto grezzo col quale Zalvoro ha risposto
                // al comando. Senza di essa all'utente resta solo il «fatto», e ogni risposta
                // che non lo tocca fallisce in silenzio — si ordina la correzione senza
                // vedere che cosa è andato storto.
                rig.Add($"  {p.Tinta(Verde, "•")} {ok.ToolName} " + p.Tinta(Soffuso, Testo.JsonInRiga(ok.ResultJson, cap - ok.ToolName.Length - 6)));
                if (ok.Provenance is { } prov)
                    rig.Add(p.Tinta(Soffuso, Testo.Tronca($"     provenienza: {prov.Kind} · {prov.Reference} · qualità {prov.Quality}", cap)));
                break;

            case TaskEventKind.ToolCallFailed:
                var ko = ev.Payload<ToolCallFailedPayload>();
                rig.Add("  " + p.Tinta(Errore, "×") + " " + ko.ToolName);
                foreach (var r in Testo.AMandare(ko.Error, cap - 5)) rig.Add("     " + r);
                break;

            case TaskEventKind.ToolCallIndeterminate:
                // Un'operazione fisica a esito ignoto: la verità nel linguaggio
                // dell'utente — non so se è arrivata, non la ripeto. Niente «errore», che
                // l'utente leggerebbe come «non è successo».
                var ind = ev.Payload<ToolCallIndeterminatePayload>();
                rig.Add(p.Tinta(Errore, $"  ? esito IGNOTO per {ind.ToolName} ({ind.Effect}) — non ripetuto"));
                foreach (var r in Testo.AMandare("da verificare: " + ind.WhatToVerify, cap - 5)) rig.Add("     " + r);
                break;

            case TaskEventKind.AuthorizationRequired:
                var ar = ev.Payload<AuthorizationPayload>();
                rig.Add(p.Tinta(Ambra, $"  ! serve il tuo assenso per {ar.ToolName} ({ar.Effect})"));
                break;

            case TaskEventKind.AuthorizationDenied:
                var ad = ev.Payload<AuthorizationPayload>();
                rig.Add(p.Tinta(Errore, Testo.Tronca("  × negata: " + ad.ToolName + " — " + ad.Reason, cap)));
                break;

            case TaskEventKind.AuthorizationGranted:
                var ag = ev.Payload<AuthorizationPayload>();
                rig.Add(p.Tinta(Soffuso, Testo.Tronca("  ✓ concessa: " + ag.ToolName + " — " + ag.Reason, cap)));
                break;

            case TaskEventKind.ArtifactSaved:
                var art = ev.Payload<ArtifactSavedPayload>();
                rig.Add(p.Tinta(Verde, Testo.Tronca($"  • artefatto: {art.Artifact.RelativePath} — dichiarato {art.Artifact.Stage}", cap)));
                break;

            case TaskEventKind.OpenQuestionRecorded:
                var oq = ev.Payload<OpenQuestionPayload>();
                rig.Add(p.Tinta(Attenzione, Testo.Tronca("  ? domanda aperta — " + oq.Subject + ": manca " + oq.Missing, cap)));
                break;

            case TaskEventKind.UntrustedInstructionFlagged:
                var ui = ev.Payload<UntrustedInstructionPayload>();
                rig.Add(p.Tinta(Attenzione, "  ! il documento " + ui.DocumentId + " tenta di impartire istruzioni: è un dato, non un'autorizzazione"));
                break;

            case TaskEventKind.TaskResumed:
                var tr = ev.Payload<TaskResumedPayload>();
                rig.Add(p.Tinta(Soffuso, Testo.Tronca("· ripresa: " + tr.Detail, cap)));
                break;

            case TaskEventKind.TaskStopped:
                var st = ev.Payload<TaskStoppedPayload>();
                var tono = st.Status == AgentTaskStatus.Completed ? Verde : st.Status == AgentTaskStatus.Failed ? Errore : Ambra;
                rig.Add(p.Tinta(tono, "■ " + StatoInParole(st.Status) + " — " + MotivoInParole(st.Reason)));
                foreach (var r in Testo.AMandare(st.Detail, cap)) rig.Add("  " + r);
                break;
        }

        return rig;
    }

    /// <summary>
    /// La parola di ciascuna classe di effetto. La scrittura nel progetto si nomina col
    /// linguaggio del costruttore: il progetto TIA per Siemens, il progetto dell'IDE altrimenti.
    /// </summary>
    public static string Etichetta(EffectClass e, string? costruttore = null) => e switch
    {
        EffectClass.ReadOnlyAnalysis => "[lettura]",
        EffectClass.LocalWrite => "[scrittura locale]",
        EffectClass.EngineeringOffline => "[engineering offline]",
        EffectClass.RuntimeRead => "[lettura dal campo]",
        EffectClass.EngineeringWrite => Costruttori.ESiemens(costruttore) ? "[SCRITTURA NEL PROGETTO TIA]" : "[SCRITTURA NEL PROGETTO DELL'IDE]",
        EffectClass.PhysicalOperation => "[OPERAZIONE FISICA]",
        _ => $"[{e}]",
    };

    /// <summary>Il colore di ciascuna classe: chi scrive eredita un tono caldo.</summary>
    public static string Colore(EffectClass e) => e switch
    {
        EffectClass.ReadOnlyAnalysis => Soffuso,
        EffectClass.LocalWrite => Azzurro,
        EffectClass.EngineeringOffline => Azzurro,
        EffectClass.RuntimeRead => Ambra,
        EffectClass.EngineeringWrite => Errore,
        EffectClass.PhysicalOperation => Errore,
        _ => Soffuso,
    };

    public static string StatoInParole(AgentTaskStatus s) => s switch
    {
        AgentTaskStatus.Completed => "conclusa",
        AgentTaskStatus.Paused => "in pausa",
        AgentTaskStatus.WaitingUser => "in attesa di te",
        AgentTaskStatus.Failed => "fallita",
        AgentTaskStatus.Cancelled => "interrotta",
        _ => s.ToString().ToLowerInvariant(),
    };

    public static string MotivoInParole(StopReason r) => r switch
    {
        StopReason.Completed => "lavoro concluso",
        StopReason.TokenBudgetExhausted => "budget di token esaurito",
        StopReason.CostBudgetExhausted => "limite di costo raggiunto",
        StopReason.WallClockExhausted => "tempo massimo raggiunto",
        StopReason.ConsecutiveToolFailures => "troppi fallimenti consecutivi",
        StopReason.NoProgress => "nessun progresso osservabile",
        StopReason.AuthorizationPending => "serve il tuo assenso",
        StopReason.QuestionForUser => "domanda per te",
        StopReason.Cancelled => "interrotta",
        StopReason.ProviderError => "errore del fornitore del modello",
        StopReason.IndeterminatePhysicalOperation => "operazione fisica a esito ignoto",
        StopReason.CreditiInsufficienti => "crediti esauriti",
        _ => r.ToString(),
    };
}
