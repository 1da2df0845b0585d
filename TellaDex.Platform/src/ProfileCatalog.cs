using System.Text.Json;
using System.Text.Json.Nodes;
using TellaDex.Contracts;

namespace TellaDex.Platform;

/// <summary>
/// Holds the loaded device profile (a proxy-core configuration: proxies, proxy-groups, rules, dns)
/// and the routes it offers: one automatic entry, then one route per node. A node's name is its
/// route id, because the core addresses nodes by name; its optional "country", "server_id" and
/// "route_id" fields carry the account service's route identity, and "available" false hides it.
/// </summary>
public sealed class ProfileCatalog
{
    private JsonObject? _profile;

    public IReadOnlyList<RouteInfo> Routes { get; private set; } = [];

    public bool HasProfile => _profile is not null;

    /// <summary>
    /// A copy, so a caller holding it keeps the profile it read even after a later Load.
    /// </summary>
    public JsonObject NativeProfile => (JsonObject?)_profile?.DeepClone()
        ?? throw new ProfileException("profile_missing", "请先登录同步或导入设备配置");

    public void Load(byte[] json) => Load(Parse(json));

    public void Load(JsonObject profile)
    {
        // Every node needs a unique, non-empty name without control characters and a type;
        // anything else leaves the loaded profile as it was.
        if (profile["proxies"] is not JsonArray { Count: > 0 } nodes)
        {
            throw new ProfileException("invalid_profile", "配置中没有可用节点");
        }
        var routes = new List<RouteInfo> { new() { Id = "auto", Name = "自动选择", IsAutomatic = true } };
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in nodes)
        {
            var name = item is JsonObject node ? Text(node, "name") : "";
            if (item is not JsonObject source || name.Length is 0 or > 200 || name.Any(char.IsControl)
                || !names.Add(name) || Text(source, "type").Length == 0)
            {
                throw new ProfileException("invalid_profile", "配置中的节点名称或类型无效");
            }
            var country = Text(source, "country").ToUpperInvariant();
            routes.Add(new RouteInfo
            {
                Id = name,
                Name = name,
                Protocol = Protocol(source),
                CountryCode = country.Length == 2 && country.All(char.IsAsciiLetterUpper) ? country : "",
                ServerId = Text(source, "server_id"),
                RouteId = Text(source, "route_id"),
                Available = source["available"] is not JsonValue flag || !flag.TryGetValue(out bool available) || available
            });
        }
        _profile = (JsonObject)profile.DeepClone();
        Routes = routes.ToArray();
    }

    public void Clear()
    {
        _profile = null;
        Routes = [];
    }

    /// <summary>
    /// "auto" or the id of a listed node; any other id is refused.
    /// </summary>
    public ConnectionOptions ResolveSelection(ConnectionOptions options, string routeId)
    {
        if (routeId != "auto" && !Routes.Any(route => !route.IsAutomatic && route.Id == routeId))
        {
            throw new ProfileException("route_not_found", "所选航线不在当前配置中");
        }
        return options with { RouteId = routeId };
    }

    /// <summary>
    /// Keeps the chosen route across a reload: the same id, else the node with the same account
    /// route id, else automatic selection.
    /// </summary>
    public ConnectionOptions ResolveSelection(ConnectionOptions options, IReadOnlyList<RouteInfo> previousRoutes)
    {
        if (options.RouteId == "auto" || Routes.Any(route => !route.IsAutomatic && route.Id == options.RouteId))
        {
            return options;
        }
        var previous = previousRoutes.FirstOrDefault(route => !route.IsAutomatic && route.Id == options.RouteId);
        var moved = previous is { RouteId.Length: > 0 }
            ? Routes.FirstOrDefault(route => !route.IsAutomatic && route.RouteId == previous.RouteId)
            : null;
        return options with { RouteId = moved?.Id ?? "auto" };
    }

    public static JsonObject Parse(byte[] json)
    {
        try
        {
            return JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { MaxDepth = 64 }) as JsonObject
                ?? throw new ProfileException("invalid_profile", "配置必须是 JSON 对象");
        }
        catch (JsonException)
        {
            throw new ProfileException("invalid_profile", "配置不是有效的 JSON");
        }
    }

    /// <summary>
    /// The stored form of an imported profile, read back at start-up by its "source".
    /// </summary>
    public static byte[] Persist(JsonElement source) =>
        JsonSerializer.SerializeToUtf8Bytes(new JsonObject { ["source"] = "import", ["profile"] = JsonNode.Parse(source.GetRawText()) });

    /// <summary>
    /// "" when the key is missing or its value is not a string.
    /// </summary>
    public static string Text(JsonObject? value, string key) =>
        value?[key] is JsonValue item && item.TryGetValue(out string? text) ? text : "";

    private static string Protocol(JsonObject node) => Text(node, "type").ToLowerInvariant() switch
    {
        "trojan" => "Trojan",
        "hysteria2" => "Hysteria2",
        "vless" when node["reality-opts"] is JsonObject => "REALITY",
        "wireguard" when node["amnezia-wg-option"] is JsonObject => "AmneziaWG",
        var type => type.ToUpperInvariant()
    };
}
