namespace Zalvoro.V2.Scada;

/// <summary>
/// Configurazione dello storico di processo. Predefinito: 30 giorni di retention
/// con un tetto di 200 MB e 365 giorni per gli allarmi.
/// </summary>
public sealed record StoricoScada(
    int Versione,
    int ConservaGiorni,
    int LimiteMb,
    int AllarmiConservaGiorni,
    IReadOnlyList<SerieStorico> Serie)
{
    /// <summary>Configurazione predefinita, senza serie configurate.</summary>
    public static StoricoScada Predefinito => new(1, 30, 200, 365, Array.Empty<SerieStorico>());
}

public sealed record SerieStorico(string Tag, int OgniS, double Banda);
