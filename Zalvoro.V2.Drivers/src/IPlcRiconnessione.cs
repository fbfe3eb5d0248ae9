/*
 * Exposes a single flag, InRiconnessione, for the driver's reconnection state.
 */
namespace Zalvoro.V2.Drivers;

public interface IPlcRiconnessione
{
    bool InRiconnessione { get; }
}
