/*
 * Wraps the current time in an interface so callers can be given any clock.
 */
namespace Zalvoro.V2.Drivers;

public interface IClockLike
{
    DateTimeOffset Now { get; }
}
