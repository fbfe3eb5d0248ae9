using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Local;

namespace Zalvoro.V2.Cli;

/// <summary>
/// Il server MCP di Zalvoro: Claude Code chiama gli strumenti di un progetto e Zalvoro li esegue in quel
/// progetto, con il cancello in mezzo.
///
/// Il progetto non se lo sceglie il server parlando con Claude Code: lo si indica una volta sola, quando
/// si aggiunge il collegamento, con `--progetto`, e resta quello per tutta la sessione.
///
/// Il cancello non lo aggira nessuno. Uno strumento che vuole uno sì si blocca esattamente come dalla
/// finestra di Zalvoro; Claude Code legge «in attesa di assenso» e aspetta. L'assenso lo danno nella
/// finestra di Zalvoro (o nel terminale di Zalvoro, con /riprendi).
/// </summary>
public sealed class ServerMcp
{
    public static readonly TimeSpan AttesaPredefinita = TimeSpan.FromSeconds(100);

    /// <summary>La revisione del protocollo che usiamo se il client non ne porta una che conosciamo.</summary>
    public const string VersioneProtocollo = "2025-06-18";

    /// <summary>Le revisioni del protocollo che sappiamo parlare: se il client ne porta una di queste, si usa quella.</summary>
    public static readonly IReadOnlyList<string> VersioniSupportate =
    [
        "2025-06-18",
        "2024-11-05",
    ];

    /// <summary>Testo con cui si dice che l'assenso non è ancora arrivato: riconoscibile da chi ci legge.</summary>
    public const string InAttesa = "in attesa di assenso: rispondi nella finestra di Zalvoro";

