/*
 * Keeps one consent mode per project in a SQLite table and applies it in three places.
 * ModalitaDiProgetto creates the table when it is built and reads a project's mode, falling back
 * to Controllata. When the mode changes it upserts the row, then revokes usable mode-issued grants
 * whose effect the new mode no longer allows. PolicyConModalita wraps an inner policy. It first
 * clears grants left by another mode, and only when the inner policy asks for review does it write
 * a mode grant and ask again, or authorize a qualifying TIA import under a deterministic id.
 * Officina decides workshop writes from the license module, the project mode and the manufacturer
 * profile, and returns a narrowed scope.
 */
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>La modalità di assenso scelta per ognuno dei progetti. Si cambia da flash: la modalità
/// stessa non aggira nessun controllo, e i permessi che aveva dato se ne vanno con lei — non lasciati
/// in giro a valere dopo il cambio.</summary>
public sealed class ModalitaDiProgetto
{
    private readonly ZalvoroStore _store;
    private readonly IClock _clock;
    /// <summary>
    /// Optional: when it is null, Imposta only stores the mode and revokes nothing.
    /// </summary>
    private readonly IGrantStore? _permessi;

    public ModalitaDiProgetto(ZalvoroStore store, IClock clock, IGrantStore? permessi = null)
    {
        _store = store; _clock = clock; _permessi = permessi;
        // The table is created inside the constructor's transaction, so Per and Imposta can assume
        // it exists afterwards.
        _store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS modalita_assenso (
                    project_id TEXT PRIMARY KEY,
                    modalita TEXT NOT NULL,
                    impostata_il TEXT NOT NULL
                );
                """;
            cmd.ExecuteNonQuery();
            // The transaction helper's result is discarded here, as it is in Imposta.
            return 0;
        });
    }

    public ModalitaAssenso Per(string projectId) => _store.InLettura(cn =>
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT modalita FROM modalita_assenso WHERE project_id=$p;";
        cmd.Parameters.AddWithValue("$p", projectId);
        var valore = cmd.ExecuteScalar() as string;
        // A project with no row, or with text that does not parse as a ModalitaAssenso, reads as
        // Manuale.
        return valore is not null && Enum.TryParse(valore, out ModalitaAssenso m) ? m : ModalitaAssenso.Manuale;
    });

    public void Imposta(string projectId, ModalitaAssenso modalita)
    {
        _store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            // This is an upsert keyed on project_id, so each project has at most one row, and a
            // new mode overwrites both the mode and its timestamp.
            cmd.CommandText =
                """
                INSERT INTO modalita_assenso (project_id, modalita, impostata_il) VALUES ($p, $m, $q)
                ON CONFLICT(project_id) DO UPDATE SET modalita=$m, impostata_il=$q;
                """;
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$m", modalita.ToString());
            // The "o" format writes the time as a round-trip ISO 8601 string.
            cmd.Parameters.AddWithValue("$q", _clock.Now.ToString("o"));
            cmd.ExecuteNonQuery();
            return 0;
        });

        // Cambiare modalità revoca i permessi che la modalità stessa aveva concesso e che non vengono
        // più: quelli dati a mano restano, e sono ciò che ci si è scelto — non la modalità, dopo.
        if (_permessi is null) return;
        // The revocations run after the upsert's transaction has returned, so the new mode is
        // already stored while they happen.
        var consentiti = Modalita.Automatiche(modalita);
        // A grant is revoked only if all three hold: it is usable now, DiUnaModalita marks it as
        // mode-issued, and its effect is outside the new mode's automatic set. Hand-issued grants
        // and still-allowed ones stay. For example, if the new mode's set lacks an effect the old
        // mode granted, that one grant is revoked with a reason naming the new mode.
        foreach (var g in _permessi.ForProject(projectId))
            if (g.IsUsable(_clock.Now) && Modalita.DiUnaModalita(g)
                && !consentiti.Contains(g.Effect))
                _permessi.Revoke(g.GrantId, Modalita.MotivoRevoca(g, modalita));
    }
}

/// <summary>Una policy che aggiunge la modalità del progetto: consulta la policy di dentro, e se lei
/// direbbe assenso la modalità può trasformarlo in autorizzato, scrivendo però anche il permesso —
/// traccia, e occasione di revoca. Se la modalità non lo consente l'assenso resta; se è un rifiuto il
/// rifiuto passa così com'è, e davanti all'import sulla copia TIA la modalità Tutto aggiunge un permesso
/// di tipo «import»: stessa forma degli altri, scrittura singola su quella copia.</summary>
public sealed class PolicyConModalita(IAuthorizationPolicy dentro, IGrantStore permessi,
    Func<string, ModalitaAssenso> modalitaDelProgetto) : IAuthorizationPolicy
{
    /// <summary>
    /// Evaluate asks the inner policy, after leftover cleanup, and acts only when the answer is
    /// RequiresReview. TIA imports go down their own path. Every other effect can be turned into an
    /// authorization only by writing a mode grant and asking the inner policy again.
    /// </summary>
    public AuthorizationDecision Evaluate(AuthorizationRequest r, DateTimeOffset adesso)
    {
        // Cleanup runs first, so a grant left by an earlier mode cannot authorize anything under
        // the current one.
        var decisione = SenzaResiduiDiModalita(r, dentro.Evaluate(r, adesso), adesso);
        if (decisione.Outcome != AuthorizationOutcome.RequiresUserApproval) return decisione; // rifiuto: quel che dice lei
        // Solo per chi è Siemens si ammette l'import automatico: su un progetto di un altro
        // costruttore resta l'assenso.
        if (r.Effect == EffectClass.EngineeringWrite)
        {
            // TIA external writes never reach the automatic-set path below. If ImportAutomatico
            // fails, the review answer stands.
            if (!ImportAutomatico(r)) return decisione;
            // The id depends only on project, task and call, so repeating the same call produces
            // the same id.
            var idImport = IdImport(r);
            // This grant is written only by ConsumeForExecution. Finding it, whatever its state,
            // means this exact call already went through execution once.
            if (permessi.ForProject(r.Project.ProjectId).Any(g => g.GrantId == idImport))
                // Un secondo tentativo con gli stessi dati troverebbe il permesso del primo: davanti
                // a un import che ha già tentato, la modalità non concede più nulla — chi deve
                // riprovare verifica prima l'esito del primo.
                return new AuthorizationDecision(AuthorizationOutcome.Denied,
                    "Questo tentativo di importazione e gia registrato: verificarne l'esito prima di una nuova chiamata.");
            // No grant is written here. The decision carries idImport as its GrantId, and
            // ConsumeForExecution relies on that id to recognize this path.
            return new AuthorizationDecision(AuthorizationOutcome.Allowed,
                "Import sulla copia TIA autorizzato dalla modalita Tutto scelta per questo progetto.", idImport);
        }
        // Effects in MaiAutomatiche keep their review answer under every mode.
        if (Modalita.MaiAutomatiche.Contains(r.Effect)) return decisione;
        var modalita = modalitaDelProgetto(r.Project.ProjectId);
        if (!Modalita.Automatiche(modalita).Contains(r.Effect)) return decisione;

        // The new grant has no target fingerprint, is neither reusable nor one-shot, and takes its
        // issuer text from Modalita.ConcessoDa.
        permessi.Add(new AuthorizationGrant(Guid.NewGuid().ToString("n"),
            r.Project.ProjectId, r.Effect, null, SingleUse: false, Consumed: false,
            Modalita.ConcessoDa(modalita), GrantedAt: adesso, ExpiresAt: null, RevokedReason: null));
        // The final answer, including which grant id it names, comes from the inner policy. If the
        // inner policy still wants review, that answer is returned.
        return dentro.Evaluate(r, adesso); // il permesso ora c'è: ciò che resta è quel che direbbe normalmente
    }

    /// <summary>Un permesso lasciato da una modalità diversa dall'attuale non vale: lo si revoca qui,
    /// subito prima di decidere, e se per qualche errore non ci si riesce si torna alla revisione
    /// invece di lasciare passare un passo che la modalità scelta non direbbe.</summary>
    private AuthorizationDecision SenzaResiduiDiModalita(AuthorizationRequest r,
        AuthorizationDecision decisione, DateTimeOffset adesso)
    {
        // Each round revokes one stale mode grant and asks the inner policy again, because the
        // next answer may rest on another stale grant. If it does not settle within 64 rounds, the
        // result is review rather than the last authorization.
        for (var i = 0; i < 64; i++)
        {
            // Any answer that is not Authorized, or that names no grant, is returned unchanged.
            if (decisione?.Outcome != AuthorizationOutcome.Allowed || decisione.GrantId is not { } id) return decisione;
            var g = permessi.ForProject(r.Project.ProjectId).FirstOrDefault(x => x.GrantId == id);
            // The grant is kept when it cannot be found among the project's grants or was not
            // issued by a mode.
            if (g is null || !Modalita.DiUnaModalita(g)) return decisione; // comando o scrittura singola: loro restano
            var modalita = modalitaDelProgetto(r.Project.ProjectId);
            if (Modalita.Automatiche(modalita).Contains(g.Effect)) return decisione; // la modalità lo consente ancora
            // After a revocation the inner policy is asked again, so the next round examines
            // whatever the new answer rests on.
            permessi.Revoke(id, Modalita.MotivoRevoca(g, modalita));
            decisione = dentro.Evaluate(r, adesso);
        }
        return new AuthorizationDecision(AuthorizationOutcome.RequiresUserApproval,
            "i permessi lasciati da una modalità precedente non si sono potuti revocare: serve un assenso esplicito");
    }

    /// <summary>
    /// Evaluate runs again here, so leftover cleanup and the repeated-import denial also apply at
    /// execution time. Anything short of Authorized throws with its reason.
    /// </summary>
    public string ConsumeForExecution(AuthorizationRequest r, DateTimeOffset adesso)
    {
        var decisione = Evaluate(r, adesso);
        if (decisione.Outcome != AuthorizationOutcome.Allowed)
            throw new PolicyViolationException(decisione.Reason);
        // This branch is taken only when the authorization came from the import path, recognized
        // by the deterministic id.
        if (r.Effect == EffectClass.EngineeringWrite && decisione.GrantId == IdImport(r))
        {
            // Una scrittura singola: dopo il gate diventa one-shot, come quella che un assenso darebbe.
            var g = new AuthorizationGrant(IdImport(r), r.Project.ProjectId, r.Effect, r.TargetFingerprint,
                SingleUse: true, Consumed: true, "modalità Tutto",
                GrantedAt: adesso, ExpiresAt: null, RevokedReason: null,
                Ambito: new AmbitoPermesso(r.Bersaglio["copia"], r.Bersaglio["dispositivo"], [r.ToolName], r.Bersaglio["blocco"]));
            // The key lookups above cannot miss because ImportAutomatico already required
            // non-blank "copia", "dispositivo" and "blocco". Storing this grant is what makes a
            // later Evaluate of the same project, task and call return Denied.
            permessi.Add(g);
            return g.GrantId;
        }
        // Every other authorized request is consumed by the inner policy.
        return dentro.ConsumeForExecution(r, adesso);
    }

    /// <summary>Id del permesso di import — determinato dai dati della chiamata, così un secondo
    /// tentativo dello stesso passo non lo crea di nuovo: è la prova che il primo c'è già stato.</summary>
    private static string IdImport(AuthorizationRequest r) =>
        "tutto-import-" + Fingerprint.Of(r.Project.ProjectId, r.TaskId, r.CallId);

    /// <summary>Vero soltanto per un passo sulla copia di lavoro verificata, in modalità Tutto, su un
    /// progetto Siemens, con bersaglio completo e per uno degli strumenti e dei tipi ammessi: un blocco
    /// di sicurezza non si importa mai in automatico.</summary>
    private bool ImportAutomatico(AuthorizationRequest r) =>
        modalitaDelProgetto(r.Project.ProjectId) == ModalitaAssenso.Tutto
        && Costruttori.ESiemens(r.Project.Costruttore)
        && r.Effect == EffectClass.EngineeringWrite
        && !string.IsNullOrWhiteSpace(r.TargetFingerprint)
        && !string.IsNullOrWhiteSpace(r.TaskId) && !string.IsNullOrWhiteSpace(r.CallId)
        && r.Bersaglio.TryGetValue("copia_di_lavoro_verificata", out var copia) && copia == "1"
        && new[] { "copia", "dispositivo", "blocco" }
            .All(k => r.Bersaglio.TryGetValue(k, out var s) && !string.IsNullOrWhiteSpace(s))
        && r.Bersaglio.TryGetValue("tipoBlocco", out var tipo)
        && ((r.ToolName == "tia_importa_blocco"
                && (tipo is "FUNCTION" or "FUNCTION_BLOCK" or "ORGANIZATION_BLOCK" or "DATA_BLOCK" or "TYPE")
                && !Bottega.SaDiSicurezza(r.Bersaglio["blocco"]))
            || (r.ToolName == "tia_prepara_candidato_db" && tipo == "DATA_BLOCK")
            || (r.ToolName == "tia_applica_tag" && tipo == "PLC_TAG_PLAN")
            || (r.ToolName == "tia_crea_progetto" && tipo == "TIA_PROJECT")
            || (r.ToolName == "tia_aggiungi_dispositivo" && tipo == "TIA_DEVICE")
            || (r.ToolName == "tia_inserisci_modulo" && tipo == "TIA_MODULE")
            || (r.ToolName == "tia_hmi_importa"
                && (tipo is "HMI_SCREEN" or "HMI_TAG_TABLE" or "HMI_CONNECTION" or "HMI_TEXT_LIST")));
}

/// <summary>Esito della bottega dentro il permesso: o si prosegue con l'ambito stretto da scrivere,
/// o c'è il motivo. Tiene le tre valutazioni del gate leggibili invece che annidate.</summary>
public sealed record EsitoBottega(bool Si, string Perche, AmbitoPermesso? Ambito = null);

/// <summary>La porta della licenza di bottega su ogni singolo effetto: vale solo per la scrittura
/// dentro l'ambiente del costruttore, se la licenza ha il modulo «officina» e il progetto è in
/// modalità Officina, e dice con quale ambito stretto il passo può procedere.</summary>
public sealed class Officina(
    LicenzaDiPostazione licenza,
    ModalitaDiProgetto modalita,
    Func<string, IProfiloCostruttore?>? profiloDi = null)
{
    /// <summary>Vero se la licenza di questa installazione ha il modulo «officina».</summary>
    public bool Disponibile => licenza.Guarda().HaModulo("officina");

    /// <summary>
    /// Both must hold: the license has the "officina" module and the project is in Officina mode.
    /// </summary>
    public bool Accesa(string projectId) => Disponibile
        && modalita.Per(projectId) == ModalitaAssenso.Officina;

    /// <summary>Se il passo di bottega può procedere, con l'ambito più stretto di quelli
    /// sicuri — altrimenti il motivo, che si manda a chi deve decidere.
    /// Un progetto senza costruttore noto o Siemens segue il confronto con i soli nomi di
    /// sicurezza; gli altri costruttori decidono con il proprio profilo.</summary>
    public EsitoBottega Puo(string projectId, EffectClass classe, IReadOnlyDictionary<string, string> attributi)
    {
        // The checks run in order (effect class, license module, project mode), and the first
        // failure returns its reason.
        if (classe != EffectClass.EngineeringWrite)
            return new(false,
                "il permesso di bottega esiste solo per la scrittura dentro " + Assensi.ProgettoDellIde(ProfiloDi(projectId)?.Id));
        if (!Disponibile) return new(false, "questa installazione non ha il modulo «officina» sulla licenza");
        if (modalita.Per(projectId) != ModalitaAssenso.Officina)
            return new(false, $"il progetto è in modo {modalita.Per(projectId)}, non in Officina");
        // Missing attributes stay null. The block name and type are passed on as empty strings.
        attributi.TryGetValue("blocco", out var blocco);
        attributi.TryGetValue("tipoBlocco", out var tipo);
        attributi.TryGetValue("copia", out var copia);
        attributi.TryGetValue("dispositivo", out var dispositivo);
        // ProfiloDi returns null when no lookup function was given, and ProfiloSconosciuto when
        // the lookup throws.
        var profilo = ProfiloDi(projectId);
        // With no profile, or a Siemens one, only the safety-name comparison is used. Any other
        // profile decides through its own rules, with sicurezzaDichiarata counting only when it
        // equals "1".
        var regoleSiemens = profilo is null || Costruttori.ESiemens(profilo.Id);
        (bool Ok, string Motivo) ammette;
        if (regoleSiemens)
            ammette = Bottega.Ammette(blocco ?? "", tipo ?? "");
        else
            ammette = Bottega.Ammette(profilo!, blocco ?? "", tipo ?? "",
                attributi.TryGetValue("sicurezzaDichiarata", out var dichiarata) && dichiarata == "1");
        // Copy and device are checked only after the block is admitted, so a refused block reports
        // the profile's reason first.
        if (!ammette.Ok) return new(false, ammette.Motivo);
        // Ciò che restringe il passo alla copia di lavoro: senza sapere su quale copia si scrive non
        // si stringe un permesso, cioè non c'è bottega — si resta in revisione.
        if (string.IsNullOrWhiteSpace(copia))
            return new(false, "l'operazione non dichiara su quale copia di lavoro sta scrivendo");
        if (string.IsNullOrWhiteSpace(dispositivo))
            // Un permesso senza CPU varrebbe anche per l'altra, e quello non è più un solo passaggio
            // ma la macchina: nella bottega si nomina sempre su quale dispositivo si mette le mani.
            return new(false, "l'operazione non dichiara su quale CPU sta scrivendo. Per il " +
                "permesso di bottega la CPU va nominata: un permesso senza CPU varrebbe anche per l'altra, che e' un'altra macchina");
        // On success the reason is empty, and the scope is built from copy, device and block, plus
        // the profile for non-Siemens manufacturers.
        return new(
            true, "",
            regoleSiemens ? Bottega.Ambito(copia, dispositivo, blocco) : Bottega.Ambito(copia, dispositivo, blocco, profilo!));
    }

    /// <summary>Il profilo del costruttore del progetto; se leggerlo fallisce, un profilo che non
    /// ammette nessuna bottega.</summary>
    private IProfiloCostruttore? ProfiloDi(string projectId)
    {
        if (profiloDi is null) return null;
        try
        {
            return profiloDi(projectId);
        }
        catch (Exception)
        {
            // Any exception from the lookup becomes ProfiloSconosciuto, whose AmmetteInBottega
            // always refuses. A failing lookup therefore ends in refusal, not in the name-only
            // path.
            return ProfiloSconosciuto;
        }
    }

    public static readonly IProfiloCostruttore ProfiloSconosciuto = new SenzaBottega();

    /// <summary>
    /// This profile refuses both compiling and workshop admission, lists no workshop operations and
    /// reports its environment as NonDisponibile.
    /// </summary>
    private sealed class SenzaBottega : IProfiloCostruttore
    {
        public string Id => "sconosciuto";
        public string Nome => "costruttore sconosciuto";
        public string Ambiente => "ambiente sconosciuto";
        public string PrefissoStrumenti => "";
        public string Unita => "unita'";
        public string UnitaPlurale => "unita'";
        public StatoAmbienteEngineering Stato => StatoAmbienteEngineering.SoloProfilo;
        public string NotaSulloStato => "";
        public IReadOnlyList<string> Estensioni => Array.Empty<string>();
        public long LimiteSorgenteByte => 0L;

        public (bool, string) PuoCompilare(string versioneProgetto) => (false, "costruttore sconosciuto");

        public (bool, string) AmmetteInBottega(string nome, string tipo, bool dichiarataDiSicurezza) =>
            (false, "il costruttore di questo progetto non e' fra quelli che Zalvoro conosce: nessuna bottega");

        public IReadOnlyList<string> OperazioniDiBottega => Array.Empty<string>();
        public string IstruzioniDelGiro => "";
    }
}
