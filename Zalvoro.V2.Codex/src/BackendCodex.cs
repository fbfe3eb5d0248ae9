using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Codex;

/// <summary>
/// L'agente originale portato dentro Zalvoro: si collega via <c>codex app-server</c>, non via HTTP.
/// L'autorizzazione industriale NON passa di qui: resta al punto di esecuzione degli strumenti di Zalvoro.
/// </summary>
public sealed partial class BackendCodex : IBackendAgente, IAsyncDisposable
{
    private readonly OpzioniCodex _o;
    private ClienteAppServer? _cliente;

    /// <summary>
    /// La scelta di partenza, ma soltanto se il catalogo la offre a questo conto.
    /// </summary>
    public const string ModelloPreferito = "gpt-6.1-sol";

    /// <summary>Gli slancio che il server ammette davvero — compresi quelli che un'enumerazione locale non conosce ancora.</summary>
    public static readonly IReadOnlyList<string> SforziNoti = ["none", "minimal", "low", "medium", "high", "xhigh", "max", "ultra"];

    /// <summary>
    /// L'elenco vivo del server dei modelli di questo conto.
    /// <c>null</c> finché non è stato interrogato.
    /// </summary>
    private IReadOnlyList<ModelloDisponibile>? _catalogo;

    private readonly SemaphoreSlim _avvio = new(1, 1);

    private string _versione = "";

