/*
 * Immutable state record whose init-only properties each carry a default, so a snapshot built with
 * an object initializer that sets only some fields still has non-null collections, nested objects
 * and status strings. Callers can copy it with a with-expression to change individual fields.
 */
namespace TellaDex.Contracts;

/// <summary>
/// Complete state snapshot returned to UIs.
/// </summary>
public sealed record ClientSnapshot
{
    public LanShareStatus Sharing { get; init; } = new(false, "", 0, null);
    public MeshStatus Mesh { get; init; } = new("", "", "", "", false, "未加入");
    public bool HostElevated { get; init; }
    public int HostProcessId { get; init; }
    public ConnectionState State { get; init; } = ConnectionState.Disconnected;
    public bool ResourcesActive { get; init; }
    public string Message { get; init; } = "选择节点后即可连接";
    public string? ErrorCode { get; init; }
    /// <summary>
    /// Collection defaults use the shared empty array, so Routes, RouteLatencies, Devices and
    /// Diagnostics can be enumerated without null checks unless an initializer assigns null.
    /// </summary>
    public IReadOnlyList<RouteInfo> Routes { get; init; } = Array.Empty<RouteInfo>();
    public IReadOnlyList<RouteLatency> RouteLatencies { get; init; } = Array.Empty<RouteLatency>();
    public bool LatencyTesting { get; init; }
    public string LatencyMessage { get; init; } = "通过节点请求 HTTPS，显示连接延迟";
    public ConnectionOptions Options { get; init; } = new();
    public AccountInfo? Account { get; init; }
    public IReadOnlyList<DeviceInfo> Devices { get; init; } = Array.Empty<DeviceInfo>();
    /// <summary>
    /// Setup and presence states are free-form strings whose defaults are "none" and "unknown", not
    /// enum values.
    /// </summary>
    public string DeviceSetupState { get; init; } = "none";
    public string DeviceSetupMessage { get; init; } = "";
    public string PresenceState { get; init; } = "unknown";
    public string PresenceMessage { get; init; } = "";
    public CoreInfo Core { get; init; } = new();
    public TunComponentInfo TunComponent { get; init; } = new();
    public ConnectionStatistics Statistics { get; init; } = new();
    public AccountUsage Usage { get; init; } = new();
    public string? CountryCode { get; init; }
    public string ActiveRouteName { get; init; } = "";
    public string ActiveServerId { get; init; } = "";
    public string ActiveRouteId { get; init; } = "";
    public string? SceneCountryCode { get; init; }
    public string ProtectionMessage { get; init; } = "连接保护尚未验证";
    public bool NativeResearchEnabled { get; init; }
    public int NativeResearchPending { get; init; }
    public IReadOnlyList<DiagnosticResult> Diagnostics { get; init; } = Array.Empty<DiagnosticResult>();
    /// <summary>
    /// Set to the UTC time when the instance is created; a with-expression copies the existing
    /// value instead of setting a new one.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}
