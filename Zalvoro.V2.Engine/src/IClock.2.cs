namespace Zalvoro.V2.Engine;

/// <summary>
/// Sorgente del tempo, iniettabile nelle librerie.
/// </summary>
public interface IClock
{
    DateTimeOffset Now { get; }
}
