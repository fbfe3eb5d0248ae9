/*
 * Runs the interactive line-based session of the `chat` verb. It prints a header and checks the
 * work gate, opens a project and a conversation, then reads terminal lines until the input ends,
 * the token is cancelled or the user exits. Plain lines reach the agent through Messaggio and
 * Gira, while slash lines are parsed by Comandi and dispatched by Esegui to handlers for projects,
 * sources, PLC, licence, trial, accounts, credits, settings and invoices. The open project, the
 * open conversation and the chosen intensity live in fields that most handlers read. Agent runs
 * print each stored event as it is appended, and they stop at authorization requests, which
 * ChiediAssensi shows in full before the run resumes.
 */
using System.Globalization;
using System.Net.Http.Json;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Local;
using Zalvoro.V2.Tools;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Cli;

/// <summary>La conversazione a righe sotto l'altro verbo, `chat`: si apre, aspetta, dà conto di
/// ogni passo (pronto, operazione, strumento, risultato) mentre il motore gira, si ferma da solo
/// alla prima operazione che chiede il tuo sì.</summary>
public sealed partial class Chat
{
    /// <summary>
    /// 24-bit ANSI foreground escapes that are passed to Pennello.Tinta. Grey marks secondary
    /// information, amber marks prompts and waits, yellow marks warnings, green marks success and
    /// red marks a denial.
    /// </summary>
    private const string Grigio = "\u001B[38;2;148;163;184m";
    private const string Ambra = "\u001B[38;2;245;158;11m";
    private const string Giallo = "\u001B[38;2;251;191;36m";
    private const string Verde = "\u001B[38;2;74;222;128m";
    private const string Rosso = "\u001B[38;2;248;113;113m";

    /// <summary>
    /// The workbench reached by every handler: store, gate, engine, commerce, licence and settings
    /// all hang off it.
    /// </summary>
    private readonly Workbench _wb;
    private readonly ITerminale _term;
    private readonly OpzioniChat _opzioni;
    /// <summary>
    /// Built once from the terminal's colour capability. Every coloured line goes through it.
    /// </summary>
    private readonly Pennello _p;
    /// <summary>
    /// Null until a project is opened. Most commands check it first and warn "Nessun progetto
    /// aperto" instead of acting.
    /// </summary>
    private Project? _progetto;
    /// <summary>
    /// Can stay null after a project opens if that project has no conversations. Messaggio then
    /// creates one the first time a message is sent.
    /// </summary>
    private Conversation? _conversazione;
    /// <summary>
    /// The intensity chosen in this session, seeded from the options. It is applied to each task
    /// just before it runs; null leaves the workbench's own setting untouched.
    /// </summary>
    private ModelIntensity? _intensita;

    public Chat(Workbench wb, ITerminale term, OpzioniChat opzioni)
    {
        _wb = wb; _term = term; _opzioni = opzioni;
        // The painter needs the terminal's colour flag, so it is built after _term is assigned.
        _p = new Pennello(_term.Colori);
        _intensita = _opzioni.Intensita;
    }

    /// <summary>
    /// The shown code has a single exit, so the method always returns 0, whether the input ended,
    /// the user typed /esci or the token was cancelled.
    /// </summary>
    public async Task<int> EseguiAsync(CancellationToken ct = default)
    {
        // The brand is optional. The header, the gate verdict and the opening of a project come
        // before the first prompt, in that order.
        if (_opzioni.Marchio) Marchio.Mostra(_term, _p);
        Intestazione();
        // Only reports why work is blocked; the loop still runs, so /licenza and /prova stay
        // reachable when the gate is closed.
        await AvvisaSeIlLavoroEFermo(ct);

        // The opening has to come before the knowledge question and the loop, because the prompt
        // shows the open project's name.
        ApriIniziale();

        // La conoscenza si chiede una volta sola, subito, non alla prima domanda: chi accetta non
        // aspetta per sapere se il suo accetto è servito, e chi non accetta sa già di che cosa si
        // tratta e che può cambiare idea in qualunque momento (/impostazioni conoscenza on|off).
        if (_opzioni.PrimaSceltaConoscenza && _wb.Conoscenza.Automatica.Disponibile && !_wb.Conoscenza.Automatica.Scelta.Scelta)
            await PartecipazioneConoscenza(primaScelta: true, ct);

        // The loop has three exits: cancellation, end of input (LeggiRiga returns null) and the
        // Esci verb.
        while (!ct.IsCancellationRequested)
        {
            var invito = Invito();
            var riga = _term.LeggiRiga(invito);
            // A null line means the input stream has ended, so the session closes the same way as
            // /esci.
            if (riga == null) break;

            // Analizza decides between a command verb and a plain message. A line the parser
            // treats as a message goes to the agent whole.
            var c = Comandi.Analizza(riga);
            if (c.Verbo == Verbo.Esci) break;
            if (c.Verbo == Verbo.Messaggio)
            {
                // An empty message is skipped without contacting the agent, and the prompt is
                // shown again.
                if (c.Testo.Length > 0)
                {
                    // When the terminal does not display what was typed, the text is echoed under
                    // a grey "tu" label, wrapped to the width minus the 4-column indent.
                    if (_term.EcoNecessaria)
                    {
                        _term.Riga(_p.Tinta(Grigio, "  tu"));
                        foreach (var r in Testo.AMandare(c.Testo, _term.Larghezza - 4)) _term.Riga("  " + r);
                    }
                    await Messaggio(c.Testo, ct);
                }
                continue;
            }
            // Every other verb, including unknown ones, goes through the Esegui switch.
            await Esegui(c, ct);
        }

        // On leaving, a blank line and a grey note say that the stored log keeps the work for the
        // next session.
        _term.Riga("");
        _term.Riga(_p.Tinta(Grigio, "Il lavoro resta nel registro: riaprendo si riprende da qui."));
        return 0;
    }

    /// <summary>
    /// Prints the two grey header lines: whether a model is configured plus the provider name, then
    /// the workbench's qualification notice.
    /// </summary>
    private void Intestazione()
    {
        var modello = _wb.ModelloConfigurato ? "motore collegato" : "nessun modello configurato";
        _term.Riga(_p.Tinta(Grigio, $"  {modello} · fornitore {_wb.Options.ProviderName} · /aiuto per i comandi"));
        // La qualifica si dice subito, prima di qualunque domanda.
        _term.Riga(_p.Tinta(Grigio, "  " + _wb.AvvisoSullaQualifica));
        // Only an ANSI terminal can report why colours are off. The reason is printed unpainted,
        // since colour is exactly what is missing.
        if (_term is TerminaleAnsi ansi && ansi.MotivoSenzaColori is { } motivo) _term.Riga("  (senza colori: " + motivo + ")");
        _term.Riga("");
    }

    // ----------- apertura -------------------------------------------------------------------

    private void ApriIniziale()
    {
        // Chooses which project to open at start. A requested project is looked up first by exact
        // id, ignoring case, and then by the first name that contains the text. For example,
        // "pompe" opens a project named "Stazione Pompe 2" when no id equals "pompe". A request
        // with no match warns and lists the projects.
        var progetti = _wb.Store.ListProjects();
        var scelto = _opzioni.Progetto;
        if (scelto is { Length: > 0 })
        {
            var p = progetti.FirstOrDefault(x =>
                    string.Equals(x.ProjectId, scelto, StringComparison.OrdinalIgnoreCase))
                ?? progetti.FirstOrDefault(x => x.Name.Contains(scelto, StringComparison.OrdinalIgnoreCase));
            if (p == null) { Avviso($"Nessun progetto corrisponde a «{scelto}»."); ElencaProgetti(); return; }
            Apri(p);
            return;
        }
        // Without a request, a lone project opens by itself. No projects prints the /nuovo hint,
        // and several are only listed, so _progetto stays null until the user picks one.
        if (progetti.Count == 1) { Apri(progetti[0]); return; }
        if (progetti.Count == 0)
        {
            _term.Riga(_p.Tinta(Grigio, "  Nessun progetto. /nuovo <nome> per crearne uno."));
            return;
        }
        ElencaProgetti();
    }

    /// <summary>
    /// Makes the project current and prints its name, customer, revision and id. It then picks a
    /// conversation and shows the PLC line only when a connection is declared.
    /// </summary>
    private void Apri(Project p)
    {
        _progetto = p;
        _term.Riga(_p.Forte("  " + p.Name) + _p.Tinta(Grigio, $"  {p.Customer} · rev. {p.Revision} · {p.ProjectId}"));
        var conversazioni = _wb.Store.ListConversations(p.ProjectId);
        // Se un client MCP ancora vivo aspetta assensi in una delle conversazioni, si apre quella;
        // altrimenti la prima dell'elenco.
        var mcp = conversazioni.FirstOrDefault(c => _wb.ConversazioneDiUnClientMcp(c.ConversationId)
                                                    && _wb.ClientMcpVivo(c.ConversationId)
                                                    && PendentiDelClientMcp(c.ConversationId).Count > 0);
        // Because the && conditions short-circuit, the pending assents are queried only for live
        // MCP conversations. Without one, the first listed conversation is used, or null if the
        // project has none.
        _conversazione = mcp ?? (conversazioni.Count > 0 ? conversazioni[0] : null);
        if (_conversazione != null)
        {
            // The intensity shown is the one the workbench stores for the conversation, not the
            // session field _intensita.
            _term.Riga(_p.Tinta(Grigio, $"  conversazione «{_conversazione.Title}» · intensità {_wb.IntensitaDi(_conversazione.ConversationId).ToString().ToLowerInvariant()}"));
            AvvisaSeClaudeCodeAspetta(_conversazione.ConversationId);
        }
        // Silent mode prints nothing when no PLC connection is declared, which keeps the opening
        // short.
        MostraCpu(silenzioso: true);
    }

    // ----------- Claude Code (il client MCP) e il suo lavoro a metà --------------------------

    /// <summary>Gli assensi pendenti di ogni attività della conversazione, ciascuno con l'attività
    /// che lo chiede.</summary>
    private List<(AgentTask Attivita, Workbench.RichiestaDiAssenso Assenso)> PendentiDelClientMcp(string conversazioneId) =>
        _wb.Store.ListTasks(conversazioneId)
            .SelectMany(t => _wb.AssensiPendenti(t.TaskId).Select(r => (Attivita: t, Assenso: r)))
            .ToList();

    /// <summary>Dice quanti assensi aspetta il client MCP in questa conversazione e come
    /// rispondere.</summary>
    private void AvvisaSeClaudeCodeAspetta(string conversazioneId)
    {
        // Conversations that do not belong to an MCP client get no notice at all.
        if (!_wb.ConversazioneDiUnClientMcp(conversazioneId)) return;
        var n = PendentiDelClientMcp(conversazioneId).Count;
        // The Italian plural is chosen by count: n = 1 gives "assenso", any other count gives
        // "assensi".
        if (n > 0) _term.Riga(_p.Tinta(Ambra, $"  Claude Code aspetta {n} assens{(n == 1 ? "o" : "i")}: /riprendi per rispondere."));
    }

    /// <summary>
    /// Answers, from this terminal, the assents an MCP client is waiting for. The agent loop stays
    /// with the client; only the permission decisions happen here.
    /// </summary>
    private void AssensiDelClientMcp(string conversazioneId)
    {
        var pendenti = PendentiDelClientMcp(conversazioneId);
        // With nothing pending, the StopDetail of each cancelled task is printed wrapped in amber,
        // so the user sees why the work stopped.
        if (pendenti.Count == 0)
        {
            Avviso("Claude Code non sta aspettando nessun assenso in questa conversazione.");
            // Le attività ferme al cancello del client MCP dicono perché sono ferme.
            foreach (var atc in _wb.Store.ListTasks(conversazioneId)
                         .Where(t => t.Stop == StopReason.Cancelled))
            {
                foreach (var r in Testo.AMandare(atc.StopDetail, _term.Larghezza - 4))
                    _term.Riga(_p.Tinta(Ambra, "  " + r));
            }
            return;
        }
        // Le richieste si chiedono raggruppate per attività.
        foreach (var gruppo in pendenti.GroupBy(x => x.Attivita.TaskId))
        {
            // All pairs in a group share one task, so the first pair supplies it. The requests are
            // copied into a list because ChiediAssensi takes an IReadOnlyList.
            var attivita = gruppo.First().Attivita;
            var richieste = new List<Workbench.RichiestaDiAssenso>();
            richieste.AddRange(gruppo.Select(x => x.Assenso));
            // If a group gets no answer at all, which happens only at end of input, the remaining
            // groups and the closing note are skipped.
            if (!ChiediAssensi(attivita, richieste)) return;
        }
        // Printed after every group is answered. It describes how the client's call resumes;
        // nothing is restarted from here.
        _term.Riga(_p.Tinta(Grigio, "  Se Claude Code sta ancora aspettando, la chiamata riparte da sola; se l'attesa è scaduta, riparte quando la rifà."));
    }

