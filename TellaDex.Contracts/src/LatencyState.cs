namespace TellaDex.Contracts;

/// <summary>
/// Untested is value zero, the state that default(LatencyState) produces.
/// </summary>
public enum LatencyState
{
    Untested,
    Pending,
    Testing,
    Available,
    Busy,
    TimedOut,
    Failed,
    Cancelled
}
