using Zalvoro.V2.Drivers;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>Ponte tra orologio di motore e orologio di tool (anche se coincidono, confinano i pacchetti).</summary>
public sealed class ClockAdapter : IClockSource, IClockLike
{
    private readonly IClock clock;
    public ClockAdapter(IClock clock) => this.clock = clock;
    public DateTimeOffset Now => clock.Now;
}