    private string Invito()
    {
        // With no project open, the prompt shows "zalvoro". Names are cut to 28 characters by
        // Testo.Tronca so the prompt stays short.
        var nome = _progetto == null ? "zalvoro" : _progetto.Name;
        // The leading newline leaves a blank line between the previous output and each prompt.
        return "\n" + _p.Tinta(Ambra, Testo.Tronca(nome, 28) + " › ");
    }

    // ----------- messaggio all'agente -------------------------------------------------------

    private async Task Messaggio(string testo, CancellationToken ct)
    {
        // A message needs an open project, because the task is created under the project's id.
        if (_progetto == null)
        {
            Avviso("Nessun progetto aperto: /progetti per l'elenco, /nuovo <nome> per crearne uno.");
            return;
        }

        // Una conversazione di Claude Code ha già il suo ciclo: da qui si risponde solo agli
        // assensi, con /riprendi.
        if (_conversazione != null && _wb.ConversazioneDiUnClientMcp(_conversazione.ConversationId))
        {
            Avviso("Questa conversazione e' del lavoro di Claude Code (zalvoro mcp): il ciclo dell'agente e' suo, e qui non parte un secondo agente sulla stessa attivita'. "
                 + "Da qui si danno o si negano gli assensi che Claude Code sta aspettando. Per lavorare con l'agente di Zalvoro apri una conversazione nuova. "
                 + "Qui: /nuova per una conversazione nuova, /riprendi per gli assensi.");
            return;
        }
        // The gate is checked before any task is created or touched, so a refused message leaves
        // no new task or event behind.
        if (!await CancelloAperto(_progetto.ProjectId, ct)) return;

        // Lazy creation: the first message in a project without conversations opens one titled
        // "Conversazione dal terminale".
        _conversazione ??= NuovaConversazione("Conversazione dal terminale");
        // Only the most recent task that is WaitingUser or Paused is continued. Earlier waiting
        // tasks in the same conversation are not picked up here.
        var attivita = _wb.Store.ListTasks(_conversazione.ConversationId)
            .LastOrDefault(t => t.Status is AgentTaskStatus.WaitingUser or AgentTaskStatus.Paused);

        AgentTask fa;
        if (attivita != null)
        {
            fa = attivita;
            ApplicaIntensita(fa);
            // The text is appended to the existing task as a UserMessage event with the workbench
            // clock's time, so the engine reads it as the next turn of that task.
            _wb.Store.AppendEvent(fa, TaskEventKind.UserMessage, _wb.Clock.Now, new UserMessagePayload(testo));
        }
        else
        {
            // The new task gets a 32-hex-digit id (Guid format "n"), the message as its request,
            // status Created, no stop reason, the default budget, and equal created and updated
            // times.
            fa = _wb.Store.CreateTask(new AgentTask(Guid.NewGuid().ToString("n"),
                _conversazione.ConversationId, _progetto.ProjectId, testo,
                AgentTaskStatus.Created, StopReason.None, "", BudgetLimits.Default,
                _wb.Clock.Now, _wb.Clock.Now));
            // Intensity is applied after CreateTask, because ScegliIntensita works on a task that
            // already exists.
            ApplicaIntensita(fa);
        }
        // A continued task and a new task both go through the same run loop.
        await Gira(fa, ct);
    }

    /// <summary>L'intensità scelta (`/intensita`) vale per il giro che si apre adesso e resta valida
    /// anche alle riprese dopo un assenso.</summary>
    private void ApplicaIntensita(AgentTask attivita)
    {
        // A null field means the user never picked an intensity, so the workbench keeps whatever
        // it already has for the task.
        if (_intensita is not { } i) return;
        _wb.ScegliIntensita(attivita, i);
    }

    // ----------- il motore che gira: passo per passo, mentre succede --------------------

    private async Task Gira(AgentTask attivita, CancellationToken ct)
    {
        // Drives a task through repeated engine rounds. A round can stop to wait for
        // authorization; once the user answers at least one request, another round starts. Every
        // other stop reason ends the loop after its usage summary.
        try
        {
            while (true)
            {
                // The gate is checked again at each round, because a subscription or trial can end
                // while the task waits for an answer.
                if (!await CancelloAperto(attivita.ProjectId, ct)) return;
                // RunAsync is wrapped so that events appended during the round are printed live,
                // filtered to this task.
                var esito = await ConEventiInDiretta(attivita.TaskId,
                    () => _wb.RunAsync(attivita.TaskId, attivita.ProjectId, ct));
                // The token and cost summary is printed after every round, including rounds that
                // end on a wait.
                Consuntivo(attivita.TaskId);

                // Si riparte solo se il motore aspetta assensi e almeno uno è stato dato.
                if (esito.Reason != StopReason.AuthorizationPending) return;
                var pendenti = _wb.AssensiPendenti(attivita.TaskId);
                // An AuthorizationPending stop with no pending requests ends the loop instead of
                // starting an empty round.
                if (pendenti.Count == 0) return;
                // The loop repeats only if ChiediAssensi got at least one answer. If the input
                // ended before the first answer, control goes back to the caller.
                if (!ChiediAssensi(attivita, pendenti)) return;
            }
        }
        catch (LavoroNonConsentito rifiuto) { MostraRifiuto(rifiuto.Rifiuto); }
    }

    /// <summary>Vero se si può lavorare; se il cancello dice altro stampa il perché e un
    /// comando sotto. Prima del giro e prima d'ogni ripresa — se un abbonamento scade o la prova
    /// finisce mentre l'agente sta fermo ad aspettare un assenso, la ripresa non deve proseguire.</summary>
    private async Task<bool> CancelloAperto(string? progettoId, CancellationToken ct)
    {
        // A passing check returns true. A LavoroNonConsentito refusal is printed with its hint and
        // turned into false; any other exception propagates.
        try { await _wb.Cancello.ControllaAsync(progettoId, ct); return true; }
        catch (LavoroNonConsentito rifiuto) { MostraRifiuto(rifiuto.Rifiuto); return false; }
    }

    /// <summary>All'avvio, senza lavoro da fare, dice soltanto se il cancello è chiuso e
    /// perché.</summary>
    private async Task AvvisaSeIlLavoroEFermo(CancellationToken ct)
    {
        // Passing null asks for the overall verdict, without tying it to a project.
        try { await _wb.Cancello.ControllaAsync(null, ct); } // solo il verdetto
        catch (LavoroNonConsentito rifiuto) { MostraRifiuto(rifiuto.Rifiuto); _term.Riga(""); }
    }

    /// <summary>
    /// Shows the refusal message. The "da-legare" case means a trial still needs a project, so the
    /// /prova progetto hint is added.
    /// </summary>
    private void MostraRifiuto(RifiutoDelCancello r)
    {
        Avviso(r.Messaggio);
        if (r.Caso == "da-legare")
            _term.Riga(_p.Tinta(Grigio, "  /prova progetto lega la prova al progetto aperto."));
    }

    /// <summary>I passi del registro diventano righe nel momento in cui si scrivono: ci si
    /// iscrive agli eventi aggiunti intorno al lavoro e ci si disiscrive alla fine.</summary>
    private async Task<RunOutcome> ConEventiInDiretta(
        string taskId,
        Func<Task<RunOutcome>> lavoro)
    {
        // The store event is shared by all tasks, so only events of the running task are rendered.
        // The vendor profile of the open project shapes the labels.
        void Mostra(TaskEvent ev)
        {
            if (ev.TaskId != taskId) return;
            foreach (var riga in Resa.Righe(ev, _p, _term.Larghezza, _progetto?.Costruttore))
                _term.Riga(riga);
        }
        // The handler is attached just before the run and detached in finally. Without that, it
        // would keep printing events from later work, even after an exception.
        _wb.Store.EventoAggiunto += Mostra;
        try { return await lavoro(); }
        finally { _wb.Store.EventoAggiunto -= Mostra; }
    }

    /// <summary>Ogni operazione ferma si apre qui sotto, prima di chiedere: deve poter essere
    /// valutata davvero e non accettata a occhi chiusi.</summary>
    /// <returns>Vero se almeno un'operazione è stata data: allora chi chiama può ripartire.</returns>
    private bool ChiediAssensi(AgentTask attivita, IReadOnlyList<Workbench.RichiestaDiAssenso> pendenti)
    {
        // Set on the first answer, whether grant or denial, because a denial also lets the engine
        // move on instead of waiting.
        var detti = false;
        foreach (var r in pendenti)
        {
            _term.Riga("");
            _term.Riga(_p.Tinta(Ambra, "  L'agente chiede di eseguire questa operazione:"));
            // The effect class is shown with the colour and label Resa gives it for the project's
            // vendor, followed by the tool name in bold.
            _term.Riga("    " + _p.Tinta(Resa.Colore(r.Classe), Resa.Etichetta(r.Classe, _progetto?.Costruttore)) + " " + _p.Forte(r.Strumento));
            foreach (var riga in Testo.AMandare(r.Motivo, _term.Larghezza - 6)) _term.Riga("    " + riga);
            // The parameters are printed as indented JSON, wrapped to the width minus 6, so the
            // whole operation can be read before answering.
            foreach (var riga in Testo.JsonIndentato(r.Parametri, _term.Larghezza - 6)) _term.Riga("    " + riga);
            // Shows the fingerprint and the scope: single-use covers these exact parameters once,
            // otherwise the permission lasts for the project until revoked.
            _term.Riga(_p.Tinta(Grigio, "    impronta " + r.Impronta + " · " + (r.UsoSingolo ? "vale una volta sola, per questi esatti parametri" : "vale per questo progetto finché non lo revochi")));

            var risposta = _term.LeggiRiga(_p.Tinta(Ambra, r.UsoSingolo
                ? "    autorizzo questa singola operazione? [s/N] "
                : "    autorizzo per questo progetto? [s/N] "));
            // End of input stops the questions. The result still reports any answer given before
            // it.
            if (risposta == null) return detti;

            // The default is no. Any reply that Testo.Affermativo does not accept, including an
            // empty line, leads to a denial.
            if (Testo.Affermativo(risposta))
            {
                // Granting returns the permission, or null plus a state. When null comes back, the
                // state is printed in amber as a grant that was not made again.
                var (permesso, stato) = _wb.ConcediPerRichiesta(attivita, r.CallId, "utente al terminale");
                _term.Riga(permesso != null
                    ? _p.Tinta(Verde, "    autorizzata.")
                    : _p.Tinta(Ambra, $"    non concessa di nuovo: {stato}."));
            }
            else
            {
                // Il motivo è facoltativo e arriva all'agente insieme al rifiuto.
                var perche = _term.LeggiRiga("    perché no? (facoltativo) ") ?? "";
                // An empty string is passed when the reason is skipped or the input ends, so the
                // denial is always recorded.
                _wb.Nega(attivita, r.CallId, perche);
                _term.Riga(_p.Tinta(Rosso, "    negata: l'agente lo vede e non resta ad aspettare."));
            }
            detti = true;
        }
        return detti;
    }

    private void Consuntivo(string taskId)
    {
        // Reads the task's budget state from the accountant. Cost is shown only when it was
        // measured against a configured rate.
        var b = _wb.Accountant.State(taskId);
        var conto = _wb.Commercio.ContoAttivo;
        // The credit balance is appended only when credits are enabled and an account is active;
        // otherwise the suffix is empty.
        var crediti = _wb.Commercio.Impostazioni.CreditiAttivi && conto != null ? $" · {_wb.Commercio.Crediti.Saldo(conto)} crediti" : "";
        // Cost is printed with four decimals, so a spend of 0.012345 shows as "€ 0.0123". Tokens
        // use the current culture's digit grouping.
        _term.Riga(_p.Tinta(Grigio, b.CostMeasured
            ? $"  {b.TokensSpent:N0} token · € {b.CostSpent:0.0000} di API{crediti}"
            : $"  {b.TokensSpent:N0} token · costo non misurato (nessuna tariffa configurata){crediti}"));
    }

    // ----------- comandi --------------------------------------------------------------------

