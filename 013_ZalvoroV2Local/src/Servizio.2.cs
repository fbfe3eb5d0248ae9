using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Zalvoro.V2.Core;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Commerce.Verifiche;
using Zalvoro.V2.Local;

namespace Zalvoro.V2.Local;


public static partial class Servizio
{
    public static WebApplication Costruisci(OpzioniServizio opzioni)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = opzioni.Argomenti ?? System.Array.Empty<string>(),
            ContentRootPath = RadiceDelContenuto()
        });
        builder.Services.AddHttpClient();
        builder.Services.AddHttpClient("zalvoro-ai", c => c.Timeout = System.TimeSpan.FromMinutes(10))
            .ConfigurePrimaryHttpMessageHandler(CatalogoAiGestita.CreaTrasporto);
        builder.Services.AddSingleton<CatalogoAiGestita>();
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));
        var systemData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string dataRoot = opzioni.DataRoot ?? builder.Configuration["Zalvoro:DataRoot"]
                          ?? Path.Combine(systemData, "ZalvoroV2");
        string projectsRoot = builder.Configuration["Zalvoro:ProjectsRoot"]
                              ?? Path.Combine(dataRoot, "progetti");

        // Provider: scripted by default; the others are opt-in.
        string providerName = opzioni.Provider
                              ?? builder.Configuration["Zalvoro:Provider"]
                              ?? "scripted";
        bool accessoDaConfigurazione = string.Equals(
            builder.Configuration["Zalvoro:RichiediAccesso"], "true", StringComparison.OrdinalIgnoreCase)
            || builder.Configuration["Zalvoro:RichiediAccesso"] == "1";
        var model = opzioni.Modello
                    ?? builder.Configuration["Zalvoro:Model"]
                    ?? "non-configurato";
        var modalita = opzioni.Modalita;
        if (modalita == ModalitaServizio.Portale)
        {
            // In portale, le risposte libere del concierge vanno pre-calcolate
            // all'avvio (vedi ConservazioneRisposteAi).
            builder.Services.AddHostedService<ConservazioneRisposteAi>();
        }

        if (modalita == ModalitaServizio.Locale
            && Enum.TryParse<ModalitaServizio>(builder.Configuration["Zalvoro:Modalita"], ignoreCase: true, out var modale))
            modalita = modale;

        if (modalita == ModalitaServizio.Locale)
        {
            string timeoutConfiguratoLocale = builder.Configuration["Zalvoro:Locale:TimeoutSecondi"];
            int timeoutLocaleSecondi = timeoutConfiguratoLocale is null
                ? 120
                : int.TryParse(timeoutConfiguratoLocale, out int valoreTimeout) && valoreTimeout > 0 && valoreTimeout <= 3600
                    ? valoreTimeout
                    : throw new InvalidOperationException("Timeout locale non valido: usare da 1 a 3600 secondi.");
            string contestoConfiguratoLocale = builder.Configuration["Zalvoro:Locale:ContestoToken"];
            int? contestoLocale = contestoConfiguratoLocale is null
                ? null
                : int.TryParse(contestoConfiguratoLocale, out var valoreContesto) && valoreContesto > 0
                    ? valoreContesto
                    : throw new InvalidOperationException(
                        "Contesto locale non valido: dichiarare la capacità verificata del runtime.");
            builder.Services.AddHttpClient("zalvoro-modello-locale",
                    c => c.Timeout = System.Threading.Timeout.InfiniteTimeSpan)
                .ConfigurePrimaryHttpMessageHandler(ModelloLocale.CreaTrasporto);
            builder.Services.AddHttpClient("zalvoro-ai-locale-download",
                    c => c.Timeout = System.Threading.Timeout.InfiniteTimeSpan)
                .ConfigurePrimaryHttpMessageHandler(AiLocaleInstallazione.CreaTrasportoDownload);
            builder.Services.AddSingleton(serviceProvider =>
                new AiLocaleInstallazione(
                    serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient(
                        "zalvoro-ai-locale-download")));
            builder.Services.AddSingleton(sp =>
                new ModelloLocale(sp.GetRequiredService<IHttpClientFactory>()
                        .CreateClient("zalvoro-modello-locale"),
                    () => sp.GetRequiredService<IServer>().Features
                        .Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? "",
                    System.TimeSpan.FromSeconds(timeoutLocaleSecondi),
                    contestoLocale,
                    configurazione => sp.GetRequiredService<AiLocaleInstallazione>()
                        .GettonePer(configurazione)));
        }

        // Periodic reconciliation (portal): how often, in minutes, to look where
        // a purchase remained pending and complete or exclude it (0 = never).
        double minutiRiconciliazione = int.TryParse(
            builder.Configuration["Zalvoro:Stripe:RiconciliaOgniMinuti"], out var rc)
            ? rc : AccessiOgniDieciMinuti;
        var indirizzoConfigurato = builder.Configuration["Zalvoro:Portale:IndirizzoPubblico"];
        // Portal address: when set, the local instance is linked to it.
        string? indirizzoPortale = (opzioni.Portale
                            ?? builder.Configuration["Zalvoro:Portale"])?.Trim();
        bool collegata = modalita == ModalitaServizio.Locale
                    && !string.IsNullOrWhiteSpace(indirizzoPortale);
        // Linked to a portal, the model can be provided through the portal session.
        bool modelloDalPortale = collegata && (
            string.Equals(builder.Configuration["Zalvoro:ModelloDalPortale"], "true",
                StringComparison.OrdinalIgnoreCase)
            || builder.Configuration["Zalvoro:ModelloDalPortale"] == "1");
        // How often the role is re-verified with the portal; 0 disables.
        var riverificaRuolo = int.TryParse(
            builder.Configuration["Zalvoro:RiverificaRuoloSecondi"], out var rv)
            ? System.TimeSpan.FromSeconds(System.Math.Max(0, rv))
            : SessionePortale.PredefinitoRiverifica;
        var sessione = new SessionePortale
        {
            OgniQuantoRiverificare = riverificaRuolo,
            Archivio = collegata
                       ? System.IO.Path.Combine(dataRoot, "sessione-portale.bin")
                       : ""
        };
        sessione.Ripristina();
        builder.Services.AddSingleton(sessione);
        // Limite sui tentativi di accesso e di registrazione.
        builder.Services.AddSingleton(new LimiteRichieste(() => DateTimeOffset.UtcNow));
        if (modalita == ModalitaServizio.Portale)
        {
            builder.Services.AddSingleton(new PonteAssistenza(
                opzioni.Assistenza ?? new OpzioniAssistenza(),
                () => DateTimeOffset.UtcNow,
                new RegistroAssistenza(Path.Combine(dataRoot, "assistenza", "registro.jsonl"))));
        }

        // Billing infrastructure: account email and VAT verification via VIES.
        // Configurable: variables Zalvoro:Posta:* (SMTP), Zalvoro:Vies:* (VIES).
        builder.Services.AddSingleton<IInvioEmail>(opzioni.Posta
            ?? CostruisciPosta(builder.Configuration));
        builder.Services.AddSingleton(opzioni.Vies
            ?? new ViesRest(
                new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) },
                builder.Configuration["Zalvoro:Vies:Indirizzo"],
                int.TryParse(builder.Configuration["Zalvoro:Vies:SecondiMassimi"], out var viesSecondi)
                    ? TimeSpan.FromSeconds(viesSecondi)
                    : null));
        if (collegata)
            builder.Services.AddSingleton(sp => new ClientePortale(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient(),
                indirizzoPortale!, sessione));
        builder.Services.AddSingleton(sp => new Workbench(
            dataRoot,
            projectsRoot,
            providerName,
            model,
            accessoDaConfigurazione,
            declaredLocal: null,
            modalita,
            collegata,
            clienteDelPortale: collegata ? sp.GetRequiredService<ClientePortale>() : null,
            modelloDalPortale: modelloDalPortale,
            riconciliazione: modalita == ModalitaServizio.Portale ? minutiRiconciliazione : 0,
            postaAlCliente: sp.GetRequiredService<IInvioEmail>(),
            vies: sp.GetRequiredService<IVerificaVies>(),
            commercioOpzioni: new OpzioniGestioneCommercio { Stripe = opzioni.Stripe },
            indirizzoPubblico: indirizzoConfigurato,
            launchMode: opzioni.Accesso));
        builder.Services.AddSingleton(sp => new ComposizioneAgente(
            sp.GetRequiredService<Workbench>(),
            builder.Configuration));
        builder.Services.AddSingleton(sp => new QuadroDiritti(
            sp.GetRequiredService<Workbench>().Commercio,
            sp.GetRequiredService<ComposizioneAgente>(),
            sp.GetRequiredService<Workbench>().Clock,
            sp.GetRequiredService<Workbench>().Licenza));
        if (modalita == ModalitaServizio.Portale && minutiRiconciliazione > 0)
            builder.Services.AddHostedService(sp => new RiconciliazioneStripe(
                sp.GetRequiredService<Workbench>(),
                System.TimeSpan.FromMinutes(minutiRiconciliazione)));
        // VAT re-verification: every so many minutes (default 5) repeats the
        // checks of the accounts that needed it. 0 disables it.
        double minutiVies = int.TryParse(
            builder.Configuration["Zalvoro:Vies:RiprovaOgniMinuti"], out var rv2) ? rv2 : 5;
        if (modalita == ModalitaServizio.Portale && minutiVies > 0)
            builder.Services.AddHostedService(sp => new RiverificaPartiteIva(
                sp.GetRequiredService<Workbench>(),
                System.TimeSpan.FromMinutes(minutiVies)));
        // Annual renewal notices: every so many minutes. 0 disables it.
        double minutiAvvisi = int.TryParse(
            builder.Configuration["Zalvoro:AvvisiRinnovo:OgniMinuti"], out var ar)
            ? ar : OreDellaProvaPerOra;
        if (modalita == ModalitaServizio.Portale && minutiAvvisi > 0)
            builder.Services.AddHostedService(sp => new AvvisiDiRinnovoAnnuale(
                sp.GetRequiredService<Workbench>(),
                System.TimeSpan.FromMinutes(minutiAvvisi)));
        // Deadline notices (digest): every so many minutes. 0 disables it.
        double minutiServizio = int.TryParse(
            builder.Configuration["Zalvoro:Avvisi:OgniMinuti"], out var avScad)
            ? avScad : LegamiDellaProvaPerOra;
        if (modalita == ModalitaServizio.Portale && minutiServizio > 0)
            builder.Services.AddHostedService(sp => new AvvisiDiServizioDelPortale(
                sp.GetRequiredService<Workbench>(),
                System.TimeSpan.FromMinutes(minutiServizio)));
        // Retention of the portal's own records (tickets, audits, invoice
        // dispatches, reservations). In hours; default 24, 0 disables the job.
        int oreConservazione = int.TryParse(
            builder.Configuration["Zalvoro:Conservazione:OgniOre"], out var cn)
            ? cn : 24;
        if (modalita == ModalitaServizio.Portale && oreConservazione > 0)
            builder.Services.AddHostedService(sp => new ConservazioneDelPortale(
                sp.GetRequiredService<Workbench>(),
                System.TimeSpan.FromHours(oreConservazione)));
        if (!string.IsNullOrEmpty(opzioni.Indirizzo))
            builder.WebHost.UseUrls(opzioni.Indirizzo);
        if (modalita == ModalitaServizio.Portale)
        {
            builder.Services.AddSingleton<PostaRecupero>();
            builder.Services.AddHostedService(sp => sp.GetRequiredService<PostaRecupero>());
        }
        // The console never caches its assets: without this a
        // browser can keep a down-level app.js and hide new features.
        static void SenzaCache(StaticFileResponseContext ctx)
            => ctx.Context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
        var app = builder.Build();
        // Behind a reverse proxy that terminates TLS, only accept Forwarded
        // headers from loopback: a direct client cannot spoof them and keep
        // secure cookies (or origin checks) wrongly tied to plain HTTP.
        var forwarding = new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
        };
        forwarding.KnownProxies.Clear();
        forwarding.KnownIPNetworks.Clear();
        forwarding.KnownProxies.Add(IPAddress.Loopback);
        forwarding.KnownProxies.Add(IPAddress.IPv6Loopback);
        app.UseForwardedHeaders(forwarding);
        // In portal mode, serve the customer-facing console from wwwroot-portale.
        string consoleRoot = Path.Combine(app.Environment.ContentRootPath,
            "wwwroot-portale");
        bool serveConsoleSeparata = modalita == ModalitaServizio.Portale
                                    && Directory.Exists(consoleRoot);
        // Toutes les réponses : cadre limité à la même origine, pas de
        // détection de type, pas de referrer.
        app.Use(async (ctx, prossimo) =>
        {
            var réponse = ctx.Response.Headers;
            réponse["Content-Security-Policy"] = "frame-ancestors 'self'";
            réponse["X-Frame-Options"] = "SAMEORIGIN";
            réponse["X-Content-Type-Options"] = "nosniff";
            réponse["Referrer-Policy"] = "no-referrer";
            await prossimo();
        });
        if (serveConsoleSeparata)
        {
            var fileProvider = new PhysicalFileProvider(consoleRoot);
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider });
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = fileProvider,
                OnPrepareResponse = SenzaCache
            });
        }
        else
        {
            app.UseDefaultFiles();
        }
        // Also the embedded console (wwwroot) is servita senza cache, e questo
        // interessa anche il portale: il JavaScript di nuovo in versione non
        // può restare dietro al browser di chi ha già aperto l'account.
        app.UseStaticFiles(new StaticFileOptions { OnPrepareResponse = SenzaCache });
        var json = JsonOpts.Pretty;
        ConoscenzaApi.Mappa(app, modalita == ModalitaServizio.Portale, collegata,
            ContoCorrente);
        AiGestitaApi.Mappa(app, modalita == ModalitaServizio.Portale, collegata);
        // Configuração de IA do Locale em si (chave, modelo, URL).
        if (modalita == ModalitaServizio.Locale)
        {
            ConfigurazioneAiApi.MappaConfigurazioneAi(app);
            ModelloLocaleApi.MappaModelloLocale(app);
            AiLocaleInstallazioneApi.MappaInstallazioneAiLocale(app);
            LinguaInterfacciaApi.MappaLinguaInterfaccia(app);
        }

        // Same-origin guard at the API boundary: unsafe methods on /api/
        // coming from another origin are rejected.
        app.Use(async (ctx, next) =>
        {
            var request = ctx.Request;
            if (Serratura.CambiaQualcosa(request.Method)
                && Percorso(ctx).StartsWith("/api/", StringComparison.Ordinal)
                && Serratura.DaUnAltraOrigine(
                    $"{SchemaVero(request)}://{request.Host.Value}",
                    request.Headers.Origin.ToString(),
                    request.Headers["Sec-Fetch-Site"].ToString()))
            {
                ctx.Response.StatusCode = 403;
                await ctx.Response.WriteAsJsonAsync(
                    new { error = "Questa richiesta non arriva dalla pagina di Zalvoro e non viene eseguita." });
                return;
            }
            await next();
        });

        // Simple rate limiting (per caller) on registration, code resend and login.
        // Keyed by path and caller.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Method == HttpMethods.Post)
            {
                var p = Percorso(ctx);
                int bucket = p.StartsWith("/api/registrazione", StringComparison.Ordinal) ? 5
                             : p.StartsWith("/api/verifica/rinvia", StringComparison.Ordinal) ? 3
                             : p.StartsWith("/api/accesso", StringComparison.Ordinal) ? AccessiOgniDieciMinuti
                             : 0;
                if (bucket > 0)
                {
                    var finestra = bucket == AccessiOgniDieciMinuti ? System.TimeSpan.FromMinutes(10) : System.TimeSpan.FromHours(1);
                    var esito = ctx.RequestServices.GetRequiredService<LimiteRichieste>()
                        .Chiedi(p + "|" + LimiteRichieste.Chiamante(ctx), bucket, finestra);
                    if (!esito.Consentito)
                    {
                        int secondi = System.Math.Max(1, (int)System.Math.Ceiling(esito.Attesa.TotalSeconds));
                        ctx.Response.StatusCode = 429;
                        ctx.Response.Headers.RetryAfter = secondi.ToString();
                        await ctx.Response.WriteAsJsonAsync(new
                        {
                            error = $"Troppi tentativi da questo indirizzo. Riprova fra {System.Math.Max(1, secondi / OreDellaProvaPerOra)} minuti.",
                            retryAfterSeconds = secondi
                        });
                        return;
                    }
                }
            }
            await next();
        });

        app.Use(IdentificaConto);

        // Authorization failures (wrong/absent credentials, missing
        // permission) become a JSON 4xx response rather than an unhandled 500.
        app.Use(async (ctx, next) =>
        {
            try
            {
                await next();
            }
            catch (LavoroNonConsentito bloccato) when (!ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = bloccato.Rifiuto.Stato;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = bloccato.Message,
                    tentativiResidui = TentativiResiduiDopo(bloccato.Rifiuto)
                });
            }
            catch (ConoscenzaException compilazione) when (!ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsJsonAsync(new { error = compilazione.Message });
            }
            catch (ConfermaRichiesta conferma) when (!ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = 409;
                string rimedio = conferma.Message;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = conferma.Message,
                    leggi = rimedio
                });
            }
        });
        app.MapGet("/api/stato", async (Workbench w, HttpContext ctx, CancellationToken c) =>
        {
            var conto = ctx.Items[ElementoConto] as Zalvoro.V2.Commerce.Conto;
            if (conto is null) return Results.Json(w.Stato(), json);
            return Results.Json(w.Stato(conto, await RispostaAgenteAsync(w, false, c)), json);
        });
        app.MapPost("/api/registrazione", async (Workbench w, HttpContext ctx, IscrizioneRequest request, CancellationToken c) =>
        {
            if (request.Password != request.PasswordRipetuta)
                return Results.BadRequest(new { error = "Le due password non coincidono." });
            var d = request.Dati;
            var conto = ctx.Items[ElementoConto] as Zalvoro.V2.Commerce.Conto;
            if (conto is null && w.Commercio.Impostazioni.AccessoObbligatorio
                && string.IsNullOrWhiteSpace(request.Modalita))
                return Results.BadRequest(new { error =
                    "Per creare il conto scegliere «Crea il conto»; per lasciarlo aperto (ospite) «Più tardi»." });
            var nuovo = conto ?? w.Commercio.Registra(
                request.Email, request.Nome, request.Password, d?.Tipo ?? "",
                d?.Partitaiva ?? "", d?.Nome ?? "", d?.Municipio ?? "", d?.Codicefiscale ?? "");
            var esito = w.Commercio.Verifiche.AvviaVerifica(
                nuovo.Id, request.Password,
                conto is null ? TipoVerifica.ConfermaNuovoConto : TipoVerifica.ConfermaModifica);
            var agente = await RispostaAgenteAsync(w, true, c);
            return Results.Json(new { stato = w.Stato(nuovo, agente), verifica = MessaggioVerifica(esito) }, json);
        });
        app.MapPost("/api/verifica/rinvia", async (Workbench w, HttpContext ctx, CancellationToken c) =>
        {
            var conto = ctx.Items[ElementoConto] as Conto;
            if (conto is null)
                return Results.BadRequest(new { error = "Manca una sessione di conferma attiva." });
            var esito = w.Commercio.Verifiche.RinviaVerifica(conto.Id);
            var agente = await RispostaAgenteAsync(w, false, c);
            return Results.Json(new { stato = w.Stato(conto, agente), verifica = MessaggioVerifica(esito) }, json);
        });
        app.MapGet("/api/verifica/{gettone}", (Workbench w, string gettone) =>
        {
            var esito = w.Commercio.Verifiche.Usa(gettone);
            if (!esito.Riuscita)
                return Results.Redirect("/?verifica=nonriuscita&motivo="
                    + Uri.EscapeDataString(esito.Errore ?? ""));
            if (esito.GiaFatta)
                return Results.Redirect("/?verifica=gia");
            int omaggio = w.Commercio.Impostazioni.CreditiAttivi
                ? w.Commercio.Impostazioni.CreditiOmaggio : 0;
            if (omaggio > 0 && w.Commercio.Crediti.PerChiave("omaggio:" + esito.ContoId) is null)
                w.Commercio.Crediti.Accredita(esito.ContoId, omaggio, TipoMovimento.Omaggio,
                    "crediti di benvenuto, per provare", "omaggio:" + esito.ContoId);
            return Results.Redirect($"/?verifica=ok&crediti={omaggio}");
        });
        app.MapPost("/api/accesso", async (Workbench w, HttpContext ctx, CredenzialiRequest request, CancellationToken c) =>
        {
            var conto = w.Commercio.Autentica(request.Email, request.Password)
                        ?? throw new LavoroNonConsentito(Rifiuto.SbagliatoAlBanco);
            if (!conto.Attivo)
                return Results.BadRequest(new { error = "L'account è sospeso." });
            string? rinnovato = null;
            if (request.Andiamo)
            {
                var agente = await RispostaAgenteAsync(w, true, c);
                var misura = agente.Sessione;
                var scadenza = misura is { TempoRimasto: not null }
                    ? misura.UsataDal.Add(misura.TempoRimasto.Value)
                    : (System.DateTime?)null;
                if (scadenza is null || scadenza != conto.SessioneScade)
                {
                    rinnovato = w.Commercio.RinnovaSessione(conto.Id)
                                ?? throw new LavoroNonConsentito(Rifiuto.SenzaConferma);
                    conto = Conto.Per(ctx.Items[ElementoConto]!, rinnovato);
                }
                if (agente.Sessione is not null)
                    ctx.Response.Cookies.Append(ScadenzaAgente,
                        agente.Sessione.UsataDal.Add(agente.Sessione.TempoRimasto!.Value).ToString("O"), OpzioniCookie(ctx));
                ctx.Response.Cookies.Append(CookieConto, rinnovato, OpzioniCookie(ctx));
            }
            else ctx.Response.Cookies.Append(ScadenzaAgente, "", OpzioniCookie(ctx, durata: TimeSpan.FromMilliseconds(1)));
            return Results.Json(new { stato = w.Stato(conto, await RispostaAgenteAsync(w, false, c)), sessioneRinnovata = rinnovato is not null }, json);
        });
        app.MapPost("/api/conto/password", (Workbench w, HttpContext ctx, CambioPasswordRequest request) =>
        {
            var conto = ctx.Items[ElementoConto] as Conto;
            if (conto is null)
                return Results.BadRequest(new { error = "Manca una sessione di conferma attiva." });
            var esito = w.Commercio.Verifiche.AvviaVerifica(
                conto.Id, request.NuovaPassword, TipoVerifica.ConfermaPassword);
            return Results.Json(new { verifica = MessaggioVerifica(esito) }, json);
        });
        app.MapGet("/api/conti", (Workbench w, HttpContext ctx) =>
        {
            var conto = ContoCorrente(w, ctx);
            if (!conto.Attivo)
                return Results.BadRequest(new { error = "L'account è sospeso." });
            return Results.Json(new
            {
                conti = w.Commercio.ContiDelTitolare(conto).Select(c => new
                {
                    id = c.Id,
                    email = c.Email,
                    nome = c.Nome,
                    ruolo = c.Ruolo.ToString(),
                    attivo = c.Attivo,
                    ultimoAccesso = c.UltimoAccesso,
                    principale = c.Id == conto.Id
                })
            }, json);
        });
        app.MapPost("/api/conti/{contoId}/ruolo", (Workbench w, HttpContext ctx, string contoId, RuoloRequest request) =>
        {
            var conto = ContoCorrente(w, ctx);
            if (!conto.Attivo)
                return Results.BadRequest(new { error = "L'account è sospeso." });
            return Results.Json(ContoCambiato(
                w, w.Commercio.CambiaRuolo(conto, contoId, request.Ruolo), ctx));
        });
        app.MapPost("/api/conti/{contoId}/stato", (Workbench w, HttpContext ctx, string contoId, StatoContoRequest request) =>
        {
            var conto = ContoCorrente(w, ctx);
            if (!conto.Attivo)
                return Results.BadRequest(new { error = "L'account è sospeso." });
            return Results.Json(ContoCambiato(
                w, w.Commercio.ImpostaAttivo(conto, contoId, request.Attivo), ctx));
        });
        app.MapPost("/api/conti/{contoId}/crediti", (Workbench w, HttpContext ctx, string contoId,
                RettificaRequest request) =>
        {
            var conto = ContoCorrente(w, ctx);
            if (!conto.Attivo)
                return Results.BadRequest(new { error = "L'account è sospeso." });
            w.Commercio.AccreditaACarico(conto, contoId, request.Crediti, request.Motivo ?? "");
            return Results.Json(new { stato = w.Stato(),
                messaggio = "Credito accreditato dall'amministratore." });
        });
        app.MapPost("/api/uscita", async (Workbench w, HttpContext ctx, CancellationToken c) =>
        {
            var conto = ContoCorrente(w, ctx);
            if (!conto.Attivo)
                return Results.BadRequest(new { error = "L'account è sospeso." });
            var corpo = await JsonDocument.ParseAsync(ctx.Request.Body, cancellationToken: c);
            bool stessaIstanza = corpo.RootElement.TryGetProperty("stessaIstanza", out var si)
                                 && si.ValueKind == JsonValueKind.True;
            var agente = stessaIstanza
                ? (await w.AgenteAsync(c)).Agente
                : await RispostaAgenteAsync(w, false, c);
            var fineSessione = ctx.Items[ElementoScadutaSessione] as SessioneScaduta;
            if (corpo.RootElement.TryGetProperty("consumaSessione", out var consuma)
                && consuma.ValueKind == JsonValueKind.True)
                fineSessione = w.Commercio.ChiudeAccesso(conto.Id, agente);
            return Results.Json(new
            {
                stato = fineSessione is null ? w.Stato(conto, agente) : null,
                sospensione = fineSessione,
                finitura = w.Finitura
            }, json);
        });
        app.MapGet("/api/conto", async (Workbench w, HttpContext ctx, CancellationToken c) =>
        {
            var conto = ctx.Items[ElementoConto] as Zalvoro.V2.Commerce.Conto;
            if (conto is null) return Results.Json(w.Stato(), json);
            return Results.Json(w.Stato(conto, await RispostaAgenteAsync(w, false, c)), json);
        });
        app.MapGet("/api/crediti/pacchetti", (Workbench w, HttpContext ctx) =>
        {
            var conto = ContoCorrente(w, ctx);
            object? stripe = null;
            if (Workbench.PagamentiAttivi)
                stripe = new { prova = w.Pagamenti.InProva, liveSbloccabile = w.Commercio.Impostazioni.StripeLiveAbilitato,
                    live = w.Commercio.Impostazioni.StripeLiveAbilitato || !w.Pagamenti.InProva,
                    chiave = w.Pagamenti.ChiavePubblicabile };
            if (w.ClientePortale() is { } cliente)
                return Results.Json(new
                {
                    pacchetti = cliente.PacchettiDelPortale(conto).Catalogo,
                    indirizzo = w.IndirizzoPortaleEffettivo(),
                    documenti = cliente.PortaleAttivo(),
                    pagamentiAttivi = w.Pagamenti.Disponibile,
                    stripe
                }, json);
            return Results.Json(new
            {
                pacchetti = w.Pagamenti.Catalogo,
                pagamentiAttivi = w.Pagamenti.Disponibile,
                modalita = w.Pagamenti.InProva ? "prova" : "live",
                stripe
            }, json);
        });
        app.MapGet("/api/azienda", (Workbench w) =>
            w.Commercio.DatiAzienda().Errore is { } mancanti
                ? Results.BadRequest(new { error = mancanti }) : Results.Json(w.DatiAziendaDelFornitore(), json));
        app.MapPost("/api/azienda", (Workbench w, HttpContext ctx, DatiAzienda dati) =>
        {
            try
            {
                w.Commercio.ImpostaAzienda(ContoCorrente(w, ctx), dati);
                return Results.Json(new { stato = w.Stato() }, json);
            }
            catch (JsonException)
            {
                return Results.BadRequest(new { error = "Il dato cifrato del fornitore non è riconoscibile." });
            }
        });
        app.MapGet("/api/conto/anagrafica", (Workbench w, HttpContext ctx) =>
            Results.Json(new { anagrafica = w.Commercio.AnagraficaDi(ContoCorrente(w, ctx)).Dati }, json));
        app.MapPost("/api/conto/anagrafica", async (Workbench w, HttpContext ctx, DatiCliente dati, CancellationToken c) =>
        {
            try
            {
                var conto = ContoCorrente(w, ctx);
                await w.ImpostaAnagraficaAsync(conto, dati, c);
                // In portal mode the record also lives in it (the invoice is issued
                // there): propagate without failing the local registration.
                if (w.ClientePortale() is { } cliente)
                    try { await cliente.ImpostaAnagraficaAsync(dati, c); }
                    catch (PortaleNonRaggiungibile) { /* torna alla sessione e riprova */ }
                    catch (HttpRequestException) { }
                return Results.Json(new { stato = w.Stato() }, json);
            }
            catch (JsonException)
            {
                return Results.BadRequest(new
                {
                    error = "Il dato cifrato di un destinatario non è riconoscibile."
                });
            }
        });
        app.MapGet("/api/fatture", (Workbench w, HttpContext ctx) =>
        {
            var conto = ContoCorrente(w, ctx);
            if (w.ClientePortale() is { } cliente)
            {
                var esito = cliente.FattureDelPortale(conto);
                if (esito.Elenco is not null)
                    return Results.Json(new
                    {
                        fatture = esito.Elenco,
                        documentiDisponibili = true,
                        versioni = true,
                        messaggio = esito.Elenco.Count == 0
                            ? "Non hai ancora acquistato crediti: quando lo farai, le fatture e le ricevute compariranno qui."
                            : null
                    }, json);
                return Results.Json(new
                {
                    fatture = cliente.FattureLocali(conto),
                    documentiDisponibili = false,
                    versioni = true,
                    messaggio = esito.Messaggio
                        ?? "Le fatture si leggono nell'account del portale."
                }, json);
            }
            if (!w.Pagamenti.InProva)
                return Results.Ok(new
                {
                    fatture = Array.Empty<FatturaRiepilogo>(),
                    documentiDisponibili = false,
                    versioni = false,
                    messaggio = "Le fatture sono in elaborazione dal portale: serve una revisione del blocco Versioni prima di esporle nelle altre mappe attive."
                });
            var elenco = w.Fatture.DelConto(conto.Id).Select(f =>
            {
                var doc = Zalvoro.V2.Commerce.Fatture.A(f);
                return new FatturaRiepilogo(
                    doc.Anno, doc.Numero, doc.Tipo + " n. " + doc.Numero,
                    doc.Emessa, doc.Totale, doc.Valuta, doc.Pacchetto, doc.Credito,
                    $"/api/fatture/{doc.Anno}/{doc.Numero}?copia=" + Uri.EscapeDataString("copia del destinatario"));
            }).ToArray();
            return Results.Json(new { fatture = elenco, documentiDisponibili = true, versioni = false }, json);
        });
        app.MapGet("/api/fatture/sospese", (Workbench w, HttpContext ctx) =>
            w.Pagamenti.InProva
                ? Results.Json(new { fatture = w.FattureSospese.DelConto(ContoCorrente(w, ctx).Id)
                    .Select(FatturaSospesaVista.DaFattura).ToArray() }, json)
                // Come per l'elenco: fuori dalla fase di prova non si presentano documenti.
                : Results.Ok(new { fatture = Array.Empty<FatturaSospesaVista>(),
                    documentiDisponibili = false, versioni = false,
                    messaggio = "Le fatture sono in elaborazione dal portale: serve una revisione del blocco Versioni prima di esporle nelle altre mappe attive." }));
        app.MapGet("/api/fatture/{anno:int}/{numero:int}", (Workbench w, HttpContext ctx, int anno, int numero, string? copia) =>
        {
            var conto = ContoCorrente(w, ctx);
            var fattura = w.Fatture.DelConto(conto.Id)
                .Select(f => Zalvoro.V2.Commerce.Fatture.A(f))
                .FirstOrDefault(doc => doc.Anno == anno && doc.Numero == numero);
            if (fattura is null)
            {
                return Results.NotFound(new { error = "Fattura non trovata." });
            }
            return Results.Json(fattura, json);
        });
        app.MapPost("/api/crediti/ricarica", async (Workbench w, HttpContext ctx,
                    IHttpClientFactory fabbrica, RicaricaRequest request, CancellationToken c) =>
        {
            var conto = ContoCorrente(w, ctx);
            if (!conto.Attivo)
                return Results.BadRequest(new { error = "L'account è sospeso." });
            string? scusaPagamenti = !Workbench.PagamentiAttivi
                ? $"Il locale «{Workbench.NomeProdotto}» non vende crediti: li acquisti il portale, dove li paga la manutenzione."
                : !w.Pagamenti.Disponibile ? "Pagamenti non configurati."
                    : w.Commercio.RiepilogoCrediti(conto.Id).Incerto
                      || w.Commercio.Verifiche.RevocheDaComunicare(conto.Id)
                      || w.Commercio.Verifiche.AccertamentiRecuperiVanno(conto.Id) is { Count: > 0 }
                      || !Workbench.RecuperatoreVerificatoCompatibile(w.Catalogo) ? "Recupero in corso: l'acquisto riprende a recupero terminato."
                        : null;
            if (scusaPagamenti is not null || conto.Ruolo == RuoloConto.EsternoRecuperatore)
                return Results.Json(new { stato = w.Stato(),
                    messaggio = scusaPagamenti ?? "Sessione esterna sola-recupero: niente acquisto, niente entitlement." });
            var radice = w.RadiceSicura(conto);
            var griglia = w.Commercio.GrigliaSettimanale(conto.Id);
            var strada = w.DirigeseliezioneProcesso(radice);
            var esito = w.Commercio.Pacchetti.Cerca(request.Pacchetto);
            var quantita = Math.Max(1, request.Quantita);
            var importo = (esito.Conto?.Totale ?? 0) * quantita;
            var ufficio = w.Commercio.RiepilogoCrediti(conto.Id);
            // Mai emettere la fattura di un acquisto del quale non si è ancora
            // sicuri.
            if (ufficio.Incerto)
                return Results.Json(new { stato = w.Stato(),
                    messaggio = $"Acquisto non eseguito: {ufficio.Nota}" });
            NotaCredito? notaResidua = ufficio.Totale == 0
                ? null
                : w.NoteCredito.Proponi(DateTime.UtcNow, conto, ufficio);
            var tentativoId = Guid.NewGuid().ToString("N");
            if (!Guid.TryParse(request.Iscrizione, out var iscrizioneTentativo))
                iscrizioneTentativo = Guid.NewGuid();
            var iscrizione = iscrizioneTentativo.ToString("D");
            w.ChiedeAcquistoCrediti(conto.Id, request.Pacchetto, quantita, importo, tentativoId);
            if (w.ClientePortale() is { } cliente)
            {
                cliente.ForniscePortaleIscrizioneSupplemento(iscrizioneTentativo);
                var invio = await cliente.AcquistaSupplementoPortaleAsync(request.Pacchetto,
                    quantita, strada, !string.IsNullOrWhiteSpace(notaResidua?.Cuf),
                    notaResidua?.Cuf, griglia.Totale, griglia.Esito, c);
                if (invio.Tesoro is null)
                    return Results.Json(new { stato = w.Stato(), messaggio = invio.Messaggio });
                Zalvoro.V2.Commerce.Fatture.Documento fatturaAcquisto;
                if (invio.ViaPayroll)
                    fatturaAcquisto = Zalvoro.V2.Commerce.Fatture.AIperSaper(invio.Ricevuta!) with
                    {
                        Tipo = "Fattura",
                        Diritto = "Fattura di vendita",
                        Titolo = "Fattura di vendita",
                        Destinazione = null
                    };
                else
                {
                    var acquistatum = w.Commercio.OriginaSupplemento(
                        conto.Id, invio.Tesoro, request.Pacchetto, quantita);
                    fatturaAcquisto = w.DiffondeProcesso(acquistatum, w.Commercio.Importo(conto.Id));
                }
                w.EmetteElettron(fatturaAcquisto, "", "");
                var attribuito = conto.Ruolo == RuoloConto.Titolare
                    ? conto.Email : $"titolare {w.Commercio.TitolareDi(conto).Email}";
                return Results.Json(new { fatturaNecromante = fatturaAcquisto, stato = w.Stato(),
                    messaggio = $"Acquisto di {Workbench.Quanti(invio.Credito, "credito", "crediti")} registrato (gettone {invio.Gettone}). Fattura n. {fatturaAcquisto.Numero} scritta in fattura per {attribuito}." });
            }
            var quantitaRegolare = quantita;
            var pagamento = await w.Pagamenti.CreaAsync(request.Pacchetto, quantita,
                conto.Id, quantitaRegolare, griglia.Totale, griglia.Errore,
                strada, tentativoId, iscrizione, c);
            var purpose = new
            {
                source = "locale",
                fatturaId = ufficio.Totale == 0 ? null : ufficio.FatturaId,
                fatturaUsatoNetto = ufficio.Totale == 0 ? (decimal?)null : Fatture.Unicode(ufficio.Totale),
                notaMathSegment = notaResidua?.Cuf,
                consumeEntitlement = strada?.Cuf,
                consumeGettone = strada?.Gettone,
                tentativoId,
                iscrizione,
                ciclico = "1"
            };
            if (pagamento is not null)
            {
                w.Commercio.PendenzaPagamento(pagamento.No, pagamento.Gettone!,
                    conto.Id, request.Pacchetto, quantita,
                    pagamento.ImportoBolli, pagamento.Importo, quantitaRegolare,
                    purpose, tentativoId, dataExtra: iscrizione);
                return Results.Json(new
                {
                    checkout = true,
                    url = pagamento.Url,
                    stato = w.Stato(),
                    messaggio = "Apertura del pagamento..."
                });
            }
            // Pagamento di prova: l'acquisto è subito concluso in modo simulato.
            var acquistato = w.Commercio.Acquista(conto.Id, request.Pacchetto, quantita,
                pacchettoPrepagato: strada?.Cuf, riscattoComplimento: strada?.Gettone,
                consumaComplimento: strada?.Cuf,
                fornitorefattura: notaResidua?.Cuf, tentativoFattura: tentativoId,
                ventoloIscrizione: iscrizione);
            var fattura = w.Fatturazione(acquistato, notaResidua, griglia.Totale, griglia.Figura,
                griglia.Esito, griglia.Rivedere, imponibileServizio: griglia.Totale);
            var ingressato = w.DiffondeProcesso(fattura, w.Commercio.Importo(conto.Id));
            w.EmetteElettron(ingressato, "", "");
            notaResidua?.Stampa();
            return Results.Json(new { fatturaNecromante = ingressato, stato = w.Stato(),
                messaggio = $"Acquisto simulato: {Workbench.Quanti(acquistato.Credito, "credito", "crediti")} aggiunti. Fattura n. {ingressato.Numero} scritta in fattura per {conto.Email}." });
        });
        app.MapPost("/api/stripe/avvisi", async (Workbench w, HttpContext ctx,
                    CancellationToken c) =>
        {
            if (w.Pagamenti.InProva)
                return Results.Json(new { stato = w.Stato(), messaggio =
                    "Il possesso a distanza non è consentito: segnala la copia posseduta, questa sessione va anche prima della presa in carico." });
            if (!Workbench.PagamentiAttivi)
                return Results.Ok(new { ricevuti = 0, completati = 0, esclusi = 0,
                    messaggio = $"Il locale «{Workbench.NomeProdotto}» non vende crediti. Gli acquisti in attesa si chiudono dal portale, che li paga."});
            if (w.ClientePortale() is { } cliente)
                return Results.Json(await cliente.AvvisiDelPortalePagamentiAsync(Chiamante(ctx), c));
            return Results.Json(await w.Pagamenti.RiconciliaAsync(Chiamante(ctx), c));
        });
        app.MapGet("/api/impostazioni", (Workbench w, HttpContext ctx) => Results.Json(new
        {
            registrazioneAperta = w.Commercio.Impostazioni.RegistrazioneAperta,
            creditiAttivi = w.Commercio.Impostazioni.CreditiAttivi,
            creditiOmaggio = w.Commercio.Impostazioni.CreditiOmaggio,
            accessoObbligatorio = w.Commercio.Impostazioni.AccessoObbligatorio,
            serraturaLocale = w.Commercio.Impostazioni.SerraturaLocale,
            stripeLive = w.Commercio.Impostazioni.StripeLiveAbilitato,
            stripeInProva = w.Pagamenti.InProva,
            risparmioEventi = w.Catalogo.RisparmioDegliEventi,
            linguaInterfaccia = w.Commercio.Impostazioni.LinguaInterfaccia,
            gobbietti = w.Lenti.Gobbietti()
        }));
        app.MapPost("/api/impostazioni", async (Workbench w, HttpContext ctx, ImpostazioniRequest request, CancellationToken c) =>
        {
            w.Lenti.ImpostaGobbietti(ContoCorrente(w, ctx),
                request.Gobbietti?.Where(g => g is not null).Select(g => g!.Trim()) ?? []);
            w.Commercio.ImpostaRegistrazioneAperta(request.RegistrazioneAperta);
            bool haChiesto = w.Commercio.Impostazioni.StripeLiveAbilitato
                             && w.Pagamenti.RimboccaPrassiStripe == "";
            w.Commercio.ImpostaStripeLive(request.StripeLive);
            w.Commercio.ImpostaCreditiAttivi(request.CreditiAttivi);
            w.Commercio.ImpostaRisparmioEventi(request.RisparmioEventi);
            w.Commercio.ImpostaCreditiOmaggio(request.CreditiOmaggio);
            w.Commercio.ImpostaAccessoObbligatorio(request.AccessoObbligatorio);
            w.ImpostaSerraturaLocale(request.SerraturaLocale);
            w.Commercio.ImpostaLinguaInterfaccia(request.LinguaInterfaccia);
            string messaggio = "Impostazioni salvate.";
            if (request.StripeLive && !haChiesto && w.Pagamenti.InProva)
            {
                try
                {
                    var segreto = w.Celebre.Related ??
                                  throw new InvalidOperationException("Chiave Stripe live non configurata.");
                    await w.Pagamenti.PromuoveAsync(segreto, c);
                    messaggio = $"Stripe passa in produzione: titolare verificato, {w.Pagamenti.AltriContiVerificati.Count} conti in prova segnalati e webhook aggiornato.";
                }
                catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException)
                {
                    throw new InvalidOperationException("Stripe non risponde oppure non ha ancora verificato l'identità: i pagamenti restano spenti. Riprova fra poco dalle impostazioni.", ex);
                }
            }
            return Results.Json(new { stato = w.Stato(), messaggio });
        });
        app.MapPost("/api/impostazioni/tariffe", async (Workbench w, HttpContext ctx, TariffaRequest request, CancellationToken c) =>
        {
            var conto = ContoCorrente(w, ctx);
            var agente = w.TariffaAgente();
            if (request.Servizio == CatalogoAiGestita.Servizio && agente is not null
                && w.Commercio.Licenza.Servizi.ContainsKey(CatalogoAiGestita.Servizio)
                && !w.Commercio.DaccordoProcesso(CatalogoAiGestita.Servizio, request.Subita, request.NonPagate))
                return Results.BadRequest(new { error =
                    $"Impossibile: la tariffa in uso è {agente.Tariffa:0.#######}/{agente.SenzaTariffa} {request.Valuta.ToUpper()}, inserire l'intero DECIMAL{Fatture.DecimaleFiscale} che la esprime." });
            w.Commercio.Licenza.ImpostaScrittura(conto, request.Servizio, request.Valuta, request.Subita, request.NonPagate);
            return Results.Json(new { stato = w.Stato(), messaggio =
                $"Salvato: il servizio {request.Servizio.ToUpper()} — {request.Valuta.ToUpper()} {request.Subita} noleggiato, {request.NonPagate} a soggetto non obbligato a pagare." });
        });
        // Portal-only routes.
        if (modalita == ModalitaServizio.Portale)
        {
            AccountGuest();
            DetrazioneDelConto();
            DownloadDelPortale.Mappa(app, dataRoot, ContoCorrente,
                ControllaPagamentoLocalAsync);
            AcquistiDelPortale.Mappa(app, ContoCorrente,
                ControllaPagamentoLocalAsync,
                IndirizzoPubblicoDi);
            RecuperoDelPortale.Mappa(app, IndirizzoPubblicoDi);
            AccettazioneDelPortale.Mappa(app, ContoCorrente,
                ControllaPagamentoLocalAsync,
                IndirizzoPubblicoDi);
            AvvisiEConservazioneDelPortale.Mappa(app,
                ControllaPagamentoLocalAsync);
            var pagamenti = app.Services.GetRequiredService<Workbench>().Pagamenti;
            if (pagamenti.Spenti is null)
                Console.Error.WriteLine(
                    $"Pagamenti: Stripe in modalità {(pagamenti.InProva ? "test" : "live")}; segreto del webhook {(pagamenti.WebhookConfigurato ? "presente" : "ASSENTE: solo riconciliazione")}; " +
                    (pagamenti.InProva
                        ? $"comprano il titolare e {pagamenti.ContiDiProva.Count} conti di prova dichiarati."
                        : "acquisti aperti ai clienti con requisiti di vendita verificati."));
            else
                Console.Error.WriteLine($"Pagamenti: spenti — {pagamenti.Spenti}");
            if (string.IsNullOrWhiteSpace(indirizzoConfigurato))
                Console.Error.WriteLine("Indirizzo pubblico: NON configurato (Zalvoro:Portale:IndirizzoPubblico). Link delle email e ritorni da Stripe si costruiscono solo per le richieste locali; da fuori rispondono «non disponibile».");

            app.MapPost("/api/modello", async (Workbench w, HttpContext ctx, RichiestaModello r, CancellationToken c)
                => Results.Json(await w.AusilioModelloAnzitempoAsync(r, c), json));
        }
        if (modalita == ModalitaServizio.Locale)
        {
            RisorseDelLocale();
        }
        return app;
    }
}
