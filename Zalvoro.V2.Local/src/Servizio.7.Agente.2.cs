/*
 * Maps the HTTP and WebSocket routes for one conversation's agent work: the reservation queue,
 * chat attachments, turns, pending questions and the live stream. Routes keyed on a stored
 * conversation first look it up with w.Store.GetConversation and answer 404 when it is unknown.
 * Routes that need the agent read c.Agente and answer 409 with c.Motivo when it is null. Reorder,
 * resume and retry also await w.Cancello.ControllaAsync on the conversation's project before
 * touching the agent. Expected agent failures (InvalidOperationException, ArgumentException,
 * PolicyViolationException) become 400 or 409 bodies carrying the exception message, and
 * successful results go through ComeJson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

public static partial class Servizio
{
    private sealed partial class Rotte
    {
        /// <summary>
        /// La coda, gli allegati, i turni, le domande e il flusso dell'agente in un'altra versione di
        /// AgenteDiLavoro (prenotazioni): le stesse rotte per la versione di oggi sono in
        /// MappaConversazioniEMcp.
        /// </summary>
        internal void MappaAgenteAltraVersione()
        {
            // La coda delle prenotazioni della conversazione.
            app.MapGet("/api/conversazioni/{id}/agente/coda", (Workbench w, ComposizioneAgente c, string id) =>
            {
                // The unknown-conversation test comes before the agent lookup, so a missing agent
                // is reported only for conversations that exist.
                if (w.Store.GetConversation(id) is null) return Microsoft.AspNetCore.Http.Results.NotFound();
                AgenteDiLavoro? agente = c.Agente;
                // c.Agente is null when the agent could not be composed; the 409 body carries
                // c.Motivo rather than an error, so the client can show why work is unavailable.
                if (agente is null) return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                // PrenotazioniDto shapes the reservations returned by agente.Coda(id) for the JSON
                // reply.
                return ComeJson(PrenotazioniDto(agente.Coda(id)));
            });

            app.MapPost("/api/conversazioni/{id}/agente/coda/{idMessaggio}/reindirizza", async (
                Workbench w, ComposizioneAgente c, string id, string idMessaggio, ReindirizzaMessaggioRequest r, CancellationToken ct) =>
            {
                Conversation? conversazione = w.Store.GetConversation(id);
                if (conversazione is null) return Microsoft.AspNetCore.Http.Results.NotFound();
                // The gate check sits outside the try below, so anything it throws leaves the
                // handler as is instead of being turned into a 409.
                await w.Cancello.ControllaAsync(conversazione.ProjectId, ct);
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null) return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                try
                {
                    // r.Ordine is passed to the agent as received; a null result answers 404, and
                    // an InvalidOperationException from the agent becomes a 409 with its message.
                    RisultatoReindirizzamento? esito = await agente.ReindirizzaAsync(id, idMessaggio, r.Ordine, ct);
                    // On success the reply carries the whole queue as PrenotazioniDto shapes it,
                    // plus the Aggiornato flag, so the client can redraw without a second GET of
                    // /coda.
                    return esito is null ? Microsoft.AspNetCore.Http.Results.NotFound()
                        : ComeJson(new { coda = PrenotazioniDto(esito.Coda), aggiornato = esito.Aggiornato });
                }
                catch (InvalidOperationException ex) { return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = ex.Message }); }
            });

            app.MapDelete("/api/conversazioni/{id}/agente/coda/{idMessaggio}", async (
                Workbench w, ComposizioneAgente c, string id, string idMessaggio, CancellationToken ct) =>
            {
                Conversation? conversazione = w.Store.GetConversation(id);
                if (conversazione is null) return Microsoft.AspNetCore.Http.Results.NotFound();
                // La cancellazione è pulizia della scaletta, non lavoro con Codex: resta
                // raggiungibile anche a licenza scaduta, come ogni altro annullamento.
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null) return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                // A null result answers 404; otherwise the reply reports the returned
                // StatoPrenotazione by its enum name through ToString.
                StatoPrenotazione? tolta = await agente.CancellaPrenotazioneAsync(id, idMessaggio, ct);
                return tolta is null ? Microsoft.AspNetCore.Http.Results.NotFound()
                    : ComeJson(new { stato = tolta.ToString() });
            });

            // La pausa alle spalle: riprende l'avanzamento, ma non manda nulla a Codex.
            // Le prenotazioni tornano idonee e saranno coda-lavori a mandarle.
            app.MapPost("/api/conversazioni/{id}/agente/coda/riprendi", async (
                Workbench w, ComposizioneAgente c, string id, CancellationToken ct) =>
            {
                Conversation? conversazione = w.Store.GetConversation(id);
                if (conversazione is null) return Microsoft.AspNetCore.Http.Results.NotFound();
                await w.Cancello.ControllaAsync(conversazione.ProjectId, ct);
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null) return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                // The value returned by RiprendiAsync is sent under avanza exactly as the agent
                // gives it.
                return ComeJson(new { avanza = await agente.RiprendiAsync(id, ct) });
            });

            // Riprova puntuale: riporta a PENDING una prenotazione (FAILED_BEFORE_SEND o
            // WAITING) e la manda di nuovo a Codex. Niente auto-retry silenzioso.
            app.MapPost("/api/conversazioni/{id}/agente/coda/{idMessaggio}/riprova", async (
                Workbench w, ComposizioneAgente c, string id, string idMessaggio, CancellationToken ct) =>
            {
                Conversation? conversazione = w.Store.GetConversation(id);
                if (conversazione is null) return Microsoft.AspNetCore.Http.Results.NotFound();
                await w.Cancello.ControllaAsync(conversazione.ProjectId, ct);
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null) return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                // A null result answers 409 with caso "non-riprovabile", which lets the client
                // tell this refusal apart from the 409s that carry only messaggio.
                RisultatoRiprovaPrenotazione? esito = await agente.RiproviPrenotazioneAsync(id, idMessaggio, ct);
                // When the reservation was not queued, Motivo "upstream" (ordinal comparison, so
                // the case must match exactly) picks the upstream-error text; any other reason,
                // null included, falls to the still-stopped text.
                return esito is null
                    ? Microsoft.AspNetCore.Http.Results.Json(
                        new { messaggio = "Prenotazione non riprovabile (ponte fermo o stato non valido).", caso = "non-riprovabile" },
                        statusCode: 409)
                    : ComeJson(new
                    {
                        turnoId = esito.TurnoId,
                        inCoda = esito.InCoda,
                        messaggio = esito.InCoda
                            ? "In coda verso Codex."
                            : (string.Equals(esito.Motivo, "upstream", StringComparison.Ordinal)
                                // Errore di upstream/TLS verso Codex: mascherare il messaggio
                                // come "coda piena" non sarebbe onesto.
                                ? "Prenotazione preservata: Codex ha risposto con un errore non riprovabile. "
                                    + "Controlla la connessione e usa la voce riprova quando Codex risulta disponibile."
                                : "Prenotazione preservata: Codex è ancora fermo, resta da riprovare."),
                    });
            });

            // Allegato di chat: solo in Cartella. Domanda da decidere, non cammino a mano.
            app.MapPost("/api/conversazioni/{id}/agente/allegati", async (Workbench w, HttpRequest http, string id, CancellationToken ct) =>
            {
                // The whole form has to be read first because the part names decide which upload
                // path is taken; a truncated or timed-out body is caught below and turned into a
                // JSON status instead of an unhandled error.
                IFormCollection modulo;
                try
                {
                    modulo = await http.ReadFormAsync(ct);
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException)
                {
                    // Il corpo atteso non è tutto arrivato prima del timeout di Kestrel:
                    // niente trasferimenti lenti su origine di chat. Nessuna memoria
                    // dell'eccezione verso l'utente.
                    return Microsoft.AspNetCore.Http.Results.Json(
                        new { messaggio = "Caricamento allegati scaduto o annullato; riprova." }, statusCode: 408);
                }
                catch (BadHttpRequestException ex)
                {
                    // The status chosen by the server is always reused for the reply; 408 and 499
                    // get the fixed retry text, while any other status passes the exception
                    // message through.
                    int stato = ex.StatusCode;
                    return Microsoft.AspNetCore.Http.Results.Json(new
                    {
                        messaggio = stato == 408 || stato == 499
                            ? "Caricamento allegati scaduto o annullato; riprova."
                            : ex.Message,
                    }, statusCode: stato);
                }

                // Two field names are accepted, "allegati" and "allegato"; a request using both is
                // refused before anything else is read, so each upload follows exactly one path.
                int quanti = modulo.Files.Count(static f => f.Name == "allegati");
                int piene = modulo.Files.Count(static f => f.Name == "allegato");
                if (quanti > 0 && piene > 0)
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = "I nomi delle parti non possono mischiarsi." });

                IReadOnlyList<AllegatoAttesoRichiesta> aspettati;
                try
                {
                    // Dalla receives the count of "allegati" parts; when that count is zero its
                    // result is replaced by a single entry built from the "allegato" part. If that
                    // part is absent, the InvalidOperationException thrown here becomes a 400.
                    aspettati = await EstreitoreAllegati.Dalla(http, quanti, ct);
                    if (quanti == 0)
                    {
                        IFormFile parte = modulo.Files["allegato"] ?? throw new InvalidOperationException("Manca l'allegato.");
                        // The single part keeps its file name, stream and length; a null content
                        // type falls back to EstreitoreAllegati.Mime, and the timestamp is taken
                        // from FormularioAllegati.EpocaDi.
                        aspettati = [new AllegatoAttesoRichiesta(
                            parte.FileName,
                            parte.OpenReadStream(),
                            parte.Length,
                            parte.ContentType ?? EstreitoreAllegati.Mime,
                            FormularioAllegati.EpocaDi(parte))];
                    }
                }
                catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
                {
                    // JSON errors and InvalidOperationException from the extraction both become a
                    // 400 with the exception text.
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = ex.Message });
                }
                catch (EccedenzaDelCorpo)
                {
                    // EccedenzaDelCorpo answers 413; the message pairs the fixed 512 KiB interface
                    // figure with the per-part limit read from
                    // LimitiAllegati.DimensioneMassimaByte.
                    return Microsoft.AspNetCore.Http.Results.Json(new
                    {
                        messaggio =
                            "Il carico degli allegati supera la soglia di caricamento dell'interfaccia (512 KiB). "
                            + $"La dimensione massima di ciascuna parte singola è di {LimitiAllegati.DimensioneMassimaByte} byte.",
                    }, statusCode: 413);
                }

                try
                {
                    // The composition is resolved from RequestServices rather than bound as a
                    // parameter, and a null agent gets a fixed 409 text instead of c.Motivo.
                    AgenteDiLavoro? agente = http.HttpContext.RequestServices.GetRequiredService<ComposizioneAgente>().Agente;
                    if (agente is null)
                        return Microsoft.AspNetCore.Http.Results.Conflict(new
                        {
                            messaggio = "L'allegato richiede soltanto la composizione dell'agente, con il backend e la licenza pronti.",
                        });
                    // The reply's allegato URL escapes both id and name, so a name "a b.png"
                    // becomes "a%20b.png", and it matches the download route below.
                    AllegatoDiChat presi = await agente.PrendiInCasaAsync(id, aspettati, EstreitoreAllegati.A, ct);
                    return ComeJson(new
                    {
                        nome = presi.Nome,
                        allegato = $"/api/conversazioni/{Uri.EscapeDataString(id)}/agente/allegati/{Uri.EscapeDataString(presi.Nome)}",
                        percorso = presi.Percorso,
                        immagine = presi.Immagine,
                    });
                }
                catch (PolicyViolationException pex) when (FormularioAllegati.UnaParteAccettabile(pex))
                {
                    // The partial-acceptance filter is tested before the general catch, which
                    // otherwise takes every PolicyViolationException; the 400 keeps the violation
                    // under messaggioParte and states that the accepted parts stay.
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new
                    {
                        messaggioParte = pex.Message,
                        messaggio = "Caricamento parziale: le parti accettate restano negli allegati di chat in Cartella.",
                    });
                }
                catch (Exception ex) when (ex is PolicyViolationException or InvalidOperationException)
                {
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = ex.Message });
                }
            });

            // Scarica un allegato di chat: solo negli allegati di quella conversazione.
            app.MapGet("/api/conversazioni/{id}/agente/allegati/{*nome}", static (Workbench w, string id, string nome) =>
            {
                // A missing conversation and a conversation whose project is gone both answer the
                // same 404.
                Conversation? conversazione = w.Store.GetConversation(id);
                Project? progetto = conversazione is null ? null : w.Store.GetProject(conversazione.ProjectId);
                if (progetto is null)
                    return Microsoft.AspNetCore.Http.Results.NotFound();
                try
                {
                    // The {*nome} catch-all lets the name contain slashes; PercorsoDi resolves it
                    // inside this conversation's attachments, and a PolicyViolationException from
                    // it also answers 404, so a refused name looks the same as an absent one.
                    string percorso = w.Allegati.PercorsoDi(progetto, id, nome);
                    // Range processing lets clients request byte ranges of the file, for example
                    // to resume a large download.
                    return Microsoft.AspNetCore.Http.Results.File(percorso, enableRangeProcessing: true);
                }
                catch (PolicyViolationException)
                {
                    return Microsoft.AspNetCore.Http.Results.NotFound();
                }
            });

            // Interrompe il turno a registro aperto: trova il turno in salvo e chiede a
            // Codex di smettere. Nulla torna da questo passo: si aspetta lo stesso
            // messaggio di chiusura di prima.
            app.MapPost("/api/conversazioni/{id}/agente/interrompi", static async (ComposizioneAgente c, string id, CancellationToken ct) =>
            {
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null)
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                // esito.Interrotto picks between a 200 with a fixed text and a 409 carrying the
                // agent's Motivo; the 200 confirms only that the request was sent.
                var esito = await agente.InterrompiAsync(id, ct);
                return esito.Interrotto
                    ? Microsoft.AspNetCore.Http.Results.Ok(new { messaggio = "Richiesta inviata: il turno aspetta Codex prima di tornare in salvo." })
                    : Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = esito.Motivo });
            });

            // I turni di questo thread. Vive finché il processo: i riavvii li perdono,
            // e gli squilibri li ricerca il controllo di fine giornata.
            app.MapGet("/api/conversazioni/{id}/agente/turni", (Workbench w, string id) =>
                w.Store.GetConversation(id) is null
                    ? Microsoft.AspNetCore.Http.Results.NotFound()
                    : ComeJson(Servizio.ContinuitaTurni.Riepilogo(id)));

            // Le domande che Codex non ha ancora ricevuto una risposta.
            app.MapGet("/api/conversazioni/{id}/agente/domande", (ComposizioneAgente c, string id) =>
            {
                AgenteDiLavoro? agente = c.Agente;
                return agente is null
                    ? Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo })
                    : ComeJson(ElencoPendenti(agente));
            });

            // Approvazione nel registro: una decisione per ogni domanda ferma. Può
            // tornare anche le domande che si sostituiscono da sé.
            app.MapPost("/api/conversazioni/{id}/agente/domande/{idDomanda}/risposte", async (
                    ComposizioneAgente c, string id, string idDomanda, RisposteDomandaRequest r, CancellationToken ct) =>
            {
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null)
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                try
                {
                    // A null Decisioni is replaced by an empty array. The still-open questions
                    // returned by RispondiAsync are passed to ElencoPendenti, so the reply
                    // reflects the state after answering.
                    DomandaPendente[] aperte = await agente.RispondiAsync(id, idDomanda,
                        r.Decisioni ?? [], ct);
                    return ComeJson(ElencoPendenti(agente, aperte));
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
                {
                    // InvalidOperationException and ArgumentException from the agent both become
                    // 409 with the exception message.
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = ex.Message });
                }
            });

            // Il predecessore di questa funzione: una decisione per volta. Resta per
            // chiamanti che non hanno ancora visto il registro.
            app.MapPost("/api/conversazioni/{id}/agente/domande/{idDomanda}", static async (
                    ComposizioneAgente c, string id, string idDomanda, DecisioneRequest r, CancellationToken ct) =>
            {
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null)
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                // A null, empty or whitespace OpzioneId is refused with 400 before the agent is
                // called. On success this route returns agente.Registro, not the remaining
                // questions.
                if (string.IsNullOrWhiteSpace(r.OpzioneId))
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = "Nessuna decisione." });
                try
                {
                    await agente.RispondiADomandaAsync(id, idDomanda, r.OpzioneId, ct);
                    return Microsoft.AspNetCore.Http.Results.Ok(new { registro = agente.Registro });
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
                {
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = ex.Message });
                }
            });

            // Il flusso: i turni arrivano mentre passano, privati di quello che non è del
            // thread chiesto. La chiusura non allunga il lavoro: si volta via da solo.
            app.MapGet("/api/conversazioni/{id}/agente/flusso", static async (
                ComposizioneAgente c, HttpContext ctx, IHostApplicationLifetime ospite, string id, CancellationToken ct) =>
            {
                AgenteDiLavoro? agente = c.Agente;
                // A missing agent and a plain HTTP request get the same bare 409 with no body,
                // because the handler returns before any socket is accepted.
                if (agente is null || !ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = StatusCodes.Status409Conflict;
                    return;
                }

                using WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync();
                // The linked source cancels when either the request is aborted or the host starts
                // stopping, so an open stream does not hold up shutdown.
                using var spegnimento = CancellationTokenSource.CreateLinkedTokenSource(ct, ospite.ApplicationStopping);

                // Leggi reads incoming frames into a 128-byte buffer whose content is discarded
                // and returns on a Close frame; reading is what lets a close from the client be
                // noticed.
                async Task Leggi()
                {
                    var buffer = new byte[128];
                    while (socket.State == WebSocketState.Open)
                    {
                        WebSocketReceiveResult r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), spegnimento.Token);
                        if (r.MessageType == WebSocketMessageType.Close) return;
                    }
                }

                try
                {
                    // The reader runs on the thread pool only while the socket is open; otherwise
                    // an already completed task is used, so the wait below still works.
                    Task continua = socket.State == WebSocketState.Open ? Task.Run(Leggi, ct) : Task.CompletedTask;
                    // The stream is written under spegnimento.Token with SessionePortale.Local, so
                    // cancellation from the request or from host shutdown ends it.
                    await TunneElDelFlusso(SessionePortale.Local, id, agente, socket, spegnimento.Token);
                    // After the stream ends the reader gets at most 250 ms: if it finishes first
                    // it is awaited so its exceptions surface here, otherwise the finally closes
                    // the socket with the reader still pending.
                    if (await Task.WhenAny(continua, Task.Delay(250, ct)) == continua) await continua;
                }
                catch (OperationCanceledException)
                {
                    // La pagina se n'è andata o il server si spegne: niente da recuperare.
                }
                finally { await BloccoSocket.ChiuderiAsync(socket); }
            });
        }
    }
}
