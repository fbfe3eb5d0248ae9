namespace Quaravia.Tunnel;

/// <summary>
/// Il tecnico di Quaravia ha dato il codice e il ponte ha fatto l'incrocio. Da qui in poi
/// ci sono due terminali e il trasporto li unisce.
/// </summary>
public sealed record ArrivoTecnico(ITrasporto Trasporto, string Tecnico)
{
    /// <summary>
    /// Il ponte ha segnalato, con il campo <c>identita</c> del messaggio, che l'identita'
    /// del tecnico e' stata annunciata.
    /// </summary>
    public bool IdentitaAnnunciata { get; init; }

    /// <summary>
    /// L'ora del ponte al momento dell'incrocio, se l'ha mandata in forma leggibile.
    /// </summary>
    public DateTimeOffset? OraDelPonte { get; init; }
}