    /// <summary>Il comando da dare a Claude Code perché il server sappia su che progetto lavorare.</summary>
    public const string ComandoDiAggiunta =
        "claude mcp add zalvoro -- zalvoro mcp --progetto \"<nome o id>\"";

    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Avanzamento di una chiamata in volo: in che fase è. Lo scrive la fase in corso (esecuzione o attesa
    /// di assenso), lo legge il filo dell'avanzamento e lo mette nelle notifiche; un riferimento volatile
    /// basta, perché si legge sempre un testo intero, quello nuovo o quello di prima.
    /// </summary>
    private sealed class Fase
    {
        private volatile string _testo = "in esecuzione in Zalvoro";
        public string Testo { get => _testo; set => _testo = value; }
    }

    private readonly object _penna = new();
    private readonly object _legame = new();

    // Apertura dell'attività e della conversazione per questa sessione: una alla volta, o se ne
    // aprirebbero due.
    private readonly SemaphoreSlim _apertura = new(1, 1);
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _attese =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, bool> _annullate = new(StringComparer.Ordinal);
    private Stream _uscita = Stream.Null;
    private CancellationToken _processo;
    private CancellationToken _fine;
    private Task? _riaggancio;
    private string _ultimaDiagnostica = "";
    private Project? _progetto;
    private Conversation? _conversazione;
    private AgentTask? _attivita;
    private IDisposable? _presenza;

    public ServerMcp(Workbench wb, OpzioniServerMcp opzioni)
    {
        _banco = wb;
        _opzioni = opzioni;
    }

    /// <summary>Identificativo della conversazione sotto la quale vanno queste chiamate di strumenti.</summary>
    public string? ConversazioneId => _conversazione?.ConversationId;

    /// <summary>Identificativo dell'attività sotto la quale vanno queste chiamate di strumenti.</summary>
    public string? AttivitaId => _attivita?.TaskId;

    private Workbench _banco;
    private OpzioniServerMcp _opzioni;

    /// <summary>A lavoro finito: chiude l'attività aperta e lascia la presenza del client.</summary>
    private void Chiudi()
    {
        try
        {
            var a = _attivita;
            if (a is not null) _banco.ChiudiLavoroClientMcp(a, "Claude Code ha chiuso «zalvoro mcp»: la sessione e' finita");
        }
        catch { }
        finally { _presenza?.Dispose(); _presenza = null; }
    }

    /// <summary>Legge un messaggio JSON-RPC per riga da <paramref name="ingresso"/> e risponde su <paramref name="uscita"/>, finché il client non chiude.</summary>
    public async Task<int> EseguiAsync(Stream ingresso, Stream uscita, CancellationToken ct = default)
    {
        _uscita = uscita;
        _processo = ct;
        using var basta = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _fine = basta.Token;
        var attese = new List<Task>();
        using var lettore = new StreamReader(ingresso, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        try
        {
            while (true)
            {
                string? riga;
                try { riga = await lettore.ReadLineAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (IOException) { break; }
                if (riga is null) break;                  // il client ha chiuso l'ingresso
                if (riga.Trim().Length == 0) continue;
                JsonNode? msg;
                try { msg = JsonNode.Parse(riga); }
                catch (JsonException) { Scrivi(Errore(null, -32700, "Riga non JSON: il server MCP di Zalvoro legge un messaggio JSON-RPC per riga.")); continue; }
                if (msg is JsonArray lotto) { RifiutaLotto(lotto); continue; }
                if (msg is not JsonObject richiesta) { Scrivi(Errore(null, -32600, "Messaggio non valido: serve un oggetto JSON-RPC.")); continue; }

                var id = richiesta["id"];
                var metodoNodo = richiesta["method"] as JsonValue;
                string? metodo = metodoNodo?.TryGetValue<string>(out var m) == true ? m : null;
                if (id is null) { try { Notifica(metodo, richiesta["params"]); } catch (Exception) { } continue; }
                if (metodo is null) { Scrivi(Errore(id, -32600, "Richiesta non valida: manca «method», come testo.")); continue; }

                if (metodo == "tools/call")
                {
                    // Una chiamata di strumenti può aspettare un assenso a lungo; se la aspettassimo in
                    // questo ciclo non si leggerebbe più niente, neanche l'annullamento del client. Va su un
                    // filo suo, e intanto il ciclo torna a leggere. Le risposte non si accodano a nessuno: le
                    // prevede così JSON-RPC, arrivano quando arrivano.
                    var errore = ParametriNonValidi(richiesta["params"]);
                    if (errore is not null) { Scrivi(Errore(id, -32602, errore)); continue; }
                    var chiave = id.ToJsonString();
                    bool gia;
                    _annullate.TryRemove(chiave, out gia);
                    var attesa = CancellationTokenSource.CreateLinkedTokenSource(basta.Token);
                    _attese[chiave] = attesa;
                    var parametri = richiesta["params"]?.DeepClone();
                    var idCopia = id.DeepClone();
                    attese.Add(Task.Run(async () =>
                    {
                        try
                        {
                            var risposta = await ChiamaAsync(parametri, attesa.Token);
                            if (!_annullate.TryRemove(chiave, out _)) Scrivi(Risultato(idCopia, risposta));
                        }
                        finally
                        {
                            _attese.TryRemove(chiave, out _);
                            attesa.Dispose();
                        }
                    }, CancellationToken.None));
                    // Ogni tanto, una passata a vuoto: così l'elenco non cresce per i fili finiti da un
                    // pezzo.
                    attese.RemoveAll(t => t.IsCompleted);
                    continue;
                }

                try
                {
                    var risposta = metodo switch
                    {
                        "initialize" => Risultato(id, Inizializza(richiesta["params"])),
                        "ping" => Risultato(id, new JsonObject()),
                        "tools/list" => Strumenti(id),
                        // Zalvoro non offre né risorse né modelli di prompt: li dichiara vuoti.
                        "resources/list" => Risultato(id, new JsonObject { ["resources"] = new JsonArray() }),
                        "resources/templates/list" => Risultato(id, new JsonObject { ["resourceTemplates"] = new JsonArray() }),
                        "prompts/list" => Risultato(id, new JsonObject { ["prompts"] = new JsonArray() }),
                        _ => Errore(id, -32601, "Il server MCP di Zalvoro non gestisce «" + metodo + "».")
                    };
                    Scrivi(risposta);
                }
                catch (Exception e) { Scrivi(Errore(id, -32603, e.GetBaseException().Message)); }
            }
        }
        finally
        {
            // Il client se n'è andato mentre una chiamata stava aspettando l'assenso: non avrà mai la sua
            // risposta, e aspettarla sarebbe tener vivo il server su un legame già chiuso.
            await basta.CancelAsync();
            try { await Task.WhenAll(attese); } catch (Exception) { }
            // Il riaggancio si ferma con la fine: lo si aspetta prima di chiudere.
            var riaggancio = _riaggancio;
            if (riaggancio is not null) try { await riaggancio; } catch (Exception) { }
            Chiudi();
        }
        // I problemi del lavoro sono in diagnostica, non detti qui.
        return 0;
    }

    private void RifiutaLotto(JsonArray lotto)
    {
        // Niente lotti: a ogni richiesta del lotto che ha un id, il suo errore; se nessuna ne ha, un errore
        // solo, se il lotto è vuoto o contiene altro che oggetti.
        var richieste = lotto.OfType<JsonObject>().Select(o => o["id"]).Where(i => i is not null).ToList();
        if (richieste.Count == 0)
        {
            if (lotto.Count == 0 || lotto.Any(e => e is not JsonObject))
                Scrivi(Errore(null, -32600, "I lotti JSON-RPC non sono supportati da questo server: una richiesta per riga."));
            return;
        }
        var risposte = new JsonArray();
        foreach (var r in richieste)
            risposte.Add(Errore(r, -32600, "I lotti JSON-RPC non sono supportati da questo server: una richiesta per riga."));
        Scrivi(risposte);
    }

    private void Notifica(string? metodo, JsonNode? parametri)
    {
        // L'unica notifica che conta: il client rinuncia a una chiamata in volo.
        if (metodo != "notifications/cancelled") return;
        if (parametri is not JsonObject p || p["requestId"] is not { } richiesta) return;
        var chiave = richiesta.ToJsonString();
        if (!_attese.TryGetValue(chiave, out var attesa)) return;
        _annullate[chiave] = true;
        try { attesa.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private static string? ParametriNonValidi(JsonNode? parametri)
    {
        // Uno strumento col nome dentro il messaggio e, volendo, i suoi parametri: niente altro.
        if (parametri is not JsonObject p) return "Parametri non validi: tools/call vuole un oggetto con «name» e «arguments».";
        if (p["name"] is not JsonValue nome || !nome.TryGetValue<string>(out var n) || n.Length == 0)
            return "Parametri non validi: manca «name», il nome dello strumento, come testo.";
        if (p["arguments"] is { } argomenti and not JsonObject)
            return "Parametri non validi: «arguments» deve essere un oggetto JSON, non un testo o un elenco.";
        return null;
    }

    private JsonObject Inizializza(JsonNode? parametri)
    {
        // Claude Code porta la sua revisione: la usiamo se la conosciamo, altrimenti la nostra.
        string? chiesta = null;
        if (parametri is JsonObject o2 && o2["protocolVersion"] is JsonValue v2 && v2.TryGetValue<string>(out var vv))
            chiesta = vv;
        var versione = chiesta is not null && VersioniSupportate.Contains(chiesta) ? chiesta : VersioneProtocollo;
        Project? progetto = Legame(out var problema);
        // Il pezzo sul metodo di lavoro viene da IstruzioniDelLavoro, per il progetto della sessione.
        var regole = progetto is not null
            ? RegoleDaClaudeCode(progetto) + "\n\n" + IstruzioniDelLavoro.Per(_banco, progetto)
            : problema;
        if (progetto is null) AvviaRiaggancio();
        return new JsonObject
        {
            ["protocolVersion"] = versione,
            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = true } },
            ["serverInfo"] = new JsonObject { ["name"] = "zalvoro", ["version"] = Workbench.Versione },
            ["instructions"] = regole,
        };
    }

    /// <summary>
    /// Le regole che Claude Code si porta addosso mentre lavora con Zalvoro: quel che gli strumenti
    /// suppongono ma non dicono.
    /// </summary>
    public static string RegoleDaClaudeCode(Project p) => $$"""
        ## Zalvoro, da Claude Code
        Sei collegato a Zalvoro con «zalvoro mcp» sulla commessa «{{p.Name}}» (cliente {{p.Customer}}, revisione {{p.Revision}}).
        Il progetto e' fissato all'avvio: nessun parametro lo cambia. Per un'altra commessa, dillo a chi lavora.
        Gli strumenti di Zalvoro sono l'unico modo per toccare la commessa: shell e file non vedono l'impianto.

        Assensi: quando uno strumento chiede un assenso, la persona risponde nella finestra di Zalvoro o nel
        terminale di Zalvoro (/riprendi), NON qui. La chiamata aspetta per un po'; se la risposta non arriva torna
        «{{InAttesa}}» e l'operazione NON e' stata eseguita. Non ripeterla in ciclo: dillo a chi lavora, e rifalla
        uguale solo dopo che ti ha detto di aver risposto. Se e' stata negata, cambia strada.

        Sempre: nessun trasferimento verso una CPU; l'engineering si fa su una copia di lavoro; un'operazione
        dall'esito incerto non si ripete, si dice. Quello che scrivi non e' un risultato: conta l'esito dello strumento.

        Il metodo di lavoro completo segue; rileggilo con elenca_skill e leggi_skill, e la memoria della
        commessa con leggi_memoria_progetto, prima di chiedere.
        """;

    private void AvviaRiaggancio()
    {
        if (_riaggancio is not null || string.IsNullOrWhiteSpace(_opzioni.Progetto)) return;
        var token = _fine;
        var intervallo = _opzioni.Riaggancio ?? TimeSpan.FromSeconds(2);
        _riaggancio = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try { await Task.Delay(intervallo, token); }
                catch (OperationCanceledException) { break; }
                try
                {
                    if (Legame(out _) is null) continue;
                    Scrivi(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/tools/list_changed" });
                }
                catch (Exception) { continue; }
                break;
            }
        }, CancellationToken.None);
    }

    /// <summary>Il progetto della sessione.</summary>
    private Project? Legame(out string problema)
    {
        lock (_legame)
        {
            problema = "";
            if (_progetto is not null) return _progetto;   // scelto all'avvio: quello resta
            if (string.IsNullOrWhiteSpace(_banco.Options.UserId))
            {
                problema = "Zalvoro non sa chi lavora su questa postazione: nessun utente nel banco. "
                    + "Apri Zalvoro sul terminale («zalvoro») su questa cartella dati e riprova.";
                return null;
            }
            var elenco = _banco.Store.ListProjects();
            var lista = elenco.Count == 0
                ? "Su questa postazione non c'e' ancora nessun progetto: crealo con «zalvoro» e «/nuovo <nome>», o dalla finestra di Zalvoro."
                : "Progetti su questa postazione: " + string.Join(", ", elenco.Select(x => $"«{x.Name}» ({x.ProjectId})")) + ".";
            if (string.IsNullOrWhiteSpace(_opzioni.Progetto))
            {
                problema = "Manca il progetto: il server MCP di Zalvoro lavora su un progetto solo, scelto all'avvio con --progetto. "
                    + "Aggiungilo con: claude mcp add zalvoro -- zalvoro mcp --progetto \"<nome o id>\", poi ricollega il server con /mcp. "
                    + "L'elenco dei progetti di questa postazione lo vede chi lavora, non questo server: dal terminale «zalvoro», poi /progetti.";
                Diagnostica(problema + " " + lista);
                return null;
            }

            // Si cerca il progetto indicato: per identificativo, poi per nome esatto, poi per parte del nome.
            var scelto = _opzioni.Progetto.Trim();
            var trovati = elenco.Where(x => string.Equals(x.ProjectId, scelto, StringComparison.OrdinalIgnoreCase)).ToList();
            if (trovati.Count == 0) trovati = elenco.Where(x => string.Equals(x.Name, scelto, StringComparison.OrdinalIgnoreCase)).ToList();
            if (trovati.Count == 0) trovati = elenco.Where(x => x.Name.Contains(scelto, StringComparison.OrdinalIgnoreCase)).ToList();
            if (trovati.Count == 1)
            {
                _progetto = trovati[0];
                try { _banco.ChiudiLavoriClientMcpFermi(_progetto.ProjectId); } catch (Exception) { }
                return _progetto;
            }

            problema = trovati.Count == 0
                ? $"Nessun progetto di questa postazione corrisponde a «{scelto}». "
                    + "L'elenco dei progetti di questa postazione lo vede chi lavora, non questo server: dal terminale «zalvoro», poi /progetti. "
                    + $"Per indicarne un altro: {ComandoDiAggiunta}, poi ricollega il server con /mcp. "
                    + "Se il progetto va ancora creato («zalvoro», poi /nuovo <nome>), appena c'e' gli strumenti compaiono da soli."
                : $"«{scelto}» corrisponde a piu' di un progetto di questa postazione: indica l'identificativo esatto con {ComandoDiAggiunta}, poi ricollega il server con /mcp. "
                    + "L'elenco dei progetti di questa postazione lo vede chi lavora, non questo server: dal terminale «zalvoro», poi /progetti.";
            Diagnostica(problema + " " + lista);
            return null;
        }
    }

    /// <summary>Quello che non va, una volta sola per ogni testo diverso.</summary>
    private void Diagnostica(string testo)
    {
        var scrittore = _opzioni.Diagnostica;
        if (scrittore is null || testo == _ultimaDiagnostica) return;
        _ultimaDiagnostica = testo;
        try { scrittore.WriteLine("zalvoro mcp: " + testo); }
        catch (Exception) { }
    }

    private JsonObject Strumenti(JsonNode id)
    {
        // Chi lavora non ha ancora un progetto: elenco vuoto, e si dice al client di guardare di nuovo
        // quando ci sarà. Niente errore.
        Project? p;
        JsonArray elenco;
        string? problema;
        p = Legame(out problema);
        if (p is null) { AvviaRiaggancio(); return Risultato(id, new JsonObject { ["tools"] = new JsonArray() }); }
        elenco = new JsonArray();
        foreach (var t in _banco.ToolsFor(p.ProjectId).Definitions)
        {
            var voce = new JsonObject
            {
                ["name"] = t.Name,
                ["description"] = t.Description,
                ["inputSchema"] = JsonNode.Parse(t.JsonSchema().GetRawText())!,
            };
            // Gli strumenti che non toccano nulla dicono che non toccano nulla.
            if (t.Effect == EffectClass.ReadOnlyAnalysis)
                voce["annotations"] = new JsonObject { ["readOnlyHint"] = true };
            elenco.Add(voce);
        }
        return Risultato(id, new JsonObject { ["tools"] = elenco });
    }

    private async Task<JsonObject> ChiamaAsync(JsonNode? p, CancellationToken attesa)
    {
        // Se Claude Code ha dato un gettone di avanzamento, si torna a dire a intervalli in che fase si è
        // finché la chiamata non finisce: un silenzio lungo, i client lo disdicono.
        JsonNode? gettone = null;
        if (p is JsonObject o1 && o1["_meta"] is JsonObject o2 && o2["progressToken"] is JsonValue o3)
            gettone = o3.DeepClone();
        var fase = new Fase();
        using var basta = CancellationTokenSource.CreateLinkedTokenSource(_fine);
        var avanzamento = gettone is null ? Task.CompletedTask : AvanzamentoAsync(gettone, fase, basta.Token);
        try { return await ChiamaDentroAsync(p, attesa, fase); }
        finally
        {
            await basta.CancelAsync();
            try { await avanzamento; } catch (Exception) { }
        }
    }

    private async Task AvanzamentoAsync(JsonNode gettone, Fase fase, CancellationToken ct)
    {
        var intervallo = _opzioni.Avanzamento ?? TimeSpan.FromSeconds(20);
        var n = 0;
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(intervallo, ct); }
            catch (OperationCanceledException) { break; }
            Scrivi(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "notifications/progress",
                ["params"] = new JsonObject
                {
                    ["progressToken"] = gettone.DeepClone(),
                    ["progress"] = ++n,
                    ["message"] = fase.Testo,
                },
            });
        }
    }

    private async Task<JsonObject> ChiamaDentroAsync(JsonNode? p, CancellationToken attesa, Fase fase)
    {
        try
        {
            var nome = p?["name"]?.GetValue<string>() ?? "";
            var argomenti = p?["arguments"] is JsonObject o ? o.ToJsonString(Json) : "{}";
            var progetto = Legame(out var problema);
            if (progetto is null) return Testo(problema, errore: true);
            // Il cancello prima di tutto: se il lavoro non è consentito non si entra, e si dice perché.
            try { await _banco.Cancello.ControllaAsync(progetto.ProjectId, _processo); }
            catch (LavoroNonConsentito noconsentito) { return Testo(noconsentito.Rifiuto.Messaggio + " Dal terminale: «zalvoro», poi /licenza o /prova.", errore: true); }
            var attivita = await AttivitaAsync(progetto);
            var esecutore = _banco.EsecutorePer(progetto.ProjectId);

            var esito = await esecutore.EseguiAsync(attivita, progetto, NuovaChiamata(), nome, argomenti, null, _processo);
            ChiudiLeRichiestePrecedenti(attivita, esito);
            return esito.Esito == EsitoStrumento.ServeAssenso
                ? await AspettaAssensoAsync(esecutore, attivita, progetto, esito, nome, argomenti, attesa, fase)
                : Esito(esito);
        }
        catch (Exception e)
        {
            return Testo("Errore del server MCP di Zalvoro: " + e.GetBaseException().Message, errore: true);
        }
    }

    private async Task<AgentTask> AttivitaAsync(Project p)
    {
        await _apertura.WaitAsync();
        try
        {
            if (_attivita is not null) return _attivita;
            var ora = _banco.Clock.Now;
            _conversazione = _banco.Store.CreateConversation(new Conversation(
                Guid.NewGuid().ToString("n"), p.ProjectId, "Claude Code · " + ora.ToLocalTime().ToString("dd/MM HH:mm"), ora));
            _attivita = _banco.Store.CreateTask(new AgentTask(
                Guid.NewGuid().ToString("n"), _conversazione.ConversationId, p.ProjectId,
                "Lavoro da Claude Code (zalvoro mcp) per l'utente «" + _banco.Options.UserId
                    + "» di questa postazione: gli strumenti del progetto chiamati dal client, gli assensi dati qui.",
                AgentTaskStatus.Paused, StopReason.None, "", BudgetLimits.Default, ora, ora));
            var chiave = $"zalvoro-mcp-{Environment.ProcessId}-{Guid.NewGuid().ToString("n")[..8]}";
            _presenza = _banco.PresenzaClientMcp(chiave);
            _banco.Store.SessioniAgente.Registra(new SessioneRegistrata(
                _conversazione.ConversationId, p.ProjectId,
                ModoBackend.ClientMcp, chiave,
                "", ora, ora, ""));
            return _attivita;
        }
        finally { _apertura.Release(); }
    }

    private void ChiudiLeRichiestePrecedenti(AgentTask attivita, RisultatoEsecuzione esito)
    {
        foreach (var c in _banco.Store.Calls(attivita.TaskId))
            if (c.Status == "Requested" && c.CallId != esito.CallId
                && c.ToolName == esito.Strumento && c.Fingerprint == esito.Impronta)
                _banco.Store.MarkCallSuperseded(c.CallId, _banco.Clock.Now);
    }

    /// <summary>
    /// Lo strumento vuole uno sì: aspettiamo che nella finestra di Zalvoro lo diano (o lo neghino),
    /// guardando a intervalli; quando l'assenso c'è, la chiamata si rifà.
    /// </summary>
    private async Task<JsonObject> AspettaAssensoAsync(EsecutoreStrumenti esecutore, AgentTask attivita,
        Project progetto, RisultatoEsecuzione esito, string nome, string argomenti, CancellationToken attesa,
        Fase fase)
    {
        var intervallo = _opzioni.Controllo ?? TimeSpan.FromSeconds(1);
        var cronometro = Stopwatch.StartNew();
        fase.Testo = "in attesa di assenso nella finestra di Zalvoro";
        while (cronometro.Elapsed < _opzioni.AttesaAssenso)
        {
            try { await Task.Delay(intervallo, attesa); }
            catch (OperationCanceledException) { break; }
            var c = _banco.Store.Calls(attivita.TaskId).FirstOrDefault(x => x.CallId == esito.CallId);
            if (c is null) break;
            if (c.Status != "Requested")
                return Testo(c.Status == "Failed"
                        ? $"Negata nel banco di Zalvoro: «{c.Error}». {nome} NON e' stata eseguita. " +
                          "Non riprovare uguale: cambia strada, o chiedi a chi lavora."
                        : $"La richiesta di assenso per {nome} e' stata chiusa senza assenso ({c.Status}). " +
                          "NON e' stata eseguita.",
                    errore: true);
            var tolto = _banco.Cancello.Giudica(progetto.ProjectId);
            if (tolto is not null) return Testo(tolto.Messaggio + " " + nome + " NON e' stata eseguita.", errore: true);
            if (AssensoPresente(progetto, attivita, c))
            {
                _banco.Store.MarkCallSuperseded(c.CallId, _banco.Clock.Now);
                fase.Testo = "in esecuzione in Zalvoro, dopo l'assenso";
                var rifatta = await esecutore.EseguiAsync(attivita, progetto, NuovaChiamata(), nome, argomenti, null, _processo);
                if (rifatta.Esito != EsitoStrumento.ServeAssenso) return Esito(rifatta);
                esito = rifatta;
                fase.Testo = "in attesa di assenso nella finestra di Zalvoro";
            }
        }
        var titolo = _conversazione?.Title ?? "";
        return Testo(
            InAttesa + $" (progetto «{progetto.Name}», conversazione «{titolo}») oppure nel terminale di " +
            $"Zalvoro con /riprendi. {nome} ({esito.Classe}, impronta {esito.Impronta}) NON e' stata eseguita e " +
            "non lo sara' da sola: quando l'assenso c'e', rifai la stessa chiamata con gli stessi parametri. " +
            "Motivo della richiesta: " + esito.Motivo,
            errore: true);
    }

    /// <summary>La politica consente ora la chiamata in attesa: c'è un assenso che la copre.</summary>
    private bool AssensoPresente(Project progetto, AgentTask attivita, ZalvoroStore.ToolCallRow chiamata)
    {
        if (!_banco.ToolsFor(progetto.ProjectId).TryGet(chiamata.ToolName, out var handler)) return false;
        IReadOnlyDictionary<string, string> bersagli;
        try
        {
            using var doc = JsonDocument.Parse(chiamata.Arguments);
            bersagli = handler.AttributiBersaglio(progetto, doc.RootElement.Clone());
        }
        catch (Exception) { bersagli = new Dictionary<string, string>(); }
        var richiesta = new AuthorizationRequest(progetto, attivita.TaskId, chiamata.CallId,
            chiamata.ToolName, chiamata.Effect, chiamata.Arguments, chiamata.Fingerprint, bersagli);
        return _banco.Policy.Evaluate(richiesta, _banco.Clock.Now).Outcome == AuthorizationOutcome.Allowed;
    }

    private static string NuovaChiamata() => "mcp-" + Guid.NewGuid().ToString("n");

    private static JsonObject Esito(RisultatoEsecuzione e) => e.Ok
        ? Testo(string.IsNullOrEmpty(e.RisultatoJson) ? "{}" : e.RisultatoJson, errore: false)
        : Testo(e.Motivo.Length > 0 ? e.Motivo : "operazione non riuscita", errore: true);

    private static JsonObject Testo(string testo, bool errore) => new()
    {
        ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = testo } },
        ["isError"] = errore,
    };

    private static JsonObject Risultato(JsonNode id, JsonNode risultato) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id.DeepClone(),
        ["result"] = risultato,
    };

    private static JsonObject Errore(JsonNode? id, int codice, string messaggio) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id?.DeepClone(),
        ["error"] = new JsonObject { ["code"] = codice, ["message"] = messaggio },
    };

    /// <summary>Un messaggio per riga sull'uscita, uno alla volta; se l'uscita è chiusa, niente.</summary>
    private void Scrivi(JsonNode messaggio)
    {
        var dati = Encoding.UTF8.GetBytes(messaggio.ToJsonString(Json) + "\n");
        lock (_penna)
        {
            try
            {
                _uscita.Write(dati, 0, dati.Length);
                _uscita.Flush();
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
