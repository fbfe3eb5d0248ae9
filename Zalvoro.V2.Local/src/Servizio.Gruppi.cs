using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// Il conto della richiesta (cookie <see cref="CookieConto"/>), la conferma dell'indirizzo e i
/// gruppi di rotte che l'ospite di <see cref="Costruisci"/> registra, ciascuno una volta.
/// </summary>
public static partial class Servizio
{
    /// <summary>Il cookie della sessione del conto: lo stesso nome che usa il portale.</summary>
    internal const string CookieConto = "zalvoro_sessione";

    /// <summary>La chiave, fra gli elementi della richiesta, del conto entrato.</summary>
    internal const string ElementoConto = "zalvoro.conto";

    /// <summary>
    /// Chi chiama: il conto della sessione, se il gettone del cookie è valido, messo fra gli
    /// elementi della richiesta; il commercio lavora per quel conto fino alla fine della richiesta.
    /// </summary>
    internal static async Task IdentificaConto(HttpContext ctx, Func<Task> prossimo)
    {
        var w = ctx.RequestServices.GetRequiredService<Workbench>();
        var conto = ContoDellaSessione(w, ctx);
        if (conto is not null) ctx.Items[ElementoConto] = conto;
        using (w.Commercio.PerQuestaRichiesta(conto?.ContoId))
            await prossimo();
    }

    /// <summary>Il cookie della sessione: solo HTTP, stessa origine, sicuro quando la pagina arriva in HTTPS.</summary>
    internal static CookieOptions OpzioniCookie(HttpContext ctx) => new()
    {
        HttpOnly = true,
        SameSite = SameSiteMode.Lax,
        Secure = SchemaVero(ctx.Request) == "https",
        Path = "/",
        MaxAge = Conti.DurataSessione,
    };

    /// <summary>Il titolare; oppure chiunque, finché non esiste ancora nessun conto e la postazione non è collegata a un portale.</summary>
    internal static bool ETitolare(Workbench w, HttpContext ctx)
        => (ctx.Items[ElementoConto] as Conto)?.Ruolo == "titolare" || (!w.Licenza.Collegata && w.Commercio.Conti.Quanti() == 0);

    /// <summary>Chi è entrato: l'email e il ruolo del conto della sessione, se c'è.</summary>
    internal static (string Email, string Ruolo)? Titolare(Workbench w, HttpContext ctx)
        => ctx.Items[ElementoConto] is Conto conto ? (conto.Email, conto.Ruolo) : null;

    /// <summary>
    /// Le rotte che il cancello della licenza non ferma: lo stato, l'entrata e l'uscita, la licenza
    /// stessa (per leggerla e caricarla) e la lingua dell'interfaccia che la mostra.
    /// </summary>
    internal static bool SenzaCancello(string percorso)
        => percorso is "/api/stato" or "/api/conto" or "/api/accesso" or "/api/uscita"
           || percorso.StartsWith("/api/licenza", StringComparison.Ordinal)
           || percorso.StartsWith("/api/interfaccia/", StringComparison.Ordinal);

    internal static object DescriviConto(Workbench w, Conto conto) => new
    {
        id = conto.ContoId,
        email = conto.Email,
        ruolo = conto.Ruolo,
        attivo = conto.Attivo,
        verificato = w.Commercio.Verifiche.Verificato(conto.ContoId),
        creatoIl = conto.CreatoIl,
    };

