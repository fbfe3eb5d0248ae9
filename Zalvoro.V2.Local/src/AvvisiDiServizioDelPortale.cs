using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

/// <summary>
/// La sirena degli avvisi di servizio: al giro raccoglie gli avvisi dovuti e
/// non ancora mandati e li spedisce per email al cliente.
///
/// Un avviso il cui fatto non tiene più viene segnato e non spedito.
///
/// Niente SMTP (o niente indirizzo pubblico del sito) → gli avvisi restano in
/// coda `da_mandare`, e il giro lo scrive nel registro.
/// </summary>
public sealed class AvvisiDiServizioDelPortale : BackgroundService
{
    private readonly Workbench w;
    private readonly IInvioEmail posta;
    private readonly string sito;
    private readonly ILogger<AvvisiDiServizioDelPortale> registro;
    private readonly TimeSpan ogni;

    public AvvisiDiServizioDelPortale(Workbench w, IInvioEmail posta, string sito,
                                       ILogger<AvvisiDiServizioDelPortale> registro, TimeSpan ogni)
    {
        this.w = w; this.posta = posta; this.sito = sito; this.registro = registro; this.ogni = ogni;
    }

    /// <summary>Un giro: per ogni avviso in coda verifica il fatto e lo spedisce. Esposto perché il collaudo possa chiamarlo a comando.</summary>
    public static async Task<int> GiroAsync(Workbench w, IInvioEmail posta, string sito, ILogger registro, CancellationToken ct)
    {
        var avvisi = w.Commercio.AvvisiDiServizio;
        avvisi.Raccogli();
        var c = avvisi.DaMandare();
        if (c.Count == 0) return 0;
        int partiti = 0;
        foreach (var a in c)
        {
            var resta = avvisi.PercheNonPiu(a);
            if (resta is not null) { avvisi.Segna(a.Chiave, resta.Value.Stato, "", resta.Value.Motivo); continue; }
            if (!posta.Configurato || string.IsNullOrWhiteSpace(sito))
            {
                registro?.LogWarning("Avviso {Tipo} dovuto e non mandato ({Motivo})", a.Tipo,
                    !posta.Configurato ? "posta non configurata" : "manca Zalvoro:Portale:IndirizzoPubblico");
                continue;
            }
            var conto = w.Commercio.Conti.PerId(a.ContoId);
            if (conto is null) continue; // cliente sparito: resta da_mandare, niente spedizione al vuoto
            var msg = Messaggi.Avviso(a, w.Clock.Now, sito.TrimEnd('/'), w.Commercio.Azienda);
            var errore = await posta.InviaAsync(conto.Email, msg.Oggetto, msg.Testo, ct, msg.Html);
            if (errore is null)
            {
                avvisi.Segna(a.Chiave, "mandato", conto.Email, "");
                partiti++;
            }
            else
            {
                avvisi.TentativoFallito(a.Chiave, errore);
                registro?.LogWarning("Avviso {Tipo} non spedito: {Motivo}", a.Tipo, errore);
            }
        }
        return partiti;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromMinutes(1), ct); } catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await GiroAsync(w, posta, sito, registro, ct);
                // Il battito: l'ora dell'ultimo giro riuscito, nelle impostazioni.
                w.Commercio.Impostazioni.Scrivi("salute.avvisi.ultimo", w.Clock.Now.ToUniversalTime().ToString("O"), w.Clock.Now);
            }
            // La cancellazione all'arresto esce dal ciclo senza finire nel registro.
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { registro.LogWarning("Avvisi per email: giro non riuscito: {Motivo}", ex.Message); }
            try { await Task.Delay(ogni, ct); } catch (OperationCanceledException) { break; }
        }
    }
}
