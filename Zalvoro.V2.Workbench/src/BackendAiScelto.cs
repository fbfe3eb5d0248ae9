/*
 * Routes each conversation to an agent backend chosen by its AI profile: "account" conversations
 * share one backend, while local, managed and personal API conversations each get their own Codex
 * backend. ApriSessioneAsync pins the profile, checks the credential, then reuses or rebuilds the
 * conversation's route and maps the new session to that conversation. Later turn calls find the
 * backend through that mapping. Every backend is wired by Collega, which tracks running turns and
 * prefixes item and approval ids so that answers reach the backend that asked. A one-slot
 * semaphore serializes session opening and the managed disconnect, while event handlers write the
 * concurrent dictionaries from backend callbacks.
 */
using Zalvoro.V2.Codex;
using Zalvoro.V2.Core;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;

namespace Zalvoro.V2.Local;

/// <summary>
/// Un'esecuzione Codex separata per ogni modalità AI, così a ogni conversazione
/// resta esattamente il titolare scelto
/// e nessun backend viene ricreato mentre ha una sessione aperta.
/// </summary>
public sealed class BackendAiScelto : IBackendAgente
{
    private readonly OpzioniCodex _opzioni;
    private readonly string _portale;
    private readonly Func<string> _gettone;
    private readonly Func<string> _identita;
    private readonly Func<OpzioniCodex, IBackendAgente> _crea;
    private readonly Func<ConfigurazioneAi, CancellationToken, Task>? _verificaLocale;
    private readonly Func<ConfigurazioneAi, CollegamentoAiLocale>? _providerLocale;
    /// <summary>
    /// Conversation id to its route, which holds the backend, the profile it was built for and the
    /// credential fingerprint; a mismatch on reopen rebuilds the route.
    /// </summary>
    private readonly ConcurrentDictionary<string, Rotta> _conversazioni = new();
    /// <summary>
    /// Session id to conversation id, filled on each successful open and read by PerSessione,
    /// InterrompiAsync and ConversazioneAttiva.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _sessioni = new();
    /// <summary>
    /// Prefixed approval id to the backend that raised it and that backend's own id, so replies go
    /// back unprefixed to the right backend.
    /// </summary>
    private readonly ConcurrentDictionary<string, (IBackendAgente Backend, string Id)> _domande = new();
    /// <summary>
    /// Session ids with a turn in progress, kept up to date from turn start and end events; the
    /// byte value carries nothing.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _attivi = new();
    /// <summary>
    /// Serializes ApriSessioneAsync and ScollegaGestitaAsync so one cannot replace or dispose a
    /// route while the other is using it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Shared backend for "account" mode, created once in the constructor and disposed only in
    /// DisposeAsync.
    /// </summary>
    private readonly IBackendAgente _account;

    public PreferenzeAi Preferenze { get; }
    public string Nome => "codex";
    public ModoBackend Modo => ModoBackend.Codex;
    public string Generazione => _account.Generazione;
    /// <summary>
    /// Una conversazione salvata con API personale non deve invalidare la lista del conto Zalvoro.
    /// L'impronta del percorso e delle impostazioni cambia quando cambia davvero il collegamento.
    /// </summary>
    public string GenerazionePerConversazione(string id) => _conversazioni.TryGetValue(id, out var rotta)
        ? rotta.Backend.Generazione + ImprontaCredenziale(rotta.Profilo) + Preferenze.DellaConversazione(id)?
            .BudgetEuro.ToString(CultureInfo.InvariantCulture)
        : _account.Generazione;
    /// <summary>Una conversazione collegata resta attiva finché è aperta nell'app.</summary>
    public bool ConversazioneAttiva(string id) =>
        _sessioni.Any(x => x.Value == id && _attivi.ContainsKey(x.Key));

    public event Action<EventoAgente>? Evento;
    public event Action<ApprovazioneRichiesta>? Approvazione;
    public event Action<EsitoCollegamento>? Collegamento;

