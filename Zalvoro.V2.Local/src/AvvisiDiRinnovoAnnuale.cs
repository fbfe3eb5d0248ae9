/*
 * Runs as a background service that sends renewal reminders for annual subscriptions. After a
 * one-minute start delay it performs one round every `ogni` interval until it is stopped. Each
 * round sends every due notice by email and records each attempt with either "mandato" or the
 * error text. A failed round is logged and the loop goes on; only cancellation ends it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

/// <summary>
/// Sul portale, il promemoria del rinnovo degli abbonamenti annuali: gli avvisi dovuti sono
/// quelli di <see cref="AvvisiDiRinnovo.DaMandare"/>; ogni spedizione, riuscita o no, si registra.
/// </summary>
public sealed class AvvisiDiRinnovoAnnuale : BackgroundService
{
    private readonly Workbench w;
    private readonly IInvioEmail posta;
    private readonly string sito;
    private readonly ILogger<AvvisiDiRinnovoAnnuale> registro;
    private readonly TimeSpan ogni;

    public AvvisiDiRinnovoAnnuale(Workbench w, IInvioEmail posta, string sito,
                                  ILogger<AvvisiDiRinnovoAnnuale> registro, TimeSpan ogni)
    {
        this.w = w; this.posta = posta; this.sito = sito; this.registro = registro; this.ogni = ogni;
    }

    /// <summary>Un giro: quanti promemoria sono partiti.</summary>
    public static async Task<int> GiroAsync(Workbench w, IInvioEmail posta, string sito, ILogger registro, CancellationToken ct)
    {
        var dovuti = w.Commercio.AvvisiDiRinnovo.DaMandare();
        if (dovuti.Count == 0) return 0;
        // When mail is not configured or the public site address is missing, due notices stay
        // unsent and unrecorded, so a later round picks them up again.
        if (!posta.Configurato || string.IsNullOrWhiteSpace(sito))
        {
            registro?.LogWarning("{N} avvisi di rinnovo dovuti e non mandati ({Motivo})", dovuti.Count,
                !posta.Configurato ? "posta non configurata" : "manca Zalvoro:Portale:IndirizzoPubblico");
            return 0;
        }
        int partiti = 0;
        foreach (var a in dovuti)
        {
            var msg = Messaggi.AvvisoRinnovo(a, sito.TrimEnd('/'), w.Commercio.Azienda);
            var errore = await posta.InviaAsync(a.Email, msg.Oggetto, msg.Testo, ct, msg.Html);
            // Every attempt is recorded, successful or not, so the count returned covers only the
            // notices actually sent.
            w.Commercio.AvvisiDiRinnovo.Registra(a, errore is null ? "mandato" : "errore: " + errore);
            if (errore is null) partiti++;
            else registro?.LogWarning("Avviso di rinnovo non spedito: {Motivo}", errore);
        }
        return partiti;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The first delay gives the rest of the service time to start. A stop during that minute
        // ends the service without running any round.
        try { await Task.Delay(TimeSpan.FromMinutes(1), ct); } catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            try { await GiroAsync(w, posta, sito, registro, ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { registro.LogWarning("Avvisi di rinnovo: giro non riuscito: {Motivo}", ex.Message); }
            try { await Task.Delay(ogni, ct); } catch (OperationCanceledException) { break; }
        }
    }
}
