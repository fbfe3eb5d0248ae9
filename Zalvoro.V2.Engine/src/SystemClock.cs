using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Orologio di sistema tramite <see cref="DateTimeOffset.Now" />.</summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset Now => DateTimeOffset.Now;
}
