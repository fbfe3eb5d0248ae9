/*
 * Turns recorded tool-call outcomes of a project's task into technical lessons, local corrections
 * and feedback, and searches a shared lesson catalogue over HTTP. Proposals and corrections first
 * check that the task belongs to the project, then pick events from the task's log and read each
 * tool call's JSON result to decide whether it succeeded. The chosen evidence is fingerprinted
 * with SHA-256 and stored with the draft or correction through the archive. Sharing a draft needs
 * explicit consent and the draft's current fingerprint. The store, clock and portal address are
 * shared with the PartecipazioneConoscenza instance the class creates, uses for feedback and
 * disposes.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>Project-bound technical knowledge: proposals from recorded proofs, local corrections and search of the shared catalogue.</summary>
public sealed class ConoscenzaDelBanco : IConoscenzaDelBanco, IDisposable
{
    private readonly ZalvoroStore _store;
    private readonly ArchivioConoscenza _archivio;
    private readonly IClock _clock;
    /// <summary>
    /// Portal base address with trailing slashes removed, so URLs built as "{_portale}/api/..." get
    /// a single slash; a null address stays null and is rejected by CercaAsync's Uri.TryCreate
    /// check.
    /// </summary>
    private readonly string _portale;
    private readonly HttpClient _http;
    /// <summary>
    /// Built from the same store, clock and portal as this class; RegistraRiscontroAsync delegates
    /// feedback to it and Dispose disposes it.
    /// </summary>
    public PartecipazioneConoscenza Automatica { get; }

    public ConoscenzaDelBanco(ZalvoroStore store, IClock clock, string portale, HttpMessageHandler? handler = null)
    {
        Automatica = new PartecipazioneConoscenza(store, clock, portale);
        _store = store;
        _archivio = new ArchivioConoscenza(store);
        _clock = clock;
        _portale = portale?.TrimEnd('/')!;
        // The default handler disables redirects and cookies; a supplied handler keeps its own
        // settings. Every request has a 20 s timeout, and a response body larger than 4 MiB fails
        // when it is buffered.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 4 * 1024 * 1024 };
    }

    /// <summary>
    /// Returns the latest event whose tool name contains "compila" or is esegui_comando or
    /// verifica_pacchetto, and throws unless that event completed with a positive result. Only the
    /// last such event counts, so an earlier success followed by a failure does not qualify.
    /// </summary>
    private TaskEvent UltimaProva(Project progetto, string taskId)
    {
        if (_store.GetTask(taskId)?.ProjectId != progetto.ProjectId) throw new ConoscenzaException("La prova deve appartenere a questa attività e commessa.");
        // NomeStrumento also names started, failed and indeterminate calls, so a later call that
        // is still running becomes the latest and is rejected by the Kind check below.
        var esito = _store.Events(taskId).LastOrDefault(e => NomeStrumento(e) is { } nome && (nome.Contains("compila") || nome is "esegui_comando" or "verifica_pacchetto"));
        if (esito is null) throw new ConoscenzaException("Prima della proposta serve una compilazione, un comando di prova o una verifica di pacchetto conclusa nel registro di questa attività.");
        if (esito.Kind != TaskEventKind.ToolCallCompleted) throw new ConoscenzaException("L'ultima verifica non ha un esito conclusivo positivo. Riprovare prima di proporre una lezione.");
        var pc = esito.Payload<ToolCallCompletedPayload>();
        using var doc = JsonDocument.Parse(pc.ResultJson);
        var e = doc.RootElement;
        // Vero accepts only a JSON true, not the string "true" or 1; Zero needs an integer that
        // fits in Int32 and equals 0. A missing field counts as not true and not zero.
        bool Vero(string campo) => e.TryGetProperty(campo, out var a) && a.ValueKind == JsonValueKind.True;
        bool Zero(string campo) => e.TryGetProperty(campo, out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetInt32(out var v) && v == 0;
        // Example: {"riuscito":true,"codiceUscita":0} is positive for esegui_comando, but adding
        // "scaduto":true makes it negative. Any other tool, including compilations, needs
        // "errori":0, so a result without errori is not positive.
        var positivo = pc.ToolName == "esegui_comando" ? Vero("riuscito") && Zero("codiceUscita") && !Vero("scaduto") && !Vero("annullato")
            : pc.ToolName == "verifica_pacchetto" ? Vero("valido")
            : Zero("errori");
        if (!positivo) throw new ConoscenzaException("L'ultima verifica registrata non è riuscita: correggere e riprovare prima di proporre una lezione.");
        return esito;
    }

    public BozzaConoscenza Proponi(Project progetto, string taskId, LezioneTecnica lezione)
    {
        var prova = UltimaProva(progetto, taskId);
        // Replaces the customer and project names with "[commessa]", ignoring case; blank names
        // and names under 3 characters are skipped, and null text becomes empty. Example: customer
        // "Nord" turns "impianto nord" into "impianto [commessa]".
        string omissis(string? testo)
        {
            var sanitizzato = testo ?? "";
            foreach (var nome in new[] { progetto.Customer, progetto.Name }.Where(n => !string.IsNullOrWhiteSpace(n) && n.Length >= 3))
                sanitizzato = sanitizzato.Replace(nome, "[commessa]", StringComparison.OrdinalIgnoreCase);
            return sanitizzato;
        }
        // The with-expression builds a new lesson with only the three free-text fields sanitised;
        // every other field is copied as it is.
        lezione = lezione with { Problema = omissis(lezione.Problema), Soluzione = omissis(lezione.Soluzione), Verifica = omissis(lezione.Verifica) };
        // Lowercase hex SHA-256 of the proof's stored payload JSON, 64 characters. The provenance
        // "task:seq:tool:hash", such as "t1:42:esegui_comando:<hash>", ties the draft to that
        // exact event.
        var impronta = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(prova.PayloadJson))).ToLowerInvariant();
        var proven = $"{taskId}:{prova.Seq}:{prova.Payload<ToolCallCompletedPayload>().ToolName}:{impronta}";
        return _archivio.SalvaBozza(progetto.ProjectId, lezione, proven, _clock.Now);
    }

    /// <summary>Validated technical experience from a current conclusive proof.</summary>
    public BozzaConoscenza ProponiTecnica(Project progetto, string taskId, string prodotto, string versione, string problema, string[] passi)
    {
        // Uses the same proof rules as Proponi but applies no name replacement; EsperienzaTecnica
        // builds the lesson, and the saved draft is then queued.
        var prova = UltimaProva(progetto, taskId);
        var pc = prova.Payload<ToolCallCompletedPayload>();
        // A proof from simulated drivers is not evidence from the real engineering tool; the method labels it accordingly.
        using var doc = JsonDocument.Parse(pc.ResultJson);
        // Only a JSON true in the proof result marks the proof as simulated.
        var simulato = doc.RootElement.TryGetProperty("simulato", out var s) && s.ValueKind == JsonValueKind.True;
        // Example: a compilation whose result has "simulato":true is labelled
        // "compilazione_simulata"; without it, "compilazione". Command and package proofs keep
        // their own labels whatever simulato says.
        var metodo = pc.ToolName switch { "esegui_comando" => "comando", "verifica_pacchetto" => "pacchetto", _ => simulato ? "compilazione_simulata" : "compilazione" };
        var esperienza = new EsperienzaTecnica(prodotto, versione, problema, passi, metodo);
        var impronta = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(prova.PayloadJson))).ToLowerInvariant();
        var proven = $"{taskId}:{prova.Seq}:{pc.ToolName}:{impronta}";
        var bozza = _archivio.SalvaBozza(progetto.ProjectId, esperienza.Lezione(), proven, _clock.Now);
        // The draft is saved before Accoda is called, so the queue receives the stored draft with
        // its id.
        _archivio.Accoda(bozza, esperienza, _clock.Now);
        return bozza;
    }

    public IReadOnlyList<BozzaConoscenza> Bozze(string progetto) => _archivio.Bozze(progetto);

    /// <summary>
    /// Sharing is allowed only with consent and a fingerprint equal to the draft's current one, so
    /// a text changed after the user reviewed it is refused. Controllata() is run on the lesson
    /// before the draft is returned.
    /// </summary>
    public BozzaConoscenza DaCondividere(string progetto, string id, string impronta, bool consenso)
    {
        // SingleOrDefault throws InvalidOperationException if two drafts in the project share the
        // id.
        var bozza = Bozze(progetto).SingleOrDefault(x => x.Id == id) ?? throw new ConoscenzaException("Bozza non trovata in questa commessa.");
        if (!consenso || bozza.Impronta != impronta) throw new ConoscenzaException("Controllare il testo e confermare la condivisione di questa versione.");
        bozza.Lezione.Controllata();
        return bozza;
    }

    public async Task<ContributoConoscenza> CondividiAsync(string progetto, string id, string impronta, bool consenso,
        Func<LezioneTecnica, CancellationToken, Task<ContributoConoscenza>> invia, CancellationToken ct)
    {
        // The caller-supplied invia does the sending. The draft is marked sent only after the
        // receipt's fingerprint matches; if invia throws or the receipt differs, nothing is
        // recorded.
        var bozza = DaCondividere(progetto, id, impronta, consenso);
        var ricevuta = await invia(bozza.Lezione, ct);
        if (ricevuta.Impronta != bozza.Impronta) throw new ConoscenzaException("La ricevuta non corrisponde al testo inviato.");
        _archivio.SegnaInvio(progetto, id, ricevuta.Id);
        return ricevuta;
    }

    /// <summary>Exact search on the validated catalogue, paginated according to the server's binding contract.</summary>
    public async Task<IReadOnlyList<LezionePubblicata>> CercaAsync(string prodotto, string versione, string cerca, CancellationToken ct)
    {
        // Product and version must not be blank, and the search text is limited to 2000
        // characters.
        if (string.IsNullOrWhiteSpace(prodotto) || string.IsNullOrWhiteSpace(versione) || cerca.Length > 2000)
            throw new ConoscenzaException("Indicare prodotto e versione; la ricerca può contenere fino a 2000 caratteri.");
        // && binds before ||, so only https is accepted, or plain http when the host is loopback.
        if (!Uri.TryCreate(_portale, UriKind.Absolute, out var uri) || uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback))
            throw new ConoscenzaException("Serve un portale HTTPS configurato per consultare la conoscenza condivisa.");
        // All pages are collected before filtering. Product and version are compared ignoring
        // case, with only the arguments trimmed. Lessons with a positive Punteggio are kept,
        // ordered by score, then by Utili − NonApplicabili − 2×Segnalazioni, then newest first,
        // capped at 10. Example: with equal scores, 5 useful and 1 report gives 3, which ranks
        // below 4 useful and no reports.
        var tutte = new List<LezionePubblicata>();
        long dopo = 0;
        // The linked source caps the whole paging loop at 30 s in total, on top of the 20 s per
        // request, and still honours the caller's cancellation.
        using var scadenza = CancellationTokenSource.CreateLinkedTokenSource(ct);
        scadenza.CancelAfter(TimeSpan.FromSeconds(30));
        while (true)
        {
            // Paging starts at dopo=0 and follows each page's cursor until it is null. Example:
            // cursors 50, 120, null give requests with dopo 0, 50 and 120.
            using var risposta = await _http.GetAsync($"{_portale}/api/conoscenza/catalogo?dopo={dopo}", scadenza.Token);
            if (!risposta.IsSuccessStatusCode) throw new ConoscenzaException("La conoscenza condivisa non è disponibile: nessuna lezione recuperata.");
            var pagina = await risposta.Content.ReadFromJsonAsync<PaginaConoscenza>(JsonOpts.Default, scadenza.Token)
                ?? throw new ConoscenzaException("Catalogo non leggibile.");
            foreach (var item in pagina.Lezioni)
            {
                // Each lesson's fingerprint is recomputed and compared with the one the server
                // sent; one mismatch aborts the whole search with no partial result.
                if (item.Lezione.Impronta() != item.Impronta) throw new ConoscenzaException("Impronta della lezione non valida.");
                tutte.Add(item);
            }
            if (pagina.Dopo == null) break;
            // The cursor must strictly increase, so a server that repeats or lowers it causes an
            // exception instead of an endless loop.
            if (pagina.Dopo <= dopo) throw new ConoscenzaException("Indice del catalogo non valido.");
            dopo = pagina.Dopo.Value;
        }
        // Recency ordering remains tie-breaking after the contract-defined ratings.
        return tutte
            .Where(l => string.Equals(l.Lezione.Prodotto, prodotto.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(l.Lezione.Versione, versione.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(l => RicercaConoscenza.Punteggio(cerca, l.Lezione) > 0)
            .OrderByDescending(l => RicercaConoscenza.Punteggio(cerca, l.Lezione))
            .ThenByDescending(l => l.Utili - l.NonApplicabili - 2 * l.Segnalazioni)
            .ThenByDescending(l => l.PubblicataIl).Take(10).ToArray();
    }

    /// <summary>
    /// HttpClient built with a handler disposes that handler by default, so a handler passed to the
    /// constructor is released here as well.
    /// </summary>
    public void Dispose()
    {
        Automatica.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// Uses the same task-to-project check as UltimaProva and returns the task's whole event log.
    /// </summary>
    private IReadOnlyList<TaskEvent> EventiCorrezione(Project progetto, string taskId)
    {
        if (_store.GetTask(taskId)?.ProjectId != progetto.ProjectId) throw new ConoscenzaException("Registro non appartenente a questa attività e commessa.");
        return _store.Events(taskId);
    }

    /// <summary>Extracts the CallId and tool name of a conclusive outcome, rejecting anything else.</summary>
    private static (string callId, string nome) Chiamata(TaskEvent e) => e.Kind switch
    {
        TaskEventKind.ToolCallCompleted => (e.Payload<ToolCallCompletedPayload>().CallId, e.Payload<ToolCallCompletedPayload>().ToolName),
        TaskEventKind.ToolCallFailed => (e.Payload<ToolCallFailedPayload>().CallId, e.Payload<ToolCallFailedPayload>().ToolName),
        _ => throw new ConoscenzaException("Serve un esito conclusivo registrato, non un messaggio dell'agente.")
    };

    /// <summary>Tool name of any tool-call event; null for other events.</summary>
    internal static string? NomeStrumento(TaskEvent e) => e.Kind switch
    {
        TaskEventKind.ToolCallStarted => e.Payload<ToolCallStartedPayload>().ToolName,
        TaskEventKind.ToolCallCompleted => e.Payload<ToolCallCompletedPayload>().ToolName,
        TaskEventKind.ToolCallFailed => e.Payload<ToolCallFailedPayload>().ToolName,
        TaskEventKind.ToolCallIndeterminate => e.Payload<ToolCallIndeterminatePayload>().ToolName,
        _ => null
    };

    /// <summary>Verification outcome when it can be derived from the recorded payload.
    /// Null for payloads of an unknown shape: an unusable outcome must not cause a crash.</summary>
    private static bool? EsitoVerifica(TaskEvent e)
    {
        // Three-valued: false for a failed call, null for any event that is not a completed call,
        // otherwise derived from the result.
        if (e.Kind == TaskEventKind.ToolCallFailed) return false;
        if (e.Kind != TaskEventKind.ToolCallCompleted) return null;
        var pc = e.Payload<ToolCallCompletedPayload>();
        using var doc = JsonDocument.Parse(pc.ResultJson);
        var r = doc.RootElement;
        bool Vero(string campo) => r.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.True;
        int? Numero(string campo) => r.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
        // For commands the result is never null: a missing or non-numeric field makes the outcome
        // false.
        if (pc.ToolName == "esegui_comando") return Vero("riuscito") && Numero("codiceUscita") == 0 && !Vero("scaduto") && !Vero("annullato");
        // For package checks, valido must be a JSON boolean; any other shape gives null.
        if (pc.ToolName == "verifica_pacchetto") return r.TryGetProperty("valido", out var v)
            && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : null;
        // Compile tools give errori == 0 when errori is an Int32, otherwise null, as does any
        // other tool. Example: tia_compila with "errori":2 gives false.
        return pc.ToolName.Contains("compila") && Numero("errori") is { } n ? n == 0 : null;
    }

    /// <summary>Evidence that may ground a local correction (successful or failed, with its outcome).</summary>
    public IReadOnlyList<object> ProveCorrezione(Project progetto, string taskId)
    {
        // Takes the last 100 completed or failed calls and pairs each with the nearest earlier
        // request carrying the same CallId; tentativoSeq and effetto are null when no request is
        // found.
        var eventi = EventiCorrezione(progetto, taskId);
        return eventi.Where(e => e.Kind is TaskEventKind.ToolCallCompleted or TaskEventKind.ToolCallFailed).TakeLast(100)
            .Select(e =>
            {
                // Only a history lookup: the complete argument comparison is done by the check on registration.
                var (callId, nomeProva) = Chiamata(e);
                var richiesta = eventi.LastOrDefault(x => x.Seq < e.Seq && x.Kind == TaskEventKind.ToolCallRequested && x.Payload<ToolCallRequestedPayload>().CallId == callId);
                return (object)new { seq = e.Seq, tool = nomeProva, esitoUtile = EsitoVerifica(e), valida = e.Kind == TaskEventKind.ToolCallCompleted,
                    tentativoSeq = richiesta?.Seq, effetto = richiesta?.Payload<ToolCallRequestedPayload>().Effect.ToString() };
            }).ToArray();
    }

    /// <summary>Local corrections of the project, the most recent first.</summary>
    public IReadOnlyList<CorrezioneLocale> Correzioni(string progetto) => _archivio.Correzioni(progetto);

    /// <summary>Local feedback of one hit, by project evidence.</summary>
    public async Task<bool> RegistraRiscontroAsync(Project progetto, string taskId, string id, string impronta, string esito, long prova, CancellationToken ct)
    {
        // The id must be 32 hex digits (Guid format "N"), the fingerprint 64 hex digits, and the
        // outcome one of three fixed words.
        var eventi = EventiCorrezione(progetto, taskId);
        if (!Guid.TryParseExact(id, "N", out _) || impronta.Length != 64 || !impronta.All(Uri.IsHexDigit)
            || esito is not ("utile" or "non_applicabile" or "errata")) throw new ConoscenzaException("Lezione o riscontro non valido.");
        // For usefulness, the linked verification must be one of its own current recorded outcomes.
        if (esito != "non_applicabile")
        {
            // "non_applicabile" needs no evidence; the other two must name a seq that exists in
            // this task's log.
            var verifica = eventi.SingleOrDefault(x => x.Seq == prova) ?? throw new ConoscenzaException("Prova non presente in questa attività.");
            // "utile" requires a true outcome and "errata" a false one; an outcome that cannot be
            // derived (null) matches neither.
            if (EsitoVerifica(verifica) != (esito == "utile")) throw new ConoscenzaException("Il riscontro non corrisponde all'esito della prova.");
            var nome = Chiamata(verifica).nome;
            // Any later request for the same tool, even one that has not finished, makes this
            // proof stale.
            if (eventi.Any(x => x.Seq > prova && x.Kind == TaskEventKind.ToolCallRequested && x.Payload<ToolCallRequestedPayload>().ToolName == nome))
                throw new ConoscenzaException("Usare la verifica più recente per il riscontro.");
        }
        return await Automatica.RiscontroAsync(id, impronta, esito, ct);
    }

    /// <summary>Records a local correction, grounded on recorded evidence: the sequence error, attempt, conclusive verification.
    /// The details must not contain identifiers of the local project to be queued for sharing.</summary>
    public CorrezioneLocale RegistraCorrezione(Project progetto, string taskId, string prodotto, string versione, string problema, string[] passi,
        CorrezioneTecnica dettagli, RiferimentiCorrezione riferimenti)
    {
        // Details are normalised first, so the duplicate check below compares normalised values.
        dettagli = dettagli.Normalizzata();
        var eventi = EventiCorrezione(progetto, taskId);
        // Every reference must be a seq in this task's own log.
        var errore = Evento(riferimenti.Errore); var correzione = Evento(riferimenti.Correzione); var prova = Evento(riferimenti.Prova);
        TaskEvent Evento(long seq) => eventi.SingleOrDefault(e => e.Seq == seq) ?? throw new ConoscenzaException("Riferimento non presente nel registro di questa attività.");
        // Example: a failed compilation at seq 10, a correction at 14 and the same compilation
        // with "errori":0 at 20 pass; swapping 14 and 20 fails.
        if (!(errore.Seq < correzione.Seq && correzione.Seq < prova.Seq && EsitoVerifica(errore) == false && EsitoVerifica(prova) == true))
            throw new ConoscenzaException("Serve la sequenza errore, correzione conclusa e verifica positiva, in questo ordine.");
        var (ce, ne) = Chiamata(errore); var (cp, np) = Chiamata(prova); var (cc, nc) = Chiamata(correzione);
        // Error and proof must use the same tool, and all three CallIds must differ so that one
        // call cannot fill two roles.
        if (ne != np || new[] { ce, cp, cc }.Distinct().Count() != 3) throw new ConoscenzaException("La verifica deve ripetere lo strumento fallito; le tre operazioni devono essere distinte.");
        // The RECORDED request of each operation: its effect class and pinned target determine what may be taught.
        ToolCallRequestedPayload Tentativo(TaskEvent e) => eventi.LastOrDefault(x => x.Seq < e.Seq && x.Kind == TaskEventKind.ToolCallRequested
                && x.Payload<ToolCallRequestedPayload>().CallId == Chiamata(e).callId)?.Payload<ToolCallRequestedPayload>()
            ?? throw new ConoscenzaException("Richiesta dello strumento mancante: non è possibile collegare la prova al bersaglio.");
        // Each operation's recorded request is the nearest earlier one with its CallId; without
        // one, the method throws.
        var rErrore = Tentativo(errore); var rProva = Tentativo(prova); var rCorrezione = Tentativo(correzione);
        // A TIA compilation must name its CPU explicitly.
        if (ne == "tia_compila")
        {
            // Only for tia_compila: the error's arguments need a non-blank id_dispositivo string;
            // the argument comparison that follows carries this requirement over to the proof.
            using var schema = JsonDocument.Parse(rErrore.ArgumentsJson);
            if (!schema.RootElement.TryGetProperty("id_dispositivo", out var dispositivo) || dispositivo.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(dispositivo.GetString()))
                throw new ConoscenzaException("La compilazione TIA deve indicare esplicitamente la CPU: il bersaglio implicito non prova la corrispondenza.");
        }
        // Own normalisations (trim/case) would canonicalise BOTH sides before comparing, making equal what the executor considers unequal:
        // they are avoided, not even as a "relaxation".
        if (Argomenti(rErrore.ArgumentsJson) != Argomenti(rProva.ArgumentsJson) || rErrore.TargetFingerprint != rProva.TargetFingerprint)
            throw new ConoscenzaException("La prova riguarda parametri o bersaglio diversi dall'errore: non attribuire a questa correzione il successo.");
        // Only a completed correction of a supported tool and effect class can teach an experience.
        if (correzione.Kind != TaskEventKind.ToolCallCompleted
            || rCorrezione.Effect is not EffectClass.LocalWrite && nc != "esegui_comando"
            || nc is not ("scrivi_file_di_lavoro" or "logix_modifica_st_l5x" or "esegui_comando"
                or "tia_importa_blocco" or "tia_adotta_candidato_db" or "tia_hmi_importa" or "codesys_importa_visualizzazione"))
            throw new ConoscenzaException("L'evento indicato non documenta una correzione eseguita supportata.");
        // Commands are the one correction allowed without a LocalWrite effect; every correction
        // must be a completed call of a listed tool, and a correction command must also have
        // succeeded.
        if (nc == "esegui_comando" && EsitoVerifica(correzione) != true) throw new ConoscenzaException("Il comando di correzione non è riuscito.");
        // The conclusive verification must be the most recent: a later one would teach the wrong experience.
        if (eventi.Any(e => e.Seq > prova.Seq && e.Kind == TaskEventKind.ToolCallRequested && e.Payload<ToolCallRequestedPayload>().ToolName == np))
            throw new ConoscenzaException("Esiste una verifica successiva: usare l'esito più recente.");
        // Proofs from tia_ tools require the product to be exactly "tia", ordinal and
        // case-sensitive; other tools are not checked.
        if (np.StartsWith("tia_", StringComparison.Ordinal) && prodotto != "tia")
            throw new ConoscenzaException("Il prodotto dichiarato non corrisponde allo strumento della prova.");
        // The proof is a completed event here, because EsitoVerifica returns true only for
        // completed calls, so its completed payload can be read.
        using var doc = JsonDocument.Parse(prova.Payload<ToolCallCompletedPayload>().ResultJson);
        var simulato = doc.RootElement.TryGetProperty("simulato", out var s) && s.ValueKind == JsonValueKind.True;
        var metodo = np == "esegui_comando" ? "comando" : np == "verifica_pacchetto" ? "pacchetto" : simulato ? "compilazione_simulata" : "compilazione";
        var esperienza = new EsperienzaTecnica(prodotto, versione, problema, passi, metodo);
        // Lezione() is called only for its checks; if one throws, nothing is saved.
        _ = esperienza.Lezione(); // contract limits and identifiers of the project
        // Sorts only the top-level properties by name and serialises the values as they are, so
        // {"b":1,"a":2} equals {"a":2,"b":1}, but nested key order and value spelling still count.
        // JSON with a repeated key throws in ToDictionary.
        static string Argomenti(string json)
        {
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc.RootElement.EnumerateObject().OrderBy(p => p.Name).ToDictionary(p => p.Name, p => p.Value));
        }
        // Same lowercase SHA-256 hex of the payload JSON that the proposals use.
        string Hash(TaskEvent ack) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ack.PayloadJson))).ToLowerInvariant();
        // The provenance holds the task id, the seq and payload hash of the error, correction and
        // verification, and hashes of the three recorded requests in that order. The request
        // hashes stay uppercase hex because they are not lowercased.
        string Origine() => JsonSerializer.Serialize(new { tentativo = taskId, errore = new { seq = errore.Seq, ack = Hash(errore) },
            correzione = new { seq = correzione.Seq, ack = Hash(correzione) }, verifica = new { seq = prova.Seq, ack = Hash(prova) },
            operazioni = new[] { rErrore, rCorrezione, rProva }.Select(r => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(r, JsonOpts.Default))))).ToArray() }, JsonOpts.Default);
        var origine = Origine();
        // Idempotent: the same task, provenance, details, product and version return the existing
        // record without creating another draft.
        var esistente = _archivio.Correzioni(progetto.ProjectId).FirstOrDefault(c => c.TaskId == taskId && c.Provenienza == origine && c.Dettagli == dettagli
            && c.Prodotto == prodotto && c.Versione == versione);
        if (esistente != null) return esistente;
        // Unless queueing succeeds, the correction stays "locale" with this message.
        string? bozzaId = null; var stato = "locale"; var comunicazione = "Partecipazione non attiva; nessun invio.";
        try
        {
            const string sep = " ";
            var tutto = string.Join(sep, new[] { dettagli.Sintomo, dettagli.Causa, dettagli.Soluzione, dettagli.Condizioni });
            // Also checks the project id, with no minimum length; each identifier is
            // NFKC-normalised before the case-insensitive search, while the joined text is
            // searched unchanged.
            if (new[] { progetto.Customer, progetto.Name, progetto.ProjectId }.Where(n => !string.IsNullOrWhiteSpace(n))
                .Any(n => tutto.Contains(n.Normalize(NormalizationForm.FormKC), StringComparison.OrdinalIgnoreCase)))
                throw new ConoscenzaException("La scheda contiene un identificativo della commessa: resta locale.");
            // Only the shared copy uses PerInvio details; the local record keeps the full
            // normalised details.
            var esperienzaInvio = esperienza with { Dettagli = dettagli.PerInvio() };
            var bozza = _archivio.SalvaBozza(progetto.ProjectId, esperienzaInvio.Lezione(), origine, _clock.Now);
            bozzaId = bozza.Id;
            // When Accoda returns false, the state stays "locale" but the draft id is still
            // recorded.
            if (_archivio.Accoda(bozza, esperienzaInvio, _clock.Now)) { stato = "in_coda"; comunicazione = "Scheda ammessa all'invio automatico per revisione. Non pubblicata."; }
        }
        catch (ConoscenzaException e) { comunicazione = e.Message; }
        // A ConoscenzaException from the sharing block becomes the message and the local
        // correction is still saved with a new 32-hex id; other exceptions propagate.
        return _archivio.SalvaCorrezione(new CorrezioneLocale(Guid.NewGuid().ToString("n"), progetto.ProjectId, taskId, dettagli, prodotto, versione, origine, stato, comunicazione, bozzaId), _clock.Now);
    }
}
