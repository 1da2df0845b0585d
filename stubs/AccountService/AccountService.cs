// Stand-in for the TellaDex account service (https://telladex.example, shop at https://vendor.example) that
// TellaDex.Platform.AccountApi calls. Plain HTTP on 127.0.0.1, state in memory only, lost on exit.
// Start: dotnet run --project stubs/AccountService -- [http://127.0.0.1:5080]; point the clients at it with
// TELLADEX_ACCOUNT_URL=http://127.0.0.1:5080/ (or pass the address to new AccountApi(...)).
//
// Replies are JSON; a failure is {"error": code, "message": text} with a 4xx status.
// Calls marked * need "Authorization: Bearer <accessToken>" from /login (401 authentication_failed otherwise).
//   POST /login {email, password, client, environment}  -> {accessToken, deviceId, account, consent}
//        client must be telladex-windows or telladex-macos (400 invalid_request); wrong e-mail or password:
//        401 authentication_failed; 5 active devices: 403 account_client_limit_reached. Registers a new device.
//   GET  /account *                 -> account (userId, email, planName, entitlementState, canConnect, deviceId, ...)
//   POST /heartbeat * {environment} -> {consent}; the device marked online (409 device_session_mismatch if deactivated)
//   POST /offline *                 -> {}; the device marked offline
//   POST /logout *                  -> {}; the device deactivated and the token revoked
//   GET  /devices *                 -> [{id, name, client, status, hasSubscription, protocols}], active devices first
//   GET  /devices/{id}/profile *    -> the profile set for the account (403 entitlement_required, 404 profile_missing)
//   GET  /usage *                   -> {available, partial, truncated, missing_sources, protocols, updated_at, window_from, window_until}
//   POST /research * {version, dropped, events} -> {accepted, consent} (409 research_consent_required without consent)
//   POST /route/decision * {ranked, revision, route_id, region, protocol, probes:[{route_id, milliseconds}]}
//        -> {route_id, revision (= revision + 1), server_id, country, protocol, candidates:[{id, server_id, country, protocol}]}
//        Candidates are the nodes of the account's profile (id = node name; "server_id", "country", "available" fields)
//        that the chosen route_id names, or with "auto" those in a fallback group of the "VPN" select group, within the
//        chosen region and protocol, in profile order. The choice is the best-ranked candidate not yet reported failed
//        (a sample of 5000 ms or more marks a route failed for this device); ranked [] keeps the last ranking.
//   POST /mesh/{action} *           -> the room (Room, Name, Device, Ip, Owner, FileKeysSupported, Members, Invite, ...);
//        create {name}, invite, join {invite}, state, remove {device}, leave, dissolve, lease {grant}, file-key {grant, filePin}
//   GET  /shop                      -> {available, offers:[{id, name, kind, quotaBytes, unlimited}]}
// Test-only calls (nothing in the product makes them):
//   POST /admin/users {email, password}   -> {id}; a new account has no plan and cannot connect
//   POST /admin/plan {email, plan, state?, profile?} -> {}
//        plan is a shop offer id; state defaults to "active" (the only state that grants connection)
//   POST /admin/consent {email, granted}  -> {}; research consent for the account
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace TellaDex.Stubs;

public static class AccountService {
    public static void Main(string[] args) {
        var app = Create(args.Length > 0 ? args[0] : "http://127.0.0.1:5080");
        app.Start();
        Console.WriteLine("account service stand-in on " + string.Join(", ", app.Urls));
        app.WaitForShutdown();
    }

