using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using TellaDex.Contracts;

namespace TellaDex.Platform;

/// <summary>
/// String members default to empty and Protocols to an empty list, so members left unset by an
/// initializer are never null.
/// </summary>
public sealed record AccountDevice {
    public string Id {
        get; init;
    } = "";

    public string Name {
        get; init;
    } = "";

    public string Client {
        get; init;
    } = "";

    public string Status {
        get; init;
    } = "";

    public bool HasSubscription {
        get; init;
    }

    public IReadOnlyList<string> Protocols {
        get; init;
    } = [];
}

public sealed class AccountApiException : Exception {
    public string ErrorCode {
        get;
    }

    /// <summary>
    /// ErrorCode keeps a code apart from the readable message.
    /// </summary>
    internal AccountApiException(string code, string message)
        : base(message) => ErrorCode = code;
}

/// <summary>
/// Latency samples of one route, sent with a route decision request.
/// </summary>
public sealed record RouteProbe(string RouteId, int[] Milliseconds);

/// <summary>
/// Client of the account service: sign-in, session restore, devices and profile download, usage,
/// mesh coordination, route decisions, research batches and the shop catalogue. The session is
/// kept in the given store under "oidc" (only in memory without a store). Failures carry the
/// service's error code; codes raised here: account_required, password_required (sign-in input or
/// no session), device_request_failed (heartbeat not delivered), service_unavailable (no readable
/// reply). The service answers authentication_failed for a wrong password or a dead session; the
/// session is dropped then.
/// </summary>
public sealed class AccountApi : IDisposable {
    private const string SessionKey = "oidc";
    private readonly HttpClient http;
    private readonly SecureStore? store;
    private readonly string client;
    private Session? session;

    /// <summary>
    /// TELLADEX_ACCOUNT_URL, when set, replaces baseAddress (e.g. the stand-in on 127.0.0.1).
    /// useProxy false sends the calls directly, past any system proxy.
    /// </summary>
    public AccountApi(Uri baseAddress, SecureStore? store, bool useProxy = true, string client = "telladex-windows") {
        var configured = Environment.GetEnvironmentVariable("TELLADEX_ACCOUNT_URL");
        var address = string.IsNullOrEmpty(configured) ? baseAddress : new Uri(configured);
        // Relative paths resolve below the base only when it ends with '/'.
        if (!address.AbsolutePath.EndsWith('/')) address = new Uri(address.AbsoluteUri + "/");
        http = new HttpClient(new HttpClientHandler { UseProxy = useProxy, AllowAutoRedirect = false }) {
            BaseAddress = address,
            Timeout = TimeSpan.FromSeconds(30)
        };
        this.store = store;
        this.client = client;
        Research = new NativeResearch(async (batch, ct) => await SendAsync(HttpMethod.Post, "research", batch, ct) as JsonObject ?? []);
    }

    /// <summary>
    /// Read on every sign-in and heartbeat for the environment report: proxy mode ("tun" or
    /// "system") and routing ("global" or "rule").
    /// </summary>
    public Func<(string ProxyMode, string RoutingMode)>? EnvironmentOptionsProvider {
        get; set;
    }

    public NativeResearch Research {
        get;
    }

    /// <summary>
    /// The service's address (TELLADEX_ACCOUNT_URL applied); the shop's plan icons are read below it.
    /// </summary>
    public Uri BaseAddress => http.BaseAddress!;

    public async Task<AccountInfo> LoginAsync(string email, string password, CancellationToken ct) {
        if (string.IsNullOrWhiteSpace(email)) throw new AccountApiException("account_required", "请输入账号邮箱。");
        if (password.Length == 0) throw new AccountApiException("password_required", "请输入密码。");
        var reply = await SendAsync(HttpMethod.Post, "login",
            new { email = email.Trim(), password, client, environment = EnvironmentReport() }, ct, false);
        var next = reply.Deserialize<Session>(Json) ?? throw Unreadable();
        await KeepSessionAsync(next, ct);
        ReadConsent(reply);
        return reply["account"].Deserialize<AccountInfo>(ContractJson.Options) ?? throw Unreadable();
    }

    /// <summary>
    /// Null when no session is stored. A session the service refuses is dropped and throws
    /// authentication_failed.
    /// </summary>
    public async Task<AccountInfo?> RestoreSessionAsync(CancellationToken ct) =>
        await CurrentSessionAsync(ct) is null ? null : await GetAccountAsync(ct);

    public async Task<AccountInfo> GetAccountAsync(CancellationToken ct) =>
        (await SendAsync(HttpMethod.Get, "account", null, ct)).Deserialize<AccountInfo>(ContractJson.Options) ?? throw Unreadable();

    /// <summary>
    /// Reports this device as online with its environment; the reply carries the research consent.
    /// </summary>
    public async Task HeartbeatAsync(CancellationToken ct) {
        JsonNode reply;
        try { reply = await SendAsync(HttpMethod.Post, "heartbeat", new { environment = EnvironmentReport() }, ct); }
        catch (HttpRequestException) { throw new AccountApiException("device_request_failed", "本机设备状态未能同步，请检查网络。"); }
        ReadConsent(reply);
    }

    public async Task OfflineAsync(CancellationToken ct) => await SendAsync(HttpMethod.Post, "offline", new { }, ct);

