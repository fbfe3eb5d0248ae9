using System;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// I tempi del driver Modbus: attesa della risposta, attesa del collegamento e attesa fra un tentativo e l'altro.
/// </summary>
public sealed record TempiModbus(TimeSpan Risposta, TimeSpan Collegamento, TimeSpan AttesaFraTentativi)
{
    /// <summary>
    /// Risposta 2 s, collegamento 3 s, attesa fra i tentativi 2 s.
    /// </summary>
    public static readonly TempiModbus Predefiniti = new(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(2));
}
