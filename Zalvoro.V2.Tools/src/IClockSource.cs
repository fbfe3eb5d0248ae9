/*
 * Exposes the current time as a DateTimeOffset through one read-only property.
 */
using System;

namespace Zalvoro.V2.Tools;

public interface IClockSource { DateTimeOffset Now { get; } }
