using System.Text.Json.Nodes;
using TellaDex.Contracts;

namespace TellaDex.Platform;

public sealed partial class ConnectionEngine
{
    /// <summary>
    /// Rechecks a connected session every 15 s until it ends: the system proxy is still ours, HTTPS
    /// still leaves through the route, and which node the core uses now. A proxy changed by another
    /// app is reported as Failed with the resources kept; egress failures are Reconnecting twice,
    /// then Failed, until a check passes again.
    /// </summary>
    private async Task MonitorAsync(Session session)
    {
        var token = session.Cancellation.Token;
        var failures = 0;
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(15), token).ConfigureAwait(false);
                try
                {
                    await _proxy.VerifyDuringSessionAsync(token).ConfigureAwait(false);
                    await VerifyEgressAsync(session, token).ConfigureAwait(false);
                    var active = await ResolveRouteAsync(session, token).ConfigureAwait(false);
                    failures = 0;
                    await PublishMonitorAsync(session, ConnectionState.Connected, "已连接，正在航行", null, active).ConfigureAwait(false);
                }
                catch (ProfileException error) when (error.Code == "system_proxy_changed")
                {
                    await PublishMonitorAsync(session, ConnectionState.Failed, error.Message, error.Code, null).ConfigureAwait(false);
                }
                catch (Exception error) when (error is not OperationCanceledException || !token.IsCancellationRequested)
                {
                    failures++;
                    await PublishMonitorAsync(session, failures < 3 ? ConnectionState.Reconnecting : ConnectionState.Failed,
                        failures < 3 ? "航线暂时不可用，正在重新验证…" : "航线验证失败；连接资源仍保持，等待恢复或主动断开",
                        "egress_health_lost", null).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Ends a session and gives back everything it took: sharing, the traffic stream (with a last
    /// counter read), the system proxy, the core, the runtime journal and workspace. Returns false
    /// when another app changed the proxy so it was left as it is. When a step fails the session
    /// stays published with CleanupFailed set, and the next disconnect tries again.
    /// </summary>
    private async Task<bool> CleanupAsync(Session session)
    {
        session.Cancellation.Cancel();
        session.CleanupFailed = false;
        try
        {
            StopSharing();
            if (session.TrafficTask is { } traffic) await traffic.ConfigureAwait(false);
            if (session.Meter is { } meter) meter.Stop(session.Core is { HasExited: false } && await ReadFinalTrafficAsync(session).ConfigureAwait(false));
            // The proxy goes back before the core stops, so apps never point at a dead port.
            var restored = await _proxy.ReleaseAsync().ConfigureAwait(false);
            session.Job?.Dispose();
            if (session.Core is { } core)
            {
                using var exit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await core.WaitForExitAsync(exit.Token).ConfigureAwait(false);
            }
            _proxy.ClearRuntimeJournal();
            session.Workspace.Dispose();
            session.Binary?.Dispose();
            session.Api.Dispose();
            session.Core?.Dispose();
            if (ReferenceEquals(_session, session)) Volatile.Write(ref _session, null);
            return restored;
        }
        catch (Exception)
        {
            session.CleanupFailed = true;
            return false;
        }
    }

    /// <summary>
    /// Measures the delay of the node the connected session uses, through its own core, and shows
    /// it in the status message.
    /// </summary>
    public async Task SpeedTestAsync(CancellationToken cancellationToken)
    {
        var session = Volatile.Read(ref _session);
        var active = session?.Routes.FirstOrDefault(route => !route.IsAutomatic && route.Name == Snapshot.ActiveRouteName);
        if (session?.Core is not { HasExited: false } || Snapshot.State != ConnectionState.Connected || active is null)
        {
            throw new ProfileException("speed_test_requires_connection", "请先连接并验证一条航线，再测试速度");
        }
        RouteLatency? result = null;
        await TestLatenciesAsync(new JsonObject { ["proxies"] = session.Proxies.DeepClone() }, [active], latency => result = latency,
            cancellationToken).ConfigureAwait(false);
        await PublishMonitorAsync(session, ConnectionState.Connected, result is { State: LatencyState.Available, DelayMs: { } delay }
            ? $"已连接，当前航线延迟 {delay} ms" : "已连接，当前航线测速未完成，请稍后重试", null, null).ConfigureAwait(false);
    }
}
