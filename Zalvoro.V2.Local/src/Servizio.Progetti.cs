/*
 * Maps the project routes of RotteDeiProgetti: projects and builders, documents, consent modes,
 * synoptic pages and objects, folder, artifacts, S7 settings, permissions, conversations and
 * activities. Some handlers are private methods here and the rest are methods on gestori, wrapped
 * in explicit Func types so minimal APIs bind their parameters by the target method's parameter
 * names. One SemaphoreSlim, created in MappaProgetti, is shared by the PLC communication routes
 * and the S7 test route. Handlers that call into the store turn ArgumentException into 400 and,
 * where caught, InvalidOperationException into 409.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Zalvoro.V2.Core;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

public static partial class Servizio
{
    private sealed partial class RotteDeiProgetti
    {
        internal void MappaProgetti()
        {
            // Has one slot, so only one holder at a time. The same instance goes to
            // ComunicazionePlcApi and to the S7 test route, so they share that single count. Each
            // call to MappaProgetti creates a new one.
            var testS7InCorso = new SemaphoreSlim(1, 1);
            app.MapGet("/api/progetti", ElencaProgetti);
            app.MapPost("/api/progetti", CreaProgetto);
            app.MapGet("/api/costruttori", ElencaCostruttori);
            app.MapPost("/api/progetti/{id}/costruttore", ImpostaCostruttore);
            app.MapGet("/api/progetti/{id}", LeggiProgetto);
            app.MapGet("/api/progetti/{id}/documenti", ElencaDocumenti);
            app.MapPost("/api/progetti/{id}/documenti", ImportaDocumento);
            app.MapGet("/api/progetti/{id}/modalita", LeggiModalita);
            app.MapPost("/api/progetti/{id}/modalita", ImpostaModalita);
            app.MapGet("/api/progetti/{id}/sinottico", LeggiSinottico);
            app.MapGet("/api/progetti/{id}/sinottico/{pagina}", AnteprimaPagina);
            app.MapPost("/api/progetti/{id}/sinottico/oggetti/{oggetto}/posizione", SpostaOggetto);
            app.MapPost("/api/progetti/{id}/sinottico/oggetti/{oggetto}/dimensione", RidimensionaOggetto);
            // The Func wrapper fixes the delegate's parameter list. Route values such as id,
            // pagina and oggetto bind by the names of the target method's parameters, not by their
            // position here.
            app.MapPost("/api/progetti/{id}/sinottico/{pagina}/oggetti",
                new Func<Workbench, string, string, NuovoOggettoRequest, IResult>(gestori.AggiungiOggetto));
            app.MapDelete("/api/progetti/{id}/sinottico/oggetti/{oggetto}",
                new Func<Workbench, string, string, IResult>(EliminaOggetto));
            app.MapPost("/api/progetti/{id}/sinottico/oggetti/{oggetto}/legami",
                new Func<Workbench, string, string, LegameRequest, IResult>(gestori.Collega));
            app.MapDelete("/api/progetti/{id}/sinottico/oggetti/{oggetto}/legami/{porta}",
                new Func<Workbench, string, string, string, IResult>(Scollega));
            app.MapGet("/api/progetti/{id}/sinottico/simboli",
                new Func<Workbench, string, IResult>(gestori.CatalogoSimboli));
            app.MapGet("/api/progetti/{id}/tag",
                new Func<Workbench, string, IResult>(gestori.ElencoTag));
            app.MapGet("/api/progetti/{id}/cartella",
                new Func<Workbench, string, IResult>(gestori.LeggiCartella));
            app.MapPost("/api/progetti/{id}/cartella",
                new Func<Workbench, string, CartellaRequest, IResult>(gestori.DichiaraCartella));
            app.MapPost("/api/progetti/{id}/cartella/aggiorna",
                new Func<Workbench, string, RevisioneRequest, IResult>(gestori.AggiornaCartella));
            app.MapDelete("/api/progetti/{id}/cartella",
                new Func<Workbench, string, IResult>(DimenticaCartella));
            app.MapGet("/api/progetti/{id}/artefatti",
                new Func<Workbench, string, IResult>(gestori.ElencoArtefatti));
            app.MapGet("/api/progetti/{id}/artefatti/{artefattoId}",
                new Func<Workbench, string, string, IResult>(gestori.LeggiArtefatto));
            app.MapGet("/api/progetti/{id}/artefatti/{artefattoId}/file",
                new Func<Workbench, string, string, IResult>(FileDellArtefatto));
            app.MapPost("/api/progetti/{id}/aspetto",
                new Func<Workbench, string, AspettoRequest, IResult>(gestori.CambiaAspetto));
            app.MapGet("/api/progetti/{id}/domande",
                new Func<Workbench, string, IResult>(gestori.DomandeAperte));
            app.MapGet("/api/progetti/{id}/fatti",
                new Func<Workbench, string, IResult>(gestori.FattiDelProgetto));
            app.MapGet("/api/progetti/{id}/permessi",
                new Func<Workbench, string, IResult>(gestori.PermessiDelProgetto));
            ComunicazionePlcApi.MappaComunicazionePlc(app, testS7InCorso);
            app.MapGet("/api/progetti/{id}/s7",
                new Func<Workbench, string, IResult>(gestori.LeggiS7));
            app.MapPost("/api/progetti/{id}/s7",
                new Func<Workbench, string, S7Request, IResult>(gestori.DichiaraS7));
            // Written as a lambda rather than a method group so the shared semaphore can be passed
            // along with the bound route and body values.
            app.MapPost("/api/progetti/{id}/s7/test",
                (Workbench w, string id, TestS7Request r, CancellationToken ct) => TestS7InternoAsync(testS7InCorso, w, id, r, ct));
            app.MapDelete("/api/progetti/{id}/s7",
                new Func<Workbench, string, IResult>(TogliS7));
            app.MapPost("/api/progetti/{id}/permessi",
                new Func<Workbench, string, GrantRequest, IResult>(gestori.Concedi));
            app.MapDelete("/api/progetti/{id}/permessi/{grantId}",
                new Func<Workbench, string, string, string, IResult>(RevocaPermesso));
            app.MapGet("/api/progetti/{id}/conversazioni",
                new Func<Workbench, string, IResult>(gestori.ElencoConversazioni));
            app.MapPost("/api/progetti/{id}/conversazioni",
                new Func<Workbench, string, TitleRequest, IResult>(gestori.NuovaConversazione));
            app.MapGet("/api/conversazioni/{id}/attivita",
                new Func<Workbench, string, IResult>(gestori.ElencoLavori));
            app.MapPost("/api/conversazioni/{id}/messaggi",
                new Func<Workbench, string, MessageRequest, CancellationToken, Task<IResult>>(gestori.InviaMessaggio));
            app.MapGet("/api/attivita/{id}",
                new Func<Workbench, string, IResult>(gestori.LeggiLavoro));
            app.MapGet("/api/attivita/{id}/eventi",
                new Func<Workbench, string, IResult>(gestori.EventiDelLavoro));
            // Besides the route id and the IntensitaRequest body, Riprendi takes
            // ComposizioneAgente and QuadroDiritti. Only one parameter can come from the body, so
            // these two are expected from the service container.
            app.MapPost("/api/attivita/{id}/riprendi",
                new Func<Workbench, ComposizioneAgente, QuadroDiritti, string, IntensitaRequest, CancellationToken, Task<IResult>>(gestori.Riprendi));
            app.MapGet("/api/attivita/{id}/autorizzazioni-pendenti",
                new Func<Workbench, string, IResult>(gestori.AssensiPendenti));
            app.MapPost("/api/attivita/{id}/autorizzazioni/{callId}/bottega",
                new Func<Workbench, string, string, GrantRequest, IResult>(gestori.ConcediBottega));
            app.MapPost("/api/attivita/{id}/autorizzazioni/{callId}/concedi",
                new Func<Workbench, string, string, GrantRequest, IResult>(gestori.ConcediPerRichiesta));
            app.MapPost("/api/attivita/{id}/autorizzazioni/{callId}/nega",
                new Func<Workbench, string, string, DenyRequest, IResult>(gestori.Nega));
            app.MapPost("/api/progetti/{id}/domande/rispondi",
                new Func<Workbench, string, AnswerRequest, IResult>(gestori.Rispondi));
            app.MapGet("/api/conversazioni/{id}/eventi",
                new Func<Workbench, string, IResult>(gestori.EventiDellaConversazione));
            app.MapGet("/api/attivita/{id}/consuntivo",
                new Func<Workbench, string, IResult>(gestori.Budget));
        }

        private IResult ElencaProgetti(Workbench w)
        {
            return ComeJson(w.Store.ListProjects());
        }

        /// <summary>
        /// Checks run in order: the name is required, and a given builder must be known to Profili,
        /// with the error listing every known id. Revision defaults to "0" and LegaLaProva to
        /// false.
        /// </summary>
        private async Task<IResult> CreaProgetto(Workbench w, CreateProjectRequest r, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(r.Nome))
                return Results.BadRequest(new { errore = "Nome del progetto obbligatorio." });
            if (!string.IsNullOrWhiteSpace(r.Costruttore)
                && w.Profili.Di(r.Costruttore) is null)
                return Results.BadRequest(new
                {
                    errore = $"Costruttore «{r.Costruttore}» sconosciuto. " +
                        $"Conosciuti: {string.Join(", ", w.Profili.Tutti.Select(x => x.Id))}.",
                });
            (Project p, string notaLocale) = await w.CreaProgettoAsync(
                r.Nome, r.Cliente ?? "", r.Revisione ?? "0",
                r.LegaLaProva ?? false, ct, r.Costruttore);
            // With an empty note the project is returned as is. Otherwise its fields are copied
            // into a new object beside notaLocale, so a property added to Project must also be
            // added to the list below to appear in this reply.
            if (notaLocale.Length == 0)
                return ComeJson(p);
            return ComeJson(new
            {
                p.ProjectId,
                p.TenantId,
                p.Name,
                p.Customer,
                p.Revision,
                p.RootPath,
                p.CreatedAt,
                p.Icona,
                p.Colore,
                p.Costruttore,
                notaLocale,
            });
        }

        private IResult ElencaCostruttori(Workbench w)
        {
            // Stato is turned into its name here, so the client gets text rather than the enum
            // value.
            return ComeJson(w.Profili.Tutti.Select(x => new
            {
                x.Id,
                x.Nome,
                x.Ambiente,
                x.PrefissoStrumenti,
                Stato = x.Stato.ToString(),
                x.NotaSulloStato,
            }).ToArray());
        }

        /// <summary>
        /// A null builder is passed as an empty string, leaving ImpostaCostruttore to decide what
        /// that means. ArgumentException becomes 400 and InvalidOperationException becomes 409; any
        /// other exception is not caught here.
        /// </summary>
        private IResult ImpostaCostruttore(Workbench w, string id, CostruttoreRequest r)
        {
            try
            {
                return ComeJson(w.ImpostaCostruttore(id, r.Costruttore ?? ""));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { errore = ex.Message });
            }
        }

        private IResult LeggiProgetto(Workbench w, string id)
        {
            Project? p = w.Store.GetProject(id);
            if (p is null)
                return Results.NotFound();
            return ComeJson(p);
        }

        private IResult ElencaDocumenti(Workbench w, string id)
        {
            // Does not check that the project exists, so an unknown id gets whatever ForProject
            // returns for it.
            return ComeJson(w.Documents.ForProject(id));
        }

        private IResult ImportaDocumento(Workbench w, string id, ImportRequest r)
        {
            Project? p = w.Store.GetProject(id);
            if (p is null)
                return Results.NotFound();
            try
            {
                // Revision defaults to "0" and the last two arguments are null. Any exception from
                // the import becomes a 400 carrying its message.
                ImportResult esito = w.Importer.Import(p, r.Percorso, r.Revisione ?? "0", null, null);
                return ComeJson(new
                {
                    documento = esito.Document,
                    giaPresente = esito.GiaPresente,
                    tentativiIstruzione = esito.InstructionAttempts
                        .Select(t => new { frammento = t.Item1, motivo = t.Item2 })
                        .ToArray(),
                    avviso = esito.GiaPresente
                        ? $"Questo contenuto era già importato come '{esito.Document.FileName}' (rev. {esito.Document.Revision}). Nulla è stato duplicato."
                        : esito.InstructionAttempts.Count > 0
                            ? "Il documento contiene testo che tenta di impartire istruzioni. È stato importato come dato e segnalato; non autorizza nulla."
                            : null,
                });
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
        }

        private IResult LeggiModalita(Workbench w, string id)
        {
            // Officina is offered only when w.Officina.Disponibile is true. PhysicalOperation is
            // reported separately as the class that always needs explicit consent.
            return ComeJson(new
            {
                attuale = w.Modalita.Per(id).ToString(),
                disponibili = Enum.GetValues<ModalitaAssenso>()
                    .Where(m => m != ModalitaAssenso.Officina || w.Officina.Disponibile)
                    .Select(m => new
                    {
                        nome = m.ToString(),
                        descrizione = Modalita.Descrizione(m),
                        automatiche = Modalita.Automatiche(m).Select(e => e.ToString()),
                    }),
                sempreEsplicita = EffectClass.PhysicalOperation.ToString(),
                nota = "Nessuna modalità autorizza un'operazione fisica: quella resta un assenso esplicito, per quei parametri esatti, valido una volta sola.",
            });
        }

        private IResult ImpostaModalita(Workbench w, string id, ModalitaRequest r)
        {
            if (w.Store.GetProject(id) is null)
                return Results.NotFound();
            // Parsing ignores case, so "officina" matches Officina. Enum.TryParse also accepts
            // numeric text. On failure, the error lists every enum name, including Officina.
            if (!Enum.TryParse(r.Modalita, true, out ModalitaAssenso scelta))
                return Results.BadRequest(new
                {
                    errore = "Modalità «" + r.Modalita + "» sconosciuta. Ammesse: "
                        + string.Join(", ", Enum.GetNames<ModalitaAssenso>()),
                });
            // Checked after parsing, so an Officina request on an installation without the module
            // gets its own message rather than the unknown-mode one.
            if (scelta == ModalitaAssenso.Officina && !w.Officina.Disponibile)
                return Results.BadRequest(new
                {
                    errore = "Il modo Officina richiede il modulo «officina» sulla licenza Zalvoro di questa installazione. Senza, non cambierebbe come si chiede l'assenso.",
                });
            w.Modalita.Imposta(id, scelta);
            return ComeJson(new
            {
                modalita = scelta.ToString(),
                descrizione = Modalita.Descrizione(scelta),
            });
        }

        private IResult LeggiSinottico(Workbench w, string id)
        {
            // Each page is reported with a count of its objects, which means Oggetti is called
            // once per page. Tags and missing translations are reported as counts only.
            return ComeJson(new
            {
                pagine = w.Sinottico.Pagine(id).Select(p => new
                {
                    p.PageId,
                    p.Nome,
                    p.Larghezza,
                    p.Altezza,
                    p.Ordine,
                    oggetti = w.Sinottico.Oggetti(p.PageId).Count,
                }).ToArray(),
                dispositivi = w.Modello.Dispositivi(id)
                    .Select(d => new { d.DeviceId, d.Nome })
                    .ToArray(),
                tag = w.Modello.Tag(id, null).Count,
                traduzioniMancanti = w.Sinottico.TraduzioniMancanti(id).Count,
                simboli = Zalvoro.V2.Scada.Simboli.Catalogo
                    .Select(x => new { x.Genere, x.ACosaServe })
                    .ToArray(),
            });
        }

        /// <summary>
        /// The page is found by project and page id, or the answer is 404. The language defaults to
        /// "it" and is lowercased before Lingue.Ammessa checks it, so "EN" is checked as "en".
        /// </summary>
        private IResult AnteprimaPagina(Workbench w, string id, string pagina, string? lingua)
        {
            Pagina? p = w.Sinottico.Pagina(id, pagina);
            if (p is null)
                return Results.NotFound(new { errore = "Nessuna pagina '" + pagina + "'." });
            string codice = (lingua ?? "it").ToLowerInvariant();
            if (!Lingue.Ammessa(codice))
                return Results.BadRequest(new { errore = "Lingua '" + codice + "' non gestita." });
            DocumentoAnteprima anteprima = AnteprimaPaginaTool.Costruisci(
                w.Sinottico, w.Modello, id, p, codice, new CampioniSimulati(null));
            return ComeJson(anteprima);
        }

        private IResult SpostaOggetto(Workbench w, string id, string oggetto, PosizioneRequest r)
        {
            try
            {
                // The project id from the route is not passed on: the object is found by its own
                // id alone. An ArgumentException from Sposta becomes 400.
                OggettoPagina o = w.Sinottico.Sposta(oggetto, r.X, r.Y);
                return ComeJson(new { o.ObjectId, o.X, o.Y });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
        }

        private IResult RidimensionaOggetto(Workbench w, string id, string oggetto, DimensioneRequest r)
        {
            try
            {
                // Works like SpostaOggetto: only the object id and the new size are passed, and an
                // ArgumentException becomes 400.
                OggettoPagina o = w.Sinottico.Ridimensiona(oggetto, r.Larghezza, r.Altezza);
                return ComeJson(new { o.ObjectId, o.Larghezza, o.Altezza });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { errore = ex.Message });
            }
        }
    }
}