    /// <summary>
    /// Avvia (o rinnova) la conferma dell'indirizzo e ne spedisce il collegamento; torna come è andata.
    /// </summary>
    internal static async Task<object> MessaggioVerificaAsync(Workbench w, HttpContext ctx, Conto conto,
        Func<HttpContext, string?> indirizzoPubblico, CancellationToken ct)
    {
        var gettone = w.Commercio.Verifiche.AvviaVerifica(conto.ContoId);
        if (gettone is null) return new { inviata = false, giaConfermato = true };
        var posta = ctx.RequestServices.GetRequiredService<IInvioEmail>();
        var sito = indirizzoPubblico(ctx);
        if (!posta.Configurato || sito is null)
            return new { inviata = false, giaConfermato = false,
                motivo = !posta.Configurato ? "L'invio delle email non è configurato." : "Manca l'indirizzo pubblico del portale." };
        int crediti = w.Commercio.Impostazioni.CreditiAttivi ? w.Commercio.Impostazioni.CreditiOmaggio : 0;
        var msg = Messaggi.ConfermaIndirizzo(sito + "/api/verifica/" + gettone, crediti, sito, w.Commercio.Azienda);
        var errore = await posta.InviaAsync(conto.Email, msg.Oggetto, msg.Testo, ct, msg.Html);
        return new { inviata = errore is null, giaConfermato = false, motivo = errore };
    }

    /// <summary>La risposta in JSON, con le opzioni del motore.</summary>
    internal static IResult ComeJson(object o) => Results.Text(JsonSerializer.Serialize(o, JsonOpts.Default), "application/json");

    /// <summary>I gruppi di rotte, ciascuno dalla variante che il codice di oggi serve.</summary>
    private static void MappaGruppi(WebApplication app, ModalitaServizio modalita, bool collegata,
        string dataRoot, string? indirizzoPortale, Func<HttpContext, string?> indirizzoPubblico)
    {
        bool portale = modalita == ModalitaServizio.Portale;

        // Dati di fatturazione, fatture, impostazioni, ricarica e avvisi di Stripe.
        var ambito = new Ambito { app = app, modalita = modalita, indirizzoPubblico = indirizzoPubblico };
        app.MapGet("/api/conto/anagrafica", ambito.LeggiCliente);
        app.MapPost("/api/conto/anagrafica", ambito.SalvaClienteAsync);
        app.MapGet("/api/fatture", ambito.ElencoFatture);
        app.MapGet("/api/fatture/sospese", ambito.FattureSospese);
        app.MapGet("/api/fatture/{anno:int}/{numero:int}", (Workbench w, HttpContext ctx, int anno, int numero, string? formato)
            => ambito.ScaricaFattura(w, ctx, anno, numero, formato ?? "json"));
        app.MapPost("/api/crediti/ricarica", ambito.AvviaRicaricaAsync);
        app.MapPost("/api/stripe/avvisi", ambito.AvvisoStripeAsync);
        app.MapGet("/api/impostazioni", ambito.LeggiImpostazioni);
        app.MapPost("/api/impostazioni", ambito.SalvaImpostazioniAsync);
        app.MapPost("/api/impostazioni/tariffe", ambito.SalvaTariffaAsync);

        // I dati del fornitore che compaiono sulle fatture; i pacchetti di crediti in vendita.
        app.MapGet("/api/azienda", (Workbench w) =>
            w.Commercio.Azienda is { } azienda ? ComeJson(azienda) : Results.NotFound(new { errore = "Dati del fornitore non ancora inseriti." }));
        app.MapPost("/api/azienda", (Workbench w, HttpContext ctx, DatiAzienda dati) =>
        {
            if (!ETitolare(w, ctx)) return SoloIlTitolare("I dati del fornitore");
            try
            {
                w.Commercio.ImpostaAzienda(dati);
                return ComeJson(dati);
            }
            catch (DatiNonValidiException e)
            {
                return Results.BadRequest(new { errore = e.Message });
            }
        });
        app.MapGet("/api/crediti/pacchetti", (Workbench w, HttpContext ctx) =>
        {
            if (ctx.Items[ElementoConto] is not Conto conto) return Results.Unauthorized();
            var cliente = w.Commercio.ClienteDi(conto.ContoId);
            return ComeJson(new
            {
                pacchetti = Pacchetti.Tutti.Select(p => new { p.Id, p.Nome, p.Crediti, prezzo = w.Commercio.Prezzo(p, cliente) }),
                pagamentiAttivi = w.Pagamenti.Attivi,
                modalita = w.Pagamenti.InProva ? "prova" : "live",
            });
        });

        Func<Workbench, HttpContext, CancellationToken, Task<bool>> titolare = (w, ctx, _) => Task.FromResult(ETitolare(w, ctx));
        if (portale)
        {
            // Il portale: licenze e prove, download, acquisti e recessi, recupero della
            // password, accettazione delle condizioni, avvisi e conservazione.
            MappaLicenze(app);
            DownloadDelPortale.Mappa(app, dataRoot, ContoDellaSessione, titolare);
            AcquistiDelPortale.Mappa(app, ContoDellaSessione, titolare, indirizzoPubblico);
            RecuperoDelPortale.Mappa(app, ctx => indirizzoPubblico(ctx) ?? "");
            AccettazioneDelPortale.Mappa(app, ContoDellaSessione, titolare, indirizzoPubblico);
            AvvisiEConservazioneDelPortale.Mappa(app, titolare);
            MappaAssistenza(app);
            // Il modello servito dal portale alle postazioni collegate (il fornitore «portale»).
            app.MapPost("/api/modello", RispondiTecnicoAsync);
        }
        else
        {
            // La postazione: licenza e prova, agente, progetti e il ponte MCP.
            var rotte = new Rotte { app = app, collegata = collegata, indirizzoPortale = indirizzoPortale };
            rotte.MappaLicenza();
            rotte.MappaAgente();
            MappaTurnoDellAgente(app);
            new RotteDeiProgetti { app = app, gestori = new Gestori() }.MappaProgetti();
            MappaConversazioniEMcp(app);
            app.MappaLinguaInterfaccia();
            // La configurazione dell'AI e il modello locale: installazione e ponte Responses.
            app.MappaConfigurazioneAi();
            app.MappaModelloLocale();
            app.MappaInstallazioneAiLocale();
        }
        // L'AI gestita: venduta dal portale; sulla postazione collegata, catalogo e stato dal portale.
        AiGestitaApi.Mappa(app, portale, collegata);
        // La conoscenza condivisa: il catalogo sul portale, la partecipazione sulla postazione.
        ConoscenzaApi.Mappa(app, portale, collegata, ContoDellaSessione);
    }

