/*
 * IClockLike implementation that returns the system clock's local time with its UTC offset.
 */
namespace Zalvoro.V2.Drivers;

public sealed class RealClock : IClockLike
{
    public DateTimeOffset Now => DateTimeOffset.Now;
}
