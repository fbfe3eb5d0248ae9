/*
 * Reconciles online card payments in the background at the interval given to the constructor.
 * After a 30-second start delay it loops, and on each pass where payments are active it calls the
 * reconciliation, records in the settings the UTC instant of the pass and an "ok" or "errore"
 * outcome, and logs the counts and up to ten error reasons. A failure other than service cancellation
 * still writes both health keys, with "errore", and logs only the exception type. Cancellation
 * during the call or during either wait ends the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zalvoro.V2.Local;

/// <summary>
///  Il ramo di ritorno di <c>stripe.com</c>, un giro l'ora sull'invio
///  che c'è già: chi aveva consegnato dal
///  suo computer si vede imputato il versato alla prima che riapre
///  collegata al centro. Ora sta sullo stesso mezzo del pagamento, e se la
///  richiesta non è partita all'avvio viene ripresa da sola.
/// </summary>
public sealed class RiconciliazioneStripe : BackgroundService
{
    private readonly Workbench w;
    private readonly ILogger<RiconciliazioneStripe> registro;
    /// <summary>
    /// The wait after every pass, including passes skipped because payments are inactive.
    /// </summary>
    private readonly TimeSpan ogni;

    /// <param name="ogni">
    ///  Il passo fra un giro e l'altro; la prima passata parte dopo
    ///  mezzo minuto, per assorbire i ritardi di avvio.
    /// </param>
    public RiconciliazioneStripe(
        Workbench w,
        ILogger<RiconciliazioneStripe> registro,
        TimeSpan ogni)
    {
        this.w = w;
        this.registro = registro;
        this.ogni = ogni;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Il mezzo minuto di attesa serve a dare spago alla prima
        // inizializzazione dell'ambiente: il servizio parte insieme a
        // tutti gli altri e il primo giro dell'orologio passa subito.
        try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            // Il servizio è acceso sempre: con i pagamenti non attivi
            // il giro ritorna senza toccare la rete e senza scrivere,
            // e se si attivano strada facendo la riconciliazione parte
            // sola al giro dopo.
            if (w.Pagamenti.Attivi)
            {
                try
                {
                    // The result supplies Letti, Nuovi, Nostri and the Errori list used below; a
                    // cancellation of ct thrown from this call leaves the loop without writing either
                    // health key.
                    var esito = await w.Pagamenti.RiconciliaAsync(ct);

                    // Il polso della pagina di struttura:
                    // l'istante dell'ultimo giro (anche quando non ci
                    // sono pagamenti) e se è andato sporco. Senza
                    // questo l'unico istante scritto è quello in cui
                    // arriva un pagamento, e un banco che non vende
                    // resta col polso morto pur avendo tutto in
                    // regola con Stripe.
                    w.Commercio.Impostazioni.Scrivi(
                        "salute.stripe.ultimo",
                        w.Clock.Now.ToUniversalTime().ToString("O"),
                        w.Clock.Now);
                    // The outcome is "ok" only when Errori is empty, so a single failed event
                    // marks the whole pass "errore" even if the others were reconciled.
                    w.Commercio.Impostazioni.Scrivi(
                        "salute.stripe.esito",
                        esito.Errori.Count == 0 ? "ok" : "errore",
                        w.Clock.Now);

                    // A quiet pass, for example Nuovi 0 and no errors, logs nothing, while the two
                    // keys above are still refreshed.
                    if (esito.Nuovi > 0 || esito.Errori.Count > 0)
                        registro.LogInformation(
                            "Stripe, riconciliazione: {Letti} eventi letti, {Nuovi} nuovi, {Nostri} di Zalvoro, {Errori} errori",
                            esito.Letti, esito.Nuovi, esito.Nostri, esito.Errori.Count);

                    // Dettaglio per errore: il conteggio da solo non dice
                    // quale pagamento è fermo; i primi dieci motivi vanno
                    // nel registro, per il tecnico che legge.
                    foreach (var e in esito.Errori.Take(10))
                        registro.LogWarning(
                            "Stripe, riconciliazione: {Errore}",
                            e);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception e)
                {
                    // Il tipo, non il messaggio: il messaggio può portare
                    // dentro dati dell'abbonamento.
                    w.Commercio.Impostazioni.Scrivi(
                        "salute.stripe.ultimo",
                        w.Clock.Now.ToUniversalTime().ToString("O"),
                        w.Clock.Now);
                    // Written alongside the instant above so that a failed pass also moves the
                    // timestamp and never leaves a stale "ok" beside it.
                    w.Commercio.Impostazioni.Scrivi(
                        "salute.stripe.esito", "errore", w.Clock.Now);
                    registro.LogWarning(
                        "Stripe, riconciliazione non riuscita ({Tipo}).",
                        e.GetType().Name);
                }
            }

            // A cancellation during this wait breaks the loop, so shutdown takes effect without
            // finishing the interval.
            try { await Task.Delay(ogni, ct); }
            catch (OperationCanceledException) { break; }
        }
    }
}