    /// <summary>
    /// Signs out: the service deactivates this device and ends the session, then the stored
    /// session is deleted. A session the service no longer knows counts as signed out.
    /// </summary>
    public async Task DeactivateCurrentDeviceAsync(CancellationToken ct) {
        if (await CurrentSessionAsync(ct) is not null)
            try { await SendAsync(HttpMethod.Post, "logout", new { }, ct); }
            catch (AccountApiException ex) when (ex.ErrorCode == "authentication_failed") { }
        ForgetSession();
    }

    public async Task<IReadOnlyList<AccountDevice>> GetDevicesAsync(CancellationToken ct) =>
        (await SendAsync(HttpMethod.Get, "devices", null, ct)).Deserialize<AccountDevice[]>(Json) ?? throw Unreadable();

    public async Task<JsonObject> DownloadProfileAsync(string deviceId, CancellationToken ct) =>
        await SendAsync(HttpMethod.Get, "devices/" + Uri.EscapeDataString(deviceId) + "/profile", null, ct) as JsonObject ?? throw Unreadable();

    public async Task<AccountUsage> GetUsageAsync(CancellationToken ct) =>
        AccountUsageParser.Parse(await SendAsync(HttpMethod.Get, "usage", null, ct) as JsonObject ?? throw Unreadable());

    /// <summary>
    /// Actions: lease, file-key, create, remove, invite, join, state, leave, dissolve. The reply is
    /// the room as the service sees it (PascalCase fields).
    /// </summary>
    public async Task<JsonObject> MeshAsync(string action, object payload, CancellationToken ct) =>
        await SendAsync(HttpMethod.Post, "mesh/" + Uri.EscapeDataString(action), payload, ct) as JsonObject ?? throw Unreadable();

    /// <summary>
    /// Asks the service to assign a route among the measured ones. The profile's routes are the
    /// ones the service issued for this account, so only the ranking, the samples and the filters
    /// are sent.
    /// </summary>
    public async Task<JsonObject> RouteDecisionAsync(string[] rankedRouteIds, JsonObject profile, ConnectionOptions options,
        int revision, RouteProbe[] probes, CancellationToken ct) =>
        await SendAsync(HttpMethod.Post, "route/decision", new {
            ranked = rankedRouteIds,
            revision,
            route_id = options.RouteId,
            region = options.Region,
            protocol = options.Protocol,
            routing = options.Routing,
            probes = probes.Select(p => new { route_id = p.RouteId, milliseconds = p.Milliseconds })
        }, ct) as JsonObject ?? throw Unreadable();

    /// <summary>
    /// Public catalogue; no session needed.
    /// </summary>
    public async Task<ShopCatalog> GetShopCatalogAsync(CancellationToken ct) =>
        (await SendAsync(HttpMethod.Get, "shop", null, ct, false)).Deserialize<ShopCatalog>(Json) ?? throw Unreadable();

    public void Dispose() {
        Research.Dispose();
        http.Dispose();
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Session(string AccessToken, string DeviceId);

    private static AccountApiException Unreadable() => new("service_unavailable", "账户服务的回复无法识别，请稍后重试。");

    private object EnvironmentReport() {
        var (proxyMode, routingMode) = EnvironmentOptionsProvider?.Invoke() ?? default;
        var snapshot = AutomaticEnvironment.Capture(proxyMode, routingMode);
        return new { fields = snapshot.Fields, missing = snapshot.Missing };
    }

    private void ReadConsent(JsonNode reply) {
        if (reply["consent"] is JsonObject consent) Research.UpdateConsent(consent);
    }

    private async Task<Session?> CurrentSessionAsync(CancellationToken ct) {
        if (session is not null || store is null) return session;
        var bytes = await store.LoadAsync(SessionKey, ct);
        if (bytes is null) return null;
        try { return session = JsonSerializer.Deserialize<Session>(bytes, Json); }
        finally { Array.Clear(bytes); }
    }

    private async Task KeepSessionAsync(Session next, CancellationToken ct) {
        session = next;
        if (store is null) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(next, Json);
        try { await store.SaveAsync(SessionKey, bytes, ct); }
        finally { Array.Clear(bytes); }
    }

    private void ForgetSession() {
        session = null;
        store?.Delete(SessionKey);
    }

    private async Task<JsonNode> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct, bool authenticated = true) {
        using var request = new HttpRequestMessage(method, path);
        if (authenticated) {
            var current = await CurrentSessionAsync(ct) ?? throw new AccountApiException("account_required", "请先登录 TellaDex 账号。");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.AccessToken);
        }
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), System.Text.Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonNode? reply = null;
        try { reply = text.Length == 0 ? new JsonObject() : JsonNode.Parse(text); }
        catch (JsonException) { }
        if (response.IsSuccessStatusCode) return reply ?? throw Unreadable();
        string code = reply?["error"] is JsonValue error && error.TryGetValue<string>(out var value) ? value : "service_unavailable";
        string message = reply?["message"] is JsonValue note && note.TryGetValue<string>(out var readable) ? readable : "账户服务暂时不可用，请稍后重试。";
        // The service no longer knows this session: it is dropped so the next start asks for a sign-in.
        if (authenticated && code == "authentication_failed") ForgetSession();
        throw new AccountApiException(code, message);
    }
}
