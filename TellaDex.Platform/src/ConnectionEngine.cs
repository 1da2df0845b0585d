/*
 * Turns a validated profile into a configuration for an external proxy core, then runs that core
 * for one connection at a time. A connection verifies the core binary's SHA-256 and runs a test
 * pass of the configuration. It then starts the core, waits for its local control API, and either
 * applies the system proxy or relies on a virtual adapter. Egress and the actual route are
 * confirmed before the state becomes Connected. One SemaphoreSlim gate serialises connect,
 * disconnect, recovery, latency tests, LAN sharing and background monitor publishing. Callers read
 * an immutable snapshot that is swapped with volatile writes. Background tasks tied to the
 * session's cancellation source watch the core, stream traffic counters and supervise LAN sharing,
 * and optional research observations are emitted along the way.
 */
using TellaDex.Contracts;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TellaDex.Platform;

public sealed partial class ConnectionEngine : IDisposable
{
    /// <summary>
    /// Hex SHA-256 digest that the core executable must match. It is compared case-insensitively in
    /// ConnectAsync and passed to proxy recovery.
    /// </summary>
    public const string ExpectedCoreHash = "04F8D7FC2B314771E1ECBF15951D59F0E1CB7914503C88CFB6972FF6A824E314";
    /// <summary>
    /// Name of the select group the configuration builder adds; every rule target is rewritten to
    /// it and it is reserved against node and group names.
    /// </summary>
    private const string SelectionGroup = "TellaDex VPN";
    /// <summary>
    /// Name given to the cloned fallback group that holds the filtered automatic candidates;
    /// reserved like the selection group.
    /// </summary>
    private const string AutomaticGroup = "TellaDex 自动备用";
    /// <summary>
    /// Update places this in the snapshot whenever the current session is absent or not in Tun
    /// mode.
    /// </summary>
    private const string ProxyProtection = "代理模式仅作用于遵循系统代理的应用；未提供全设备断网保护";
    /// <summary>
    /// Update places this in the snapshot only while the current session runs in Tun mode.
    /// </summary>
    private const string TunProtection = "虚拟网卡接管系统流量；持续断网保护尚未实现，断开或内核退出后恢复原网络";

    /// <summary>
    /// State for one connection. It is owned by the engine while _session points at it, and its
    /// Cancellation source is the one signal that stops startup waits and every background task of
    /// that connection.
    /// </summary>
    private sealed class Session
    {
        public CancellationTokenSource Cancellation { get; } = new();
        public RuntimeWorkspace Workspace { get; }
        public IReadOnlyList<RouteInfo> Routes { get; }
        public JsonNode Proxies { get; }
        public int MixedPort { get; }
        public ConnectionMode Mode { get; }
        public HttpClient Api { get; }
        /// <summary>
        /// Set only once the real (non-check) core process starts; null during configuration
        /// checks.
        /// </summary>
        public Process? Core { get; set; }
        /// <summary>
        /// Held open with FileShare.Read from hashing onward, so other handles can only read the
        /// executable while it is open.
        /// </summary>
        public FileStream? Binary { get; set; }
        /// <summary>
        /// 32 random bytes as 64 hex characters, used as the key of the loopback share listener
        /// that LAN sharing forwards to.
        /// </summary>
        public string ShareKey { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        /// <summary>
        /// Assigned by ConnectAsync after construction so it can differ from both the mixed and API
        /// ports.
        /// </summary>
        public int SharePort { get; set; }
        /// <summary>
        /// Created lazily by StartCore so the check run and the real core run under the same job.
        /// </summary>
        public NativeCoreJob? Job { get; set; }
        /// <summary>
        /// Set by WatchCoreAsync when the core exits without a prior cancellation; ConnectAsync
        /// uses it to report core_exited rather than a plain cancel.
        /// </summary>
        public bool CoreStopped { get; set; }
        /// <summary>
        /// Read by every caller after CleanupAsync to decide between a resource_cleanup_failed
        /// report and a normal outcome.
        /// </summary>
        public bool CleanupFailed { get; set; }
        public ConnectionMeter? Meter { get; set; }
        public Task? TrafficTask { get; set; }

        public Session(
            RuntimeWorkspace workspace,
            IReadOnlyList<RouteInfo> routes,
            int mixedPort,
            int apiPort,
            string secret,
            ConnectionMode mode,
            JsonNode proxies)
        {
            Proxies = proxies;
            Workspace = workspace;
            // Copied into an array so later changes to the caller's list cannot alter what
            // ResolveRouteAsync matches against.
            Routes = routes.ToArray();
            MixedPort = mixedPort;
            Mode = mode;
            // The control client bypasses any proxy, so API calls reach loopback directly even
            // after the system proxy points at the core. Its short timeout keeps startup polling
            // responsive.
            Api = new HttpClient(new HttpClientHandler
            {
                UseProxy = false,
                UseCookies = false,
                AllowAutoRedirect = false
            })
            {
                BaseAddress = new Uri("http://127.0.0.1:" + apiPort + "/"),
                Timeout = TimeSpan.FromSeconds(2)
            };
            // The same secret is written into the configuration's "secret" field, so the core
            // accepts only this client's bearer token.
            Api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        }
    }

    private readonly string _directory;
    private readonly string _coreExecutable;
    private readonly SystemProxyLease _proxy;
    private readonly RouteLatencyTester _latencies;
    /// <summary>
    /// Single-entry gate; every public operation and background publisher that touches _session or
    /// the snapshot waits on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Session? _session;
    /// <summary>
    /// Becomes true once proxy recovery has run successfully, either in RecoverAsync or on the
    /// first ConnectAsync; recovery is then not repeated.
    /// </summary>
    private bool _recovered;
    private bool _disposed;
    /// <summary>
    /// Replaced as a whole by Update and read via Volatile, so readers never see a half-updated
    /// state.
    /// </summary>
    private EngineSnapshot _snapshot = new();
    /// <summary>
    /// Correlates research events of one attempt; Update replaces it when the active route changes
    /// mid-connection.
    /// </summary>
    private string? _researchAttempt;
    private ConnectionOptions? _researchOptions;
    private RouteInfo? _researchTarget;
    /// <summary>
    /// Last state reported as a research event, so repeated updates to the same state are not
    /// reported twice.
    /// </summary>
    private ConnectionState? _lastResearchState;
    /// <summary>
    /// Outlives the session field so Statistics can still read the last meter.
    /// </summary>
    private ConnectionMeter? _meter;
    private LanSharing? _sharing;
    /// <summary>
    /// Message shown in the sharing status when LAN temporary files could not be removed.
    /// </summary>
    private string? _lanCleanupMessage;

    public ConnectionEngine(string dataDirectory, string coreExecutable)
    {
        _directory = Path.GetFullPath(dataDirectory);
        _coreExecutable = Path.GetFullPath(coreExecutable);
        _proxy = new SystemProxyLease(_directory);
        _latencies = new RouteLatencyTester(_directory, _coreExecutable);
    }

    public Func<bool>? ResearchEnabled { get; set; }
    public Action<NativeObservation>? ResearchObservation { get; set; }

    /// <summary>
    /// Research hooks are optional and any exception they throw is swallowed, so observation can
    /// never break connection flow.
    /// </summary>
    private void Observe(string name, Dictionary<string, string> fields)
    {
        try { if (ResearchEnabled?.Invoke() == true) ResearchObservation?.Invoke(new NativeObservation(name, fields)); }
        catch { }
    }

    /// <summary>
    /// attempt_ref falls back to a fresh GUID when no attempt is active. With attributeRoute false,
    /// target and actual route fields are left out, as the traffic events need.
    /// </summary>
    private Dictionary<string, string> ResearchFields(bool attributeRoute = true)
    {
        var state = Snapshot;
        var result = new Dictionary<string, string>
        {
            ["attempt_ref"] = _researchAttempt ?? Guid.NewGuid().ToString("N"),
            ["protocol"] = NativeObservation.Protocol(state.ActiveProtocol),
            ["selected_protocol"] = NativeObservation.Protocol(_researchOptions?.Protocol)
        };
        if (attributeRoute)
        {
            NativeObservation.AddRoute(result, "target", _researchTarget);
            // The actual route is taken from the current snapshot, so it reflects whatever route
            // Update last published.
            NativeObservation.AddRoute(result, "actual", new RouteInfo { ServerId = state.ActiveServerId, RouteId = state.ActiveRouteId });
        }
        return result;
    }

