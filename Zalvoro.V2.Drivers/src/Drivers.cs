/*
 * Declares an injectable time source and the qualification levels a driver can reach.
 */
using System;

namespace Zalvoro.V2.Drivers;

/// <summary>Orologio iniettabile.</summary>
public interface IClockLike
{
    DateTimeOffset Now { get; }
}

public sealed class RealClock : IClockLike
{
    /// <summary>
    /// Local time, carrying the machine's current UTC offset.
    /// </summary>
    public DateTimeOffset Now => DateTimeOffset.Now;
}

public enum QualificationState
{
    NotQualified = 0,
    QualifiedOnBench = 1,
    QualifiedOnHardware = 2,
    Specified = 3,
}
