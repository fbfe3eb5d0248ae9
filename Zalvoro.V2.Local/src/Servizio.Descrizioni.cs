/*
 * Helpers shared by the local service's HTTP endpoints. They find the signed-in account from the
 * session cookie and turn licences, trials, gate refusals, licence state, quota windows and agent
 * queue messages into anonymous objects for JSON responses. They also build ready-made error
 * results with status 401, 403, 400, 409 or 429. Path tests decide which API routes skip the
 * licence gate and which ones concern the account. The rate-limit helpers use the LimiteRichieste
 * service taken from request services and set Retry-After when they refuse a request, while the
 * other helpers read state through the Workbench passed in and keep none of their own.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Zalvoro.V2.Codex;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;

namespace Zalvoro.V2.Local;

public static partial class Servizio
{
    /// <summary>
    /// La radice del contenuto del sito: dove sta `wwwroot`. Prima si guarda nella cartella
    /// dell’eseguibile, poi nella cartella corrente del processo; se non c’è in nessuna delle due
    /// si resta sulla cartella dell’eseguibile.
    /// </summary>
    private static string RadiceDelContenuto()
    {
        var base_ = AppContext.BaseDirectory;
        // A wwwroot beside the executable is preferred over one in the working directory.
        if (Directory.Exists(Path.Combine(base_, "wwwroot"))) return base_;

        var cartella = Directory.GetCurrentDirectory();
        if (Directory.Exists(Path.Combine(cartella, "wwwroot"))) return cartella;

        // When neither folder has wwwroot, the executable's folder is returned, never the current
        // directory.
        return base_;
    }

    /// <summary>
    /// I file statici non si memorizzano: cambiano a ogni pubblicazione, e un browser che tiene in casa
    /// la versione di ieri lascia l’utente su una pagina che non esiste più.
    /// </summary>
    internal static void NienteCacheSuiFileStatici(StaticFileResponseContext ctx)
    {
        // This assignment replaces any Cache-Control value already on the response.
        ctx.Context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
    }


    /// <summary>
    /// The cookie indexer gives null when zalvoro_sessione is missing, so DaGettone decides what an
    /// absent token means.
    /// </summary>
    internal static Conto? ContoDellaSessione(Workbench w, HttpContext ctx)
        => w.Commercio.Conti.DaGettone(ctx.Request.Cookies["zalvoro_sessione"]);


    /// <summary>
    /// Only licences of this account that are neither revoked nor trials are listed, each expanded
    /// by DescriviLicenza. The cast to object lets the array hold the anonymous shapes.
    /// </summary>
    internal static object[] LicenzeDelConto(Workbench w, string contoId)
        => w.Commercio.Licenze.Tutte().Where(l => l.ContoId == contoId && l.RevocataIl is null && !l.Prova).Select(l => (object)DescriviLicenza(w, l)).ToArray();


    /// <summary>
    /// Trials are not filtered out here, only revoked licences. Matching the account as well as the
    /// id means another account's licence id gives null.
    /// </summary>
    internal static Licenza? LicenzaDelConto(Workbench w, string contoId, string licenzaId)
        => w.Commercio.Licenze.Tutte().FirstOrDefault(l => l.LicenzaId == licenzaId && l.ContoId == contoId && l.RevocataIl is null);


    internal static object DescriviLicenza(Workbench w, Licenza l)
    {
        var conteggio = w.Commercio.Attivazioni.Conteggio(l);
        var prova = l.Prova ? w.Commercio.ProveDiZalvoro.PerLicenza(l.LicenzaId) : null;
        // Scaduta is true only when ScadeIl has a value and the clock is past it, so a licence
        // with no due date never counts as expired. Totale counts every activation, but Di lists
        // only live ones (Viva). PostazioniContate repeats Postazioni.
        return new { l.LicenzaId, l.Prodotto, l.Intestatario, l.ContoId, l.Postazioni,
            l.EmessaIl, l.ScadeIl, l.TolleranzaGiorni, l.Moduli, l.RevocataIl, l.MotivoRevoca,
            l.Prova, l.LimiteProgetti, Edizione = l.Edizione, LimitePlc = l.LimitePlc, LimiteTag = l.LimiteTag,
            l.NomeCompleto, l.VersioneMinimaQuaravia,
            DellaProva = prova is null ? null : new
            {
                prova.Legata, prova.LegataIl,
                prova.Annullata, prova.AnnullataIl,
                prova.MotivoAnnullo, prova.AnnullataDa,
                prova.NomeMacchina,
                Scaduta = l.ScadeIl is { } scade && w.Clock.Now > scade,
            },
            conteggio.Attive, Totale = w.Commercio.Attivazioni.Di(l.LicenzaId).Count, PostazioniContate = l.Postazioni, Libere = conteggio.Liberabili,
            Di = w.Commercio.Attivazioni.Di(l.LicenzaId).Where(a => a.Viva)
                .Select(a => new { a.AttivazioneId, a.NomeMacchina, a.Impronta, attivataIl = a.AttivataIl }).ToArray() };
    }


    /// <summary>
    /// Sent with status 403. The text uses cosa as a plural subject: with "Le fatture" it begins
    /// "Le fatture le cambia il titolare del conto."
    /// </summary>
    internal static IResult SoloIlTitolare(string cosa)
        => Results.Json(new { messaggio = $"{cosa} le cambia il titolare del conto. Se servono, chiedile a chi ha intestato l'abbonamento." }, statusCode: 403);


    internal static bool LiberoDaLicenza(HttpRequest richiesta, string percorso)
    {
        // Sono del conto, non dello stato della macchina: chi legge i propri diritti vuole anche cosa ne può usare adesso.
        if (percorso.StartsWith("/api/diritti", StringComparison.Ordinal)) return true;

        // Every path under /api/mcp/ passes, whatever the HTTP method.
        if (percorso.StartsWith("/api/mcp/", StringComparison.Ordinal)) return true;

        // This is an exact match, so a trailing slash or a longer path does not pass.
        if (percorso == "/api/ai/locale/v1/responses") return true;

        // Agent routes pass only for GET. For example, GET /api/conversazioni/7/agente/stato
        // passes, but POST to the same path does not, and neither does GET
        // /api/conversazioni/7/messaggi.
        if ((percorso.StartsWith("/api/agente", StringComparison.Ordinal)
                || (percorso.StartsWith("/api/conversazioni/", StringComparison.Ordinal)
                    && percorso.Contains("/agente/", StringComparison.Ordinal)))
            && HttpMethods.IsGet(richiesta.Method))
            return true;

        return false;
    }


    /// <summary>
    /// These are ordinal prefix tests, so case matters and longer segments also match. For example,
    /// /api/accettazion matches both /api/accettazione and /api/accettazioni. Under /api/conto only
    /// anagrafica and password are included.
    /// </summary>
    internal static bool RiguardaIlConto(string percorso)
        => percorso.StartsWith("/api/conti", StringComparison.Ordinal)
           || percorso.StartsWith("/api/crediti", StringComparison.Ordinal)
           || percorso.StartsWith("/api/fatture", StringComparison.Ordinal)
           || percorso.StartsWith("/api/azienda", StringComparison.Ordinal)
           || percorso.StartsWith("/api/registrazione", StringComparison.Ordinal)
           || percorso.StartsWith("/api/verifica", StringComparison.Ordinal)
           || percorso.StartsWith("/api/conto/anagrafica", StringComparison.Ordinal)
           || percorso.StartsWith("/api/conto/password", StringComparison.Ordinal)
           || percorso.StartsWith("/api/acquisti", StringComparison.Ordinal)
           || percorso.StartsWith("/api/abbonamenti", StringComparison.Ordinal)
           || percorso.StartsWith("/api/pagamenti", StringComparison.Ordinal)
           || percorso.StartsWith("/api/accettazion", StringComparison.Ordinal)
           || percorso.StartsWith("/api/partita-iva", StringComparison.Ordinal);


    /// <summary>
    /// progettoDellaProva is sent only when the path is present; an id without a path gives null.
    /// </summary>
    internal static object DescriviRifiuto(RifiutoDelCancello r)
        => new
        {
            caso = r.Caso,
            codiceMacchina = r.CodiceMacchina,
            fonteCodice = r.FonteCodice,
            notaCodice = r.NotaCodice,
            collegata = r.Collegata,
            progettoDellaProva = r.ProgettoDellaProva is null ? null : new
            {
                id = r.ProgettoDellaProvaId,
                percorso = r.ProgettoDellaProva,
            },
            provaDaOffrire = r.ProvaDaOffrire,
        };


    internal static IResult? FrenaLaProva(HttpContext ctx, string chiave, int quante, TimeSpan finestra)
    {
        var esito = ctx.RequestServices.GetRequiredService<LimiteRichieste>().Chiedi(chiave, quante, finestra);
        // A null return tells the caller to go on. Any other value is the response to send back.
        if (esito.Consentito) return null;

        // The wait is rounded up to whole seconds and kept at least 1: 0.2 s gives 1 and 61.5 s
        // gives 62.
        ctx.Response.Headers.RetryAfter = Math.Max(1, (int)Math.Ceiling(esito.Attesa.TotalSeconds)).ToString();
        return Results.Json(new { messaggio = MessaggiProva.TroppeRichieste(esito.Attesa), caso = "troppe" }, statusCode: 429);
    }


    /// <summary>
    /// Checks run in order: signing key, confirmed email, commerce refusal. The first one that
    /// fails is returned, and null means the trial may go ahead.
    /// </summary>
    internal static (string messaggio, string caso, int stato)? OstacoloAllaProva(Workbench w, HttpContext ctx, Conto conto)
    {
        if (!w.Emissione.PuoFirmare)
            return ("Questo portale non è configurato per emettere licenze: la chiave di firma manca o non si legge. Finché è così non emetto licenze non firmate, che non proverebbero niente.", "firma", 400);

        if (!w.Commercio.Verifiche.Verificato(conto.ContoId))
        {
            // Whether email sending is configured picks the advice: open the message we sent (caso
            // "indirizzo") or write to us (caso "posta").
            var riscrivi = ctx.RequestServices.GetRequiredService<IInvioEmail>().Configurato;
            return (riscrivi
                    ? "Per attivare la prova serve l'indirizzo email confermato: apri il messaggio che ti abbiamo mandato, oppure chiedine un altro dall'area riservata del portale."
                    : "La prova non si può attivare da questo portale adesso: serve un indirizzo confermato, e l'invio delle email non è configurato. Scrivici.",
                riscrivi ? "indirizzo" : "posta", 400);
        }

        // A commerce refusal is returned with status 409, unlike the two earlier checks, which use
        // 400.
        if (w.Commercio.PercheNonSiVende(conto.ContoId, "attivare la prova") is { } rifiuto)
            return (rifiuto.Messaggio, rifiuto.Caso, 409);

        return null;
    }


    internal static object? DescriviProvaDelConto(Workbench w, string contoId)
    {
        var prova = w.Commercio.ProveDiZalvoro.DelConto(contoId);
        if (prova is null) return null;
        // Only licences of the "Zalvoro" product are searched. If none matches, scadeIl is null
        // and both scaduta and revocata are false.
        var lic = w.Commercio.Licenze.Tutte("Zalvoro").FirstOrDefault(x => x.LicenzaId == prova.LicenzaId);
        var attivazioni = w.Commercio.Attivazioni.Di(prova.LicenzaId);
        // A live activation is preferred; otherwise the first one of any kind is used, or null
        // when there are none.
        var attivazione = attivazioni.FirstOrDefault(x => x.Viva) ?? attivazioni.FirstOrDefault();
        // A cancelled trial (Annullata) never reports revocata or revocataIl, even when its
        // licence is revoked.
        return new
        {
            prova.LicenzaId, attivazioneId = attivazione?.AttivazioneId,
            prova.NomeMacchina, prova.Impronta, prova.CreataIl,
            scadeIl = lic?.ScadeIl,
            scaduta = lic?.ScadeIl is { } scade && w.Clock.Now > scade,
            revocata = lic?.RevocataIl is not null && !prova.Annullata,
            revocataIl = prova.Annullata ? null : lic?.RevocataIl,
            prova.Annullata, prova.AnnullataIl, prova.Legata,
        };
    }


    internal static IResult? FrenaITentativi(HttpContext ctx, string chiave, int quante, TimeSpan finestra)
    {
        var esito = ctx.RequestServices.GetRequiredService<LimiteRichieste>().Chiedi(chiave, quante, finestra);
        if (esito.Consentito) return null;

        var attesaSec = Math.Max(1, (int)Math.Ceiling(esito.Attesa.TotalSeconds));
        ctx.Response.Headers.RetryAfter = attesaSec.ToString();
        // The figure shown is attesaSec divided by OreDellaProvaPerOra, with integer division, and
        // raised to at least 1.
        return Results.Json(new { messaggio = $"Troppi tentativi. Riprova fra {Math.Max(1, attesaSec / OreDellaProvaPerOra)} minuti." }, statusCode: 429);
    }


    /// <summary>
    /// file holds only the file name without its folder, or "" when there is none. intestatario is
    /// "" when Corpo is null.
    /// </summary>
    internal static object DescriviStatoLicenza(StatoLicenzaZalvoro s)
        => new
        {
            applicabile = s.Vale,
            stato = s.Esito.Stato.ToString(),
            motivo = s.Esito.Motivo,
            dettaglio = s.Esito.Dettaglio,
            intestatario = s.Corpo?.Intestatario ?? "",
            moduli = s.Moduli,
            scadeIl = s.Corpo?.ScadeIl,
            codiceMacchina = s.CodiceMacchina,
            fonteCodice = s.FonteCodice,
            notaCodice = s.NotaCodice,
            cartella = s.Cartella,
            file = s.File.Length > 0 ? Path.GetFileName(s.File) : "",
            soloProva = s.SoloProva,
            limiteProgetti = s.LimiteProgetti,
            caso = s.Caso,
            finisceIl = s.FinisceIl,
            porta = DescriviOraDelPortale(s),
        };


    /// <summary>
    /// Returns null unless PagataDaChiedere is set. pagataDalPortale and comunicazioneRiuscita
    /// carry the same value. The long cast cuts senzaPortaleMinuti down to whole minutes, so 90.7
    /// becomes 90; it is null when SenzaPortaleDa is null.
    /// </summary>
    internal static object? DescriviOraDelPortale(StatoLicenzaZalvoro s) => s.PagataDaChiedere is null ? null : new
    {
        freschissimaIl = s.UltimaOraFirmata,
        pagataDalPortale = s.OraPagataDalPortale,
        comunicazioneRiuscita = s.OraPagataDalPortale,
        ultimaDaRisposta = s.UltimaOraDaRisposta,
        senzaPortaleMinuti = (long?)s.SenzaPortaleDa?.TotalMinutes,
        senzaPortaleFinoAl = s.SenzaPortaleFinoAl,
        forzaIlSito = s.OltreLaTolleranzaOffline,
        orologioIndietro = s.OrologioIndietro,
        messaggio = MessaggiDelCancello.OraDelPortaleDellaLicenza(s),
    };


    /// <summary>
    /// A null window gives null, so clients can tell "no window" apart from an empty one.
    /// </summary>
    internal static object? DescriviFinestra(FinestraQuota? f) => f is null ? null
        : new { usataPercento = f.UsataPercento, siAzzeraIl = f.SiAzzeraIl, durataMinuti = f.DurataMinuti };


    /// <summary>
    /// Enums are sent by name. The attachment projection is enumerated only when the response is
    /// serialized.
    /// </summary>
    internal static object DescriviMessaggio(MessaggioInCoda m) => new
    {
        id = m.Id,
        testo = m.Testo,
        intensita = m.Intensita.ToString(),
        allegati = m.Allegati.Select(a => new { nome = a.Nome, immagine = a.Immagine }),
        stato = m.Stato.ToString(),
        turnoId = m.TurnoId,
        creatoIl = m.CreatoIl,
        dettaglio = m.Dettaglio,
    };


    internal static object DescriviCoda(StatoCoda s) => new
    {
        messaggi = s.Messaggi.Select(DescriviMessaggio),
        sospesa = s.Sospesa,
        motivo = s.Motivo,
        turnoAttivo = s.TurnoAttivo,
    };


    internal static ModelIntensity LeggiIntensitaOppureNormale(string? s)
        => Enum.TryParse<ModelIntensity>(s, ignoreCase: true, out var i) ? i : ModelIntensity.Normale;


    internal static IResult GettoneDelPonteNonValido() => Results.Json(
        new
        {
            disponibile = false,
            messaggio =
                "Gettone del ponte non valido o scaduto. Questo endpoint lo usa soltanto il ponte che Zalvoro avvia: non e' un'interfaccia pubblica.",
        }, statusCode: StatusCodes.Status401Unauthorized);


    internal static LegameMcp? LegameDellaRichiesta(Workbench w, HttpContext ctx)
    {
        // StringValues.ToString gives an empty string when the header is absent, and that fails
        // the prefix test.
        var intestazione = ctx.Request.Headers.Authorization.ToString();
        // The scheme test is case-sensitive, so "bearer abc" gives null. The token after the
        // prefix is trimmed before Risolvi.
        return intestazione.StartsWith("Bearer ", StringComparison.Ordinal)
            ? w.Mcp.Risolvi(intestazione["Bearer ".Length..].Trim()) : null;
    }


    /// <summary>
    /// There are three outcomes. Blank input returns true with scelta null. Unrecognised input
    /// returns false with a 400 that lists Intensities.Tutte. A valid value returns true with
    /// scelta set. Unlike LeggiIntensitaOppureNormale, bad input is reported rather than replaced.
    /// </summary>
    internal static bool LeggiIntensita(string? valore, out ModelIntensity? scelta, out IResult? errore)
    {
        scelta = null; errore = null;

        if (string.IsNullOrWhiteSpace(valore)) return true;
        if (!Intensities.TryParse(valore, out var i))
        {
            errore = Results.BadRequest(new
            {
                messaggio = $"Intensità «{valore}» non riconosciuta. Ammesse: {string.Join(", ", Intensities.Tutte)}.",
            });
            return false;
        }

        scelta = i;
        return true;
    }
}
