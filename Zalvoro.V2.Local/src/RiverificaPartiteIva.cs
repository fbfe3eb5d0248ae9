using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

/// <summary>
/// Sul portale, ogni tanto ripete al VIES le verifiche delle partite IVA rimaste in attesa
/// (o confermate da troppo tempo): i conti sono quelli di <see cref="PartiteIva.DaRiprovare"/>.
/// </summary>
public sealed class RiverificaPartiteIva : BackgroundService
{
    private readonly Workbench w;
    private readonly IVerificaVies vies;
    private readonly ILogger<RiverificaPartiteIva> registro;
    private readonly TimeSpan ogni;

    public RiverificaPartiteIva(Workbench w, IVerificaVies vies, ILogger<RiverificaPartiteIva> registro, TimeSpan ogni)
    {
        this.w = w; this.vies = vies; this.registro = registro; this.ogni = ogni;
    }

    /// <summary>Un giro: quante partite IVA sono state ripresentate al VIES.</summary>
    public static async Task<int> GiroAsync(Workbench w, IVerificaVies vies, ILogger registro, CancellationToken ct)
    {
        int fatte = 0;
        foreach (var contoId in w.Commercio.PartiteIva.DaRiprovare())
        {
            try
            {
                await w.Commercio.PartiteIva.VerificaAsync(contoId, w.Commercio.ClienteDi(contoId), vies, ct, false);
                fatte++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                registro?.LogWarning("Partita IVA del conto {Conto}: verifica non riuscita ({Motivo})", contoId, ex.Message);
            }
        }
        return fatte;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromMinutes(1), ct); } catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            try { await GiroAsync(w, vies, registro, ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { registro.LogWarning("Partite IVA: giro non riuscito: {Motivo}", ex.Message); }
            try { await Task.Delay(ogni, ct); } catch (OperationCanceledException) { break; }
        }
    }
}
