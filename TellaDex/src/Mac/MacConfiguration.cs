/*
 * Validates a downloaded proxy profile held as JSON and turns it into a local configuration with
 * loopback-only listeners, a secret-protected controller, no stored selections, and TUN only when
 * requested. BuildConfiguration checks ports and options, then passes nodes to ValidateNode,
 * groups to ValidateGroups (which uses ReachesDirect and RejectCycle), DNS to ValidateDns and
 * rules to BuildRules. Each of these throws ProfileException on the first unsupported input.
 * ProfileCatalog maps the requested protocol and route id onto node names. The output adds a
 * generated selection group whose first member is the chosen node or the automatic group, and
 * BuildRules sends every proxied rule to that group.
 */
using System.Net;
using System.Text.Json.Nodes;
using TellaDex.Contracts;
using TellaDex.Platform;

namespace TellaDex.Mac;

public static class MacConfiguration
{
    /// <summary>
    /// Name of the generated select group that BuildRules targets and that the profile's "VPN"
    /// group is rewritten to point at; profile nodes and groups may not use it.
    /// </summary>
    public const string SelectionGroup = "TellaDex VPN";
    /// <summary>
    /// Name given to the copy of the profile's fallback group, after its members are filtered down
    /// to protocol-compatible nodes.
    /// </summary>
    private const string AutomaticGroup = "TellaDex 自动备用";

