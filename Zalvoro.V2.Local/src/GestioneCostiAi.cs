namespace Zalvoro.V2.Local;

/// <summary>I numeri del listino: prezzi, cambio, data e fonti.</summary>
public sealed record ListinoAiGestita(
    string Versione,
    decimal UsdPerEuro,
    string DataCambio,
    string FonteCambio,
    IReadOnlyList<ModelloAiGestita> Modelli);

/// <summary>Un modello del listino gestito: prezzi per milione di token, limiti di input e output, fonte.</summary>
public sealed record ModelloAiGestita(
    string Id,
    string Nome,
    string Provider,
    decimal InputUsdPerMilione,
    decimal CacheUsdPerMilione,
    decimal CacheScritturaUsdPerMilione,
    decimal OutputUsdPerMilione,
    int MassimoOutput,
    int MassimoInput,
    string Fonte);