    public BackendAiScelto(
        OpzioniCodex opzioni,
        PreferenzeAi preferenze,
        string? portale = null,
        Func<string>? gettone = null,
        Func<OpzioniCodex, IBackendAgente>? crea = null,
        Func<string>? identita = null,
        Func<ConfigurazioneAi, CancellationToken, Task>? verificaLocale = null,
        Func<ConfigurazioneAi, CollegamentoAiLocale>? providerLocale = null)
    {
        _opzioni = opzioni;
        Preferenze = preferenze;
        // Trailing slashes are trimmed so appending "/api/ai/v1" gives a single slash; a missing
        // portal becomes empty, which makes "zalvoro" unavailable in ChiaveDisponibile.
        _portale = (portale ?? "").TrimEnd('/');
        // The default token and identity providers return null, and ChiaveDisponibile treats blank
        // or null as missing.
        _gettone = gettone ?? (() => null);
        _identita = identita ?? (() => null);
        _crea = crea ?? (o => new BackendCodex(o));
        _verificaLocale = verificaLocale;
        _providerLocale = providerLocale;
        // The account backend goes through Collega too, so its events feed the same turn tracking
        // and id prefixing.
        _account = Collega(_crea(_opzioni));
    }

    private IBackendAgente Collega(IBackendAgente b)
    {
        // A fresh prefix for each wired backend keeps item and approval ids from different
        // backends distinct in the merged event stream.
        var prefisso = Guid.NewGuid().ToString("n") + ":";
        b.Evento += e =>
        {
            // Turn start and end keep _attivi current; ConversazioneAttiva and
            // ScollegaGestitaAsync depend on it.
            if (e.Tipo == TipoEventoAgente.TurnoIniziato) _attivi[e.SessioneId] = 0;
            if (e.Tipo == TipoEventoAgente.TurnoConcluso) _attivi.TryRemove(e.SessioneId, out _);
            // Only partial-text and agent-message events get prefixed item ids; every other event
            // passes through unchanged.
            Evento?.Invoke(e.Tipo is TipoEventoAgente.TestoParziale or TipoEventoAgente.MessaggioAgente
                ? e with { ItemId = prefisso + e.ItemId }
                : e);
        };
        b.Approvazione += r =>
        {
            // The mapping is stored before the event is raised, so a reply arriving at once can
            // already find its backend.
            _domande[prefisso + r.Id] = (b, r.Id);
            Approvazione?.Invoke(r with { Id = prefisso + r.Id });
        };
        b.Collegamento += e => Collegamento?.Invoke(e);
        return b;
    }

