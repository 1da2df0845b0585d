/*
 * Declares immutable sealed records shared across the contracts namespace: route latency results,
 * route descriptions, connection settings, account and quota details, and core availability. Every
 * property is init-only, so values are set in an object initializer or copied with a `with`
 * expression, and records compare by value. Defaults let an instance built without arguments be
 * used as is.
 */
namespace TellaDex.Contracts;

public sealed record RouteLatency
{
    public string RouteId { get; init; } = "";

    /// <summary>
    /// A new record reads as untested, and DelayMs and TestedAt stay null unless they are set.
    /// </summary>
    public LatencyState State { get; init; } = LatencyState.Untested;

    public int? DelayMs { get; init; }

    public DateTimeOffset? TestedAt { get; init; }
}

public sealed record RouteInfo
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public string Protocol { get; init; } = "";

    public string CountryCode { get; init; } = "";

    public string ServerId { get; init; } = "";

    public string RouteId { get; init; } = "";

    public bool IsAutomatic { get; init; }

    /// <summary>
    /// Defaults to true, unlike CoreInfo.Available, so a route built without this property counts
    /// as available.
    /// </summary>
    public bool Available { get; init; } = true;
}

public sealed record ConnectionOptions
{
    public ConnectionMode Mode { get; init; }

    /// <summary>
    /// Route, region and protocol default to the literal "auto" rather than an empty string.
    /// </summary>
    public string RouteId { get; init; } = "auto";

    public string Region { get; init; } = "auto";

    public string Protocol { get; init; } = "auto";

    public string Routing { get; init; } = "global";

    public bool AllowLan { get; init; }

    public bool AlwaysProtect { get; init; }
}

public sealed record AccountInfo
{
    public string UserId { get; init; } = "";

    public string Email { get; init; } = "";

    public string PlanName { get; init; } = "未分配套餐";

    public string EntitlementState { get; init; } = "unknown";

    public bool CanConnect { get; init; }

    public string UsageSummary { get; init; } = "暂无统计";

    /// <summary>
    /// Declared nullable but defaults to an empty string, so it is null only when null is assigned
    /// explicitly.
    /// </summary>
    public string? DeviceId { get; init; } = "";

    public long? TotalQuotaBytes { get; init; }

    public long? UsedQuotaBytes { get; init; }

    public long? RemainingQuotaBytes { get; init; }

    public bool QuotaUnlimited { get; init; }

    public string QuotaStatus { get; init; } = "unavailable";

    public string? ExpiresAt { get; init; }
}

public sealed record CoreInfo
{
    public bool Available { get; init; }

    public string Name { get; init; } = "Mihomo";

    public string Version { get; init; } = "未安装";
}
