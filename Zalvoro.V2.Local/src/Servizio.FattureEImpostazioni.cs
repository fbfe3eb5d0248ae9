/*
 * Serves the billing, invoice, credit top-up, Stripe notice and owner settings endpoints, turning
 * calls on `w.Commercio` and `w.Pagamenti` into HTTP results. Most handlers first resolve the
 * caller's account from the `zalvoro_sessione` cookie through `Conti.DaGettone` and stop with 401
 * or 403 when that yields nothing. Owner-only actions check either the role string `titolare` or
 * `ETitolare`. Successful payloads go out through `ComeJson`. Failures are JSON objects with an
 * `errore` field and an explicit status. Domain exceptions thrown by the commerce layer are mapped
 * to 400, 409 or 502 rather than propagated.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

public static partial class Servizio
{
    private sealed partial class Ambito
    {
        /// <summary>
        /// Three outcomes: 401 without a valid session, 404 with a message when the account has no
        /// billing data stored yet, otherwise the stored data as JSON.
        /// </summary>
        internal IResult LeggiCliente(Workbench w, HttpContext ctx)
        {
            Conto conto = w.Commercio.Conti.DaGettone(ctx.Request.Cookies["zalvoro_sessione"]);
            if (conto is null)
            {
                return Results.StatusCode(401);
            }
            DatiCliente cliente = w.Commercio.ClienteDi(conto.ContoId);
            if (cliente is null)
            {
                // Passing null serializer options keeps the default JSON settings; the 404 status
                // has to be given explicitly because `Results.Json` otherwise answers 200.
                return Results.Json(new { errore = "Dati di fatturazione non ancora inseriti." }, (System.Text.Json.JsonSerializerOptions)null, null, 404);
            }
            return ComeJson(cliente);
        }

        /// <summary>
        /// Stores the caller's billing data and, in portal mode only, also reports the VAT number
        /// check in the response.
        /// </summary>
        internal async Task<IResult> SalvaClienteAsync(Workbench w, HttpContext ctx, DatiCliente dati, CancellationToken ct)
        {
            Conto conto = w.Commercio.Conti.DaGettone(ctx.Request.Cookies["zalvoro_sessione"]);
            if (conto is null)
            {
                return Results.StatusCode(401);
            }
            try
            {
                // The portal check runs before `ImpostaCliente`, so when it throws
                // `DatiNonValidiException` nothing is stored and the caller gets 400 with the
                // exception message.
                if (modalita == ModalitaServizio.Portale)
                {
                    Anagrafiche.ControllaPerIlPortale(dati);
                }
                w.Commercio.ImpostaCliente(conto.ContoId, dati);
            }
            catch (DatiNonValidiException ex)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
            // Outside portal mode the reply is just the submitted data, with no VAT verification
            // attempted.
            if (modalita != ModalitaServizio.Portale)
            {
                return ComeJson(dati);
            }
            PartitaIvaVerificata verifica;
            // Online verification is rate-limited per account under the key
            // `partita-iva|<ContoId>`, six requests per rolling hour. For example, the seventh
            // save within the hour takes the else branch, which passes no `IVerificaVies` and so
            // makes no remote check from here.
            if (ctx.RequestServices.GetRequiredService<LimiteRichieste>().Chiedi("partita-iva|" + conto.ContoId, 6, TimeSpan.FromHours(1)).Consentito)
            {
                verifica = await w.Commercio.PartiteIva.VerificaAsync(conto.ContoId, dati, ctx.RequestServices.GetRequiredService<IVerificaVies>(), ct, true);
            }
            else
            {
                verifica = w.Commercio.PartiteIva.Per(conto.ContoId, dati);
            }
            // Echoes the billing fields one by one and adds `VerificaPartitaIva`, the verification
            // result translated by `AccettazioneDelPortale.PartitaIva`.
            return ComeJson(new
            {
                dati.Azienda,
                dati.Denominazione,
                dati.PartitaIva,
                dati.CodiceFiscale,
                dati.Indirizzo,
                dati.Cap,
                dati.Comune,
                dati.Provincia,
                dati.Nazione,
                dati.CodiceDestinatario,
                dati.Pec,
                VerificaPartitaIva = AccettazioneDelPortale.PartitaIva(verifica)
            });
        }

        /// <summary>
        /// The owner role passes a null account filter and so lists invoices of every account; any
        /// other role lists only its own. Either way at most 50 come back, and only the client's
        /// denomination is exposed.
        /// </summary>
        internal IResult ElencoFatture(Workbench w, HttpContext ctx)
        {
            Conto conto = w.Commercio.Conti.DaGettone(ctx.Request.Cookies["zalvoro_sessione"]);
            if (conto is null)
            {
                return Results.StatusCode(401);
            }
            var fatture = w.Commercio.Fatture.Elenco(conto.Ruolo == "titolare" ? null : conto.ContoId, 50);
            return ComeJson(fatture.Select(f => new
            {
                f.NumeroDocumento,
                f.Data,
                f.Descrizione,
                f.Crediti,
                f.Imponibile,
                f.Aliquota,
                f.Imposta,
                f.Totale,
                f.Natura,
                Cliente = f.Cliente.Denominazione
            }));
        }

        /// <summary>
        /// A missing session and a non-owner role both give 403 here, not 401.
        /// </summary>
        internal IResult FattureSospese(Workbench w, HttpContext ctx)
        {
            Conto conto = w.Commercio.Conti.DaGettone(ctx.Request.Cookies["zalvoro_sessione"]);
            if (conto is null || conto.Ruolo != "titolare")
            {
                return Results.StatusCode(403);
            }
            return ComeJson(w.Commercio.Fatture.Sospese(true));
        }

        /// <summary>
        /// The number string is built by `Fatture.Formatta` from year and sequence. Unknown numbers
        /// give 404 before ownership is checked; a non-owner asking for another account's invoice
        /// gets 403.
        /// </summary>
        internal IResult ScaricaFattura(Workbench w, HttpContext ctx, int anno, int numero, string formato)
        {
            Conto conto = w.Commercio.Conti.DaGettone(ctx.Request.Cookies["zalvoro_sessione"]);
            if (conto is null)
            {
                return Results.StatusCode(401);
            }
            Fattura fattura = w.Commercio.Fatture.PerNumero(Fatture.Formatta(anno, numero));
            if (fattura is null)
            {
                return Results.NotFound();
            }
            if (conto.Ruolo != "titolare" && fattura.ContoId != conto.ContoId)
            {
                return Results.StatusCode(403);
            }
            // A null format means JSON, and matching ignores case. `xml` is a UTF-8 file download
            // named by `FatturaXml.NomeFile`, `html` and `stampa` both render the same HTML, and
            // any other value falls back to JSON.
            switch ((formato ?? "json").ToLowerInvariant())
            {
                case "xml":
                    return Results.File(Encoding.UTF8.GetBytes(FatturaXml.Genera(fattura)), "application/xml", FatturaXml.NomeFile(fattura));
                case "html":
                case "stampa":
                    return Results.Text(FatturaHtml.Genera(fattura), "text/html");
                default:
                    return ComeJson(fattura);
            }
        }

        /// <summary>
        /// Opens a Stripe payment session for a credit package. It refuses with 409 when credit
        /// mode is off and with 503 when no public address is known, since the return URLs are
        /// built from that address.
        /// </summary>
        internal async Task<IResult> AvviaRicaricaAsync(Workbench w, HttpContext ctx, System.Net.Http.IHttpClientFactory http, RicaricaRequest r, CancellationToken ct)
        {
            Conto conto = w.Commercio.Conti.DaGettone(ctx.Request.Cookies["zalvoro_sessione"]);
            if (conto is null)
            {
                return Results.StatusCode(401);
            }
            if (!w.Commercio.Impostazioni.CreditiAttivi)
            {
                return Results.Json(new { errore = "La modalità a crediti è spenta: il consumo del modello non passa da noi e non c'è niente da ricaricare." }, (System.Text.Json.JsonSerializerOptions)null, null, 409);
            }
            string indirizzo = IndirizzoPubblico(ctx);
            if (indirizzo == null)
            {
                return Results.Json(new { errore = "Il pagamento online non è disponibile in questo momento: riprova più tardi o scrivici." }, (System.Text.Json.JsonSerializerOptions)null, null, 503);
            }
            try
            {
                // The redirect URLs carry `ricarica=ok` or `ricarica=annullata` on the public
                // root. The HTTP client is handed over as a factory for the named `stripe` client
                // rather than as an instance.
                SessionePagamento sessione = await w.AvviaRicaricaAsync(r.Pacchetto, conto, indirizzo + "/?ricarica=ok", indirizzo + "/?ricarica=annullata", () => http.CreateClient("stripe"), ct);
                // Only the session id and checkout URL are returned; this handler adds no credit
                // itself.
                return ComeJson(new
                {
                    sessione.Id,
                    sessione.Url,
                    Nota = "Il credito viene accreditato dopo il pagamento, con l'avviso firmato di Stripe."
                });
            }
            catch (VenditaNonAmmessaException ex)
            {
                // A refused sale answers 409 and includes the rejection case, so the client can
                // tell why it was refused; an `ArgumentException` answers 400.
                return Results.Json(new { errore = ex.Message, caso = ex.Rifiuto.Caso }, (System.Text.Json.JsonSerializerOptions)null, null, 409);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
            catch (StripeException ex)
            {
                // `RegistraErrore` yields a reference that appears both in the log line and in the
                // user-facing 502 message, so a support request can be matched to the log.
                string riferimento = w.Pagamenti.RegistraErrore("ricarica", ex.Message);
                app.Logger.LogWarning("Stripe, ricarica (riferimento {Riferimento}): {Motivo}", riferimento, ex.Message);
                return Results.Json(new
                {
                    errore = "Il pagamento non è partito: riprova fra qualche minuto o scrivici indicando il riferimento " + riferimento + ".",
                    riferimento
                }, (System.Text.Json.JsonSerializerOptions)null, null, 502);
            }
        }

        /// <summary>
        /// Stripe's notice endpoint uses no session cookie. The raw body is read as a string and
        /// handed over unparsed together with the `Stripe-Signature` header, since Stripe signs the
        /// exact payload bytes.
        /// </summary>
        internal async Task<IResult> AvvisoStripeAsync(Workbench w, HttpContext ctx, CancellationToken ct)
        {
            using StreamReader lettore = new StreamReader(ctx.Request.Body);
            // Any status other than 200 returned by `AvvisoAsync` is relayed unchanged, with the
            // message placed under `errore`.
            string corpo = await lettore.ReadToEndAsync(ct);
            (int stato, string messaggio) = await w.Pagamenti.AvvisoAsync(corpo, (string)ctx.Request.Headers["Stripe-Signature"], ct);
            return stato == 200
                ? ComeJson(new { messaggio })
                : Results.Json(new { errore = messaggio }, (System.Text.Json.JsonSerializerOptions)null, null, stato);
        }

        /// <summary>
        /// Reports current settings plus configuration state: Tia availability, e-mail, Stripe and
        /// webhook presence as booleans, and the tariff list. The method itself checks no session
        /// or role.
        /// </summary>
        internal IResult LeggiImpostazioni(Workbench w, HttpContext ctx)
        {
            var impostazioni = w.Commercio.Impostazioni;
            return ComeJson(new
            {
                Tia = impostazioni.Tia.ToString(),
                VersioniAmmesse = Impostazioni.VersioniAmmesse,
                VersioniInstallate = PonteTia.VersioniInstallate(),
                TiaDisponibile = w.StatoDelTia == StatoTia.Reale,
                StatoTia = w.StatoDelTia.ToString(),
                w.MotivoTiaIndisponibile,
                impostazioni.TiaSimulato,
                impostazioni.CartellaCopieTia,
                impostazioni.CreditiAttivi,
                impostazioni.Moltiplicatore,
                impostazioni.RegistrazioneAperta,
                impostazioni.CreditiOmaggio,
                Tariffe = w.Commercio.Tariffe(),
                EmailConfigurata = ctx.RequestServices.GetRequiredService<IInvioEmail>().Configurato,
                StripeConfigurato = !string.IsNullOrWhiteSpace(w.Options.ChiaveStripe),
                PagamentiAttivi = w.Pagamenti.Attivi,
                PagamentiSpenti = w.Pagamenti.Spenti,
                WebhookStripeConfigurato = !string.IsNullOrWhiteSpace(w.Options.SegretoWebhookStripe),
                Nota = "Le chiavi Stripe si leggono dall'ambiente e non vengono mai scritte: qui compare solo se ci sono."
            });
        }

        /// <summary>
        /// Owner-only partial update: each field is applied only when present in the request, and
        /// each setter is stamped with `w.Clock.Now`.
        /// </summary>
        internal async Task<IResult> SalvaImpostazioniAsync(Workbench w, HttpContext ctx, ImpostazioniRequest r, CancellationToken ct)
        {
            if (!ETitolare(w, ctx))
            {
                return SoloIlTitolare("Le impostazioni");
            }
            // A change to any Tia-related field (`Tia`, `CopieTia` or `TiaSimulato`) first calls
            // `InvalidaTia`. If that throws `InvalidOperationException`, the answer is 409 and no
            // setting is touched.
            if (!string.IsNullOrEmpty(r.Tia) || r.CopieTia != null || r.TiaSimulato.HasValue)
            {
                try
                {
                    w.InvalidaTia();
                }
                catch (InvalidOperationException ex)
                {
                    return Results.Conflict(new { errore = ex.Message });
                }
            }
            try
            {
                var impostazioni = w.Commercio.Impostazioni;
                // An empty `Tia` string counts as absent. `CopieTia`, by contrast, is checked only
                // for null, so an empty string is passed on to the setter.
                if (!string.IsNullOrEmpty(r.Tia))
                {
                    impostazioni.ImpostaTia(r.Tia, w.Clock.Now);
                }
                if (r.CreditiAttivi.HasValue)
                {
                    impostazioni.ImpostaCrediti(r.CreditiAttivi.Value, w.Clock.Now);
                }
                if (r.Moltiplicatore.HasValue)
                {
                    impostazioni.ImpostaMoltiplicatore(r.Moltiplicatore.Value, w.Clock.Now);
                }
                if (r.RegistrazioneAperta.HasValue)
                {
                    impostazioni.ImpostaRegistrazioneAperta(r.RegistrazioneAperta.Value, w.Clock.Now);
                }
                if (r.CreditiOmaggio.HasValue)
                {
                    impostazioni.ImpostaCreditiOmaggio(r.CreditiOmaggio.Value, w.Clock.Now);
                }
                if (r.CopieTia != null)
                {
                    impostazioni.ImpostaCartellaCopieTia(r.CopieTia, w.Clock.Now);
                }
                if (r.TiaSimulato.HasValue)
                {
                    impostazioni.ImpostaTiaSimulato(r.TiaSimulato.Value, w.Clock.Now);
                }
                return ComeJson(new
                {
                    Tia = impostazioni.Tia.ToString(),
                    TiaDisponibile = w.StatoDelTia == StatoTia.Reale,
                    StatoTia = w.StatoDelTia.ToString(),
                    w.MotivoTiaIndisponibile,
                    impostazioni.TiaSimulato,
                    impostazioni.CartellaCopieTia,
                    impostazioni.CreditiAttivi,
                    impostazioni.Moltiplicatore,
                    impostazioni.RegistrazioneAperta,
                    impostazioni.CreditiOmaggio
                });
            }
            catch (ArgumentException ex)
            {
                // Setters run in the order written, so those before the one that threw
                // `ArgumentException` have already taken effect when the 400 goes out.
                return Results.BadRequest(new { errore = ex.Message });
            }
        }

        /// <summary>
        /// Owner-only. It builds the tariff stamped with today's date from the workbench clock,
        /// stores it, and returns the whole tariff list; an `ArgumentException` from the
        /// constructor or the store becomes 400.
        /// </summary>
        internal async Task<IResult> SalvaTariffaAsync(Workbench w, HttpContext ctx, TariffaRequest r, CancellationToken ct)
        {
            if (!ETitolare(w, ctx))
            {
                return SoloIlTitolare("Le tariffe");
            }
            try
            {
                w.Commercio.ImpostaTariffa(new Tariffa(r.Provider, r.Modello, r.InputPerMilione, r.OutputPerMilione, r.Valuta, r.Fonte, DateOnly.FromDateTime(w.Clock.Now.Date)));
                return ComeJson(w.Commercio.Tariffe());
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
        }
    }
}
