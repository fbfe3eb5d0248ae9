using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

/// <summary>
/// La politica di default aggiunta con la modalita': dove quella interna chiede un assenso, la modalita'
/// del progetto puo' darlo da se'.
///
/// L'import sulla copia TIA ha un trattamento a se'. In «Tutto» passa senza accordo preventivo, ma solo
/// per gli strumenti e le forme di blocco previste e solo su una copia di lavoro verificata, una volta per
/// ogni chiamata. Gli altri effetti passano quando la modalita' li rende automatici e non stanno fra
/// quelli che si chiedono sempre.
/// </summary>
public sealed class PolicyConModalita : IAuthorizationPolicy
{
    private IAuthorizationPolicy _dentro;
    private IGrantStore _permessi;
    private Func<string, ModalitaAssenso> _modalitaDelProgetto;

    public PolicyConModalita(
        IAuthorizationPolicy dentro, IGrantStore permessi, Func<string, ModalitaAssenso> modalitaDelProgetto)
    {
        _dentro               = dentro;
        _permessi             = permessi;
        _modalitaDelProgetto  = modalitaDelProgetto;
    }

    public AuthorizationDecision Evaluate(AuthorizationRequest r, DateTimeOffset adesso)
    {
        var decisione = _dentro.Evaluate(r, adesso);
        if (decisione.Outcome != AuthorizationOutcome.RequiresApproval)
        {
            return decisione;
        }

        if (r.Effect == EffectClass.SoftwareTiaImport)
        {
            if (!ImportAutomatico(r))
            {
                return decisione;
            }
            var id = IdImport(r);
            // Niente doppia richiesta: una riga per quella chiamata basta. Se esiste gia', il tentativo
            // e' gia' stato fatto.
            bool esiste = _permessi.ForProject(r.Project.ProjectId).Any(g => g.GrantId == id);
            return esiste
                ? new AuthorizationDecision(AuthorizationOutcome.Denied,
                    "Questo tentativo di importazione e gia registrato: verificarne l'esito prima di una nuova chiamata.", null)
                : new AuthorizationDecision(AuthorizationOutcome.Allowed,
                    "Import sulla copia TIA autorizzato dalla modalita Tutto scelta per questo progetto.", id);
        }

        // Qui la domanda è solo se l'assenso è negoziabile. Se non lo è, la decisione di prima resta ed è
        // la fine del giro.
        if (Modalita.MaiAutomatiche.Contains(r.Effect))
        {
            return decisione;
        }

        var modalitaDelProgetto = _modalitaDelProgetto(r.Project.ProjectId);
        if (!Modalita.Automatiche(modalitaDelProgetto).Contains(r.Effect))
        {
            return decisione;
        }

        // La permissione della modalita' si scrive e la politica interna la trova alla nuova valutazione.
        _permessi.Add(new AuthorizationGrant(
            Guid.NewGuid().ToString("n"), r.Project.ProjectId, r.Effect, null,
            false, false, $"modalità {modalitaDelProgetto}", adesso));

        return _dentro.Evaluate(r, adesso);
    }

    public string ConsumeForExecution(AuthorizationRequest r, DateTimeOffset adesso)
    {
        var decisione = Evaluate(r, adesso);
        if (decisione.Outcome != AuthorizationOutcome.Allowed)
        {
            throw new PolicyViolationException(decisione.Reason);
        }

        // L'import sulla copia: la permissione si spende con un ambito puntuale, legato alla copia, al
        // dispositivo, allo strumento e al blocco di questa richiesta.
        if (r.Effect == EffectClass.SoftwareTiaImport && decisione.GrantId == IdImport(r))
        {
            var g = new AuthorizationGrant(
                IdImport(r), r.Project.ProjectId, r.Effect, r.TargetFingerprint,
                true, true, "modalità Tutto", adesso, null, null,
                new AmbitoPermesso(
                    r.Bersaglio["copia"], r.Bersaglio["dispositivo"],
                    new[] { r.ToolName }, r.Bersaglio["blocco"]));
            _permessi.Add(g);
            return g.GrantId;
        }

        return _dentro.ConsumeForExecution(r, adesso);
    }

    /// <summary>
    /// L'identificativo del permesso puntuale di import: uno per progetto, compito e chiamata.
    /// </summary>
    private static string IdImport(AuthorizationRequest r)
        => $"tutto-import-{Fingerprint.Of(r.Project.ProjectId, r.TaskId, r.CallId)}";

    private bool ImportAutomatico(AuthorizationRequest r)
    {
        // Si risponde solo se il progetto è in modalità «Tutto» e l'azione è una di quelle che valgono in
        // «Tutto». Il tipo di blocco si guarda sul dato che lo strumento ha riportato (<c>tipoBlocco</c>).
        string? tipoBlocco = null;
        bool automatico =
            _modalitaDelProgetto(r.Project.ProjectId) == ModalitaAssenso.Tutto
            && Costruttori.ESiemens(r.Project.Costruttore)
            && r.Effect == EffectClass.SoftwareTiaImport
            && !string.IsNullOrWhiteSpace(r.TargetFingerprint)
            && !string.IsNullOrWhiteSpace(r.TaskId)
            && !string.IsNullOrWhiteSpace(r.CallId)
            // La copia di lavoro deve risultare verificata.
            && r.Bersaglio.TryGetValue("copia_di_lavoro_verificata", out var presente) && presente == "1"
            // Il permesso puntuale deve sapere su quale copia, dispositivo e blocco si scrive.
            && new[] { "copia", "dispositivo", "blocco" }
                .All(k => r.Bersaglio.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v))
            && r.Bersaglio.TryGetValue("tipoBlocco", out tipoBlocco);

        if (automatico)
        {
            bool conFormaPrevista   = tipoBlocco is "FUNCTION" or "FUNCTION_BLOCK"
                                      or "ORGANIZATION_BLOCK" or "DATA_BLOCK" or "TYPE";
            bool blocco        = r.ToolName == "tia_importa_blocco" && conFormaPrevista;
            bool datiCandidato = r.ToolName == "tia_prepara_candidato_db" && tipoBlocco == "DATA_BLOCK";
            // Il piano di tag.
            bool piano         = r.ToolName == "tia_applica_tag" && tipoBlocco == "PLC_TAG_PLAN";
            // Le aggiunte al progetto: il progetto stesso, il dispositivo e il modulo.
            bool progetto      = r.ToolName == "tia_crea_progetto" && tipoBlocco == "TIA_PROJECT";
            bool dispositivo   = r.ToolName == "tia_aggiungi_dispositivo" && tipoBlocco == "TIA_DEVICE";
            bool modulo        = r.ToolName == "tia_inserisci_modulo" && tipoBlocco == "TIA_MODULE";
            // L'HMI: solo l'import delle forme previste.
            var hmi =
                r.ToolName == "tia_hmi_importa"
                && tipoBlocco is "HMI_SCREEN" or "HMI_TAG_TABLE" or "HMI_CONNECTION" or "HMI_TEXT_LIST";

            return blocco || datiCandidato || piano || progetto || dispositivo || modulo || hmi;
        }

        return automatico;
    }
}
