using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>Toglie dall'archivio delle risposte dell'AI quelle scadute, se l'archivio è configurato, e chiude le richieste AI scadute.</summary>
public sealed class ConservazioneRisposteAi : BackgroundService
{
    private readonly Workbench banco;
    private readonly CatalogoAiGestita catalogo;
    private readonly ILogger<ConservazioneRisposteAi> registro;

    public ConservazioneRisposteAi(Workbench banco, CatalogoAiGestita catalogo, ILogger<ConservazioneRisposteAi> log)
    {
        this.banco = banco;
        this.catalogo = catalogo;
        registro = log;
    }

    /// <summary>Un giro subito e poi uno ogni cinque minuti: senza archivio configurato, mai.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!catalogo.ArchivioConfigurato) return;
        using RisposteAiArchivio archivio = new(banco.Store, banco.Clock, catalogo.ChiaveArchivio);
        using PeriodicTimer orologio = new(TimeSpan.FromMinutes(5));
        do
        {
            // Un giro che non riesce: il tipo si scrive nel registro, il giro dopo riprova.
            // Con le ricevute scadute si chiudono le richieste rimaste senza esito dal fornitore:
            // la prenotazione torna al saldo e il costo non misurato resta a carico del servizio.
            try { archivio.EliminaScaduti(); banco.Commercio.SaldoAi.ChiudiRichiesteScadute(); }
            catch (Exception e) { registro.LogError("Pulizia ricevute AI non completata: {Tipo}", e.GetType().Name); }
        }
        while (await orologio.WaitForNextTickAsync(stoppingToken));
    }
}
