using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zalvoro.V2.Codex;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// Il servizio di Zalvoro: il server locale che serve l'interfaccia e i dati. I dati
/// del motore si leggono direttamente dal database (e' un database condiviso in sola
/// lettura, e cosi' puo' essere letto in sicurezza anche mentre il motore lavora);
/// le azioni passano per l'<see cref="Workbench"/>, che e' la stessa facciata usata
/// dal piano Windows e dal test automatico.
/// </summary>
public static partial class Servizio
{
    public static Task Avvio(Workbench w, ComposizioneAgente c, string root, int porta,
        string[]? soloAdmin = null)
    {
        var app = AppWeb.Crea(w, c, root);
        MappaConversazioniEMcp(app);
        return app.RunAsync($"http://localhost:{porta}");
    }

    /// <summary>
    /// Le rotte della coda dei messaggi, del contesto, degli allegati, dei turni e delle
    /// domande di una conversazione, e quelle del ponte MCP del motore dell'agente.
    /// </summary>
    private static void MappaConversazioniEMcp(WebApplication app)
    {
        app.MapPost("/api/conversazioni/{id}/messaggi/{idMessaggio}/reindirizza",
            async (Workbench w, ComposizioneAgente c, string id, string idMessaggio,
                ReindirizzaMessaggioRequest r, CancellationToken ct) =>
            {
                if (w.Store.GetConversation(id) == null) return Results.NotFound();
                var agente = c.Agente;
                if (agente is null) return Results.Conflict(new { errore = c.Motivo });
                if (string.IsNullOrWhiteSpace(r.TurnoAtteso))
                    return Results.BadRequest(new { errore = "Indica il turno da reindirizzare." });
                try
                {
                    var messaggio = await agente.ReindirizzaAsync(id, idMessaggio, r.TurnoAtteso, ct);
                    return Results.Ok(new
                    {
                        messaggio = DescriviMessaggio(messaggio),
                        coda = DescriviCoda(agente.Coda(id)),
                    });
                }
                catch (InvalidOperationException e)
                {
                    return Results.Conflict(new { errore = e.Message, coda = DescriviCoda(agente.Coda(id)) });
                }
            });

        app.MapDelete("/api/conversazioni/{id}/messaggi/{idMessaggio}",
            async (Workbench w, ComposizioneAgente c, string id, string idMessaggio, CancellationToken ct) =>
            {
                if (w.Store.GetConversation(id) == null) return Results.NotFound();
                var agente = c.Agente;
                if (agente is null) return Results.Conflict(new { errore = c.Motivo });
                try
                {
                    await agente.RimuoviDallaCodaAsync(id, idMessaggio, ct);
                    return Results.Ok(DescriviCoda(agente.Coda(id)));
                }
                catch (InvalidOperationException e) { return Results.Conflict(new { errore = e.Message }); }
            });

        app.MapPost("/api/conversazioni/{id}/coda/riprendi",
            async (Workbench w, ComposizioneAgente c, string id, CancellationToken ct) =>
            {
                if (w.Store.GetConversation(id) == null) return Results.NotFound();
                var agente = c.Agente;
                if (agente is null) return Results.Conflict(new { errore = c.Motivo });
                try
                {
                    await agente.RiprendiCodaAsync(id, ct);
                    return Results.Ok(DescriviCoda(agente.Coda(id)));
                }
                catch (InvalidOperationException e) { return Results.Conflict(new { errore = e.Message }); }
            });

        app.MapPost("/api/conversazioni/{id}/messaggi/{idMessaggio}/riprova",
            async (Workbench w, ComposizioneAgente c, string id, string idMessaggio, CancellationToken ct) =>
            {
                if (w.Store.GetConversation(id) == null) return Results.NotFound();
                var agente = c.Agente;
                if (agente is null) return Results.Conflict(new { errore = c.Motivo });
                try
                {
                    await agente.RiprovaMessaggioAsync(id, idMessaggio, ct);
                    return Results.Ok(DescriviCoda(agente.Coda(id)));
                }
                catch (InvalidOperationException e) { return Results.Conflict(new { errore = e.Message }); }
            });

#if CONTESTO_ALTRA_VERSIONE // Conversation.ConfigAgenteId e ConfigurazioneAttrezzaturaAgente sono di un'altra versione
        // Il contesto di lavoro per le conversazioni di attrezzatura e in generale per
        // tutte quelle che non hanno un'attivita' del quadro.
        app.MapGet("/api/conversazioni/{id}/contesto",
            (Workbench w, ConfigurazioneAttrezzaturaAgente c, string id) =>
            {
                var conv = w.Store.GetConversation(id);
                if (conv == null) return Results.NotFound();
                var config = conv.ConfigAgenteId is null or ""
                    ? null : c.Config(conv.ConfigAgenteId);
                if (config is null) return Results.NotFound();
                return Results.Ok(new
                {
                    idConfig = config.Id,
                    etichetta = config.Etichetta,
                    contestoJson = config.ContestoJson,
                });
            });
#endif

        // Un allegato messo da chi parla, e l'anteprima che mostra sulla bolla.
        app.MapPost("/api/conversazioni/{id}/allegati", async (
            Workbench w, HttpRequest richiesta, string id, CancellationToken ct) =>
        {
            var conv = w.Store.GetConversation(id);
            if (conv == null) return Results.NotFound();
            var progetto = w.Store.GetProject(conv.ProjectId);
            if (progetto == null) return Results.NotFound();
            if (!richiesta.HasFormContentType) return Results.BadRequest(new { errore = "Serve un file." });
            var modulo = await richiesta.ReadFormAsync(ct);
            var file = modulo.Files.GetFile("file") ?? modulo.Files.FirstOrDefault();
            if (file is null || file.Length <= 0) return Results.BadRequest(new { errore = "Serve un file." });
            if (file.Length > 25L * 1024 * 1024)
                return Results.BadRequest(new
                {
                    errore = "Un allegato non puo' superare 25 MB. " +
                             "Se serve tutto, importalo come documento della commessa.",
                });
            try
            {
                progetto.Workspace.EnsureCreated();
                await using var flusso = file.OpenReadStream();
                var allegato = w.Allegati.Salva(progetto, id, file.FileName, flusso);
                return Results.Ok(new
                {
                    nome = allegato.Nome,
                    @byte = allegato.Byte,
                    immagine = allegato.Immagine,
                });
            }
            catch (Exception e) when (e is InvalidOperationException or IOException)
            {
                return Results.BadRequest(new { errore = e.Message });
            }
        });

        // L'allegato su disco, da mostrare sulla bolla. I controlli sul nome stanno
        // dentro all'apertura.
        app.MapGet("/api/chat/{idConversazione}/allegati/{*nome}", (
            Workbench w, string idConversazione, string nome) =>
        {
            var conv = w.Store.GetConversation(idConversazione);
            if (conv == null) return Results.NotFound();
            var progetto = w.Store.GetProject(conv.ProjectId);
            if (progetto == null) return Results.NotFound();
            try
            {
                var allegato = w.Allegati.Risolvi(progetto, idConversazione, Uri.UnescapeDataString(nome));
                return ByteDelFile(allegato.Percorso, allegato.Nome);
            }
            catch (Exception errore) when (errore is PolicyViolationException or InvalidOperationException)
            {
                return Results.NotFound(new { errore = errore.Message });
            }
        });

        // Gli ultimi turni registrati della sessione dell'agente.
        app.MapGet("/api/conversazioni/{id}/turni", (Workbench w, string id) =>
            Results.Ok(w.Store.SessioniAgente.Ultimi(id, 20).Select(DescriviTurno)));

        // Le domande in attesa di risposta; per quelle del motore si aggiungono
        // i quesiti con le opzioni di risposta.
        app.MapGet("/api/conversazioni/{id}/domande", (ComposizioneAgente c, string id) =>
        {
            var agente = c.Agente;
            if (agente is null) return Results.Conflict(new { errore = c.Motivo });
            return Results.Ok(agente.Domande(id).Select(d => new
            {
                id = d.Id,
                genere = d.Genere.ToString(),
                descrizione = d.Descrizione,
                dettagliJson = d.DettagliJson,
                domande = d.Genere == GenereApprovazione.Domanda
                    ? BackendCodex.DomandeDi(JsonNode.Parse(d.DettagliJson)).Select(q => new
                    {
                        id = q.Id,
                        titolo = q.Titolo,
                        testo = q.Testo,
                        altro = q.Altro,
                        segreta = q.Segreta,
                        opzioni = q.Opzioni.Select(o => new
                        {
                            etichetta = o.Etichetta,
                            descrizione = o.Descrizione,
                        }),
                    })
                    : null,
            }));
        });

        app.MapGet("/api/mcp/strumenti", (Workbench w, HttpContext contesto) =>
        {
            app.Logger.LogInformation("ponte MCP: chiede l'elenco degli strumenti");
            var legame = LegameDellaRichiesta(w, contesto);
            if (legame is null) return GettoneDelPonteNonValido();
            var inizio = Stopwatch.StartNew();
            app.Logger.LogInformation("ponte MCP: gettone risolto, costruisco lo strumentario");
            w.Mcp.StrumentiChiesti(legame.Gettone);
            var strumentario = w.ToolsFor(legame.ProgettoId);
            app.Logger.LogInformation("ponte MCP: strumentario pronto ({N})", strumentario.Definitions.Count);
            var rispondere = strumentario.Definitions
                .Select(d => new
                {
                    nome = d.Name,
                    descrizione = d.Description,
                    effetto = d.Effect.ToString(),
                    schemaParametri = d.JsonSchema(),
                })
                .ToArray();
            inizio.Stop();
            if (inizio.Elapsed > TimeSpan.FromSeconds(5))
                app.Logger.LogWarning(
                    "Lo strumentario della commessa {Progetto} ha richiesto {Secondi:F1}s: " +
                    "il motore dell'agente aspetta questa risposta per vedere gli strumenti.",
                    legame.ProgettoId, inizio.Elapsed.TotalSeconds);
            return Results.Ok(new { strumenti = rispondere, progetto = legame.ProgettoId, millisecondi = inizio.ElapsedMilliseconds });
        });

        app.MapPost("/api/mcp/esegui",
            async (Workbench w, HttpContext contesto, EsecuzioneMcpRequest r, CancellationToken ct) =>
            {
                var legame = LegameDellaRichiesta(w, contesto);
                if (legame is null) return GettoneDelPonteNonValido();

                var attivita = w.Store.GetTask(legame.AttivitaId);
                var progetto = w.Store.GetProject(legame.ProgettoId);
                if (attivita is null || progetto is null)
                    return Results.Conflict(new
                    {
                        ok = false,
                        motivo = "La sessione di lavoro non esiste piu'. Riapri la conversazione: " +
                                 "senza un'attivita' non c'e' dove registrare quello che fai.",
                    });

                var callId = "mcp-" + Guid.NewGuid().ToString("n");
                var esito = await w.EsecutorePer(legame.ProgettoId).EseguiAsync(
                    attivita, progetto, callId, r.Strumento ?? "", r.Argomenti ?? "{}",
                    registra: null, ct);

                // Se lo strumento ha sbattuto contro il cancello, la sessione si ferma
                // col messaggio del cancello.
                if (!esito.Ok)
                {
                    var rifiuto = w.Cancello.Giudica(legame.ProgettoId);
                    if (rifiuto != null)
                    {
                        var agente = contesto.RequestServices
                            .GetRequiredService<ComposizioneAgente>().Agente;
                        if (agente != null)
                            await agente.InterrompiPerIlCancelloAsync(
                                legame.ConversazioneId, rifiuto.Messaggio, ct);
                    }
                }

                return Results.Ok(new
                {
                    ok = esito.Ok,
                    esito = esito.Esito.ToString(),
                    risultatoJson = esito.RisultatoJson,
                    motivo = esito.Motivo,
                    classe = esito.Classe.ToString(),
                    impronta = esito.Impronta,
                    callId,
                });
            });

    }
}
