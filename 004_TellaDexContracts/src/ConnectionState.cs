namespace TellaDex.Contracts;

/// <summary>
/// Idle is value zero, the state that default(ConnectionState) produces.
/// </summary>
public enum ConnectionState
{
    Idle,
    Connecting,
    Verifying,
    Connected,
    Reconnecting,
    Disconnecting,
    Failed,
    Blocked
}
