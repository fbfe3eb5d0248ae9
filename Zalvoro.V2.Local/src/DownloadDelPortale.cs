using System.Text.Json;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// I file scaricabili dal portale: il catalogo per i conti entrati, con il motivo di un no; la verifica prima di scaricare;
/// il file; per il titolare, il catalogo completo e il registro degli scaricamenti. Le richieste sono limitate per ora,
/// per conto e per indirizzo di rete.
/// </summary>
public static partial class DownloadDelPortale
{
    /// <summary>Quante richieste uno stesso conto può fare in un'ora.</summary>
    public const int PerOraDaUnConto = 30;

    /// <summary>Lo stesso per un indirizzo di rete.</summary>
    public const int PerOraDaUnIndirizzo = 60;

    static IResult Json(object o) => Results.Text(JsonSerializer.Serialize(o, JsonOpts.Pretty), "application/json");
    static IResult Errore(string testo, int stato, string? caso = null) => Results.Json(new { errore = testo, caso }, statusCode: stato);

    public static void Mappa(WebApplication app, string radiceDati,
        Func<Workbench, HttpContext, Conto?> chiedente, Func<Workbench, HttpContext, CancellationToken, Task<bool>> titolare)
    {
        // Il catalogo per ogni conto entrato: per ogni file, se lo può scaricare e, se no, perché.
        app.MapGet("/api/download", (Workbench w, HttpContext ctx) =>
        {
            Conto? conto = chiedente(w, ctx);
            if (conto == null) return Errore("Serve l'accesso.", 401);
            bool posta = ctx.RequestServices.GetRequiredService<IInvioEmail>().Configurato;
            CatalogoDownload catalogo = w.Commercio.Download;
            bool licenza = catalogo.LicenzaValida(conto.ContoId);
            return Json(new
            {
                file = catalogo.Elenco(false).Select(v =>
                {
                    DirittoDownload d = Consegnabile(catalogo.Diritto(conto, v, posta, licenza), v, radiceDati);
                    return new
                    {
                        id = v.VoceId, tipo = v.Tipo, prodotto = v.Prodotto, titolo = v.Titolo, versione = v.Versione, note = v.Note,
                        nomeFile = v.NomeFile, byte_ = v.Byte, sha256 = v.Sha256, aggiuntaIl = v.AggiuntaIl,
                        scaricabile = d.Si, motivo = d.Si ? null : d.Motivo, caso = d.Si ? null : d.Caso
                    };
                }),
            });
        });

        // Se il conto può scaricare il file adesso, con il motivo di un no.
        app.MapGet("/api/download/{id}", (Workbench w, HttpContext ctx, string id) =>
        {
            Conto? conto = chiedente(w, ctx);
            if (conto == null) return Errore("Serve l'accesso.", 401);
            IResult? limite = Esaurita(ctx, "download|conto|" + conto.ContoId, PerOraDaUnConto);
            if (limite != null) return limite;
            IResult? indirizzo = Esaurita(ctx, "download|indirizzo|" + LimiteRichieste.Chiamante(ctx), PerOraDaUnIndirizzo);
            if (indirizzo != null) return indirizzo;
            if (!CatalogoDownload.IdentificativoBuono(id))
                return Errore("Qui si chiede un file per il suo identificativo nel catalogo, non per nome o percorso.", 400);
            CatalogoDownload catalogo = w.Commercio.Download;
            VoceDownload? voce = catalogo.Voce(id);
            if (voce == null || !voce.NelCatalogo) return Errore("Nel catalogo non c'è un file con questo identificativo.", 404);
            bool posta = ctx.RequestServices.GetRequiredService<IInvioEmail>().Configurato;
            DirittoDownload d = catalogo.Diritto(conto, voce, posta);
            if (!d.Si) return Errore(d.Motivo, 403, d.Caso);
            // Un file che sul server non è come dovrebbe lo si dice prima di scaricarlo.
            if (CatalogoDownload.ProblemaDelFile(voce, radiceDati).Length > 0)
                return Errore("Questo file adesso non è sul server come dovrebbe: chi gestisce il portale lo vede segnalato nel suo pannello.", 404, "file");
            return Json(new { ridotto = true });
        });

        app.MapGet("/api/download/{id}/file", (Workbench w, HttpContext ctx, string id) => InviaFile(w, ctx, id, chiedente, radiceDati));

        // Per il titolare: tutto il catalogo, anche le voci tolte, con il problema di ogni file, e gli ultimi scaricamenti.
        app.MapGet("/api/download/registro", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
        {
            if (!await titolare(w, ctx, ct))
                return Errore("Il catalogo e il registro dei download li legge il titolare del portale.", 403);
            CatalogoDownload catalogo = w.Commercio.Download;
            IReadOnlyList<VoceDownload> tutte = catalogo.Elenco(true);
            Dictionary<string, string> titoli = tutte.ToDictionary(v => v.VoceId, v => v.Titolo + " " + v.Versione);
            return Json(new
            {
                file = tutte.Select(v =>
                {
                    string problema = v.NelCatalogo ? CatalogoDownload.ProblemaDelFile(v, radiceDati) : "";
                    return new { id = v.VoceId, tipo = v.Tipo, prodotto = v.Prodotto, titolo = v.Titolo, versione = v.Versione, note = v.Note,
                        nomeFile = v.NomeFile, byte_ = v.Byte, sha256 = v.Sha256, aggiuntaIl = v.AggiuntaIl, aggiuntaDa = v.AggiuntaDa,
                        toltaIl = v.ToltaIl, regolare = v.NelCatalogo && problema.Length == 0, problema = problema.Length > 0 ? problema : null };
                }),
                storico = catalogo.Registro(500).Select(r => new
                {
                    quando = r.Quando, email = r.Email, esito = r.Esito, byte_ = r.Byte, voceId = r.VoceId,
                    titolo = titoli.GetValueOrDefault(r.VoceId, r.VoceId),
                }),
            });
        });
    }