    /// <summary>
    /// Builds the server on the given address (port 0 picks a free one; app.Urls tells which after start).
    /// </summary>
    public static WebApplication Create(string url) {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var state = new State();
        app.MapPost("/admin/users", (JsonObject body) => state.Run(() => state.AddUser(Text(body, "email"), Text(body, "password"))));
        app.MapPost("/admin/plan", (JsonObject body) => state.Run(() => state.SetPlan(body)));
        app.MapPost("/admin/consent", (JsonObject body) => state.Run(() => state.User(Text(body, "email")).Consent = body["granted"]?.GetValue<bool>() == true));
        app.MapPost("/login", (JsonObject body) => state.Run(() => state.Login(body)));
        app.MapGet("/shop", () => state.Run(() => new { available = true, offers = State.Offers }));
        app.MapGet("/account", (HttpContext c) => state.Run(c, s => state.Account(s)));
        app.MapPost("/heartbeat", (HttpContext c) => state.Run(c, s => {
            if (s.Device.Status != "active") throw new Failure(409, "device_session_mismatch", "本机设备已被停用，请重新登录。");
            s.Device.Online = true;
            return new { consent = state.Consent(s.User) };
        }));
        app.MapPost("/offline", (HttpContext c) => state.Run(c, s => { s.Device.Online = false; return new { }; }));
        app.MapPost("/logout", (HttpContext c) => state.Run(c, s => {
            s.Device.Status = "revoked";
            s.Device.Online = false;
            state.Sessions.Remove(s.Token);
            return new { };
        }));
        app.MapGet("/devices", (HttpContext c) => state.Run(c, s => state.Devices.Where(d => d.UserId == s.User.Id).OrderBy(d => d.Status != "active")
            .Select(d => new { id = d.Id, name = d.Name, client = d.Client, status = d.Status, hasSubscription = s.User.CanConnect,
                protocols = State.Routes(s.User.Profile, "auto", "auto", "auto").Select(r => Text(r, "protocol")).Distinct() })));
        app.MapGet("/devices/{id}/profile", (HttpContext c, string id) => state.Run(c, s => {
            if (!state.Devices.Any(d => d.Id == id && d.UserId == s.User.Id)) throw new Failure(404, "device_not_found", "设备不属于此账号。");
            if (!s.User.CanConnect) throw new Failure(403, "entitlement_required", "账户套餐不能连接，请在官网检查套餐状态。");
            return s.User.Profile?.DeepClone() ?? throw new Failure(404, "profile_missing", "账户尚未分配航线配置。");
        }));
        app.MapGet("/usage", (HttpContext c) => state.Run(c, s => new Dictionary<string, object> {
            ["available"] = s.User.CanConnect, ["partial"] = false, ["truncated"] = false, ["missing_sources"] = Array.Empty<string>(),
            ["protocols"] = Array.Empty<object>(), ["updated_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["window_from"] = s.User.Created.ToString("O"), ["window_until"] = DateTimeOffset.UtcNow.ToString("O")
        }));
        app.MapPost("/research", (HttpContext c, JsonObject body) => state.Run(c, s => {
            if (!s.User.Consent) throw new Failure(409, "research_consent_required", "未授权网络优化数据。");
            int accepted = (body["events"] as JsonArray)?.Count ?? 0;
            s.User.ResearchEvents += accepted;
            return new { accepted, consent = state.Consent(s.User) };
        }));
        app.MapPost("/route/decision", (HttpContext c, JsonObject body) => state.Run(c, s => state.Decide(s, body)));
        app.MapPost("/mesh/{action}", (HttpContext c, string action, JsonObject body) => state.Run(c, s => state.Mesh(s, action, body, c.Request.Host.Host)));
        return app;
    }

    internal static string Text(JsonNode? node, string key) => node?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    internal static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    internal sealed class Failure(int status, string code, string message) : Exception(message) {
        public int Status { get; } = status;
        public string Code { get; } = code;
    }

    internal sealed class User {
        public string Id = "", Email = "", Password = "", Plan = "", PlanState = "none";
        public DateTimeOffset Created = DateTimeOffset.UtcNow;
        public bool Consent;
        public long ResearchEvents;
        public JsonObject? Profile;
        public bool CanConnect => Plan != "" && PlanState == "active";
    }

    internal sealed class Device {
        public string Id = "", UserId = "", Name = "", Client = "", Status = "active", Grant = "", FilePin = "";
        public bool Online;
        public long GrantUntil, FileUntil;
        public int Revision;
        public List<string> Ranking = [];
        public HashSet<string> Failed = [];
    }

    internal sealed class Room {
        public string Id = "", Name = "", Owner = "", Credential = "";
        public List<string> Members = [];
        public Dictionary<string, DateTimeOffset> Invites = [];
    }

    internal sealed record Offer(string Id, string Name, string Kind, long? QuotaBytes, bool Unlimited);

    internal sealed record Caller(string Token, User User, Device Device);
}
