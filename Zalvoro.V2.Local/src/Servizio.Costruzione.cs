/*
 * Builds the WebApplication for either mode. Each setting is taken from OpzioniServizio first,
 * then from a Zalvoro:* configuration key, then from a built-in default. HTTP clients and
 * singletons are registered next: Postazione adds the local model, and Portale adds the assistance
 * bridge and the periodic billing, VIES, notice and retention jobs. After Build, the middleware
 * order matters: forwarded headers from loopback, security headers, static files without caching,
 * a same-origin guard on /api/, rate limiting, account identification, translation of exceptions
 * into JSON, and in Postazione the licence gate. The account routes and route groups are then
 * mapped, and the app is returned without being started.
 */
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
        // Named clients with their own timeouts: 30 seconds for Stripe calls and 10 minutes for
        // managed AI, whose transport comes from CatalogoAiGestita.
        builder.Services.AddHttpClient("stripe", c => c.Timeout = System.TimeSpan.FromSeconds(30));
        builder.Services.AddHttpClient("zalvoro-ai", c => c.Timeout = System.TimeSpan.FromMinutes(10))
            .ConfigurePrimaryHttpMessageHandler(CatalogoAiGestita.CreaTrasporto);
        builder.Services.AddSingleton<CatalogoAiGestita>();
        // Enums in minimal-API JSON bodies and responses are read and written as their names
        // rather than numbers.
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));
        var systemData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The data folder comes from the option, then Zalvoro:DataRoot, then ZalvoroV2 under the
        // local application data folder; projects default to a progetti folder inside it.
        string dataRoot = opzioni.DataRoot ?? builder.Configuration["Zalvoro:DataRoot"]
                          ?? Path.Combine(systemData, "ZalvoroV2");
        string projectsRoot = builder.Configuration["Zalvoro:ProjectsRoot"]
                              ?? Path.Combine(dataRoot, "progetti");

        // Provider: scripted by default; the others are opt-in.
        string providerName = opzioni.Provider
                              ?? builder.Configuration["Zalvoro:Provider"]
                              ?? "scripted";
        var model = opzioni.Modello
                    ?? builder.Configuration["Zalvoro:Model"]
                    ?? "non-configurato";
        // La modalità: quella chiesta da chi avvia, oppure quella dell'impostazione
        // Zalvoro:Modalita (Postazione o Portale).
        var modalita = opzioni.Modalita;
        // The configured mode is read only when the caller asked for Postazione. For example,
        // option Postazione with Zalvoro:Modalita "portale" gives Portale, while option Portale
        // ignores the setting.
        if (modalita == ModalitaServizio.Postazione
            && Enum.TryParse<ModalitaServizio>(builder.Configuration["Zalvoro:Modalita"], ignoreCase: true, out var modale))
            modalita = modale;
        if (modalita == ModalitaServizio.Portale)
        {
            // Le risposte dell'AI gestita conservate oltre la scadenza si tolgono (ConservazioneRisposteAi).
            builder.Services.AddHostedService<ConservazioneRisposteAi>();
        }

        if (modalita == ModalitaServizio.Postazione)
        {
            string timeoutConfiguratoLocale = builder.Configuration["Zalvoro:Locale:TimeoutSecondi"];
            // Absent gives 120 seconds and "30" gives 30; "0", "4000" or non-numeric text throws
            // while the app is being built.
            int timeoutLocaleSecondi = timeoutConfiguratoLocale is null
                ? 120
                : int.TryParse(timeoutConfiguratoLocale, out int valoreTimeout) && valoreTimeout > 0 && valoreTimeout <= 3600
                    ? valoreTimeout
                    : throw new InvalidOperationException("Timeout locale non valido: usare da 1 a 3600 secondi.");
            string contestoConfiguratoLocale = builder.Configuration["Zalvoro:Locale:ContestoToken"];
            // Absent leaves the context size unset (null); "8192" gives 8192; zero, negative or
            // non-numeric text throws.
            int? contestoLocale = contestoConfiguratoLocale is null
                ? null
                : int.TryParse(contestoConfiguratoLocale, out var valoreContesto) && valoreContesto > 0
                    ? valoreContesto
                    : throw new InvalidOperationException(
                        "Contesto locale non valido: dichiarare la capacità verificata del runtime.");
            // The client itself never times out; the limit in seconds reaches ModelloLocale
            // separately through CreaModelloLocale.
            builder.Services.AddHttpClient("zalvoro-modello-locale",
                    c => c.Timeout = System.Threading.Timeout.InfiniteTimeSpan)
                .ConfigurePrimaryHttpMessageHandler(ModelloLocale.CreaTrasporto);
            // I download dell'AI locale: il trasporto dato da chi avvia il servizio, altrimenti il proprio.
            builder.Services.AddHttpClient("zalvoro-ai-locale-download",
                    c => c.Timeout = System.Threading.Timeout.InfiniteTimeSpan)
                .ConfigurePrimaryHttpMessageHandler(() =>
                    opzioni.TrasportoAi?.Invoke() ?? AiLocaleInstallazione.CreaTrasportoDownload());
            // Il catalogo dei file dell'AI locale: quello dell'impostazione Zalvoro:Locale:Catalogo, se c'è.
            string? catalogoLocale = builder.Configuration["Zalvoro:Locale:Catalogo"];
            // The catalogue is passed as null when Zalvoro:Locale:Catalogo is blank, and
            // CatalogoAiLocale.Da parses it otherwise.
            builder.Services.AddSingleton(serviceProvider =>
                new AiLocaleInstallazione(dataRoot,
                    serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient(
                        "zalvoro-ai-locale-download"),
                    string.IsNullOrWhiteSpace(catalogoLocale) ? null : CatalogoAiLocale.Da(catalogoLocale)));
            builder.Services.AddSingleton(sp => CreaModelloLocale(sp, timeoutLocaleSecondi, contestoLocale));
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
        // Only a Postazione with a non-blank portal address counts as linked; the null-forgiving
        // uses of indirizzoPortale further down rely on this check.
        bool collegata = modalita == ModalitaServizio.Postazione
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
        // The session archive path is empty when not linked. Ripristina runs before registration,
        // so the singleton starts with whatever state it restores.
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
            // The bridge is registered only in Portale; the assistance routes and
            // ConservazioneDelPortale resolve it from the container.
            builder.Services.AddSingleton(new PonteAssistenza(
                opzioni.Assistenza ?? new OpzioniAssistenza(),
                () => DateTimeOffset.UtcNow,
                new RegistroAssistenza(Path.Combine(dataRoot, "assistenza", "registro.jsonl"))));
        }

        // Billing infrastructure: account email and VAT verification via VIES.
        // Configurable: variables Zalvoro:Smtp:* (SMTP), Zalvoro:Vies:* (VIES).
        builder.Services.AddSingleton<IInvioEmail>(opzioni.Posta
            ?? CostruisciPosta(builder.Configuration));
        // VIES uses its own client with a 60-second timeout; a missing or non-numeric
        // SecondiMassimi passes null.
        builder.Services.AddSingleton<IVerificaVies>(opzioni.Vies
            ?? new ViesRest(
                new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) },
                builder.Configuration["Zalvoro:Vies:Indirizzo"],
                int.TryParse(builder.Configuration["Zalvoro:Vies:SecondiMassimi"], out var viesSecondi)
                    ? TimeSpan.FromSeconds(viesSecondi)
                    : null));
        if (collegata)
            builder.Services.AddSingleton(sp => new ClientePortale(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient(),
                indirizzoPortale!));
        builder.Services.AddSingleton(sp =>
        {
            var fabbrica = sp.GetRequiredService<IHttpClientFactory>();
            // The model comes from the portal session when ModelloDalPortale is enabled, with the
            // portal token read through a delegate at use. Otherwise it comes from Fornitori.Crea,
            // with the key taken from the option, then Zalvoro:ApiKey, then the environment.
            Zalvoro.V2.Core.IModelProvider modello = modelloDalPortale
                ? new Zalvoro.V2.Engine.Providers.FornitorePortale(
                    fabbrica.CreateClient(), indirizzoPortale!,
                    () => sp.GetRequiredService<SessionePortale>().GettonePortale)
                : Fornitori.Crea(providerName,
                    opzioni.ChiaveApi ?? builder.Configuration["Zalvoro:ApiKey"] ?? Fornitori.ChiaveDaAmbiente(providerName),
                    fabbrica.CreateClient, builder.Configuration["Zalvoro:ModelloLocale"]);
            // When the model comes from the portal, Model and ProviderName are replaced by fixed
            // labels rather than the configured values.
            var w = new Workbench(new WorkbenchOptions(
                DataRoot: dataRoot,
                ProjectsRoot: projectsRoot,
                Model: modelloDalPortale ? "modello-del-portale" : model,
                ProviderName: modelloDalPortale ? "portale" : providerName,
                ChiaveStripe: opzioni.ChiaveStripe
                    ?? builder.Configuration["Zalvoro:Stripe:Chiave"] ?? Environment.GetEnvironmentVariable("STRIPE_API_KEY"),
                SegretoWebhookStripe: opzioni.SegretoWebhookStripe
                    ?? builder.Configuration["Zalvoro:Stripe:SegretoWebhook"] ?? Environment.GetEnvironmentVariable("STRIPE_WEBHOOK_SECRET"),
                Portale: collegata ? indirizzoPortale : null,
                StripeLive: StripeApi.ModalitaLive(builder.Configuration["Zalvoro:Stripe:Modalita"]),
                IndirizzoStripe: builder.Configuration["Zalvoro:Stripe:Indirizzo"]),
                modello, null, null);
            // The list is split on commas, semicolons and spaces with empty parts dropped, and
            // compared without case: "uno;due tre" gives three entries.
            w.Pagamenti.ContiDiProva = new HashSet<string>(
                (builder.Configuration["Zalvoro:Stripe:ContiDiProva"] ?? "")
                    .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.OrdinalIgnoreCase);
            // Reconciliation minutes reach the workbench only in Portale; elsewhere they are set
            // to 0.
            w.Pagamenti.MinutiRiconciliazione = modalita == ModalitaServizio.Portale ? (int)minutiRiconciliazione : 0;
            if (modalita == ModalitaServizio.Portale)
            {
                // La ricarica AI si vende solo con l'AI gestita attiva; le prenotazioni mai inviate si liberano.
                w.Commercio.AiGestitaDisponibile = sp.GetRequiredService<CatalogoAiGestita>().Attiva;
                // Runs each time the Workbench singleton is first created in Portale, releasing
                // reservations that were never sent.
                w.Commercio.SaldoAi.AnnullaPrenotazioniNonInviateAlRiavvio();
            }
            return w;
        });
        // The address, portal token and email are delegates read at call time. In Postazione two
        // extra callbacks are supplied, one to verify the local model and one to connect to it; in
        // Portale both are null.
        builder.Services.AddSingleton(sp => new ComposizioneAgente(
            sp.GetRequiredService<Workbench>(),
            () => sp.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? "",
            () => sp.GetRequiredService<SessionePortale>().GettonePortale,
            () => sp.GetRequiredService<SessionePortale>().Email,
            modalita == ModalitaServizio.Postazione
                ? async (config, ct) =>
                {
                    // The local AI profile is made sure of first, so VerificaAsync checks a model
                    // that has been installed.
                    await AiLocaleInstallazioneApi.AssicuraProfiloAsync(sp.GetRequiredService<AiLocaleInstallazione>(), config, ct);
                    await sp.GetRequiredService<ModelloLocale>().VerificaAsync(config, ct);
                }
                : null,
            modalita == ModalitaServizio.Postazione
                ? config => sp.GetRequiredService<ModelloLocale>().Collega(config)
                : null));
        builder.Services.AddSingleton(sp => new QuadroDiritti(
            sp.GetRequiredService<Workbench>().Commercio,
            sp.GetRequiredService<ComposizioneAgente>(),
            sp.GetRequiredService<Workbench>().Clock,
            sp.GetRequiredService<Workbench>().Licenza));
        // The minutes come from an integer setting, otherwise from AccessiOgniDieciMinuti. Zero or
        // a negative value leaves the job unregistered.
        if (modalita == ModalitaServizio.Portale && minutiRiconciliazione > 0)
            builder.Services.AddHostedService(sp => new RiconciliazioneStripe(
                sp.GetRequiredService<Workbench>(),
                sp.GetRequiredService<ILogger<RiconciliazioneStripe>>(),
                System.TimeSpan.FromMinutes(minutiRiconciliazione)));
        // VAT re-verification: every so many minutes (default 5) repeats the
        // checks of the accounts that needed it. 0 disables it.
        double minutiVies = int.TryParse(
            builder.Configuration["Zalvoro:Vies:RiprovaOgniMinuti"], out var rv2) ? rv2 : 5;
        if (modalita == ModalitaServizio.Portale && minutiVies > 0)
            builder.Services.AddHostedService(sp => new RiverificaPartiteIva(
                sp.GetRequiredService<Workbench>(),
                sp.GetRequiredService<IVerificaVies>(),
                sp.GetRequiredService<ILogger<RiverificaPartiteIva>>(),
                System.TimeSpan.FromMinutes(minutiVies)));
        // Annual renewal notices: every so many minutes. 0 disables it.
        double minutiAvvisi = int.TryParse(
            builder.Configuration["Zalvoro:AvvisiRinnovo:OgniMinuti"], out var ar)
            ? ar : OreDellaProvaPerOra;
        // A non-integer setting falls back to OreDellaProvaPerOra; the job needs Portale and a
        // positive value.
        if (modalita == ModalitaServizio.Portale && minutiAvvisi > 0)
            builder.Services.AddHostedService(sp => new AvvisiDiRinnovoAnnuale(
                sp.GetRequiredService<Workbench>(),
                sp.GetRequiredService<IInvioEmail>(),
                indirizzoConfigurato ?? "",
                sp.GetRequiredService<ILogger<AvvisiDiRinnovoAnnuale>>(),
                System.TimeSpan.FromMinutes(minutiAvvisi)));
        // Deadline notices (digest): every so many minutes. 0 disables it.
        double minutiServizio = int.TryParse(
            builder.Configuration["Zalvoro:Avvisi:OgniMinuti"], out var avScad)
            ? avScad : LegamiDellaProvaPerOra;
        // A non-integer setting falls back to LegamiDellaProvaPerOra; the job needs Portale and a
        // positive value.
        if (modalita == ModalitaServizio.Portale && minutiServizio > 0)
            builder.Services.AddHostedService(sp => new AvvisiDiServizioDelPortale(
                sp.GetRequiredService<Workbench>(),
                sp.GetRequiredService<IInvioEmail>(),
                indirizzoConfigurato ?? "",
                sp.GetRequiredService<ILogger<AvvisiDiServizioDelPortale>>(),
                System.TimeSpan.FromMinutes(minutiServizio)));
        // Retention of the portal's own records (tickets, audits, invoice
        // dispatches, reservations). In hours; default 24, 0 disables the job.
        int oreConservazione = int.TryParse(
            builder.Configuration["Zalvoro:Conservazione:OgniOre"], out var cn)
            ? cn : 24;
        // The interval is in hours, unlike the jobs above.
        if (modalita == ModalitaServizio.Portale && oreConservazione > 0)
            builder.Services.AddHostedService(sp => new ConservazioneDelPortale(
                sp.GetRequiredService<Workbench>(),
                sp.GetRequiredService<PonteAssistenza>(),
                sp.GetRequiredService<ILogger<ConservazioneDelPortale>>(),
                System.TimeSpan.FromHours(oreConservazione)));
        // Without an explicit address, the host keeps its default URL configuration.
        if (!string.IsNullOrEmpty(opzioni.Indirizzo))
            builder.WebHost.UseUrls(opzioni.Indirizzo);
        if (modalita == ModalitaServizio.Portale)
        {
            builder.Services.AddSingleton<PostaRecupero>();
            // The same PostaRecupero instance is both injectable and run as a background service,
            // so both uses share its state.
            builder.Services.AddHostedService(sp => sp.GetRequiredService<PostaRecupero>());
        }
        Func<HttpContext, string?> IndirizzoPubblicoDi = ctx => IndirizzoPubblico(ctx, indirizzoConfigurato);
        // The console never caches its assets: without this a
        // browser can keep a down-level app.js and hide new features.
        static void SenzaCache(StaticFileResponseContext ctx)
            => ctx.Context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
        // No services can be added after Build; from here the order of the Use calls is the order
        // in which each request passes through them.
        var app = builder.Build();
        // Behind a reverse proxy that terminates TLS, only accept Forwarded
        // headers from loopback: a direct client cannot spoof them and keep
        // secure cookies (or origin checks) wrongly tied to plain HTTP.
        var forwarding = new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
        };
        // The default trusted lists are cleared and only the IPv4 and IPv6 loopback addresses are
        // added, so forwarded headers from any other sender are ignored.
        forwarding.KnownProxies.Clear();
        forwarding.KnownIPNetworks.Clear();
        forwarding.KnownProxies.Add(IPAddress.Loopback);
        forwarding.KnownProxies.Add(IPAddress.IPv6Loopback);
        // Registered first, so everything after it sees the rewritten scheme and remote address.
        app.UseForwardedHeaders(forwarding);
        // In portal mode, serve the customer-facing console from wwwroot-portale.
        string consoleRoot = Path.Combine(app.Environment.ContentRootPath,
            "wwwroot-portale");
        // Portale serves wwwroot-portale only if that folder exists on disk; otherwise both modes
        // serve the default wwwroot.
        bool serveConsoleSeparata = modalita == ModalitaServizio.Portale
                                    && Directory.Exists(consoleRoot);
        // Toutes les réponses : cadre limité à la même origine, pas de
        // détection de type, pas de referrer.
        app.Use(async (ctx, prossimo) =>
        {
            // The headers are set before next runs, so they are on every response, including
            // static files and errors written later.
            var intestazioni = ctx.Response.Headers;
            intestazioni["Content-Security-Policy"] = "frame-ancestors 'self'";
            intestazioni["X-Frame-Options"] = "SAMEORIGIN";
            intestazioni["X-Content-Type-Options"] = "nosniff";
            intestazioni["Referrer-Policy"] = "no-referrer";
            await prossimo();
        });
        if (serveConsoleSeparata)
        {
            var fileProvider = new PhysicalFileProvider(consoleRoot);
            // Default files must come before static files, so that a request for a folder is
            // rewritten to its index file and then served.
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider });
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = fileProvider,
                OnPrepareResponse = SenzaCache
            });
        }
        else
        {
            // Only the default-file rewrite is added here; the UseStaticFiles call below serves
            // wwwroot for this branch too.
            app.UseDefaultFiles();
        }
        // Also the embedded console (wwwroot) is servita senza cache, e questo
        // interessa anche il portale: il JavaScript di nuovo in versione non
        // può restare dietro al browser di chi ha già aperto l'account.
        app.UseStaticFiles(new StaticFileOptions { OnPrepareResponse = SenzaCache });
        // The indented serializer settings used by the Results.Json calls in this method.
        var json = JsonOpts.Pretty;

        // Same-origin guard at the API boundary: unsafe methods on /api/
        // coming from another origin are rejected.
        app.Use(async (ctx, next) =>
        {
            var request = ctx.Request;
            // Only the methods Serratura.CambiaQualcosa accepts, on paths under /api/, are
            // checked; a rejected request gets 403 and never reaches the routes.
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
                // POST limits by path prefix: registration 5 and code resend 3, each per hour, and
                // login AccessiOgniDieciMinuti per ten minutes. Any other path gets 0 and is not
                // counted.
                int bucket = p.StartsWith("/api/registrazione", StringComparison.Ordinal) ? 5
                             : p.StartsWith("/api/verifica/rinvia", StringComparison.Ordinal) ? 3
                             : p.StartsWith("/api/accesso", StringComparison.Ordinal) ? AccessiOgniDieciMinuti
                             : 0;
                if (bucket > 0)
                {
                    // The window is chosen by comparing the limit with AccessiOgniDieciMinuti, so
                    // only the login limit gets ten minutes.
                    var finestra = bucket == AccessiOgniDieciMinuti ? System.TimeSpan.FromMinutes(10) : System.TimeSpan.FromHours(1);
                    // The key is path plus caller, so each address has a separate count per
                    // endpoint.
                    var esito = ctx.RequestServices.GetRequiredService<LimiteRichieste>()
                        .Chiedi(p + "|" + LimiteRichieste.Chiamante(ctx), bucket, finestra);
                    if (!esito.Consentito)
                    {
                        // The wait is rounded up and is never less than one second: 0.2 s gives 1,
                        // and 61.5 s gives 62.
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

        // Routes below read the caller's account from ctx.Items[ElementoConto], which is why this
        // comes after the origin guard and rate limiting.
        app.Use(IdentificaConto);

        // Authorization failures (wrong/absent credentials, missing
        // permission) become a JSON 4xx response rather than an unhandled 500.
        app.Use(async (ctx, next) =>
        {
            // Each catch applies only while the response has not started; once bytes are sent, the
            // exception keeps propagating.
            try
            {
                await next();
            }
            catch (LavoroNonConsentito bloccato) when (!ctx.Response.HasStarted)
            {
                // The status code comes from the refusal itself, and its description is returned
                // alongside the message.
                ctx.Response.StatusCode = bloccato.Rifiuto.Stato;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = bloccato.Message,
                    rifiuto = DescriviRifiuto(bloccato.Rifiuto)
                });
            }
            catch (ConoscenzaException compilazione) when (!ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsJsonAsync(new { error = compilazione.Message });
            }
            catch (ConfermaRichiesta conferma) when (!ctx.Response.HasStarted)
            {
                // A requested confirmation becomes 409, with its message both as the error and as
                // the text to read.
                ctx.Response.StatusCode = 409;
                string rimedio = conferma.Message;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = conferma.Message,
                    leggi = rimedio
                });
            }
        });
        // Il cancello della licenza sulla richiesta, in postazione: il lavoro sotto /api/
        // passa solo con una licenza (o una prova) valida. Ne restano fuori le rotte del
        // conto, quelle dei diritti e della licenza stessa (per leggerla e caricarla), e
        // quelle che LiberoDaLicenza esenta; il ponte MCP ha il suo cancello per strumento.
        if (modalita == ModalitaServizio.Postazione)
            app.Use(async (ctx, next) =>
            {
                // Registered after the exception translator, so a LavoroNonConsentito thrown by
                // ControllaAsync becomes a JSON refusal. Non-API paths and the three exempt groups
                // skip the check.
                var percorso = Percorso(ctx);
                if (percorso.StartsWith("/api/", StringComparison.Ordinal)
                    && !LiberoDaLicenza(ctx.Request, percorso)
                    && !RiguardaIlConto(percorso)
                    && !SenzaCancello(percorso))
                    await ctx.RequestServices.GetRequiredService<Workbench>().Cancello
                        .ControllaAsync(null, ctx.RequestAborted);
                await next();
            });

        app.MapGet("/api/stato", (Workbench w, HttpContext ctx) =>
        {
            // The account is null for an anonymous caller, and the status is still returned.
            var conto = ctx.Items[ElementoConto] as Zalvoro.V2.Commerce.Conto;
            return Results.Json(new
            {
                modalita = modalita.ToString(),
                versione = Workbench.Versione,
                collegata,
                conto = conto is null ? null : DescriviConto(w, conto),
                banco = w.StatoPubblico()
            }, json);
        });
        app.MapPost("/api/registrazione", async (Workbench w, HttpContext ctx, IscrizioneRequest request, CancellationToken c) =>
        {
            // Closing registration takes effect only after at least one account exists, so the
            // first account can always be created.
            if (!w.Commercio.Impostazioni.RegistrazioneAperta && w.Commercio.Conti.Quanti() > 0)
                return Results.BadRequest(new { error = "La registrazione di nuovi conti è chiusa." });
            Conto nuovo;
            try
            {
                // Il primo conto dell'installazione ne è il titolare.
                nuovo = w.Commercio.Conti.Registra(request.Email ?? "", request.Password ?? "",
                    w.Commercio.Conti.Quanti() == 0 ? "titolare" : "utente");
                // Customer data is optional and is attached only after the account exists.
                if (request.Cliente is not null)
                    w.Commercio.ImpostaCliente(nuovo.ContoId, request.Cliente);
            }
            catch (Exception e) when (e is ArgumentException or DatiNonValidiException)
            {
                return Results.BadRequest(new { error = e.Message });
            }
            return Results.Json(new
            {
                conto = DescriviConto(w, nuovo),
                verifica = await MessaggioVerificaAsync(w, ctx, nuovo, IndirizzoPubblicoDi, c)
            }, json);
        });
        app.MapPost("/api/verifica/rinvia", async (Workbench w, HttpContext ctx, CancellationToken c) =>
        {
            // Resending needs an account already identified on the request.
            var conto = ctx.Items[ElementoConto] as Conto;
            if (conto is null)
                return Results.BadRequest(new { error = "Manca una sessione di conferma attiva." });
            return Results.Json(new { verifica = await MessaggioVerificaAsync(w, ctx, conto, IndirizzoPubblicoDi, c) }, json);
        });
        app.MapGet("/api/verifica/{gettone}", (Workbench w, string gettone) =>
        {
            // Use consumes the token. Failure redirects with the reason escaped for the query
            // string, and a repeat use redirects with verifica=gia.
            var esito = w.Commercio.Verifiche.Usa(gettone);
            if (!esito.Riuscita)
                return Results.Redirect("/?verifica=nonriuscita&motivo="
                    + Uri.EscapeDataString(esito.Errore ?? ""));
            if (esito.GiaFatta)
                return Results.Redirect("/?verifica=gia");
            int omaggio = w.Commercio.Impostazioni.CreditiAttivi
                ? w.Commercio.Impostazioni.CreditiOmaggio : 0;
            // The key "omaggio:" plus the account id makes the welcome grant happen at most once.
            // With credits switched off, omaggio is 0 and the redirect reports crediti=0.
            if (omaggio > 0 && w.Commercio.Crediti.PerChiave("omaggio:" + esito.ContoId) is null)
                w.Commercio.Crediti.Accredita(esito.ContoId, omaggio, TipoMovimento.Omaggio,
                    "crediti di benvenuto, per provare", "omaggio:" + esito.ContoId);
            return Results.Redirect($"/?verifica=ok&crediti={omaggio}");
        });
        app.MapPost("/api/accesso", (Workbench w, HttpContext ctx, CredenzialiRequest request) =>
        {
            // Wrong credentials give 401. A suspended account gives 400 and receives no cookie.
            var esito = w.Commercio.Conti.Accedi(request.Email ?? "", request.Password ?? "");
            if (!esito.Riuscito)
                return Results.Json(new { errore = esito.Errore }, json, statusCode: StatusCodes.Status401Unauthorized);
            if (!esito.Conto.Attivo)
                return Results.BadRequest(new { error = "L'account è sospeso." });
            // The session token is stored in the account cookie, with options from OpzioniCookie
            // for this request.
            ctx.Response.Cookies.Append(CookieConto, esito.Gettone, OpzioniCookie(ctx));
            return Results.Json(new { conto = DescriviConto(w, esito.Conto) }, json);
        });
        app.MapPost("/api/conto/password", (Workbench w, HttpContext ctx, CambioPasswordRequest request) =>
        {
            var conto = ctx.Items[ElementoConto] as Conto;
            if (conto is null)
                return Results.Unauthorized();
            // A null result means the change succeeded; any text is returned as the 400 error.
            var errore = w.Commercio.Conti.CambiaPassword(conto.ContoId, request.Vecchia ?? "", request.Nuova ?? "");
            return errore is null
                ? Results.Json(new { messaggio = "Password cambiata: le altre sessioni del conto sono chiuse." }, json)
                : Results.BadRequest(new { error = errore });
        });
        app.MapGet("/api/conti", (Workbench w, HttpContext ctx) =>
        {
            // Listing accounts is for the owner only; principale marks the caller's own entry.
            if (!ETitolare(w, ctx)) return SoloIlTitolare("I conti");
            var conto = ctx.Items[ElementoConto] as Conto;
            return Results.Json(new
            {
                conti = w.Commercio.Conti.Elenco().Select(c => new
                {
                    id = c.ContoId,
                    email = c.Email,
                    ruolo = c.Ruolo,
                    attivo = c.Attivo,
                    creatoIl = c.CreatoIl,
                    principale = c.ContoId == conto?.ContoId
                })
            }, json);
        });
        app.MapPost("/api/conti/{contoId}/ruolo", (Workbench w, HttpContext ctx, string contoId, RuoloRequest request) =>
        {
            if (!ETitolare(w, ctx)) return SoloIlTitolare("I ruoli");
            var errore = w.Commercio.Conti.ImpostaRuolo(contoId, request.Ruolo ?? "");
            return errore is null ? Results.NoContent() : Results.BadRequest(new { error = errore });
        });
        app.MapPost("/api/conti/{contoId}/stato", (Workbench w, HttpContext ctx, string contoId, StatoContoRequest request) =>
        {
            if (!ETitolare(w, ctx)) return SoloIlTitolare("I conti");
            var errore = w.Commercio.Conti.ImpostaAttivo(contoId, request.Attivo);
            return errore is null ? Results.NoContent() : Results.BadRequest(new { error = errore });
        });
        app.MapPost("/api/conti/{contoId}/crediti", (Workbench w, HttpContext ctx, string contoId,
                RettificaRequest request) =>
        {
            if (!ETitolare(w, ctx)) return SoloIlTitolare("I crediti");
            try
            {
                // Each adjustment gets a fresh GUID key, so two identical adjustments are kept as
                // separate movements; an ArgumentException from Accredita becomes a 400.
                w.Commercio.Crediti.Accredita(contoId, request.Crediti, TipoMovimento.Rettifica,
                    request.Motivo ?? "", "rettifica:" + Guid.NewGuid().ToString("n"));
            }
            catch (ArgumentException e)
            {
                return Results.BadRequest(new { error = e.Message });
            }
            return Results.Json(new { saldo = w.Commercio.Crediti.Saldo(contoId),
                messaggio = "Credito accreditato dall'amministratore." }, json);
        });
        app.MapPost("/api/uscita", (Workbench w, HttpContext ctx) =>
        {
            // The server session is ended only when the cookie carries a token, but the cookie is
            // deleted in every case.
            if (ctx.Request.Cookies[CookieConto] is { Length: > 0 } gettone)
                w.Commercio.Conti.Esci(gettone);
            ctx.Response.Cookies.Delete(CookieConto);
            return Results.NoContent();
        });
        app.MapGet("/api/conto", (Workbench w, HttpContext ctx) =>
        {
            var conto = ctx.Items[ElementoConto] as Zalvoro.V2.Commerce.Conto;
            return conto is null ? Results.Unauthorized() : Results.Json(DescriviConto(w, conto), json);
        });

        // I gruppi di rotte, ciascuno registrato una volta sola.
        MappaGruppi(app, modalita, collegata, dataRoot, indirizzoPortale, IndirizzoPubblicoDi);
        if (modalita == ModalitaServizio.Portale)
        {
            var pagamenti = app.Services.GetRequiredService<Workbench>().Pagamenti;
            // A null Spenti means payments are active; the line reports test or live mode, whether
            // the webhook secret is present, and who may buy.
            if (pagamenti.Spenti is null)
                Console.Error.WriteLine(
                    $"Pagamenti: Stripe in modalità {(pagamenti.InProva ? "test" : "live")}; segreto del webhook {(pagamenti.WebhookConfigurato ? "presente" : "ASSENTE: solo riconciliazione")}; " +
                    (pagamenti.InProva
                        ? $"comprano il titolare e {pagamenti.ContiDiProva.Count} conti di prova dichiarati."
                        : "acquisti aperti ai clienti con requisiti di vendita verificati."));
            else
                Console.Error.WriteLine($"Pagamenti: spenti — {pagamenti.Spenti}");
            // Without a public address, email links and Stripe returns are built only for local
            // requests.
            if (string.IsNullOrWhiteSpace(indirizzoConfigurato))
                Console.Error.WriteLine("Indirizzo pubblico: NON configurato (Zalvoro:Portale:IndirizzoPubblico). Link delle email e ritorni da Stripe si costruiscono solo per le richieste locali; da fuori rispondono «non disponibile».");
        }
        // The app is returned unstarted; the caller decides when to run it.
        return app;
    }
}
