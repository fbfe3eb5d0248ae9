namespace Zalvoro.V2.Drivers;

/// <summary>
/// Tempi di una sessione EtherNet/IP: l'attesa della risposta e quella del collegamento.
/// </summary>
public sealed record TempiEtherNetIp(TimeSpan Risposta, TimeSpan Collegamento)
{
  public static readonly TempiEtherNetIp Predefiniti = new(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
}

/// <summary>
/// Fallimento di uno scambio EtherNet/IP. <see cref="EsitoIgnoto"/> dice che non si sa come lo
/// scambio sia finito.
/// </summary>
public sealed class EtherNetIpDriverException : Exception
{
  public EtherNetIpDriverException(string message, bool esitoIgnoto = false) : base(message) => EsitoIgnoto = esitoIgnoto;
  public bool EsitoIgnoto { get; }
}