    private sealed partial class Rotte
    {
        internal WebApplication app = null!;
        internal bool collegata;
        internal string? indirizzoPortale;
    }

    private sealed partial class Ambito
    {
        internal WebApplication app = null!;
        internal ModalitaServizio modalita;
        internal Func<HttpContext, string?> indirizzoPubblico = _ => null;

        private string? IndirizzoPubblico(HttpContext ctx) => indirizzoPubblico(ctx);
    }
}

public static partial class Servizio
{
    private sealed partial class RotteDeiProgetti
    {
        internal WebApplication app = null!;
        internal Gestori gestori = null!;

        private static IResult EliminaOggetto(Workbench w, string id, string oggetto) =>
            w.Sinottico.EliminaOggetto(oggetto)
                ? Results.NoContent()
                : Results.NotFound(new { errore = "L'oggetto '" + oggetto + "' non esiste." });

        private static IResult Scollega(Workbench w, string id, string oggetto, string porta) =>
            w.Sinottico.Scollega(oggetto, porta)
                ? Results.NoContent()
                : Results.NotFound(new { errore = "La porta '" + porta + "' non era collegata." });

        private static IResult DimenticaCartella(Workbench w, string id)
        {
            w.Cartelle.Dimentica(id);
            return Results.NoContent();
        }

