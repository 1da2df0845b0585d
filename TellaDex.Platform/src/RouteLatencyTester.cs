/*
 * Measures per-route latency by asking a core's HTTP API to time a probe request through each
 * named route. If the caller supplies an API client it is used directly. Otherwise a core of its
 * own is started: two loopback ports and a random bearer secret are chosen, and a configuration is
 * built and written to a workspace. The executable is hash-checked while held open and started
 * under a job, then probed and torn down. _gate serializes those own-core runs with RecoverAsync.
 * MeasureAsync races the probe targets per route and returns the first available result.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TellaDex.Contracts;

namespace TellaDex.Platform;

public sealed class RouteLatencyTester
{
    public const string TestUrl = "https://www.gstatic.com/generate_204";
    public const int TimeoutMilliseconds = 5_000;
    private readonly string _directory;
    private readonly string _executable;
    private readonly SystemProxyLease _runtime;
    /// <summary>
    /// Permits one own-core run or recovery at a time. Calls that supply an API client bypass it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RouteLatencyTester(string dataDirectory, string executable)
    {
        // Workspaces and the runtime journal live under the latency folder of the data directory.
        _directory = Path.Combine(Path.GetFullPath(dataDirectory), "latency");
        _executable = Path.GetFullPath(executable);
        _runtime = new(_directory);
    }

    public async Task RecoverAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { await _runtime.RecoverAsync(_executable,
            ConnectionEngine.ExpectedCoreHash, ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Measures each route, up to four at once, reporting Testing and then its result. With api
    /// null a core of its own serves the probes: it runs in a private workspace under
    /// &lt;data&gt;/latency, is journaled so a crash leaves nothing behind, and is gone on return.
    /// </summary>
    public async Task TestAsync(JsonObject profile, IReadOnlyList<RouteInfo> routes, Action<RouteLatency>? progress,
        CancellationToken ct, HttpClient? api)
    {
        if (api is not null)
        {
            await MeasureRoutesAsync(api, routes, progress, ct).ConfigureAwait(false);
            return;
        }
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        RuntimeWorkspace? workspace = null;
        var job = new NativeCoreJob();
        Process? core = null;
        try
        {
            var mixedPort = FreePort();
            int apiPort;
            // Repeats until the two ports differ, since the core needs separate mixed and API
            // listeners.
            do { apiPort = FreePort(); } while (apiPort == mixedPort);
            // 32 random bytes give a 64-character hex secret, used both in the core configuration
            // and as the bearer token for its API.
            var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // Any node will do as the selection: delays are asked per node name.
            var options = new ConnectionOptions { RouteId = routes.FirstOrDefault(route => !route.IsAutomatic)?.Id ?? "auto" };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(ConnectionEngine.BuildConfiguration(profile, options, mixedPort, apiPort, secret));
            RuntimeWorkspace.RejectRedirectedPath(_executable);
            // Held open with FileShare.Read until the core has started, so the hashed file is the
            // one that runs.
            await using var binary = new FileStream(_executable, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (!Convert.ToHexString(await SHA256.HashDataAsync(binary, ct).ConfigureAwait(false))
                        .Equals(ConnectionEngine.ExpectedCoreHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ProfileException("core_integrity_failed", "连接内核完整性校验失败，请重新安装客户端");
                }
                workspace = new RuntimeWorkspace(_directory);
                // The workspace is registered with the journal before the configuration is
                // written, and again at start-up once the process exists.
                await _runtime.TrackRuntimeAsync(workspace.DirectoryPath, _executable, token: ct).ConfigureAwait(false);
                await workspace.WriteConfigurationAsync(bytes, ct).ConfigureAwait(false);
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            core = job.Start(_executable, ["-d", workspace.DirectoryPath, "-f", workspace.ConfigurationPath], workspace.DirectoryPath);
            await _runtime.TrackRuntimeAsync(workspace.DirectoryPath, _executable, core, ct).ConfigureAwait(false);
            // The proxy is bypassed so calls to the core's loopback API are not sent through a
            // system proxy.
            using var client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false })
            {
                BaseAddress = new Uri("http://127.0.0.1:" + apiPort + "/"),
                Timeout = TimeSpan.FromSeconds(8)
            };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
            // Probes start only after the core's API responds.
            await ConnectionEngine.WaitForApiAsync(client, core, ct).ConfigureAwait(false);
            await MeasureRoutesAsync(client, routes, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                // The job is disposed first, then the core gets up to 5 seconds to exit. Only then
                // are the journal cleared and the workspace removed. The gate is released in an
                // inner finally so a failing cleanup cannot leave it held.
                job.Dispose();
                core?.WaitForExit(5000);
                core?.Dispose();
                if (workspace is not null)
                {
                    _runtime.ClearRuntimeJournal();
                    workspace.Dispose();
                }
            }
            finally { _gate.Release(); }
        }
    }

    /// <summary>
    /// Automatic routes are not measured. Up to four routes run at once, so progress may be called
    /// concurrently from different threads, each route reporting Testing before its result.
    /// </summary>
    private static Task MeasureRoutesAsync(HttpClient api, IReadOnlyList<RouteInfo> routes, Action<RouteLatency>? progress, CancellationToken ct) =>
        Parallel.ForEachAsync(routes.Where(route => !route.IsAutomatic), new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (route, token) =>
            {
                progress?.Invoke(new RouteLatency { RouteId = route.Id, State = LatencyState.Testing });
                progress?.Invoke(await MeasureAsync(api, route, token).ConfigureAwait(false));
            });

    public static async Task<RouteLatency> MeasureAsync(HttpClient api, RouteInfo route, CancellationToken ct = default)
    {
        using var round = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One probe per target, all sharing a linked token so the rest can be cancelled once one
        // answers.
        var pending = EgressHealthProbe.Targets.Select(target =>
            MeasureTargetAsync(api, route, target, round.Token)).ToList();
        RouteLatency? last = null;
        try
        {
            while (pending.Count != 0)
            {
                var finished = await Task.WhenAny(pending).ConfigureAwait(false);
                pending.Remove(finished);
                var result = await finished.ConfigureAwait(false);
                // A caller cancellation ends the round even after a probe completed normally.
                ct.ThrowIfCancellationRequested();
                // A busy half-open target must not mask a clean second target.
                if (result.State == LatencyState.Available) return result;
                last = result;
            }
        }
        finally
        {
            // Remaining probes are cancelled and awaited so none outlives the call; their
            // cancellation exceptions are swallowed.
            round.Cancel();
            try { await Task.WhenAll(pending).ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        // With no available target, the last completed result is returned, for example TimedOut
        // from the slower probe.
        return last!;
    }

    private static async Task<RouteLatency> MeasureTargetAsync(HttpClient api, RouteInfo route, string target,
        CancellationToken ct)
    {
        // Busy is the default for any failure not classified below. TestedAt records when the
        // probe began.
        var result = new RouteLatency { RouteId = route.Id, State = LatencyState.Busy, TestedAt = DateTimeOffset.UtcNow };
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 7-second local deadline exceeds the 5-second timeout passed to the core, so the
            // core can report a timeout (as 504) first.
            deadline.CancelAfter(TimeSpan.FromMilliseconds(7_000));
            var path = "proxies/" + Uri.EscapeDataString(route.Name) + "/delay?timeout=" + TimeoutMilliseconds + "&url=" + Uri.EscapeDataString(target) +
                       "&expected=204";
            using var response = await api.GetAsync(path, deadline.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.GatewayTimeout)
                return result with { State = LatencyState.TimedOut };
            if (!response.IsSuccessStatusCode) return result;
            await using var body = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(body, new() { MaxDepth = 4 }, deadline.Token).ConfigureAwait(false);
            // Only a delay from 1 to 5,000 ms counts as available; zero, negative, oversized or
            // missing values leave the result Busy.
            if (document.RootElement.TryGetProperty("delay", out var delayValue) &&
                delayValue.TryGetInt32(out var delay) && delay > 0 && delay <= TimeoutMilliseconds)
                return result with { State = LatencyState.Available, DelayMs = delay };
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A caller or round cancellation propagates unchanged.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Only the local 7-second deadline reaches this branch, so it is reported as TimedOut.
            return result with { State = LatencyState.TimedOut };
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or
            InvalidOperationException or IOException)
        {
            return result;
        }
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the system choose a free loopback port, read back before the
        // listener stops.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }
}
