/*
 * Decides whether agent work on a project may go ahead under the workstation's license or trial,
 * and builds a refusal record when it may not. Each public method reads a fresh state from
 * _licenza.Guarda(). Giudica judges synchronously and may start a background time renewal.
 * ControllaAsync first awaits renewal and any pending portal binding, then throws
 * LavoroNonConsentito on refusal. A trial is tied to one project in two steps: a local reservation
 * row in the store's progetto_della_prova table, keyed by license id, then a portal binding after
 * which the state carries the project's fingerprint. The last renewal error and its source are
 * shared between renewal and the refusal messages.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local
{
    /// <summary>
    /// Disposing releases only the HttpClient this instance created lazily for the portal; an
    /// injected portal is not disposed.
    /// </summary>
    public sealed class CancelloDelLavoro : global::Zalvoro.V2.Engine.IControlloDelLavoro, IDisposable
    {
        private readonly LicenzaDiPostazione _licenza;
        private readonly global::Zalvoro.V2.Engine.ZalvoroStore _store;

        /// <summary>
        /// Built on first use by Portale, or replaced through PerLeProve / PerLeProveSeManca.
        /// </summary>
        private IPortaleDellaProva _portale;
        private HttpClient _http;

        /// <summary>
        /// When true, Giudica applies a simpler rule to non-trial states; SenzaLicenzaComePrima
        /// sets it and Vero clears it.
        /// </summary>
        private bool _senzaLicenzaComePrima;

        /// <summary>
        /// True only when the last failure was an answer from the portal rather than a network,
        /// timeout or IO error; it picks "rifiuto-del-portale" over "ora" in refusals.
        /// </summary>
        private bool _ultimoErroreERisposta;
        /// <summary>
        /// 0 or 1, switched with Interlocked so that at most one background renewal runs at a time.
        /// </summary>
        private int _rinnovoInCorso;
        /// <summary>
        /// Reset to empty after a successful renewal; text of the last failure otherwise, quoted in
        /// refusal messages.
        /// </summary>
        private string _ultimoErrore = "";

        public CancelloDelLavoro(LicenzaDiPostazione licenza, global::Zalvoro.V2.Engine.ZalvoroStore store)
        {
            _licenza = licenza;
            _store = store;
        }

        /// <summary>
        /// If a portal was injected before first use, it is returned and no HttpClient is ever
        /// created; otherwise one client with a 20-second timeout is made and kept for Dispose.
        /// </summary>
        public IPortaleDellaProva Portale =>
            _portale ?? (_portale = new PortaleDellaProvaHttp(
                _http ?? (_http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) }),
                IndirizzoDelPortale.PerLaProva(_licenza.Portale)));

        /// <summary>
        /// Replaces the portal unconditionally, even one already built.
        /// </summary>
        internal void PerLeProve(IPortaleDellaProva portale)
        {
            _portale = portale;
        }

        /// <summary>
        /// Sets the portal only if none exists yet, so a portal already in use is kept.
        /// </summary>
        internal void PerLeProveSeManca(IPortaleDellaProva portale)
        {
            if (_portale == null) _portale = portale;
        }

        internal void SenzaLicenzaComePrima()
        {
            _senzaLicenzaComePrima = true;
        }

        internal void Vero()
        {
            _senzaLicenzaComePrima = false;
        }

        /// <summary>
        /// Null means work is allowed; otherwise the refusal's message text.
        /// </summary>
        public string Rifiuto(string projectId)
        {
            return Giudica(projectId)?.Messaggio;
        }

        /// <summary>
        /// Synchronous judgement on the current state; with inSottofondo true it may start a
        /// renewal but never waits for the network.
        /// </summary>
        public RifiutoDelCancello Giudica(string progettoId)
        {
            return Giudica(_licenza.Guarda(), progettoId, inSottofondo: true);
        }

        /// <summary>
        /// Unlike Giudica, this awaits renewal or binding when the outcome depends on it, so the
        /// final judgement sees the updated state; a refusal is thrown, never returned.
        /// </summary>
        public async Task ControllaAsync(string progettoId, CancellationToken ct)
        {
            StatoLicenzaZalvoro stato = _licenza.Guarda();

            string oraDaChiedere = stato.OraDaChiedere;
            // Only a pending time request that the clock store marks as due triggers any renewal
            // here.
            if (oraDaChiedere != null && _licenza.Ora.DaRinnovare(oraDaChiedere))
            {
                // A trial waiting for its portal answer is renewed inline, since the verdict
                // depends on it.
                if (stato.ProvaDaChiedere != null)
                {
                    await RinnovaOraAsync(ct);
                    stato = _licenza.Guarda();
                }
                else if (PagataFerma(stato))
                {
                    // A stopped paid license waits for the network only when the retry backoff,
                    // with the stopped-work interval, allows another attempt; otherwise the stale
                    // state is judged as is.
                    if (_licenza.Ora.PuoiRitentare(
                        oraDaChiedere,
                        OraDelPortale.AttesaConIlLavoroFermo))
                    {
                        await RinnovaOraAsync(ct);
                        stato = _licenza.Guarda();
                    }
                }
                else RinnovaInSottofondo(stato);
            }

            // A trial reserved locally for this very project but not yet bound on the portal is
            // bound now, provided its time is already verified.
            if (progettoId != null && stato != null && stato.SoloProva &&
                !stato.OraDaVerificare && stato.ImprontaProgetto == null &&
                Prenotazione(stato.Corpo.LicenzaId)?.ProgettoId == progettoId)
            {
                await LegaAlPortaleAsync(stato, progettoId, creato: false, ct);
                stato = _licenza.Guarda();
            }

            // inSottofondo false: the renewals above already ran, so no extra background task is
            // started.
            RifiutoDelCancello rifiuto = Giudica(stato, progettoId, inSottofondo: false);
            if (rifiuto != null) throw new LavoroNonConsentito(rifiuto);
        }

        /// <summary>
        /// Paid-license conditions under which work is stopped: beyond offline tolerance, modules
        /// awaiting confirmation, or case "scaduta". Only these make ControllaAsync wait for
        /// renewal instead of renewing in the background.
        /// </summary>
        private static bool PagataFerma(StatoLicenzaZalvoro s) =>
            s.OltreLaTolleranzaOffline || s.ModuliDaConfermare || s.Caso == "scaduta";

        /// <summary>
        /// Returns true on success. A cancellation from the caller's token propagates; network and
        /// IO errors, and a TaskCanceledException not caused by ct (such as the 20-second client
        /// timeout), become false with a non-portal error recorded. Other exceptions propagate.
        /// </summary>
        public async Task<bool> RinnovaOraAsync(CancellationToken ct)
        {
            try
            {
                (bool ok, string errore, bool delPortale) = await _licenza.RinnovaOraAsync(Portale, ct);
                _ultimoErrore = ok ? "" : errore;
                _ultimoErroreERisposta = !ok && delPortale;
                return ok;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                _ultimoErrore = e.GetBaseException().Message;
                _ultimoErroreERisposta = false;
                return false;
            }
        }

        /// <summary>
        /// Expiry minus the clock store's local time for this license. Example: expiry 10:00, local
        /// time 08:30, result 1h30; it goes negative once past. Null for non-trials, trials without
        /// expiry, or no clock reading.
        /// </summary>
        public TimeSpan? FinoAllaFineDellaProva()
        {
            StatoLicenzaZalvoro s = _licenza.Guarda();
            if (!s.SoloProva || s.Corpo.ScadeIl is not { } scade) return null;
            if (_licenza.Ora.Di(s.Corpo.LicenzaId) is not (var oraLocale, _)) return null;
            return scade - oraLocale;
        }

        public (string ProjectId, string Nome, bool Legato)? ProgettoDellaProva()
        {
            StatoLicenzaZalvoro s = _licenza.Guarda();
            if (!s.SoloProva) return null;

            // Bound case: the project is found by scanning fingerprints; if none matches,
            // ProjectId is null while Legato is still true.
            if (s.ImprontaProgetto is { } impronta)
            {
                Project trovato = ProgettoConImpronta(impronta);
                return (trovato?.ProjectId, MessaggiDelCancello.NomeDelLegato(trovato?.Name), true);
            }

            // Reserved but not yet bound reports Legato false.
            if (Prenotazione(s.Corpo.LicenzaId) is { } presa)
                return (presa.ProgettoId,
                    MessaggiDelCancello.NomeDelLegato(_store.GetProject(presa.ProgettoId)?.Name),
                    false);

            return null;
        }

        /// <summary>
        /// Outside a trial the project is simply created and false is returned. In a trial, a
        /// second project is refused, creation without consent throws ConfermaRichiesta carrying
        /// the question, and with consent the project and reservation are written together. True
        /// means the reservation exists and LegaDopoLaCreazioneAsync can confirm it on the portal.
        /// </summary>
        public bool CreaProgetto(Project p, bool legaLaProva)
        {
            StatoLicenzaZalvoro s = _licenza.Guarda();

            if (!s.SoloProva)
            {
                _store.CreateProject(p);
                return false;
            }

            string id = s.Corpo.LicenzaId;

            if (s.ImprontaProgetto != null || Prenotazione(id) != null)
                throw new LavoroNonConsentito(SecondoProgetto(s));

            if (!legaLaProva)
                throw new ConfermaRichiesta(MessaggiDelCancello.ConfermaProgetto(p.Name, s.FinisceIl));

            // If another project won the reservation race, the refusal is built from the old state
            // s.
            Prenota(id, p.ProjectId, "creato durante la prova", nuovo: p,
                seHaVintoUnAltro: () => SecondoProgetto(s));
            // Runs only after the reservation succeeded; a lost race throws before reaching here.
            p.Workspace.EnsureCreated();
            return true;
        }

        /// <summary>
        /// Does nothing unless the trial is unbound and reserved for exactly this project; creato
        /// true selects the "new project" wording for a 409.
        /// </summary>
        public async Task LegaDopoLaCreazioneAsync(string progettoId, CancellationToken ct)
        {
            StatoLicenzaZalvoro s = _licenza.Guarda();
            if (s == null || !s.SoloProva || s.ImprontaProgetto != null) return;
            if (Prenotazione(s.Corpo.LicenzaId)?.ProgettoId != progettoId) return;

            await LegaAlPortaleAsync(s, progettoId, creato: true, ct);
        }

        /// <summary>
        /// Unknown ids throw ArgumentException. Null means already bound; PrimaDiLegare has already
        /// refused a binding to another project. Otherwise returns the confirmation question for
        /// binding.
        /// </summary>
        public string DomandaPerLegare(string progettoId)
        {
            StatoLicenzaZalvoro s = _licenza.Guarda();
            Project progetto = _store.GetProject(progettoId)
                               ?? throw new ArgumentException("Progetto sconosciuto: " + progettoId);

            if (PrimaDiLegare(s, progettoId, progetto) is { } rifiuto)
                throw new LavoroNonConsentito(rifiuto);

            if (s.ImprontaProgetto != null) return null;

            return MessaggiDelCancello.DaLegare(progetto.Name, s.FinisceIl);
        }

        /// <summary>
        /// Reserves, then binds on the portal. Already bound to this project skips both steps. The
        /// reply prefers the end date from the state reloaded after binding.
        /// </summary>
        public async Task<string> LegaProvaAsync(string progettoId, CancellationToken ct)
        {
            StatoLicenzaZalvoro s = _licenza.Guarda();
            Project progetto = _store.GetProject(progettoId)
                               ?? throw new ArgumentException("Progetto sconosciuto: " + progettoId);

            if (PrimaDiLegare(s, progettoId, progetto) is { } impedito)
                throw new LavoroNonConsentito(impedito);

            if (s.ImprontaProgetto == null)
            {
                Prenota(s.Corpo.LicenzaId, progettoId, "scelto", nuovo: null, seHaVintoUnAltro: () =>
                {
                    // After a lost race the table is read again to name the project that won.
                    string presoDaUnAltroProgetto = Prenotazione(s.Corpo.LicenzaId)?.ProgettoId;
                    return Rifiuta(s, "altro-progetto", 403,
                        MessaggiDelCancello.AltroProgetto(
                            MessaggiDelCancello.NomeDelLegato(
                                presoDaUnAltroProgetto == null
                                    ? null
                                    : _store.GetProject(presoDaUnAltroProgetto)?.Name),
                            progetto.Name));
                });

                // The state is reloaded because the reservation has just changed it.
                await LegaAlPortaleAsync(_licenza.Guarda(), progettoId, creato: false, ct);
            }

            return MessaggiDelCancello.ProvaLegata(progetto.Name, _licenza.Guarda().FinisceIl ?? s.FinisceIl);
        }

        /// <summary>
        /// Checks in order: not a trial (402, "non-prova" if a license is valid, otherwise the
        /// state's case), bound to another project, reserved for another project. Null allows
        /// binding, including when the same project is already bound or reserved.
        /// </summary>
        private RifiutoDelCancello PrimaDiLegare(
            StatoLicenzaZalvoro s, string progettoId, Project progetto)
        {
            if (!s.SoloProva)
                return Rifiuta(s, s.Vale ? "non-prova" : s.Caso, 402, s.Vale
                    ? "Su questa postazione vale una licenza, non una prova di Zalvoro: non c'è niente da legare, e l'agente lavora su ogni progetto."
                    : s.Esito.Motivo);

            if (s.ImprontaProgetto is { } impronta &&
                impronta != LicenzaFirmata.ImprontaDelProgetto(progettoId))
                return Rifiuta(s, "altro-progetto", 403, MessaggiDelCancello.AltroProgetto(
                    MessaggiDelCancello.NomeDelLegato(ProgettoConImpronta(impronta)?.Name), progetto.Name));

            if (s.ImprontaProgetto == null && Prenotazione(s.Corpo.LicenzaId) is { } presa &&
                presa.ProgettoId != progettoId)
                return Rifiuta(s, "altro-progetto", 403, MessaggiDelCancello.AltroProgetto(
                    MessaggiDelCancello.NomeDelLegato(_store.GetProject(presa.ProgettoId)?.Name), progetto.Name));

            return null;
        }

        /// <summary>
        /// Order matters: the legacy rule first, then validity, then paid licenses, then trial
        /// time, then the project. With inSottofondo true, several calls to RinnovaInSottofondo may
        /// occur; later ones return early while a renewal is running.
        /// </summary>
        private RifiutoDelCancello Giudica(StatoLicenzaZalvoro s, string progettoId, bool inSottofondo)
        {
            // Ended, revoked and cancelled trials are excluded, so they still fall through to the
            // full checks below.
            if (_senzaLicenzaComePrima && !s.SoloProva &&
                s.Caso is not ("prova-finita" or "prova-revocata" or "prova-annullata"))
            {
                // In this mode anything but an Assente outcome is allowed.
                return s.Esito.Stato != StatoDiritto.Assente
                    ? null
                    : Rifiuta(s, s.Caso, 402, s.Esito.Motivo);
            }

            if (inSottofondo && s.ProvaDaVerificare != null) RinnovaInSottofondo(s);

            if (!s.Vale)
                return Rifiuta(s, s.Caso.Length > 0 ? s.Caso : "non-valida", 402, s.Esito.Motivo);

            if (!s.SoloProva)
            {
                // A paid license is refused only while a time request is pending and it is beyond
                // offline tolerance.
                if (s.PagataDaChiedere == null) return null;
                if (inSottofondo) RinnovaInSottofondo(s);
                return s.OltreLaTolleranzaOffline ? SenzaOraPerLaLicenza(s) : null;
            }

            if (inSottofondo) RinnovaInSottofondo(s);

            // An unverified trial time is refused with the last error as reason.
            if (s.OraDaVerificare) return SenzaOra(s, "");

            // Without a project id, a valid trial with verified time is allowed.
            if (progettoId != null) return GiudicaIlProgetto(s, progettoId);
            return null;
        }

        private RifiutoDelCancello SenzaOra(StatoLicenzaZalvoro s, string prima)
        {
            // With a lead text, the last error is appended in brackets without its trailing dot.
            // Example: "legame non confermato" and "Timeout." give "legame non confermato
            // (Timeout)".
            string motivo = prima.Length == 0
                ? _ultimoErrore
                : prima + (_ultimoErrore.Length > 0 ? " (" + _ultimoErrore.TrimEnd('.') + ")" : "");

            if (!_ultimoErroreERisposta)
                return Rifiuta(s, "ora", 402,
                    MessaggiDelCancello.OraNonDisponibile(PortaleDellaProva, motivo));

            return Rifiuta(s, "rifiuto-del-portale", 402,
                MessaggiDelCancello.RifiutoDelPortale(PortaleDellaProva, motivo));
        }

        private RifiutoDelCancello SenzaOraPerLaLicenza(StatoLicenzaZalvoro s)
        {
            DateTimeOffset ultima = s.UltimaOraFirmata ?? DateTimeOffset.MinValue;
            // Days without the portal, rounded down, never below 7: 3.5 days gives 7, 10.9 days
            // gives 10. With no value, the offline tolerance is used.
            int giorni = Math.Max(
                7,
                (int)Math.Floor((s.SenzaPortaleDa ?? OraDelPortale.TolleranzaOffline).TotalDays));
            return Rifiuta(s,
                _ultimoErroreERisposta ? "rifiuto-del-portale" : "ora-licenza",
                402,
                MessaggiDelCancello.PortaleMutoPerLaLicenza(
                    PortaleDellaProva, ultima, giorni, _ultimoErrore, _ultimoErroreERisposta,
                    s.UltimaOraDaRisposta, s.OrologioIndietro));
        }

        /// <summary>
        /// A local reservation alone never allows work: a reservation for this project still ends
        /// in a SenzaOra refusal until the portal binding gives the state a fingerprint.
        /// </summary>
        private RifiutoDelCancello GiudicaIlProgetto(StatoLicenzaZalvoro s, string progettoId)
        {
            string impronta = LicenzaFirmata.ImprontaDelProgetto(progettoId);
            string nome = _store.GetProject(progettoId)?.Name ?? progettoId;

            if (s.ImprontaProgetto is { } loLega)
            {
                if (loLega != impronta)
                    return Rifiuta(s, "altro-progetto", 403, MessaggiDelCancello.AltroProgetto(
                        MessaggiDelCancello.NomeDelLegato(ProgettoConImpronta(loLega)?.Name), nome));
                return null;
            }

            if (Prenotazione(s.Corpo.LicenzaId) is not { } preso)
                return Rifiuta(s, "da-legare", 403, MessaggiDelCancello.DaLegare(nome, s.FinisceIl));

            if (preso.ProgettoId != progettoId)
                return Rifiuta(s, "altro-progetto", 403, MessaggiDelCancello.AltroProgetto(
                    MessaggiDelCancello.NomeDelLegato(_store.GetProject(preso.ProgettoId)?.Name), nome));

            return SenzaOra(s, "il legame di «" + nome + "» alla prova non è ancora confermato");
        }

        private RifiutoDelCancello SecondoProgetto(StatoLicenzaZalvoro s)
        {
            // Names the bound project if a local project matches its fingerprint, else uses the
            // generic bound-elsewhere text.
            if (s.ImprontaProgetto is { } impronta)
                return Rifiuta(s, "secondo-progetto", 403,
                    ProgettoConImpronta(impronta)?.Name is { } n
                        ? MessaggiDelCancello.SecondoProgetto(n, s.FinisceIl)
                        : MessaggiDelCancello.SecondoProgettoLegatoAltrove);

            Prenotata presa = Prenotazione(s.Corpo.LicenzaId);
            return Rifiuta(s, "secondo-progetto", 403,
                MessaggiDelCancello.SecondoProgettoPrenotato(
                    MessaggiDelCancello.NomeDelLegato(presa == null ? null : _store.GetProject(presa.ProgettoId)?.Name),
                    s.FinisceIl));
        }

        /// <summary>
        /// Every refusal carries the machine code, connection flag, trial offer and code-source
        /// notes; trial project details are attached only for trial states.
        /// </summary>
        private RifiutoDelCancello Rifiuta(StatoLicenzaZalvoro s, string caso, int stato, string messaggio)
        {
            (string ProjectId, string Nome)? di = s.SoloProva ? ProgettoDellaProvaDi(s) : null;
            return new RifiutoDelCancello(
                caso,
                stato,
                messaggio,
                s.CodiceMacchina,
                Collegata: _licenza.Collegata,
                ProgettoDellaProvaId: di?.ProjectId,
                ProgettoDellaProva: di?.Nome,
                ProvaDaOffrire: RichiestaDellaProva.DaOffrire(s, _licenza.Collegata),
                FonteCodice: s.FonteCodice,
                NotaCodice: s.NotaCodice);
        }

        /// <summary>
        /// Same lookup as ProgettoDellaProva but on a given state and without the bound flag.
        /// </summary>
        private (string ProjectId, string Nome)? ProgettoDellaProvaDi(StatoLicenzaZalvoro s)
        {
            if (s.ImprontaProgetto is { } impronta)
            {
                Project trovato = ProgettoConImpronta(impronta);
                return (trovato?.ProjectId, MessaggiDelCancello.NomeDelLegato(trovato?.Name));
            }

            if (Prenotazione(s.Corpo.LicenzaId) is { } presa)
                return (presa.ProgettoId,
                    MessaggiDelCancello.NomeDelLegato(_store.GetProject(presa.ProgettoId)?.Name));

            return null;
        }

        private string PortaleDellaProva => IndirizzoDelPortale.PerLaProva(_licenza.Portale);

        /// <summary>
        /// Skips when nothing is due. Paid requests also respect the default retry backoff, while
        /// trial requests do not. The CompareExchange lets only one caller start the task. It runs
        /// unawaited with no cancellation, exceptions are discarded, and the flag is cleared in
        /// finally even on failure.
        /// </summary>
        private void RinnovaInSottofondo(StatoLicenzaZalvoro s)
        {
            string da = s.OraDaChiedere;
            if (da == null || !_licenza.Ora.DaRinnovare(da)) return;

            if (s.ProvaDaChiedere == null && !_licenza.Ora.PuoiRitentare(da)) return;

            if (Interlocked.CompareExchange(ref _rinnovoInCorso, 1, 0) != 0) return;

            _ = Task.Run(async () =>
            {
                try { await RinnovaOraAsync(CancellationToken.None); }
                catch (Exception) { }
                finally { Interlocked.Exchange(ref _rinnovoInCorso, 0); }
            });
        }

        /// <summary>
        /// Linear scan hashing every project id; null when no local project has the fingerprint,
        /// for example after deletion.
        /// </summary>
        private Project ProgettoConImpronta(string impronta)
        {
            return _store.ListProjects().FirstOrDefault(p => LicenzaFirmata.ImprontaDelProgetto(p.ProjectId) == impronta);
        }

        /// <summary>
        /// Returns only on HTTP 200; every other outcome throws LavoroNonConsentito. Network errors
        /// become "ora", 409 becomes "legata-altrove", a 5xx without error text becomes "ora", and
        /// the rest become "rifiuto-del-portale".
        /// </summary>
        private async Task LegaAlPortaleAsync(StatoLicenzaZalvoro s, string progettoId, bool creato, CancellationToken ct)
        {
            string questo = _store.GetProject(progettoId)?.Name ?? progettoId;

            RispostaDelPortale r;
            try
            {
                r = await Portale.LegaAsync(s.TestoProva, LicenzaFirmata.ImprontaDelProgetto(progettoId), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                _ultimoErrore = e.GetBaseException().Message;
                _ultimoErroreERisposta = false;
                throw new LavoroNonConsentito(Rifiuta(s, "ora", 402,
                    MessaggiDelCancello.OraNonDisponibile(
                        PortaleDellaProva,
                        $"il legame di «{questo}» alla prova non è stato confermato ({_ultimoErrore.TrimEnd('.')})")));
            }

            if (r.Stato is 200 or 409)
            {
                string nuova = Campo(r.Corpo, "licenza");
                // Both 200 and 409 may carry an updated license, loaded before any refusal so that
                // the 409 refusal reflects it.
                if (nuova is { Length: > 0 }) _licenza.Carica(nuova);

                if (r.Stato == 409)
                    throw new LavoroNonConsentito(Rifiuta(_licenza.Guarda(), "legata-altrove", 403,
                        creato ? MessaggiDelCancello.LegataAltrove(questo)
                               : MessaggiDelCancello.LegataAltroveGiaPresente(questo)));
                return;
            }

            if (r.Stato >= 500 && r.Errore.Length == 0)
                throw new LavoroNonConsentito(Rifiuta(s, "ora", 402,
                    MessaggiDelCancello.OraNonDisponibile(
                        PortaleDellaProva,
                        $"il legame di «{questo}» alla prova non è stato confermato (HTTP {r.Stato})")));

            string caso = Campo(r.Corpo, "caso");
            bool licenzaCheNonVale = caso is "revocata" or "annullata" or "finita";

            // Only for these cases, the flag is reused to mean that a renewal then succeeded.
            if (licenzaCheNonVale) licenzaCheNonVale = await RinnovaOraAsync(ct);

            if (licenzaCheNonVale)
            {
                RifiutoDelCancello ora = Giudica(_licenza.Guarda(), progettoId, inSottofondo: false);
                // If the renewed state refuses for a reason other than time, that more precise
                // refusal is thrown instead of the generic one below.
                if (ora != null && ora.Caso is not ("ora" or "rifiuto-del-portale"))
                    throw new LavoroNonConsentito(ora);
            }

            string motivoPrima = r.Errore;
            // Without error text, the HTTP status is quoted, e.g. "HTTP 400".
            string prima = motivoPrima is { Length: > 0 } ? motivoPrima : $"HTTP {r.Stato}";
            throw new LavoroNonConsentito(Rifiuta(s, "rifiuto-del-portale", 402,
                MessaggiDelCancello.RifiutoDelPortale(
                    PortaleDellaProva,
                    "il legame di «" + questo + "» alla prova non è stato confermato: " + prima.TrimEnd('.'))));
        }

        /// <summary>
        /// Returns the named top-level property only when it is a JSON string; a missing property,
        /// another value kind or invalid JSON gives null.
        /// </summary>
        private static string Campo(string json, string nome)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                return doc.RootElement.TryGetProperty(nome, out JsonElement v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString()
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the reservation through the store's read access; null when this license has none.
        /// </summary>
        private Prenotata Prenotazione(string licenzaId)
        {
            return _store.InLettura(cn =>
            {
                using SqliteCommand c = cn.CreateCommand();
                c.CommandText = "SELECT project_id, come FROM progetto_della_prova WHERE licenza_id = $l;";
                c.Parameters.AddWithValue("$l", licenzaId);
                using SqliteDataReader r = c.ExecuteReader();
                return r.Read() ? new Prenotata(r.GetString(0), r.GetString(1)) : null;
            });
        }

        /// <summary>
        /// The refusal builder runs only after the transaction has thrown, so it can read the
        /// reservation that won.
        /// </summary>
        private void Prenota(
            string licenzaId, string progettoId, string come, Project nuovo, Func<RifiutoDelCancello> seHaVintoUnAltro)
        {
            try
            {
                PrenotaInTransazione(licenzaId, progettoId, come, nuovo);
            }
            catch (HaVintoUnAltro)
            {
                throw new LavoroNonConsentito(seHaVintoUnAltro());
            }
        }

        /// <summary>
        /// Used only to signal a lost reservation out of the transaction callback.
        /// </summary>
        private sealed class HaVintoUnAltro : Exception { }

        private void PrenotaInTransazione(string licenzaId, string progettoId, string come, Project nuovo)
        {
            // Inserts the new project (if any) and the reservation in the same transaction as the
            // read-back.
            _store.InTransazione((cn, tx) =>
            {
                if (nuovo != null) global::Zalvoro.V2.Engine.ZalvoroStore.InserisciProgetto(cn, tx, nuovo);

                using (SqliteCommand scrivi = cn.CreateCommand())
                {
                    scrivi.Transaction = tx;
                    scrivi.CommandText =
                        @"INSERT INTO progetto_della_prova (licenza_id, project_id, scelto_il, come)
VALUES ($l, $p, $q, $c)
ON CONFLICT(licenza_id) DO NOTHING;";
                    scrivi.Parameters.AddWithValue("$l", licenzaId);
                    scrivi.Parameters.AddWithValue("$p", progettoId);
                    // UTC timestamp in round-trip "O" format.
                    scrivi.Parameters.AddWithValue("$q", DateTimeOffset.UtcNow.ToString("O"));
                    scrivi.Parameters.AddWithValue("$c", come);
                    scrivi.ExecuteNonQuery();
                }

                using SqliteCommand rileggi = cn.CreateCommand();
                rileggi.Transaction = tx;
                rileggi.CommandText = "SELECT project_id FROM progetto_della_prova WHERE licenza_id = $l;";
                rileggi.Parameters.AddWithValue("$l", licenzaId);
                // A read-back naming another project means a different reservation came first. The
                // same project reserved again passes, so repeating a reservation is accepted.
                if (rileggi.ExecuteScalar() as string != progettoId) throw new HaVintoUnAltro();
                return 0;
            });
        }

        public void Dispose()
        {
            _http?.Dispose();
        }

        /// <summary>
        /// Reserved project id and how it was chosen: "creato durante la prova" or "scelto".
        /// </summary>
        private sealed record Prenotata(string ProgettoId, string Come);
    }
}
