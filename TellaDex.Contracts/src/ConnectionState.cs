namespace TellaDex.Contracts;

/// <summary>
/// Disconnected is value zero, the state that default(ConnectionState) produces.
/// </summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Starting,
    Validating,
    Connected,
    Reconnecting,
    Disconnecting,
    Failed,
    Blocked
}
