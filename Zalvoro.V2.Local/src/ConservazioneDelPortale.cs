using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

/// <summary>
/// La sirena della conservazione disciplinata: al giro pota le categorie
/// oltre il loro limite e ruota il registro del ponte d'assistenza, togliendo
/// ciò che è più vecchio di dodici mesi.
///
/// Ogni potatura lascia una riga nel registro della conservazione.
/// </summary>
public sealed class ConservazioneDelPortale : BackgroundService
{
    private readonly Workbench w;
    private readonly PonteAssistenza ponte;
    private readonly ILogger<ConservazioneDelPortale> registro;
    private readonly TimeSpan ogni;

    public ConservazioneDelPortale(Workbench w, PonteAssistenza ponte, ILogger<ConservazioneDelPortale> registro, TimeSpan ogni)
    {
        this.w = w; this.ponte = ponte; this.registro = registro; this.ogni = ogni;
    }

    /// <summary>Un giro: pota tutte le categorie e ruota il registro del ponte. Esposto perché il collaudo possa chiamarlo a comando.</summary>
    public static IReadOnlyList<PuliziaConservazione> Giro(Workbench w, PonteAssistenza ponte, ILogger registro)
    {
        var r = new List<PuliziaConservazione>(w.Commercio.Conservazione.Esegui());
        if (ponte is not null)
        {
            var adesso = w.Clock.Now;
            var limite = adesso.AddMonths(-12);
            var (file, cancellati, errore) = ponte.Registro.Pota(adesso, limite);
            // Una riga di registro come quelle delle categorie.
            var riga = new PuliziaConservazione("registro-ponte", limite, file,
                errore is not null ? "non riuscita: " + errore : cancellati > 0 ? $"{cancellati} file cancellati" : "");
            w.Commercio.Conservazione.Registra(riga);
            r.Add(riga);
        }
        foreach (var x in r.Where(f => f.Righe > 0))
            registro?.LogInformation("Conservazione: {Categoria}, tolte {Righe} righe più vecchie del {Limite:yyyy-MM-dd}", x.Categoria, x.Righe, x.Limite);
        return r;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromMinutes(5), ct); } catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            try { Giro(w, ponte, registro); }
            catch (Exception ex) { registro.LogWarning("Conservazione: giro non riuscito: {Motivo}", ex.Message); }
            try { await Task.Delay(ogni, ct); } catch (OperationCanceledException) { break; }
        }
    }
}
