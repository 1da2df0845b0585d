// Stand-in for the TellaDex account service: the in-memory users, devices, sessions, mesh rooms and route
// decisions behind the endpoints listed in AccountService.cs. One lock guards everything.
using System.Text.Json.Nodes;
using static TellaDex.Stubs.AccountService;

namespace TellaDex.Stubs;

internal sealed class State {
    public static readonly Offer[] Offers = [
        new("standard-monthly", "标准月付", "standard", null, true),
        new("traffic-100g", "流量包 100 GB", "traffic", 100L << 30, false)
    ];
    private static readonly string[] Clients = ["telladex-windows", "telladex-macos"];
    private readonly object sync = new();
    private readonly Dictionary<string, User> users = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Room> rooms = [];
    public readonly List<Device> Devices = [];
    public readonly Dictionary<string, string> Sessions = [];

    public IResult Run(Func<object?> work) {
        try { lock (sync) return Results.Json(work() ?? new { }); }
        catch (Failure f) { return Results.Json(new { error = f.Code, message = f.Message }, statusCode: f.Status); }
    }

    public IResult Run(HttpContext context, Func<Caller, object?> work) => Run(() => {
        string header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ") || !Sessions.TryGetValue(header[7..], out var deviceId))
            throw new Failure(401, "authentication_failed", "登录已过期或此设备已被移除，请重新登录。");
        var device = Devices.First(d => d.Id == deviceId);
        return work(new Caller(header[7..], users.Values.First(u => u.Id == device.UserId), device));
    });

    public User User(string email) => users.TryGetValue(email, out var user) ? user : throw new Failure(404, "account_not_found", "账号不存在。");

    public object AddUser(string email, string password) {
        if (email == "" || password == "" || users.ContainsKey(email)) throw new Failure(400, "invalid_request", "账号已存在或信息不完整。");
        var user = new User { Id = "user-" + Random(8), Email = email, Password = password };
        users[email] = user;
        return new { id = user.Id };
    }

    public object? SetPlan(JsonObject body) {
        var user = User(Text(body, "email"));
        string plan = Text(body, "plan");
        if (!Offers.Any(o => o.Id == plan)) throw new Failure(400, "invalid_request", "没有这个套餐。");
        user.Plan = plan;
        user.PlanState = Text(body, "state") is { Length: > 0 } planState ? planState : "active";
        if (body["profile"] is JsonObject profile) user.Profile = (JsonObject)profile.DeepClone();
        return null;
    }

    public object Login(JsonObject body) {
        string client = Text(body, "client");
        if (!Clients.Contains(client)) throw new Failure(400, "invalid_request", "服务端不支持此客户端类型。");
        if (!users.TryGetValue(Text(body, "email"), out var user) || user.Password != Text(body, "password"))
            throw new Failure(401, "authentication_failed", "邮箱或密码不正确。");
        if (Devices.Count(d => d.UserId == user.Id && d.Status == "active") >= 5)
            throw new Failure(403, "account_client_limit_reached", "账号登录设备已达上限，请先在其他设备退出。");
        string model = Text(body["environment"]?["fields"], "model_code");
        var device = new Device { Id = "dev-" + Random(8), UserId = user.Id, Client = client, Online = true,
            Name = model != "" ? model : client == "telladex-macos" ? "Mac" : "Windows 电脑" };
        Devices.Add(device);
        string token = Random(32);
        Sessions[token] = device.Id;
        return new { accessToken = token, deviceId = device.Id, account = Account(new Caller(token, user, device)), consent = Consent(user) };
    }

    public object Account(Caller caller) {
        var user = caller.User;
        var offer = Offers.FirstOrDefault(o => o.Id == user.Plan);
        return new {
            userId = user.Id, email = user.Email, planName = offer?.Name ?? "未分配套餐", entitlementState = user.PlanState,
            canConnect = user.CanConnect, deviceId = caller.Device.Id, quotaUnlimited = offer?.Unlimited ?? false,
            totalQuotaBytes = offer?.QuotaBytes, quotaStatus = user.CanConnect ? "available" : "unavailable"
        };
    }

    public object Consent(User user) => new {
        state = user.Consent ? "granted" : "none", collection_basis = "consent", notice_version = "2026-10-15.4",
        scopes = user.Consent ? new[] { "native_telemetry" } : [], version = user.Consent ? 1 : 0
    };

    public object Decide(Caller caller, JsonObject body) {
        if (!caller.User.CanConnect) throw new Failure(403, "entitlement_required", "账户套餐不能连接，请在官网检查套餐状态。");
        var device = caller.Device;
        string region = Text(body, "region"), protocol = Text(body, "protocol").ToLowerInvariant();
        var ranked = (body["ranked"] as JsonArray ?? []).Select(n => (string?)n ?? "").ToList();
        if (ranked.Count > 0) { device.Ranking = ranked; device.Failed.Clear(); }
        foreach (var probe in (body["probes"] as JsonArray ?? []).OfType<JsonObject>())
            if ((probe["milliseconds"] as JsonArray ?? []).Any(m => (int?)m >= 5000)) device.Failed.Add(Text(probe, "route_id"));
        var candidates = Routes(caller.User.Profile, Text(body, "route_id"), region, protocol);
        var chosen = device.Ranking.Where(id => !device.Failed.Contains(id)).Select(id => candidates.FirstOrDefault(r => Text(r, "id") == id))
            .FirstOrDefault(r => r is not null) ?? throw new Failure(409, "region_unavailable", "所选地区暂没有可用线路");
        device.Revision = (int?)body["revision"] + 1 ?? 1;
        return new {
            route_id = Text(chosen, "id"), revision = device.Revision, server_id = Text(chosen, "server_id"),
            country = Text(chosen, "country"), protocol = Text(chosen, "protocol"), candidates = candidates.Select(r => r.DeepClone())
        };
    }

