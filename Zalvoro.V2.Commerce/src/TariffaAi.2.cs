/*
 * Holds a model's AI prices in euro per million tokens, with a required 1.5 multiplier, and turns
 * one usage record into a cost. CostoMicroEuro validates both the tariff and the usage. It then
 * bills uncached input, cache reads, cache writes and output at their own rates, applies the
 * multiplier and rounds up.
 */
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <param name="CacheScritturaEuroPerMilione">Prezzo dei token scritti in cache; obbligatorio se si scrive in cache.</param>
public sealed record TariffaAi(string Id,string Provider,string Modello,
    decimal InputEuroPerMilione,decimal CacheEuroPerMilione,decimal OutputEuroPerMilione,
    string Fonte,DateTimeOffset Dal,decimal Moltiplicatore=1.5m,decimal? CacheScritturaEuroPerMilione=null)
{
    public void Controlla()
    {
        // Cache reads may not cost more than normal input, and the multiplier must be exactly 1.5.
        if(string.IsNullOrWhiteSpace(Id)||string.IsNullOrWhiteSpace(Provider)||string.IsNullOrWhiteSpace(Modello)||
            string.IsNullOrWhiteSpace(Fonte)||InputEuroPerMilione<=0||OutputEuroPerMilione<=0||CacheEuroPerMilione<0||
            CacheEuroPerMilione>InputEuroPerMilione||CacheScritturaEuroPerMilione is < 0||Moltiplicatore!=1.5m)
            throw new ArgumentException("Tariffa AI incompleta o non valida: prezzi in euro, fonte e ricarico del 50% obbligatori.");
    }
    /// <summary>
    /// Price per million times tokens gives micro-euro directly. For example, input 3 and cache 0.3
    /// with 1000 input tokens, 200 of them cached, plus output 15 with 500 output tokens:
    /// 800·3+200·0.3+500·15 = 9960, and 9960·1.5 = 14940.
    /// </summary>
    public long CostoMicroEuro(ConsumoAi uso)
    {
        Controlla();uso.Controlla();if(uso.CacheScrittaToken>0&&CacheScritturaEuroPerMilione is null)
            throw new ArgumentException("Tariffa per scrittura cache non configurata.");
        return (long)decimal.Ceiling((
            checked(uso.InputToken-uso.CacheToken-uso.CacheScrittaToken)*InputEuroPerMilione+
            uso.CacheToken*CacheEuroPerMilione+
            uso.CacheScrittaToken*CacheScritturaEuroPerMilione.GetValueOrDefault()+
            uso.OutputToken*OutputEuroPerMilione
        )*Moltiplicatore);
    }
}