    private async Task Esegui(Comando c, CancellationToken ct)
    {
        // Maps every non-message verb to its handler. Handlers that touch the network, the engine
        // or the gate are awaited; the others run synchronously.
        switch (c.Verbo)
        {
            case Verbo.Aiuto: Aiuto(); break;
            case Verbo.Stato: Stato(); break;
            case Verbo.Progetti:
                // /progetti followed by a whole number opens that project, 1-based. Without a
                // number, or with any other text, the list is shown.
                if (c.Arg(0) is { } n && int.TryParse(n, out var ix)) ApriIndice(ix);
                else ElencaProgetti();
                break;
            case Verbo.NuovoProgetto: await NuovoProgetto(c.Coda(0), ct); break;
            case Verbo.Costruttore: Costruttore(c.Arg(0)); break;
            case Verbo.Conversazioni:
                // Same convention for conversations: a number opens the conversation, anything
                // else lists them.
                if (c.Arg(0) is { } m && int.TryParse(m, out var ic)) ApriConversazione(ic);
                else ElencaConversazioni();
                break;
            case Verbo.NuovaConversazione:
                if (_progetto == null) Avviso("Nessun progetto aperto.");
                else { _conversazione = NuovaConversazione(c.Coda(0) is { Length: > 0 } t ? t : "Conversazione dal terminale");
                    _term.Riga(_p.Tinta(Grigio, "  aperta «" + _conversazione.Title + "»")); }
                break;
            case Verbo.Fonti: Fonti(); break;
            case Verbo.Importa: Importa(c); break;
            case Verbo.Cpu: Cpu(c); break;
            case Verbo.Plc: await Plc(c, ct); break;
            case Verbo.Intensita: Intensita(c); break;
            case Verbo.Artefatti: Artefatti(); break;
            case Verbo.Domande: Domande(); break;
            case Verbo.Fatti: Fatti(); break;
            case Verbo.Conoscenza: await Conoscenza(c, ct); break;
            case Verbo.Permessi: Permessi(); break;
            case Verbo.Registro: Registro(c); break;
            case Verbo.Riprendi: await Riprendi(ct); break;
            case Verbo.Accedi: Accedi(c); break;
            case Verbo.Conto: MostraConto(); break;
            case Verbo.Ricarica: await Ricarica(c, ct); break;
            case Verbo.ImpostazioniComando:
                // "/impostazioni conoscenza" is split off first, because it is async and
                // network-bound, unlike the other settings.
                if (c.Arg(0) == "conoscenza")
                    await ConfiguraConoscenza(c.Arg(1), ct);
                else
                    Impostazioni(c);
                break;
            case Verbo.Azienda: Azienda(); break;
            case Verbo.Anagrafica: Anagrafica(); break;
            case Verbo.Fatture: MostraFatture(c); break;
            case Verbo.PasswordComando: CambiaPassword(); break;
            case Verbo.Utenti: Utenti(c); break;
            case Verbo.Accredita: Accredita(c); break;
            case Verbo.Aggiornamenti: await ControllaVersione(ct); break;
            case Verbo.LicenzaComando: await MostraLicenza(c, ct); break;
            case Verbo.ProvaComando: await Prova(c, ct); break;
            default:
                // The unknown text is echoed, with a reminder that a double slash sends the line
                // to the agent instead.
                Avviso("Comando sconosciuto: " + c.Testo + ". /aiuto per l'elenco. Per mandarlo all'agente, scrivilo con due barre: /" + c.Testo);
                break;
        }
    }

    /// <summary>
    /// Takes the action word as typed. The `is` patterns compare exactly, so only lowercase
    /// "attiva"/"on" and "disattiva"/"off" are recognised; anything else prints the current state.
    /// </summary>
    private async Task ConfiguraConoscenza(string? azione, CancellationToken ct)
    {
        if (azione is "attiva" or "on")
        {
            // Turning participation on goes through the full consent and login flow, not a silent
            // switch.
            await PartecipazioneConoscenza(primaScelta: false, ct);
            return;
        }
        if (azione is "disattiva" or "off")
        {
            // Turning it off is done by the workbench alone, with no portal login from here.
            await _wb.Conoscenza.Automatica.DisattivaAsync(ct);
            _term.Riga("  Partecipazione disattivata: nessun nuovo invio. I contributi già ricevuti si ritirano dal portale.");
            return;
        }
        _term.Riga("  Conoscenza condivisa: " + (_wb.Conoscenza.Automatica.Scelta.Attiva ? "partecipazione attiva" : "partecipazione disattivata"));
        _term.Riga("  /impostazioni conoscenza on|off — consenso facoltativo, revocabile.");
    }