    public EngineSnapshot Snapshot => Volatile.Read(ref _snapshot);
    public bool HasActiveSession => Volatile.Read(ref _session) is not null;

    /// <summary>
    /// Runs once per engine, before the first connection. It cleans old LAN workspaces, recovers
    /// the latency tester, then restores the system proxy left by an earlier run. It does nothing
    /// when already recovered or while a session exists. Non-cancellation failures become a Failed
    /// snapshot, and _recovered stays false so ConnectAsync retries proxy recovery.
    /// </summary>
    public async Task RecoverAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            if (_recovered || _session is not null)
            {
                return;
            }
            RecoverLanFiles();
            await _latencies.RecoverAsync(cancellationToken).ConfigureAwait(false);
            var restored = await _proxy.RecoverAsync(_coreExecutable, ExpectedCoreHash, cancellationToken).ConfigureAwait(false);
            _recovered = true;
            // A false result means another application changed the proxy and the current setting
            // was kept; both outcomes still count as recovered.
            Update(ConnectionState.Disconnected, restored ? "选择节点后即可连接" : "检测到其他应用更改了代理，已保留当前设置");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            Fail(error is ProfileException typed ? typed.Code : "proxy_recovery_failed",
                error is ProfileException detail ? detail.Message : "上次连接的代理设置尚未恢复，请先检查诊断页面");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Holds the gate for the whole attempt, so DisconnectAsync can only interrupt it by cancelling
    /// the session source before waiting for the gate. Preconditions are checked before any
    /// resource exists. From the point the session is published, every failure or cancellation goes
    /// through CleanupAsync. The finally block always reports the attempt's result and releases the
    /// gate.
    /// </summary>
    public async Task ConnectAsync(
        JsonObject profile,
        ConnectionOptions options,
        IReadOnlyList<RouteInfo> routes,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        Session? session = null;
        var started = Stopwatch.StartNew();
        var researchAttempt = false;
        var cancelled = false;
        try
        {
            ThrowIfDisposed();
            // A second connect does not throw; it republishes the current state with a code while
            // keeping the active route fields.
            if (_session is not null)
            {
                Update(Snapshot.State, "请先断开当前连接再更改节点或模式", "already_connected", keepActive: true);
                return;
            }
            // Each attempt gets a fresh correlation id, and the previous research state is cleared
            // so the first state of this attempt is always reported.
            _researchAttempt = Guid.NewGuid().ToString("N");
            _researchOptions = options;
            _researchTarget = routes.FirstOrDefault(route => route.Id == options.RouteId);
            _lastResearchState = null;
            researchAttempt = true;
            var attempt = ResearchFields();
            attempt["proxy_mode"] = options.Mode == ConnectionMode.Tun ? "tun" : "system";
            attempt["routing_mode"] = options.Routing;
            Observe("native_connection_attempt", attempt);
            // Tun mode needs administrator rights and a free adapter; both are checked before any
            // port, file or process is created.
            if (options.Mode == ConnectionMode.Tun && !WindowsPrivileges.IsAdministrator)
            {
                throw new ProfileException("tun_elevation_required", "虚拟网卡需要 Windows 管理员授权，请在客户端重新连接并允许授权");
            }
            if (options.Mode == ConnectionMode.Tun && TunNetwork.ActiveAdapter() is not null)
            {
                throw new ProfileException("tun_adapter_in_use", "TellaDex 虚拟网卡仍被另一连接占用，请先断开原连接");
            }
            if (options.AlwaysProtect)
            {
                throw new ProfileException("always_protect_not_ready", "持续连接保护尚未完成，当前版本不能启用");
            }
            // Covers a connect that arrives before RecoverAsync: recovery runs here, and a proxy
            // changed by another application aborts the attempt instead of being overwritten.
            if (!_recovered)
            {
                var recovered = await _proxy.RecoverAsync(_coreExecutable, ExpectedCoreHash, cancellationToken).ConfigureAwait(false);
                _recovered = true;
                if (!recovered)
                {
                    throw new ProfileException("proxy_changed_externally", "其他应用已更改系统代理，请确认当前代理设置后重新连接");
                }
            }
            Update(ConnectionState.Starting, "正在准备启航…");
            // FreePort releases each probed port, so the loops only guarantee the three ports
            // differ from one another.
            var mixedPort = FreePort();
            int apiPort;
            do { apiPort = FreePort(); } while (apiPort == mixedPort);
            // 64 hex characters, which passes BuildConfiguration's minimum secret length of 32.
            var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var configuration = BuildConfiguration(profile, options, mixedPort, apiPort, secret);
            session = new Session(new RuntimeWorkspace(_directory), routes, mixedPort, apiPort, secret, options.Mode,
                configuration["proxies"]!);
            do { session.SharePort = FreePort(); } while (session.SharePort == mixedPort || session.SharePort == apiPort);
            // The share listener is added after BuildConfiguration, so it is not subject to
            // profile validation. It binds loopback only, requires ShareKey and routes to the
            // selection group.
            configuration["listeners"] = new JsonArray([LanSharing.HttpInbound("share-upstream", IPAddress.Loopback.ToString(),
                session.SharePort, session.ShareKey, SelectionGroup)]);
            // Published before startup so DisconnectAsync can cancel it and HandleCoreExitAsync
            // recognises it as current.
            _session = session;
            // Startup steps stop on either the caller's token or the session's own cancellation,
            // for example a disconnect or a core exit.
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, session.Cancellation.Token);
            var token = startup.Token;
            // The digest is computed over the stream that stays open, so the hashed file is the
            // one that is kept locked for writes until it is released.
            RuntimeWorkspace.RejectRedirectedPath(_coreExecutable);
            session.Binary = new FileStream(_coreExecutable, FileMode.Open, FileAccess.Read, FileShare.Read);
            var digest = Convert.ToHexString(await SHA256.HashDataAsync(session.Binary, token).ConfigureAwait(false));
            if (!digest.Equals(ExpectedCoreHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new ProfileException("core_integrity_failed", "连接内核完整性校验失败，请重新安装客户端");
            }
            if (session.Mode == ConnectionMode.Tun)
            {
                await TunComponent.VerifyForConnectionAsync(token).ConfigureAwait(false);
            }
            // The serialized configuration contains the API secret, so the buffer is zeroed after
            // the write whether or not the write succeeds.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(configuration);
            // The runtime is tracked before any file or process exists and again once the core
            // starts, so recovery knows the workspace and later the process.
            await _proxy.TrackRuntimeAsync(session.Workspace.DirectoryPath, _coreExecutable, token: token).ConfigureAwait(false);
            try { await session.Workspace.WriteConfigurationAsync(bytes, token).ConfigureAwait(false); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            // A test run of the core must accept the configuration before the real process starts.
            await CheckConfigurationAsync(session, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            session.Core = StartCore(session, false);
            await _proxy.TrackRuntimeAsync(session.Workspace.DirectoryPath, _coreExecutable, session.Core, token).ConfigureAwait(false);
            // Fire-and-forget watcher; if the core exits during startup it cancels the session,
            // which makes the following waits throw OperationCanceledException.
            _ = WatchCoreAsync(session);
            await WaitForApiAsync(session.Api, session.Core, token).ConfigureAwait(false);
            if (session.Mode == ConnectionMode.Tun)
            {
                // In Tun mode the adapter must appear before the system proxy is suspended, so
                // traffic is not left without a path.
                await TunNetwork.WaitForAdapterAsync(token).ConfigureAwait(false);
                await _proxy.SuspendAsync(session.Core, _coreExecutable, session.Workspace.DirectoryPath, token).ConfigureAwait(false);
            }
            Update(ConnectionState.Validating, "正在验证航线连接…");
            // Egress is proven before the route is resolved, so Connected is only published after
            // real traffic has passed the core.
            await VerifyEgressAsync(session, token).ConfigureAwait(false);
            var active = await ResolveRouteAsync(session, token).ConfigureAwait(false);
            // Re-checked after each long await, since the core can exit while the previous step is
            // still finishing.
            if (session.Core.HasExited) { throw new ProfileException("core_exited", "连接内核已停止"); }
            if (session.Mode == ConnectionMode.Proxy)
            {
                // Only proxy mode changes the system proxy; Tun mode captured traffic through the
                // adapter instead.
                await _proxy.ApplyAsync(mixedPort, options.AllowLan, session.Core, _coreExecutable, session.Workspace.DirectoryPath, token).ConfigureAwait(false);
            }
            if (session.Core.HasExited) { throw new ProfileException("core_exited", "连接内核已停止"); }
            _proxy.VerifyApplied();
            // A new meter per connection; publishing it through _meter makes Statistics switch to
            // it immediately.
            session.Meter = new ConnectionMeter(null);
            Volatile.Write(ref _meter, session.Meter);
            Update(ConnectionState.Connected, "已连接，正在航行", active: active);
            // Both background loops start only after Connected is published and stop through the
            // session's cancellation source.
            _ = MonitorAsync(session);
            session.TrafficTask = StreamTrafficAsync(session);
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            if (session is not null) { await CleanupAsync(session).ConfigureAwait(false); }
            if (session?.CleanupFailed == true)
            {
                Fail("resource_cleanup_failed", "连接已中止，但资源恢复尚未完成，请再次断开或检查诊断页面");
            }
            else if (session?.CoreStopped == true)
            {
                Fail("core_exited", "连接内核已停止，航线未能建立");
            }
            else
            {
                Update(ConnectionState.Disconnected, "连接已取消");
            }
        }
        catch (Exception error)
        {
            // Any other failure cleans up first; the original error code is reported only when
            // cleanup succeeded.
            if (session is not null) { await CleanupAsync(session).ConfigureAwait(false); }
            if (session?.CleanupFailed == true)
            {
                Fail("resource_cleanup_failed", "连接失败且资源恢复尚未完成，请再次断开或检查诊断页面");
            }
            else
            {
                Fail(error is ProfileException typed ? typed.Code : "connection_failed",
                    error is ProfileException detail ? detail.Message : "连接未完成，请检查配置、网络或诊断页面");
            }
        }
        finally
        {
            // The result observation is emitted only after the attempt passed the
            // already-connected check.
            if (researchAttempt)
            {
                var result = ResearchFields();
                result["proxy_mode"] = options.Mode == ConnectionMode.Tun ? "tun" : "system";
                result["routing_mode"] = options.Routing;
                result["result"] = Snapshot.State == ConnectionState.Connected ? "succeeded" : cancelled ? "cancelled" : "failed";
                result["error_category"] = cancelled ? "cancelled" : NativeObservation.ErrorCategory(Snapshot.ErrorCode);
                // Duration is capped at 300000 ms, so a very slow attempt reports five minutes.
                result["duration_ms"] = NativeObservation.Number(Math.Min(300_000, started.ElapsedMilliseconds));
                Observe("native_connection_result", result);
            }
            _gate.Release();
        }
    }

    /// <summary>
    /// Cancels the current session before waiting for the gate, so a connect in progress unwinds
    /// and frees the gate instead of blocking the disconnect. It does not check disposal, which
    /// lets Dispose call it.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        Volatile.Read(ref _session)?.Cancellation.Cancel();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = _session;
            if (session is null)
            {
                Update(ConnectionState.Disconnected, "已停靠港口");
                return;
            }
            // keepActive preserves the route fields while cleanup runs, so the UI still shows
            // which route is being closed.
            Update(ConnectionState.Disconnecting, "正在返回港口…", keepActive: true);
            var restored = await CleanupAsync(session).ConfigureAwait(false);
            if (session.CleanupFailed)
            {
                Fail("resource_cleanup_failed", "连接资源恢复尚未完成，请再次断开或检查诊断页面");
                return;
            }
            Update(ConnectionState.Disconnected,
                restored ? "已断开，帆船停靠港口" : "已断开；其他应用更改的代理设置已保留");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Reuses the running core's API only when its proxy list deep-equals the profile being tested.
    /// It builds a separate client with the same address and bearer token and a longer timeout. The
    /// gate is released before testing, so long tests do not block connect or disconnect. The
    /// linked session token ends the test when that session ends; without a session, api stays null
    /// and the token never fires.
    /// </summary>
    public async Task TestLatenciesAsync(
        JsonObject profile,
        IReadOnlyList<RouteInfo> routes,
        Action<RouteLatency>? progress,
        CancellationToken cancellationToken = default)
    {
        HttpClient? api = null;
        var sessionToken = CancellationToken.None;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            var session = _session;
            if (session?.Core is { HasExited: false }
                && JsonNode.DeepEquals(session.Proxies, profile["proxies"]))
            {
                api = new HttpClient(new HttpClientHandler
                {
                    UseProxy = false,
                    AllowAutoRedirect = false,
                    UseCookies = false
                })
                {
                    BaseAddress = session.Api.BaseAddress,
                    Timeout = TimeSpan.FromSeconds(8)
                };
                api.DefaultRequestHeaders.Authorization = session.Api.DefaultRequestHeaders.Authorization;
                sessionToken = session.Cancellation.Token;
            }
        }
        finally { _gate.Release(); }
        using (api)
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, sessionToken))
        {
            await _latencies.TestAsync(profile, routes, progress, linked.Token, api).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Pure and static: validates the profile and returns a new core configuration without touching
    /// engine state. For RouteId "auto" with verified candidates A and B and allowed nodes A, B, C,
    /// the selection group becomes [automatic group, A, B, C], and the profile's VPN group points
    /// only at the selection group. For a manual route C, every profile group becomes a select
    /// holding only C, and the selection group holds only C.
    /// </summary>
    public static JsonObject BuildConfiguration(
        JsonObject profile,
        ConnectionOptions options,
        int mixedPort,
        int apiPort,
        string secret)
    {
        // Ports must be non-privileged and distinct, and the secret at least 32 characters; the
        // check runs before anything is read from the profile.
        if (mixedPort is < 1024 or > 65535 || apiPort is < 1024 or > 65535 || mixedPort == apiPort || secret.Length < 32)
        {
            throw new ProfileException("invalid_local_endpoints", "客户端本地连接参数无效");
        }
        if (!Enum.IsDefined(options.Mode))
        {
            throw new ProfileException("invalid_options", "连接方式无效");
        }
        if (options.AlwaysProtect)
        {
            throw new ProfileException("always_protect_not_ready", "持续连接保护尚未就绪");
        }
        if (options.Routing is not ("server" or "global"))
        {
            throw new ProfileException("invalid_routing_mode", "分流模式无效");
        }
        // An empty provider object or array passes, while any other non-null value counts as
        // present; see HasItems.
        if (HasItems(profile["proxy-providers"]) || HasItems(profile["rule-providers"]))
        {
            throw new ProfileException("providers_not_supported", "当前版本不加载远程规则或节点集合");
        }
        var catalog = new ProfileCatalog();
        catalog.Load(profile);
        var nodes = (JsonArray)profile["proxies"]!;
        var nodeNames = nodes.OfType<JsonObject>().Select(node => ProfileCatalog.Text(node, "name"))
            .ToHashSet(StringComparer.Ordinal);
        // "auto" is reserved alongside the two client group names.
        if (nodeNames.Contains(SelectionGroup) || nodeNames.Contains(AutomaticGroup) || nodeNames.Contains("auto"))
        {
            throw new ProfileException("reserved_node_name", "节点名称与客户端保留名称冲突");
        }
        // Each node is checked for forbidden keys at any depth before the groups are examined.
        foreach (var node in nodes.OfType<JsonObject>())
        {
            ValidateNode(node);
        }
        var groups = ValidateGroups(profile["proxy-groups"] as JsonArray, nodeNames);
        // The profile must contain a select group named "VPN" with at least one member; it anchors
        // the automatic policy.
        if (!groups.TryGetValue("VPN", out var vpnGroup)
            || ProfileCatalog.Text(vpnGroup, "type") != "select"
            || vpnGroup["proxies"] is not JsonArray { Count: > 0 } vpnMembers)
        {
            throw new ProfileException("automatic_policy_missing", "配置缺少官网提供的 VPN 航线选择策略");
        }
        // The automatic policy is the first VPN member that names a fallback group; url-test or
        // select members are skipped.
        var fallbackPolicy = vpnMembers.Select(Text).Select(name => groups.GetValueOrDefault(name))
            .FirstOrDefault(group => group is not null && ProfileCatalog.Text(group, "type") == "fallback");
        if (fallbackPolicy?["proxies"] is not JsonArray automaticCandidates)
        {
            throw new ProfileException("automatic_policy_missing", "配置缺少经过验证的自动备用航线清单");
        }
        // Every candidate of that fallback group must be a concrete node, not another group or
        // DIRECT.
        var automaticNames = automaticCandidates.Select(Text).ToList();
        if (automaticNames.Any(name => !nodeNames.Contains(name)))
        {
            throw new ProfileException("invalid_automatic_policy", "自动备用仅能引用配置中的具体节点");
        }
        var protocol = NormalizeProtocol(options.Protocol);
        if (!RoutePlanner.ValidRegion(options.Region))
        {
            throw new ProfileException("invalid_region", "地区选择无效");
        }
        // Nodes kept by the region and protocol filters. Example: region "auto" with protocol
        // "hy2" normalizes to hysteria2, so only non-automatic routes whose protocol also
        // normalizes to hysteria2 remain.
        var allowedNodes = catalog.Routes.Where(route => !route.IsAutomatic
            && (options.Region == "auto" || route.CountryCode == options.Region)
            && (protocol == "auto" || NormalizeProtocol(route.Protocol) == protocol))
            .Select(route => route.Name).ToHashSet(StringComparer.Ordinal);
        // Candidates outside the filter are dropped; in auto mode an empty result is rejected just
        // below.
        automaticNames = automaticNames.Where(allowedNodes.Contains).ToList();
        string selectedName;
        if (options.RouteId == "auto")
        {
            if (automaticNames.Count == 0)
            {
                throw new ProfileException("no_verified_automatic_route", "所选协议暂没有已验证的自动备用航线，请手动选择节点");
            }
            selectedName = AutomaticGroup;
        }
        else
        {
            // A manual route must be non-automatic and inside the filtered set; otherwise the
            // mismatch error is raised.
            var selected = catalog.Routes.FirstOrDefault(route =>
                !route.IsAutomatic && route.Id == options.RouteId);
            if (selected is null || !allowedNodes.Contains(selected.Name))
            {
                throw new ProfileException("route_protocol_mismatch", "所选节点与协议不匹配或已不可用");
            }
            selectedName = selected.Name;
        }
        // Groups are deep-cloned, so the caller's profile is never modified.
        var rewrittenGroups = new JsonArray();
        foreach (var source in groups.Values)
        {
            var group = (JsonObject)source.DeepClone();
            if (ProfileCatalog.Text(group, "name") == "VPN")
            {
                // The VPN group keeps its type and options but can now only choose the selection
                // group.
                group["proxies"] = Strings([SelectionGroup]);
            }
            // With a manual route, every group collapses to a single-member select of that node,
            // so no policy in the profile can switch to another node.
            if (options.RouteId != "auto")
            {
                group = new JsonObject
                {
                    ["name"] = ProfileCatalog.Text(source, "name"),
                    ["type"] = "select",
                    ["proxies"] = Strings([selectedName])
                };
            }
            rewrittenGroups.Add(group);
        }
        // The automatic group copies the fallback policy's options, such as url and interval, but
        // takes the reserved name and the filtered candidates.
        if (options.RouteId == "auto" && automaticNames.Count > 0)
        {
            var automaticGroup = (JsonObject)fallbackPolicy!.DeepClone();
            automaticGroup["name"] = AutomaticGroup;
            automaticGroup["proxies"] = Strings(automaticNames);
            rewrittenGroups.Add(automaticGroup);
        }
        // In manual mode the list is empty until the selected name is inserted. In auto mode the
        // automatic group comes first, and removing then reinserting at index 0 keeps it there
        // without a duplicate.
        var selectNames = new List<string>();
        if (options.RouteId == "auto")
        {
            if (automaticNames.Count > 0) { selectNames.Add(AutomaticGroup); }
            selectNames.AddRange(nodeNames.Where(allowedNodes.Contains));
        }
        selectNames.Remove(selectedName);
        selectNames.Insert(0, selectedName);
        rewrittenGroups.Add(new JsonObject
        {
            ["name"] = SelectionGroup,
            ["type"] = "select",
            ["proxies"] = Strings(selectNames)
        });
        // The core listens on loopback only, logs nothing, exposes no CORS origins and does not
        // persist selection. Tun is off unless Tun mode enables it below.
        var result = new JsonObject
        {
            ["mixed-port"] = mixedPort,
            ["allow-lan"] = false,
            ["bind-address"] = "127.0.0.1",
            ["mode"] = "rule",
            ["ipv6"] = profile["ipv6"]?.DeepClone() ?? JsonValue.Create(false),
            ["log-level"] = "silent",
            ["external-controller"] = "127.0.0.1:" + apiPort,
            ["secret"] = secret,
            ["external-controller-cors"] = new JsonObject
            {
                ["allow-origins"] = new JsonArray(),
                ["allow-private-network"] = false
            },
            ["profile"] = new JsonObject
            {
                ["store-selected"] = false,
                ["store-fake-ip"] = false
            },
            ["tun"] = new JsonObject { ["enable"] = false },
            ["dns"] = ValidateDns(profile["dns"] as JsonObject, nodeNames, groups.Keys),
            ["proxies"] = nodes.DeepClone(),
            ["proxy-groups"] = rewrittenGroups,
            ["rules"] = BuildRules(profile["rules"] as JsonArray, options.Routing, nodeNames, groups.Keys)
        };
        // Tun mode enables the adapter with strict routing and DNS hijacking, and forces DNS on
        // with a fake-IP range.
        if (options.Mode == ConnectionMode.Tun)
        {
            result["ipv6"] = true;
            result["tun"] = new JsonObject
            {
                ["enable"] = true,
                ["device"] = TunNetwork.DeviceName,
                ["stack"] = "gvisor",
                ["auto-route"] = true,
                ["auto-detect-interface"] = true,
                ["strict-route"] = true,
                ["mtu"] = 1500,
                ["dns-hijack"] = new JsonArray("any:53", "tcp://any:53"),
                ["inet6-address"] = new JsonArray("fdfe:dcba:9876::1/126")
            };
            var dns = result["dns"]!.AsObject();
            dns["enable"] = true;
            dns["fake-ip-range"] = "198.18.0.1/16";
            // A server without a '#' suffix gets "#VPN" appended, so Tun DNS queries for
            // nameserver and fallback travel through the VPN group; servers that already have a
            // suffix are kept as they are.
            foreach (var field in new[] { "nameserver", "fallback" })
            {
                if (dns[field] is not JsonArray servers) continue;
                dns[field] = Strings(servers.Select(Text).Select(server =>
                    server.Contains('#', StringComparison.Ordinal) ? server : server + "#VPN"));
            }
        }
        return result;
    }

    /// <summary>
    /// Checks at most 100 groups. Each must have only allowlisted keys and a unique name of 1 to
    /// 200 characters without control characters that is neither a node nor a reserved name. Its
    /// type must be select, fallback or url-test, it needs 1 to 500 non-empty members, and a url,
    /// if any, must be public HTTPS. The second pass needs all groups first, since members may name
    /// groups that appear later.
    /// </summary>
    private static Dictionary<string, JsonObject> ValidateGroups(JsonArray? rawGroups, HashSet<string> nodes)
    {
        var groups = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        if (rawGroups is null || rawGroups.Count > 100) throw new ProfileException("invalid_groups", "航线策略格式无效");
        var allowed = new HashSet<string>(["name", "type", "proxies", "url", "interval", "lazy",
            "timeout", "max-failed-times", "disable-udp", "hidden", "icon", "expected-status",
            "tolerance"], StringComparer.Ordinal);
        foreach (var raw in rawGroups)
        {
            if (raw is not JsonObject group || group.Any(field => !allowed.Contains(field.Key)))
            {
                throw new ProfileException("unsupported_group_options", "航线策略包含当前版本未支持的选项");
            }
            var name = ProfileCatalog.Text(group, "name");
            // TryAdd is last in the chain, so a group is registered only after its name passed the
            // other checks, and a duplicate makes it fail.
            if (name.Length is > 200 or 0 || name.Any(char.IsControl) || nodes.Contains(name)
                || name is SelectionGroup or AutomaticGroup or "DIRECT" or "REJECT" || !groups.TryAdd(name, group))
            {
                throw new ProfileException("invalid_group_name", "航线策略名称无效或重复");
            }
            var type = ProfileCatalog.Text(group, "type");
            if (type is not ("select" or "fallback" or "url-test"))
            {
                throw new ProfileException("unsupported_group_type", "当前版本不支持该航线策略类型");
            }
            if (group["proxies"] is not JsonArray members || members.Count is 0 or > 500
                || members.Any(member => Text(member).Length == 0))
            {
                throw new ProfileException("invalid_group_members", "航线策略没有有效成员");
            }
            if (group["url"] is not null && !IsPublicHttps(ProfileCatalog.Text(group, "url")))
            {
                throw new ProfileException("unsafe_health_url", "航线检测地址必须是公开 HTTPS 地址");
            }
        }
        foreach (var group in groups.Values)
        {
            foreach (var member in ((JsonArray)group["proxies"]!).Select(Text))
            {
                // Members may be nodes, groups, DIRECT or REJECT; anything else is an unknown
                // reference.
                if (!nodes.Contains(member) && !groups.ContainsKey(member) && member is not ("DIRECT" or "REJECT"))
                {
                    throw new ProfileException("unknown_group_member", "航线策略引用了不存在的节点");
                }
            }
            // An automatic policy that can reach DIRECT directly or through nested groups is
            // refused.
            if (ProfileCatalog.Text(group, "type") is "fallback" or "url-test"
                && ReachesDirect(ProfileCatalog.Text(group, "name"), groups, []))
            {
                throw new ProfileException("direct_fallback_rejected", "自动备用策略中不能包含直连出口");
            }
            RejectCycle(ProfileCatalog.Text(group, "name"), groups, []);
        }
        return groups;
    }

    /// <summary>
    /// Depth-first search with one seen set shared across siblings, so each group is expanded at
    /// most once. Names that are not groups, such as nodes or REJECT, stop the search with false.
    /// Example: fallback F with member G, where G is a select over [A, DIRECT], returns true.
    /// </summary>
    private static bool ReachesDirect(string name, Dictionary<string, JsonObject> groups, HashSet<string> seen)
    {
        if (name == "DIRECT") { return true; }
        if (!seen.Add(name) || !groups.TryGetValue(name, out var group)) { return false; }
        return ((JsonArray)group["proxies"]!).Select(Text).Any(member => ReachesDirect(member, groups, seen));
    }

    /// <summary>
    /// The path set holds only the current recursion chain and each name is removed on return. A
    /// group shared by two branches therefore passes, while A→B→A throws. Non-group names end the
    /// descent.
    /// </summary>
    private static void RejectCycle(string name, Dictionary<string, JsonObject> groups, HashSet<string> path)
    {
        if (!groups.TryGetValue(name, out var group)) { return; }
        if (!path.Add(name)) { throw new ProfileException("group_cycle", "航线策略存在循环引用"); }
        foreach (var child in ((JsonArray)group["proxies"]!).Select(Text)) { RejectCycle(child, groups, path); }
        path.Remove(name);
    }

    /// <summary>
    /// Walks every object and array under the node, at any depth, and refuses blocked keys in any
    /// letter case. A private-key is allowed only for wireguard nodes. Chained proxies are refused,
    /// and an AmneziaWG option block must declare version 3.
    /// </summary>
    private static void ValidateNode(JsonObject node)
    {
        var type = ProfileCatalog.Text(node, "type");
        var blocked = new HashSet<string>(["certificate", "client-cert", "client-key", "ca", "ca-str",
            "script", "command", "post-up", "post-down"], StringComparer.OrdinalIgnoreCase);
        Visit(node);
        if (node["dialer-proxy"] is not null) { throw new ProfileException("proxy_chain_not_supported", "当前版本暂不加载自定义链式代理"); }
        if (type == "wireguard" && node["amnezia-wg-option"] is JsonObject amnezia &&
            amnezia["version"]?.GetValue<int>() != 3)
        {
            throw new ProfileException("unsupported_amnezia_version", "当前基线仅支持 AmneziaWG v3");
        }
        return;
        void Visit(JsonNode? current)
        {
            switch (current)
            {
                case JsonObject obj:
                    foreach (var field in obj)
                    {
                        // && binds tighter than ||, so the check is "blocked key" or "private-key
                        // on a non-wireguard node".
                        if (blocked.Contains(field.Key) || field.Key.Equals("private-key", StringComparison.OrdinalIgnoreCase) && type != "wireguard")
                        {
                            throw new ProfileException("unsafe_node_options", "节点包含当前版本不允许的本地文件或命令选项");
                        }
                        Visit(field.Value);
                    }
                    break;
                case JsonArray array: foreach (var item in array) { Visit(item); } break;
            }
        }
    }

    /// <summary>
    /// A missing DNS section becomes a disabled one. Otherwise keys are allowlisted, fake-ip
    /// filters must be plain patterns, and each server list holds at most 32 entries. The result is
    /// a clone with listen removed and hosts lookups turned off.
    /// </summary>
    private static JsonObject ValidateDns(JsonObject? source, HashSet<string> nodes, IEnumerable<string> groupNames)
    {
        if (source is null) { return new JsonObject { ["enable"] = false }; }
        var allowed = new HashSet<string>(["enable", "ipv6", "enhanced-mode", "fake-ip-range",
            "fake-ip-range6", "fake-ip-filter", "fake-ip-filter-mode", "respect-rules", "nameserver",
            "default-nameserver", "proxy-server-nameserver", "fallback", "listen", "use-hosts",
            "use-system-hosts"], StringComparer.Ordinal);
        if (source.Any(field => !allowed.Contains(field.Key)))
        {
            throw new ProfileException("unsupported_dns_options", "DNS 配置包含当前版本尚未支持的策略");
        }
        if (source["fake-ip-filter-mode"] is not null
            && ProfileCatalog.Text(source, "fake-ip-filter-mode") is not ("blacklist" or "whitelist"))
        {
            throw new ProfileException("unsupported_dns_options", "当前版本不加载 DNS 规则集合");
        }
        // Patterns with commas, colons or control characters are refused, as is an empty pattern.
        if (source["fake-ip-filter"] is JsonArray filters && filters.Select(Text).Any(pattern =>
                pattern.Length == 0 || pattern.Contains(',') || pattern.Contains(':') || pattern.Any(char.IsControl)))
        {
            throw new ProfileException("unsupported_dns_options", "当前版本不加载 DNS 规则集合");
        }
        var targets = nodes.Concat(groupNames).ToHashSet(StringComparer.Ordinal);
        foreach (var field in new[] { "nameserver", "default-nameserver", "proxy-server-nameserver", "fallback" })
        {
            if (source[field] is null) { continue; }
            if (source[field] is not JsonArray servers || servers.Count > 32) { throw new ProfileException("invalid_dns", "DNS 服务器格式无效"); }
            foreach (var value in servers.Select(Text))
            {
                // A server may carry one '#' suffix. "#VPN" is allowed in every list, while
                // "#DIRECT" is allowed only in default-nameserver and proxy-server-nameserver. A
                // value with two '#' characters is refused.
                var fields = value.Split('#');
                var directBootstrap = field is "default-nameserver" or "proxy-server-nameserver" &&
                    fields.Length == 2 && fields[1] == "DIRECT";
                if (fields.Length > 2 || fields.Length == 2 && fields[1] != "VPN" && !directBootstrap)
                {
                    throw new ProfileException("unsafe_dns_detour", "业务 DNS 必须使用 VPN 航线；直连仅用于加密解析节点域名");
                }
                var endpoint = fields[0];
                // A DIRECT bootstrap must be an https or tls URI whose host, brackets trimmed,
                // parses as an IP literal, so resolving node names never needs another lookup.
                if (directBootstrap && (!Uri.TryCreate(endpoint, UriKind.Absolute, out var encrypted)
                    || encrypted.Scheme is not ("https" or "tls") || !IPAddress.TryParse(encrypted.Host.Trim('[', ']'), out _)))
                {
                    throw new ProfileException("unsafe_dns_bootstrap", "节点域名解析须使用以 IP 为地址的加密 DNS，避免循环解析");
                }
                // Accepted endpoints are a bare IP, the word "system", or a tcp, udp, tls or https
                // URI with a host and no user info.
                var literal = IPAddress.TryParse(endpoint, out _) || endpoint == "system";
                var valid = literal || Uri.TryCreate(endpoint, UriKind.Absolute, out var up)
                    && up.Scheme is "tcp" or "udp" or "tls" or "https"
                    && up.UserInfo.Length == 0 && up.Host.Length != 0;
                if (!valid || value.Any(char.IsControl))
                {
                    throw new ProfileException("invalid_dns", "DNS 服务器格式无效");
                }
                // Any suffix requires a node or group literally named "VPN", whatever the suffix
                // itself says.
                if (fields.Length == 2 && !targets.Contains("VPN"))
                {
                    throw new ProfileException("invalid_dns_group", "DNS 航线引用无效");
                }
            }
        }
        // The clone leaves the caller's profile untouched.
        var result = (JsonObject)source.DeepClone();
        result.Remove("listen");
        result["use-hosts"] = false;
        result["use-system-hosts"] = false;
        return result;
    }

    /// <summary>
    /// Rules always begin with a gstatic.com rule to the selection group and end with a MATCH to
    /// it. Profile MATCH rules are validated and then dropped. At most 5000 rules are accepted,
    /// only listed kinds with three parts or a fourth no-resolve on IP-CIDR kinds. In global
    /// routing, DIRECT and REJECT rules are dropped. Example: "DOMAIN,host,DIRECT" is kept in
    /// server mode and removed in global mode.
    /// </summary>
    private static JsonArray BuildRules(JsonArray? rules, string routing, HashSet<string> nodes, IEnumerable<string> groups)
    {
        var result = new JsonArray("DOMAIN,www.gstatic.com," + SelectionGroup);
        // DIRECT and REJECT are valid targets even though they are neither nodes nor groups.
        var targets = nodes.Concat(groups).Concat(["DIRECT", "REJECT"]).ToHashSet(StringComparer.Ordinal);
        if (rules is not null)
        {
            if (rules.Count > 5000) { throw new ProfileException("too_many_rules", "规则数量超过限制"); }
            foreach (var raw in rules.Select(Text))
            {
                // Parts are trimmed, so " DOMAIN , host , Media " is validated and rejoined
                // without spaces.
                var parts = raw.Split(',').Select(part => part.Trim()).ToArray();
                var kind = parts.FirstOrDefault() ?? "";
                if (kind == "MATCH")
                {
                    if (parts.Length != 2 || !targets.Contains(parts[1]))
                    {
                        throw new ProfileException("invalid_rule", "默认航线规则无效");
                    }
                    continue;
                }
                if (kind is not ("DOMAIN" or "DOMAIN-SUFFIX" or "DOMAIN-KEYWORD" or "IP-CIDR"
                    or "NETWORK" or "IP-CIDR6" or "DST-PORT")
                    || parts.Length is < 3 or > 4 || parts[1].Length == 0 || !targets.Contains(parts[2])
                    || parts.Length == 4 && (parts[3] != "no-resolve"
                        || kind is not ("IP-CIDR" or "IP-CIDR6")))
                {
                    throw new ProfileException("unsupported_rule", "配置包含尚未支持或需要远程下载的规则");
                }
                // Control characters are checked on the raw text, since trimming would have
                // removed them from the edges.
                if (raw.Any(char.IsControl)) { throw new ProfileException("invalid_rule", "航线规则格式无效"); }
                if (routing == "global" && parts[2] is "DIRECT" or "REJECT")
                {
                    continue;
                }
                // Every target other than DIRECT or REJECT is redirected to the client selection
                // group. Example: "DOMAIN-SUFFIX,example.com,Media" becomes
                // "DOMAIN-SUFFIX,example.com,TellaDex VPN"; parts are trimmed before rejoining.
                parts[2] = parts[2] is "DIRECT" or "REJECT" ? parts[2] : SelectionGroup;
                result.Add(string.Join(',', parts));
            }
        }
        result.Add("MATCH," + SelectionGroup);
        return result;
    }

    /// <summary>
    /// Runs the core in test mode with a 15-second deadline linked to the startup token. On any
    /// wait failure it kills the check process, then reports cancellation if the outer token fired
    /// and a timeout otherwise. A non-zero exit code means the core rejected the configuration.
    /// </summary>
    private async Task CheckConfigurationAsync(Session session, CancellationToken token)
    {
        using var check = StartCore(session, check: true);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        try { await check.WaitForExitAsync(deadline.Token).ConfigureAwait(false); }
        catch
        {
            try { if (!check.HasExited) { check.Kill(); } } catch { }
            if (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            throw new ProfileException("core_config_check_timeout", "内核配置检查未完成");
        }
        if (check.ExitCode != 0)
        {
            throw new ProfileException("core_config_invalid", "内核拒绝了当前配置，请检查航线参数");
        }
    }

    /// <summary>
    /// The job is created once per session, so the test run and the real core share it. Both use
    /// the workspace as working directory and -d path; -t selects test mode.
    /// </summary>
    private Process StartCore(Session session, bool check)
    {
        session.Job ??= new NativeCoreJob();
        var arguments = new List<string> { "-d", session.Workspace.DirectoryPath, "-f", session.Workspace.ConfigurationPath };
        if (check) { arguments.Add("-t"); }
        return session.Job.Start(_coreExecutable, arguments, session.Workspace.DirectoryPath);
    }

    /// <summary>
    /// Polls the version endpoint up to 40 times, 100 ms apart plus each request's own time. It
    /// stops at once when the core is missing or has exited. Connection errors, client timeouts and
    /// non-success statuses are retried. Only the caller's cancellation propagates, and after the
    /// last attempt the API counts as unavailable.
    /// </summary>
    internal static async Task WaitForApiAsync(HttpClient api, Process? core, CancellationToken token)
    {
        for (var attempt = 0; attempt < 40; attempt++)
        {
            token.ThrowIfCancellationRequested();
            // core?.HasExited != false is true both for a null process and for one that has
            // exited.
            if (core?.HasExited != false)
            {
                throw new ProfileException("core_start_failed", "连接内核未能启动");
            }
            try
            {
                using var response = await api.GetAsync("version", token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) { return; }
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!token.IsCancellationRequested) { }
            await Task.Delay(100, token).ConfigureAwait(false);
        }
        throw new ProfileException("core_api_unavailable", "连接内核控制接口未就绪");
    }

    /// <summary>
    /// Tun mode connects through the adapter with a socket callback and online revocation checks.
    /// Proxy mode sends the probe through the core's mixed port with CRL checking. In both cases
    /// redirects and cookies are off and the probe has 15 seconds.
    /// </summary>
    private static async Task VerifyEgressAsync(Session session, CancellationToken token)
    {
        using HttpMessageHandler handler = session.Mode == ConnectionMode.Tun
            ? new SocketsHttpHandler
            {
                UseProxy = false,
                AllowAutoRedirect = false,
                UseCookies = false,
                ConnectCallback = TunNetwork.ConnectAsync,
                SslOptions = new SslClientAuthenticationOptions { CertificateRevocationCheckMode = X509RevocationMode.Online }
            }
            : new HttpClientHandler
            {
                Proxy = new WebProxy("http://127.0.0.1:" + session.MixedPort),
                UseProxy = true,
                AllowAutoRedirect = false,
                UseCookies = false,
                CheckCertificateRevocationList = true
            };
        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        await EgressHealthProbe.VerifyAsync(client, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Only non-automatic routes end the walk. A failed API call throws, and a missing "now" field,
    /// a revisited name or more than 16 hops ends in active_route_unknown.
    /// </summary>
    private static async Task<RouteInfo> ResolveRouteAsync(Session session, CancellationToken token)
    {
        var name = SelectionGroup;
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Follows each group's "now" selection from the client selection group, at most 16 hops
        // and never revisiting a name. Example: TellaDex VPN → TellaDex 自动备用 → "A", where "A"
        // matches a concrete route and is returned.
        for (var depth = 0; depth < 16 && visited.Add(name); depth++)
        {
            var concrete = session.Routes.FirstOrDefault(candidate => !candidate.IsAutomatic && candidate.Name == name);
            if (concrete is not null) { return concrete; }
            using var response = await session.Api.GetAsync("proxies/" + Uri.EscapeDataString(name), token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // Parsing depth is capped at 16 so an oversized nested reply fails instead of being
            // fully parsed.
            using var document = await JsonDocument.ParseAsync(body, new JsonDocumentOptions { MaxDepth = 16 }, token).ConfigureAwait(false);
            if (!document.RootElement.TryGetProperty("now", out var selected) || selected.ValueKind != JsonValueKind.String)
            {
                break;
            }
            name = selected.GetString() ?? "";
        }
        throw new ProfileException("active_route_unknown", "无法确认实际航线，连接状态尚未通过验证");
    }

    /// <summary>
    /// Publishes a monitor result only while this session is still current, not cancelled and its
    /// core still running, so late reports from an old session are dropped. With no route,
    /// keepActive preserves the existing route fields.
    /// </summary>
    private async Task PublishMonitorAsync(Session session, ConnectionState state, string message, string? code, RouteInfo? route)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (ReferenceEquals(_session, session) && !session.Cancellation.IsCancellationRequested && session.Core?.HasExited == false)
            {
                Update(state, message, code, route, keepActive: route is null);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Waits for the core to exit or the session to be cancelled. An exit after cancellation is a
    /// planned shutdown and is ignored. An unplanned exit marks CoreStopped and cancels the
    /// session, which stops startup steps and background loops, then cleans up under the gate.
    /// Errors from a disposed or unstarted process are swallowed.
    /// </summary>
    private async Task WatchCoreAsync(Session session)
    {
        try
        {
            if (session.Core is null) { return; }
            await session.Core.WaitForExitAsync(session.Cancellation.Token).ConfigureAwait(false);
            if (session.Cancellation.IsCancellationRequested) { return; }
            session.CoreStopped = true;
            session.Cancellation.Cancel();
            await HandleCoreExitAsync(session).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Returns without action once the session is no longer current; otherwise it cleans up and
    /// reports the exit, giving precedence to a failed cleanup.
    /// </summary>
    private async Task HandleCoreExitAsync(Session session)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!ReferenceEquals(_session, session))
            {
                return;
            }
            var restored = await CleanupAsync(session).ConfigureAwait(false);
            if (session.CleanupFailed)
            {
                Fail("resource_cleanup_failed", "连接内核已停止，但代理资源恢复尚未完成，请检查诊断页面");
                return;
            }
            Fail("core_exited", restored ? "连接内核已停止，已释放客户端连接资源" : "连接内核已停止；其他应用更改的代理设置已保留");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Replaces the snapshot as a whole. A given route fills the route fields; otherwise keepActive
    /// copies them from the previous snapshot, and without it they are cleared. Research state
    /// events are sent only for Disconnected, Connected, Reconnecting, Failed and Blocked, and only
    /// when the state differs from the last one reported.
    /// </summary>
    private void Update(
        ConnectionState state,
        string message,
        string? code = null,
        RouteInfo? active = null,
        bool keepActive = false)
    {
        var current = Snapshot;
        // When a live connection switches from route X to route Y, an idle event closes the old
        // attempt and a new attempt id starts, so the next state is reported under Y.
        if (active is not null && current.ActiveRouteName is not null && active.Name != current.ActiveRouteName && _researchAttempt is not null)
        {
            var changed = ResearchFields();
            changed["state"] = "idle";
            changed["error_category"] = "none";
            Observe("native_connection_state", changed);
            _researchAttempt = Guid.NewGuid().ToString("N");
            _lastResearchState = null;
        }
        Volatile.Write(ref _snapshot, new EngineSnapshot
        {
            State = state,
            Message = message,
            ErrorCode = code,
            ActiveRouteName = active?.Name ?? (keepActive ? current.ActiveRouteName : null),
            ActiveProtocol = active?.Protocol ?? (keepActive ? current.ActiveProtocol : null),
            ActiveServerId = active?.ServerId ?? (keepActive ? current.ActiveServerId : null),
            ActiveRouteId = active?.RouteId ?? (keepActive ? current.ActiveRouteId : null),
            CountryCode = active?.CountryCode ?? (keepActive ? current.CountryCode : null),
            ProtectionMessage = Volatile.Read(ref _session)?.Mode == ConnectionMode.Tun ? TunProtection : ProxyProtection
        });
        if (_researchAttempt is not null && _lastResearchState != state
            && state is ConnectionState.Disconnected or ConnectionState.Connected or ConnectionState.Reconnecting or ConnectionState.Failed or ConnectionState.Blocked)
        {
            _lastResearchState = state;
            var fields = ResearchFields();
            fields["state"] = state.ToString().ToLowerInvariant();
            fields["error_category"] = NativeObservation.ErrorCategory(code);
            // When a terminal state clears the route, the previous route is attached as "actual"
            // so the event still names what was lost.
            if (active is null && !keepActive && state is ConnectionState.Disconnected or ConnectionState.Failed or ConnectionState.Blocked)
                NativeObservation.AddRoute(fields, "actual", new RouteInfo { ServerId = current.ActiveServerId, RouteId = current.ActiveRouteId });
            Observe("native_connection_state", fields);
        }
    }
    /// <summary>
    /// Failed always clears the route fields, since neither a route nor keepActive is passed.
    /// </summary>
    private void Fail(string code, string message) => Update(ConnectionState.Failed, message, code);

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Returns the string content of a JSON string value; null, numbers, objects and arrays all
    /// become "".
    /// </summary>
    private static string Text(JsonNode? value) => value is JsonValue raw && raw.TryGetValue(out string? text)
        ? text ?? "" : "";
    /// <summary>
    /// An empty object or array counts as no items; any other non-null value, even an empty string,
    /// counts as present.
    /// </summary>
    private static bool HasItems(JsonNode? value) => value switch
    {
        JsonObject obj => obj.Count > 0,
        JsonArray array => array.Count > 0,
        _ => value is not null
    };

    /// <summary>
    /// Wraps each string as a JsonValue so the array can be placed in the configuration.
    /// </summary>
    private static JsonArray Strings(IEnumerable<string> values) =>
        new(values.Select(value => (JsonNode)JsonValue.Create(value)!).ToArray());

    /// <summary>
    /// Maps trimmed, lowercased aliases to one protocol key and throws on anything else. Example: "
    /// HY2 " becomes hysteria2, and vless counts as reality.
    /// </summary>
    private static string NormalizeProtocol(string protocol) => protocol.Trim().ToLowerInvariant() switch
    {
        "auto" or "自动" => "auto",
        "trojan" => "trojan",
        "hysteria2" or "hy2" => "hysteria2",
        "reality" or "vless" => "reality",
        "amneziawg" or "awg" or "amneziawg v3" => "amneziawg",
        _ => throw new ProfileException("unsupported_protocol", "协议选择无效")
    };

    /// <summary>
    /// Accepts only absolute https URLs without user info whose host is a dotted name, not an IP
    /// literal, not loopback and not under .local.
    /// </summary>
    private static bool IsPublicHttps(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
            uri.UserInfo.Length == 0 && !uri.IsLoopback && !IPAddress.TryParse(uri.Host, out _) &&
            uri.Host.Contains('.') &&
            !uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Binds loopback port 0, reads the port the OS assigned, then stops the listener so the core
    /// can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Waits synchronously for disconnect before setting the flag; a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) { return; }
        DisconnectAsync().GetAwaiter().GetResult();
        _disposed = true;
    }

    /// <summary>
    /// Without any meter yet, callers get a default statistics object.
    /// </summary>
    public ConnectionStatistics Statistics => Volatile.Read(ref _meter)?.Snapshot ?? new ConnectionStatistics();

    /// <summary>
    /// The outer loop reopens the traffic stream one second after each failure. The inner loop
    /// reads one line at a time with a 4-second deadline and feeds it to the meter. Every 60
    /// seconds it reports either the measured rates or a gap event. A per-line timeout is not a
    /// session cancellation, so it reaches the general catch and marks the meter unavailable before
    /// reconnecting.
    /// </summary>
    private async Task StreamTrafficAsync(Session session)
    {
        var nextResearch = DateTimeOffset.UtcNow.AddSeconds(60);
        try
        {
            while (!session.Cancellation.IsCancellationRequested)
            {
                try
                {
                    using var response = await session.Api
                        .GetAsync("traffic", HttpCompletionOption.ResponseHeadersRead, session.Cancellation.Token)
                        .ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    await using var stream = await response.Content
                        .ReadAsStreamAsync(session.Cancellation.Token)
                        .ConfigureAwait(false);
                    while (!session.Cancellation.IsCancellationRequested)
                    {
                        using var sample = CancellationTokenSource
                            .CreateLinkedTokenSource(session.Cancellation.Token);
                        sample.CancelAfter(TimeSpan.FromSeconds(4));
                        var payload = await ReadTrafficLineAsync(stream, sample.Token).ConfigureAwait(false);
                        var metered = session.Meter!.Accept(payload);
                        if (DateTimeOffset.UtcNow >= nextResearch)
                        {
                            nextResearch = DateTimeOffset.UtcNow.AddSeconds(60);
                            if (ResearchEnabled?.Invoke() == true)
                            {
                                var fields = ResearchFields(false);
                                fields["protocol"] = "unknown";
                                if (metered)
                                {
                                    var stats = session.Meter.Snapshot;
                                    fields["window_ms"] = "1000";
                                    fields["upload_bytes_per_second"] = NativeObservation.Number(stats.UploadBytesPerSecond!.Value);
                                    fields["download_bytes_per_second"] = NativeObservation.Number(stats.DownloadBytesPerSecond!.Value);
                                    Observe("native_traffic_window", fields);
                                }
                                else
                                {
                                    fields["metric_group"] = "traffic_rate";
                                    fields["reason"] = "source_unavailable";
                                    Observe("native_metrics_gap", fields);
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (session.Cancellation.IsCancellationRequested)
                {
                    return;
                }
                catch
                {
                    session.Meter!.Unavailable();
                }
                await Task.Delay(TimeSpan.FromSeconds(1), session.Cancellation.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Reads a single traffic line within 1.5 seconds and returns whether the meter accepted it;
    /// any failure returns false.
    /// </summary>
    private static async Task<bool> ReadFinalTrafficAsync(Session session)
    {
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
            using var response = await session.Api
                .GetAsync("traffic", HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content
                .ReadAsStreamAsync(deadline.Token)
                .ConfigureAwait(false);
            var meter = session.Meter;
            var payload = await ReadTrafficLineAsync(stream, deadline.Token).ConfigureAwait(false);
            return meter!.Accept(payload);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads one byte at a time so nothing after the newline is consumed. The returned bytes
    /// exclude the '\n'. Example: "abc\n" yields three bytes. End of stream before a newline, or
    /// 1024 bytes without one, throws IOException.
    /// </summary>
    private static async Task<byte[]> ReadTrafficLineAsync(Stream stream, CancellationToken ct)
    {
        const int maximumLine = 1024;
        var buffer = new byte[maximumLine];
        var used = 0;
        while (used < buffer.Length)
        {
            if (await stream.ReadAsync(buffer.AsMemory(used, 1), ct).ConfigureAwait(false) == 0)
            {
                throw new IOException("Traffic stream ended.");
            }
            if (buffer[used] == '\n') { return buffer[..used]; }
            used++;
        }
        throw new IOException("Traffic sample exceeds the aggregate counter limit.");
    }

    /// <summary>
    /// Status shows address and port only while the current share is alive; otherwise it is empty
    /// with any pending cleanup message.
    /// </summary>
    public LanShareStatus Sharing
    {
        get
        {
            var item = Volatile.Read(ref _sharing);
            return item is { Alive: true }
                ? new LanShareStatus(true, item.Adapter.Address, item.Port, null)
                : new LanShareStatus(false, "", 0, _lanCleanupMessage);
        }
    }

    /// <summary>
    /// Requires a running core in the Connected state and allows one share at a time. The adapter
    /// must match both id and address in the current list. Startup stops on the caller's token or
    /// the session's cancellation, and a watcher is attached. The generated password is returned.
    /// ProfileException passes through unchanged, and any other error becomes lan_start_failed.
    /// </summary>
    public async Task<string> StartSharingAsync(string id, string address, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var session = _session;
            if (session?.Core is not { HasExited: false } || Snapshot.State != ConnectionState.Connected)
            {
                throw new ProfileException("lan_requires_connection", "请先连接并验证一条航线。");
            }
            if (_sharing is not null)
            {
                throw new ProfileException("lan_already_active", "共享已开启。");
            }
            var adapter = LanAdapters.List().SingleOrDefault(a => a.Id == id && a.Address == address)
                ?? throw new ProfileException("lan_network_changed", "请选择当前专用网络中的物理网卡。");
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, session!.Cancellation.Token);
            _sharing = await LanSharing.StartAsync(adapter, _directory, _coreExecutable, session.SharePort,
                session.ShareKey, linked.Token);
            _ = WatchShareAsync(_sharing, session);
            return _sharing.Password;
        }
        catch (ProfileException) { throw; }
        catch (Exception)
        {
            throw new ProfileException("lan_start_failed", "无法开启共享，请检查管理员授权、专用网络和端口。");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Polls every 400 ms and stops sharing once the share dies, the core exits or the state leaves
    /// Connected. It ends quietly when the share is replaced or cleared, and any check error also
    /// stops the share.
    /// </summary>
    private async Task WatchShareAsync(LanSharing item, Session session)
    {
        while (ReferenceEquals(Volatile.Read(ref _sharing), item))
        {
            await Task.Delay(400);
            await _gate.WaitAsync();
            try
            {
                if (!ReferenceEquals(_sharing, item)) { break; }
                if (!item.Alive || session.Core?.HasExited != false || Snapshot.State != ConnectionState.Connected)
                {
                    StopSharing();
                    break;
                }
            }
            catch { StopSharing(); break; }
            finally { _gate.Release(); }
        }
    }

    /// <summary>
    /// Interlocked.Exchange lets only one caller take and dispose the share. IO and access errors
    /// during disposal become a status message, while other exceptions propagate.
    /// </summary>
    private void StopSharing()
    {
        var item = Interlocked.Exchange(ref _sharing, null);
        if (item is null) { return; }
        try { item.Dispose(); }
        catch (IOException) { _lanCleanupMessage = "共享已停止，临时资源将在下次启动时重试清理。"; }
        catch (UnauthorizedAccessException) { _lanCleanupMessage = "共享已停止，临时资源清理需要重新授权。"; }
    }

    /// <summary>
    /// Removes LAN workspaces left by an earlier run; on IO or access errors it keeps a message for
    /// the sharing status.
    /// </summary>
    private void RecoverLanFiles()
    {
        try { RuntimeWorkspace.RecoverLanWorkspaces(_directory); _lanCleanupMessage = null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _lanCleanupMessage = "上次局域网会话的临时文件尚待清理。";
        }
    }

    /// <summary>
    /// Stops sharing under the gate so it cannot race with the watcher or with StartSharingAsync.
    /// </summary>
    public async Task StopSharingAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try { StopSharing(); }
        finally { _gate.Release(); }
    }
}
