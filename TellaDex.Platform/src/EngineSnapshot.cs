/*
 * Immutable record for a single view of engine status: connection state, message, and the active
 * route, protocol, server and country. Defaults describe a disconnected state, and changes produce
 * new copies through `with` expressions.
 */
using TellaDex.Contracts;

namespace TellaDex.Platform;

public sealed record EngineSnapshot
{
    public ConnectionState State { get; init; } = ConnectionState.Disconnected;
    public string Message { get; init; } = "选择节点后即可连接";
    /// <summary>
    /// This is the only property without a default, so it stays null unless a snapshot sets it.
    /// </summary>
    public string? ErrorCode { get; init; }
    public string ActiveRouteName { get; init; } = "饱和链路";
    public string ActiveProtocol { get; init; } = "VLESS";
    public string ActiveServerId { get; init; } = "tokyo-close-route-01";
    public string ActiveRouteId { get; init; } = "route-standard";
    public string CountryCode { get; init; } = "JP";
    public string ProtectionMessage { get; init; } = "代理模式仅作用于遵循系统代理的应用";
}
