/*
 * Collects native connection events into a bounded in-memory queue, but only while a consent lease
 * from UpdateConsent is current. A background worker calls FlushAsync every 30 seconds until
 * Dispose cancels it. NativeObservation supplies the event shape plus helpers that turn raw values
 * into short identifiers and fixed category labels before they are queued. All queue and consent
 * state is guarded by _sync.
 */
using System.Text.Json.Nodes;

namespace TellaDex.Platform;
/// <summary>
/// Each observation gets a new GUID in "N" format and a Unix-seconds timestamp taken when it is
/// constructed.
/// </summary>
public sealed record NativeObservation(string EventName, IReadOnlyDictionary<string,string> Fields)
{
    public string EventId { get; init; } = Guid.NewGuid().ToString("N");
    public long OccurredAt { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Accepts 1 to 80 characters drawn from ASCII letters, digits and the characters '_', ':', '.'
    /// and '-'.
    /// </summary>
    public static bool IsIdentifier(string? value) => value is { Length: > 0 and <= 80 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or ':' or '.' or '-');
    /// <summary>
    /// Each key is written only when its value passes IsIdentifier, so a null route or malformed
    /// ids add nothing; for example, prefix "from" yields "from_server_id".
    /// </summary>
    public static void AddRoute(Dictionary<string,string> fields, string prefix, TellaDex.Contracts.RouteInfo? route) { if (IsIdentifier(route?.ServerId)) fields[prefix + "_server_id"] = route!.ServerId!; if (IsIdentifier(route?.RouteId)) fields[prefix + "_route_id"] = route!.RouteId!; }
    /// <summary>
    /// The match ignores case, so "REALITY" becomes "vless-reality"; null or unrecognised names
    /// become "unknown".
    /// </summary>
    public static string Protocol(string? value) => value?.ToLowerInvariant() switch { "reality" or "vless-reality" => "vless-reality", "trojan" => "trojan", "hysteria2" => "hysteria2", "amneziawg" => "amneziawg", "auto" => "auto", _ => "unknown" };
    /// <summary>
    /// Null or empty gives "none", while an unlisted code gives "unknown".
    /// </summary>
    public static string ErrorCategory(string? value) => value switch { null or "" => "none", "egress_verification_timeout" => "timeout", "tun_elevation_required" => "permission", "operation_cancelled" => "cancelled", "network_cleanup_failed" or "resource_cleanup_failed" or "proxy_restore_failed" => "cleanup", "core_api_unavailable" or "core_integrity_failed" or "core_start_failed" or "core_exited" => "core", "egress_verification_failed" or "egress_health_lost" => "network", "active_route_unknown" or "invalid_profile" or "profile_missing" or "route_not_found" => "configuration", _ => "unknown" };
    /// <summary>
    /// Negative values are clamped before formatting, so -5 becomes "0".
    /// </summary>
    public static string Number(long value) => Math.Max(0, value).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
// Queues at most 64 native connection events while the consent lease is valid and flushes them every 30 seconds.
public sealed partial class NativeResearch : IDisposable
{
    public const int QueueLimit = 64;
    private readonly object _sync = new();
    private readonly Queue<NativeObservation> _queue = new();
    private readonly Func<object,CancellationToken,Task<JsonObject>> _send;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _flush = new(1, 1);
    private long _version;
    private DateTimeOffset _leaseUntil;
    private Task? _worker;
    private bool _disposed;
    public int Dropped { get; private set; }
    /// <summary>
    /// True only when the object is not disposed, a positive consent version is held and the lease
    /// has not expired.
    /// </summary>
    public bool Enabled { get { lock (_sync) return !_disposed && _version > 0 && DateTimeOffset.UtcNow < _leaseUntil; } }
    public int Pending { get { lock (_sync) return _queue.Count; } }
    public NativeResearch(Func<object,CancellationToken,Task<JsonObject>> send)
    {
        _send = send;
        // Cancelling _lifetime interrupts the delay, and the exception ends the loop quietly.
        _worker = Task.Run(async () =>
        {
            try
            {
                while (!_lifetime.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), _lifetime.Token);
                    await FlushAsync(_lifetime.Token);
                }
            }
            catch (OperationCanceledException) { }
        });
    }
    public void UpdateConsent(JsonObject consent)
    {
        // Consent counts only if the state is "granted", or if it is "active" with the
        // service_default basis and the exact notice version shown. The scopes must also include
        // native_telemetry.
        bool ok = consent["state"]?.GetValue<string>() == "granted" || (consent["state"]?.GetValue<string>() == "active" && consent["collection_basis"]?.GetValue<string>() == "service_default" && consent["notice_version"]?.GetValue<string>() == "2026-10-15.4"), active = ok && consent["scopes"] is JsonArray scopes && scopes.Any(n => n?.GetValue<string>() == "native_telemetry");
        long version = active ? (consent["version"]?.GetValue<long>() ?? 0) : 0;
        // Changing the version or losing consent discards queued events. The 45-second lease
        // outlasts one 30-second flush interval, so consent has to be renewed to keep collecting.
        lock (_sync) { if (version != _version || !active) _queue.Clear(); _version = version; _leaseUntil = active ? DateTimeOffset.UtcNow.AddSeconds(45) : DateTimeOffset.MinValue; }
    }
    public void Stop() { lock (_sync) { _version = 0; _leaseUntil = DateTimeOffset.MinValue; _queue.Clear(); } }
    public void Enqueue(NativeObservation observation)
    {
        lock (_sync)
        {
            // Events arriving without consent are ignored without being counted in Dropped.
            if (_disposed || _version <= 0 || DateTimeOffset.UtcNow >= _leaseUntil) return;
            bool allowed = observation.EventName is "native_connection_attempt" or "native_connection_result" or "native_connection_state" or "native_latency_probe" or "native_traffic_window" or "native_metrics_gap";
            // Events that are not on the allow-list, or that have too many or oversized fields or
            // control characters, are counted as dropped.
            if (!allowed || observation.Fields.Count > 16 || observation.Fields.Any(p => p.Value.Length > 80 || p.Key.Length > 40 || p.Value.Any(char.IsControl))) { Dropped++; return; }
            // The fields are copied so that later changes the caller makes to its dictionary
            // cannot alter the queued event.
            observation = observation with { Fields = new Dictionary<string, string>(observation.Fields) };
            if (_queue.Count >= QueueLimit) { Dropped++; return; }
            _queue.Enqueue(observation);
        }
    }
    /// <summary>
    /// A second call returns early. Cancellation happens outside the lock and stops the flush
    /// worker.
    /// </summary>
    public void Dispose() { lock (_sync) { if (_disposed) return; _disposed = true; _queue.Clear(); _version = 0; } _lifetime.Cancel(); }
}
