/*
 * Immutable records carry snapshot data: a diagnostic name/state/detail triple, connection
 * statistics, account usage rows grouped under AccountUsage, virtual network adapter component
 * info and device info. Init-only properties are set once at construction; string properties fall
 * back to empty or fixed markers.
 */
namespace TellaDex.Contracts;

public sealed record DiagnosticResult(string Name, string State, string Detail);
public sealed record ConnectionStatistics {
    public bool HasSession { get; init; }
    public bool Running { get; init; }
    public long DurationSeconds { get; init; }
    /// <summary>
    /// Rates and byte totals are nullable, so null (not supplied) stays distinct from a measured
    /// zero.
    /// </summary>
    public long? UploadBytesPerSecond { get; init; }
    public long? DownloadBytesPerSecond { get; init; }
    public long? UploadedBytes { get; init; }
    public long? DownloadedBytes { get; init; }
    public DateTimeOffset? SampledAt { get; init; }
    public bool Stale { get; init; }
    public bool Partial { get; init; }
}
public sealed record AccountUsageRow {
    public string ServerId { get; init; } = "";
    public string Protocol { get; init; } = "";
    public string Layer { get; init; } = "";
    public long? UploadedBytes { get; init; }
    public long? DownloadedBytes { get; init; }
}
public sealed record AccountUsage {
    /// <summary>
    /// With these defaults, a fresh instance reads as "not_loaded" with zero rows rather than a
    /// null list.
    /// </summary>
    public string State { get; init; } = "not_loaded";
    public DateTimeOffset? UpdatedAt { get; init; }
    public DateTimeOffset? From { get; init; }
    public DateTimeOffset? Until { get; init; }
    public IReadOnlyList<AccountUsageRow> Rows { get; init; } = Array.Empty<AccountUsageRow>();
}
public sealed record TunComponentInfo {
    public bool Available { get; init; }
    /// <summary>
    /// Until set, the component reads as unavailable in state "unknown" with the default Chinese
    /// message.
    /// </summary>
    public string State { get; init; } = "unknown";
    public string Version { get; init; } = "";
    public string DriverVersion { get; init; } = "";
    public string Message { get; init; } = "尚未检查虚拟网卡组件。";
}
public sealed record DeviceInfo {
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Status { get; init; } = "";
    public string Client { get; init; } = "";
}
