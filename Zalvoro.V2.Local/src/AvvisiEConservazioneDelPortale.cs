/*
 * Maps two read-only GET endpoints for the portal owner. Each handler first awaits the
 * caller-supplied titolare check and answers 403 with an error message when it returns false. The
 * notices endpoint returns the latest 200 service-notice entries and the latest 200 renewal sends,
 * and the retention endpoint returns fixed limits beside the latest 200 pruning entries.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

/// <summary>
/// Le mappe di <c>/api/avvisi-email</c> e <c>/api/conservazione</c>, per il
/// solo titolare del portale.
/// </summary>
public static class AvvisiEConservazioneDelPortale
{
    /// <summary>
    /// Serializes with the shared pretty options and returns the result as text with an
    /// application/json content type.
    /// </summary>
    private static IResult Json(object o) => Results.Text(JsonSerializer.Serialize(o, JsonOpts.Pretty), "application/json");

    public static void Mappa(WebApplication app, Func<Workbench, HttpContext, CancellationToken, Task<bool>> titolare)
    {
        app.MapGet("/api/avvisi-email", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            if (!await titolare(w, ctx, ct)) return Results.Json(new { errore = "Gli avvisi per email li legge il titolare del portale." }, statusCode: 403);
            var avvisi = w.Commercio.AvvisiDiServizio;
            // Projects each record onto named fields, so this code, not the record type, fixes the
            // response shape.
            return Json(new
            {
                registro = avvisi.Registro(200)
                    .Select(a => new
                    {
                        tipo = a.Tipo, riferimento = a.Riferimento, stato = a.Stato, email = a.Email,
                        creatoIl = a.CreatoIl, mandatoIl = a.MandatoIl, tentativi = a.Tentativi, ultimoErrore = a.UltimoErrore
                    }).ToArray(),
                mandati = w.Commercio.AvvisiDiRinnovo.Mandati(200)
                    .Select(r => new { abbonamento = r.Abbonamento, finePeriodo = r.FinePeriodo, email = r.Email, quando = r.MandatoIl, esito = r.Esito })
                    .ToArray()
            });
        });
        // Il registro della conservazione disciplinata: una riga per potatura,
        // accanto ai limiti di ciascuna categoria.
        app.MapGet("/api/conservazione", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            if (!await titolare(w, ctx, ct)) return Results.Json(new { errore = "Il registro della conservazione lo legge il titolare del portale." }, statusCode: 403);
            // The limits are constants written here, so changing the retention rules elsewhere
            // does not change this response.
            return Json(new { limiti = new { accessi = 24, backup = 36, documenti = 12, identita = 90 }, potature = w.Commercio.Conservazione.Registro(200) });
        });
    }
}
