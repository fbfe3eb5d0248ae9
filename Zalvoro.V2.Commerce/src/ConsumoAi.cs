/*
 * Describes billed token counts, where cache reads and cache writes are portions of the input.
 */
namespace Zalvoro.V2.Commerce;

/// <summary>Token fatturati dal provider; la cache letta non è sommata agli input.</summary>
public sealed record ConsumoAi(long InputToken, long CacheToken, long OutputToken, long CacheScrittaToken = 0)
{
    /// <summary>Rifiuta consumi negativi o cache superiore all'ingresso.</summary>
    public void Controlla()
    {
        // For example, 100 input, 60 cached and 50 cache-written fails, since 50 exceeds 40.
        if (InputToken < 0 || CacheToken < 0 || OutputToken < 0 || CacheScrittaToken < 0
         || CacheToken > InputToken || CacheScrittaToken > InputToken - CacheToken)
            throw new ArgumentException("Consumo AI non valido: la cache è una parte dei token in ingresso.");
    }
}
