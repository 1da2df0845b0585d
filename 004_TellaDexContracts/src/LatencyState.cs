namespace TellaDex.Contracts;

/// <summary>
/// Queued is value zero, the state that default(LatencyState) produces.
/// </summary>
public enum LatencyState
{
    Queued,
    Testing,
    Available,
    Timeout,
    Failed,
    Cancelled
}
