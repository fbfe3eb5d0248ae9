/*
 * Exposes HTTP endpoints under /api/progetti/{id}/plc to read, save, remove and test a project's
 * PLC connection setup through a Workbench. Every handler first looks the project up and answers
 * 404 if it does not exist. Reading merges the saved configuration with the driver registry and
 * profile list. Saving and deleting only change stored settings and never connect. The test
 * endpoint runs a real probe, gated by a semaphore shared across requests.
 */
using Zalvoro.V2.Codex;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

public static class ComunicazionePlcApi
{
    public static void MappaComunicazionePlc(this WebApplication app, SemaphoreSlim gate)
    {
        app.MapGet("/api/progetti/{id}/plc",
            (Workbench w, string id) =>
            {
                var p = w.Store.GetProject(id);
                if (p == null) return Results.NotFound();
                var cfg = w.PlcConfigurazione(id);
                return Results.Json(new
                {
                    presente = cfg != null,
                    costruttore = p.Costruttore,
                    configurazione = cfg,
                    driver = cfg == null ? null : DriverRegistry.Find(cfg.Protocollo),
                    profili = w.Profili.Tutti.Select(x => new { x.Id, x.Nome, x.Ambiente, Stato = x.Stato.ToString(), x.NotaSulloStato }),
                    protocolli = DriverRegistry.All.Select(d => new
                    {
                        protocol = d.Protocol, implementato = DriverRegistry.Implementato(d),
                        stato = DriverRegistry.StatoInParole(d), limiti = d.Limits,
                        tipi = d.SupportedTypes.Select(t => t.ToString()), formato = d.AddressFormat
                    }),
                    nota = "Marca/famiglia e protocollo sono scelte distinte. Questa connessione è per le letture del banco; i recapiti del pacchetto SCADA restano nel modello dispositivi."
                });
            });

        app.MapPost("/api/progetti/{id}/plc",
            (Workbench w, string id, PlcRequest r) =>
            {
                if (w.Store.GetProject(id) == null) return Results.NotFound();
                if (r.Configurazione == null) return Results.BadRequest(new { errore = "Configurazione PLC obbligatoria." });
                try
                {
                    var salvata = w.DichiaraPlc(id, r.Configurazione, r.Costruttore);
                    return Results.Json(new { configurazione = salvata, nota = "Configurazione salvata. Nessun collegamento eseguito; le letture richiedono autorizzazione." });
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                { return Results.BadRequest(new { errore = ex.Message }); }
            });

        app.MapDelete("/api/progetti/{id}/plc", (Workbench w, string id) =>
        {
            if (w.Store.GetProject(id) == null) return Results.NotFound();
            w.RimuoviPlc(id);
            return Results.NoContent();
        });

        // Prova controllata: concorrenza 1.
        app.MapPost("/api/progetti/{id}/plc/test", async (Workbench w, string id, TestPlcRequest r, CancellationToken ct) =>
        {
            if (w.Store.GetProject(id) == null) return Results.NotFound();
            // Checks run in a fixed order: 404 for a missing project, 403 without explicit
            // authorization, then 400 for a missing configuration.
            if (!r.AutorizzoTest) return Results.Json(new { errore = "Richiedi esplicitamente Test comunicazione." }, statusCode: 403);
            if (r.Configurazione == null) return Results.BadRequest(new { errore = "Configurazione PLC obbligatoria." });
            // A zero timeout makes WaitAsync return false at once when no slot is free, so a
            // second test gets 409 instead of queueing.
            if (!await gate.WaitAsync(0, ct))
                return Results.Conflict(new { errore = "Un test è già in corso." });
            try
            {
                var esito = await w.ProvaPlcAsync(r.Configurazione, r.Indirizzo, r.Tipo, ct);
                return Results.Json(esito);
            }
            catch (ArgumentException ex) { return Results.BadRequest(new { errore = ex.Message }); }
            finally { gate.Release(); }
        });
    }
}
