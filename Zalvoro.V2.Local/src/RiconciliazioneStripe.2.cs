/*
 * Periodically asks the payments service to reconcile Stripe events and records the health of each
 * attempt as two settings: the UTC time of the attempt in round-trip format and "ok" or "errore".
 * The first round waits 30 seconds, and every later round waits the configured interval. Any
 * cancellation, whether during a wait or during reconciliation, ends the service.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

/// <summary>Il lavoro di fondo che, a intervalli regolari, riconcilia gli eventi del registro Stripe
/// e annota l'ora e l'esito dell'ultima lettura.</summary>
public sealed class RiconciliazioneStripe : BackgroundService
{
   private readonly Workbench Bacheca;
   private readonly ILogger<RiconciliazioneStripe> Registro;
   /// <summary>
   /// Pause after every round, including rounds that failed or were skipped because payments are
   /// inactive.
   /// </summary>
   private readonly TimeSpan Ogni;

   public RiconciliazioneStripe(Workbench w, ILogger<RiconciliazioneStripe> registro, TimeSpan ogni)
   {
      Bacheca = w;
      Registro = registro;
      Ogni = ogni;
   }

   protected override async Task ExecuteAsync(CancellationToken ct)
   {
      // Il primo giro dopo mezzo minuto, non subito.
      try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
      catch (OperationCanceledException) { return; }

      while (!ct.IsCancellationRequested)
      {
         // While payments are inactive, nothing is reconciled and the health settings keep their
         // last values.
         if (Bacheca.Pagamenti.Attivi)
         {
            try
            {
               EsitoRiconciliazione esito = await Bacheca.Pagamenti.RiconciliaAsync(ct);
               // A che ora l'ultima lettura è andata a segno, e come è andata.
               Bacheca.Commercio.Impostazioni.Scrivi("salute.stripe.ultimo",
                  Bacheca.Clock.Now.ToUniversalTime().ToString("O"), Bacheca.Clock.Now);
               Bacheca.Commercio.Impostazioni.Scrivi("salute.stripe.esito",
                  esito.Errori.Count == 0 ? "ok" : "errore", Bacheca.Clock.Now);
               // Quiet rounds with no new events and no errors leave nothing in the log.
               if (esito.Nuovi > 0 || esito.Errori.Count > 0)
               {
                  Registro.LogInformation("Stripe, riconciliazione: {Letti} eventi letti, {Nuovi} nuovi, {Nostri} di Zalvoro, {Errori} errori",
                     esito.Letti, esito.Nuovi, esito.Nostri, esito.Errori.Count);
               }
               // Only the first ten errors are logged, so 25 errors give 10 warnings, while the
               // count above still reports 25.
               foreach (string errore in esito.Errori.Take(10))
                  Registro.LogWarning("Stripe, riconciliazione: {Errore}", errore);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception errore)
            {
               // A thrown exception still updates the health settings, so the timestamp records
               // the failed attempt too.
               Bacheca.Commercio.Impostazioni.Scrivi("salute.stripe.ultimo",
                  Bacheca.Clock.Now.ToUniversalTime().ToString("O"), Bacheca.Clock.Now);
               Bacheca.Commercio.Impostazioni.Scrivi("salute.stripe.esito", "errore", Bacheca.Clock.Now);
               // Only the exception type is logged, not its message.
               Registro.LogWarning("Stripe, riconciliazione non riuscita ({Tipo}).", errore.GetType().Name);
            }
         }

         try { await Task.Delay(Ogni, ct); }
         catch (OperationCanceledException) { break; }
      }
   }
}
