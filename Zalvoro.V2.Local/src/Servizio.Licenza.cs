/*
 * Maps the licence routes of the workstation: the rights summary, the licence state with its gate,
 * asking the portal for a trial licence, binding the trial to a project, and loading a .license
 * file. Each handler reads the Workbench at request time and answers through ComeJson, or through
 * Results.Json when it needs a status code. StatoPerIMuri builds the state object shared by the
 * GET of /api/licenza and the trial-project binding. The fields collegata and indirizzoPortale
 * decide whether a trial may be requested and which portal address goes with the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

public static partial class Servizio
{
    private sealed partial class Rotte
    {
        /// <summary>
        /// The handlers read collegata and indirizzoPortale from this instance when a request
        /// arrives, so both fields must hold their values before the first request, not just before
        /// this call.
        /// </summary>
        internal void MappaLicenza()
        {
            app.MapGet("/api/diritti", async (QuadroDiritti q, CancellationToken ct) =>
            {
                // The rights summary is read afresh on every request, so the answer follows any
                // licence change without restarting.
                Quadro quadro = await q.LeggiAsync(ct);
                // Enum values go out through ToString, so the client gets their names whatever the
                // serializer options do with enums.
                string[] servono = quadro.Servono.Select(static d => d.ToString()).ToArray();
                var tutti = quadro.Tutti.Select(static e => new
                {
                    quale = e.Quale.ToString(),
                    stato = e.Stato.ToString(),
                    consente = e.Consente,
                    verificato = e.Verificato,
                    motivo = e.Motivo,
                    dettaglio = e.Dettaglio,
                }).ToArray();
                return ComeJson(new
                {
                    modo = quadro.Modo.ToString(),
                    apiVenduteDaZalvoro = quadro.ApiVenduteDaZalvoro,
                    siPuoLavorare = quadro.SiPuoLavorare,
                    perche = QuadroDiritti.Perche(quadro),
                    servono,
                    tutti,
                });
            });

            // Lo stato della licenza, con il cancello.
            app.MapGet("/api/licenza", async (Workbench w, CancellationToken ct) =>
            {
                // Il cancello si interroga anche a vuoto.
                try { await w.Cancello.ControllaAsync(null, ct); }
                catch (LavoroNonConsentito) { }
                // Any LavoroNonConsentito from the probe with no project is swallowed, so this
                // route always answers 200. A closed gate shows up in the state instead, through
                // Giudica inside StatoPerIMuri. The note is empty, so messaggioPrima is "".
                return ComeJson(StatoPerIMuri(w, ""));
            });

            // Usa una Licenza Prova. Il processo autenticato con il conto Zalvoro presso il
            // portale la chiede e ne riceve una in cambio.
            app.MapPost("/api/licenza/prova", async (Workbench w, HttpContext ctx, CancellationToken ct) =>
            {
                // The licence state is read before the connection check because the not-connected
                // message needs the machine code and where it came from.
                StatoLicenzaZalvoro quella = w.Licenza.Guarda();
                // A workstation not linked to a portal gets 409 with case "non-collegata", and
                // nothing is sent anywhere.
                if (!collegata)
                {
                    return Microsoft.AspNetCore.Http.Results.Json(
                        new
                        {
                            messaggio = MessaggiDelCancello.NonCollegata(
                                IndirizzoDelPortale.PerLaProva(null),
                                quella.CodiceMacchina, quella.FonteCodice),
                            caso = "non-collegata",
                        }, statusCode: 409);
                }
                // A non-null result from the pre-checks ends the request with that result's own
                // status and case, before the portal session is even looked at.
                EsitoRichiestaProva? prima = await RichiestaDellaProva.PrimaDiChiedereAsync(w, ct);
                if (prima is not null)
                    return Microsoft.AspNetCore.Http.Results.Json(
                        new { messaggio = prima.Messaggio, caso = prima.Caso },
                        statusCode: prima.Stato);

                SessionePortale sessione = ctx.RequestServices.GetRequiredService<SessionePortale>();
                string? gettone = sessione.GettonePortale;
                // Without a portal token the answer is 401 with case "sessione", and the portal is
                // never contacted.
                if (gettone is null)
                    return Microsoft.AspNetCore.Http.Results.Json(new { messaggio = "Serve l'accesso al conto del portale per chiedere la prova.", caso = "sessione" }, statusCode: 401);
                ClientePortale cliente = ctx.RequestServices.GetRequiredService<ClientePortale>();

                // The Invio callback posts the fingerprint and the name to /api/mie-licenze/prova
                // with the session token. AttivaAsync decides whether and when to call it.
                EsitoRichiestaProva esito = await RichiestaDellaProva.AttivaAsync(
                    w,
                    new RichiestaDellaProva.Invio(
                        (impronta, nome, c) => cliente.InviaAsync(
                            "/api/mie-licenze/prova", gettone,
                            new { impronta, nome }, c)),
                    indirizzoPortale,
                    ct);

                // After the session is closed, GettonePortale is expected to be null, so a retry
                // stops at the 401 "sessione" branch above.
                if (esito.Stato == 401) sessione.Chiudi();            // il gettone non è più valido
                // A failure passes on the portal's status and case unchanged. On success, Caricata
                // and InUso are read without a null check.
                if (!esito.Fatta)
                    return Microsoft.AspNetCore.Http.Results.Json(
                        new { messaggio = esito.Messaggio, caso = esito.Caso }, statusCode: esito.Stato);
                return ComeJson(new
                {
                    caricata = DescriviStatoLicenza(esito.Caricata!),
                    inUso = DescriviStatoLicenza(esito.InUso!),
                    messaggio = esito.Messaggio,
                });
            });

            // Lega alla prova il progetto appena creato.
            app.MapPost("/api/licenza/prova/progetto", async (Workbench w, LegaProgettoRequest r, CancellationToken ct) =>
            {
                // A blank or unknown project id gets 404 before the gate is touched.
                if (string.IsNullOrWhiteSpace(r.ProgettoId) || w.Store.GetProject(r.ProgettoId) is null)
                    return Microsoft.AspNetCore.Http.Results.NotFound(new { messaggio = "Progetto sconosciuto." });
                try
                {
                    // The string returned by the binding becomes messaggioPrima in the state that
                    // is sent back.
                    string prima = await w.Cancello.LegaProvaAsync(r.ProgettoId, ct);
                    return ComeJson(StatoPerIMuri(w, prima));
                }
                catch (LavoroNonConsentito ex) when (ex.Rifiuto.Caso == "ora")
                {
                    // Only a refusal with case "ora" becomes 503. Any other LavoroNonConsentito is
                    // not caught here.
                    return Microsoft.AspNetCore.Http.Results.Json(
                        new { messaggio = ex.Message, rifiuto = DescriviRifiuto(ex.Rifiuto) }, statusCode: 503);
                }
            });

            // Carica un file .license (il testo è nel JSON).
            app.MapPost("/api/licenza", (Workbench w, CaricaLicenzaRequest r) =>
            {
                (StatoLicenzaZalvoro messo, StatoLicenzaZalvoro vince) = w.Licenza.Carica(r.Testo ?? "");
                // Carica returns both the file just loaded and the licence that now wins. A
                // missing text is loaded as "". An invalid file gets 400 with its reason, or with
                // the fixed sentence when the reason is empty.
                if (!messo.Vale)
                {
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new
                    {
                        messaggio = messo.Esito.Motivo.Length > 0 ? messo.Esito.Motivo
                            : "Questo file non vale su questa macchina.",
                    });
                }
                // Both licences are returned because a valid file may still not be the one in use,
                // and the message is built from the two together.
                return ComeJson(new
                {
                    caricata = DescriviStatoLicenza(messo),
                    inUso = DescriviStatoLicenza(vince),
                    messaggio = MessaggiDelCancello.DopoIlCaricamento(messo, vince),
                });
            });
        }

        /// <summary>Lo stato della licenza e del cancello nella risposta che chiede lo stato.</summary>
        private object StatoPerIMuri(Workbench w, string nota = "")
        {
            StatoLicenzaZalvoro stato = w.Licenza.Guarda();
            // The gate is judged with no project. Null means open, which gives cancelloAperto
            // true, an empty messaggio and rifiuto null.
            RifiutoDelCancello? cancello = w.Cancello.Giudica(null);
            (string licenzaId, string progettoId, bool scaduta)? provato = w.Cancello.ProgettoDellaProva();
            TimeSpan? resta = w.Cancello.FinoAllaFineDellaProva();
            // restanoGiorni rounds up and never goes below zero. For example, 2.1 days left gives
            // 3, and -1.5 days gives Ceiling -1, clamped to 0. provaAttiva needs a trial-only
            // licence that is not waiting to be verified.
            return new
            {
                caricata = stato.Vale,
                stato = stato.Esito.Stato.ToString(),
                motivo = stato.Esito.Motivo,
                dettaglio = stato.Esito.Dettaglio,
                intestatario = stato.Corpo?.Intestatario ?? "",
                moduli = stato.Moduli,
                scadeIl = stato.Corpo?.ScadeIl,
                codiceMacchina = stato.CodiceMacchina,
                fonteCodice = stato.FonteCodice,
                notaCodice = stato.NotaCodice,
                cartella = stato.Cartella,
                file = stato.File.Length > 0 ? Path.GetFileName(stato.File) : "",
                soloProva = stato.SoloProva,
                limiteProgetti = stato.LimiteProgetti,
                caso = stato.Caso,
                finisceIl = stato.FinisceIl,
                prova = provato is null ? null : new
                {
                    licenzaId = provato.Value.licenzaId,
                    progettoId = provato.Value.progettoId,
                    scaduta = provato.Value.scaduta,
                },
                provaAttiva = stato.SoloProva && !stato.OraDaVerificare,
                restanoGiorni = resta is null ? (int?)null : Math.Max(0, (int)Math.Ceiling(resta.Value.TotalDays)),
                scadenzaMessaggio = resta is null ? (string?)null : MessaggiDelCancello.Restano(resta.Value),
                cancelloAperto = cancello is null,
                messaggio = cancello?.Messaggio ?? "",
                rifiuto = cancello is null ? null : DescriviRifiuto(cancello),
                collegata,
                pronta = RichiestaDellaProva.DaOffrire(stato, collegata),
                messaggioPrima = nota,
            };
        }
    }
}
