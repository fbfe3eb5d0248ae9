/*
 * Handles project-scoped routes for synoptic objects and bindings, tags, the declared project
 * folder, artifacts, appearance, the S7 connection, permissions, conversations and agent tasks.
 * Agent work follows one path: `InviaMessaggio` resumes a waiting or paused task or creates a new
 * one, then runs it through `w.RunAsync`. Pending tool calls are then granted with
 * `ConcediBottega` or `ConcediPerRichiesta`, or refused with `Nega`, and `Riprendi` continues the
 * task, either in the Codex agent session or by running it again. Conversations owned by an MCP
 * client accept no new messages here, and `Riprendi` only acknowledges the decision for them.
 * Failures map to 400, 404, 409 or 402 JSON results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Zalvoro.V2.Codex;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

public static partial class Servizio
{
    private sealed partial class Gestori
    {
        /// <summary>
        /// Gives 404 when the project has no such page. A null symbol is looked up as an empty
        /// string, so it fails like any unknown symbol, and the 400 lists the catalogue kinds that
        /// are allowed.
        /// </summary>
        internal IResult AggiungiOggetto(Workbench w, string id, string pagina, NuovoOggettoRequest r)
        {
            Pagina trovata = w.Sinottico.Pagina(id, pagina);
            if (trovata is null)
            {
                return Results.NotFound(new { errore = "Nessuna pagina '" + pagina + "'." });
            }
            if (Simboli.Trova(r.Simbolo ?? "") is null)
            {
                return Results.BadRequest(new
                {
                    errore = "Simbolo '" + r.Simbolo + "' sconosciuto.",
                    ammessi = Simboli.Catalogo.Select(x => x.Genere).ToArray()
                });
            }
            try
            {
                // Missing fields get defaults: position 40,40, size 160×120, label
                // `oggetto.senza.nome`, properties `{}`. The id is a new GUID in `n` format, which
                // is 32 hex digits without hyphens.
                OggettoPagina oggetto = w.Sinottico.AggiungiOggetto(new OggettoPagina(
                    Guid.NewGuid().ToString("n"),
                    trovata.PageId,
                    r.Simbolo,
                    r.X ?? 40,
                    r.Y ?? 40,
                    r.Larghezza ?? 160,
                    r.Altezza ?? 120,
                    string.IsNullOrWhiteSpace(r.Etichetta) ? "oggetto.senza.nome" : r.Etichetta,
                    "{}"));
                // Values are read back from the object `AggiungiOggetto` returned, not from the
                // request.
                return ComeJson(new { oggetto.ObjectId, oggetto.Genere, oggetto.X, oggetto.Y, oggetto.Larghezza, oggetto.Altezza });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
        }

        /// <summary>
        /// Null port or tag id become empty strings and are left to `Sinottico.Collega` to judge.
        /// Both argument and state errors it raises are reported as 400.
        /// </summary>
        internal IResult Collega(Workbench w, string id, string oggetto, LegameRequest r)
        {
            try
            {
                Legame legame = w.Sinottico.Collega(new Legame(Guid.NewGuid().ToString("n"), oggetto, r.Porta ?? "", r.TagId ?? "", "{}"));
                return ComeJson(new { legame.Porta, legame.TagId });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
        }

        /// <summary>
        /// Lists every catalogue symbol with its ports. Enum values are sent as their names so the
        /// client need not know numeric codes.
        /// </summary>
        internal IResult CatalogoSimboli(Workbench w, string id)
        {
            return ComeJson(Simboli.Catalogo.Select(x => new
            {
                x.Genere,
                x.ACosaServe,
                Profilo = x.Profilo.ToString(),
                Porte = x.Porte.Select(po => new
                {
                    po.Nome,
                    Attesa = po.Attesa.ToString(),
                    po.Obbligatoria,
                    po.ACosaServe
                }).ToArray()
            }).ToArray());
        }

        /// <summary>
        /// Passes a null second argument to `Modello.Tag` for this project. `Utilizzi` is queried
        /// once per tag to count its uses.
        /// </summary>
        internal IResult ElencoTag(Workbench w, string id)
        {
            return ComeJson(new
            {
                tag = w.Modello.Tag(id, null).Select(t => new
                {
                    t.TagId,
                    t.Nome,
                    t.Tipo,
                    t.Indirizzo,
                    t.Unita,
                    Accesso = t.Accesso.ToString(),
                    Origine = t.Origine.ToString(),
                    t.DeviceId,
                    Utilizzi = w.Modello.Utilizzi(t.TagId).Count
                }).ToArray()
            });
        }

        /// <summary>
        /// Gives 404 when no folder has been declared for the project; otherwise returns the path
        /// and its declared and updated timestamps.
        /// </summary>
        internal IResult LeggiCartella(Workbench w, string id)
        {
            CartelleCommessa.Dichiarata dichiarata = w.Cartelle.Per(id);
            if (dichiarata is null)
            {
                return Results.NotFound(new { errore = "Nessuna cartella dichiarata per questo progetto." });
            }
            return ComeJson(new { dichiarata.Percorso, dichiarata.DichiarataIl, dichiarata.AggiornataIl });
        }

        /// <summary>
        /// A missing revision is sent as "0". Argument errors and a nonexistent directory both
        /// become 400.
        /// </summary>
        internal IResult DichiaraCartella(Workbench w, string id, CartellaRequest r)
        {
            Project progetto = w.Store.GetProject(id);
            if (progetto is null)
            {
                return Results.NotFound();
            }
            try
            {
                return ComeJson(VistaCartella(w.Cartelle.Dichiara(progetto, r.Percorso, r.Revisione ?? "0")));
            }
            catch (Exception ex) when (ex is ArgumentException or DirectoryNotFoundException)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
        }

        /// <summary>
        /// Tolerates a null request body through `r?.`, again defaulting the revision to "0".
        /// </summary>
        internal IResult AggiornaCartella(Workbench w, string id, RevisioneRequest r)
        {
            Project progetto = w.Store.GetProject(id);
            if (progetto is null)
            {
                return Results.NotFound();
            }
            try
            {
                return ComeJson(VistaCartella(w.Cartelle.Aggiorna(progetto, r?.Revisione ?? "0")));
            }
            catch (Exception ex) when (ex is InvalidOperationException or DirectoryNotFoundException)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
        }

        internal IResult ElencoArtefatti(Workbench w, string id)
        {
            return ComeJson(w.Store.Artifacts(id));
        }

        /// <summary>
        /// Looks the artifact up among the project's artifacts, then resolves its relative path
        /// inside the workspace's `artefatti` area. A `PolicyViolationException` from that
        /// resolution is answered as 404, the same as a file that is gone from disk.
        /// </summary>
        internal IResult LeggiArtefatto(Workbench w, string id, string artefattoId)
        {
            Project progetto = w.Store.GetProject(id);
            if (progetto is null)
            {
                return Results.NotFound();
            }
            Artifact artefatto = w.Store.Artifacts(id).FirstOrDefault(a => a.ArtifactId == artefattoId);
            if (artefatto is null)
            {
                return Results.NotFound(new { errore = "Artefatto sconosciuto." });
            }
            string percorso;
            try
            {
                percorso = progetto.Workspace.ResolveInside("artefatti", artefatto.RelativePath);
            }
            catch (PolicyViolationException ex)
            {
                return Results.NotFound(new { errore = ex.Message });
            }
            if (!File.Exists(percorso))
            {
                return Results.NotFound(new { errore = "Il file dell'artefatto non c'e' piu' sul disco." });
            }
            // The whole file is read, but content is inlined only when it is classified as text
            // and is at most 512 KiB (524,288 bytes). For example, a 600 KB text file returns
            // `Testuale` false and an empty `Contenuto`.
            byte[] contenuto = File.ReadAllBytes(percorso);
            ResaDelFile resa = TipiDiFile.Resa(artefatto.RelativePath, contenuto);
            bool testuale = resa == ResaDelFile.Testo && contenuto.Length <= 512 * 1024;
            return ComeJson(new
            {
                artefatto.ArtifactId,
                artefatto.RelativePath,
                artefatto.Kind,
                artefatto.Stage,
                artefatto.Description,
                artefatto.Sha256,
                artefatto.Bytes,
                Testuale = testuale,
                Contenuto = testuale ? Encoding.UTF8.GetString(contenuto) : "",
                Resa = resa.ToString()
            });
        }

        /// <summary>
        /// Icon and colour are trimmed, then must both appear in the `Aspetto` lists. Error
        /// messages list only the non-empty allowed entries. On success the project is re-read so
        /// the reply shows the stored state.
        /// </summary>
        internal IResult CambiaAspetto(Workbench w, string id, AspettoRequest r)
        {
            if (w.Store.GetProject(id) is null)
            {
                return Results.NotFound();
            }
            string icona = (r.Icona ?? "").Trim();
            string colore = (r.Colore ?? "").Trim();
            if (!Aspetto.Icone.Contains(icona))
            {
                return Results.BadRequest(new { errore = $"Icona «{icona}» non prevista. Ammesse: {string.Join(", ", Aspetto.Icone.Where(x => x.Length > 0))}." });
            }
            if (!Aspetto.Colori.Contains(colore))
            {
                return Results.BadRequest(new { errore = $"Colore «{colore}» non previsto. Ammessi: {string.Join(", ", Aspetto.Colori.Where(x => x.Length > 0))}." });
            }
            w.Store.AggiornaAspettoProgetto(id, icona, colore);
            return ComeJson(w.Store.GetProject(id));
        }

        internal IResult DomandeAperte(Workbench w, string id)
        {
            return ComeJson(w.Store.OpenQuestions(id));
        }

        internal IResult FattiDelProgetto(Workbench w, string id)
        {
            return ComeJson(w.Memory.ProjectFacts(id));
        }

        internal IResult PermessiDelProgetto(Workbench w, string id)
        {
            return ComeJson(w.Grants.ForProject(id));
        }

        /// <summary>
        /// When no S7 connection is declared, `Bersaglio` and `FreschezzaSecondi` are null. The
        /// driver block always comes from the static `DriverRegistry.S7` descriptor.
        /// </summary>
        internal IResult LeggiS7(Workbench w, string id)
        {
            if (w.Store.GetProject(id) is null)
            {
                return Results.NotFound();
            }
            S7Connessione connessione = w.S7Di(id);
            DriverDescriptor driver = DriverRegistry.S7;
            return ComeJson(new
            {
                Dichiarata = connessione is not null,
                Bersaglio = connessione is null
                    ? null
                    : new { connessione.Target.Host, connessione.Target.Rack, connessione.Target.Slot, connessione.Target.Port },
                FreschezzaSecondi = connessione is null ? (double?)null : connessione.MaxSampleAge.TotalSeconds,
                Driver = new
                {
                    driver.Protocol,
                    Libreria = driver.Library + " " + driver.LibraryVersion,
                    driver.License,
                    Qualifica = driver.Qualification.ToString(),
                    driver.Limits
                }
            });
        }

        /// <summary>
        /// Validation happens inside `DichiaraS7Controllata`, and its `ArgumentException` becomes
        /// 400. The note in the reply states that declaring the CPU does not authorise reading from
        /// it.
        /// </summary>
        internal IResult DichiaraS7(Workbench w, string id, S7Request r)
        {
            if (w.Store.GetProject(id) is null)
            {
                return Results.NotFound();
            }
            try
            {
                S7Connessione connessione = w.DichiaraS7Controllata(id, r.Host, r.Rack, r.Slot, r.Porta, r.FreschezzaSecondi);
                return ComeJson(new
                {
                    Dichiarata = true,
                    Bersaglio = connessione.Target.Describe(),
                    Nota = "La CPU è dichiarata. Leggere da essa richiede comunque l'autorizzazione della connessione per questo progetto. Il driver è qualificato su banco, non su hardware."
                });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
        }

        /// <summary>
        /// The effect class is parsed ignoring case; a null or unknown class gives 400, and
        /// `Enum.TryParse` also accepts numeric strings. Null copy and device become empty, and an
        /// empty operations array becomes null. The scope is passed only when `Delimitato` is true,
        /// otherwise null. The grantor defaults to `Options.UserId`.
        /// </summary>
        internal IResult Concedi(Workbench w, string id, GrantRequest r)
        {
            if (w.Store.GetProject(id) is null)
            {
                return Results.NotFound();
            }
            if (!Enum.TryParse(r.Classe, true, out EffectClass classe))
            {
                return Results.BadRequest(new { errore = "Classe di effetto '" + r.Classe + "' non valida." });
            }
            string copia = r.Copia ?? "";
            string dispositivo = r.Dispositivo ?? "";
            AmbitoPermesso ambito = new AmbitoPermesso(
                copia,
                dispositivo,
                r.Operazioni is { Length: > 0 } ? r.Operazioni : null,
                "");
            try
            {
                return ComeJson(w.Concedi(id, classe, r.Impronta, r.ConcessoDa ?? w.Options.UserId, r.ScadeTraMinuti, ambito.Delimitato ? ambito : null));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
        }

        internal IResult ElencoConversazioni(Workbench w, string id)
        {
            return ComeJson(w.Store.ListConversations(id));
        }

        /// <summary>
        /// Gives 404 for an unknown project; a blank title becomes "Nuova conversazione".
        /// </summary>
        internal IResult NuovaConversazione(Workbench w, string id, TitleRequest r)
        {
            if (w.Store.GetProject(id) is null)
            {
                return Results.NotFound();
            }
            Conversation conversazione = w.Store.CreateConversation(new Conversation(
                Guid.NewGuid().ToString("n"),
                id,
                string.IsNullOrWhiteSpace(r.Titolo) ? "Nuova conversazione" : r.Titolo,
                w.Clock.Now));
            return ComeJson(conversazione);
        }

        internal IResult ElencoLavori(Workbench w, string id)
        {
            return ComeJson(w.Store.ListTasks(id));
        }

        /// <summary>
        /// Here `id` is a conversation id. It is first searched in the optional `ProgettoId`
        /// project, and if not found there, across the conversations of every project.
        /// </summary>
        internal async Task<IResult> InviaMessaggio(Workbench w, string id, MessageRequest r, CancellationToken ct)
        {
            if (r is null || string.IsNullOrWhiteSpace(r.Testo))
            {
                return Results.BadRequest(new { errore = "Testo del messaggio obbligatorio." });
            }
            Conversation conversation = w.Store.ListConversations(r.ProgettoId ?? "").FirstOrDefault(c => c.ConversationId == id);
            if (conversation is null)
            {
                IEnumerable<Conversation> tutte = w.Store.ListProjects().SelectMany(p => w.Store.ListConversations(p.ProjectId));
                conversation = tutte.FirstOrDefault(c => c.ConversationId == id);
            }
            if (conversation is null)
            {
                return Results.NotFound();
            }
            // Returns 409 for conversations driven by an MCP client so that no second agent loop
            // starts on the same work.
            if (w.ConversazioneDiUnClientMcp(conversation.ConversationId))
            {
                return Results.Conflict(new { errore = "Questa conversazione e' del lavoro di Claude Code (zalvoro mcp): il ciclo dell'agente e' suo, e qui non parte un secondo agente sulla stessa attivita'. Da qui si danno o si negano gli assensi che Claude Code sta aspettando. Per lavorare con l'agente di Zalvoro apri una conversazione nuova." });
            }
            // `LeggiIntensita` returns false together with a ready error result, which is returned
            // as is.
            if (!LeggiIntensita(r.Intensita, out ModelIntensity? intensita, out IResult errore))
            {
                return errore;
            }
            // The gate runs before any task is created or changed.
            await w.Cancello.ControllaAsync(conversation.ProjectId, ct);
            // Takes the last task in the store's list order that is waiting for the user or
            // paused. The new text is appended to it as a `UserMessage` event instead of opening
            // another task.
            AgentTask sospeso = w.Store.ListTasks(id).LastOrDefault(t => t.Status is AgentTaskStatus.WaitingUser or AgentTaskStatus.Paused);
            AgentTask task;
            if (sospeso is not null)
            {
                task = sospeso;
                if (intensita.HasValue)
                {
                    w.ScegliIntensita(task, intensita.Value);
                }
                w.Store.AppendEvent(task, TaskEventKind.UserMessage, w.Clock.Now, new UserMessagePayload(r.Testo));
            }
            else
            {
                // A new task starts as `Created`, with the message as its text and the default
                // budget limits.
                task = w.Store.CreateTask(new AgentTask(
                    Guid.NewGuid().ToString("n"),
                    id,
                    conversation.ProjectId,
                    r.Testo,
                    AgentTaskStatus.Created,
                    StopReason.None,
                    "",
                    BudgetLimits.Default,
                    w.Clock.Now,
                    w.Clock.Now));
                if (intensita.HasValue)
                {
                    w.ScegliIntensita(task, intensita.Value);
                }
            }
            // The run is awaited inside the request. The reply carries the outcome and the number
            // of events recorded so far.
            RunOutcome esito = await w.RunAsync(task.TaskId, conversation.ProjectId, ct);
            return ComeJson(new { task.TaskId, Esito = esito, Eventi = w.Store.Events(task.TaskId).Count });
        }

        /// <summary>
        /// Bundles the task with its budget state and its tool calls; an unknown task id gives 404.
        /// </summary>
        internal IResult LeggiLavoro(Workbench w, string id)
        {
            AgentTask task = w.Store.GetTask(id);
            if (task is null)
            {
                return Results.NotFound();
            }
            return ComeJson(new
            {
                Task = task,
                Budget = w.Accountant.State(task.TaskId),
                Chiamate = w.Store.Calls(task.TaskId)
            });
        }

        /// <summary>
        /// Each stored payload is parsed so it is embedded as JSON rather than as a quoted string;
        /// a payload that is not valid JSON makes `JsonDocument.Parse` throw.
        /// </summary>
        internal IResult EventiDelLavoro(Workbench w, string id)
        {
            return ComeJson(w.Store.Events(id).Select(e => new
            {
                e.Seq,
                e.Kind,
                e.At,
                Payload = JsonDocument.Parse(e.PayloadJson).RootElement
            }));
        }

        /// <summary>
        /// Here `id` is a task id. For an MCP client's conversation it only acknowledges the
        /// decision and returns before the gate, the rights check or any intensity change.
        /// </summary>
        internal async Task<IResult> Riprendi(Workbench w, ComposizioneAgente comp, QuadroDiritti q, string id, IntensitaRequest r, CancellationToken ct)
        {
            AgentTask t = w.Store.GetTask(id);
            if (t is null)
            {
                return Results.NotFound();
            }
            if (w.ConversazioneDiUnClientMcp(t.ConversationId))
            {
                return ComeJson(new
                {
                    motore = "client-mcp",
                    messaggio = "Decisione registrata. Se Claude Code sta ancora aspettando, la sua chiamata riparte da sola; se l'attesa e' scaduta, riparte quando Claude Code la rifa'."
                });
            }
            await w.Cancello.ControllaAsync(t.ProjectId, ct);
            // When the rights check says work cannot proceed, the answer is 402 with the reason
            // and every missing item, each item's kind and state given as names.
            Quadro quadro = await q.LeggiAsync(ct, t.ConversationId);
            if (!quadro.SiPuoLavorare)
            {
                return Results.Json(new
                {
                    motivo = QuadroDiritti.Perche(quadro),
                    mancanti = quadro.Mancanti.Select(m => new { Quale = m.Quale.ToString(), Stato = m.Stato.ToString() }).ToArray()
                }, statusCode: 402);
            }
            if (!LeggiIntensita(r?.Intensita, out ModelIntensity? intensita, out IResult errore))
            {
                return errore;
            }
            if (intensita.HasValue)
            {
                w.ScegliIntensita(t, intensita.Value);
            }
            SessioneRegistrata sessione = w.Store.SessioniAgente.Sessione(t.ConversationId);
            // Work registered on the Codex backend is resumed only through that agent. If the
            // agent is unavailable the answer is 409, and no other engine takes it over.
            if (sessione is not null && sessione.Backend == ModoBackend.Codex)
            {
                AgenteDiLavoro agente = comp.Agente;
                if (agente is null)
                {
                    return Results.Conflict(new { errore = "Questo lavoro e' del motore dell'agente, che adesso non e' disponibile (" + comp.Motivo + "). Non viene ripreso da un altro motore." });
                }
                // The resume instruction asks the agent to repeat the refused call. Calls still in
                // `Requested` state are marked superseded first, so only the repeated call waits
                // for a decision.
                foreach (ZalvoroStore.ToolCallRow chiamata in w.Store.Calls(t.TaskId).Where(c => c.Status == "Requested"))
                {
                    w.Store.MarkCallSuperseded(chiamata.CallId, w.Clock.Now);
                }
                // Without an explicit intensity the agent resumes at `Normale`.
                string risposta = await agente.RiprendiDopoDecisioneAsync(
                    t.ConversationId,
                    "La decisione sull'autorizzazione e' stata registrata. Riprendi da dove ti eri fermato: se l'assenso c'e', rifai la chiamata che era stata rifiutata; se e' stato negato, non insistere su quella strada e dillo.",
                    intensita.GetValueOrDefault(ModelIntensity.Normale),
                    ct);
                return ComeJson(new { motore = "codex", risposta });
            }
            // Tasks not on Codex are simply run again through the local loop.
            RunOutcome esito = await w.RunAsync(id, t.ProjectId, ct);
            return ComeJson(esito);
        }

        internal IResult AssensiPendenti(Workbench w, string id)
        {
            AgentTask task = w.Store.GetTask(id);
            if (task is null)
            {
                return Results.NotFound();
            }
            // Returns the task's status together with the consents it is still waiting for.
            return ComeJson(new { TaskId = id, Stato = task.Status.ToString(), Assensi = w.AssensiPendenti(id) });
        }

        /// <summary>
        /// `ConcediBottega` returns either a grant or an error text. A grant is reported with its
        /// scope description and expiry, and an error becomes 400.
        /// </summary>
        internal IResult ConcediBottega(Workbench w, string id, string callId, GrantRequest r)
        {
            AgentTask task = w.Store.GetTask(id);
            if (task is null)
            {
                return Results.NotFound();
            }
            (AuthorizationGrant grant, string errore) = w.ConcediBottega(task, callId, r?.ConcessoDa ?? w.Options.UserId);
            if (grant is not null)
            {
                return ComeJson(new { grant.GrantId, Ambito = grant.Delimitazione.Descrivi(), grant.ExpiresAt });
            }
            return Results.BadRequest(new { errore });
        }

        /// <summary>
        /// Same flow as `ConcediBottega`, but the reply exposes `SingleUse`, and a refusal is
        /// answered with 409 instead of 400.
        /// </summary>
        internal IResult ConcediPerRichiesta(Workbench w, string id, string callId, GrantRequest r)
        {
            AgentTask task = w.Store.GetTask(id);
            if (task is null)
            {
                return Results.NotFound();
            }
            (AuthorizationGrant grant, string errore) = w.ConcediPerRichiesta(task, callId, r?.ConcessoDa ?? w.Options.UserId);
            if (grant is not null)
            {
                return ComeJson(new { grant.GrantId, grant.SingleUse });
            }
            return Results.Conflict(new { errore });
        }

        /// <summary>
        /// 404 covers both an unknown task and a call id not among that task's calls. A blank
        /// reason becomes "negata dall'utente".
        /// </summary>
        internal IResult Nega(Workbench w, string id, string callId, DenyRequest r)
        {
            AgentTask task = w.Store.GetTask(id);
            if (task is null)
            {
                return Results.NotFound();
            }
            ZalvoroStore.ToolCallRow chiamata = w.Store.Calls(id).FirstOrDefault(c => c.CallId == callId);
            if (chiamata is null)
            {
                return Results.NotFound();
            }
            string motivo = string.IsNullOrWhiteSpace(r?.Motivo) ? "negata dall'utente" : r.Motivo;
            // `Nega` returns false when the call is not awaiting consent, and the 400 reports the
            // call's status as it was read before the attempt.
            if (!w.Nega(task, callId, motivo))
            {
                return Results.BadRequest(new { errore = "La chiamata non è in attesa di assenso (stato: " + chiamata.Status + ")." });
            }
            return ComeJson(new { CallId = callId, Motivo = motivo });
        }

        /// <summary>
        /// Subject and answer must both be non-blank. A false result from `AnswerOpenQuestion` is
        /// reported as 404.
        /// </summary>
        internal IResult Rispondi(Workbench w, string id, AnswerRequest r)
        {
            if (w.Store.GetProject(id) is null)
            {
                return Results.NotFound();
            }
            if (string.IsNullOrWhiteSpace(r.Soggetto) || string.IsNullOrWhiteSpace(r.Risposta))
            {
                return Results.BadRequest(new { errore = "Soggetto e risposta sono obbligatori." });
            }
            return w.Store.AnswerOpenQuestion(id, r.Soggetto, r.Risposta, w.Clock.Now)
                ? ComeJson(new { r.Soggetto })
                : Results.NotFound();
        }

        /// <summary>
        /// Like the task event list, but it spans every task of the conversation, so each entry
        /// also carries its `TaskId`.
        /// </summary>
        internal IResult EventiDellaConversazione(Workbench w, string id)
        {
            return ComeJson(w.Store.EventsForConversation(id).Select(e => new
            {
                e.Seq,
                e.TaskId,
                e.Kind,
                e.At,
                Payload = JsonDocument.Parse(e.PayloadJson).RootElement
            }));
        }

        /// <summary>
        /// Cost is returned only when it was measured. Without a configured tariff it is null and
        /// no estimate is made, while token counts are always reported.
        /// </summary>
        internal IResult Budget(Workbench w, string id)
        {
            if (w.Store.GetTask(id) is null)
            {
                return Results.NotFound();
            }
            BudgetState stato = w.Accountant.State(id);
            return ComeJson(new
            {
                stato.TokensSpent,
                stato.TokensReserved,
                Costo = stato.CostMeasured ? stato.CostSpent : (decimal?)null,
                stato.CostMeasured,
                Nota = stato.CostMeasured ? null : "Nessuna tariffa configurata per questo modello: il costo non è misurato e non viene stimato."
            });
        }
    }
}