    /// <summary>
    /// Without a conversation the global choice applies; a conversation with no stored profile
    /// falls back to account mode with a budget of 5.
    /// </summary>
    public ConfigurazioneAi Profilo(string? conversazione = null) => conversazione is null
        ? Preferenze.Leggi()
        : (Preferenze.DellaConversazione(conversazione)
           ?? new ConfigurazioneAi("account", "", "", "", 5m, null, null, null, false));
    /// <summary>
    /// "zalvoro" needs a portal, token and identity; any other mode such as "api" is usable when it
    /// names no variable or the named environment variable is non-blank.
    /// </summary>
    public bool ChiaveDisponibile(ConfigurazioneAi c) => c.Modalita switch
    {
        "account" => true,
        "locale" => true,
        "zalvoro" => _portale.Length > 0
                    && !string.IsNullOrWhiteSpace(_gettone())
                     && !string.IsNullOrWhiteSpace(_identita()),
        _ => c.VariabileChiave.Length == 0
             || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(c.VariabileChiave))
    };
    /// <summary>
    /// Only "zalvoro" uses the portal token and only "api" with a named variable reads the
    /// environment; every other case gives an empty credential.
    /// </summary>
    private string Credenziale(ConfigurazioneAi c) => c.Modalita == "zalvoro"
        ? _gettone() ?? ""
        : c.Modalita == "api" && c.VariabileChiave.Length > 0
            ? Environment.GetEnvironmentVariable(c.VariabileChiave) ?? ""
            : "";
    /// <summary>
    /// For "zalvoro" the trimmed, lowercased identity is added, so a new token, key or signed-in
    /// user changes the fingerprint and forces a rebuild or a refusal.
    /// </summary>
    private string ImprontaCredenziale(ConfigurazioneAi c) =>
        PreferenzeAi.Identificativo(Credenziale(c)
        + (c.Modalita == "zalvoro" ? "|" + _identita()?.Trim().ToLowerInvariant() : ""));

    public Task<StatoBackend> StatoAsync(CancellationToken ct) => StatoAsync(null, ct);
    /// <summary>
    /// A una conversazione si applica la scelta con cui è iniziata. Il riepilogo nella
    /// barra laterale chiama senza identificativo e mostra la scelta globale.
    /// </summary>
    public async Task<StatoBackend> StatoAsync(string? conversazione, CancellationToken ct)
    {
        var profilo = Profilo(conversazione);
        if (profilo.Modalita == "account") return await _account.StatoAsync(ct);
        if (profilo.Modalita == "locale")
        {
            // Local mode reports authenticated only if both callbacks were supplied; nothing is
            // contacted here.
            var configurato = _verificaLocale is not null && _providerLocale is not null;
            return new StatoBackend(Modo, configurato
                    ? StatoCollegamento.Autenticato : StatoCollegamento.Indisponibile,
                new ContoAgente("locale", null, profilo.Modello), null,
                configurato
                    ? "Modello locale configurato. Gli strumenti vengono verificati prima di aprire o riprendere il lavoro; nessun conto cloud o saldo Zalvoro viene usato."
                    : "La verifica e il collegamento del modello locale non sono configurati. Nessun altro fornitore viene usato.",
                _opzioni.Versione);
        }
        // Ownership is checked only for a specific conversation; the sidebar call without an id
        // skips it.
        if (profilo.Modalita == "zalvoro"
            && conversazione is not null
            && !Preferenze.TitolareCorrisponde(conversazione, _identita()))
            return new StatoBackend(
                Modo,
                StatoCollegamento.NonCollegato,
                ContoAgente.Nessuno,
                null,
                "Questa conversazione appartiene a un altro account Zalvoro. " +
                "Rientra con quell'account oppure crea una nuova conversazione.",
                _opzioni.Versione);
        // For the remaining modes, status reflects only whether the credential is present, not
        // whether the service answers.
        var connesso = ChiaveDisponibile(profilo);
        return new StatoBackend(Modo, connesso ? StatoCollegamento.Autenticato : StatoCollegamento.NonCollegato,
            new ContoAgente(profilo.Modalita == "zalvoro" ? "zalvoro" : "apiKey", null, profilo.Modello), null,
            connesso ? "Collegamento configurato: disponibilità e consumo saranno verificati all'invio."
                : profilo.Modalita == "zalvoro" ? "Accedi al portale Zalvoro per usare il saldo AI."
                : "La variabile d'ambiente " + profilo.VariabileChiave + " non contiene una chiave. Nessun altro conto sarà usato.", _opzioni.Versione);
    }

    public Task<AvvioCollegamento> AvviaCollegamentoAsync(CancellationToken ct) => _account.AvviaCollegamentoAsync(ct);
    /// <summary>Gli ID reali dei modelli del conto, letti dal catalogo di Codex.</summary>
    public async Task<IReadOnlyList<BackendCodex.ModelloDisponibile>> ModelliAccountAsync(CancellationToken ct)
        => _account is BackendCodex codex ? await codex.CatalogoAsync(ct) ?? [] : [];
    public Task AnnullaCollegamentoAsync(string idLogin, CancellationToken ct)
        => _account.AnnullaCollegamentoAsync(idLogin, ct);
    public async Task ScollegaAsync(CancellationToken ct) => await _account.ScollegaAsync(ct);
    /// <summary>Chiude tutte le conversazioni collegate al conto Zalvoro, comprese le sessioni già aperte.</summary>
    public async Task ScollegaGestitaAsync()
    {
        // Takes no token, so it always waits for the gate and cannot be cancelled.
        await _gate.WaitAsync();
        try
        {
            // The snapshot lets entries be removed from the dictionaries while looping.
            foreach (var (id, rotta) in _conversazioni.Where(x => x.Value.Profilo.Modalita == "zalvoro").ToArray())
            {
                foreach (var sessione in _sessioni.Where(x => x.Value == id)
                             .Select(x => x.Key).ToArray())
                {
                    // Only sessions with a running turn are interrupted; failures are ignored so
                    // the other sessions and the disposal still proceed.
                    if (_attivi.ContainsKey(sessione))
                        try { await rotta.Backend.InterrompiAsync(sessione, "", CancellationToken.None); }
                        catch { }
                    _attivi.TryRemove(sessione, out _);
                    _sessioni.TryRemove(sessione, out _);
                }
                // After disposal the route is removed, so the next open of that conversation
                // builds a new backend.
                await rotta.Backend.DisposeAsync();
                _conversazioni.TryRemove(id, out _);
            }
        }
        finally { _gate.Release(); }
    }

    public async Task<SessioneAgente> ApriSessioneAsync(RichiestaSessione r, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Fissa is told whether an existing session is being resumed.
            var profilo = Preferenze.Fissa(r.ConversazioneId,
                r.SessioneEsistente.Length > 0);
            // Local checking runs before the key check and throws for a local conversation when
            // the callbacks are missing.
            await VerificaLocaleAsync(r.ConversazioneId, ct);
            if (!ChiaveDisponibile(profilo))
                throw new InvalidOperationException((await StatoAsync(r.ConversazioneId, ct)).Motivo);
            if (profilo.Modalita == "zalvoro") Preferenze.FissaTitolare(r.ConversazioneId, _identita());
            var impronta = ImprontaCredenziale(profilo);
            // The route is reused only when both the fingerprint and the profile still match.
            if (!_conversazioni.TryGetValue(r.ConversazioneId, out var rotta)
                || rotta.Credenziale != impronta || rotta.Profilo != profilo)
            {
                // The shared account backend is never disposed here; any other old backend is
                // disposed only when no turn is running, otherwise opening fails.
                if (rotta is not null && rotta.Profilo.Modalita != "account")
                {
                    if (ConversazioneAttiva(r.ConversazioneId))
                        throw new InvalidOperationException("Il collegamento AI è cambiato durante il lavoro. Ferma il turno prima di riaprire la conversazione.");
                    await rotta.Backend.DisposeAsync();
                }
                rotta = new(profilo.Modalita == "account"
                        ? _account
                        : Collega(_crea(OpzioniPer(r, profilo))),
                    profilo, impronta);
                _conversazioni[r.ConversazioneId] = rotta;
            }
            // Only account mode replaces the requested model with the profile's model.
            var avvio = rotta.Backend.ApriSessioneAsync(profilo.Modalita == "account"
                ? r with { Modello = profilo.Modello } : r, ct);
            // Codex può sostituire un modello account chiuso dal catalogo del conto; la
            // conversazione memorizza il modello davvero usato, non quello richiesto.
            var s = await avvio;
            if (profilo.Modalita == "account")
                Preferenze.FissaModelloAccount(r.ConversazioneId, s.Modello);
            // Records the session so AvviaTurnoAsync and the other per-session calls find this
            // conversation's route.
            _sessioni[s.Id] = r.ConversazioneId;
            return s;
        }
        finally { _gate.Release(); }
    }

    public async Task VerificaLocaleAsync(string? conversazioneId, CancellationToken ct)
    {
        var profilo = Preferenze.DellaConversazione(conversazioneId);
        // Conversations without a profile or not in local mode need no check.
        if (profilo?.Modalita != "locale") return;
        if (_verificaLocale is null || _providerLocale is null)
            throw new InvalidOperationException("La verifica e il collegamento del modello locale sono obbligatori. Nessun altro fornitore viene usato.");
        await _verificaLocale(profilo, ct);
    }
    private OpzioniCodex OpzioniPer(RichiestaSessione r, ConfigurazioneAi c)
    {
        // Nessun fornitore profilo/config/env interroga l'account
        // né può sovrascrivere quello Zalvoro. Ciascuno usa solo il percorso dichiarato.
        var ambiente = new Dictionary<string, string>(_opzioni.Ambiente ?? new Dictionary<string, string>());
        if (c.Modalita == "locale")
        {
            // For a local conversation VerificaLocaleAsync has already thrown in ApriSessioneAsync
            // if this callback is missing.
            var locale = _providerLocale!(c);
            var endpoint = PreferenzeAi.EndpointLocale(locale.Provider.Endpoint);
            // The bridge may name either no key variable or the bridge token, nothing else.
            if (locale.Provider.VariabileChiave is not ("" or "ZALVORO_LOCAL_BRIDGE_TOKEN"))
                throw new InvalidOperationException("Il ponte del modello locale non può richiedere credenziali cloud.");
            // Provider values override inherited ones, then cloud credentials are stripped from
            // the merged environment.
            foreach (var (chiave, valore) in locale.Ambiente) ambiente[chiave] = valore;
            ClienteAppServer.RimuoviCredenzialiCloud(ambiente);
            // Each local conversation gets its own Codex home under a sibling "codex-locale"
            // folder named from the conversation id.
            return _opzioni with
            {
                Casa = Path.Combine(Path.GetDirectoryName(_opzioni.Casa)!,
                    "codex-locale", PreferenzeAi.Identificativo(r.ConversazioneId)),
                Modello = c.Modello, Ambiente = ambiente,
                SenzaCredenzialiCloud = true,
                Provider = locale.Provider with { Endpoint = endpoint }
            };
        }
        var id = c.Modalita == "zalvoro" ? "zalvoro-managed" : "zalvoro-personale";
        // The credential travels in an environment variable; with an empty credential the provider
        // is given no key variable at all.
        var varToken = Credenziale(c).Length > 0 ? "ZALVORO_AI_AUTH_TOKEN" : "";
        if (varToken.Length > 0) ambiente[varToken] = Credenziale(c);
        Dictionary<string, string>? intestazioni = null;
        // In managed mode the work id and budget go into the environment, and the header map names
        // those variables, e.g. budget 5m sets ZALVORO_AI_BUDGET_EUR to "5".
        if (c.Modalita == "zalvoro")
        {
            ambiente["ZALVORO_AI_WORK_ID"] = r.ConversazioneId;
            ambiente["ZALVORO_AI_BUDGET_EUR"] = c.BudgetEuro.ToString(CultureInfo.InvariantCulture);
            intestazioni = new()
            {
                ["X-Zalvoro-Work-Id"] = "ZALVORO_AI_WORK_ID",
                ["X-Zalvoro-Budget-Eur"] = "ZALVORO_AI_BUDGET_EUR"
            };
        }
        // Other conversations get homes under "codex-ai"; the base URL is the portal path for
        // "zalvoro" and the profile endpoint otherwise.
        return _opzioni with
        {
            Casa = Path.Combine(Path.GetDirectoryName(_opzioni.Casa)!, "codex-ai",
                PreferenzeAi.Identificativo(r.ConversazioneId)),
            Modello = c.Modello,
            Ambiente = ambiente,
            Provider = new ProviderCodex(
                id, c.Modalita == "zalvoro"
                        ? _portale + "/api/ai/v1"
                        : c.Endpoint, varToken, intestazioni,
                CapacitaAi.SforziResponses(c.Modello),
                c.Modalita == "zalvoro" ? 262144 : null, null)
        };
    }
    private IBackendAgente PerSessione(string id)
    {
        // An unknown session, or a route dropped by ScollegaGestitaAsync, requires reopening the
        // conversation.
        if (!_sessioni.TryGetValue(id, out var cid)
            || !_conversazioni.TryGetValue(cid, out var rotta))
            throw new InvalidOperationException(
                "Riapri la conversazione per riprendere il suo collegamento AI.");
        // The credential is checked again on every call, so a changed key or account stops the
        // session instead of going through.
        if (!ChiaveDisponibile(rotta.Profilo) || rotta.Credenziale != ImprontaCredenziale(rotta.Profilo))
            throw new InvalidOperationException(
                "Il collegamento AI della conversazione è cambiato. Riapri la conversazione; nessun altro conto è stato usato.");
        return rotta.Backend;
    }
    /// <summary>
    /// Fails once the backend's mapping is gone.
    /// </summary>
    private (IBackendAgente Backend, string Id) PerDomanda(string id) =>
        _domande.TryGetValue(id, out var v)
            ? v
            : throw new InvalidOperationException("La richiesta del motore non è più disponibile.");

    /// <summary>
    /// Session ids are passed through unprefixed; only items and approvals carry prefixes.
    /// </summary>
    public Task<string> AvviaTurnoAsync(string id, string testo, ModelIntensity intensita,
        IReadOnlyList<AllegatoTurno> allegati, CancellationToken ct) =>
        PerSessione(id).AvviaTurnoAsync(id, testo, intensita, allegati, ct);
    public Task<string> ReindirizzaTurnoAsync(string id, string turno, string testo,
        IReadOnlyList<AllegatoTurno>? allegati = null, CancellationToken ct = default) =>
        PerSessione(id).ReindirizzaTurnoAsync(id, turno, testo, allegati, ct);
    /// <summary>
    /// Unlike PerSessione there is no credential check, so a turn can still be stopped after
    /// credentials change; unknown sessions complete silently.
    /// </summary>
    public Task InterrompiAsync(string id, string turno, CancellationToken ct) =>
        _sessioni.TryGetValue(id, out var cid) && _conversazioni.TryGetValue(cid, out var rotta)
            ? rotta.Backend.InterrompiAsync(id, turno, ct) : Task.CompletedTask;
    public Task RispondiAsync(string id, DecisioneUmana decisione, string motivo, CancellationToken ct)
    { var t = PerDomanda(id); return t.Backend.RispondiAsync(t.Id, decisione, motivo, ct); }
    public Task RispondiADomandaAsync(string id,
        IReadOnlyDictionary<string, IReadOnlyList<string>> risposte, CancellationToken ct)
    { var t = PerDomanda(id); return t.Backend.RispondiADomandaAsync(t.Id, risposte, ct); }

    /// <summary>
    /// Merges the logs of each distinct BackendCodex, account included, keeping the last 200 lines.
    /// </summary>
    public IReadOnlyList<string> Registro =>
        _conversazioni.Values.Select(x => x.Backend)
            .Append(_account).Distinct().OfType<BackendCodex>()
            .SelectMany(x => x.Registro).TakeLast(200).ToArray();
    public async ValueTask DisposeAsync()
    {
        // Distinct disposes the shared account backend only once, even though every account route
        // points to it.
        foreach (var b in _conversazioni.Values.Select(x => x.Backend).Append(_account).Distinct())
            await b.DisposeAsync();
        _gate.Dispose();
    }

    /// <summary>
    /// Profile and credential fingerprint record what the backend was built for, so
    /// ApriSessioneAsync and PerSessione can spot changes.
    /// </summary>
    private sealed record Rotta(IBackendAgente Backend, ConfigurazioneAi Profilo, string Credenziale);
}
