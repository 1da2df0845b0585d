/*
 * Tracks one session's transfer rates and cumulative byte totals from JSON counter readings.
 * Accept parses four nonnegative integers, rejects totals that go backwards, and stores each
 * accepted reading with a monotonic timestamp. Stop fixes the end time, and Snapshot turns the
 * stored state into statistics. Every read and write of the fields happens under _sync, so calls
 * from different threads see consistent values.
 */
using System.Text.Json;
using TellaDex.Contracts;

namespace TellaDex.Platform;

/// <summary>Session-scoped nonnegative meter. It originates from real transfers and reports
/// measured byte counts, never theoretical capacity. The injected monotonic clock keeps
/// measurements correct through system-time changes.</summary>
public sealed class ConnectionMeter
{
    private readonly TimeProvider _clock;
    private readonly long _started;
    /// <summary>
    /// _ended stays null until Stop runs; _sampleTime is the monotonic timestamp of the last
    /// accepted reading.
    /// </summary>
    private long? _ended, _sampleTime, _up, _down, _uploaded, _downloaded;
    private DateTimeOffset? _sampledAt;
    private bool _partial, _unavailable;
    private readonly object _sync = new();

    public ConnectionMeter(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _started = _clock.GetTimestamp();
    }

    public bool Accept(ReadOnlyMemory<byte> json)
    {
        try
        {
            // MaxDepth 4 limits nesting, and malformed input throws a JsonException, which the
            // catch below handles.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            if (!Read(root, "up", out var up) || !Read(root, "down", out var down)
                || !Read(root, "upTotal", out var uploaded)
                || !Read(root, "downTotal", out var downloaded))
            {
                Unavailable();
                return false;
            }
            lock (_sync)
            {
                // Once Stop has run, new readings are ignored and reported as rejected.
                if (_ended is not null) return false;
                // Counters are per connection and must never regress; a drop means rebinding or
                // counter-source drift. Retained totals stop and the reading is unavailable.
                if (_uploaded is { } lastUploaded && uploaded < lastUploaded
                    || _downloaded is { } lastDownloaded && downloaded < lastDownloaded)
                {
                    _partial = _unavailable = true;
                    return false;
                }
                _up = up; _down = down; _uploaded = uploaded; _downloaded = downloaded;
                // The monotonic timestamp drives the staleness check, and the wall-clock time is
                // only reported as SampledAt.
                _sampleTime = _clock.GetTimestamp(); _sampledAt = _clock.GetUtcNow();
                _unavailable = false;
            }
            return true;
        }
        catch (JsonException)
        {
            Unavailable();
            return false;
        }
    }

    private static bool Read(JsonElement root, string key, out long value)
    {
        value = 0;
        // Fails on a non-object root, a missing key, a non-integer or out-of-range number, or a
        // negative value; value is left at 0 on failure.
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out var e)
            && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out value) && value >= 0;
    }

    public void Unavailable() { lock (_sync) _unavailable = true; }

    public void Stop(bool finalCounterRead)
    {
        lock (_sync)
        {
            // ??= keeps the first stop time, so a repeated Stop does not extend the duration.
            _ended ??= _clock.GetTimestamp();
            // |= means a session that was marked partial stays partial.
            _partial |= !finalCounterRead;
        }
    }

    public ConnectionStatistics Snapshot
    {
        get
        {
            lock (_sync)
            {
                var now = _clock.GetTimestamp();
                var running = _ended is null;
                // For example, a reading accepted at t=0 and a Snapshot at t=6 while running is
                // stale, so rates are null but totals are kept. After Stop, the age of the reading
                // is not checked.
                var stale = _unavailable || _sampleTime is null
                    || running && _clock.GetElapsedTime(_sampleTime.Value, now).TotalSeconds > 5;
                return new ConnectionStatistics
                {
                    HasSession = true,
                    Running = running,
                    DurationSeconds = Math.Max(0L, (long)_clock.GetElapsedTime(_started, _ended ?? now).TotalSeconds),
                    UploadBytesPerSecond = running && !stale ? _up : null,
                    DownloadBytesPerSecond = running && !stale ? _down : null,
                    UploadedBytes = _uploaded,
                    DownloadedBytes = _downloaded,
                    SampledAt = _sampledAt,
                    Stale = stale,
                    Partial = _partial,
                };
            }
        }
    }
}