    /// <summary>
    /// Asks for knowledge-sharing consent. A typed "NO" disables participation, and "ACCETTO" leads
    /// to a portal login and an activation call; any other reply, or end of input, leaves
    /// everything as it was. The same flow serves the startup question and "/impostazioni
    /// conoscenza on".
    /// </summary>
    private async Task PartecipazioneConoscenza(bool primaScelta, CancellationToken ct)
    {
        // Without an available knowledge service the flow stops before printing the consent text.
        if (!_wb.Conoscenza.Automatica.Disponibile) { Avviso("Serve un portale configurato e l'archivio protetto di Windows."); return; }
        _term.Riga("Accetto la condivisione automatica della conoscenza tecnica generale per migliorare Zalvoro. Vengono inviate schede strutturate con prodotto e versione, categoria del problema, passaggi generici ed esito della prova. Non vengono inviati chat, documenti, codice sorgente, nomi di clienti o progetti, indirizzi, tag, valori di processo o credenziali. I contributi sono revisionati prima di entrare nella biblioteca pubblica. È facoltativo: posso usare Zalvoro anche senza aderire e disattivare la partecipazione nelle impostazioni. La disattivazione ferma i nuovi invii; i contributi già inviati si ritirano dal portale.");
        var risposta = _term.LeggiRiga("  Scrivi ACCETTO per partecipare, NO per non partecipare, oppure Invio per rimandare: ");
        // "NO" matches in any case, while "ACCETTO" must be typed exactly in uppercase. A
        // lowercase "accetto" therefore defers instead of joining.
        if (string.Equals(risposta, "NO", StringComparison.OrdinalIgnoreCase))
        {
            await _wb.Conoscenza.Automatica.DisattivaAsync(ct);
            return;
        }
        if (!string.Equals(risposta, "ACCETTO", StringComparison.Ordinal))
            return;
        var portale = _wb.Options.Portale;
        // Credentials are asked for only when the portal address passes
        // IndirizzoDelPortale.Cifrato; otherwise the flow stops with a warning.
        if (!IndirizzoDelPortale.Cifrato(portale))
        {
            Avviso("Serve un portale HTTPS.");
            return;
        }
        var email = _term.LeggiRiga("  email del portale (solo per collegare questa adesione): ");
        // A blank email or a null password ends the flow silently, with nothing activated.
        if (string.IsNullOrWhiteSpace(email)) return;
        var password = _term.LeggiSegreto("  password: ");
        if (password == null) return;

        // La sessione passa nell'intestazione di ogni chiamata e si chiude anche sui percorsi
        // di errore.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        { Timeout = TimeSpan.FromSeconds(30) };
        // AccessoDelTerminale logs in over the client built just above, and the same client then
        // sends the activation request.
        var accesso = new AccessoDelTerminale(http, portale);
        string? token = null;
        try
        {
            // AccediAsync yields either a session token or a reason. A null token prints that
            // reason and returns, but finally still runs.
            var (gettone, motivo) = await accesso.AccediAsync(email.Trim(), password, ct);
            token = gettone;
            if (token == null) { Avviso(motivo); return; }
            // AttivaAsync is given the consent identifier and a callback that performs the portal
            // request, so the workbench decides when it is called and what happens with the
            // returned confirmation.
            await _wb.Conoscenza.Automatica.AttivaAsync(true, "conoscenza-automatica-2026-09-26", async tok =>
            {
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    portale.TrimEnd('/') + "/api/conoscenza/partecipazione/attiva");
                // With cookies disabled on the handler, the session is sent by hand as a Cookie
                // header on this request.
                req.Headers.Add("Cookie", "zalvoro_sessione=" + token);
                req.Content = JsonContent.Create(new { attiva = true, consenso = "conoscenza-automatica-2026-09-26" });
                using var risposta = await http.SendAsync(req, tok);
                // A non-success status throws HttpRequestException, which the catch below turns
                // into the generic connection warning.
                risposta.EnsureSuccessStatusCode();
                // The confirmation is deserialized with the shared JsonOpts. A null body becomes a
                // ConoscenzaException, whose own message is then shown.
                return System.Text.Json.JsonSerializer.Deserialize<Zalvoro.V2.Core.AdesioneConoscenza>(await risposta.Content.ReadAsStringAsync(tok), Zalvoro.V2.Core.JsonOpts.Default)
                    ?? throw new Zalvoro.V2.Core.ConoscenzaException("Il portale non ha confermato l'adesione.");
            }, ct);
            _term.Riga("  Partecipazione attiva. Le nuove schede tecniche verranno inviate automaticamente alla revisione, anche ai prossimi avvii.");
        }
        catch (Exception e) when (e is Zalvoro.V2.Core.ConoscenzaException or HttpRequestException or TaskCanceledException)
        {
            Avviso(e is Zalvoro.V2.Core.ConoscenzaException ? e.Message : "Partecipazione non attivata: verifica il collegamento al portale.");
        }
        finally { await accesso.EsciAsync(token, CancellationToken.None); }
    }

    private void Aiuto()
    {
        // When credits are off, the three credit commands are left out of the help, since they
        // have nothing to act on.
        var creditiAttivi = _wb.Commercio.Impostazioni.CreditiAttivi;
        var soloConCrediti = new[] { "/conto", "/ricarica [pacchetto]", "/accredita <email> <crediti> <motivo>" };
        _term.Riga("");
        foreach (var (comando, descrizione) in Comandi.Elenco)
        {
            // Commands are padded to 34 columns so that the descriptions line up.
            if (creditiAttivi || !soloConCrediti.Contains(comando))
                _term.Riga("  " + _p.Tinta(Ambra, comando.PadRight(34)) + " " + _p.Tinta(Grigio, descrizione));
        }
        _term.Riga("");
        _term.Riga(_p.Tinta(Grigio, "  Qualunque altra riga è un messaggio per l'agente."));
    }

    private void Stato()
    {
        // Prints the service state, provider, database path and project count, then one line per
        // intensity level.
        _term.Riga("");
        _term.Riga("  servizio      " + (_wb.ModelloConfigurato ? "motore collegato" : "nessun modello configurato"));
        _term.Riga("  fornitore     " + _wb.Options.ProviderName);
        _term.Riga("  registro      " + _wb.Store.DatabasePath);
        _term.Riga($"  progetti      {_wb.Store.ListProjects().Count}");
        _term.Riga("");
        foreach (var livello in Intensities.Tutte)
        {
            var supporto = _wb.Provider.Supports(livello);
            // A › marks the intensity stored for the open conversation. A level the provider does
            // not apply has its note in yellow instead of grey.
            var segno = _conversazione != null && _wb.IntensitaDi(_conversazione.ConversationId) == livello ? "›" : " ";
            _term.Riga("  " + segno + " " + livello.ToString().ToLowerInvariant().PadRight(14)
                + _p.Tinta(supporto.Applied ? Grigio : Giallo, Testo.Tronca(supporto.Note, _term.Larghezza - 20)));
        }
    }

    private void ElencaProgetti()
    {
        // The list is numbered from 1 in store order. /progetti <n> uses the same order, so the
        // numbers stay valid while no project is added.
        var progetti = _wb.Store.ListProjects();
        _term.Riga("");
        if (progetti.Count == 0)
        {
            _term.Riga(_p.Tinta(Grigio, "  nessun progetto"));
            return;
        }
        for (var i = 0; i < progetti.Count; i++)
        {
            var p = progetti[i];
            // The current project is marked with ›, matched by id.
            var segno = p.ProjectId == _progetto?.ProjectId ? "›" : " ";
            _term.Riga($"  {segno} {i + 1,2}. {p.Name}  " + _p.Tinta(Grigio, p.Customer + " · rev. " + p.Revision));
        }
        _term.Riga(_p.Tinta(Grigio, "  /progetti <numero> per aprirne uno"));
    }

    /// <summary>
    /// Takes a 1-based index. For example "/progetti 3" opens progetti[2], while 0 or any number
    /// above the count only warns.
    /// </summary>
    private void ApriIndice(int indice)
    {
        var progetti = _wb.Store.ListProjects();
        if (indice < 1 || indice > progetti.Count)
        {
            Avviso($"Non c'è un progetto numero {indice}.");
            return;
        }
        Apri(progetti[indice - 1]);
    }

    /// <summary>
    /// Creates a project in up to two calls. The first call passes false; if the workbench raises
    /// ConfermaRichiesta, its message is shown and, on a yes, the call is repeated with true. A
    /// gate refusal on either call prints the reason and creates nothing.
    /// </summary>
    private async Task NuovoProgetto(string? nome, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(nome))
        {
            Avviso("Serve un nome: /nuovo <nome dell'impianto o della commessa>");
            return;
        }
        // A missing customer becomes an empty string, trimmed like the other answers.
        var cliente = (_term.LeggiRiga("  cliente: ") ?? "").Trim();
        var letta = _term.LeggiRiga("  revisione [0]: ");
        // An empty or missing revision defaults to "0".
        var revisione = string.IsNullOrWhiteSpace(letta) ? "0" : letta.Trim();
        (Project Progetto, string Nota) creato;
        try
        {
            creato = await _wb.CreaProgettoAsync(nome.Trim(), cliente, revisione, false, ct, null);
        }
        catch (ConfermaRichiesta conferma)
        {
            _term.Riga("");
            foreach (var r in Testo.AMandare(conferma.Message, _term.Larghezza - 4))
                _term.Riga(_p.Tinta(Ambra, "  " + r));
            var risposta = _term.LeggiRiga(_p.Tinta(Ambra, "  [s/N] "));
            if (risposta == null || !Testo.Affermativo(risposta))
            {
                _term.Riga(_p.Tinta(Grigio, "  non ho creato niente"));
                return;
            }
            try
            {
                creato = await _wb.CreaProgettoAsync(nome.Trim(), cliente, revisione, true, ct, null);
            }
            catch (LavoroNonConsentito rifiuto)
            {
                MostraRifiuto(rifiuto.Rifiuto);
                return;
            }
        }
        catch (LavoroNonConsentito rifiuto)
        {
            MostraRifiuto(rifiuto.Rifiuto);
            return;
        }
        // A non-empty note from the workbench is shown as a warning before the new project opens.
        if (creato.Nota.Length > 0) Avviso(creato.Nota);
        // Opening goes through Apri, so the new project becomes current and gets a conversation if
        // one exists.
        Apri(creato.Progetto);
    }

    /// <summary>
    /// Without an id, lists the vendor profiles with the project's current one marked. With an id,
    /// sets it and swaps _progetto for the updated project the workbench returns.
    /// </summary>
    private void Costruttore(string? id)
    {
        if (_progetto == null) { Avviso("Nessun progetto aperto."); return; }
        if (string.IsNullOrWhiteSpace(id))
        {
            _term.Riga("");
            foreach (var profilo in _wb.Profili.Tutti)
            {
                var segno = profilo.Id == _progetto.Costruttore ? "›" : " ";
                _term.Riga($"  {segno} {profilo.Id,-26} " + _p.Tinta(Grigio, profilo.Ambiente + " · strumenti " + profilo.PrefissoStrumenti + "_*"));
            }
            _term.Riga(_p.Tinta(Grigio, "  /costruttore <id> per cambiarlo"));
            return;
        }
        try
        {
            _progetto = _wb.ImpostaCostruttore(_progetto.ProjectId, id);
            // The profile is read back from the stored value, so the line shows what was actually
            // saved.
            var scelto = _wb.Profili.Di(_progetto.Costruttore);
            _term.Riga(_p.Tinta(Grigio, $"  costruttore: {scelto.Nome} ({scelto.Ambiente})"));
            if (scelto.NotaSulloStato.Length > 0) Avviso(scelto.NotaSulloStato);
        }
        catch (ArgumentException e) { Avviso(e.Message); }
        catch (InvalidOperationException e) { Avviso(e.Message); }
    }

    /// <summary>
    /// The null-forgiving operator relies on every caller having checked that a project is open.
    /// The id is a fresh 32-hex-digit Guid and the time comes from the workbench clock.
    /// </summary>
    private Conversation NuovaConversazione(string titolo) =>
        _wb.Store.CreateConversation(new Conversation(Guid.NewGuid().ToString("n"), _progetto!.ProjectId, titolo, _wb.Clock.Now));

    private void ElencaConversazioni()
    {
        if (_progetto == null) { Avviso("Nessun progetto aperto."); return; }
        var conversazioni = _wb.Store.ListConversations(_progetto.ProjectId);
        _term.Riga("");
        if (conversazioni.Count == 0)
        {
            _term.Riga(_p.Tinta(Grigio, "  nessuna conversazione"));
            return;
        }
        for (var i = 0; i < conversazioni.Count; i++)
        {
            var c = conversazioni[i];
            var segno = c.ConversationId == _conversazione?.ConversationId ? "›" : " ";
            // The creation time is shown as day/month/year and 24-hour time.
            _term.Riga($"  {segno} {i + 1,2}. {c.Title}  " + _p.Tinta(Grigio, c.CreatedAt.ToString("dd/MM/yyyy HH:mm")));
        }
    }

    /// <summary>
    /// Uses the same 1-based numbering as ElencaConversazioni; an index out of range only warns. On
    /// success it reports the stored intensity and any assents an MCP client is waiting for.
    /// </summary>
    private void ApriConversazione(int indice)
    {
        if (_progetto == null) { Avviso("Nessun progetto aperto."); return; }
        var conversazioni = _wb.Store.ListConversations(_progetto.ProjectId);
        if (indice < 1 || indice > conversazioni.Count)
        {
            Avviso($"Non c'è una conversazione numero {indice}.");
            return;
        }
        _conversazione = conversazioni[indice - 1];
        _term.Riga(_p.Tinta(Grigio, "  «" + _conversazione.Title + "» · intensità " + _wb.IntensitaDi(_conversazione.ConversationId).ToString().ToLowerInvariant()));
        AvvisaSeClaudeCodeAspetta(_conversazione.ConversationId);
    }

    private void Fonti()
    {
        if (_progetto == null) { Avviso("Nessun progetto aperto."); return; }
        // Lists the documents imported for the open project with kind, revision and chunk count.
        var documenti = _wb.Documents.ForProject(_progetto.ProjectId);
        _term.Riga("");
        if (documenti.Count == 0)
        {
            _term.Riga(_p.Tinta(Grigio, "  nessun documento importato"));
            return;
        }
        foreach (var d in documenti)
            _term.Riga("  " + d.FileName + "  " + _p.Tinta(Grigio, $"{d.Kind} · rev. {d.Revision} · {d.ChunkCount} frammenti")
                + (d.ContainsInstructionAttempts ? _p.Tinta(Giallo, "  ⚠ contiene testo che tenta di impartire istruzioni") : ""));
    }

    private void Importa(Comando c)
    {
        if (_progetto == null) { Avviso("Nessun progetto aperto."); return; }
        // The path is the first argument; the revision is the second and defaults to "0".
        if (c.Arg(0) is not { Length: > 0 } percorso)
        {
            Avviso("Serve un percorso: /importa <percorso> [revisione]");
            return;
        }
        try
        {
            var esito = _wb.Importer.Import(_progetto, percorso, c.Arg(1) ?? "0", null, null);
            // Importing the same document again adds nothing: GiaPresente reports the existing
            // file name and revision.
            if (esito.GiaPresente)
            {
                _term.Riga(_p.Tinta(Grigio, $"  già importato come {esito.Document.FileName} (rev. {esito.Document.Revision}): nulla è stato duplicato"));
                return;
            }
            _term.Riga(_p.Tinta(Verde, $"  importato {esito.Document.FileName} · {esito.Document.ChunkCount} frammenti"));
            // Detected instruction attempts are counted, and the notice says they are data of the
            // document and grant nothing.
            if (esito.InstructionAttempts.Count > 0)
                _term.Riga(_p.Tinta(Giallo, $"  ⚠ contiene {esito.InstructionAttempts.Count} passaggi che tentano di impartire istruzioni all'agente: "
                    + "sono un dato del documento, non autorizzano nulla"));
        }
        catch (Exception e) when (e is IOException or NotSupportedException or InvalidOperationException)
        {
            Avviso(e.Message);
        }
    }

    /// <summary>
    /// With no arguments, shows the declared connection. "rimuovi" removes only an S7 connection,
    /// and other protocols are sent to /plc rimuovi. Otherwise it expects host, rack, slot and an
    /// optional port.
    /// </summary>
    private void Cpu(Comando c)
    {
        if (_progetto == null) { Avviso("Nessun progetto aperto."); return; }
        if (c.Argomenti.Count == 0) { MostraCpu(silenzioso: false); return; }
        if (string.Equals(c.Arg(0), "rimuovi", StringComparison.OrdinalIgnoreCase))
        {
            var configurazione = _wb.PlcConfigurazione(_progetto.ProjectId);
            if (configurazione != null && configurazione.Protocollo != "S7")
            {
                Avviso("La connessione usa un protocollo diverso da S7: usa /plc rimuovi.");
                return;
            }
            _wb.RimuoviS7(_progetto.ProjectId);
            _term.Riga(_p.Tinta(Grigio, "  Connessione S7 rimossa. Nessuna lettura reale configurata."));
            return;
        }
        // Fewer than three arguments cannot name host, rack and slot, so the usage is printed.
        if (c.Argomenti.Count < 3) { Avviso("Serve: /cpu <host> <rack> <slot> [porta]"); return; }
        if (!int.TryParse(c.Arg(1), out var rack) || !int.TryParse(c.Arg(2), out var slot))
        {
            Avviso("Rack e slot sono numeri: /cpu <host> <rack> <slot> [porta]");
            return;
        }
        // The port is optional: a missing or non-numeric fourth argument leaves it null and the
        // workbench decides.
        int? porta = int.TryParse(c.Arg(3), out var p) ? p : null;
        try
        {
            var connessione = _wb.DichiaraS7Controllata(_progetto.ProjectId, c.Arg(0), rack, slot, porta, null);
            _term.Riga(_p.Tinta(Verde, "  CPU dichiarata: " + connessione.Target.Describe()));
            // Declaring a CPU grants no right to read it; each field read still asks for the
            // user's assent.
            _term.Riga(_p.Tinta(Grigio, "  dichiararla non autorizza a leggerla: la lettura resta una lettura dal campo e chiede il tuo assenso"));
        }
        catch (ArgumentException e) { Avviso(e.Message); }
    }

    /// <summary>
    /// Prints protocol, family, target, sample validity in seconds and the driver state in words.
    /// In silent mode it prints nothing when no connection exists.
    /// </summary>
    private void MostraCpu(bool silenzioso)
    {
        if (_progetto == null) return;
        var configurazione = _wb.PlcConfigurazione(_progetto.ProjectId);
        if (configurazione == null)
        {
            if (!silenzioso) _term.Riga(_p.Tinta(Grigio, "  nessuna connessione PLC dichiarata; nessuna lettura reale configurata"));
            return;
        }
        var driver = DriverRegistry.Find(configurazione.Protocollo);
        _term.Riga(_p.Tinta(Grigio, $"  PLC {_progetto.Costruttore} · {configurazione.Famiglia} · {configurazione.Protocollo} · {configurazione.Bersaglio().Bersaglio.Describe()} · campione valido {configurazione.FreschezzaSecondi}s")
            + _p.Tinta(Giallo, "  " + DriverRegistry.StatoInParole(driver)));
    }

    /// <summary>
    /// With no argument, shows the current level and the allowed ones. With a level name, stores it
    /// in _intensita and tells the user whether the provider applies it.
    /// </summary>
    private void Intensita(Comando c)
    {
        var scritta = c.Arg(0);
        if (scritta is not { Length: > 0 })
        {
            // With a conversation open, the level shown is the one stored for it; otherwise it is
            // the session choice, or Intensities.Predefinita.
            var attuale = _conversazione == null ? _intensita.GetValueOrDefault(Intensities.Predefinita) : _wb.IntensitaDi(_conversazione.ConversationId);
            var supporto = _wb.Provider.Supports(attuale);
            _term.Riga(_p.Tinta(Grigio, "  intensità " + attuale.ToString().ToLowerInvariant() + " — " + supporto.Note));
            _term.Riga(_p.Tinta(Grigio, "  livelli: " + string.Join(", ", Intensities.Tutte.Select(i => i.ToString().ToLowerInvariant()))));
            return;
        }
        if (!Intensities.TryParse(scritta, out var scelta))
        {
            Avviso($"Intensità «{scritta}» non riconosciuta. Ammesse: {string.Join(", ", Intensities.Tutte.Select(i => i.ToString().ToLowerInvariant()))}.");
            return;
        }
        // Only the field changes here. ApplicaIntensita writes it to the task when the next
        // message or resume starts a run.
        _intensita = scelta;
        var applicata = _wb.Provider.Supports(scelta);
        _term.Riga(_p.Tinta(applicata.Applied ? Grigio : Giallo, "  intensità " + scelta.ToString().ToLowerInvariant() + " — " + applicata.Note));
        _term.Riga(_p.Tinta(Grigio, "  vale dal prossimo messaggio"));
    }

    private void Artefatti()
    {
        if (_progetto == null) { Avviso("Nessun progetto aperto."); return; }
        // Each artefact line shows relative path, stage, kind and size in bytes.
        var artefatti = _wb.Store.Artifacts(_progetto.ProjectId);
        _term.Riga("");
        if (artefatti.Count == 0)
        {
            _term.Riga(_p.Tinta(Grigio, "  nessun artefatto"));
            return;
        }
        foreach (var a in artefatti)
            _term.Riga("  " + a.RelativePath + "  " + _p.Tinta(Grigio, $"{a.Stage} · {a.Kind} · {a.Bytes} byte"));
    }

    private void Domande()
    {
        if (_progetto == null) { Avviso("Nessun progetto aperto."); return; }
        // Each open question prints its subject, then "manca" plus what is missing and its
        // consequence, wrapped.
        var domande = _wb.Store.OpenQuestions(_progetto.ProjectId);
        _term.Riga("");
        if (domande.Count == 0)
        {
            _term.Riga(_p.Tinta(Grigio, "  nessuna domanda aperta"));
            return;
        }
        foreach (var d in domande)
        {
            _term.Riga("  " + d.Subject);
            foreach (var r in Testo.AMandare("manca " + d.Missing + ". " + d.Consequence, _term.Larghezza - 6))
                _term.Riga("    " + r);
        }
    }

    private void Fatti()
    {
        if (_progetto == null) { Avviso("Nessun progetto aperto."); return; }
        // Each fact shows key = value with the kind and reference of its provenance.
        var fatti = _wb.Memory.ProjectFacts(_progetto.ProjectId);
        _term.Riga("");
        if (fatti.Count == 0)
        {
            _term.Riga(_p.Tinta(Grigio, "  nessun fatto registrato"));
            return;
        }
        foreach (var f in fatti)
            _term.Riga($"  {f.Key} = {f.Value}  " + _p.Tinta(Grigio, $"{f.Provenance.Kind} · {f.Provenance.Reference}"));
    }

    /// <summary>
    /// With a path, loads a licence file first; with or without one, it then shows the licence
    /// state, the trial details, the machine code and any gate refusal.
    /// </summary>
    private async Task MostraLicenza(Comando c, CancellationToken ct)
    {
        // The arguments are joined with spaces and surrounding quotes are trimmed, so a path
        // containing spaces works without quoting.
        var percorso = string.Join(' ', c.Argomenti).Trim().Trim('"');
        if (percorso.Length > 0)
        {
            string testo;
            try
            {
                if (!File.Exists(percorso)) { Avviso("Non trovo «" + percorso + "»."); return; }
                // Files larger than 16384 bytes are rejected before reading, as too large to be a
                // licence.
                if (new FileInfo(percorso).Length > 16384) { Avviso("Questo file è troppo grande per essere una licenza."); return; }
                testo = File.ReadAllText(percorso);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Avviso("Non riesco a leggere «" + percorso + "»: " + e.Message);
                return;
            }
            try
            {
                // Carica returns the new licence and the previous one. A licence that is not valid
                // is reported as expired or as not valid for this machine, with the reason.
                var (caricata, precedente) = _wb.Licenza.Carica(testo);
                if (!caricata.Vale)
                {
                    Avviso((caricata.Esito.Stato == StatoDiritto.Scaduto ? "Questa licenza è scaduta: " : "Questo file non vale su questa macchina: ") + caricata.Esito.Motivo);
                    return;
                }
                _term.Riga(_p.Tinta(Grigio, "  licenza caricata"));
                // DopoIlCaricamento compares the new licence with the old one and may return a
                // follow-up note, printed wrapped in grey.
                var dopo = MessaggiDelCancello.DopoIlCaricamento(caricata, precedente);
                if (dopo is { Length: > 0 })
                    foreach (var r in Testo.AMandare(dopo, _term.Larghezza - 4))
                        _term.Riga(_p.Tinta(Grigio, "  " + r));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Avviso("Non riesco a scrivere nella cartella delle licenze: " + e.Message);
                return;
            }
        }

        // The gate check runs before the licence is read again, and any refusal is ignored here. A
        // refusal is reported at the end through Giudica.
        try { await _wb.Cancello.ControllaAsync(null, ct); }
        catch (LavoroNonConsentito) { }
        var stato = _wb.Licenza.Guarda();
        _term.Riga("");
        if (stato.Vale)
        {
            _term.Riga("  Zalvoro, " + stato.Corpo.Intestatario
                + (stato.SoloProva ? "" : (stato.Corpo.ScadeIl is { } scade ? $", fino al {scade:d}" : ", senza scadenza")));
            _term.Riga("  moduli: " + (stato.Moduli.Count > 0 ? string.Join(", ", stato.Moduli) : "nessuno"));
            if (stato.Esito.Motivo.Length > 0) _term.Riga(_p.Tinta(Grigio, "  " + stato.Esito.Motivo));
            if (stato.SoloProva)
            {
                // When the remaining time is unknown, the line says the portal time still has to
                // be verified.
                var restano = _wb.Cancello.FinoAllaFineDellaProva();
                _term.Riga("  prova di Zalvoro fino al " + MessaggiDelCancello.Fine(stato.FinisceIl)
                    + (restano is { } tempo ? " (" + MessaggiDelCancello.Restano(tempo) + ")" : " (ora del portale da verificare)"));
                // The trial binding is read as a tuple: Item2 is printed as the project and Item3
                // tells whether the portal confirmed the binding.
                var legame = _wb.Cancello.ProgettoDellaProva();
                _term.Riga(legame is { } l
                    ? "  progetto della prova: " + l.Item2 + (l.Item3 ? "" : " (legame da confermare dal portale)")
                    : "  progetto della prova: non ancora scelto");
            }
        }
        else
        {
            // An invalid licence prints its reason, or "licenza non verificata" when there is
            // none.
            foreach (var r in Testo.AMandare(stato.Esito.Motivo.Length > 0 ? stato.Esito.Motivo : "licenza non verificata", _term.Larghezza - 4))
                _term.Riga("  " + r);
        }
        var ora = MessaggiDelCancello.OraDelPortaleDellaLicenza(stato);
        if (ora is { Length: > 0 })
            foreach (var r in Testo.AMandare(ora, _term.Larghezza - 4))
                _term.Riga(_p.Tinta(Grigio, "  " + r));
        if (stato.CodiceMacchina.Length > 0)
            _term.Riga("  codice macchina: " + stato.CodiceMacchina + (stato.FonteCodice.Length > 0 ? " (" + stato.FonteCodice + ")" : ""));
        if (stato.NotaCodice.Length > 0)
            foreach (var r in Testo.AMandare(stato.NotaCodice, _term.Larghezza - 4))
                _term.Riga(_p.Tinta(Grigio, "  " + r));
        if (stato.File.Length > 0)
            _term.Riga(_p.Tinta(Grigio, "  file: " + stato.File));
        var rifiuto = _wb.Cancello.Giudica(null);
        // The refusal is printed only when its message differs from the licence reason already
        // shown, so the same text does not appear twice.
        if (rifiuto != null && rifiuto.Messaggio != stato.Esito.Motivo)
            Avviso(rifiuto.Messaggio);
    }

    /// <summary>
    /// "/prova progetto" binds the trial to the open project, and any other argument prints usage.
    /// Without arguments the trial is activated: checks, portal login, then the request.
    /// </summary>
    private async Task Prova(Comando c, CancellationToken ct)
    {
        if (string.Equals(c.Arg(0), "progetto", StringComparison.OrdinalIgnoreCase))
        {
            await LegaLaProva(ct);
            return;
        }
        if (c.Arg(0) != null)
        {
            Avviso("/prova attiva la prova di 7 giorni; /prova progetto la lega al progetto aperto.");
            return;
        }
        // PrimaDiChiedereAsync returns a reason not to ask the portal, for example an obstacle
        // already known; if one comes back, nothing is sent.
        var ostacolo = await RichiestaDellaProva.PrimaDiChiedereAsync(_wb, ct);
        if (ostacolo != null) { Avviso(ostacolo.Messaggio); return; }
        var portale = _wb.Licenza.Portale;
        // Without a configured portal the user is sent to the command-line option or to loading a
        // licence file.
        if (portale.Length == 0)
        {
            Avviso("Per questa postazione non è configurato nessun portale: usa «--portale <indirizzo>», oppure attiva la prova dall'area riservata del sito e caricala con «/licenza <file>».");
            return;
        }
        _term.Riga(_p.Tinta(Grigio, "  portale: " + portale));
        // The portal address must pass Cifrato before any credentials are asked for.
        if (!IndirizzoDelPortale.Cifrato(portale))
        {
            Avviso(MessaggiDelCancello.NonCifrato(portale));
            return;
        }
        var stato = _wb.Licenza.Guarda();
        // When the machine code carries a note, the code and its source are shown first, since the
        // trial is tied to it.
        if (stato.NotaCodice.Length > 0)
        {
            _term.Riga("  codice macchina: " + stato.CodiceMacchina + (stato.FonteCodice.Length > 0 ? " (" + stato.FonteCodice + ")" : ""));
            foreach (var r in Testo.AMandare(stato.NotaCodice, _term.Larghezza - 4))
                _term.Riga(_p.Tinta(Ambra, "  " + r));
        }
        _term.Riga(_p.Tinta(Grigio, "  entra con il conto del portale: email e password non si salvano"));
        var email = _term.LeggiRiga("  email: ");
        if (string.IsNullOrWhiteSpace(email)) return;
        var password = _term.LeggiSegreto("  password: ");
        if (password == null) return;

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var accesso = new AccessoDelTerminale(http, portale);
        string? gettone = null;
        try
        {
            // The inner try covers only the login, so network failures there are reported with
            // MessaggiDelCancello.NonPartita and the innermost error message.
            try
            {
                var (ottenuto, motivo) = await accesso.AccediAsync(email.Trim(), password, ct);
                if (ottenuto == null) { Avviso(motivo); return; }
                gettone = ottenuto;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                Avviso(MessaggiDelCancello.NonPartita(portale, e.GetBaseException().Message));
                return;
            }
            var esito = await RichiestaDellaProva.AttivaAsync(_wb,
                (impronta, nome, t) => accesso.ChiediProvaAsync(gettone, impronta, nome, t), portale, ct);
            if (!esito.Fatta) { Avviso(esito.Messaggio); return; }
            _term.Riga("");
            foreach (var r in Testo.AMandare(esito.Messaggio, _term.Larghezza - 4))
                _term.Riga(_p.Tinta(Verde, "  " + r));
        }
        finally { await accesso.EsciAsync(gettone, CancellationToken.None); }
    }

    /// <summary>
    /// Binds the trial to the open project. The gate may first return a question that needs a yes;
    /// a null question means no confirmation is needed.
    /// </summary>
    private async Task LegaLaProva(CancellationToken ct)
    {
        if (_progetto == null)
        {
            Avviso("Nessun progetto aperto: apri quello su cui vuoi lavorare con la prova.");
            return;
        }
        try
        {
            var domanda = _wb.Cancello.DomandaPerLegare(_progetto.ProjectId);
            if (domanda != null)
            {
                foreach (var r in Testo.AMandare(domanda, _term.Larghezza - 4))
                    _term.Riga(_p.Tinta(Ambra, "  " + r));
                var risposta = _term.LeggiRiga(_p.Tinta(Ambra, "  confermi? [s/N] "));
                if (risposta == null || !Testo.Affermativo(risposta))
                {
                    _term.Riga(_p.Tinta(Grigio, "  non ho legato niente"));
                    return;
                }
            }
            // LegaProvaAsync returns a message that is printed wrapped in green.
            foreach (var r in Testo.AMandare(await _wb.Cancello.LegaProvaAsync(_progetto.ProjectId, ct), _term.Larghezza - 4))
                _term.Riga(_p.Tinta(Verde, "  " + r));
        }
        catch (LavoroNonConsentito e) { Avviso(e.Message); }
    }

    private void Permessi()
    {
        if (_progetto == null) { Avviso("Nessun progetto aperto."); return; }
        // Lists the permissions granted for the project, coloured by effect class.
        var permessi = _wb.Grants.ForProject(_progetto.ProjectId);
        _term.Riga("");
        if (permessi.Count == 0)
        {
            _term.Riga(_p.Tinta(Grigio, "  nessun permesso concesso"));
            return;
        }
        foreach (var g in permessi)
        {
            // A permission counts as consumed before revoked: a consumed one that was also revoked
            // still shows as "consumato".
            var stato = g.Consumed ? "consumato" : g.RevokedReason != null ? "revocato" : "attivo";
            _term.Riga("  " + _p.Tinta(Resa.Colore(g.Effect), Resa.Etichetta(g.Effect, _progetto.Costruttore)) + " " + stato
                + (g.TargetFingerprint is { } impronta ? _p.Tinta(Grigio, " · impronta " + impronta) : ""));
        }
    }

    /// <summary>
    /// Shows the last events of the open conversation.
    /// </summary>
    private void Registro(Comando c)
    {
        if (_conversazione == null) { Avviso("Nessuna conversazione aperta."); return; }
        // The count is clamped to 1..500, with 20 by default. For example, "/registro 1000" shows
        // 500 and "/registro 0" shows 1.
        var quanti = int.TryParse(c.Arg(0), out var n) ? Math.Clamp(n, 1, 500) : 20;
        var eventi = _wb.Store.EventsForConversation(_conversazione.ConversationId);
        _term.Riga("");
        // Skipping Count minus quanti keeps the tail; Math.Max stops a short log from producing a
        // negative skip.
        foreach (var ev in eventi.Skip(Math.Max(0, eventi.Count - quanti)))
            foreach (var riga in Resa.Righe(ev, _p, _term.Larghezza, _progetto?.Costruttore))
                _term.Riga(riga);
    }

    /// <summary>
    /// MCP conversations are answered through AssensiDelClientMcp; elsewhere the last waiting or
    /// paused task runs again under the chosen intensity.
    /// </summary>
    private async Task Riprendi(CancellationToken ct)
    {
        if (_conversazione == null) { Avviso("Nessuna conversazione aperta."); return; }
        if (_wb.ConversazioneDiUnClientMcp(_conversazione.ConversationId))
        {
            AssensiDelClientMcp(_conversazione.ConversationId);
            return;
        }
        var attivita = _wb.Store.ListTasks(_conversazione.ConversationId)
            .LastOrDefault(t => t.Status is AgentTaskStatus.WaitingUser or AgentTaskStatus.Paused);
        if (attivita == null)
        {
            Avviso("Nessuna attività da riprendere in questa conversazione.");
            return;
        }
        ApplicaIntensita(attivita);
        await Gira(attivita, ct);
    }

    private void Accedi(Comando c)
    {
        // "/accedi esci" only clears the installation's account and checks nothing else.
        if (string.Equals(c.Arg(0), "esci", StringComparison.OrdinalIgnoreCase))
        {
            _wb.Commercio.ContoInstallazione = null;
            _term.Riga(_p.Tinta(Grigio, "  uscito dal conto"));
            return;
        }
        // The email can come from the first argument or from a prompt; blank means give up.
        var email = c.Arg(0) ?? _term.LeggiRiga("  email: ");
        if (string.IsNullOrWhiteSpace(email)) return;
        // When no account exists yet, the first login also registers the account with the
        // "titolare" role.
        var primo = _wb.Commercio.Conti.Quanti() == 0;
        if (primo) _term.Riga(_p.Tinta(Grigio, "  nessun conto esiste ancora: questo diventa il conto titolare"));
        var password = _term.LeggiSegreto("  password: ");
        if (password == null) return;
        try
        {
            // Registration happens before login so that the Accedi call right after it finds the
            // new account; an invalid email or password is reported and stops the flow.
            if (primo) _wb.Commercio.Conti.Registra(email, password, "titolare");
        }
        catch (ArgumentException e) { Avviso(e.Message); return; }
        var esito = _wb.Commercio.Conti.Accedi(email, password);
        if (!esito.Riuscito)
        {
            Avviso(esito.Errore ?? "accesso non riuscito");
            return;
        }
        // The account id is stored on commerce, which makes it ContoAttivo for credits, invoices
        // and account commands.
        _wb.Commercio.ContoInstallazione = esito.Conto.ContoId;
        _term.Riga(_p.Tinta(Verde, $"  accesso eseguito: {esito.Conto.Email} ({esito.Conto.Ruolo})"));
        MostraSaldo(esito.Conto.ContoId);
    }

    /// <summary>
    /// Shows nothing while credits are off. One credit is worth 0.01 euro, so 250 credits show as
    /// "€ 2.50"; a balance of zero or less is yellow.
    /// </summary>
    private void MostraSaldo(string contoId)
    {
        if (!_wb.Commercio.Impostazioni.CreditiAttivi) return;
        var saldo = _wb.Commercio.Crediti.Saldo(contoId);
        var euro = saldo * 0.01m;
        _term.Riga(_p.Tinta(saldo > 0 ? Grigio : Giallo, $"  saldo {saldo} crediti (€ {euro:0.00})"));
    }

    private void MostraConto()
    {
        var conto = _wb.Commercio.ContoAttivo;
        if (conto == null) { Avviso("Nessun accesso: /accedi <email>."); return; }
        _term.Riga("");
        MostraSaldo(conto);
        // Shows at most the 12 most recent movements, each with time, signed amount, type,
        // description and balance after.
        var movimenti = _wb.Commercio.Crediti.Ultimi(conto, 12);
        if (movimenti.Count == 0)
        {
            _term.Riga(_p.Tinta(Grigio, "  nessun movimento"));
            return;
        }
        foreach (var m in movimenti)
            _term.Riga($"  {m.CreatoIl:dd/MM HH:mm}  {m.Crediti,7}  "
                + _p.Tinta(Grigio, Testo.Tronca($"{m.Tipo.ToString().ToLowerInvariant()} · {m.Descrizione} · saldo {m.SaldoDopo}", _term.Larghezza - 26)));
    }

    /// <summary>
    /// Without a package id, lists the packages and their prices. With one, asks the workbench for
    /// a checkout session and prints the URL to open.
    /// </summary>
    private async Task Ricarica(Comando c, CancellationToken ct)
    {
        if (!_wb.Commercio.Impostazioni.CreditiAttivi)
        {
            Avviso("I crediti sono spenti su questa installazione: il modello lo porta il tuo abbonamento, e non c'è niente da ricaricare.");
            return;
        }
        var contoId = _wb.Commercio.ContoAttivo;
        if (contoId == null) { Avviso("Nessun accesso: /accedi <email>."); return; }
        var pacchetto = c.Arg(0);
        if (pacchetto is not { Length: > 0 })
        {
            _term.Riga("");
            foreach (var p in Pacchetti.Tutti)
                _term.Riga($"  {p.Id.PadRight(14)} {p.Crediti,7} crediti  " + _p.Tinta(Grigio, $"€ {p.PrezzoEuro:0.00}"));
            _term.Riga(_p.Tinta(Grigio, "  /ricarica <pacchetto> apre il pagamento"));
            return;
        }
        // The logged-in id may no longer match a stored account, in which case nothing is started.
        var conto = _wb.Commercio.Conti.PerId(contoId);
        if (conto == null) { Avviso("Il conto collegato non esiste più."); return; }
        try
        {
            var sessione = await _wb.AvviaRicaricaAsync(pacchetto, conto,
                "https://negozio.example/ricarica-ok", "https://negozio.example/ricarica-annullata",
                () => new HttpClient(), ct);
            _term.Riga(_p.Tinta(Ambra, "  apri questo indirizzo per pagare:"));
            _term.Riga("  " + sessione.Url);
            // Credits arrive only with the signed notification after payment, so closing the page
            // credits nothing.
            _term.Riga(_p.Tinta(Grigio, "  il credito arriva dopo il pagamento, con l'avviso firmato di Stripe: chiudere la pagina non accredita niente"));
        }
        catch (ArgumentException e) { Avviso(e.Message); }
        catch (VenditaNonAmmessaException e) { Avviso(e.Message); }
        catch (StripeException e) { Avviso(e.Message); }
    }

    /// <summary>
    /// With no arguments, prints a summary of every setting and the syntax. Otherwise the first
    /// argument picks the setting; an ArgumentException from any setter becomes a warning.
    /// </summary>
    private void Impostazioni(Comando c)
    {
        var imp = _wb.Commercio.Impostazioni;
        if (c.Argomenti.Count == 0)
        {
            _term.Riga("");
            _term.Riga("  TIA            " + (imp.Tia != VersioneTia.NonConfigurata ? imp.Tia.ToString() : _p.Tinta(Giallo, "non configurata")));
            var copieRockwell = imp.CartellaCopie("rockwell");
            _term.Riga($"  Rockwell       copie {(copieRockwell.Length == 0 ? _p.Tinta(Giallo, "non dichiarate") : copieRockwell)} · client SDK {(imp.ClienteRockwell.Length == 0 ? "cercato dal ponte" : imp.ClienteRockwell)}{(imp.Leggi("rockwell.simulato") == "1" ? " · " + _p.Tinta(Giallo, "simulato") : "")}");
            foreach (var (nome, id) in new[] { ("Machine Expert", "schneider-machine-expert"), ("CODESYS", "codesys") })
            {
                var copie = imp.CartellaCopie(id);
                var eseguibile = imp.EseguibileIde(id);
                _term.Riga($"  {nome,-15}copie {(copie.Length == 0 ? _p.Tinta(Giallo, "non dichiarate") : copie)} · eseguibile {(eseguibile.Length == 0 ? _p.Tinta(Giallo, "non indicato") : eseguibile)}{(imp.ProfiloIde(id).Length > 0 ? " · profilo " + imp.ProfiloIde(id) : "")}{(imp.Leggi(id + ".simulato") == "1" ? " · " + _p.Tinta(Giallo, "simulato") : "")}");
            }
            _term.Riga("  Control Expert schemi XSD " + (imp.SchemiControlExpert.Length == 0 ? "non indicati" : imp.SchemiControlExpert) + " · file da importare a mano");
            _term.Riga("  crediti        " + (imp.CreditiAttivi ? "attivi" : "spenti"));
            _term.Riga($"  ricarico       × {imp.Moltiplicatore}");
            _term.Riga($"  tariffe        {_wb.Commercio.Tariffe().Count}");
            _term.Riga("  conoscenza     " + (_wb.Conoscenza.Automatica.Scelta.Attiva ? "partecipazione attiva" : "partecipazione disattivata") + " · /impostazioni conoscenza on|off");
            foreach (var t in _wb.Commercio.Tariffe())
                _term.Riga(_p.Tinta(Grigio, $"    {t.Provider}/{t.Modello}  in {t.InputPerMilione}/Mtok · out {t.OutputPerMilione}/Mtok {t.Valuta} · {t.Fonte}"));
            _term.Riga(_p.Tinta(Grigio, "  /impostazioni tia <versione> | rockwell copie|cliente <percorso> | machine-expert|codesys copie|eseguibile|profilo <valore> | control-expert schemi <cartella> | rockwell|machine-expert|codesys|control-expert|beckhoff simulato on|off, versione <v> | crediti on|off | ricarico <n> | tariffa <provider> <modello> <in> <out> <valuta> <fonte>"));
            return;
        }
        try
        {
            // Arg(0) is not null here, because the empty-arguments case returned above.
            switch (c.Arg(0)!.ToLowerInvariant())
            {
                case "tia":
                    imp.ImpostaTia(c.Arg(1), _wb.Clock.Now);
                    _term.Riga(_p.Tinta(Verde, $"  TIA {imp.Tia}"));
                    break;
                case "rockwell":
                    ImpostazioniRockwell(c);
                    break;
                case "machine-expert":
                case "schneider-machine-expert":
                    ImpostazioniFamigliaCodesys(c, "schneider-machine-expert");
                    break;
                case "codesys":
                    ImpostazioniFamigliaCodesys(c, "codesys");
                    break;
                case "control-expert":
                case "schneider-control-expert":
                    ImpostazioniControlExpert(c);
                    break;
                case "beckhoff":
                    ImpostazioniBeckhoff(c);
                    break;
                case "crediti":
                    // Only "on", in any case, turns credits on; any other word or no word turns
                    // them off.
                    var attivi = string.Equals(c.Arg(1), "on", StringComparison.OrdinalIgnoreCase);
                    imp.ImpostaCrediti(attivi, _wb.Clock.Now);
                    _term.Riga(_p.Tinta(Verde, "  crediti " + (attivi ? "attivi" : "spenti")));
                    break;
                case "ricarico":
                    // Parsed with the invariant culture, so the decimal separator is a dot: "2.5"
                    // is accepted, "2,5" is not parsed as 2.5.
                    if (!decimal.TryParse(c.Arg(1), NumberStyles.Number, CultureInfo.InvariantCulture, out var ricarico))
                    {
                        Avviso("Il ricarico è un numero, per esempio 2.");
                        break;
                    }
                    imp.ImpostaMoltiplicatore(ricarico, _wb.Clock.Now);
                    _term.Riga(_p.Tinta(Verde, $"  ricarico × {imp.Moltiplicatore}"));
                    break;
                case "tariffa":
                    // Seven arguments are needed: the word "tariffa", then provider, model, input
                    // rate, output rate, currency and source.
                    if (c.Argomenti.Count < 7)
                    {
                        Avviso("/impostazioni tariffa <provider> <modello> <in/Mtok> <out/Mtok> <valuta> <fonte>");
                        break;
                    }
                    if (!decimal.TryParse(c.Arg(3), NumberStyles.Number, CultureInfo.InvariantCulture, out var ingresso)
                        || !decimal.TryParse(c.Arg(4), NumberStyles.Number, CultureInfo.InvariantCulture, out var uscita))
                    {
                        Avviso("Le tariffe sono numeri, per esempio 3 e 15.");
                        break;
                    }
                    // The source is the whole rest of the line from argument 6, so it may contain
                    // spaces; the rate is dated with today's date from the workbench clock.
                    _wb.Commercio.ImpostaTariffa(new Tariffa(c.Arg(1), c.Arg(2), ingresso, uscita, c.Arg(5), c.Coda(6), DateOnly.FromDateTime(_wb.Clock.Now.Date)));
                    _term.Riga(_p.Tinta(Verde, "  tariffa registrata"));
                    break;
                default:
                    Avviso("Impostazione «" + c.Arg(0) + "» sconosciuta.");
                    break;
            }
        }
        catch (ArgumentException e) { Avviso(e.Message); }
    }

    /// <summary>
    /// Engineering is invalidated before any change; if that throws, the warning is shown and
    /// nothing is written. Subcommands this method does not handle fall through to
    /// ImpostazioniComuni.
    /// </summary>
    private void ImpostazioniRockwell(Comando c)
    {
        var imp = _wb.Commercio.Impostazioni;
        const string costruttore = "rockwell";
        try { _wb.InvalidaEngineering(); }
        catch (InvalidOperationException e) { Avviso(e.Message); return; }
        switch ((c.Arg(1) ?? "").ToLowerInvariant())
        {
            case "copie":
                // The rest of the line is the folder. An empty value is shown as no copies
                // declared.
                imp.ImpostaCartellaCopie(costruttore, c.Coda(2), _wb.Clock.Now);
                _term.Riga(_p.Tinta(Verde, "  copie Rockwell: " + (imp.CartellaCopie(costruttore).Length != 0 ? imp.CartellaCopie(costruttore) : "nessuna (nessun progetto e' una copia)")));
                return;
            case "cliente":
                imp.ImpostaClienteRockwell(c.Coda(2), _wb.Clock.Now);
                // After the client path changes, PonteLogix.Dimentica is called, following the new
                // client setting.
                PonteLogix.Dimentica();
                _term.Riga(_p.Tinta(Verde, "  client del Logix Designer SDK: " + (imp.ClienteRockwell.Length == 0 ? "cercato dal ponte" : imp.ClienteRockwell)));
                return;
            case "simulato":
                var simulato = string.Equals(c.Arg(2), "on", StringComparison.OrdinalIgnoreCase);
                imp.ImpostaSimulato(costruttore, simulato, _wb.Clock.Now);
                _term.Riga(_p.Tinta(Verde, "  Rockwell " + (simulato ? "simulato: ogni risultato lo dichiara" : "vero, se c'e' l'SDK")));
                return;
        }
        if (!ImpostazioniComuni(c, costruttore))
            Avviso("/impostazioni rockwell copie <cartella> | cliente <dll o cartella> | simulato on|off | versione <versione di Logix Designer>");
    }

    /// <summary>
    /// Handles the "simulato" and "versione" subcommands shared by vendors. It returns false for
    /// anything else, so the caller prints its own usage.
    /// </summary>
    private bool ImpostazioniComuni(Comando c, string costruttore)
    {
        var imp = _wb.Commercio.Impostazioni;
        var profilo = _wb.Profili.Di(costruttore);
        switch ((c.Arg(1) ?? "").ToLowerInvariant())
        {
            case "simulato":
                // Only "on", in any case, switches simulation on; anything else switches it off.
                var simulato = string.Equals(c.Arg(2), "on", StringComparison.OrdinalIgnoreCase);
                imp.ImpostaSimulato(costruttore, simulato, _wb.Clock.Now);
                _term.Riga(_p.Tinta(Verde, "  " + profilo.Nome + " " + (simulato ? "simulato: ogni risultato lo dichiara" : "non simulato")));
                return true;
            case "versione":
                // The version is the rest of the line; an empty one is reported as not declared.
                imp.ImpostaVersioneIde(costruttore, c.Coda(2), _wb.Clock.Now);
                _term.Riga(_p.Tinta(Verde, "  versione di " + profilo.Ambiente + ": " + (imp.VersioneIde(costruttore).Length == 0 ? "non dichiarata" : imp.VersioneIde(costruttore))));
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Handles the two CODESYS-family ids with the same keys: copies, executable, profile and
    /// simulation; any other subcommand falls through to the shared ones.
    /// </summary>
    private void ImpostazioniFamigliaCodesys(Comando c, string costruttore)
    {
        var imp = _wb.Commercio.Impostazioni;
        var profilo = _wb.Profili.Di(costruttore);
        try { _wb.InvalidaEngineering(); }
        catch (InvalidOperationException e) { Avviso(e.Message); return; }
        switch ((c.Arg(1) ?? "").ToLowerInvariant())
        {
            case "copie":
                imp.ImpostaCartellaCopie(costruttore, c.Coda(2), _wb.Clock.Now);
                _term.Riga(_p.Tinta(Verde, "  copie " + profilo.Nome + ": " + (imp.CartellaCopie(costruttore).Length != 0 ? imp.CartellaCopie(costruttore) : "nessuna (nessun progetto e' una copia)")));
                return;
            case "eseguibile":
                imp.ImpostaEseguibileIde(costruttore, c.Coda(2), _wb.Clock.Now);
                var eseguibile = imp.EseguibileIde(costruttore);
                _term.Riga(_p.Tinta(Verde, "  eseguibile di " + profilo.Ambiente + ": " + (eseguibile.Length == 0 ? "nessuno" : eseguibile)));
                // The path is saved even if the file is missing, with a warning that the tools
                // stop until the file exists.
                if (eseguibile.Length > 0 && !File.Exists(eseguibile))
                    Avviso("Il file indicato non c'e' su questo PC: finche' manca, gli strumenti si fermano e lo dicono.");
                return;
            case "profilo":
                imp.ImpostaProfiloIde(costruttore, c.Coda(2), _wb.Clock.Now);
                // An empty profile means no profile option is passed to the IDE.
                _term.Riga(_p.Tinta(Verde, "  profilo: " + (imp.ProfiloIde(costruttore).Length == 0 ? "nessuno (--profile non si passa)" : imp.ProfiloIde(costruttore))));
                return;
            case "simulato":
                var simulato = string.Equals(c.Arg(2), "on", StringComparison.OrdinalIgnoreCase);
                imp.ImpostaSimulato(costruttore, simulato, _wb.Clock.Now);
                _term.Riga(_p.Tinta(Verde, "  " + profilo.Nome + " " + (simulato ? "simulato: ogni risultato lo dichiara" : "vero, se c'e' l'eseguibile")));
                return;
        }
        if (!ImpostazioniComuni(c, costruttore))
            Avviso("/impostazioni " + costruttore + " copie <cartella> | eseguibile <percorso .exe> | profilo <nome> | simulato on|off | versione <versione dell'IDE>");
    }

    /// <summary>
    /// "schemi" is stored without invalidating engineering; only "simulato" and "versione"
    /// invalidate first and then go to the shared handler.
    /// </summary>
    private void ImpostazioniControlExpert(Comando c)
    {
        var imp = _wb.Commercio.Impostazioni;
        const string costruttore = "schneider-control-expert";
        switch ((c.Arg(1) ?? "").ToLowerInvariant())
        {
            case "schemi":
                imp.ImpostaSchemiControlExpert(c.Coda(2), _wb.Clock.Now);
                _term.Riga(_p.Tinta(Verde, "  schemi XSD di Control Expert: " + (imp.SchemiControlExpert.Length != 0 ? imp.SchemiControlExpert : "nessuno")));
                return;
            case "simulato":
            case "versione":
                try { _wb.InvalidaEngineering(); }
                catch (InvalidOperationException e) { Avviso(e.Message); return; }
                ImpostazioniComuni(c, costruttore);
                return;
            default:
                Avviso("/impostazioni control-expert schemi <cartella degli XSD di Control Expert> | simulato on|off | versione <versione di Control Expert>");
                return;
        }
    }

    private void ImpostazioniBeckhoff(Comando c)
    {
        const string costruttore = "beckhoff";
        var azione = (c.Arg(1) ?? "").ToLowerInvariant();
        // Only the two shared subcommands exist for this vendor; anything else prints usage before
        // anything is invalidated.
        if (azione is not ("simulato" or "versione"))
        {
            Avviso("/impostazioni beckhoff simulato on|off | versione <versione di TwinCAT>");
            return;
        }
        try { _wb.InvalidaEngineering(); }
        catch (InvalidOperationException e) { Avviso(e.Message); return; }
        ImpostazioniComuni(c, costruttore);
    }

    /// <summary>
    /// Returns the logged-in account. Without a login it warns; if the id matches no account, it
    /// returns null without a message.
    /// </summary>
    private Conto? ContoCollegato()
    {
        var contoId = _wb.Commercio.ContoAttivo;
        if (contoId == null) { Avviso("Nessun accesso: /accedi <email>."); return null; }
        return _wb.Commercio.Conti.PerId(contoId);
    }

    /// <summary>
    /// Passes only the "titolare" role. Null fails silently, since ContoCollegato has already
    /// warned.
    /// </summary>
    private bool Titolare(Conto? conto)
    {
        if (conto == null) return false;
        if (conto.Ruolo == "titolare") return true;
        Avviso("Serve il ruolo titolare.");
        return false;
    }

    /// <summary>
    /// Asks for the current password, the new one and a repeat. Any null input or a mismatch
    /// changes nothing.
    /// </summary>
    private void CambiaPassword()
    {
        var conto = ContoCollegato();
        if (conto == null) return;
        var attuale = _term.LeggiSegreto("  password attuale: ");
        if (attuale == null) return;
        var nuova = _term.LeggiSegreto("  password nuova: ");
        if (nuova == null) return;
        if (_term.LeggiSegreto("  ripetila: ") != nuova)
        {
            Avviso("Le due password non coincidono: non ho cambiato niente.");
            return;
        }
        // A non-null return is the error text. On success the installation's account is cleared,
        // so the user has to log in again.
        var errore = _wb.Commercio.Conti.CambiaPassword(conto.ContoId, attuale, nuova);
        if (errore != null) { Avviso(errore); return; }
        _wb.Commercio.ContoInstallazione = null;
        _term.Riga(_p.Tinta(Verde, "  password cambiata. Le sessioni aperte sono state chiuse: rientra con /accedi."));
    }

    private void Utenti(Comando c)
    {
        // Owner only; a second argument means a role change, otherwise every account is listed.
        var conto = ContoCollegato(); if (conto == null || !Titolare(conto)) return;
        if (c.Argomenti.Count >= 2)
        {
            var bersaglio = _wb.Commercio.Conti.PerEmail(c.Arg(0));
            if (bersaglio == null) { Avviso("Nessun conto con email «" + c.Arg(0) + "»."); return; }
            // The role is lowercased before it is passed on. A non-null reply from ImpostaRoleo is
            // an error message and stops here.
            var a = _wb.Commercio.Conti.ImpostaRuolo(bersaglio.ContoId, c.Arg(1).ToLowerInvariant());
            if (a != null) { Avviso(a); return; }
            _term.Riga(_p.Tinta(Verde, "  " + bersaglio.Email + " ora è " + c.Arg(1).ToLowerInvariant()));
            return;
        }
        _term.Riga("");
        foreach (var u in _wb.Commercio.Conti.Elenco())
        {
            // Disabled wins over locked, and a lock counts only while its end time is still after
            // the workbench clock.
            var stato = !u.Attivo ? "disattivato" : u.BloccatoFinoA is { } b && b > _wb.Clock.Now ? $"bloccato fino alle {b:HH:mm}" : "attivo";
            _term.Riga($"  {u.Email,-34} {u.Ruolo,-9} {_wb.Commercio.Crediti.Saldo(u.ContoId),7} crediti  " + _p.Tinta(Grigio, stato));
        }
        _term.Riga(_p.Tinta(Grigio, "  /utenti <email> <titolare|utente> per cambiare ruolo"));
    }
    /// <summary>
    /// Owner only. It adjusts an account's credits by a non-zero amount, which may be negative, and
    /// prints the balance after.
    /// </summary>
    private void Accredita(Comando c)
    {
        var conto = ContoCollegato(); if (conto == null || !Titolare(conto)) return;
        if (c.Argomenti.Count < 3 || !int.TryParse(c.Arg(1), out var crediti) || crediti == 0)
        {
            Avviso("/accredita <email> <crediti, anche negativi> <motivo>"); return;
        }
        var bersaglio = _wb.Commercio.Conti.PerEmail(c.Arg(0));
        if (bersaglio == null) { Avviso("Nessun conto con email «" + c.Arg(0) + "»."); return; }
        try
        {
            // The reason is the rest of the line with the acting owner's email appended. The key
            // "rettifica:" plus a fresh Guid makes every adjustment a separate entry.
            var m = _wb.Commercio.Crediti.Rettifica(bersaglio.ContoId, crediti, c.Coda(2) + " (da " + conto.Email + ")", "rettifica:" + Guid.NewGuid().ToString("n"));
            _term.Riga(_p.Tinta(Verde, $"  {bersaglio.Email}: {(crediti > 0 ? "+" : "")}{crediti} crediti · saldo {m.SaldoDopo}"));
        }
        catch (InvalidOperationException e) { Avviso(e.Message); }
    }
    /// <summary>
    /// Checks for a newer version against a manifest and prints its URL, SHA-256 fingerprint and
    /// notes when one exists.
    /// </summary>
    private async Task ControllaVersione(CancellationToken ct)
    {
        var installata = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // The assembly version is reduced to Major.Minor.Build, and a missing version counts as
        // "0.0.0".
        var versione = installata == null ? "0.0.0" : $"{installata.Major}.{installata.Minor}.{installata.Build}";
        _term.Riga(_p.Tinta(Grigio, "  versione installata: " + versione));
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The ZALVORO_AGGIORNAMENTI environment variable, when set, replaces the default manifest
        // location.
        var esito = await new Aggiornamenti(http, Environment.GetEnvironmentVariable("ZALVORO_AGGIORNAMENTI") ?? "https://aggiornamenti.example/downloads/manifest.json").ControllaAsync(versione, ct);
        if (!esito.CeNeUnaNuova) { _term.Riga(_p.Tinta(Grigio, "  " + (esito.Motivo ?? "nessuna versione nuova"))); return; }
        var v = esito.Nuova!;
        _term.Riga(_p.Tinta(Ambra, "  c'è la versione " + v.Versione + (string.IsNullOrWhiteSpace(v.Note) ? "" : " — " + v.Note)));
        _term.Riga(_p.Tinta(Grigio, "  " + v.Url));
        _term.Riga(_p.Tinta(Grigio, "  impronta SHA-256 " + v.Sha256));
        _term.Riga(_p.Tinta(Grigio, "  scarica e installa: aggiorna sia la finestra sia questo comando"));
    }

    /// <summary>Una risposta per volta: Invio tiene il valore attuale, la fine dell'input dà
    /// null.</summary>
    private string? Chiedi(string etichetta, string? attuale = null)
    {
        var suggeriti = string.IsNullOrWhiteSpace(attuale) ? "" : $" [{attuale}]";
        var r = _term.LeggiRiga($"  {etichetta}{suggeriti}: ");
        if (r == null) return null;
        r = r.Trim();
        return r.Length == 0 ? attuale ?? "" : r;
    }

    /// <summary>
    /// Edits the data of the business that issues invoices. Existing data is shown first, and only
    /// an empty line goes on to re-enter it.
    /// </summary>
    private void Azienda()
    {
        var attuali = _wb.Commercio.Azienda;
        if (attuali != null && !_term.EcoNecessaria)
        {
            _term.Riga("");
            _term.Riga("  " + _p.Forte(attuali.Denominazione));
            _term.Riga(_p.Tinta(Grigio, $"  {attuali.Indirizzo}, {attuali.Cap} {attuali.Comune} {attuali.Provincia} ({attuali.Nazione})"));
            _term.Riga(_p.Tinta(Grigio, $"  P.IVA {attuali.PartitaIva} · C.F. {attuali.CodiceFiscale} · regime {attuali.RegimeFiscale}"));
            _term.Riga(_p.Tinta(Grigio, "  invio per rifare i dati, oppure un altro comando"));
            // Any non-empty line, or end of input, returns without changes; the user then types
            // their next command at the normal prompt.
            if (_term.LeggiRiga("  > ") != "") return;
        }
        _term.Riga(_p.Tinta(Grigio, "  Dati di chi emette le fatture. Invio per tenere il valore fra parentesi."));
        var denominazione = Chiedi("denominazione", attuali?.Denominazione);
        // Only the name aborts on end of input; the later fields fall back to empty or default
        // values.
        if (denominazione == null) return;
        var piva = Chiedi("partita IVA", attuali?.PartitaIva) ?? "";
        // The tax code suggests the VAT number when no tax code is stored yet.
        var cf = Chiedi("codice fiscale", attuali?.CodiceFiscale ?? piva) ?? "";
        var indirizzo = Chiedi("indirizzo", attuali?.Indirizzo) ?? "";
        var cap = Chiedi("CAP", attuali?.Cap) ?? "";
        var comune = Chiedi("comune", attuali?.Comune) ?? "";
        var prov = Chiedi("provincia (2 lettere)", attuali?.Provincia) ?? "";
        var naz = Chiedi("nazione", attuali?.Nazione ?? "IT") ?? "IT";
        var rf = Chiedi("regime fiscale (" + string.Join(", ", DatiAzienda.RegimiFiscali.Keys) + ")",
            attuali?.RegimeFiscale ?? "RF01") ?? "RF01";
        var pec = Chiedi("PEC (facoltativa)", attuali?.Pec) ?? "";
        var iban = Chiedi("IBAN (facoltativo)", attuali?.Iban) ?? "";
        var rea = Chiedi("numero REA (facoltativo)", attuali?.Rea) ?? "";
        try
        {
            // Province, country and tax regime are uppercased; optional PEC, IBAN and REA become
            // null when blank. DatiNonValidiException reports invalid data.
            _wb.Commercio.ImpostaAzienda(new DatiAzienda(denominazione, piva, cf, indirizzo,
                cap, comune, prov.ToUpperInvariant(), naz.ToUpperInvariant(), rf.ToUpperInvariant(),
                Vuoto(pec), null, Vuoto(iban), Vuoto(rea)));
            _term.Riga(_p.Tinta(Verde, "  dati dell'azienda salvati"));
        }
        catch (DatiNonValidiException e) { Avviso(e.Message); }
    }

    /// <summary>
    /// Turns blank optional fields into null and trims the others.
    /// </summary>
    private static string? Vuoto(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Edits the billing data of the logged-in account, in the same two steps as Azienda: existing
    /// data is shown first, and only an empty line goes on to re-enter it.
    /// </summary>
    private void Anagrafica()
    {
        var conto = _wb.Commercio.ContoAttivo;
        if (conto == null) { Avviso("Nessun accesso: /accedi <email>."); return; }
        var attuali = _wb.Commercio.ClienteDi(conto);
        if (attuali != null && !_term.EcoNecessaria)
        {
            _term.Riga("");
            _term.Riga("  " + _p.Forte(attuali.Denominazione));
            _term.Riga(_p.Tinta(Grigio, $"  {attuali.Indirizzo}, {attuali.Cap} {attuali.Comune} {attuali.Provincia} ({attuali.Nazione})"));
            _term.Riga(_p.Tinta(Grigio, attuali.Azienda
                ? $"  azienda · P.IVA {attuali.PartitaIva} · SDI {attuali.CodiceDestinatario ?? "—"} · PEC {attuali.Pec ?? "—"}"
                : "  privato · C.F. " + attuali.CodiceFiscale));
            _term.Riga(_p.Tinta(Grigio, "  invio per rifare i dati, oppure un altro comando"));
            if (_term.LeggiRiga("  > ") != "") return;
        }
        _term.Riga(_p.Tinta(Grigio, "  Dati che finiscono in fattura. Invio per tenere il valore fra parentesi."));
        var tipo = Chiedi("azienda o privato", attuali == null ? "azienda" : (attuali.Azienda ? "azienda" : "privato"));
        if (tipo == null) return;
        // A reply beginning with the character 'a' means a company; anything else is treated as a
        // private person.
        var azienda = tipo.StartsWith('a');
        var denominazione = Chiedi(azienda ? "ragione sociale" : "nome e cognome", attuali?.Denominazione) ?? "";
        // Private persons are not asked for a VAT number; theirs stays empty and becomes null.
        var piva = azienda ? Chiedi("partita IVA", attuali?.PartitaIva) ?? "" : "";
        var cf = Chiedi("codice fiscale" + (azienda ? " (facoltativo)" : ""), attuali?.CodiceFiscale) ?? "";
        var indirizzo = Chiedi("indirizzo", attuali?.Indirizzo) ?? "";
        var cap = Chiedi("CAP", attuali?.Cap) ?? "";
        var comune = Chiedi("comune", attuali?.Comune) ?? "";
        var prov = Chiedi("provincia (2 lettere)", attuali?.Provincia) ?? "";
        var naz = Chiedi("nazione", attuali?.Nazione ?? "IT") ?? "IT";
        var dest = Chiedi("codice destinatario SDI (7 caratteri, vuoto se usi la PEC)", attuali?.CodiceDestinatario) ?? "";
        var pec = Chiedi("PEC", attuali?.Pec) ?? "";
        try
        {
            // Blank optional fields (VAT, tax code, SDI code, PEC) become null; the validation of
            // the data lies in DatiCliente and ImpostaCliente.
            _wb.Commercio.ImpostaCliente(conto, new DatiCliente(azienda, denominazione, Vuoto(piva), Vuoto(cf),
                indirizzo, cap, comune, prov.ToUpperInvariant(), naz.ToUpperInvariant(), Vuoto(dest), Vuoto(pec)));
            _term.Riga(_p.Tinta(Verde, "  dati di fatturazione salvati"));
        }
        catch (DatiNonValidiException e) { Avviso(e.Message); }
    }

    /// <summary>Senza argomenti elenca le ultime; con un numero apre la fattura: ne scrive l'XML
    /// per lo SDI, non firmato e non inviato, e la stessa fattura in HTML da aprire nel browser e
    /// stampare.</summary>
    private void MostraFatture(Comando c)
    {
        var conto = _wb.Commercio.ContoAttivo;
        if (conto == null) { Avviso("Nessun accesso: /accedi <email>."); return; }
        // The owner sees and opens every invoice; other accounts see and open only their own.
        var titolare = _wb.Commercio.Conti.PerId(conto)?.Ruolo == "titolare";
        if (c.Arg(0) is { Length: > 0 } n)
        {
            // A number without '/' is completed with the current year and padded to six digits, so
            // "7" becomes "<year>/000007"; "2025/12" is used as typed.
            var numero = n.Contains('/') ? n : $"{_wb.Clock.Now.Year}/{n.PadLeft(6, '0')}";
            var fattura = _wb.Commercio.Fatture.PerNumero(numero);
            if (fattura == null) { Avviso("Nessuna fattura «" + n + "»."); return; }
            if (!titolare && fattura.ContoId != conto) { Avviso("Non è una tua fattura."); return; }
            // Both files go to the "fatture" folder under DataRoot, which is created if missing.
            var cartella = Path.Combine(_wb.Options.DataRoot, "fatture");
            Directory.CreateDirectory(cartella);
            var file = Path.Combine(cartella, FatturaXml.NomeFile(fattura));
            // The HTML name is year-number padded to six digits, for example "2025-000007.html".
            var stampa = Path.Combine(cartella, $"{fattura.Anno}-{fattura.Numero:D6}.html");
            // Both files are written in UTF-8 on every open, replacing earlier copies.
            File.WriteAllText(file, FatturaXml.Genera(fattura), System.Text.Encoding.UTF8);
            File.WriteAllText(stampa, FatturaHtml.Genera(fattura), System.Text.Encoding.UTF8);
            _term.Riga("");
            _term.Riga($"  {_p.Forte(fattura.NumeroDocumento)}  {fattura.Data:dd/MM/yyyy}  {fattura.Cliente.Denominazione}");
            // With a zero rate, the VAT column shows the exemption nature code, or "—" when there
            // is none.
            _term.Riga(_p.Tinta(Grigio, $"  imponibile € {fattura.Imponibile:0.00} · IVA {(fattura.Aliquota == 0m ? (fattura.Natura ?? "—") : fattura.Aliquota.ToString() + "%")} " +
                $"€ {fattura.Imposta:0.00} · totale € {fattura.Totale:0.00}"));
            if (fattura.Annotazione is { Length: > 0 }) _term.Riga(_p.Tinta(Grigio, "  " + fattura.Annotazione));
            if (fattura.Note is { Length: > 0 }) _term.Riga(_p.Tinta(Giallo, "  " + fattura.Note));
            _term.Riga(_p.Tinta(Verde, "  XML     " + file));
            _term.Riga(_p.Tinta(Verde, "  stampa  " + stampa));
            _term.Riga(_p.Tinta(Grigio, "  il file XML non è firmato e non è stato inviato allo SDI: quello è un passo separato"));
            return;
        }
        // Passing null asks for everyone's invoices, which only the owner gets; at most 20 are
        // listed.
        var recenti = _wb.Commercio.Fatture.Elenco(titolare ? null : conto, 20);
        _term.Riga("");
        if (recenti.Count == 0) _term.Riga(_p.Tinta(Grigio, "  nessuna fattura emessa"));
        foreach (var f in recenti)
            _term.Riga($"  {f.NumeroDocumento}  {f.Data:dd/MM/yyyy}  € {f.Totale,9:0.00}  " +
                _p.Tinta(Grigio, Testo.Tronca(f.Cliente.Denominazione, _term.Larghezza - 40)));
        // Only the owner also sees the open suspended amounts that must be invoiced by hand, each
        // with its reason.
        if (titolare)
            foreach (var s in _wb.Commercio.Fatture.Sospese(soloAperte: true))
                _term.Riga(_p.Tinta(Giallo, Testo.Tronca(
                    $"  da fatturare a mano: € {s.Imponibile:0.00} — {s.Motivo}", _term.Larghezza - 4)));
    }

    private void Avviso(string testo)
    {
        // Warnings are wrapped to the terminal width minus 4 and printed in yellow with a
        // two-space indent.
        foreach (var r in Testo.AMandare(testo, _term.Larghezza - 4)) _term.Riga(_p.Tinta(Giallo, "  " + r));
    }
}
