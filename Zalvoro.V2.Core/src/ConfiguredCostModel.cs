namespace Zalvoro.V2.Core;

public interface ICostModel
{
    decimal? Cost(string provider, string model, long inputTokens, long outputTokens);
    string Explain(string provider, string model);
    string? Currency(string provider, string model) => null;
}

/// <summary>
/// Modello di costo alimentato dalla configurazione. Una chiave assente NON è zero:
/// è "non so calcolarlo". Trattarla come zero spende i tuoi crediti senza che il tetto
/// in euro scatti mai.
/// </summary>
public sealed class ConfiguredCostModel : ICostModel
{
    private readonly IReadOnlyDictionary<string, ModelRate> _rates;

    public ConfiguredCostModel(IReadOnlyDictionary<string, ModelRate> rates)
    {
        _rates = rates;
    }

    private static string Key(string provider, string model) => $"{provider}/{model}";

    public decimal? Cost(string provider, string model, long inputTokens, long outputTokens)
    {
        if (!_rates.TryGetValue(Key(provider, model), out var rate))
        {
            return null;
        }

        return inputTokens / 1_000_000m * rate.InputPerMillion
             + outputTokens / 1_000_000m * rate.OutputPerMillion;
    }

    public string? Currency(string provider, string model) =>
        _rates.TryGetValue(Key(provider, model), out var rate) ? rate.Currency : null;

    public string Explain(string provider, string model)
    {
        if (!_rates.TryGetValue(Key(provider, model), out var rate))
        {
            return $"tariffa non configurata per {Key(provider, model)}: costo non misurato";
        }

        return $"tariffa configurata {rate.Currency} in {rate.InputPerMillion}/Mtok, out {rate.OutputPerMillion}/Mtok (fonte: {rate.Source}, del {rate.EffectiveFrom:yyyy-MM-dd})";
    }
}