    /// <summary>
    /// Il file, a chi ne ha diritto: ogni tentativo — consegnato, interrotto o negato, e perché — finisce
    /// nel registro. Una richiesta che arriva da un altro sito non scarica niente.
    /// </summary>
    static async Task<IResult> InviaFile(Workbench w, HttpContext ctx, string id,
        Func<Workbench, HttpContext, Conto?> chiedente, string radiceDati)
    {
        Conto? conto = chiedente(w, ctx);
        if (conto == null) return Errore("Serve l'accesso.", 401);
        if (DaUnAltroSito(Servizio.SchemaVero(ctx.Request) + "://" + ctx.Request.Host.Value,
                ctx.Request.Headers.Origin.ToString(), ctx.Request.Headers["Sec-Fetch-Site"].ToString()))
            return Errore("Il file si scarica dalla pagina del portale.", 403);
        IResult? limite = Limitata(ctx, "download|conto|" + conto.ContoId, PerOraDaUnConto);
        if (limite != null) return limite;
        IResult? indirizzo = Limitata(ctx, "download|indirizzo|" + LimiteRichieste.Chiamante(ctx), PerOraDaUnIndirizzo);
        if (indirizzo != null) return indirizzo;
        if (!CatalogoDownload.IdentificativoBuono(id))
            return Errore("Qui si chiede un file per il suo identificativo nel catalogo, non per nome o percorso.", 400);
        CatalogoDownload catalogo = w.Commercio.Download;
        VoceDownload? voce = catalogo.Voce(id);
        if (voce == null || !voce.NelCatalogo) return Errore("Nel catalogo non c'è un file con questo identificativo.", 404);
        DirittoDownload d = catalogo.Diritto(conto, voce, ctx.RequestServices.GetRequiredService<IInvioEmail>().Configurato);
        if (!d.Si)
        {
            catalogo.Registra(voce, conto, d.Caso == "licenza" ? CatalogoDownload.NegatoLicenza
                : d.Caso == "indirizzo" ? CatalogoDownload.NegatoIndirizzo : "negato: " + d.Caso);
            return Errore(d.Motivo, 403, d.Caso);
        }
        (FileStream? file, string errore) = CatalogoDownload.Apri(voce, radiceDati);
        if (file == null)
        {
            catalogo.Registra(voce, conto, errore);
            return Errore(CatalogoDownload.NonDisponibile, 404, "file");
        }
        await using (file)
        {
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength = voce.Byte;
            ctx.Response.Headers.ContentDisposition = new System.Net.Mime.ContentDisposition { FileName = voce.NomeFile }.ToString();
            try
            {
                await file.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
                catalogo.Registra(voce, conto, CatalogoDownload.Consegnato, voce.Byte);
            }
            catch (Exception e) when (e is OperationCanceledException or IOException)
            {
                catalogo.Registra(voce, conto, CatalogoDownload.Interrotto, file.CanSeek ? file.Position : 0);
            }
        }
        return Results.Empty;
    }

    /// <summary>Il diritto com'è per il conto, salvo un file che sul server non è come dovrebbe.</summary>
    static DirittoDownload Consegnabile(DirittoDownload diritto, VoceDownload voce, string radiceDati)
    {
        if (!diritto.Si || CatalogoDownload.ProblemaDelFile(voce, radiceDati).Length == 0) return diritto;
        return new DirittoDownload(false, "Questo file adesso non è sul server come dovrebbe: chi gestisce il portale lo vede segnalato nel suo pannello.", "file");
    }

    /// <summary>Il rifiuto per una chiave esaurita nella sua ora.</summary>
    static IResult? Esaurita(HttpContext ctx, string chiave, int quante) =>
        Risposta429(ctx, ctx.RequestServices.GetRequiredService<LimiteRichieste>().Guarda(chiave, quante, TimeSpan.FromHours(1)));

    static IResult? Limitata(HttpContext ctx, string chiave, int quante) =>
        Risposta429(ctx, ctx.RequestServices.GetRequiredService<LimiteRichieste>().Chiedi(chiave, quante, TimeSpan.FromHours(1)));

    static IResult? Risposta429(HttpContext ctx, LimiteRichieste.Esito esito)
    {
        if (esito.Consentito) return null;
        int secondi = Math.Max(1, (int)Math.Ceiling(esito.Attesa.TotalSeconds));
        ctx.Response.Headers.RetryAfter = secondi.ToString();
        return Errore($"Troppi scaricamenti in poco tempo. Riprova fra {Math.Max(1, secondi / PerOraDaUnIndirizzo)} minuti.", 429);
    }

    /// <summary>
    /// Se la richiesta viene da un altro sito: un'intestazione <c>origin</c> diversa dalla nostra, o un <c>sec-fetch-site</c>
    /// diverso da <c>same-origin</c> e da <c>none</c>.
    /// </summary>
    public static bool DaUnAltroSito(string nostra, string origine, string contesto)
    {
        string da = origine ?? "";
        string qui = contesto ?? "";
        return da.Length > 0 && !string.Equals(da, nostra, StringComparison.OrdinalIgnoreCase)
            || qui.Length > 0 && qui != "same-origin" && qui != "none";
    }
}
