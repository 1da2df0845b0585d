/*
 * Keeps the local host service's state and answers UI requests through HandleAsync, which takes
 * one semaphore per request, dispatches on the operation string, and replies with a full snapshot.
 * Login or session restore leads to device provisioning, which saves an account profile in the
 * secure store and loads it into the route catalog; an import does the same for a local profile.
 * Connection attempts and latency tests run as background tasks that report progress through
 * fields Snapshot reads without locking. Options and profiles are serialized to byte arrays,
 * saved, and the arrays are then zeroed. InitializeAsync restores saved options and an imported
 * profile from the store.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TellaDex.Contracts;
using TellaDex.Platform;

namespace TellaDex.Host;

/// <summary>
/// Dispose stops the latency test, cancels any connection attempt, drops the mesh network, and
/// disposes the engine, the account client and the command semaphore, in that order.
/// </summary>
public sealed class HostState : IDisposable
{
    private readonly SecureStore _store;
    private readonly AccountApi _accounts;
    /// <summary>
    /// Called before every connection plan with the mode, a callback that writes _planningMessage,
    /// and the token; without an argument it is NetworkConflictResolver.ResolveAsync.
    /// </summary>
    private readonly Func<ConnectionMode, Action<string>, CancellationToken, Task> _resolveConflicts;
    private readonly AccountDeviceProvisioner _deviceProvisioner;
    /// <summary>
    /// _deviceSetupState is "none", "preparing", "error" or whatever State the provisioner returns;
    /// _presenceState is "unknown", "ready" or "warning". Snapshot reads all four strings as they
    /// are.
    /// </summary>
    private string _deviceSetupState = "none";
    private string _deviceSetupMessage = "";
    private string _presenceState = "unknown";
    private string _presenceMessage = "";
    private readonly ProfileCatalog _catalog = new();
    /// <summary>
    /// Holds one permit, and HandleAsync keeps it for a whole request, so request handlers never
    /// overlap; the background connection and latency tasks run outside it.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    private AccountInfo? _account;
    private ConnectionOptions _options = new();
    private IReadOnlyList<DiagnosticResult> _diagnostics = [];
    private IReadOnlyList<DeviceInfo> _devices = [];
    private readonly ConnectionEngine _engine;
    private readonly RouteSwitcher _switcher = new();
    /// <summary>
    /// A separate tester handed to RoutePlanner during connects; latency tests the UI starts go
    /// through _engine.TestLatenciesAsync instead.
    /// </summary>
    private readonly RouteLatencyTester _planningTester;
    /// <summary>
    /// Written by the background connect task. _planningError keeps the code of the last failed
    /// plan until the next attempt starts or StopNetworkAsync clears it.
    /// </summary>
    private string? _planningMessage;
    private string? _planningError;
    /// <summary>
    /// Replaced on each StartConnection; the following attempt disposes the old source only after
    /// the old task has finished.
    /// </summary>
    private CancellationTokenSource? _connectionCancellation;
    private Task? _connectionTask;
    /// <summary>
    /// _latencySync serializes the read-modify-write in PublishLatency. The array is replaced whole
    /// and published with Volatile.Write, so readers take a consistent copy without locking.
    /// </summary>
    private readonly object _latencySync = new();
    private RouteLatency[] _routeLatencies = [];
    private CancellationTokenSource? _latencyCancellation;
    private Task? _latencyTask;
    private string _latencyMessage = "通过节点请求 HTTPS，显示连接延迟";
    private string _message = "登录或导入设备配置后，选择航线连接";
    /// <summary>
    /// _cachedProfile is the stored envelope with source, accountUserId, deviceId and profile.
    /// _profileFromAccount is true only while the catalog holds an account-provisioned profile, and
    /// the owner and device ids record which user and device it was issued to.
    /// </summary>
    private JsonObject? _cachedProfile;
    private bool _profileFromAccount;
    private string? _profileOwnerId;
    private string? _profileDeviceId;
    private bool _shuttingDown;
    private TunComponentInfo _tunComponent = new();
    private AccountUsage _usage = new();
    private readonly string _meshDirectory;
    /// <summary>
    /// _meshWanted turns true after a lease refresh succeeds and false whenever the mesh is
    /// stopped; MeshSnapshot uses it to tell an ended connection from one that was never wanted.
    /// </summary>
    private MeshNetwork? _mesh;
    private bool _meshWanted;
    private MeshStatus _meshStatus = new("", "", "", "", false, "未加入", null);

    /// <summary>
    /// The environment provider reads _options each time it is called, so it reports the current
    /// mode and routing. Example: Mode Proxy with Routing "server" yields ("system", "rule"); Tun
    /// with "global" yields ("tun", "global").
    /// </summary>
    public HostState(string dataDirectory, AccountApi? accountApi = null, Func<ConnectionMode, Action<string>, CancellationToken, Task>? resolveConflicts = null)
    {
        _resolveConflicts = resolveConflicts ?? NetworkConflictResolver.ResolveAsync;
        _meshDirectory = dataDirectory;
        _store = new SecureStore(dataDirectory);
        _accounts = accountApi ?? new AccountApi(new Uri("https://telladex.example"), _store);
        _accounts.EnvironmentOptionsProvider = () => (
            _options.Mode == ConnectionMode.Tun ? "tun" : "system",
            _options.Routing == "global" ? "global" : "rule");
        _deviceProvisioner = new AccountDeviceProvisioner(_accounts);
        _engine = new ConnectionEngine(dataDirectory, Path.Combine(AppContext.BaseDirectory, "vendor", "mihomo", "mihomo.exe"));
        _planningTester = new RouteLatencyTester(dataDirectory, Path.Combine(AppContext.BaseDirectory, "vendor", "mihomo", "mihomo.exe"));
        // Research observations are collected only while the catalog holds an account profile and
        // the research lease is enabled; each observation goes to the account research queue.
        _engine.ResearchEnabled = () => _profileFromAccount && _accounts.Research.Enabled;
        _engine.ResearchObservation = _accounts.Research.Enqueue;
    }

    public ClientSnapshot Snapshot
    {
        get
        {
            // Snapshot is read both inside HandleAsync and by Ok/Error after each operation, so
            // every reply carries the state as it is after that operation.
            var engine = _engine.Snapshot;
            // A connection task that is still running while the engine reports Disconnected or
            // Failed is still planning. It is shown as Connecting with the planning message rather
            // than as the engine's state.
            var planning = _connectionTask is { IsCompleted: false } && engine.State is ConnectionState.Disconnected or ConnectionState.Failed;
            return new ClientSnapshot
            {
                State = planning ? ConnectionState.Connecting : _planningError is not null ? ConnectionState.Failed : engine.State,
                ResourcesActive = NetworkActive,
                Message = planning ? (_planningMessage ?? "正在准备启航…") : _planningError is not null ? _message : engine.State == ConnectionState.Disconnected ? _message : engine.Message,
                ErrorCode = planning ? null : _planningError ?? engine.ErrorCode,
                Account = _account,
                Options = _options,
                Routes = _catalog.Routes,
                RouteLatencies = Volatile.Read(in _routeLatencies),
                LatencyTesting = _latencyTask is { IsCompleted: false },
                LatencyMessage = _latencyMessage,
                Devices = _devices,
                DeviceSetupState = _deviceSetupState,
                DeviceSetupMessage = _deviceSetupMessage,
                PresenceState = _presenceState,
                PresenceMessage = _presenceMessage,
                CountryCode = engine.CountryCode,
                SceneCountryCode = engine.CountryCode,
                ActiveServerId = engine.ActiveServerId,
                ActiveRouteId = engine.ActiveRouteId,
                ActiveRouteName = engine.ActiveRouteName,
                Diagnostics = _diagnostics,
                Core = new CoreInfo
                {
                    Available = File.Exists(Path.Combine(AppContext.BaseDirectory, "vendor", "mihomo", "mihomo.exe")),
                    Version = "1.19.32 · 兼容性逐项验证"
                },
                TunComponent = _tunComponent,
                Statistics = _engine.Statistics,
                Usage = _usage,
                NativeResearchEnabled = _accounts.Research.Enabled,
                NativeResearchPending = _accounts.Research.Pending,
                ProtectionMessage = engine.ProtectionMessage,
                Sharing = _engine.Sharing,
                Mesh = MeshSnapshot,
                HostElevated = WindowsPrivileges.IsAdministrator,
                HostProcessId = Environment.ProcessId
            };
        }
    }

    /// <summary>
    /// TUN inspection runs outside the try blocks, so a failure there reaches the caller; store and
    /// engine failures below only set _message.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        _tunComponent = await TunComponent.InspectAsync(ct: ct);
        try
        {
            // The options bytes are zeroed in the finally once deserialization is done, whether or
            // not they were accepted.
            var optionBytes = await _store.LoadAsync("options", ct);
            if (optionBytes is not null)
                try
                {
                    var options = JsonSerializer.Deserialize<ConnectionOptions>(optionBytes, ContractJson.Options);
                    // These are the checks SaveOptionsAsync makes, except that the mode only has
                    // to be a defined enum value. If any fails, the defaults stay and nothing is
                    // reported.
                    if (options is not null && !options.AlwaysProtect && Enum.IsDefined(options.Mode) && RoutePlanner.ValidRegion(options.Region) &&
                        options.Protocol is "auto" or "trojan" or "hysteria2" or "reality" or "amneziawg" && options.Routing is "global" or "server")
                        _options = options;
                }
                finally { Array.Clear(optionBytes, 0, optionBytes.Length); }
        }
        catch (Exception)
        {
            _message = "本地状态无法安全恢复，请查看诊断页";
        }

        try
        {
            // The engine recovers before the profile is read; if recovery throws, the profile load
            // is skipped and only the message is set.
            await _engine.RecoverAsync(ct);
            var bytes = await _store.LoadAsync("profile", ct);
            if (bytes is not null)
                try
                {
                _cachedProfile = ProfileCatalog.Parse(bytes);
                // Only imported profiles are loaded into the catalog here. An account profile
                // stays in _cachedProfile until RestoreAccountProfile has checked its owner and
                // device after login or restore.
                if (ProfileCatalog.Text(_cachedProfile, "source") == "import" &&
                    _cachedProfile["profile"] is JsonObject profile)
                {
                    _catalog.Load(profile);
                    _message = "已恢复本机导入的设备配置，尚未连接";
                }
                return;
                }
                finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        catch (Exception)
        {
            _message = "本地状态无法安全恢复，请查看诊断页";
        }
    }

    public async Task<ApiResponse> HandleAsync(ApiRequest request, CancellationToken ct)
    {
        // If ct is cancelled while waiting, the exception leaves HandleAsync before the try, so no
        // cancelled reply is built and no permit is released because none was taken.
        await _commands.WaitAsync(ct);
        try
        {
            // After a successful shutdown every later request is refused.
            if (_shuttingDown) return Error(request, "host_shutting_down", "本机服务正在退出。");
            switch (request.Operation)
            {
                case "snapshot": return Ok(request);
                case "devices.refresh":
                    if (_account is null) return Error(request, "not_authenticated", "请先登录 TellaDex 账号。");
                    // The periodic account check: presence heartbeat, device list, and the account
                    // profile dropped once its device is no longer active.
                    await UpdatePresenceAsync(ct);
                    // Devices are refreshed before ValidateAccountProfileAsync because that check
                    // looks for the profile's device among _devices with status "active".
                    await RefreshDevicesAsync(ct);
                    await ValidateAccountProfileAsync(ct);
                    return Ok(request);
                case "devices.download":
                    if (_account is null) return Error(request, "not_authenticated", "请先登录 TellaDex 账号。");
                    // forceDownload true asks the provisioner to download the profile again;
                    // subscriptions.refresh passes false.
                    await PrepareAccountDeviceAsync(true, ct);
                    return Ok(request);
                case "account.forget":
                    await ForgetAccountAsync(ct);
                    return Ok(request);
                case "subscriptions.refresh":
                    if (_account is null) return Error(request, "not_authenticated", "请先登录 TellaDex 账号。");
                    await PrepareAccountDeviceAsync(false, ct);
                    return Ok(request);
                // mesh.refresh is matched before the generic mesh. prefix and renews the lease
                // without the account check HandleMeshAsync makes.
                case "mesh.refresh": await RefreshMeshLeaseAsync(ct); return Ok(request);
                case var op when op.StartsWith("mesh.", StringComparison.Ordinal):
                    return await HandleMeshAsync(request, ct);
                case "connect":
                {
                    if (_account is null) return Error(request, "not_authenticated", "请先登录有连接权限的 TellaDex 账号。");
                    // The message depends on EntitlementState: "expired" gets the renewal text,
                    // any other blocked state gets the disabled text.
                    if (!_account.CanConnect) return Error(request, "connection_blocked", _account.EntitlementState == "expired" ? "账号已到期，请续费后连接。" : "账号已停用，不能建立连接。");
                    // With an account profile, and research enabled or TUN mode, the device is
                    // prepared again first. If that fails while a downloaded profile is still
                    // loaded, the connect goes ahead with it; otherwise the exception reaches the
                    // handlers below. Preparing can also drop the profile, hence the second check.
                    if (_profileFromAccount && (_accounts.Research.Enabled || _options.Mode == ConnectionMode.Tun))
                    {
                        try { await PrepareAccountDeviceAsync(false, ct); }
                        catch { if (_profileFromAccount && _catalog.HasProfile) _message = "本机航线服务连接暂不可用，将使用已下载的航线配置。"; else throw; }
                        if (!_profileFromAccount || !_catalog.HasProfile) return Error(request, "connection_blocked", "本机设备授权不可用，请检查订阅后重试。");
                    }
                    // Returns at once; the reply's snapshot already shows Connecting because the
                    // new task is still running.
                    StartConnection(false);
                    return Ok(request);
                }
                case "connection.switch":
                {
                    if (_account is null) return Error(request, "not_authenticated", "请先登录有连接权限的 TellaDex 账号。");
                    if (!_account.CanConnect) return Error(request, "connection_blocked", _account.EntitlementState == "expired" ? "账号已到期，请续费后连接。" : "账号已停用，不能建立连接。");
                    // The payload (routeId, region, routing, mode) is laid over the current options,
                    // checked and saved like "connection.options" before the switch.
                    var merged = JsonSerializer.SerializeToNode(_options, ContractJson.Options)!.AsObject();
                    if (request.Payload.ValueKind == JsonValueKind.Object)
                        foreach (var item in request.Payload.EnumerateObject()) merged[item.Name] = JsonNode.Parse(item.Value.GetRawText());
                    // SaveOptionsAsync returns an error reply for invalid options, which is
                    // returned as is; null means the merged options were saved and are now
                    // current.
                    if (await SaveOptionsAsync(request, merged.Deserialize<ConnectionOptions>(ContractJson.Options)!, ct) is { } invalid) return invalid;
                    if (_profileFromAccount && (_accounts.Research.Enabled || _options.Mode == ConnectionMode.Tun))
                    {
                        try { await PrepareAccountDeviceAsync(false, ct); }
                        catch { if (_profileFromAccount && _catalog.HasProfile) _message = "本机航线服务连接暂不可用，将使用已下载的航线配置。"; else throw; }
                        if (!_profileFromAccount || !_catalog.HasProfile) return Error(request, "connection_blocked", "本机设备授权不可用，请检查订阅后重试。");
                    }
                    // true sends the attempt through RouteSwitcher, which is given the engine
                    // disconnect as well as the planning step.
                    StartConnection(true);
                    return Ok(request);
                }
                case "disconnect":
                    // StopNetworkAsync can throw network_cleanup_failed; the ProfileException
                    // handler then answers with that code and _message is left unchanged.
                    await StopNetworkAsync(ct);
                    _message = "网络已断开";
                    return Ok(request);
                case "speed-test":
                    await _engine.SpeedTestAsync(ct);
                    return Ok(request);
                case "connection.options":
                    // A JSON null payload deserializes to null and is replaced by default options,
                    // which are then validated like any other.
                    return await SaveOptionsAsync(request, request.Payload.Deserialize<ConnectionOptions>(ContractJson.Options) ?? new ConnectionOptions(), ct) ?? Ok(request);
                case "routes.select":
                {
                    // A missing routeId is an invalid request.
                    var options = _catalog.ResolveSelection(_options, Field(request.Payload, "routeId"));
                    // When the resolved options equal the current ones nothing is written to the
                    // store.
                    if (options == _options) return Ok(request);
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(options, ContractJson.Options);
                    // _options changes only after the store write succeeds, so a failed save
                    // leaves the previous selection current.
                    try { await _store.SaveAsync("options", bytes, ct); _options = options; }
                    finally { Array.Clear(bytes, 0, bytes.Length); }
                    return Ok(request);
                }
                case "import":
                {
                    if (!request.Payload.TryGetProperty("profile", out var source)) return Error(request, "profile_missing", "请选择 TellaDex 配置文件或直接粘贴内容。");
                    // Latency results are cleared before loading because the route set may change.
                    await StopLatencyTestAsync(true);
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(source, ContractJson.Options);
                    byte[]? persisted = null;
                    var previousRoutes = _catalog.Routes;
                    try
                    {
                        // The catalog parses the profile before anything is saved, so a profile it
                        // rejects leaves the stored profile untouched.
                        _catalog.Load(bytes);
                        // The stored form comes from Persist, and _cachedProfile is parsed back
                        // from those same bytes so the cache matches the store.
                        persisted = ProfileCatalog.Persist(source);
                        await _store.SaveAsync("profile", persisted, ct);
                        _cachedProfile = JsonSerializer.Deserialize<JsonObject>(persisted)!;
                        // The previous route list lets ResolveSelection map the current route
                        // selection onto the new catalog.
                        var options = _catalog.ResolveSelection(_options, previousRoutes);
                        if (options != _options)
                        {
                            var optionBytes = JsonSerializer.SerializeToUtf8Bytes(options, ContractJson.Options);
                            try { await _store.SaveAsync("options", optionBytes, ct); _options = options; }
                            finally { Array.Clear(optionBytes, 0, optionBytes.Length); }
                        }
                    }
                    finally
                    {
                        if (persisted is not null) Array.Clear(persisted, 0, persisted.Length);
                        Array.Clear(bytes, 0, bytes.Length);
                    }
                    // Marking the profile as imported excludes it from the account checks in
                    // ValidateAccountProfileAsync and from removal on logout.
                    _profileFromAccount = false;
                    _message = "设备配置内容已通过校验，连接时自动选择可用航线组";
                    return Ok(request);
                }
                case "account.login":
                {
                    // Queued research data is flushed before switching accounts; if entries are
                    // pending and the flush fails, login is refused and nothing changes.
                    if (_accounts.Research.Pending > 0 && !await _accounts.Research.FlushAsync(ct)) return Error(request, "research_flush_pending", "本机网络优化数据正在回传，请稍后再试。");
                    ResetMesh();
                    // Field throws ArgumentException when email or password is missing or not a
                    // string, which HandleAsync answers as request_invalid.
                    _account = await _accounts.LoginAsync(Field(request.Payload, "email"), Field(request.Payload, "password"), ct);
                    _usage = new AccountUsage();
                    // Order matters: RestoreAccountProfile needs the fresh device list, and
                    // PrepareAccountDeviceAsync passes the restored profile's device id only once
                    // the profile is restored.
                    await RefreshDevicesAsync(ct);
                    RestoreAccountProfile();
                    await PrepareAccountDeviceAsync(false, ct);
                    return Ok(request);
                }
                case "account.restore":
                    try
                    {
                        // When there is no "oidc" entry and the account is known not to connect,
                        // nothing is restored. With _account null, `_account?.CanConnect == false`
                        // is false, so restore goes on.
                        if (await _store.LoadAsync("oidc", ct) is null && _account?.CanConnect == false) return Ok(request);
                        if (_accounts.Research.Pending > 0 && !await _accounts.Research.FlushAsync(ct)) return Error(request, "research_flush_pending", "上次网络优化数据正在回传，请稍后再试。");
                        // A null session leaves the host logged out and still answers success.
                        if ((_account = await _accounts.RestoreSessionAsync(ct)) is null) return Ok(request);
                        // Usage is fetched on restore only; login resets it to an empty
                        // AccountUsage.
                        _usage = await _accounts.GetUsageAsync(ct);
                        // A cached account profile of this user and an active device is loaded
                        // again before the device is prepared.
                        await RefreshDevicesAsync(ct);
                        RestoreAccountProfile();
                        await PrepareAccountDeviceAsync(false, ct);
                        return Ok(request);
                    }
                    catch (AccountApiException ex) when (ex.ErrorCode == "authentication_failed")
                    {
                        // Only authentication_failed is treated as a logged-out state; other
                        // failures reach the outer handlers with the account left as it was.
                        _account = null;
                        _usage = new AccountUsage();
                        _meshWanted = false;
                        _meshStatus = _meshStatus with { State = "未加入" };
                        return Ok(request);
                    }
                case "account.logout": 
                {
                    if (_accounts.Research.Pending > 0 && !await _accounts.Research.FlushAsync(ct)) return Error(request, "research_flush_pending", "本机网络优化数据正在回传，请稍后再试。");
                    // Deactivation has its own 15-second limit, independent of ct. A timeout keeps
                    // the user logged in and returns logout_cancelled; an API error propagates
                    // before ForgetAccountAsync, so the account is not forgotten either.
                    var deactivation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    // The provisioner's device intent is forgotten only after the server confirms
                    // deactivation.
                    try { await _accounts.DeactivateCurrentDeviceAsync(deactivation.Token); _deviceProvisioner.ForgetDeviceIntent(); }
                    catch (OperationCanceledException) { _message = "退出已取消，账号仍保持登录"; return Error(request, "logout_cancelled", _message); }
                    finally { deactivation.Dispose(); }
                    await ForgetAccountAsync(ct);
                    return Ok(request);
                }
                case "routes.test":
                {
                    // Tests every fixed route, or only the one named by an optional routeId.
                    if (!_catalog.HasProfile) return Error(request, "profile_missing", "请先登录或导入设备配置。");
                    // Text returns "" when routeId is missing, which selects every non-automatic
                    // route. Example: routeId "r1" tests only r1, and an automatic route named r1
                    // matches nothing.
                    var routeId = Text(request.Payload, "routeId");
                    // false keeps existing results, so routes outside this test keep their last
                    // latency.
                    await StopLatencyTestAsync(false);
                    StartLatencyTest(_catalog.NativeProfile, _catalog.Routes.Where(route => !route.IsAutomatic && (routeId == "" || route.Id == routeId)).ToArray());
                    return Ok(request);
                }
                case "sharing.adapters":
                    // The reply is the normal success reply with the adapter list added.
                    return Ok(request) with { Adapters = LanAdapters.List() };
                case "sharing.start":
                {
                    // The share password is shown once through DisplaySecret.
                    var password = await _engine.StartSharingAsync(Field(request.Payload, "id"), Field(request.Payload, "address"), ct);
                    return Ok(request) with { DisplaySecret = password };
                }
                case "sharing.stop":
                    await _engine.StopSharingAsync(ct);
                    return Ok(request);
                case "tun.component.check":
                    _tunComponent = await TunComponent.InspectAsync(ct: ct);
                    return Ok(request);
                case "tun.component.install":
                    // install: true asks the inspection to install the component as well as check
                    // it.
                    _tunComponent = await TunComponent.InspectAsync(install: true, ct);
                    return Ok(request);
                case "diagnostics":
                    // The rows are rebuilt on each request; the connection-path row uses
                    // Snapshot.Message, so it reflects planning or a planning error as the UI sees
                    // it.
                    _diagnostics =
                    [
                        new("账户会话", _account is null ? "未登录" : "已登录", "此项不代表 VPN 已连接"),
                        new("设备配置", _catalog.HasProfile ? "已加载" : "未加载", "完整节点凭据不进入诊断输出"),
                        new("连接内核", File.Exists(Path.Combine(AppContext.BaseDirectory, "vendor", "mihomo", "mihomo.exe")) ? "已安装" : "未安装", "Mihomo 1.19.32；实际协议须分别完成握手验证"),
                        new("当前连接路径", NetworkActive ? "资源已启用" : "未连接", Snapshot.Message),
                        new("虚拟网卡组件", _tunComponent.Available ? "可用" : "不可用", _tunComponent.Message),
                        new("管理员授权", WindowsPrivileges.IsAdministrator ? "已授权" : "未授权", "TUN 模式、组网与局域网共享需要 Windows 授权"),
                        new("服务统计", _accounts.Research.Enabled ? "授权租约有效" : "等待授权租约", "内存队列；不读取访问目标、通信内容或硬件序列号"),
                        new("持续网络保护", "尚未实现", "断开后恢复网络，不宣称持续断网保护")
                    ];
                    return Ok(request);
                case "shutdown":
                    // Resources are released in order; a failure leaves the host serving so the UI
                    // can retry. Only a complete cleanup refuses later requests.
                    await StopLatencyTestAsync(false);
                    ResetMesh();
                    await _engine.StopSharingAsync(ct);
                    await StopNetworkAsync(ct);
                    await _accounts.Research.FlushAsync(ct);
                    // Any exception above skips this line, leaving the host serving.
                    _shuttingDown = true;
                    return Ok(request);
                default:
                    return Error(request, "operation_unknown", "未知本机操作。");
            }
        }
        catch (OperationCanceledException)
        {
            // Catches cancellation from ct and from any awaited call inside the switch.
            return Error(request, "cancelled", "操作已取消。");
        }
        catch (ProfileException ex)
        {
            // Only account_client_limit_reached updates presence; other profile errors leave it as
            // it was.
            _presenceState = ex.Code == "account_client_limit_reached" ? "warning" : _presenceState;
            _presenceMessage = ex.Code == "account_client_limit_reached" ? ex.Message : _presenceMessage;
            return Error(request, ex.Code, ex.Message);
        }
        catch (AccountApiException ex)
        {
            // account_required or password_required drops the local account object so later
            // requests are treated as logged out.
            if (ex.ErrorCode is "account_required" or "password_required") _account = null;
            if (ex.ErrorCode == "account_client_limit_reached")
            {
                _presenceState = "warning";
                _presenceMessage = ex.Message;
                // The device list refresh is best-effort; any failure is ignored so the reply
                // still carries the original error code.
                try { await RefreshDevicesAsync(ct); } catch { }
            }
            return Error(request, ex.ErrorCode, ex.Message);
        }
        catch (ArgumentException)
        {
            return Error(request, "request_invalid", "请求内容无效。");
        }
        catch (JsonException)
        {
            return Error(request, "request_invalid", "请求内容格式无效。");
        }
        finally
        {
            // Runs on every path after the permit was taken, including returns from inside the
            // switch.
            _commands.Release();
        }
    }

    /// <summary>
    /// Building Snapshot here, after the operation, makes each success reply show the resulting
    /// state.
    /// </summary>
    private ApiResponse Ok(ApiRequest r) => new()
    {
        Id = r.Id,
        Success = true,
        Snapshot = Snapshot
    };

    private ApiResponse Error(ApiRequest r, string code, string message)
    {
        // A planning error is recorded only for connect or switch requests while no network is
        // active and a profile exists. This makes the snapshot show Failed with this message
        // instead of the engine's state.
        if (r.Operation is "connect" or "connection.switch" && !NetworkActive && _catalog.HasProfile)
        {
            // The error stays until the next connection task starts or StopNetworkAsync clears it.
            _planningError = code;
            _planningMessage = null;
            _message = message;
        }
        return new ApiResponse
        {
            Id = r.Id,
            ErrorCode = code,
            Message = message,
            Snapshot = Snapshot
        };
    }

    /// <summary>
    /// A required string field; when it is missing HandleAsync answers request_invalid.
    /// </summary>
    private static string Field(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString()! : throw new ArgumentException("Missing request field.", key);

    /// <summary>
    /// Checks options as "connection.options" does and saves them; only saved options become
    /// current. Returns the error reply for invalid options, otherwise null.
    /// </summary>
    private async Task<ApiResponse?> SaveOptionsAsync(ApiRequest request, ConnectionOptions options, CancellationToken ct)
    {
        // Checks run in this order and the first failure is returned; nothing is saved or stopped
        // until all pass.
        if (options.Mode != ConnectionMode.Proxy && options.Mode != ConnectionMode.Tun)
            return Error(request, "mode_invalid", "链接方式必须是系统代理或 TUN 模式。");
        if (!RoutePlanner.ValidRegion(options.Region))
            return Error(request, "region_invalid", "航线组最多 32 个字符，不能包含控制字符。");
        if (!new[] { "auto", "trojan", "hysteria2", "reality", "amneziawg" }.Contains(options.Protocol))
            return Error(request, "protocol_invalid", "不支持的协议。");
        if (options.Routing is not ("global" or "server"))
            return Error(request, "routing_invalid", "分流方式必须是全局代理或服务器分流。");
        // AlwaysProtect is always rejected, so no saved options can have it set.
        if (options.AlwaysProtect)
            return Error(request, "not_sellable", "内核修改能力尚未合规实现，当前版本不能启用。");
        // true clears latency results and restores the initial latency message, since a new
        // selection may make them stale.
        await StopLatencyTestAsync(true);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(options, ContractJson.Options);
        try { await _store.SaveAsync("options", bytes, ct); _options = options; }
        finally { Array.Clear(bytes, 0, bytes.Length); }
        return null;
    }

    /// <summary>
    /// Optional counterpart to Field: returns "" when the payload is not an object or the key is
    /// missing or not a string, and never throws.
    /// </summary>
    private static string Text(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString() ?? "" : "";

    /// <summary>
    /// Counts as active while a connection task is still running, planning included, or while the
    /// engine reports a session.
    /// </summary>
    private bool NetworkActive => _connectionTask is { IsCompleted: false } || _engine.HasActiveSession;

    /// <summary>
    /// The catalog profile, options and account flag are copied before the task starts, so requests
    /// handled while it runs do not change this attempt.
    /// </summary>
    private void StartConnection(bool switchRoute)
    {
        // An attempt still under way is cancelled, and the new one starts once it has ended.
        var previous = (Task: _connectionTask, Cancellation: _connectionCancellation);
        // Cancels the earlier attempt; the new task waits for it to end, so two plans never drive
        // the engine at once.
        _connectionCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _connectionCancellation = cancellation;
        var profile = _catalog.NativeProfile;
        var options = _options;
        var fromAccount = _profileFromAccount;
        _connectionTask = Task.Run(async () =>
        {
            if (previous.Task is not null) await previous.Task;
            previous.Cancellation?.Dispose();
            // Reset at the start of the task so Snapshot switches from any old failure to the
            // planning message.
            _planningError = null;
            _planningMessage = "正在准备线路检测…";
            // Cancellation sets only a message; a ProfileException or AccountApiException records
            // its code; any other exception becomes connection_failed. The planning message is
            // cleared at the end in every case.
            try
            {
                if (switchRoute)
                    await _switcher.RunAsync(async () =>
                    {
                        // The disconnect inside a switch has its own 15-second limit, independent
                        // of the attempt's token.
                        using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                        await _engine.DisconnectAsync(cleanup.Token);
                    }, () => _engine.HasActiveSession, async token =>
                    {
                        await _resolveConflicts(options.Mode, message => _planningMessage = message, token);
                        // The account client is passed only for account profiles; PublishLatency
                        // receives each route result the planner produces.
                        await RoutePlanner.ConnectAsync(_engine, _planningTester, fromAccount ? _accounts : null, profile, options, message => _planningMessage = message, PublishLatency, token);
                    }, cancellation.Token);
                else
                {
                    await _resolveConflicts(options.Mode, message => _planningMessage = message, cancellation.Token);
                    await RoutePlanner.ConnectAsync(_engine, _planningTester, fromAccount ? _accounts : null, profile, options, message => _planningMessage = message, PublishLatency, cancellation.Token);
                }
            }
            catch (OperationCanceledException) { _message = "连接已取消"; }
            catch (ProfileException ex) { _planningError = ex.Code; _message = ex.Message; }
            catch (AccountApiException ex) { _planningError = ex.ErrorCode; _message = ex.Message; }
            catch (Exception) { _planningError = "connection_failed"; _message = "连接未完成，请重试"; }
            finally { _planningMessage = null; }
        });
    }

    /// <summary>
    /// Waits up to 10 seconds for the attempt to end. On timeout or cancellation the catch returns,
    /// but the finally still disconnects the engine with its own 15-second limit, and throws
    /// network_cleanup_failed if a session remains.
    /// </summary>
    private async Task StopNetworkAsync(CancellationToken ct)
    {
        await StopLatencyTestAsync(false);
        _connectionCancellation?.Cancel();
        _planningError = null;
        try
        {
            if (_connectionTask is not null) await _connectionTask.WaitAsync(TimeSpan.FromSeconds(10), ct);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException) { return; }
        finally
        {
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _engine.DisconnectAsync(cleanup.Token);
            if (_engine.HasActiveSession)
                throw new ProfileException("network_cleanup_failed", "网络资源尚未清理完成，请返回 VPN 连接页再次断开");
        }
    }

    /// <summary>
    /// Replaces the whole device list with the server's current one.
    /// </summary>
    private async Task RefreshDevicesAsync(CancellationToken ct)
    {
        var devices = await _accounts.GetDevicesAsync(ct);
        _devices = devices.Select(d => new DeviceInfo { Id = d.Id, Name = d.Name, Status = d.Status, Client = d.Client }).ToArray();
    }

    /// <summary>
    /// Only device_request_failed and device_session_mismatch become a presence warning; other
    /// account errors propagate to HandleAsync.
    /// </summary>
    private async Task UpdatePresenceAsync(CancellationToken ct)
    {
        try { await _accounts.HeartbeatAsync(ct); _presenceState = "ready"; _presenceMessage = ""; }
        catch (AccountApiException ex) when (ex.ErrorCode is "device_request_failed" or "device_session_mismatch")
        { _presenceState = "warning"; _presenceMessage = ex.Message; }
    }

    /// <summary>
    /// Called from the latency task and from the connection planner, on background threads.
    /// Research observations are sent only for final states of an account profile with research
    /// enabled; Pending and Testing are never reported.
    /// </summary>
    private void PublishLatency(RouteLatency result)
    {
        if (_profileFromAccount && _accounts.Research.Enabled && result.State is LatencyState.Available or LatencyState.Failed or LatencyState.TimedOut or LatencyState.Cancelled)
        {
            var route = _catalog.Routes.FirstOrDefault(r => r.Id == result.RouteId);
            var data = new Dictionary<string, string>
            {
                ["protocol"] = NativeObservation.Protocol(route?.Protocol),
                ["result"] = result.State switch { LatencyState.Available => "succeeded", LatencyState.TimedOut => "timeout", LatencyState.Cancelled => "cancelled", _ => "failed" }
            };
            NativeObservation.AddRoute(data, "target", route);
            // The actual route is added only for a successful probe.
            if (result.State == LatencyState.Available) NativeObservation.AddRoute(data, "actual", route);
            if (result.DelayMs is { } delay) data["delay_ms"] = NativeObservation.Number(delay);
            _accounts.Research.Enqueue(new NativeObservation("native_latency_probe", data));
        }
        // Replaces any earlier entry for the same route and appends the new one. Example: [A
        // Pending, B Pending] plus B Available gives [A Pending, B Available], so the updated
        // route moves to the end.
        lock (_latencySync)
            Volatile.Write(ref _routeLatencies,
                _routeLatencies.Where(previous => previous.RouteId != result.RouteId).Append(result).ToArray());
    }

    /// <summary>
    /// Each target first gets a Pending entry, which is what the progress count and the final
    /// clean-up look for.
    /// </summary>
    private void StartLatencyTest(JsonObject profile, RouteInfo[] targets)
    {
        var cancellation = new CancellationTokenSource();
        _latencyCancellation = cancellation;
        var targetIds = targets.Select(route => route.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var route in targets)
            PublishLatency(new RouteLatency { RouteId = route.Id, State = LatencyState.Pending });
        _latencyMessage = $"正在测试 0 / {targets.Length} 条航线";
        _latencyTask = Task.Run(async () =>
        {
            try
            {
                await _engine.TestLatenciesAsync(profile, targets, result =>
                {
                    PublishLatency(result);
                    // Counts targeted routes no longer Pending or Testing. Example: three targets
                    // with one Available and two Pending gives "1 / 3".
                    var finished = Volatile.Read(in _routeLatencies).Count(item =>
                        targetIds.Contains(item.RouteId) && item.State is not LatencyState.Pending and not LatencyState.Testing);
                    _latencyMessage = $"正在测试 {finished} / {targets.Length} 条航线";
                }, cancellation.Token);
                // The summary counts Available, TimedOut and Failed; Cancelled results are not
                // counted.
                var completed = Volatile.Read(in _routeLatencies).Where(item => targetIds.Contains(item.RouteId)).ToArray();
                _latencyMessage = $"测试完成：{completed.Count(item => item.State == LatencyState.Available)} 条可用，"
                    + $"{completed.Count(item => item.State == LatencyState.TimedOut)} 条超时，"
                    + $"{completed.Count(item => item.State == LatencyState.Failed)} 条失败";
            }
            catch (OperationCanceledException) { _latencyMessage = "延迟测试已取消，已完成的结果保留"; }
            catch (Exception ex) { _latencyMessage = ex is ProfileException profileEx ? profileEx.Message : "延迟测试未完成，请重试或检查诊断"; }
            finally
            {
                // Routes left Pending or Testing become Cancelled when the test was cancelled and
                // Failed otherwise. The loop walks the array read once, while PublishLatency
                // replaces the field.
                foreach (var item in Volatile.Read(in _routeLatencies).Where(item => targetIds.Contains(item.RouteId) && item.State is LatencyState.Pending or LatencyState.Testing))
                    PublishLatency(item with { State = cancellation.IsCancellationRequested ? LatencyState.Cancelled : LatencyState.Failed });
            }
        });
    }

    /// <summary>
    /// Cancels, waits for the task to end, and disposes its source. With clear true, results are
    /// removed and the initial latency message comes back.
    /// </summary>
    private async Task StopLatencyTestAsync(bool clear)
    {
        _latencyCancellation?.Cancel();
        if (_latencyTask is not null) await _latencyTask.ConfigureAwait(false);
        _latencyCancellation?.Dispose();
        _latencyCancellation = null;
        _latencyTask = null;
        if (clear)
        {
            Volatile.Write(ref _routeLatencies, []);
            _latencyMessage = "通过节点请求 HTTPS，显示连接延迟";
        }
    }

    /// <summary>
    /// Without an account nothing happens. Setup state is "preparing" until the provisioner
    /// answers, then its State and Message.
    /// </summary>
    private async Task PrepareAccountDeviceAsync(bool forceDownload, CancellationToken ct)
    {
        if (_account is null) return;
        _deviceSetupState = "preparing";
        _deviceSetupMessage = "正在自动准备本机设备与航线…";
        try
        {
            // The current device id is passed only while the catalog holds an account profile.
            var prepared = await _deviceProvisioner.PrepareAsync(_account, _profileFromAccount ? _profileDeviceId : null, forceDownload, ct);
            _devices = prepared.Devices.Select(d => new DeviceInfo { Id = d.Id, Name = d.Name, Status = d.Status, Client = d.Client }).ToArray();
            // DeviceId becomes null when the provisioner returns no device.
            _account = _account with { DeviceId = prepared.Device?.Id };
            if (prepared.Profile is not null)
            {
                // A throwaway catalog parses the profile first, so one it rejects throws before
                // the store or the live catalog change.
                new ProfileCatalog().Load(prepared.Profile);
                await SaveProfileAsync(prepared.Profile, "account", _account.UserId, prepared.Device!.Id, ct);
                _profileFromAccount = true; _profileOwnerId = _account.UserId; _profileDeviceId = prepared.Device.Id;
                // Once a new profile is saved, an engine left in Failed or Disconnecting is disconnected
                // so the next connect starts from a clean state.
                if (_engine.Snapshot.State is ConnectionState.Failed or ConnectionState.Disconnecting) await _engine.DisconnectAsync(ct);
            }
            else if (prepared.State != "ready" && _profileFromAccount)
            {
                await StopLatencyTestAsync(true);
                _catalog.Clear(); _cachedProfile = null; _store.Delete("profile");
                _profileFromAccount = false; _profileOwnerId = null; _profileDeviceId = null;
            }
            _deviceSetupState = prepared.State; _deviceSetupMessage = prepared.Message; _message = prepared.Message;
        }
        catch (AccountApiException ex) { _deviceSetupState = "error"; _deviceSetupMessage = ex.Message; throw; }
        catch { _deviceSetupState = "error"; _deviceSetupMessage = "航线同步未完成，请检查网络后重新打开客户端。"; throw; }
    }

    /// <summary>
    /// Latency results are cleared and the network stopped only when active; a failed stop becomes
    /// a message, so forgetting the account always finishes.
    /// </summary>
    private async Task ForgetAccountAsync(CancellationToken ct)
    {
        ResetMesh();
        _usage = new AccountUsage();
        await StopLatencyTestAsync(true);
        if (NetworkActive)
        {
            try { await StopNetworkAsync(ct); }
            catch (Exception) { _message = "账户授权已失效；网络资源清理需要再次检查"; }
        }
        _account = null; _devices = [];
        _deviceSetupState = "none"; _deviceSetupMessage = ""; _presenceState = "unknown"; _presenceMessage = "";
        // Parsed as flag OR (cache present AND source "account"), so a cached account profile is
        // deleted even when it was never loaded; an imported profile stays.
        if (_profileFromAccount || _cachedProfile is not null && ProfileCatalog.Text(_cachedProfile, "source") == "account")
        { _catalog.Clear(); _cachedProfile = null; _store.Delete("profile"); }
        _profileFromAccount = false; _profileOwnerId = null; _profileDeviceId = null;
    }

    /// <summary>
    /// An account profile is dropped when there is no account, it cannot connect, the user differs,
    /// or the profile's device is no longer active in _devices. Example: the device turning from
    /// "active" to another status drops it.
    /// </summary>
    private async Task ValidateAccountProfileAsync(CancellationToken ct)
    {
        if (!_profileFromAccount) return;
        if (_account is null || !_account.CanConnect || _account.UserId != _profileOwnerId || !_devices.Any(d => d.Id == _profileDeviceId && d.Status == "active"))
        {
            // The finally clears the profile even if stopping the network throws, and that
            // exception then reaches HandleAsync.
            try { await StopNetworkAsync(ct); }
            finally { await StopLatencyTestAsync(true); _catalog.Clear(); _cachedProfile = null; _store.Delete("profile"); _profileFromAccount = false; }
        }
    }

    /// <summary>
    /// Needs _devices refreshed first. Loads the cached profile only if its source is "account",
    /// its owner is the current user, and its device is listed as active.
    /// </summary>
    private void RestoreAccountProfile()
    {
        if (_cachedProfile is null || _account is null || !_account.CanConnect) return;
        var owner = ProfileCatalog.Text(_cachedProfile, "accountUserId");
        var device = ProfileCatalog.Text(_cachedProfile, "deviceId");
        if (ProfileCatalog.Text(_cachedProfile, "source") != "account" || owner != _account.UserId ||
            !_devices.Any(d => d.Id == device && d.Status == "active")) return;
        if (_cachedProfile["profile"] is not JsonObject profile) return;
        _catalog.Load(profile); _profileFromAccount = true; _profileOwnerId = owner; _profileDeviceId = device;
        // The account's DeviceId comes from the cached envelope so it matches the restored
        // profile.
        _account = _account with { DeviceId = device };
    }

    private async Task SaveProfileAsync(JsonObject profile, string source, string owner, string device, CancellationToken ct)
    {
        await StopLatencyTestAsync(true);
        var envelope = new JsonObject
        {
            ["source"] = source, ["accountUserId"] = owner, ["deviceId"] = device,
            ["profile"] = profile.DeepClone()
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope);
        // Captured before the catalog reloads so the route selection can be mapped onto the new
        // routes.
        var previousRoutes = _catalog.Routes;
        try 
        {
            // The cache is updated only after the store write succeeds; the catalog is loaded
            // after both.
            await _store.SaveAsync("profile", bytes, ct);
            _cachedProfile = envelope;
        } finally { Array.Clear(bytes, 0, bytes.Length); }
        _catalog.Load(profile);
        var options = _catalog.ResolveSelection(_options, previousRoutes);
        if (options != _options)
        {
            var optionBytes = JsonSerializer.SerializeToUtf8Bytes(options, ContractJson.Options);
            try { await _store.SaveAsync("options", optionBytes, ct); _options = options; }
            finally { Array.Clear(optionBytes, 0, optionBytes.Length); }
        }
    }

    public void Dispose()
    {
        // Waits synchronously for the latency task to end before the engine is disposed.
        StopLatencyTestAsync(false).GetAwaiter().GetResult();
        _connectionCancellation?.Cancel();
        ResetMesh();
        _planningError = null;
        _engine.Dispose();
        _accounts.Dispose();
        _commands.Dispose();
    }

    /// <summary>
    /// A mesh object that has stopped running while still wanted is shown with the ended state;
    /// otherwise the stored status is returned as is.
    /// </summary>
    private MeshStatus MeshSnapshot => _mesh is { Alive: false } && _meshWanted ? _meshStatus with { State = "连接已结束" } : _meshStatus;

    private void ResetMesh()
    {
        StopMesh();
        // Replaces the status with an empty, not-joined one, dropping room, members and relay
        // data.
        _meshStatus = new MeshStatus("", "", "", "", false, "未加入", null);
    }

    private void StopMesh()
    {
        // Interlocked.Exchange takes the mesh once, so only one caller disposes it. The state
        // becomes not joined without a room, or disconnected with one, and every member path is
        // set back to unknown.
        _meshWanted = false;
        Interlocked.Exchange(ref _mesh, null)?.Dispose();
        _meshStatus = _meshStatus with { State = _meshStatus.Room == "" ? "未加入" : "已断开", Members = _meshStatus.Members?.Select(m => m with { Path = "未知" }).ToArray() };
    }

    private void ReadMesh(JsonObject data, string state)
    {
        // A reply without Relay keeps the previous relay status only while the mesh is alive,
        // otherwise null; Remaining stays null when absent.
        var relay = data["Relay"] as JsonObject;
        var relayStatus = relay is null
            ? _mesh?.Alive == true ? _meshStatus.Relay : null
            : new MeshRelayStatus((string?)relay["Mode"] ?? "unavailable", (long?)relay["Quota"] ?? 0, (long?)relay["Used"] ?? 0, (long?)relay["Reserved"] ?? 0, (long?)relay["Remaining"], (long?)relay["Resets"] ?? 0, (bool?)relay["Available"] ?? false);
        var members = (data["Members"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(m => new MeshMember((string?)m["Device"] ?? "", (string?)m["Name"] ?? "", (string?)m["Ip"] ?? "", (string?)m["Path"] is { Length: > 0 } path ? path : "未知", (string?)m["FilePin"] ?? "", (long?)m["FileUntil"] ?? 0))
            .ToArray();
        // A missing Expires keeps the previous lease end while the mesh is alive, otherwise 0.
        _meshStatus = new MeshStatus((string?)data["Room"] ?? "", (string?)data["Name"] ?? "", (string?)data["Device"] ?? "", (string?)data["Ip"] ?? "",
            (bool?)data["Owner"] ?? false, state, members, (bool?)data["FileKeysSupported"] ?? false, (long?)data["Expires"] ?? (_mesh?.Alive == true ? _meshStatus.LeaseUntil : 0), relayStatus);
    }

    private async Task RefreshMeshLeaseAsync(CancellationToken ct)
    {
        try
        {
            // The current grant is sent only for a live mesh; "" asks for a new one.
            var prior = _mesh?.Alive == true ? _mesh.Grant : "";
            var lease = await _accounts.MeshAsync("lease", new { grant = prior }, ct);
            // A new mesh network starts when there was no grant or the server issued a different
            // one. Example: prior "g1" and lease "g1" keeps the running mesh; lease "g2" disposes
            // it and starts another.
            if (prior == "" || prior != (string?)lease["Grant"]) { Interlocked.Exchange(ref _mesh, null)?.Dispose(); _mesh = await MeshNetwork.StartAsync(_meshDirectory, lease, ct); }
            _mesh.UpdateMembers(lease);
            // Connected means the lease lists a member whose Path is the local-machine marker.
            var connected = lease["Members"] is JsonArray members && members.OfType<JsonObject>().Any(m => (string?)m["Path"] == "本机");
            ReadMesh(lease, connected ? "已连接" : "网卡就绪，等待协调节点");
            _meshWanted = true;
        }
        catch { StopMesh(); throw; }
    }

    private async Task<ApiResponse> HandleMeshAsync(ApiRequest request, CancellationToken ct)
    {
        // Disconnecting needs no login and only stops the local network; the room membership is
        // unchanged.
        if (request.Operation == "mesh.disconnect") { StopMesh(); return Ok(request); }
        if (_account is null) return Error(request, "not_authenticated", "请先登录有连接权限的 TellaDex 账号。");
        // Drops the "mesh." prefix. Example: "mesh.join" gives "join".
        var action = request.Operation[5..];
        if (action == "file-key")
        {
            if (_mesh is not { Alive: true } mesh || !_meshStatus.FileKeysSupported) return Error(request, "mesh_files_unavailable", "文件互传需要已连接的组网和支持文件传输的测试服务。");
            var reply = await _accounts.MeshAsync("file-key", new { grant = mesh.Grant, filePin = Text(request.Payload, "pin") }, ct);
            var keys = reply["Members"] as JsonArray ?? [];
            // Keyed by device; duplicate device ids make ToDictionary throw ArgumentException,
            // which HandleAsync answers as request_invalid.
            var pins = keys.OfType<JsonObject>().ToDictionary(m => (string)m["Device"]!, m => m);
            // Members missing from the reply get their pin and expiry cleared.
            _meshStatus = _meshStatus with { Members = _meshStatus.Members?.Select(m => pins.TryGetValue(m.Device, out var item) ? m with { FilePin = (string?)item["FilePin"] ?? "", FileUntil = (long?)item["FileUntil"] ?? 0 } : m with { FilePin = "", FileUntil = 0 }).ToArray() };
            return Ok(request);
        }
        if (action == "connect") { await RefreshMeshLeaseAsync(ct); return Ok(request); }
        if (action is not ("create" or "remove" or "invite" or "join" or "state" or "leave" or "dissolve")) return Error(request, "operation_unknown", "未知组网操作。");
        // The payload is forwarded as received, or as an empty object when it is not a JSON
        // object.
        var payload = request.Payload.ValueKind == JsonValueKind.Object ? JsonNode.Parse(request.Payload.GetRawText())! : new JsonObject();
        var result = await _accounts.MeshAsync(action, payload, ct);
        // Leaving, dissolving, or a reply without a room resets the local mesh state.
        if (action is "leave" or "dissolve" || string.IsNullOrEmpty((string?)result["Room"]))
        {
            ResetMesh();
            return Ok(request);
        }
        // Without a running mesh the state becomes joined but not connected; otherwise the current
        // state is kept.
        ReadMesh(result, _mesh is null ? "已加入，未连接" : _meshStatus.State);
        // While a connection is wanted, the lease is renewed so membership changes reach the
        // running network.
        if (_meshWanted) await RefreshMeshLeaseAsync(ct);
        // The invite from the reply is shown once through DisplaySecret, or "" when there is none.
        return Ok(request) with { DisplaySecret = (string?)result["Invite"] ?? "" };
    }
}
