using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

/// <summary>
/// Il Zalvoro messo online.
///
/// Stesso sito, stesso motore di LOCALE: l'unica differenza e' dove gira il modello.
/// </summary>
public static partial class Servizio
{
#if CREA_ALTRA_VERSIONE // il costruttore di un'altra versione: l'ospite e' Servizio.Costruisci
    public static WebApplication Crea(OpzioniServizio? opzioni = null)
    {
        opzioni ??= new OpzioniServizio();
        var dataRoot    = Cartella("DATA_ROOT", "data");
        var indirizzoConfigurato = VuotoANull(Environment.GetEnvironmentVariable("ZALVORO_PUBLIC_ADDRESS"));
        var indirizzoPortale = VuotoANull(Environment.GetEnvironmentVariable("ZALVORO_PORTALE"));
        var modelloDalPortale = Environment.GetEnvironmentVariable("ZALVORO_MODELLO") == "portale";
        var providerName = Environment.GetEnvironmentVariable("PROVIDER")
            ?? (Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") is not null
                ? "anthropic"
                : Environment.GetEnvironmentVariable("OPENAI_API_KEY") is not null ? "openai" : "gemini");

        var builder = WebApplication.CreateBuilder();
        builder.Services.AddHttpClient();
        builder.Services.AddHttpClient("portale", c => c.Timeout = TimeSpan.FromMinutes(3));
        builder.Services.AddHttpClient("zalvoro-ai-locale-download", c => c.Timeout = TimeSpan.FromHours(3))
            .ConfigurePrimaryHttpMessageHandler(() =>
                opzioni.TrasportoAi?.Invoke()
                ?? new HttpClientHandler { AllowAutoRedirect = false });
        builder.Services.AddSingleton(sp => new AiLocaleInstallazione(
            dataRoot,
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("zalvoro-ai-locale-download"),
            null, null, null, null, null));

        Func<HttpContext, string> indirizzoPubblico = ctx => IndirizzoPubblico(ctx, indirizzoConfigurato);

        var ciConosciamoNoi = new SessionePortale();
        builder.Services.AddSingleton(ciConosciamoNoi);
        builder.Services.AddSingleton(new PonteAssistenza(ciConosciamoNoi));
        builder.Services.AddHostedService(sp => sp.GetRequiredService<PostaRecupero>());

        var minutiRiconciliazione = 15;
        var minutiVies = 15;
        var minutiAvvisi = 60;
        var minutiServizio = 30;
        var oreConservazione = 24;
        var accessoDaConfigurazione = opzioni.ModalitaEnv is null
            || (opzioni.Accesso is not null && opzioni.ModelloInterfacciaAiEnv is not null);
        var modoSalvato = opzioni.ModalitaEnv is null
            ? ModoSalvatoServizio.Legge(dataRoot)
            : (ModalitaServizio?)null;
        var modalita = modoSalvato ?? (opzioni.ModalitaEnv ?? ModalitaServizio.Locale);
        if (modalita == ModalitaServizio.Portale)
        {
            var classifica = AccessoPortale.LeggiClassificaCrediti(dataRoot);
            minutiRiconciliazione = classifica?.MinutiRiconciliazione ?? 15;
            minutiVies = classifica?.MinutiVies ?? 15;
            minutiAvvisi = classifica?.MinutiAvvisiAnnuali ?? 60;
            minutiServizio = classifica?.MinutiAvvisiServizio ?? 30;
            oreConservazione = classifica?.OreConservazione ?? 24;
        }

        var projectsRoot = builder.Configuration["PROJECTS_ROOT"]
            ?? Environment.GetEnvironmentVariable("PROJECTS_ROOT")
            ?? Path.Combine(dataRoot, "projects");
        var model = builder.Configuration["MODEL"]
            ?? Environment.GetEnvironmentVariable("MODEL")
            ?? (providerName == "openai" ? "gpt-5"
                : providerName == "anthropic" ? "claude-sonnet-4-5"
                : "gemini-2.5-pro");

        var collegata = indirizzoPortale is not null;
        if (collegata)
        {
            builder.Services.AddSingleton(sp => new ClientePortale(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient("portale"),
                indirizzoPortale));
        }

        builder.Services.AddSingleton(sp =>
        {
            var fabbrica = sp.GetRequiredService<IHttpClientFactory>();
            Zalvoro.V2.Core.IModelProvider modello;
            if (modelloDalPortale)
            {
                modello = new Zalvoro.V2.Engine.Providers.FornitorePortale(
                    fabbrica.CreateClient("portale"),
                    indirizzoPortale,
                    () => sp.GetRequiredService<SessionePortale>().GettonePortale);
            }
            else
            {
                modello = Fornitori.Crea(providerName,
                    opzioni.ChiaveApi
                    ?? builder.Configuration["Zalvoro:ApiKey"]
                    ?? Fornitori.ChiaveDaAmbiente(providerName), fabbrica.CreateClient,
                    builder.Configuration["Zalvoro:ModelloLocale"]);
            }
            var w =  new Workbench(new WorkbenchOptions(
                DataRoot: dataRoot,
                ProjectsRoot: projectsRoot,
                Model: modelloDalPortale ? "modello-del-portale" : model,
                ProviderName: modelloDalPortale ? "portale" : providerName,
                Channel: "locale",
                DomainMetric: "locale",
                ChiaveStripe: opzioni.ChiaveStripe
                    ?? builder.Configuration["Zalvoro:Stripe:Chiave"] ?? Environment.GetEnvironmentVariable("STRIPE_API_KEY"),
                SegretoWebhookStripe: opzioni.SegretoWebhookStripe
                    ?? builder.Configuration["Zalvoro:Stripe:SegretoWebhook"] ?? Environment.GetEnvironmentVariable("STRIPE_WEBHOOK_SECRET"),
                UrlPortale: collegata ? indirizzoPortale : null,
                StripeLiveMode: StripeApi.ModalitaLive(builder.Configuration["Zalvoro:Stripe:Modalita"])),
                modello, null, null);
            w.Pagamenti.ContiDiProva = new HashSet<string>(
                (builder.Configuration["Zalvoro:Stripe:ContiDiProva"] ?? "")
                    .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.OrdinalIgnoreCase);
            w.Pagamenti.MinutiRiconciliazione = modalita == ModalitaServizio.Portale ? minutiRiconciliazione : 0;
            w.Commercio.AiGestitaDisponibile = modalita == ModalitaServizio.Portale
                && sp.GetRequiredService<CatalogoAiGestita>().Attiva;
            if (modalita == ModalitaServizio.Portale)
                w.Commercio.SaldoAi.AnnullaPrenotazioniNonInviateAlRiavvio();
            return w;
        });
        builder.Services.AddSingleton(sp => new ComposizioneAgente(
            sp.GetRequiredService<Workbench>(),
            () =>
            {
                var indirizzo = sp.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
                return indirizzo?.Addresses.FirstOrDefault() ?? "";
            },
            () => sp.GetRequiredService<SessionePortale>().GettonePortale,
            () => sp.GetRequiredService<SessionePortale>().Email,
            modalita == ModalitaServizio.Locale
                ? async (config, ct) =>
                {
                    await AiLocaleInstallazioneApi.AssicuraProfiloAsync(sp.GetRequiredService<AiLocaleInstallazione>(), config, ct);
                    await sp.GetRequiredService<ModelloLocale>().VerificaAsync(config, ct);
                }
                : null,
            modalita == ModalitaServizio.Locale
                ? config => sp.GetRequiredService<ModelloLocale>().Collega(config)
                : null));

        if (modalita == ModalitaServizio.Portale)
        {
            builder.Services.AddHostedService(sp => new RiconciliazioneStripe(
                sp.GetRequiredService<Workbench>(),
                sp.GetRequiredService<ILogger<RiconciliazioneStripe>>(),
                TimeSpan.FromMinutes(minutiRiconciliazione)));
            builder.Services.AddHostedService(sp => new RiverificaPartiteIva(
                sp.GetRequiredService<Workbench>(),
                sp.GetRequiredService<Zalvoro.V2.Commerce.IVerificaVies>(),
                sp.GetRequiredService<ILogger<RiverificaPartiteIva>>(),
                TimeSpan.FromMinutes(minutiVies)));
            builder.Services.AddHostedService(sp => new AvvisiDiRinnovoAnnuale(
                sp.GetRequiredService<Workbench>(),
                sp.GetRequiredService<Zalvoro.V2.Commerce.IInvioEmail>(),
                indirizzoConfigurato,
                sp.GetRequiredService<ILogger<AvvisiDiRinnovoAnnuale>>(),
                TimeSpan.FromMinutes(minutiAvvisi)));
            builder.Services.AddHostedService(sp => new AvvisiDiServizioDelPortale(
                sp.GetRequiredService<Workbench>(),
                sp.GetRequiredService<Zalvoro.V2.Commerce.IInvioEmail>(),
                indirizzoConfigurato,
                sp.GetRequiredService<ILogger<AvvisiDiServizioDelPortale>>(),
                TimeSpan.FromMinutes(minutiServizio)));
            builder.Services.AddHostedService(sp => new ConservazioneDelPortale(
                sp.GetRequiredService<Workbench>(),
                sp.GetService<PonteAssistenza>(),
                sp.GetRequiredService<ILogger<ConservazioneDelPortale>>(),
                TimeSpan.FromHours(oreConservazione)));
        }
        var json = JsonOpts.Default;

        IResult ComeJson(object o) => Results.Text(JsonSerializer.Serialize(o, json), "application/json");

        IResult RispostaCartella(EsitoCartella e) => ComeJson(new
        {
            percorso = e.Percorso,
            importati = e.Importati,
            giaPresenti = e.GiaPresenti,
            sostituiti = e.Sostituiti,
            saltati = e.Saltati,
            troppoGrandi = e.TroppoGrandi,
            estensioni = e.Estensioni,
            errori = e.Errori,
            troncato = e.Troncato,
            avviso = e.Troncato
                ? "Mi sono fermato a 500 file: la cartella ne contiene di piu'. Restringi la cartella."
                : e.Importati == 0 && e.GiaPresenti == 0
                    ? "Nessun documento importato: in questa cartella non c'e' niente in un formato che sappia leggere."
                    : e.Sostituiti > 0
                        ? $"{e.Sostituiti} documenti hanno sostituito una revisione precedente: la vecchia resta consultabile ma esce dal contesto dell'agente."
                        : null,
        });

        // Chi e' entrato: dal conto locale oppure dalla sessione del portale.
        (string Email, string Ruolo)? ChiEntrato(Workbench w, HttpContext ctx)
        {
            var gettone = ctx.Request.Cookies["zalvoro_sessione"];
            if (!collegata)
            {
                var conto = w.Commercio.Conti.DaGettone(gettone);
                if (conto is null) return null;
                return (conto.Email, conto.Ruolo);
            }
            var sessione = ctx.RequestServices.GetRequiredService<SessionePortale>();
            if (!sessione.Riconosce(gettone) || sessione.Email is not { } email)
                return null;
            return (email, sessione.Ruolo ?? "utente");
        }

        // Il titolare, oppure chiunque finche' in locale non esiste ancora nessun conto.
        bool ETitolare(Workbench w, HttpContext ctx)
            => ChiEntrato(w, ctx)?.Ruolo == "titolare" || (!collegata && w.Commercio.Conti.Quanti() == 0);

        var app = builder.Build();
        // Un'intestazione impedisce ad altre pagine di mettere il Zalvoro dentro un
        // fotogramma, e `nosniff` impedisce al browser di indovinare il tipo di un file.
        app.Use(async (ctx, prossimo) =>
        {
            ctx.Response.Headers["Content-Security-Policy"] = "frame-ancestors 'self'";
            ctx.Response.Headers["X-Frame-Options"] = "SAMEORIGIN";
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
            await prossimo();
        });
        // Una pagina di un'altra origine puo' mandare richieste all'indirizzo del Zalvoro:
        // quelle che cambiano qualcosa sotto `/api/` girano solo se vengono da qui.
        app.Use(async (ctx, prossimo) =>
        {
            var richiesta = ctx.Request;
            if (Zalvoro.V2.Core.Serratura.CambiaQualcosa(richiesta.Method)
                && Percorso(ctx).StartsWith("/api/", StringComparison.Ordinal)
                && Zalvoro.V2.Core.Serratura.DaUnAltraOrigine(
                    SchemaVero(richiesta) + "://" + richiesta.Host.Value,
                    richiesta.Headers.Origin.ToString(),
                    richiesta.Headers["Sec-Fetch-Site"].ToString()))
            {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                await ctx.Response.WriteAsJsonAsync(new { errore = "Questa richiesta non arriva dalla pagina di Zalvoro e non viene eseguita." });
                return;
            }
            await prossimo();
        });

        app.Use(async (ctx, prossimo) =>
        {
            var percorso = Percorso(ctx);
            if (ctx.Request.Method == HttpMethods.Post)
            {
                var regola = percorso switch
                {
                    _ when percorso.StartsWith("/api/registrazione", StringComparison.Ordinal) => (limite: 5, finestra: TimeSpan.FromHours(1)),
                    _ when percorso.StartsWith("/api/verifica/rinvia", StringComparison.Ordinal) => (limite: 3, finestra: TimeSpan.FromHours(1)),
                    _ when percorso.StartsWith("/api/accesso", StringComparison.Ordinal) => (limite: AccessiOgniDieciMinuti, finestra: TimeSpan.FromMinutes(10)),
                    _ => default,
                };
                if (regola != default)
                {
                    var limiti = ctx.RequestServices.GetRequiredService<LimiteRichieste>().Chiedi(
                        percorso + "|" + LimiteRichieste.Chiamante(ctx),
                        regola.limite, regola.finestra);
                    if (!limiti.Consentito)
                    {
                        var secondi = Math.Max(1, (int)Math.Ceiling(limiti.Attesa.TotalSeconds));
                        ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                        ctx.Response.Headers.RetryAfter = secondi.ToString();
                        await ctx.Response.WriteAsJsonAsync(new
                        {
                            errore = $"Troppi tentativi da questo indirizzo. Riprova fra {Math.Max(1, secondi / OreDellaProvaPerOra)} minuti.",
                            attesaSecondi = secondi,
                        });
                        return;
                    }
                }
            }
            await prossimo();
        });

        // Il rifiuto di Gates non e' un'eccezione generica ne' un 400 anonimo: porta
        // con se' il payload che il portale sa tradurre.
        app.Use(async (ctx, prossimo) =>
        {
            try { await prossimo(); }
            catch (LavoroNonConsentito rifiuto) when (!ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = rifiuto.Rifiuto.Stato;
                await ctx.Response.WriteAsJsonAsync(new { errore = rifiuto.Message, payload = PayloadDelRifiuto(rifiuto.Rifiuto) });
            }
            catch (ConoscenzaException errore) when (!ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                await ctx.Response.WriteAsJsonAsync(new { errore = errore.Message });
            }
            catch (ConfermaRichiesta errore) when (!ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = StatusCodes.Status409Conflict;
                await ctx.Response.WriteAsJsonAsync(new { errore = errore.Message, idDomanda = errore.Message });
            }
        });

        // -- Chi e' entrato ---------------------------------------------------

        // Il link di verifica dell'e-mail: alla prima verifica arrivano i crediti di benvenuto.
        app.MapGet("/verifica/{gettone}", (Workbench w, string gettone) =>
        {
            var esito = w.Commercio.Verifiche.Usa(gettone);
            if (!esito.Riuscita)
                return Results.Redirect("/?verifica=nonriuscita&motivo=" + Uri.EscapeDataString(esito.Errore ?? ""));
            if (esito.GiaFatta)
                return Results.Redirect("/?verifica=gia");
            var omaggio = w.Commercio.Impostazioni.CreditiAttivi ? w.Commercio.Impostazioni.CreditiOmaggio : 0;
            if (omaggio > 0 && w.Commercio.Crediti.PerChiave("omaggio:" + esito.ContoId) is null)
                w.Commercio.Crediti.Accredita(esito.ContoId, omaggio, TipoMovimento.Omaggio,
                    "crediti di benvenuto, per provare", "omaggio:" + esito.ContoId, null, null);
            return Results.Redirect($"/?verifica=ok&crediti={omaggio}");
        });

        // -- Provider e modelli ---------------------------------------------

        app.MapPost("/api/ai-locale/connessione/annulla", async (
            ComposizioneAgente composizione,
            AnnullaLoginRequest richiesta,
            CancellationToken ct) =>
        {
            var agente = composizione.Agente;
            if (agente is null)
                return Results.Conflict(new { errore = composizione.Motivo });
            await agente.Backend.AnnullaCollegamentoAsync(richiesta.IdLogin ?? "", ct);
            return Results.NoContent();
        });
        app.MapDelete("/api/ai-locale/connessione", async (
            ComposizioneAgente composizione,
            CancellationToken ct) =>
        {
            var agente = composizione.Agente;
            if (agente is null)
                return Results.Conflict(new { errore = composizione.Motivo });
            await agente.Backend.ScollegaAsync(ct);
            return Results.NoContent();
        });
        // Allegati di chat: per l'anteprima e il download si dimostra l'id della
        // conversazione, poi il nome. Nessun percorso si apre da solo.
        app.MapGet("/api/chat/{id}/allegati/{*nome}", (Workbench w, string id, string? nome) =>
        {
            var conversazione = w.Store.GetConversation(id);
            if (conversazione is null) return Results.NotFound();
            var progetto = w.Store.GetProject(conversazione.ProjectId);
            if (progetto is null) return Results.NotFound();
            try
            {
                var allegato = w.Allegati.Risolvi(progetto, id, nome ?? "");
                return ByteDelFile(allegato.Percorso, allegato.Nome);
            }
            catch (Exception errore) when (errore is PolicyViolationException or InvalidOperationException)
            {
                return Results.NotFound(new { errore = errore.Message });
            }
        });

#else
    /// <summary>Il turno dell'agente: interromperlo, rispondere alle domande del motore, decidere, seguirne gli eventi.</summary>
    private static void MappaTurnoDellAgente(WebApplication app)
    {
#endif
        app.MapPost("/api/processi/{id}/interrompi",
            async (
                ComposizioneAgente composizione,
                string id,
                CancellationToken ct
            ) =>
            {
                var agente = composizione.Agente;
                if (agente is null)
                    return Results.Conflict(new { errore = composizione.Motivo });
                await agente.InterrompiAsync(id, ct);
                return Results.NoContent();
            });

        app.MapPost("/api/processi/{id}/domande/{idDomanda}/risposte", async (
            ComposizioneAgente composizione,
            string id,
            string idDomanda,
            RisposteDomandaRequest richiesta,
            CancellationToken ct) =>
        {
            var agente = composizione.Agente;
            if (agente is null)
                return Results.Conflict(new { errore = composizione.Motivo });
            if (richiesta.Risposte is null || richiesta.Risposte.Count == 0)
                return Results.BadRequest(new { errore = "Nessuna risposta: una domanda senza risposta lascia il turno fermo." });
            try
            {
                await agente.RispondiADomandaAsync(id, idDomanda,
                    richiesta.Risposte.ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Value), ct);
            }
            catch (DomandaDiUnAltraCommessaException errore)
            {
                return Results.BadRequest(new { errore = errore.Message });
            }
            return Results.NoContent();
        });

        app.MapPost("/api/processi/{id}/domande/{idDomanda}/decisione", async (
            ComposizioneAgente composizione,
            string id,
            string idDomanda,
            DecisioneRequest richiesta,
            CancellationToken ct) =>
        {
            var agente = composizione.Agente;
            if (agente is null)
                return Results.Conflict(new { errore = composizione.Motivo });
            if (!Enum.TryParse<DecisioneUmana>(richiesta.Decisione, true, out var decisione))
                return Results.BadRequest(new { errore = "Decisione non riconosciuta: " + richiesta.Decisione });
            try
            {
                await agente.RispondiAsync(id, idDomanda, decisione, richiesta.Motivo ?? "", ct);
            }
            catch (DomandaDiUnAltraCommessaException errore)
            {
                return Results.BadRequest(new { errore = errore.Message });
            }
            return Results.NoContent();
        });

        app.MapGet("/api/processi/{id}/stream", async (
            ComposizioneAgente composizione,
            HttpContext ctx,
            IHostApplicationLifetime vita,
            string id,
            CancellationToken richiesta) =>
        {
            using var fine = CancellationTokenSource.CreateLinkedTokenSource(richiesta, vita.ApplicationStopping);
            var ct = fine.Token;
            var agente = composizione.Agente;
            if (agente is null)
            {
                ctx.Response.StatusCode = StatusCodes.Status409Conflict;
                await ctx.Response.WriteAsJsonAsync(new { errore = composizione.Motivo }, ct);
                return;
            }

            ctx.Response.Headers.CacheControl = "no-store";
            ctx.Response.Headers.ContentType = "text/event-stream";
            var coda = Channel.CreateUnbounded<object>();
            void quandoArriva(string processo, EventoAgente evento)
            {
                if (processo == id) coda.Writer.TryWrite(evento);
            }
            // Quando arriva un evento di qualunque processo si sveglia la coda
            // di tutti gli spettatori aperti: ognuno poi tiene solo il proprio.
            void quandoCambia(string processo)
            {
                if (processo == id) coda.Writer.TryWrite(new { tipo = "CodaCambiata" });
            }

            agente.Evento += quandoArriva;
            agente.CodaCambiata += quandoCambia;

            try
            {
                // Un primo evento subito: il client capisce che il flusso si e' aperto.
                await ctx.Response.WriteAsync("data: {\"tipo\":\"FlussoAperto\"}\n\n", ct);
                await ctx.Response.Body.FlushAsync(ct);

                await foreach (var evento in coda.Reader.ReadAllAsync(ct))
                {
                    var testo = JsonSerializer.Serialize(evento, JsonOpts.Default);
                    await ctx.Response.WriteAsync("data: " + testo + "\n\n", ct);
                    await ctx.Response.Body.FlushAsync(ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Lo spettatore se n'e' andato o il server si ferma: si ritira senza fare rumore.
            }
            finally
            {
                agente.Evento -= quandoArriva;
                agente.CodaCambiata -= quandoCambia;
            }
        });
#if CREA_ALTRA_VERSIONE

        app.MapDelete("/api/progetti/{id}/sinottico/oggetti/{oggetto}", (Workbench w, string id, string oggetto) =>
            w.Sinottico.EliminaOggetto(oggetto)
                ? Results.NoContent()
                : Results.NotFound(new { errore = "L'oggetto '" + oggetto + "' non esiste." }));

        app.MapDelete("/api/progetti/{id}/sinottico/oggetti/{oggetto}/porte/{porta}", (Workbench w, string id, string oggetto, string porta) =>
            w.Sinottico.Scollega(oggetto, porta)
                ? Results.NoContent()
                : Results.NotFound(new { errore = "La porta '" + porta + "' non era collegata." }));

        app.MapDelete("/api/cartelle/{id}", (Workbench w, string id) =>
        {
            w.Cartelle.Dimentica(id);
            return Results.NoContent();
        });

        app.MapGet("/api/progetti/{id}/artefatti/{artefattoId}", (Workbench w, string id, string artefattoId) =>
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
        });

        app.MapDelete("/api/progetti/{id}/s7", (Workbench w, string id) =>
        {
            if (w.Store.GetProject(id) is null) return Results.NotFound();
            w.RimuoviS7(id);
            return Results.NoContent();
        });

        app.MapDelete("/api/progetti/{id}/permessi/{grantId}", (Workbench w, string id, string grantId, string? motivo) =>
        {
            w.Grants.Revoke(grantId, motivo ?? "revocato dall'utente");
            return Results.NoContent();
        });

        return app;
#endif
    }
}
