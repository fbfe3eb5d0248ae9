/*
 * Single source of the current time, letting a controlled clock replace the system one.
 */
using System.Diagnostics.CodeAnalysis;

namespace Zalvoro.V2.Engine;

/// <summary>Il tempo del processo — mai <c>DateTime.UtcNow</c> direttamente nel codice di Zalvoro.</summary>
public interface IClock
{
    DateTimeOffset Now { get; }
}