    public static JsonObject BuildConfiguration(JsonObject profile, ConnectionOptions options, int mixedPort, int apiPort, string secret)
    {
        // Both ports must be in 1024–65535 and differ, and the secret needs at least 32
        // characters; mixedPort 7890 with apiPort 7890 is rejected.
        if (mixedPort is < 1024 or > 65535 || apiPort is < 1024 or > 65535 || mixedPort == apiPort || secret.Length < 32)
            throw new ProfileException("invalid_local_endpoints", "客户端本地连接参数无效");
        if (!Enum.IsDefined(options.Mode)) throw new ProfileException("invalid_options", "连接方式无效");
        if (options.AllowLan) throw new ProfileException("lan_not_ready", "局域网绕行尚未验证");
        if (options.AlwaysProtect) throw new ProfileException("always_protect_not_ready", "持续连接保护尚未就绪");
        if (options.Routing is not ("server" or "global")) throw new ProfileException("invalid_routing_mode", "分流模式无效");
        // HasItems treats an empty object or array as absent, but any other non-null value, such
        // as a string, counts as present and is rejected.
        if (HasItems(profile["proxy-providers"]) || HasItems(profile["rule-providers"]))
            throw new ProfileException("providers_not_supported", "当前版本不加载远程规则或节点集合");
        var catalog = new ProfileCatalog();
        catalog.Load(profile);
        var nodes = (JsonArray)profile["proxies"]!;
        var nodeNames = nodes.OfType<JsonObject>().Select(node => ProfileCatalog.Text(node, "name")).ToHashSet(StringComparer.Ordinal);
        // "auto" is reserved alongside the two group names; names are compared ordinally, so case
        // differences do not collide.
        if (nodeNames.Contains(SelectionGroup) || nodeNames.Contains(AutomaticGroup) || nodeNames.Contains("auto"))
            throw new ProfileException("reserved_node_name", "节点名称与客户端保留名称冲突");
        foreach (var node in nodes.OfType<JsonObject>()) ValidateNode(node);
        var groups = ValidateGroups(profile["proxy-groups"] as JsonArray, nodeNames);
        // The profile must contain a select group named "VPN" with at least one member; those
        // members are searched for the fallback list.
        if (!groups.TryGetValue("VPN", out var automatic) || ProfileCatalog.Text(automatic, "type") != "select" || automatic["proxies"] is not JsonArray { Count: > 0 } automaticMembers)
            throw new ProfileException("automatic_policy_missing", "配置缺少官网提供的 VPN 航线选择策略");
        // Members that are node names map to null and are skipped, so the first member that names
        // a fallback group wins.
        var fallback = automaticMembers.Select(Text).Select(name => groups.GetValueOrDefault(name)).FirstOrDefault(group =>
            group is not null && ProfileCatalog.Text(group, "type") == "fallback");
        if (fallback?["proxies"] is not JsonArray verifiedRaw)
            throw new ProfileException("automatic_policy_missing", "配置缺少经过验证的自动备用航线清单");
        var verified = verifiedRaw.Select(Text).ToList();
        // The fallback group may list only concrete nodes, not other groups, DIRECT or REJECT.
        if (verified.Any(name => !nodeNames.Contains(name))) throw new ProfileException("invalid_automatic_policy", "自动备用仅能引用配置中的具体节点");
        var protocol = NormalizeProtocol(options.Protocol);
        // When the requested protocol is "auto", the || short-circuits and route protocols are
        // never normalized; otherwise "hy2" becomes "hysteria2" and only hysteria2 routes remain.
        var compatible = catalog.Routes.Where(route => !route.IsAutomatic && (protocol == "auto" || NormalizeProtocol(route.Protocol) == protocol)).Select(route => route.Name).ToHashSet(StringComparer.Ordinal);
        // Keeps the fallback's own order but drops incompatible nodes, so the list can become
        // empty here.
        verified = verified.Where(compatible.Contains).ToList();
        string selectedNode;
        // "auto" needs at least one surviving fallback node; any other id is resolved through the
        // catalog to a node that must also be compatible.
        if (options.RouteId == "auto")
        {
            if (verified.Count == 0) throw new ProfileException("no_verified_automatic_route", "所选协议暂没有已验证的自动备用航线，请手动选择节点");
            selectedNode = AutomaticGroup;
        }
        else
        {
            var selectedName = catalog.Routes.FirstOrDefault(route => !route.IsAutomatic && route.Id == options.RouteId)?.Name;
            if (selectedName is null || !nodeNames.Contains(selectedName) || !compatible.Contains(selectedName)) throw new ProfileException("route_protocol_mismatch", "所选节点与协议不匹配或已不可用");
            selectedNode = selectedName;
        }
        var groupArray = new JsonArray();
        foreach (var group in groups.Values)
        {
            var cloned = (JsonObject)group.DeepClone();
            // The profile's VPN group is reduced to the single selection group, so rules or DNS
            // detours that name VPN follow the user's choice.
            if (ProfileCatalog.Text(cloned, "name") == "VPN") cloned["proxies"] = Strings([SelectionGroup]);
            groupArray.Add(cloned);
        }
        // The automatic group is added only when nodes survived filtering, and it keeps the
        // fallback's other fields such as url and interval.
        if (verified.Count > 0)
        {
            var cloned = (JsonObject)fallback!.DeepClone();
            cloned["name"] = AutomaticGroup;
            cloned["proxies"] = Strings(verified);
            groupArray.Add(cloned);
        }
        // With fallback nodes present, compatible nodes A and B and B selected, the order ends as
        // [B, automatic group, A]; the selected entry is removed and reinserted first.
        var selectOrder = new List<string>();
        if (verified.Count > 0) selectOrder.Add(AutomaticGroup);
        selectOrder.AddRange(nodeNames.Where(compatible.Contains));
        selectOrder.Remove(selectedNode);
        selectOrder.Insert(0, selectedNode);
        groupArray.Add(new JsonObject { ["name"] = SelectionGroup, ["type"] = "select", ["proxies"] = Strings(selectOrder) });
        // Only ipv6 and the validated dns, proxies and rules come from the profile; listener,
        // controller, logging, CORS and persistence settings are fixed here.
        var root = new JsonObject
        {
            ["mixed-port"] = mixedPort, ["allow-lan"] = false, ["bind-address"] = "127.0.0.1", ["mode"] = "rule",
            ["ipv6"] = profile["ipv6"]?.DeepClone() ?? JsonValue.Create(false),
            ["log-level"] = "silent", ["external-controller"] = "127.0.0.1:" + apiPort, ["secret"] = secret,
            ["external-controller-cors"] = new JsonObject { ["allow-origins"] = new JsonArray(), ["allow-private-network"] = false },
            ["profile"] = new JsonObject { ["store-selected"] = false, ["store-fake-ip"] = false },
            ["tun"] = new JsonObject { ["enable"] = false },
            ["dns"] = ValidateDns(profile["dns"] as JsonObject, nodeNames, groups.Keys),
            ["proxies"] = nodes.DeepClone(),
            ["proxy-groups"] = groupArray,
            ["rules"] = BuildRules(profile["rules"] as JsonArray, options.Routing, nodeNames, groups.Keys)
        };
        if (options.Mode == ConnectionMode.Tun)
        {
            root["ipv6"] = true;
            root["tun"] = TunOptions("utun42", true);
            // ValidateDns always returns an object, so this cast holds even when the profile had
            // no dns section.
            var dns = root["dns"]!.AsObject();
            dns["enable"] = true;
            dns["fake-ip-range"] = "198.18.0.1/16";
            foreach (var server in new[] { "nameserver", "fallback" })
            {
                if (dns[server] is JsonArray array)
                    dns[server] = Strings(array.Select(Text).Select(item => item.Contains('#') ? item : item + "#VPN"));
            }
        }
        return root;
    }

