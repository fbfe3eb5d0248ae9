namespace Zalvoro.V2.Pacchetto;

/// <summary>Che cosa ho trovato aprendo un pacchetto.</summary>
public sealed record EsitoVerifica(
    bool Valido, Manifest? Manifest, IReadOnlyList<Guasto> Guasti)
{
    /// <summary>Un solo guasto e nessun manifesto: la forma di tutti i rifiuti che non arrivano a leggerlo.</summary>
    public static EsitoVerifica Rotto(string campo, string motivo) =>
        new(false, null, [new Guasto(campo, motivo)]);
}
