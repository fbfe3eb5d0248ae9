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
        internal void MappaLicenza()
        {
            app.MapGet("/api/diritti", async (QuadroDiritti q, CancellationToken ct) =>
            {
                Quadro quadro = await q.LeggiAsync(ct);
                string[] servono = quadro.Servono.Select(static d => d.ToString()).ToArray();
                var tutti = quadro.Tutti.Select(static e => new
                {
                    quale = e.Quale.ToString(),
                    stato = e.Stato.ToString(),
                    consente = e.Consente,
                    verificato = e.Verificato,
                    motivo = e.Motivo,
                    dettaglio = e.Dettaglio,
                }).ToArray();
                return Risultato(new
                {
                    modo = quadro.Modo.ToString(),
                    apiVenduteDaZalvoro = quadro.ApiVenduteDaZalvoro,
                    siPuoLavorare = quadro.SiPuoLavorare,
                    perche = QuadroDiritti.Perche(quadro),
                    servono,
                    tutti,
                });
            });

            // Lo stato della licenza, con il cancello.
            app.MapGet("/api/licenza", async (Workbench w, CancellationToken ct) =>
            {
                // Il cancello si interroga anche a vuoto.
                try { await w.Cancello.ControllaAsync(null, ct); }
                catch (LavoroNonConsentito) { }
                return Risultato(StatoPerIMuri(w, ""));
            });

            // Usa una Licenza Prova. Il processo autenticato con il conto Zalvoro presso il
            // portale la chiede e ne riceve una in cambio.
            app.MapPost("/api/licenza/prova", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
            {
                StatoLicenzaZalvoro quella = w.Licenza.Guarda();
                if (!collegata)
                {
                    return Microsoft.AspNetCore.Http.Results.Json(
                        new
                        {
                            messaggio = MessaggiDelCancello.NonCollegata(
                                IndirizzoDelPortale.PerLaProva(null),
                                quella.CodiceMacchina, quella.FonteCodice),
                            caso = "non-collegata",
                        }, statusCode: 409);
                }
                EsitoRichiestaProva? prima = await RichiestaDellaProva.PrimaDiChiedereAsync(w, ct);
                if (prima is not null)
                    return Microsoft.AspNetCore.Http.Results.Json(
                        new { messaggio = prima.Messaggio, caso = prima.Caso },
                        statusCode: prima.Stato);

                SessionePortale sessione = ctx.RequestServices.GetRequiredService<SessionePortale>();
                string? gettone = sessione.GettonePortale;
                if (gettone is null)
                    return Microsoft.AspNetCore.Http.Results.Json(new { messaggio = "Serve l'accesso al conto del portale per chiedere la prova.", caso = "sessione" }, statusCode: 401);
                ClientePortale cliente = ctx.RequestServices.GetRequiredService<ClientePortale>();

                EsitoRichiestaProva esito = await RichiestaDellaProva.AttivaAsync(
                    w,
                    new RichiestaDellaProva.Invio(
                        (impronta, nome, c) => cliente.InviaAsync(
                            "/api/mie-licenze/prova", gettone,
                            new { impronta, nome }, c)),
                    indirizzoPortale,
                    ct);

                if (esito.Stato == 401) sessione.Chiudi();            // il gettone non è più valido
                if (!esito.Fatta)
                    return Microsoft.AspNetCore.Http.Results.Json(
                        new { messaggio = esito.Messaggio, caso = esito.Caso }, statusCode: esito.Stato);
                return Risultato(new
                {
                    caricata = StatoDellaProvaPerLuiDto(esito.Caricata!),
                    inUso = StatoDellaProvaPerLuiDto(esito.InUso!),
                    messaggio = esito.Messaggio,
                });
            });

            // Lega alla prova il progetto appena creato.
            app.MapPost("/api/licenza/prova/progetto", async (Workbench w, LegaProgettoRequest r, CancellationToken ct) =>
            {
                if (string.IsNullOrWhiteSpace(r.ProgettoId) || w.Store.GetProject(r.ProgettoId) is null)
                    return Microsoft.AspNetCore.Http.Results.NotFound(new { messaggio = "Progetto sconosciuto." });
                try
                {
                    string prima = await w.Cancello.LegaProvaAsync(r.ProgettoId, ct);
                    return Risultato(StatoPerIMuri(w, prima));
                }
                catch (LavoroNonConsentito ex) when (ex.Rifiuto.Caso == "ora")
                {
                    return Microsoft.AspNetCore.Http.Results.Json(
                        new { messaggio = ex.Message, rifiuto = RifiutoDto(ex.Rifiuto) }, statusCode: 503);
                }
            });

            // Carica un file .license (il testo è nel JSON).
            app.MapPost("/api/licenza", (Workbench w, CaricaLicenzaRequest r) =>
            {
                (StatoLicenzaZalvoro messo, StatoLicenzaZalvoro vince) = w.Licenza.Carica(r.Testo ?? "");
                if (!messo.Vale)
                {
                    bool VersioneTroppoAlta = messo.Esito.Stato == StatoDiritto.VersioneFormatoTroppoAlta;
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new
                    {
                        versioneTroppoAlta = VersioneTroppoAlta,
                        messaggio = messo.Esito.Motivo.Length > 0 ? messo.Esito.Motivo
                            : "Questo file non vale su questa macchina.",
                    });
                }
                return Risultato(new
                {
                    caricata = StatoDellaProvaPerLuiDto(messo),
                    inUso = StatoDellaProvaPerLuiDto(vince),
                    messaggio = MessaggiDelCancello.DopoIlCaricamento(messo, vince),
                });
            });
        }

        /// <summary>Lo stato della licenza e del cancello nella risposta che chiede lo stato.</summary>
        private object StatoPerIMuri(Workbench w, string nota = "")
        {
            StatoLicenzaZalvoro stato = w.Licenza.Guarda();
            RifiutoDelCancello? cancello = w.Cancello.Giudica();
            (string licenzaId, string progettoId, bool scaduta)? provato = w.Cancello.ProgettoDellaProva();
            TimeSpan? resta = w.Cancello.FinoAllaFineDellaProva();
            return new
            {
                caricata = stato.Vale,
                stato = stato.Esito.Stato.ToString(),
                motivo = stato.Esito.Motivo,
                dettaglio = stato.Esito.Dettaglio,
                intestatario = stato.Corpo?.Intestatario ?? "",
                moduli = stato.Moduli,
                scadeIl = stato.Corpo?.ScadeIl,
                codiceMacchina = stato.CodiceMacchina,
                fonteCodice = stato.FonteCodice,
                notaCodice = stato.NotaCodice,
                fonteGeneratore = StatoGeneratoreDellaLicenzaDto(stato),
                cartella = stato.Cartella,
                file = stato.File.Length > 0 ? Path.GetFileName(stato.File) : "",
                soloProva = stato.SoloProva,
                limiteProgetti = stato.LimiteProgetti,
                caso = stato.Caso,
                finisceIl = stato.FinisceIl,
                prova = provato is null ? null : new
                {
                    licenzaId = provato.Value.licenzaId,
                    progettoId = provato.Value.progettoId,
                    scaduta = provato.Value.scaduta,
                },
                provaAttiva = stato.SoloProva && !stato.OraDaVerificare,
                restanoGiorni = resta is null ? (int?)null : Math.Max(0, (int)Math.Ceiling(resta.Value.TotalDays)),
                scadenzaMessaggio = resta is null ? (string?)null : MessaggiDelCancello.Restano(resta.Value),
                cancelloAperto = cancello is null,
                messaggio = cancello?.Messaggio ?? "",
                rifiuto = cancello is null ? null : RifiutoDto(cancello),
                collegata,
                pronta = RichiestaDellaProva.DaOffrire(stato, collegata),
                messaggioPrima = nota,
            };
        }

        internal void MappaAgente()
        {
            // Lo stato dell'agente: il motore, la qualifica, il collegamento e la quota.
            app.MapGet("/api/agente", async (ComposizioneAgente c, string? conversazioneId, CancellationToken ct) =>
            {
                StatoBackend stato = await c.StatoAsync(ct, conversazioneId);
                return Risultato(new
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
                        primaria = FinestraQuotaDto(stato.Quota.Primaria),
                        secondaria = FinestraQuotaDto(stato.Quota.Secondaria),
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
                    AvvioCollegamento avviato = await agente.Backend.AvviaCollegamentoAsync(ct);
                    return Risultato(new { idLogin = avviato.IdLogin, url = avviato.Url });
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
                if (string.IsNullOrWhiteSpace(r.IdLogin))
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = "Manca l'appuntamento del login." });
                await agente.Backend.AnnullaAccessoAsync(r.IdLogin, ct);
                return Risultato(new { messaggio = "Login annullato." });
            });

            // Il registro dell'agente, con la versione del motore e quella richiesta.
            app.MapGet("/api/agente/registro", (ComposizioneAgente c) => Risultato(new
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
                await agente.Backend.FinisciAsync(ct);
                return Risultato(new { messaggio = "Scollegato da Zalvoro. ChatGPT è ancora collegato a Codex." });
            });

            // Apre la sessione dell'agente per la conversazione.
            app.MapPost("/api/conversazioni/{id}/agente/apri", async (Workbench w, ComposizioneAgente c, string id, AperturaRequest r, CancellationToken ct) =>
            {
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null)
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });

                Conversation? conversazione = w.Store.GetConversation(id);
                if (conversazione is null)
                    return Microsoft.AspNetCore.Http.Results.NotFound(new { messaggio = "Conversazione sconosciuta." });

                await w.Cancello.ControllaAsync(conversazione.ProjectId, ct);

                // Si riusa il lavoro ancora aperto della conversazione, o se ne crea uno in coda.
                AgentTask? attivita = w.Store.ListTasks(id)
                    .FirstOrDefault(t => t.Status is AgentTaskStatus.QUEUED or AgentTaskStatus.RUNNING);
                attivita ??= w.Store.CreateTask(new AgentTask(
                    Guid.NewGuid().ToString("n"), id, conversazione.ProjectId, conversazione.Title,
                    AgentTaskStatus.QUEUED, StopReason.NONE, "", BudgetLimits.Default, w.Clock.Now, w.Clock.Now));

                try
                {
                    AperturaConversazione apertura = await agente.ApriAsync(id, attivita.TaskId, Parse(r.Intensita), ct);
                    return Risultato(new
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
                if (string.IsNullOrWhiteSpace(r.Testo) && r.Allegati is not {Length:>0})
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = "Messaggio vuoto." });
                if (w.Store.GetConversation(id) is null)
                    return Microsoft.AspNetCore.Http.Results.NotFound();
                if (r.IdMessaggio is not null &&
                    (string.IsNullOrWhiteSpace(r.IdMessaggio) || r.IdMessaggio.Length > 128))
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = "Identificativo del messaggio non valido." });

                Conversation? conversazione = w.Store.GetConversation(id);
                if (conversazione is not null)
                    await w.Cancello.ControllaAsync(conversazione.ProjectId, ct);

                // I lavori ammessi con la licenza d'oggi.
                Quadro ammessi = await q.LeggiAsync(ct, id);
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
                    MessaggioInCoda ricevuto = await agente.RiceviAsync(id,
                        r.IdMessaggio ?? Guid.NewGuid().ToString("n"), r.Testo ?? "", Parse(r.Intensita), allegati, ct);
                    string? turno = string.IsNullOrEmpty(ricevuto.TurnoId) ? null : ricevuto.TurnoId;
                    bool inCoda = ricevuto.Stato is StatoMessaggioInCoda.WAITING or StatoMessaggioInCoda.LEGACY_PROMPT_QUEUED;
                    return Risultato(new
                    {
                        turnoId = turno,
                        inCoda,
                        messaggio = MessaggioDellaCoda(ricevuto),
                    });
                }
                catch (InvalidOperationException ex)
                {
                    return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = ex.Message });
                }
            });

            // La coda delle prenotazioni della conversazione.
            app.MapGet("/api/conversazioni/{id}/agente/coda", (Workbench w, ComposizioneAgente c, string id) =>
            {
                if (w.Store.GetConversation(id) is null) return Microsoft.AspNetCore.Http.Results.NotFound();
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null) return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                return Risultato(PrenotazioniDto(agente.Coda(id)));
            });

            app.MapPost("/api/conversazioni/{id}/agente/coda/{idMessaggio}/reindirizza", async (
                Workbench w, ComposizioneAgente c, string id, string idMessaggio, ReindirizzaMessaggioRequest r, CancellationToken ct) =>
            {
                Conversation? conversazione = w.Store.GetConversation(id);
                if (conversazione is null) return Microsoft.AspNetCore.Http.Results.NotFound();
                await w.Cancello.ControllaAsync(conversazione.ProjectId, ct);
                AgenteDiLavoro? agente = c.Agente;
                if (agente is null) return Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo });
                try
                {
                    RisultatoReindirizzamento? esito = await agente.ReindirizzaAsync(id, idMessaggio, r.Ordine, ct);
                    return esito is null ? Microsoft.AspNetCore.Http.Results.NotFound()
                        : Risultato(new { coda = PrenotazioniDto(esito.Coda), aggiornato = esito.Aggiornato });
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
                StatoPrenotazione? tolta = await agente.CancellaPrenotazioneAsync(id, idMessaggio, ct);
                return tolta is null ? Microsoft.AspNetCore.Http.Results.NotFound()
                    : Risultato(new { stato = tolta.ToString() });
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
                return Risultato(new { avanza = await agente.RiprendiAsync(id, ct) });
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
                RisultatoRiprovaPrenotazione? esito = await agente.RiproviPrenotazioneAsync(id, idMessaggio, ct);
                return esito is null
                    ? Microsoft.AspNetCore.Http.Results.Json(
                        new { messaggio = "Prenotazione non riprovabile (ponte fermo o stato non valido).", caso = "non-riprovabile" },
                        statusCode: 409)
                    : Risultato(new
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
                    int stato = ex.StatusCode;
                    return Microsoft.AspNetCore.Http.Results.Json(new
                    {
                        messaggio = stato == 408 || stato == 499
                            ? "Caricamento allegati scaduto o annullato; riprova."
                            : ex.Message,
                    }, statusCode: stato);
                }

                int quanti = modulo.Files.Count(static f => f.Name == "allegati");
                int piene = modulo.Files.Count(static f => f.Name == "allegato");
                if (quanti > 0 && piene > 0)
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = "I nomi delle parti non possono mischiarsi." });

                IReadOnlyList<AllegatoAttesoRichiesta> aspettati;
                try
                {
                    aspettati = await EstreitoreAllegati.Dalla(http, quanti, ct);
                    if (quanti == 0)
                    {
                        IFormFile parte = modulo.Files["allegato"] ?? throw new InvalidOperationException("Manca l'allegato.");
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
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new { messaggio = ex.Message });
                }
                catch (EccedenzaDelCorpo)
                {
                    return Microsoft.AspNetCore.Http.Results.Json(new
                    {
                        messaggio =
                            "Il carico degli allegati supera la soglia di caricamento dell'interfaccia (512 KiB). "
                            + $"La dimensione massima di ciascuna parte singola è di {LimitiAllegati.DimensioneMassimaByte} byte.",
                    }, statusCode: 413);
                }

                try
                {
                    AgenteDiLavoro? agente = http.HttpContext.RequestServices.GetRequiredService<ComposizioneAgente>().Agente;
                    if (agente is null)
                        return Microsoft.AspNetCore.Http.Results.Conflict(new
                        {
                            messaggio = "L'allegato richiede soltanto la composizione dell'agente, con il backend e la licenza pronti.",
                        });
                    AllegatoDiChat presi = await agente.PrendiInCasaAsync(id, aspettati, EstreitoreAllegati.A, ct);
                    return Risultato(new
                    {
                        nome = presi.Nome,
                        allegato = $"/api/conversazioni/{Uri.EscapeDataString(id)}/agente/allegati/{Uri.EscapeDataString(presi.Nome)}",
                        percorso = presi.Percorso,
                        immagine = presi.Immagine,
                    });
                }
                catch (PolicyViolationException pex) when (FormularioAllegati.UnaParteAccettabile(pex))
                {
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
                Conversation? conversazione = w.Store.GetConversation(id);
                Project? progetto = conversazione is null ? null : w.Store.GetProject(conversazione.ProjectId);
                if (progetto is null)
                    return Microsoft.AspNetCore.Http.Results.NotFound();
                try
                {
                    string percorso = w.Allegati.PercorsoDi(progetto, id, nome);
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
                    : Risultato(Servizio.ContinuitaTurni.Riepilogo(id)));

            // Le domande che Codex non ha ancora ricevuto una risposta.
            app.MapGet("/api/conversazioni/{id}/agente/domande", (ComposizioneAgente c, string id) =>
            {
                AgenteDiLavoro? agente = c.Agente;
                return agente is null
                    ? Microsoft.AspNetCore.Http.Results.Conflict(new { messaggio = c.Motivo })
                    : Risultato(ElencoPendenti(agente));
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
                    DomandaPendente[] aperte = await agente.RispondiAsync(id, idDomanda,
                        r.Decisioni ?? [], ct);
                    return Risultato(ElencoPendenti(agente, aperte));
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
                {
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
                if (agente is null || !ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = StatusCodes.Status409Conflict;
                    return;
                }

                using WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync();
                using var spegnimento = CancellationTokenSource.CreateLinkedTokenSource(ct, ospite.ApplicationStopping);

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
                    Task continua = socket.State == WebSocketState.Open ? Task.Run(Leggi, ct) : Task.CompletedTask;
                    await TunneElDelFlusso(SessionePortale.Local, id, agente, socket, spegnimento.Token);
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
