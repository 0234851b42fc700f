/*
 * Named states and outcomes for the scheduler, individual tasks and per-instance sessions; these
 * declarations carry no behaviour or transitions of their own.
 */
using YysHelper.Core.Device;
using YysHelper.Core.Runtime;

namespace YysHelper.Core.Scheduling;

public enum SchedulerState
{
    Idle,
    Running,
    Paused,
    Stopping
}

public enum TaskOutcome
{
    RoundCompleted,
    NaturalEnd,
    Failed,
    Waiting,
    Succeeded
}

public enum InstanceSessionState
{
    Discovered,
    Connecting,
    WaitingForLogin,
    Ready,
    WaitingForSlot,
    Running,
    Paused,
    Stopping,
    Completed,
    Faulted,
    Stopped,
    Disposed
}
