/*
 * Holds a versioned per-model rate in euro per million tokens and turns a ConsumoAi into a price
 * in micro-euro, validating both before computing.
 */
namespace Zalvoro.V2.Commerce;

/// <summary>Tariffa versionata di un token provider verso euro interni.</summary>
public sealed record TariffaAi(string Id, string Provider, string Modello,
    decimal InputEuroPerMilione, decimal CacheEuroPerMilione, decimal OutputEuroPerMilione,
    string Fonte, DateTimeOffset Dal, decimal Moltiplicatore = 1.50m,
    decimal? CacheScritturaEuroPerMilione = null)
{
    /// <summary>Verifica prezzi positivi e il ricarico contrattuale del 50%.</summary>
    public void Controlla()
    {
        // Cache reads may be free but not dearer than input, and the multiplier must be exactly
        // 1.50, so any other value passed in is refused.
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Provider)
         || string.IsNullOrWhiteSpace(Modello) || string.IsNullOrWhiteSpace(Fonte)
         || InputEuroPerMilione <= 0 || OutputEuroPerMilione <= 0
         || CacheEuroPerMilione < 0 || CacheEuroPerMilione > InputEuroPerMilione
         || (CacheScritturaEuroPerMilione is < 0) || Moltiplicatore != 1.50m)
            throw new ArgumentException("Tariffa AI incompleta o non valida: prezzi in euro, fonte e ricarico del 50% obbligatori.");
    }

    /// <summary>Calcola il prezzo in micro-euro arrotondando per eccesso.</summary>
    public long CostoMicroEuro(ConsumoAi uso)
    {
        Controlla(); uso.Controlla();
        if (uso.CacheScrittaToken > 0 && CacheScritturaEuroPerMilione is null)
            throw new ArgumentException("Tariffa per scrittura cache non configurata.");
        // Euro per million tokens times tokens gives micro-euro directly. For example, 1000
        // uncached input tokens at 2 and 500 output tokens at 8 give 6000, and times 1.5 that is
        // 9000.
        decimal euro = (checked(uso.InputToken - uso.CacheToken - uso.CacheScrittaToken) * InputEuroPerMilione
            + uso.CacheToken * CacheEuroPerMilione
            + uso.CacheScrittaToken * CacheScritturaEuroPerMilione.GetValueOrDefault()
            + uso.OutputToken * OutputEuroPerMilione) * Moltiplicatore;
        // Rounding is upward, so a total of 0.225 becomes 1.
        return (long)decimal.Ceiling(euro);
    }
}