    /// <summary>
    /// Accepts only "utun" plus one to four digits and throws ArgumentException rather than
    /// ProfileException; the result turns on auto-route, strict-route and hijacking of port 53 over
    /// UDP and TCP.
    /// </summary>
    internal static JsonObject TunOptions(string device, bool enabled)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(device, "^utun[0-9]{1,4}$"))
            throw new ArgumentException("Invalid utun name");
        return new JsonObject
        {
            ["enable"] = enabled, ["device"] = device, ["stack"] = "gvisor", ["auto-route"] = true,
            ["auto-detect-interface"] = true, ["strict-route"] = true, ["mtu"] = 1500,
            ["dns-hijack"] = new JsonArray("any:53", "tcp://any:53"),
            ["inet6-address"] = new JsonArray("fdfe:dcba:9876::1/126")
        };
    }

    /// <summary>
    /// Runs two passes: the first checks each group's shape and builds a name-keyed dictionary, and
    /// the second resolves members, which requires every group name to be known already.
    /// </summary>
    private static Dictionary<string, JsonObject> ValidateGroups(JsonArray? rawGroups, HashSet<string> nodes)
    {
        var result = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        // A missing proxy-groups array or more than 100 groups is rejected.
        if (rawGroups is null || rawGroups.Count > 100) throw new ProfileException("invalid_groups", "航线策略格式无效");
        var allowed = new HashSet<string>(["name", "type", "proxies", "url", "interval", "lazy", "timeout", "max-failed-times", "disable-udp", "hidden", "icon", "expected-status", "tolerance"], StringComparer.Ordinal);
        foreach (var item in rawGroups)
        {
            if (item is not JsonObject group || group.Any(field => !allowed.Contains(field.Key))) throw new ProfileException("unsupported_group_options", "航线策略包含当前版本未支持的选项");
            var name = ProfileCatalog.Text(group, "name");
            // Names must have 1–200 characters with no control characters, must not clash with
            // nodes or reserved names, and TryAdd runs last so a duplicate name throws.
            if (name.Length is < 1 or > 200 || name.Any(char.IsControl) || nodes.Contains(name) || name is SelectionGroup or AutomaticGroup or "DIRECT" or "REJECT" || !result.TryAdd(name, group))
                throw new ProfileException("invalid_group_name", "航线策略名称无效或重复");
            var type = ProfileCatalog.Text(group, "type");
            if (type is not ("select" or "fallback" or "url-test")) throw new ProfileException("unsupported_group_type", "当前版本不支持该航线策略类型");
            // Each group needs 1–500 members; non-string members read as "" through Text and are
            // rejected.
            if (group["proxies"] is not JsonArray members || members.Count is < 1 or > 500 || members.Any(member => Text(member).Length == 0))
                throw new ProfileException("invalid_group_members", "航线策略没有有效成员");
            // The url is optional, but when present it must pass IsPublicHttps.
            if (group["url"] is not null && !IsPublicHttps(ProfileCatalog.Text(group, "url")))
                throw new ProfileException("unsafe_health_url", "航线检测地址必须是公开 HTTPS 地址");
        }
        foreach (var group in result.Values)
        {
            foreach (var member in group["proxies"]!.AsArray().Select(Text))
            {
                if (!nodes.Contains(member) && !result.ContainsKey(member) && member is not ("DIRECT" or "REJECT")) throw new ProfileException("unknown_group_member", "航线策略引用了不存在的节点");
            }
            // Only fallback and url-test groups are checked for a path to DIRECT through nested
            // groups; select groups may still include DIRECT directly.
            if (ProfileCatalog.Text(group, "type") is "fallback" or "url-test" && ReachesDirect(ProfileCatalog.Text(group, "name"), result, new HashSet<string>(StringComparer.Ordinal)))
                throw new ProfileException("direct_fallback_rejected", "自动备用策略中不能包含直连出口");
            RejectCycle(ProfileCatalog.Text(group, "name"), result, new HashSet<string>(StringComparer.Ordinal));
        }
        return result;
    }

    /// <summary>
    /// Depth-first search in which seen is shared across the whole search, so each group is
    /// expanded once and cycles end; nodes and REJECT return false.
    /// </summary>
    private static bool ReachesDirect(string name, Dictionary<string, JsonObject> groups, HashSet<string> seen)
    {
        if (name == "DIRECT") return true;
        if (!seen.Add(name) || !groups.TryGetValue(name, out var group)) return false;
        return ((JsonArray)group["proxies"]!).Select(Text).Any(member => ReachesDirect(member, groups, seen));
    }

    /// <summary>
    /// Path holds only the groups on the current chain and is popped on return, so two branches
    /// reaching one group pass but a group reaching itself throws.
    /// </summary>
    private static void RejectCycle(string name, Dictionary<string, JsonObject> groups, HashSet<string> path)
    {
        if (!groups.TryGetValue(name, out var group)) return;
        if (!path.Add(name)) throw new ProfileException("group_cycle", "航线策略存在循环引用");
        foreach (var member in ((JsonArray)group["proxies"]!).Select(Text)) RejectCycle(member, groups, path);
        path.Remove(name);
    }

    /// <summary>
    /// Walks every nested object and array, matching keys case-insensitively; "private-key" is
    /// allowed only in wireguard nodes.
    /// </summary>
    private static void ValidateNode(JsonObject node)
    {
        var type = ProfileCatalog.Text(node, "type");
        var blocked = new HashSet<string>(["certificate", "client-cert", "client-key", "ca", "ca-str", "script", "command", "post-up", "post-down"], StringComparer.OrdinalIgnoreCase);
        void Walk(JsonNode? current)
        {
            switch (current)
            {
                case JsonObject obj:
                    foreach (var field in obj)
                    {
                        if (blocked.Contains(field.Key) || (field.Key.Equals("private-key", StringComparison.OrdinalIgnoreCase) && type != "wireguard"))
                            throw new ProfileException("unsafe_node_options", "节点包含当前版本不允许的本地文件或命令选项");
                        Walk(field.Value);
                    }
                    break;
                case JsonArray array:
                    foreach (var item in array) Walk(item);
                    break;
            }
        }
        Walk(node);
        // dialer-proxy is checked only on the node's top level.
        if (node["dialer-proxy"] is not null) throw new ProfileException("proxy_chain_not_supported", "当前版本暂不加载自定义链式代理");
        // A wireguard node with an amnezia-wg-option object needs version exactly 3; a missing
        // version reads as null and is rejected.
        if (type == "wireguard" && node["amnezia-wg-option"] is JsonObject awg && awg["version"]?.GetValue<int>() != 3)
            throw new ProfileException("unsupported_amnezia_version", "当前基线仅支持 AmneziaWG v3");
    }

    private static JsonObject ValidateDns(JsonObject? source, HashSet<string> nodes, IEnumerable<string> groupNames)
    {
        // A profile without a dns section gets DNS disabled.
        if (source is null) return new JsonObject { ["enable"] = false };
        var allowed = new HashSet<string>(["enable", "ipv6", "enhanced-mode", "fake-ip-range", "fake-ip-range6", "fake-ip-filter", "fake-ip-filter-mode", "respect-rules", "nameserver", "default-nameserver", "proxy-server-nameserver", "fallback", "listen", "use-hosts", "use-system-hosts"], StringComparer.Ordinal);
        if (source.Any(field => !allowed.Contains(field.Key))) throw new ProfileException("unsupported_dns_options", "DNS 配置包含当前版本尚未支持的策略");
        if (source["fake-ip-filter-mode"] is not null && ProfileCatalog.Text(source, "fake-ip-filter-mode") is not ("blacklist" or "whitelist"))
            throw new ProfileException("unsupported_dns_options", "当前版本不加载 DNS 规则集合");
        // Filter patterns must be non-empty and contain no commas, colons or control characters.
        if (source["fake-ip-filter"] is JsonArray filters && filters.Select(Text).Any(pattern => pattern.Length == 0 || pattern.Contains(',') || pattern.Contains(':') || pattern.Any(char.IsControl)))
            throw new ProfileException("unsupported_dns_options", "当前版本不加载 DNS 规则集合");
        var groups = nodes.Concat(groupNames).ToHashSet(StringComparer.Ordinal);
        foreach (var key in new[] { "nameserver", "default-nameserver", "proxy-server-nameserver", "fallback" })
        {
            if (source[key] is null) continue;
            // Each server list must be an array of at most 32 entries.
            if (source[key] is not JsonArray array || array.Count > 32) throw new ProfileException("invalid_dns", "DNS 服务器格式无效");
            foreach (var server in array.Select(Text))
            {
                var parts = server.Split('#');
                var directBootstrap = key is "default-nameserver" or "proxy-server-nameserver" && parts.Length == 2 && parts[1] == "DIRECT";
                if (parts.Length > 2 || (parts.Length == 2 && parts[1] != "VPN" && !directBootstrap)) throw new ProfileException("unsafe_dns_detour", "业务 DNS 必须使用 VPN 航线；直连仅用于加密解析节点域名");
                var address = parts[0];
                if (directBootstrap && (!Uri.TryCreate(address, UriKind.Absolute, out var bootstrapUri) || bootstrapUri.Scheme is not ("https" or "tls") || !IPAddress.TryParse(bootstrapUri.Host.Trim('[', ']'), out _)))
                    throw new ProfileException("unsafe_dns_bootstrap", "节点域名解析须使用以 IP 为地址的加密 DNS，避免循环解析");
                // A plain entry is an IP literal or "system"; anything else must be a tcp, udp,
                // tls or https URI with a host and no user info.
                var validPlain = IPAddress.TryParse(address, out _) || address == "system";
                var validUri = !validPlain && Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme is "tcp" or "udp" or "tls" or "https" && uri.UserInfo.Length == 0 && uri.Host.Length > 0;
                if (!(validPlain || validUri) || server.Any(char.IsControl)) throw new ProfileException("invalid_dns", "DNS 服务器格式无效");
                if (parts.Length == 2 && !groups.Contains("VPN")) throw new ProfileException("invalid_dns_group", "DNS 航线引用无效");
            }
        }
        // The clone drops listen and turns off both hosts lookups whatever the profile set.
        var result = (JsonObject)source.DeepClone();
        result.Remove("listen");
        result["use-hosts"] = false;
        result["use-system-hosts"] = false;
        return result;
    }

    private static JsonArray BuildRules(JsonArray? rules, string routing, HashSet<string> nodes, IEnumerable<string> groups)
    {
        // The gstatic rule always comes first, so it takes precedence over every profile rule.
        var result = new JsonArray("DOMAIN,www.gstatic.com," + SelectionGroup);
        var targets = nodes.Concat(groups).Concat(["DIRECT", "REJECT"]).ToHashSet(StringComparer.Ordinal);
        if (rules is not null)
        {
            // More than 5000 rules are rejected.
            if (rules.Count > 5000) throw new ProfileException("too_many_rules", "规则数量超过限制");
            foreach (var raw in rules.Select(Text))
            {
                var parts = raw.Split(',').Select(part => part.Trim()).ToArray();
                var kind = parts.FirstOrDefault() ?? "";
                // Profile MATCH rules are validated but dropped; a single MATCH to the selection
                // group is appended after the loop.
                if (kind == "MATCH")
                {
                    if (parts.Length != 2 || !targets.Contains(parts[1])) throw new ProfileException("invalid_rule", "默认航线规则无效");
                    continue;
                }
                var safeTypes = new HashSet<string>(["DOMAIN", "DOMAIN-SUFFIX", "DOMAIN-KEYWORD", "IP-CIDR", "NETWORK", "IP-CIDR6", "DST-PORT"], StringComparer.Ordinal);
                // Only the listed types are accepted, with 3 or 4 fields; a fourth is allowed only
                // as "no-resolve" on IP-CIDR or IP-CIDR6, so "GEOIP,CN,DIRECT" is rejected.
                if (!safeTypes.Contains(kind) || parts.Length is < 3 or > 4 || parts[1].Length == 0 || !targets.Contains(parts[2]) ||
                    (parts.Length == 4 && (parts[3] != "no-resolve" || kind is not ("IP-CIDR" or "IP-CIDR6"))))
                    throw new ProfileException("unsupported_rule", "配置包含尚未支持或需要远程下载的规则");
                if (raw.Any(char.IsControl)) throw new ProfileException("invalid_rule", "航线规则格式无效");
                // Under global routing, DIRECT and REJECT rules are dropped so all traffic reaches
                // the final MATCH. Any other target is rewritten to the selection group, so
                // "DOMAIN-SUFFIX,example.com,HK" becomes "DOMAIN-SUFFIX,example.com,TellaDex VPN".
                if (routing == "global" && parts[2] is "DIRECT" or "REJECT") continue;
                // Under "server" routing, DIRECT and REJECT rules keep their target; the fields
                // are trimmed, so "DOMAIN, a.com ,X" becomes "DOMAIN,a.com,TellaDex VPN".
                parts[2] = parts[2] is "DIRECT" or "REJECT" ? parts[2] : SelectionGroup;
                result.Add(string.Join(',', parts));
            }
        }
        result.Add("MATCH," + SelectionGroup);
        return result;
    }

    /// <summary>
    /// Yields the string value or "" for anything else, including numbers and null.
    /// </summary>
    private static string Text(JsonNode? value) => value is JsonValue jsonValue && jsonValue.TryGetValue(out string? text) ? text : "";
    private static bool HasItems(JsonNode? value) => value is JsonObject obj ? obj.Count > 0 : value is JsonArray array ? array.Count > 0 : value is not null;
    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(value => JsonValue.Create(value)).ToArray());
    /// <summary>
    /// Input is trimmed and lower-cased before matching, so " HY2 " maps to "hysteria2"; "vless"
    /// maps to "reality", and unknown names throw.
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
    private static bool IsPublicHttps(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && !uri.IsLoopback &&
        !IPAddress.TryParse(uri.Host, out _) && uri.Host.Contains('.') && !uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
}
