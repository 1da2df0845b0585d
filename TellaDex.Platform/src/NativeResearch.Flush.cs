using System.Text.Json.Nodes;

namespace TellaDex.Platform;
public sealed partial class NativeResearch
{
    /// <summary>
    /// Sends the queued events as one batch. Sent events leave the queue only when the send
    /// succeeds and the consent version is unchanged; any failure returns false and keeps them.
    /// </summary>
    public async Task<bool> FlushAsync(CancellationToken ct)
    {
        try
        {
            await _flush.WaitAsync(ct);
            try
            {
                NativeObservation[] events; long version; int dropped;
                lock (_sync) { if (_queue.Count == 0 && Dropped == 0) return true; events = [.. _queue]; version = _version; dropped = Dropped; }
                if (version <= 0) return Pending == 0;
                var reply = await _send(new { version, dropped, events = events.Select(e => new { event_id = e.EventId, event_name = e.EventName, occurred_at = e.OccurredAt, fields = e.Fields }) }, ct);
                lock (_sync)
                {
                    if (_version == version) for (int i = 0; i < events.Length && _queue.Count > 0; i++) _queue.Dequeue();
                    Dropped = Math.Max(0, Dropped - dropped);
                }
                if (reply["consent"] is JsonObject consent) UpdateConsent(consent);
                return Pending == 0;
            }
            finally { _flush.Release(); }
        }
        catch (Exception) { return false; }
    }
}
