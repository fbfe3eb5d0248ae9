/*
 * Seven agent task states; Created is zero, the default value.
 */
namespace Zalvoro.V2.Core;

public enum AgentTaskStatus
{
    Created,
    Running,
    WaitingUser,
    Paused,
    Completed,
    Failed,
    Cancelled
}