    public object Mesh(Caller caller, string action, JsonObject body, string host) {
        var device = caller.Device;
        var room = rooms.FirstOrDefault(r => r.Members.Contains(device.Id));
        if (action is "create" or "join" && room is not null) throw new Failure(409, "mesh_member_exists", "已在舰队中，请先离开。");
        if (action is not ("create" or "join" or "state") && room is null) throw new Failure(404, "mesh_room_missing", "尚未加入舰队。");
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        switch (action) {
            case "create":
                room = new Room { Id = "room-" + Random(8), Name = Text(body, "name"), Owner = device.Id,
                    Credential = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)) };
                room.Members.Add(device.Id);
                rooms.Add(room);
                return View(room, device, null);
            case "join":
                room = rooms.FirstOrDefault(r => r.Invites.TryGetValue(Text(body, "invite"), out var until) && until > DateTimeOffset.UtcNow)
                    ?? throw new Failure(404, "mesh_invite_invalid", "邀请码无效或已过期。");
                room.Members.Add(device.Id);
                return View(room, device, null);
            case "state":
                return room is null ? new { } : View(room, device, null);
            case "invite":
                string code = Random(4);
                room!.Invites[code] = DateTimeOffset.UtcNow.AddMinutes(10);
                return View(room, device, code);
            case "leave" or "dissolve":
                if (action == "dissolve" && room!.Owner != device.Id) throw new Failure(403, "mesh_owner_required", "只有创建者可以解散舰队。");
                if (action == "dissolve" || room!.Owner == device.Id) rooms.Remove(room!);
                else room.Members.Remove(device.Id);
                return new { };
            case "remove":
                if (room!.Owner != device.Id) throw new Failure(403, "mesh_owner_required", "只有创建者可以移除成员。");
                room.Members.Remove(Text(body, "device"));
                return View(room, device, null);
            case "lease":
                if (!caller.User.CanConnect) throw new Failure(403, "entitlement_required", "账户套餐不能连接，请在官网检查套餐状态。");
                // A live grant sent back is renewed; anything else gets a new one.
                if (device.Grant == "" || Text(body, "grant") != device.Grant || device.GrantUntil <= now) device.Grant = Random(16);
                device.GrantUntil = now + 300;
                var lease = View(room!, device, null);
                lease["Grant"] = device.Grant;
                lease["Credential"] = room!.Credential;
                lease["Endpoint"] = "tcp://" + host + ":31001";
                lease["Expires"] = device.GrantUntil;
                return lease;
            case "file-key":
                if (Text(body, "grant") != device.Grant || device.GrantUntil <= now) throw new Failure(409, "mesh_grant_invalid", "组网授权已失效，请重新连接舰队。");
                device.FilePin = Text(body, "filePin");
                device.FileUntil = now + 300;
                return new JsonObject { ["Members"] = new JsonArray([.. Members(room!).Where(d => d.FilePin != "" && d.FileUntil > now)
                    .Select(d => (JsonNode)new JsonObject { ["Device"] = d.Id, ["FilePin"] = d.FilePin, ["FileUntil"] = d.FileUntil })]) };
            default:
                throw new Failure(404, "operation_unknown", "未知组网操作。");
        }
    }

    /// <summary>
    /// The profile's routes as the client lists them (see the header of AccountService.cs).
    /// </summary>
    public static List<JsonObject> Routes(JsonObject? profile, string route, string region, string protocol) {
        var groups = (profile?["proxy-groups"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var select = groups.FirstOrDefault(g => Text(g, "name") == "VPN" && Text(g, "type") == "select");
        var members = (select?["proxies"] as JsonArray ?? []).Select(n => (string?)n).ToHashSet();
        var approved = groups.Where(g => members.Contains(Text(g, "name")) && Text(g, "type") == "fallback")
            .SelectMany(g => (g["proxies"] as JsonArray ?? []).Select(n => (string?)n)).ToHashSet();
        return [.. (profile?["proxies"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(n => n["available"] is not JsonValue flag || !flag.TryGetValue(out bool on) || on)
            .Select(n => new JsonObject { ["id"] = Text(n, "name"), ["server_id"] = Text(n, "server_id"), ["country"] = Text(n, "country").ToUpperInvariant(),
                ["protocol"] = Text(n, "type").ToLowerInvariant() switch { "vless" when n["reality-opts"] is JsonObject => "reality",
                    "wireguard" when n["amnezia-wg-option"] is JsonObject => "amneziawg", var type => type } })
            .Where(r => (route is "" or "auto" ? approved.Contains(Text(r, "id")) : Text(r, "id") == route)
                && (region is "" or "auto" || Text(r, "country") == region) && (protocol is "" or "auto" || Text(r, "protocol") == protocol))];
    }

    private IEnumerable<Device> Members(Room room) => room.Members.Select(id => Devices.First(d => d.Id == id));

    private JsonObject View(Room room, Device device, string? invite) {
        var view = new JsonObject {
            ["Room"] = room.Id, ["Name"] = room.Name, ["Device"] = device.Id, ["Owner"] = room.Owner == device.Id,
            ["Ip"] = Address(room, device.Id), ["FileKeysSupported"] = true,
            ["Members"] = new JsonArray([.. Members(room).Select(d => (JsonNode)new JsonObject {
                ["Device"] = d.Id, ["Name"] = d.Name, ["Ip"] = Address(room, d.Id), ["Path"] = "" })])
        };
        if (invite is not null) view["Invite"] = invite;
        return view;
    }

    /// <summary>
    /// 10.238.1.1 for the first member, then by join order.
    /// </summary>
    private static string Address(Room room, string device) => "10.238.1." + (room.Members.IndexOf(device) + 1);
}
