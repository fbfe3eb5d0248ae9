/*
 * Exposes the HTTP endpoints for a project's PLC connection, its OPC UA credential, and the global
 * list of OPC UA certificates. Every project route checks first that the project exists in the
 * store and returns 404 if it does not. Saving, removing and testing a connection, and storing the
 * credential, are handed to Workbench. The shared gate semaphore limits connection tests to one at
 * a time across all projects.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Tools;
namespace Zalvoro.V2.Local;

public static class ComunicazionePlcApi
{
    /// <summary>
    /// The gate semaphore is used only by the test route, so its count sets how many tests can run
    /// at once.
    /// </summary>
    public static void MappaComunicazionePlc(this WebApplication app, SemaphoreSlim gate)
    {
        app.MapGet("/api/progetti/{id}/plc", (Workbench w, string id) =>
        {
            var p = w.Store.GetProject(id);
            if (p is null) return Results.NotFound();
            var c = w.PlcConfigurazione(id);
            // The OPC UA user is read from the saved configuration's parameters. With no
            // configuration or no "utente" entry, it is null when the credential check runs.
            var utente = c?.Parametri?.GetValueOrDefault("utente");
            return Results.Json(new
            {
                dichiarata = c is not null,
                p.Costruttore,
                configurazione = c,
                credenzialeOpcUaPresente = w.HaCredenzialeOpcUa(id, utente),
                driver = c is null ? null : DriverRegistry.Find(c.Protocollo),
                costruttori = w.Profili.Tutti.Select(x => new { x.Id, x.Nome, x.Ambiente, stato = x.Stato.ToString(), nota = x.NotaSulloStato }),
                protocolli = DriverRegistry.All.Select(d => new { id = d.Protocol, implementato = DriverRegistry.Implementato(d), stato = DriverRegistry.StatoInParole(d), d.Limits, tipi = d.SupportedTypes.Select(t => t.ToString()), d.AddressFormat }),
                nota = "Marca/famiglia e protocollo sono scelte distinte. Questa connessione è per le letture del banco."
            });
        });

        app.MapPost("/api/progetti/{id}/plc", (Workbench w, string id, PlcRequest r) =>
        {
            if (w.Store.GetProject(id) is null) return Results.NotFound();
            // A missing body configuration is rejected here, so DichiaraPlc never receives null.
            if (r.Configurazione is null) return Results.BadRequest(new { errore = "Configurazione PLC obbligatoria." });
            try { return Results.Json(new { configurazione = w.DichiaraPlc(id, r.Configurazione, r.Costruttore), nota = "Configurazione salvata. Nessun collegamento eseguito; le letture richiedono autorizzazione." }); }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return Results.BadRequest(new { errore = e.Message }); }
        });
        app.MapDelete("/api/progetti/{id}/plc", (Workbench w, string id) =>
        {
            if (w.Store.GetProject(id) is null) return Results.NotFound();
            w.RimuoviPlc(id);
            return Results.NoContent();
        });
        app.MapPost("/api/progetti/{id}/plc/test", async (Workbench w, string id, TestPlcRequest r, CancellationToken ct) =>
        {
            if (w.Store.GetProject(id) is null) return Results.NotFound();
            // Authorization is checked before the configuration. An unauthorized request with no
            // configuration therefore gets 403, not 400.
            if (!r.AutorizzoTest) return Results.Json(new { errore = "Richiedi esplicitamente Test comunicazione." }, statusCode: 403);
            if (r.Configurazione is null) return Results.BadRequest(new { errore = "Configurazione PLC obbligatoria." });
            // A zero timeout means the gate is never waited on: if a test holds it, the request
            // gets 409 at once. The early returns above happen before the gate is acquired, so
            // they need no Release. If ct is already cancelled, WaitAsync throws before the try,
            // and the finally does not run.
            if (!await gate.WaitAsync(0, ct)) return Results.Conflict(new { errore = "Un test è già in corso." });
            // The test uses the configuration sent in the request, not the saved one. The project
            // id is passed as the last argument.
            try { return Results.Json(await w.ProvaPlcAsync(r.Configurazione, r.Indirizzo, r.Tipo, ct, id)); }
            catch (ArgumentException e) { return Results.BadRequest(new { errore = e.Message }); }
            finally { gate.Release(); }
        });

        app.MapPost("/api/progetti/{id}/plc/opcua/credenziale", (Workbench w, string id, CredenzialeOpcUaRequest r) =>
        {
            if (w.Store.GetProject(id) is null) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(r.Utente)) return Results.BadRequest(new { errore = "Indica il nome utente OPC UA." });
            w.ImpostaCredenzialeOpcUa(id, r.Utente, r.Password);
            // "salvata" is true only when a non-empty password was sent. The echoed user name is
            // trimmed, e.g. " op1 " becomes "op1".
            return Results.Json(new { salvata = !string.IsNullOrEmpty(r.Password), utente = r.Utente.Trim() });
        });

        app.MapGet("/api/plc/opcua/certificati", (Workbench w) =>
        {
            var elenco = w.CertificatiOpcUa;
            return Results.Json(new { zalvoro = elenco.DiQuaravia(), inAttesa = elenco.InAttesa(), fidati = elenco.DichiaratiFidati() });
        });

        app.MapPost("/api/plc/opcua/certificati/fida", (Workbench w, ImprontaCertificatoOpcUaRequest r) =>
        {
            // r?.Impronta also covers a missing body, so a null request gets the same 400 as a
            // blank fingerprint.
            if (string.IsNullOrWhiteSpace(r?.Impronta)) return Results.BadRequest(new { errore = "Indica l'impronta SHA-1 o SHA-256 del certificato in attesa." });
            try { return Results.Json(new { fidato = w.CertificatiOpcUa.DichiaraFidato(r.Impronta) }); }
            catch (ArgumentException e) { return Results.BadRequest(new { errore = e.Message }); }
        });

        app.MapPost("/api/plc/opcua/certificati/togli-fiducia", (Workbench w, ImprontaCertificatoOpcUaRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r?.Impronta)) return Results.BadRequest(new { errore = "Indica l'impronta SHA-1 o SHA-256 del certificato." });
            try { return Results.Json(new { rimosso = w.CertificatiOpcUa.TogliFiducia(r.Impronta) }); }
            catch (ArgumentException e) { return Results.BadRequest(new { errore = e.Message }); }
        });
    }
}
