using System.Net;
using System.Net.Http.Headers;

namespace TellaDex.Platform;

/// <summary>Establishes egress by requesting the canonical HTTPS 204 endpoints through the
/// configured route.</summary>
public static class EgressHealthProbe
{
    /// <summary>
    /// Settable so a test or lab run can point the probe at a local endpoint.
    /// </summary>
    public static IReadOnlyList<string> Targets { get; set; } = Array.AsReadOnly(
        ["https://www.gstatic.com/generate_204", "https://cp.cloudflare.com/generate_204"]);

    public static async Task VerifyAsync(HttpClient client, CancellationToken cancellationToken = default)
    {
        using var round = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The caller's token is linked in, so either the 5 s cap or caller cancellation ends the
        // round.
        round.CancelAfter(TimeSpan.FromSeconds(5));
        var pending = Targets.Select(t => CheckAsync(client, t, round.Token)).ToList();
        var anyResponse = false;
        try
        {
            while (pending.Count > 0)
            {
                var completed = await Task.WhenAny(pending).ConfigureAwait(false);
                pending.Remove(completed);
                var (passed, responded) = await completed.ConfigureAwait(false);
                // A cancelled probe returns (false, false) instead of throwing. This check makes
                // caller cancellation surface as cancellation, not as a timeout.
                cancellationToken.ThrowIfCancellationRequested();
                anyResponse |= responded;
                // The first exact 204 wins, and the finally block cancels the remaining probe.
                if (passed) return;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // "failed" means the route answered but never with 204. "timeout" means no probe
            // responded before the round ended.
            throw new ProfileException(anyResponse ? "egress_verification_failed"
                : "egress_verification_timeout", "航线尚未通过 HTTPS 连通验证，请检查网络后重试");
        }
        finally
        {
            round.Cancel();
            // Waits for every remaining probe so none outlives the call. The cancel above makes
            // this wait short.
            await Task.WhenAll(pending).ConfigureAwait(false);
        }
    }

    /// <returns>passed: the target answered exactly HTTP 204;
    /// responded: some HTTPS response from the route. Caller and attempt cancellation are owned by
    /// the round and rethrown by VerifyAsync — they are not probe outcomes, and no exception can
    /// orphan an in-flight request.</returns>
    private static async Task<(bool Passed, bool Responded)> CheckAsync(
        HttpClient client, string target, CancellationToken token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, target);
            // Stops caches from answering in place of the target.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var response = await client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            // Only an exact 204 passes, so a 200 or a redirect counts as responded but not passed.
            return (response.StatusCode == HttpStatusCode.NoContent, true);
        }
        catch (OperationCanceledException)
        {
            return (false, false);
        }
        catch (HttpRequestException)
        {
            // A transport failure counts as a route response, so it reports failure instead of
            // timeout.
            return (false, true);
        }
    }
}