        private static IResult FileDellArtefatto(Workbench w, string id, string artefattoId)
        {
            var progetto = w.Store.GetProject(id);
            if (progetto is null) return Results.NotFound();
            var artefatto = w.Store.Artifacts(id).FirstOrDefault(a => a.ArtifactId == artefattoId);
            if (artefatto is null)
                return Results.NotFound(new { errore = "Artefatto sconosciuto." });
            string percorso;
            try
            {
                percorso = progetto.Workspace.ResolveInside("artefatti", artefatto.RelativePath);
            }
            catch (PolicyViolationException errore)
            {
                return Results.NotFound(new { errore = errore.Message });
            }
            if (!File.Exists(percorso))
                return Results.NotFound(new { errore = "Il file dell'artefatto non c'e' piu' sul disco." });
            return ByteDelFile(percorso, artefatto.RelativePath);
        }

        private static IResult TogliS7(Workbench w, string id)
        {
            if (w.Store.GetProject(id) is null) return Results.NotFound();
            w.RimuoviS7(id);
            return Results.NoContent();
        }

        private static IResult RevocaPermesso(Workbench w, string id, string grantId, string? motivo)
        {
            w.Grants.Revoke(grantId, motivo ?? "revocato dall'utente");
            return Results.NoContent();
        }
    }
}

public static partial class Servizio
{
    /// <summary>
    /// Il titolare emette una licenza dal portale: la stessa registrazione di «--licenze emetti».
    /// Il conto intestatario, se indicato, deve esistere; il file firmato nasce poi con l'attivazione.
    /// </summary>
    private static Task<IResult> CreaLicenzaAsync(Workbench w, HttpContext ctx, LicenzaRequest r, CancellationToken ct)
    {
        if (!ETitolare(w, ctx)) return Task.FromResult(SoloIlTitolare("Le licenze"));
        if (r.ContoId is { Length: > 0 } contoId && w.Commercio.Conti.PerId(contoId) is null)
            return Task.FromResult(Results.BadRequest(new { errore = "Il conto «" + contoId + "» non esiste." }));
        var chi = Titolare(w, ctx)?.Item1 ?? "titolare";
        try
        {
            var licenza = w.Commercio.Licenze.Registra(new Licenza(
                string.IsNullOrWhiteSpace(r.LicenzaId) ? Guid.NewGuid().ToString("n") : r.LicenzaId.Trim(),
                r.Prodotto ?? "", (r.Intestatario ?? "").Trim(), w.Clock.Now, r.ScadeIl, r.TolleranzaGiorni ?? 14,
                w.Clock.Now, "titolare " + chi + " dal portale", null, "", r.Moduli ?? [], r.ContoId ?? "",
                r.Postazioni ?? 1, false, 0, r.Edizione ?? "",
                LimitePlc: r.Edizione == "touch" ? 1 : 0,
                LimiteTag: r.Edizione == "touch" ? 1000 : 0));
            return Task.FromResult(ComeJson(DescriviLicenza(w, licenza)));
        }
        catch (ArgumentException e)
        {
            return Task.FromResult(Results.BadRequest(new { errore = e.Message }));
        }
    }
}

public static partial class Servizio
{
    private sealed partial class Gestori
    {
        /// <summary>Quello che la lettura della cartella della commessa ha importato, trovato e saltato.</summary>
        private static object VistaCartella(CartelleCommessa.Esito e) => new
        {
            percorso = e.Cartella.Percorso,
            importati = e.Importati.Count,
            giaPresenti = e.GiaPresenti.Count,
            saltati = e.Saltati,
            avviso = e.Importati.Count == 0 && e.GiaPresenti.Count == 0
                ? "Nessun documento importato: in questa cartella non c'e' niente in un formato che sappia leggere."
                : null,
        };
    }
}

public static partial class Servizio
{
    /// <summary>Un turno registrato della sessione dell'agente, per l'interfaccia.</summary>
    internal static object DescriviTurno(TurnoRegistrato t) => new
    {
        turnoId = t.TurnoId,
        attivitaId = t.AttivitaId,
        sessione = t.Sessione,
        avviatoIl = t.AvviatoIl,
        esito = t.Esito?.ToString(),
        conclusoIl = t.ConclusoIl,
        dettaglio = t.Dettaglio,
    };
}
