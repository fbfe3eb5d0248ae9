/*
 * Message-only exception that ProjectWorkspace.ResolveInside throws for unknown areas, absolute
 * paths and paths resolving outside the area.
 */
namespace Zalvoro.V2.Core;

public sealed class PolicyViolationException : Exception
{
    public PolicyViolationException(string message) : base(message)
    {
    }
}