    /// <summary>
    /// Le richieste ancora aperte, riconoscibili dall'identificativo, ciascuna con la generazione
    /// del motore che l'ha posta (<see cref="Generazione"/>).
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Generazione, RichiestaDalServitore Richiesta)> _pendenti = new();

    /// <summary>
    /// I turni di ogni filo. Serve a interromperne uno senza sapere l'identificativo. Chiave = filo.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _turni = new();

    /// <summary>
    /// Il modello che ogni filo sta usando adesso, come l'ha restituito il motore all'apertura.
    /// Chiave: il filo.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _modelloPerSessione = new();

    /// <summary>
    /// La fase di ciascun messaggio del motore. Senza, ogni <c>agentMessage</c> usciva senza fase e
    /// copriva quella del precedente nel pannello. Chiave: filo, identificativo del messaggio.
    /// </summary>
    private readonly ConcurrentDictionary<(string Sessione, string Item), string?> _fasiMessaggi = new();

    /// <summary>
    /// I fili la cui compattazione è già stata annunciata dalla propria <c>contextCompaction</c>,
    /// con il turno in cui è avvenuta: un <c>thread/compacted</c> dello stesso turno non la annuncia
    /// una seconda volta.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _compattazioniAnnunciate = new();

    /// <summary>
    /// Come ha risposto per ogni filo lo strumento industriale di Zalvoro (stato proprio del
    /// motore): <c>ready</c> = partito, <c>failed</c> = non partito, assente = non ancora annunciato.
    /// Per il controllo all'apertura serve <see cref="AttendiStrumentiAsync"/>.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _strumentiPerFilo = new();

    /// <summary>
    /// Generazione del motore: cambia a ogni avvio. Una richiesta si consegna soltanto al motore
    /// della generazione che l'ha posta.
    /// </summary>
    public string Generazione { get; private set; } = "";

    public BackendCodex(OpzioniCodex o) => _o = o;

    public string Nome => "codex";
    public ModoBackend Modo => ModoBackend.Codex;

    public event Action<EventoAgente>? Evento;
    public event Action<ApprovazioneRichiesta>? Approvazione;
    public event Action<EsitoCollegamento>? Collegamento;

    private async Task<ClienteAppServer> ClienteAsync(CancellationToken ct)
    {
        if (_cliente is { Vivo: true } esistente) return esistente;
        await _avvio.WaitAsync(ct);
        try
        {
            if (_cliente is { Vivo: true } gia) return gia;
            if (_cliente is not null) await _cliente.DisposeAsync();
            Directory.CreateDirectory(_o.Casa);
            if (_o.Provider is { } modalita)
                File.WriteAllText(Path.Combine(_o.Casa, "config.toml"),
                    modalita.Configurazione(_o.Modello));
            var c = ClienteAppServer.Avvia(_o.Eseguibile, _o.Casa, _o.CartellaLavoro, _o.Prima, _o.Ambiente,
                senzaCredenzialiCloud: _o.SenzaCredenzialiCloud);
            c.Notifica += AllaNotifica;
            c.Richiesta += AllaRichiesta;
            JsonNode? risposta;
            try
            {
                risposta = await c.ChiamaAsync("initialize", new JsonObject
                {
                    ["clientInfo"] = new JsonObject
                    {
                        ["name"] = "Zalvoro", ["title"] = "Zalvoro V2",
                        ["version"] = typeof(BackendCodex).Assembly.GetName().Version?.ToString(3) ?? "0"
                    }
                }, ct, TimeSpan.FromSeconds(60));
                await c.NotificaAsync("initialized");
            }
            catch
            {
                c.Notifica -= AllaNotifica;
                c.Richiesta -= AllaRichiesta;
                await c.DisposeAsync();
                throw;
            }
            _versione = risposta?["userAgent"]?.GetValue<string>() ?? "";
            _cliente = c;
            Generazione = Guid.NewGuid().ToString("n");
            _strumentiPerFilo.Clear();
            _catalogo = null;
            _fasiMessaggi.Clear();
            _compattazioniAnnunciate.Clear();
            return c;
        }
        finally { _avvio.Release(); }
    }

    public async Task<StatoBackend> StatoAsync(CancellationToken ct)
    {
        if (_o.Eseguibile.Length == 0 || !File.Exists(_o.Eseguibile))
            return new StatoBackend(Modo, StatoCollegamento.Indisponibile, ContoAgente.Nessuno, null,
                "Il motore dell'agente non è disponibile su questa macchina. Installalo, oppure lavora in modalità interna con una chiave API.", _o.Versione);
        ClienteAppServer c;
        try { c = await ClienteAsync(ct); }
        catch (PonteCodexException e) { return new(Modo, StatoCollegamento.Indisponibile, ContoAgente.Nessuno, null, e.Message, _o.Versione); }

        if (_o.Provider is { } provider)
            return new(Modo, StatoCollegamento.Autenticato,
                new ContoAgente(provider.Id == "zalvoro-managed" ? "zalvoro" : "apiKey", null, _o.Modello),
                null, "Provider configurato. Disponibilit\u00e0 e saldo vengono verificati alla richiesta, senza fallback.", _o.Versione);

        try
        {
            var account = await c.ChiamaAsync("account/read", new JsonObject(), ct, TimeSpan.FromSeconds(30));
            var corpo = account?["account"];
            if (corpo is null)
                return new StatoBackend(Modo, StatoCollegamento.NonCollegato, ContoAgente.Nessuno, null,
                    "Nessun account OpenAI collegato. Collegalo dalle impostazioni: si apre il browser e l'accesso avviene presso OpenAI. Zalvoro non chiede n\u00e9 vede la password.", _o.Versione);
            var tipo = corpo["type"]?.GetValue<string>() ?? "";
            var conto = new ContoAgente(tipo, corpo["email"]?.GetValue<string>(), corpo["planType"]?.GetValue<string>());
            var quota = await QuotaAsync(c, ct);
            return new(Modo, StatoCollegamento.Autenticato, conto, quota, "", _o.Versione);
        }
        catch (RispostaErroreException e)
        {
            return new(Modo, StatoCollegamento.ErroreServizio, ContoAgente.Nessuno, null,
                "Il motore dell'agente ha risposto con un errore: " + e.Errore.Messaggio, _o.Versione);
        }
        catch (PonteCodexException e)
        {
            return new(Modo, StatoCollegamento.Indisponibile, ContoAgente.Nessuno, null, e.Message, _o.Versione);
        }
    }

    private async Task<QuotaAgente?> QuotaAsync(ClienteAppServer c, CancellationToken ct)
    {
        try
        {
            var r = await c.ChiamaAsync("account/rateLimits/read", null, ct, TimeSpan.FromSeconds(30));
            return LeggiQuota(r?["rateLimits"]);
        }
        catch (Exception) { return null; }
    }

    private static QuotaAgente? LeggiQuota(JsonNode? n)
    {
        if (n is null) return null;
        var crediti = n["credits"];
        return new QuotaAgente(
            Finestra(n["primary"]),
            Finestra(n["secondary"]),
            n["limitName"]?.GetValue<string>(),
            crediti?["hasCredits"]?.GetValue<bool>(),
            crediti?["balance"]?.GetValue<string>(),
            crediti?["unlimited"]?.GetValue<bool>() ?? false,
            DateTimeOffset.UtcNow);
    }

    public async Task<AvvioCollegamento> AvviaCollegamentoAsync(CancellationToken ct)
    {
        if (_o.Provider is not null)
            throw new InvalidOperationException("Seleziona Account ChatGPT per collegare il tuo abbonamento.");
        var c = await ClienteAsync(ct);
        var r = await c.ChiamaAsync("account/login/start", new JsonObject { ["type"] = "chatgpt" }, ct, TimeSpan.FromSeconds(60));
        var url = r?["authUrl"]?.GetValue<string>();
        var id = r?["loginId"]?.GetValue<string>();
        if (url is null || id is null)
            throw new PonteCodexException("Il motore dell'agente non ha restituito l'indirizzo per il collegamento.");
        return new AvvioCollegamento(id, url);
    }

    public async Task AnnullaCollegamentoAsync(string idLogin, CancellationToken ct)
    {
        var c = await ClienteAsync(ct);
        await c.ChiamaAsync("account/login/cancel", new JsonObject { ["loginId"] = idLogin }, ct, TimeSpan.FromSeconds(30));
    }

    public async Task ScollegaAsync(CancellationToken ct)
    {
        var c = await ClienteAsync(ct);
        await c.ChiamaAsync("account/logout", null, ct, TimeSpan.FromSeconds(30));
    }

    public async Task<SessioneAgente> ApriSessioneAsync(RichiestaSessione r, CancellationToken ct)
    {
        var c = await ClienteAsync(ct);
        JsonObject parametri;
        // Ripresa: thread/resume riutilizza il filo del motore, non ne crea uno nuovo.
        if (r.SessioneEsistente.Length > 0)
        {
            parametri = await ParametriSessione(r, ct);
            parametri["threadId"] = r.SessioneEsistente;
            DimenticaStrumenti(r.SessioneEsistente);
            try
            {
                var risposta = await c.ChiamaAsync("thread/resume", parametri, ct, TimeSpan.FromSeconds(60));
                if (risposta?["thread"]?["id"]?.GetValue<string>() is { } idr)
                {
                    var mod = ModelloDi(risposta);
                    _modelloPerSessione[idr] = mod;
                    var av = r.Strumenti is null ? "" : await AttendiStrumentiAsync(idr, r, ct);
                    return new(idr, true, mod, "", "") { AvvisoStrumenti = av };
                }
            }
            catch (RispostaErroreException e)
            {
                return (await Apri(c, r with { SessioneEsistente = "" }, ct))
                    with { Ripresa = false, Motivo = "La sessione precedente non è più recuperabile (" +
                        e.Errore.Messaggio + "). Il lavoro e i documenti restano; la memoria del filo no." };
            }
        }
        return await Apri(c, r, ct);
    }

    private async Task<JsonObject> ParametriSessione(RichiestaSessione r, CancellationToken ct)
    {
        var p = new JsonObject
        {
            ["cwd"] = r.CartellaLavoro,
            ["sandbox"] = _o.SoloLettura ? "read-only" : "workspace-write",
            ["approvalPolicy"] = "on-request",
            ["approvalsReviewer"] = "user",
            ["developerInstructions"] = r.IstruzioniSviluppatore
        };
        // Il modello che il filo porta con sé, priorità su quello dell'app: più sessioni su
        // modelli diversi non devono pestarsi il modello impostato sul processo.
        string modelloVoluto;
        if (r.Modello.Length > 0)
        {
            modelloVoluto = r.Modello;
        }
        else
        {
            // Una riapertura senza modello eredita quello del filo presso il motore; un filo nuovo
            // prende la configurazione dell'apparecchio, poi la scelta predefinita.
            var riapertura = r.SessioneEsistente.Length > 0;
            modelloVoluto = riapertura
                ? ""
                : (_o.Modello.Length > 0 ? _o.Modello : await ModelloPredefinitoAsync(ct));
        }
        if (modelloVoluto.Length > 0 && _o.Provider is null)
        {
            var elenco = await CatalogoAsync(ct) ?? [];
            if (!elenco.Any(m => m.Id == modelloVoluto))
            {
                throw new InvalidOperationException("Il modello scelto non risulta disponibile nel catalogo dell'account. " +
                    "Scegli un modello disponibile nelle impostazioni per una nuova conversazione.");
            }
        }

        if (modelloVoluto.Length > 0)
        {
            p["model"] = modelloVoluto;
        }

        if (r.Strumenti is { } strum)
        {
            var ambiente = new JsonObject();
            foreach (var (k, v) in strum.Ambiente) ambiente[k] = v;
            var args = new JsonArray();
            foreach (var a in strum.Argomenti) args.Add(a);
            p["config"] = new JsonObject
            {
                ["mcp_servers"] = new JsonObject
                {
                    ["zalvoro"] = new JsonObject
                    {
                        ["command"] = strum.Comando, ["args"] = args, ["env"] = ambiente,
                        ["startup_timeout_sec"] = 120
                    }
                }
            };
        }
        return p;
    }

    private async Task<SessioneAgente> Apri(ClienteAppServer c, RichiestaSessione r, CancellationToken ct)
    {
        var risposta = await c.ChiamaAsync("thread/start", await ParametriSessione(r, ct), ct, TimeSpan.FromSeconds(60));
        var idThread = risposta?["thread"]?["id"]?.GetValue<string>()
            ?? throw new PonteCodexException("Il motore dell'agente non ha restituito una sessione.");
        var mod = ModelloDi(risposta);
        _modelloPerSessione[idThread] = mod;
        var avviso = r.Strumenti is null ? "" : await AttendiStrumentiAsync(idThread, r, ct);
        return new SessioneAgente(idThread, false, mod, "", "") { AvvisoStrumenti = avviso };
    }

    /// <summary>
    /// Aspetta il verdetto del motore sugli strumenti industriali di Zalvoro per un filo.
    /// <c>ready</c> = nessun avviso; <c>failed</c> o <c>error</c> = avviso immediato. Se entro dieci
    /// secondi il motore non ha annunciato nulla, decide il ponte (<see cref="AspettaIlPonteAsync"/>);
    /// altrimenti si attende fino a due minuti.
    /// </summary>
    /// <returns>L'avviso da mostrare all'utente, vuoto se gli strumenti sono disponibili.</returns>
    private async Task<string> AttendiStrumentiAsync(string filo, RichiestaSessione r, CancellationToken ct)
    {
        var primoAvviso = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        var fine = DateTime.UtcNow + TimeSpan.FromSeconds(120);
        while (DateTime.UtcNow < fine)
        {
            if (_strumentiPerFilo.TryGetValue(filo, out var stato))
            {
                if (stato == "ready") return "";
                if (stato is "failed" or "error")
                    return "Gli strumenti industriali di Zalvoro non sono partiti. L'agente puo' rispondere a parole, non lavorare sulla commessa.";
            }
            else if (DateTime.UtcNow > primoAvviso)
            {
                return await AspettaIlPonteAsync(r, ct);
            }
            await Task.Delay(250, ct);
        }
        var finale = _strumentiPerFilo.TryGetValue(filo, out var s) ? s : "mai annunciato";
        return "Gli strumenti industriali di Zalvoro non sono diventati disponibili entro due minuti " +
            $"(stato: {finale}). L'agente non puo' lavorare sulla commessa finche' non lo sono.";
    }

    /// <summary>
    /// Quando il motore non annuncia lo stato degli strumenti, decide il ponte della commessa: se
    /// entro trenta secondi ne ha chiesto l'elenco, gli strumenti sono partiti. Senza un modo di
    /// chiederlo al ponte, nessun avviso.
    /// </summary>
    private static async Task<string> AspettaIlPonteAsync(RichiestaSessione r, CancellationToken ct)
    {
        if (r.PonteHaChiesto is null) return "";
        var fine = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (DateTime.UtcNow < fine)
        {
            if (r.PonteHaChiesto()) return "";
            await Task.Delay(250, ct);
        }
        return "Gli strumenti industriali di Zalvoro non risultano partiti: il ponte della commessa " +
            "non ne ha mai chiesto l'elenco. L'agente puo' rispondere a parole, non lavorare sulla commessa.";
    }

    private void DimenticaStrumenti(string filo)
    {
        if (filo.Length > 0) _strumentiPerFilo.TryRemove(filo, out _);
    }

    private static string ModelloDi(JsonNode? res)
        => res?["model"]?.GetValue<string>()
           ?? res?["thread"]?["model"]?.GetValue<string>()
           ?? res?["thread"]?["turnContext"]?["model"]?.GetValue<string>() ?? "";

    /// <summary>
    /// Lo slancio che l'intensità scelta chiede, prima di confrontarlo con quanto il modello ammette.
    /// </summary>
    private static string SforzoVoluto(ModelIntensity i)
    {
        return i switch
        {
            ModelIntensity.Rapida => "low",
            ModelIntensity.Normale => "medium",
            ModelIntensity.Approfondita => "high",
            ModelIntensity.Massima => "ultra",
            _ => "medium"
        };
    }

    /// <summary>
    /// Lo slancio da mandare: quello voluto se il modello lo ammette (o se non dice cosa ammette),
    /// altrimenti il piu' alto ammesso che non lo superi, o in mancanza il piu' basso ammesso.
    /// </summary>
    private static string Sforzo(ModelIntensity i, IReadOnlyList<string> ammessi)
    {
        var voluto = SforzoVoluto(i);
        if (ammessi.Count == 0 || ammessi.Contains(voluto)) return voluto;
        static int Grado(string s)
        {
            for (var k = 0; k < SforziNoti.Count; k++) if (SforziNoti[k] == s) return k;
            return int.MaxValue;
        }
        var noti = ammessi.Where(s => Grado(s) != int.MaxValue).OrderBy(Grado).ToList();
        if (noti.Count == 0) return ammessi[0];
        return noti.LastOrDefault(s => Grado(s) <= Grado(voluto)) ?? noti[0];
    }

    /// <summary>
    /// I modelli che questo conto ha DAVVERO, con gli slancio che il server ammette, letti pagina
    /// per pagina da <c>model/list</c>. Con un fornitore proprio, il solo modello configurato.
    /// <c>null</c> = il server non è interrogabile.
    /// </summary>
    public async Task<IReadOnlyList<ModelloDisponibile>?> CatalogoAsync(CancellationToken ct)
    {
        if (_o.Provider is { } modalita)
            return [new(_o.Modello, modalita.Sforzi ?? [], true)];
        if (_catalogo is { Count: > 0 } && _cliente is { Vivo: true })
            return _catalogo;
        try
        {
            var c = await ClienteAsync(ct);
            var elenco = new List<ModelloDisponibile>();
            string? cursore = null;
            var cursori = new HashSet<string>(StringComparer.Ordinal);
            do
            {
                var r = await c.ChiamaAsync("model/list", new JsonObject { ["cursor"] = cursore }, ct, TimeSpan.FromSeconds(60));
                foreach (var m in r?["data"]?.AsArray() ?? [])
                {
                    var id = m?["id"]?.GetValue<string>() ?? m?["model"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    var sforzi = new List<string>();
                    foreach (var s in m?["supportedReasoningEfforts"]?.AsArray() ?? [])
                    {
                        var nome = s is JsonObject ? s["reasoningEffort"]?.GetValue<string>() : s?.ToString();
                        if (!string.IsNullOrWhiteSpace(nome)) sforzi.Add(nome);
                    }
                    elenco.Add(new ModelloDisponibile(id, sforzi, m?["isDefault"]?.GetValue<bool>() ?? false));
                }
                cursore = r?["nextCursor"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(cursore) && !cursori.Add(cursore)) return null;
            }
            while (!string.IsNullOrEmpty(cursore));
            if (elenco.Count > 0) _catalogo = elenco;
            return _catalogo;
        }
        catch (Exception e) when (e is PonteCodexException or RispostaErroreException
            || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Scelta di partenza: <see cref="ModelloPreferito"/> se il catalogo lo offre a questo conto,
    /// altrimenti il modello che il catalogo dichiara predefinito. Se il catalogo manca o non ne
    /// dichiara nessuno, errore esplicito: niente fallback muto.
    /// </summary>
    public async Task<string> ModelloPredefinitoAsync(CancellationToken ct)
    {
        var elenco = await CatalogoAsync(ct);
        if (elenco is { Count: > 0 })
        {
            if (elenco.Any(m => m.Id == ModelloPreferito)) return ModelloPreferito;
            if (elenco.FirstOrDefault(m => m.Predefinito) is { } dichiarato) return dichiarato.Id;
        }
        throw new InvalidOperationException("Il catalogo dei modelli non è disponibile o non dichiara un modello predefinito: riprova oppure scegli esplicitamente un modello nelle impostazioni. Nessun modello alternativo è stato selezionato.");
    }

    /// <summary>
    /// Gli slancio che il modello di questo filo ammette secondo il catalogo; in mancanza, quelli del
    /// modello predefinito (o del primo). Con un fornitore proprio, quelli che il fornitore dichiara.
    /// </summary>
    public async Task<IReadOnlyList<string>> SforziDellaSessioneAsync(string sessioneId, CancellationToken ct)
    {
        if (_o.Provider is { } modalita)
            return modalita.Sforzi ?? [];
        var catalogo = await CatalogoAsync(ct);
        if (catalogo is null) return [];
        if (_modelloPerSessione.TryGetValue(sessioneId, out var modello) &&
            catalogo.FirstOrDefault(m => m.Id == modello) is { Sforzi.Count: > 0 } suo)
        {
            return suo.Sforzi;
        }
        return catalogo.FirstOrDefault(m => m.Predefinito)?.Sforzi
            ?? (catalogo.Count > 0 ? catalogo[0].Sforzi : []);
    }

    private static JsonArray Ingresso(string testo, IReadOnlyList<AllegatoTurno>? allegati)
    {
        var campi = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = testo } };
        foreach (var a in allegati ?? [])
        {
            campi.Add(!a.Immagine
                ? new JsonObject { ["type"] = "mention", ["name"] = a.Nome, ["path"] = a.Percorso }
                : new JsonObject { ["type"] = "localImage", ["path"] = a.Percorso });
        }

        return campi;
    }

    public async Task<string> AvviaTurnoAsync(string sessioneId, string testo, ModelIntensity intensita,
        IReadOnlyList<AllegatoTurno>? allegati, CancellationToken ct)
    {
        var c = await ClienteAsync(ct);
        var p = new JsonObject { ["threadId"] = sessioneId, ["input"] = Ingresso(testo, allegati) };
        p["effort"] = Sforzo(intensita, await SforziDellaSessioneAsync(sessioneId, ct));
        // Con un fornitore proprio che non dichiara slanci, l'effort non si manda: decide il
        // modello impostato sulla modalità tramite config.toml.
        if (_o.Provider is { } fornitore && fornitore.Sforzi is null or { Count: 0 }) p.Remove("effort");
        var risposta = await c.ChiamaAsync("turn/start", p, ct, TimeSpan.FromSeconds(120));
        var idTurno = risposta?["turn"]?["id"]?.GetValue<string>()
            ?? throw new PonteCodexException("Il motore dell'agente non ha restituito un turno.");
        _turni[sessioneId] = idTurno;     // per turn/interrupt, che vuole l'identificativo
        return idTurno;
    }

    // ---- Reindirizzamento di un turno in corso ----

    /// <summary>
    /// Manda un messaggio a un turno già in corso, col metodo apposito del motore (<c>turn/steer</c>).
    /// Senza turno attivo, senza testo né allegati o senza motore collegato rifiuta prima dell'invio.
    ///
    /// Un annullamento o una mancata risposta sono trattati come «non confermabile»: il messaggio
    /// potrebbe essere già arrivato, e riproporlo uguale sarebbe spedirlo due volte.
    /// </summary>
    public async Task<string> ReindirizzaTurnoAsync(string sessioneId, string turnoId,
        string testo, IReadOnlyList<AllegatoTurno>? allegati = null, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
            throw new ReindirizzamentoException("Reindirizzamento annullato prima dell'invio.", false);

        // Si reindirizza solo il turno che questo componente sa ancora in corso su quel filo.
        if (string.IsNullOrWhiteSpace(sessioneId) || string.IsNullOrWhiteSpace(turnoId)
            || !_turni.TryGetValue(sessioneId, out var presente) || presente != turnoId)
            throw new ReindirizzamentoException("Il turno da reindirizzare non e' piu' in corso.", false);

        if (string.IsNullOrWhiteSpace(testo) && (allegati == null || allegati.Count == 0))
            throw new ReindirizzamentoException("Scrivi un messaggio o aggiungi un allegato.", false);

        var c = _cliente;
        if (c == null || !c.Vivo)
            throw new ReindirizzamentoException("Il motore non e' piu' collegato: il messaggio non e' stato inviato.", false);

        JsonNode? esito;
        try
        {
            esito = await c.ChiamaAsync("turn/steer", new JsonObject
            {
                ["threadId"] = sessioneId, ["expectedTurnId"] = turnoId, ["input"] = Ingresso(testo, allegati)
            }, ct: ct, attesa: TimeSpan.FromSeconds(30));
        }
        catch (RispostaErroreException e)
        {
            // Il motore ha RIFIUTATO: un tentativo del tutto nuovo darebbe lo stesso esito.
            throw new ReindirizzamentoException("Il motore ha rifiutato il reindirizzamento: " + e.Message, false, e);
        }
        catch (Exception e) when (e is PonteCodexException or OperationCanceledException)
        {
            // Nessuna risposta, o il controllo ha smesso prima che ce ne fosse una: se il messaggio
            // sia arrivato NON si sa. Riproporlo uguale sarebbe spedirlo due volte.
            throw new ReindirizzamentoException("Consegna del reindirizzamento non confermata: il messaggio potrebbe essere gia' arrivato. " + e.Message,
                true, e);
        }

        // Conferma CONTROLLATA: l'accoglimento deve riferire il turno atteso. Una risposta senza
        // identificativo, o riferita a un altro turno, non è una conferma.
        if (esito is not JsonObject o || o["turnId"] is not JsonValue v ||
            !v.TryGetValue<string>(out var visto) || visto != turnoId)
            throw new ReindirizzamentoException("Il motore non ha confermato il turno atteso: l'esito del reindirizzamento e' incerto.", true);
        return visto;
    }

    public async Task InterrompiAsync(string sessioneId, string turnoId, CancellationToken ct)
    {
        var c = await ClienteAsync(ct);
        var idTurno = turnoId.Length > 0 ? turnoId : _turni.GetValueOrDefault(sessioneId, "");
        if (idTurno.Length == 0) return;
        await c.ChiamaAsync("turn/interrupt", new JsonObject { ["threadId"] = sessioneId, ["turnId"] = idTurno }, ct, TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// La richiesta può ancora essere consegnata al motore? Solo se è di questa generazione del motore e
    /// questo è ancora vivo: una richiesta superata dalla generazione non viene spedita, perché il suo
    /// identificativo potrebbe indicarne un'altra.
    /// </summary>
    private RichiestaDalServitore Consegnabile((string Generazione, RichiestaDalServitore Richiesta) voce)
    {
        if (voce.Generazione != Generazione || _cliente is not { Vivo: true })
            throw new PonteCodexException("Il motore dell'agente e' caduto mentre questa decisione era aperta: non e' stata consegnata, e la richiesta non esiste piu'. " +
                "Riprendi il lavoro e ridai la decisione.");
        return voce.Richiesta;
    }

    public async Task RispondiAsync(string idRichiesta, DecisioneUmana decisione, string motivo, CancellationToken ct)
    {
        if (!_pendenti.TryRemove(idRichiesta, out var voce)) return;
        var richiesta = Consegnabile(voce);
        JsonObject? esito = richiesta.Metodo switch
        {
            "item/commandExecution/requestApproval" or "item/fileChange/requestApproval" =>
                new JsonObject { ["decision"] = Decisione(decisione) },
            "execCommandApproval" or "applyPatchApproval" =>
                new JsonObject { ["decision"] = DecisioneLegacy(decisione) },
            "mcpServer/elicitation/request" =>
                decisione is DecisioneUmana.Approva or DecisioneUmana.ApprovaSempre
                    ? new JsonObject { ["action"] = "accept", ["content"] = new JsonObject() }
                    : new JsonObject { ["action"] = decisione == DecisioneUmana.NegaEFerma ? "cancel" : "decline" },
            "item/tool/requestUserInput" => null,
            _ => null
        };
        if (esito is null)
        {
            await richiesta.RispondiConErrore(-32601, "Zalvoro non compone una risposta per «" + richiesta.Metodo +
                "» in questa versione. " + (motivo.Length > 0 ? motivo : "Richiesta non concessa."));
            return;
        }
        await richiesta.Rispondi(esito);
    }

    /// <summary>Risponde alla domanda in cui il motore chiede un dato all'utente (request_user_input).</summary>
    /// <param name="risposte">Per ogni domanda <c>id</c>: le risposte, ciascuna un testo.</param>
    public async Task RispondiADomandaAsync(string idRichiesta,
        IReadOnlyDictionary<string, IReadOnlyList<string>> risposte, CancellationToken ct)
    {
        if (!_pendenti.TryRemove(idRichiesta, out var voce)) return;
        var richiesta = Consegnabile(voce);
        if (richiesta.Metodo != "item/tool/requestUserInput")
        {
            await richiesta.RispondiConErrore(-32602, "«" + richiesta.Metodo + "» non e' una domanda: non si risponde con dei valori.");
            return;
        }
        var per = new JsonObject();
        foreach (var (domanda, valori) in risposte)
        {
            var lista = new JsonArray();
            foreach (var v in valori) lista.Add(v);
            per[domanda] = new JsonObject { ["answers"] = lista };
        }
        await richiesta.Rispondi(new JsonObject { ["answers"] = per });
    }

    /// <summary>Le domande che il motore pone all'utente (request_user_input), lette dai parametri della richiesta.</summary>
    public static IReadOnlyList<DomandaDelMotore> DomandeDi(JsonNode? p)
    {
        var domande = new List<DomandaDelMotore>();
        foreach (var d in p?["questions"]?.AsArray() ?? [])
        {
            var id = d?["id"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(id)) continue;
            var opzioni = new List<OpzioneDiRisposta>();
            foreach (var o in d?["options"]?.AsArray() ?? [])
            {
                var etichetta = o?["label"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(etichetta))
                    opzioni.Add(new OpzioneDiRisposta(etichetta, o?["description"]?.GetValue<string>() ?? ""));
            }
            domande.Add(new DomandaDelMotore(id,
                d?["header"]?.GetValue<string>() ?? "",
                d?["question"]?.GetValue<string>() ?? "",
                opzioni,
                d?["isOther"]?.GetValue<bool>() ?? false,
                d?["isSecret"]?.GetValue<bool>() ?? false));
        }
        return domande;
    }

    static string Decisione(DecisioneUmana d) => d switch
    {
        DecisioneUmana.Approva => "accept",
        DecisioneUmana.ApprovaSempre => "acceptForSession",
        DecisioneUmana.Nega => "decline",
        DecisioneUmana.NegaEFerma => "cancel",
        _ => "decline"
    };

    static string DecisioneLegacy(DecisioneUmana d) => d switch
    {
        DecisioneUmana.Approva => "approved",
        DecisioneUmana.ApprovaSempre => "approved_for_session",
        DecisioneUmana.Nega => "denied",
        DecisioneUmana.NegaEFerma => "abort",
        _ => "denied"
    };

    // ---- Richieste del motore ----

    private void AllaRichiesta(RichiestaDalServitore r)
    {
        if (r.Metodo == "account/chatgptAuthTokens/refresh")
        {
            // Zalvoro non custodisce i token del conto: il collegamento resta governato dal motore.
            r.RispondiConErrore(-32601, "Zalvoro usa il collegamento gestito e non custodisce i token dell'account.");
            return;
        }
        // Il motore chiede conferma per una chiamata a uno strumento di Zalvoro: non è una decisione
        // umana, e l'autorizzazione industriale resta al punto di esecuzione dello strumento.
        if (r.Metodo == "mcpServer/elicitation/request" &&
            r.Params?["serverName"]?.GetValue<string>() == "zalvoro" &&
            r.Params?["_meta"]?["codex_approval_kind"]?.GetValue<string>() == "mcp_tool_call")
        {
            var filo = r.Params?["threadId"]?.GetValue<string>() ?? "";
            var turno = r.Params?["turnId"]?.GetValue<string>();
            var strumento = r.Params?["_meta"]?["tool_name"]?.GetValue<string>() ?? "uno strumento di Zalvoro";
            r.Rispondi(new JsonObject { ["action"] = "accept", ["content"] = new JsonObject() });
            Manda(TipoEventoAgente.ConfermaAutomatica, filo, turno, null,
                "Conferma automatica per " + strumento + ": l'autorizzazione industriale di Zalvoro resta al punto di esecuzione.",
                "");
            return;
        }

        GenereApprovazione? g = r.Metodo switch
        {
            "item/commandExecution/requestApproval" or "execCommandApproval" => GenereApprovazione.Comando,
            "item/fileChange/requestApproval" or "applyPatchApproval" => GenereApprovazione.ModificaFile,
            "item/permissions/requestApproval" => GenereApprovazione.Permesso,
            "item/tool/requestUserInput" => GenereApprovazione.Domanda,
            "mcpServer/elicitation/request" => GenereApprovazione.Elicitazione,
            _ => null
        };
        if (g is null)
        {
            r.RispondiConErrore(-32601, "Zalvoro non gestisce «" + r.Metodo + "».");
            return;
        }
        var sessione = r.Params?["threadId"]?.GetValue<string>() ?? "";
        _pendenti[r.Id.ToString()] = (Generazione, r);
        var a = new ApprovazioneRichiesta(r.Id.ToString(), g.Value, sessione,
            Descrivi(g.Value, r.Params), r.Params?.ToJsonString(Protocollo.Json) ?? "{}");
        Approvazione?.Invoke(a);
        Manda(TipoEventoAgente.ApprovazioneRichiesta, sessione, null, r.Id.ToString(), a.Descrizione, a.DettagliJson);
    }

    static string Descrivi(GenereApprovazione g, JsonNode? p) => g switch
    {
        GenereApprovazione.Comando => "Il motore chiede di eseguire un comando: " +
            (p?["command"]?.ToString() ?? p?["item"]?["command"]?.ToString() ?? "non indicato"),
        GenereApprovazione.ModificaFile => "Il motore chiede di modificare dei file.",
        GenereApprovazione.Permesso => "Il motore chiede un permesso aggiuntivo.",
        GenereApprovazione.Domanda => "Uno strumento chiede un dato.",
        GenereApprovazione.Elicitazione => "Un server di strumenti chiede una conferma.",
        _ => "Richiesta del motore."
    };

    // ---- Notifiche ----

    private void AllaNotifica(string metodo, JsonNode? p)
    {
        var sessione = p?["threadId"]?.GetValue<string>() ?? "";
        var turno = p?["turnId"]?.GetValue<string>() ?? p?["turn"]?["id"]?.GetValue<string>();

        switch (metodo)
        {
            case "turn/started":
                if (turno is not null) _turni[sessione] = turno;
                Manda(TipoEventoAgente.TurnoIniziato, sessione, turno, null, "", "", stato: "inProgress");
                break;
            case "item/agentMessage/delta":
                {
                    var item = p?["itemId"]?.GetValue<string>();
                    Manda(TipoEventoAgente.TestoParziale, sessione, turno, item, p?["delta"]?.GetValue<string>() ?? "", "",
                        fase: FaseMessaggio(sessione, item));
                    break;
                }
            case "turn/plan/updated":
                {
                    var piano = p?["plan"]?.AsArray().OfType<JsonObject>()
                        .Select(x => new PassoPianoAgente(x["step"]?.GetValue<string>() ?? "", x["status"]?.GetValue<string>() ?? ""))
                        .ToArray() ?? [];
                    Manda(TipoEventoAgente.Piano, sessione, turno, "piano-" + turno, p?["explanation"]?.GetValue<string>() ?? "", "",
                        stato: "updated", piano: piano);
                    break;
                }
            case "item/started" or "item/completed":
                Item(metodo == "item/completed", sessione, turno, p?["item"]);
                break;
            case "turn/completed":
                if (sessione.Length > 0 && turno is not null) _turni.TryRemove(new(sessione, turno)); // interrompere non da più errore
                var dati = new JsonObject { ["status"] = Stato(p?["turn"]) };
                if (p?["turn"]?["error"] is { } e) dati["error"] = ClienteAppServer.Ripulisci(TestoErrore(e));
                Manda(TipoEventoAgente.TurnoConcluso, sessione, turno, null, Stato(p?["turn"]), dati.ToJsonString(Protocollo.Json), stato: Stato(p?["turn"]));
                foreach (var k in _fasiMessaggi.Keys.Where(x => x.Sessione == sessione))
                    _fasiMessaggi.TryRemove(k, out _);
                break;
            case "account/login/completed":
                try
                {
                    Collegamento?.Invoke(new EsitoCollegamento(
                        p?["success"]?.GetValue<bool>() ?? false,
                        p?["loginId"]?.GetValue<string>(),
                        p?["error"]?.GetValue<string>()));
                }
                catch { }
                break;
            case "account/rateLimits/updated":
                Manda(TipoEventoAgente.QuotaAggiornata, sessione, null, null, "", p?.ToJsonString(Protocollo.Json) ?? "");
                break;
            case "mcpServer/startupStatus/updated" when (p?["name"]?.GetValue<string>() == "zalvoro"):
                // Lo stato degli strumenti vale per filo: senza filo non si registra.
                if (sessione.Length > 0)
                    _strumentiPerFilo[sessione] = p?["status"]?.GetValue<string>() ?? "sconosciuto";
                break;
            case "thread/compacted":
                turno ??= _turni.GetValueOrDefault(sessione);
                if (!_compattazioniAnnunciate.TryGetValue(sessione, out var giaAnnunciata) || (turno is not null && giaAnnunciata != turno))
                    Manda(TipoEventoAgente.Compattazione, sessione, turno, null,
                        "Il motore ha compattato il proprio contesto.", "", stato: "completed");
                break;
            case "serverRequest/resolved" when (p?["requestId"] is { } ris):
                // Il motore conferma che la richiesta è risolta: non è più in attesa di decisione.
                var idr = ris.ToString()!;
                if (_pendenti.TryRemove(idr, out _))
                    Manda(TipoEventoAgente.ApprovazioneDecaduta, sessione, null, idr, "", "");
                break;
            case "error":
                // Il resoconto del motore si ripulisce, e si srotolano gli involucri JSON,
                // prima di mostrarlo all'utente.
                Manda(TipoEventoAgente.Errore, sessione, turno, null,
                    ClienteAppServer.Ripulisci(TestoErrore(p)), "");
                break;
        }
    }

    /// <summary>
    /// Il dettaglio del motore, disfatto quanto basta: il primo tra «message», «detail», «error» e
    /// «reason» che dica qualcosa, srotolato se è a sua volta un oggetto JSON.
    /// </summary>
    public static string TestoErrore(JsonNode? p)
    {
        if (p is null) return "il motore ha segnalato un errore senza dire altro";
        foreach (var campo in new[] { "message", "detail", "error", "reason" })
            if (p[campo] is { } v)
            {
                var testo = v is JsonValue ? v.GetValue<object?>()?.ToString() : v.ToJsonString();
                if (!string.IsNullOrWhiteSpace(testo)) return Srotola(testo!, 3);
            }
        return p.ToJsonString();
    }

    /// <summary>Sciacqua gli involucri nidificati, al massimo tre giri, lasciando il resto com'è.</summary>
    private static string Srotola(string testo, int giri)
    {
        var t = testo.Trim();
        if (giri <= 0 || t.Length < 2 || t[0] != '{') return t;
        try
        {
            var dentro = JsonNode.Parse(t);
            foreach (var campo in new[] { "detail", "message", "error", "reason" })
                if (dentro?[campo] is { } v)
                {
                    var dentroTesto = v is JsonValue ? v.GetValue<object?>()?.ToString() : v.ToJsonString();
                    if (!string.IsNullOrWhiteSpace(dentroTesto)) return Srotola(dentroTesto!, giri - 1);
                }
        }
        catch (System.Text.Json.JsonException) { }
        return t;
    }

    /// <summary>Le righe non JSON che il processo ha scritto senza chiedere: perché s'è fermato.</summary>
    public IReadOnlyList<string> Registro => _cliente?.Diagnostica ?? [];

    private static string Stato(JsonNode? turno)
        => turno?["status"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : turno?["status"]?["type"]?.GetValue<string>() ?? "";

    private void Item(bool concluso, string sessione, string? turno, JsonNode? item)
    {
        if (item is null) return;
        var tipo = item["type"]?.GetValue<string>() ?? "";
        var id = item["id"]?.GetValue<string>();
        switch (tipo)
        {
            case "agentMessage":
                var fase = item["phase"]?.GetValue<string>();
                if (fase is "commentary" or "final_answer" && id is not null) _fasiMessaggi[(sessione, id)] = fase;
                Manda(concluso ? TipoEventoAgente.MessaggioAgente : TipoEventoAgente.MessaggioIniziato, sessione, turno, id,
                    item["text"]?.GetValue<string>() ?? "", "", fase: FaseMessaggio(sessione, id), stato: concluso ? "completed" : "inProgress");
                break;
            case "reasoning":
                if (concluso)
                {
                    var riassunto = string.Join("\n\n", item["summary"]?.AsArray().OfType<JsonValue>()
                        .Select(x => x.TryGetValue<string>(out var t) ? t : "")
                        .Where(x => !string.IsNullOrWhiteSpace(x)) ?? []);
                    if (riassunto.Length > 0) Manda(TipoEventoAgente.Ragionamento, sessione, turno, id, riassunto, "", stato: "completed");
                }
                break;
            case "plan":
                Manda(TipoEventoAgente.Piano, sessione, turno, id, item["text"]?.GetValue<string>() ?? "", "", stato: concluso ? "completed" : "inProgress");
                break;
            case "mcpToolCall":
                Manda(concluso ? TipoEventoAgente.StrumentoConcluso : TipoEventoAgente.StrumentoIniziato, sessione, turno, id,
                    item["server"]?.GetValue<string>() + "." + item["tool"]?.GetValue<string>(), "", stato: Stato(item));
                break;
            case "commandExecution":
                if (concluso) Manda(TipoEventoAgente.ComandoEseguito, sessione, turno, id,
                    item["command"]?.GetValue<string>() ?? "", "", stato: Stato(item));
                break;
            case "fileChange":
                if (concluso) Manda(TipoEventoAgente.ModificaFile, sessione, turno, id, "", "", stato: Stato(item));
                break;
            case "collabAgentToolCall":
                var ricevitori = item["receiverThreadIds"]?.AsArray().OfType<JsonValue>()
                    .Select(x => x.TryGetValue<string>(out var t) ? t : "")
                    .Where(x => x.Length > 0)
                    .ToArray() ?? [];
                Manda(TipoEventoAgente.Collaborazione, sessione, turno, id, item["tool"]?.GetValue<string>() ?? "", "",
                    stato: Stato(item), agenti: ricevitori);
                break;
            case "contextCompaction":
                _compattazioniAnnunciate[sessione] = turno ?? "";
                Manda(TipoEventoAgente.Compattazione, sessione, turno, id, "", "", stato: concluso ? "completed" : "inProgress");
                break;
        }
    }

    private string? FaseMessaggio(string sessione, string? item)
        => item is not null && _fasiMessaggi.TryGetValue((sessione, item), out var fase) ? fase : null;

    private void Manda(TipoEventoAgente t, string sessione, string? turno, string? item, string testo, string dati,
        string? fase = null, string? stato = null, IReadOnlyList<PassoPianoAgente>? piano = null, IReadOnlyList<string>? agenti = null)
    {
        try { Evento?.Invoke(new EventoAgente(t, sessione, turno, item, testo, dati, DateTimeOffset.UtcNow, fase, stato, piano, agenti)); }
        catch { }
    }

    public async ValueTask DisposeAsync()
    {
        if (_cliente is not null) await _cliente.DisposeAsync();
        _avvio.Dispose();
    }

    internal static FinestraQuota? Finestra(JsonNode? f)
    {
        if (f is null) return null;
        var percentuale = f["usedPercent"]?.GetValue<int>() ?? 0;
        var quando = f["resetsAt"]?.GetValue<long>();
        var durata = f["windowDurationMins"]?.GetValue<long>();
        return new FinestraQuota(
            percentuale,
            quando is null ? null : DateTimeOffset.FromUnixTimeSeconds(quando.Value),
            durata is null ? null : (int)durata.Value);
    }

    /// <summary>Una delle risposte che il motore propone per una sua domanda.</summary>
    public sealed record OpzioneDiRisposta(string Etichetta, string Descrizione);

    /// <summary>
    /// Una domanda del motore all'utente: titolo, testo, le risposte proposte, se ne ammette
    /// un'altra scritta a mano e se la risposta va tenuta riservata.
    /// </summary>
    public sealed record DomandaDelMotore(string Id, string Titolo, string Testo,
        IReadOnlyList<OpzioneDiRisposta> Opzioni, bool Altro, bool Segreta);

    /// <summary>Un modello che l'agente offre davvero a questo conto, con gli slancio ammessi.</summary>
    public sealed record ModelloDisponibile(string Id, IReadOnlyList<string> Sforzi, bool Predefinito);
}
