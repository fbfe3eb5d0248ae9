/*
 * Maps the routes for the agent's account and sessions: the status snapshot, starting, cancelling
 * and dropping the backend login, the agent log, opening a conversation session and sending
 * follow-up messages. Every route except status and log reads c.Agente and answers 409 with
 * c.Motivo when it is null. Opening and messaging check that the conversation exists and await
 * w.Cancello.ControllaAsync on its project before calling the agent. Messaging also reads the
 * entitlements from QuadroDiritti and answers 402 when work is not allowed.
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
        internal void MappaAgente()
        {
            // Lo stato dell'agente: il motore, la qualifica, il collegamento e la quota.
            app.MapGet("/api/agente", async (ComposizioneAgente c, string? conversazioneId, CancellationToken ct) =>
            {
                // conversazioneId comes from the query string and may be null; it is passed to
                // StatoAsync together with the token.
                StatoBackend stato = await c.StatoAsync(ct, conversazioneId);
                // Modo and Collegamento are sent by enum name; conto is null unless
                // stato.Conto.C_e is set, and quota is null when stato.Quota is null, with each
                // window described by DescriviFinestra.
                return ComeJson(new
                {
                    modo = stato.Modo.ToString(),
                    collegamento = stato.Collegamento.ToString(),
                    puoLavorare = stato.PuoLavorare,
                    motivo = stato.Motivo,
                    versione = stato.Versione,
                    qualifica = c.Qualifica,
                    // C'è un backend? Non quale: la risposta non cita l'esecutivo.
                    ponte = c.Ponte.Length > 0,
                    conto = stato.Conto.C_e
                        ? new { tipo = stato.Conto.Tipo, email = stato.Conto.Email, piano = stato.Conto.Piano }
                        : null,
                    quota = stato.Quota is null ? null : new
                    {
                        primaria = DescriviFinestra(stato.Quota.Primaria),
                        secondaria = DescriviFinestra(stato.Quota.Secondaria),
                        limite = stato.Quota.NomeLimite,
                        haCrediti = stato.Quota.HaCrediti,
                        crediti = stato.Quota.SaldoCrediti,
                        creditiIllimitati = stato.Quota.CreditiIllimitati,
                        aggiornata = stato.Quota.Letta,
                    },
                });
            });

            // Avvia il collegamento: restituisce l'identificativo del login e l'indirizzo da aprire.
            app.MapPost("/api/agente/collegamento", async (ComposizioneAgente c, CancellationToken ct) =>
            {
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null)
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                try
                {
                    // Any exception while starting the login becomes a 409 with its message; on
                    // success the client receives the IdLogin that /collegamento/annulla expects
                    // back.
                    AvvioCollegamento avviato = await agente.Backend.AvviaCollegamentoAsync(ct);
                    return ComeJson(new { idLogin = avviato.IdLogin, url = avviato.Url });
                }
                catch (Exception ex)
                {
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = ex.Message });
                }
            });

            app.MapPost("/api/agente/collegamento/annulla", async (ComposizioneAgente c, AnnullaLoginRequest r, CancellationToken ct) =>
            {
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null)
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                // A blank IdLogin gets a 400. Exceptions from AnnullaCollegamentoAsync are not
                // caught in this handler.
                if (string.IsNullOrWhiteSpace(r.IdLogin))
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = "Manca l'appuntamento del login." });
                await agente.Backend.AnnullaCollegamentoAsync(r.IdLogin, ct);
                return ComeJson(new { messaggio = "Login annullato." });
            });

            // Il registro dell'agente, con la versione del motore e quella richiesta.
            app.MapGet("/api/agente/registro", (ComposizioneAgente c) => ComeJson(new
            {
                registro = c.Registro,
                codex = c.Motore.Versione,
                richiesta = "0.155.1",
                qualifica = c.Qualifica,
            }));

            // Si scollega da Zalvoro, con il ChatGPT acceso a fianco. Nient'altro si tocca.
            app.MapPost("/api/agente/scollega", async (ComposizioneAgente c, CancellationToken ct) =>
            {
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null)
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                // Unlike the login start, ScollegaAsync is not wrapped in a try, so its exceptions
                // leave the handler as is.
                await agente.Backend.ScollegaAsync(ct);
                return ComeJson(new { messaggio = "Scollegato da Zalvoro. ChatGPT è ancora collegato a Codex." });
            });

            // Apre la sessione dell'agente per la conversazione.
            app.MapPost("/api/conversazioni/{id}/agente/apri", async (Workbench w, ComposizioneAgente c, string id, AperturaRequest r, CancellationToken ct) =>
            {
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null)
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });

                // The agent is checked before the conversation, so without an agent even an
                // unknown id answers 409 rather than 404.
                Conversation? conversazione = w.Store.GetConversation(id);
                if (conversazione is null)
                    return Microsoft.AspNetCore.Http.Results.NotFound(new { messaggio = "Conversazione sconosciuta." });

                await w.Cancello.ControllaAsync(conversazione.ProjectId, ct);

                // Si riusa il lavoro ancora aperto della conversazione, o se ne crea uno in coda.
                AgentTask? attivita = w.Store.ListTasks(id)
                    .FirstOrDefault(t => t.Status is AgentTaskStatus.Created or AgentTaskStatus.Running);
                // Only a task with status Created or Running is reused, the first one ListTasks
                // returns. Otherwise a new Created task is stored with a 32-hex-digit id ("n"
                // format), the conversation title and BudgetLimits.Default, both timestamps read
                // from w.Clock.Now.
                attivita ??= w.Store.CreateTask(new AgentTask(
                    Guid.NewGuid().ToString("n"), id, conversazione.ProjectId, conversazione.Title,
                    AgentTaskStatus.Created, StopReason.None, "", BudgetLimits.Default, w.Clock.Now, w.Clock.Now));

                // Every exception except LavoroNonConsentito becomes a 409; LavoroNonConsentito
                // fails the filter and leaves the handler uncaught, as does anything thrown by the
                // gate check above.
                try
                {
                    // LeggiIntensitaOppureNormale turns r.Intensita into the intensity passed to
                    // ApriAsync.
                    AperturaConversazione apertura = await agente.ApriAsync(id, attivita.TaskId, LeggiIntensitaOppureNormale(r.Intensita), ct);
                    return ComeJson(new
                    {
                        sessione = apertura.Sessione.Id,
                        ripresa = apertura.Sessione.Ripresa,
                        modello = apertura.Sessione.Modello,
                        motivo = apertura.Sessione.Motivo,
                        avvisoStrumenti = apertura.Sessione.AvvisoStrumenti,
                        taskId = attivita.TaskId,
                        sospesi = apertura.Sospesi.Select(static t => new
                        {
                            turnoId = t.TurnoId,
                            avviatoIl = t.AvviatoIl,
                        }).ToArray(),
                    });
                }
                catch (Exception ex) when (ex is not LavoroNonConsentito)
                {
                    // È conflitto, non errore.
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = ex.Message });
                }
            });

            // I turni successivi.
            app.MapPost("/api/conversazioni/{id}/agente/messaggi", async (
                ComposizioneAgente c, QuadroDiritti q, Workbench w, string id, MessaggioAgenteRequest r,
                CancellationToken ct) =>
            {
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null)
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                // A message needs text or at least one attachment name: whitespace-only text with
                // a null or empty Allegati array gets a 400.
                if (string.IsNullOrWhiteSpace(r.Testo) && r.Allegati is not {Length:>0})
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = "Messaggio vuoto." });
                if (w.Store.GetConversation(id) is null)
                    return Microsoft.AspNetCore.Http.Results.NotFound();
                // A supplied IdMessaggio must be non-blank and at most 128 characters, so a
                // 129-character id is refused; when it is null, a fresh Guid in "n" format is used
                // below.
                if (r.IdMessaggio is not null &&
                    (string.IsNullOrWhiteSpace(r.IdMessaggio) || r.IdMessaggio.Length > 128))
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = "Identificativo del messaggio non valido." });

                Conversation? conversazione = w.Store.GetConversation(id);
                // The gate check comes before the entitlement read, so a refused project never
                // reaches QuadroDiritti.
                if (conversazione is not null)
                    await w.Cancello.ControllaAsync(conversazione.ProjectId, ct);

                // I lavori ammessi con la licenza d'oggi.
                Quadro ammessi = await q.LeggiAsync(ct, id);
                // When work is not allowed, the 402 carries the reason from QuadroDiritti.Perche
                // and each missing entitlement as the names of its Quale and Stato.
                if (!ammessi.SiPuoLavorare)
                {
                    return Microsoft.AspNetCore.Http.Results.Json(new
                    {
                        motivo = QuadroDiritti.Perche(ammessi),
                        mancanti = ammessi.Mancanti.Select(static m => new
                        {
                            quale = m.Quale.ToString(),
                            stato = m.Stato.ToString(),
                        }).ToArray(),
                    }, statusCode: 402);
                }

                // Gli allegati della conversazione, risolti uno per uno.
                IReadOnlyList<AllegatoTurno>? allegati = null;
                if (r.Allegati is {Length:>0})
                {
                    Conversation? conv = w.Store.GetConversation(id);
                    Project? progetto = conv is null ? null : w.Store.GetProject(conv.ProjectId);
                    if (progetto is null)
                        return Microsoft.AspNetCore.Http.Results.NotFound();
                    // Names are resolved one at a time inside this conversation's attachments; the
                    // first refused name ends the handler with a 400, so no turn is sent with only
                    // part of its attachments.
                    allegati = [];
                    foreach (string nome in r.Allegati)
                    {
                        try
                        {
                            AllegatoDiChat l = w.Allegati.Risolvi(progetto, id, nome);
                            allegati = [.. allegati, new AllegatoTurno(l.Nome, l.Percorso, l.Immagine)];
                        }
                        catch (Exception ex) when (ex is PolicyViolationException or InvalidOperationException)
                        {
                            return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = ex.Message });
                        }
                    }
                }

                try
                {
                    // r.Testo ?? "" lets an attachment-only message pass an empty text, and the
                    // message id is the client's or a new Guid.
                    MessaggioInCoda ricevuto = await agente.RiceviAsync(id,
                        r.IdMessaggio ?? Guid.NewGuid().ToString("n"), r.Testo ?? "", LeggiIntensitaOppureNormale(r.Intensita), allegati, ct);
                    // An empty TurnoId is sent as null, inCoda is true only for the InCoda state,
                    // and DescriviMessaggio supplies the text.
                    string? turno = string.IsNullOrEmpty(ricevuto.TurnoId) ? null : ricevuto.TurnoId;
                    bool inCoda = ricevuto.Stato is StatoMessaggioInCoda.InCoda;
                    return ComeJson(new
                    {
                        turnoId = turno,
                        inCoda,
                        messaggio = DescriviMessaggio(ricevuto),
                    });
                }
                catch (InvalidOperationException ex)
                {
                    // Only InvalidOperationException becomes a 409 here; any other failure from
                    // RiceviAsync is not caught in this handler.
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = ex.Message });
                }
            });
        }
    }
}
