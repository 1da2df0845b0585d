using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using TellaDex.Contracts;

namespace TellaDex.Platform;

/// <summary>
/// Plans a connection: measures the candidate routes, lets the account service pick one (or, for
/// an imported profile, takes the fastest), connects it, and moves to another route when HTTPS
/// does not get through.
/// </summary>
public static class RoutePlanner
{
    /// <summary>"auto" or a route group of up to 32 characters without control characters.</summary>
    public static bool ValidRegion(string region) => region is { Length: > 0 and <= 32 } && !region.Any(char.IsControl);

    /// <summary>The protocol key of a route's display name, e.g. "REALITY" gives "reality".</summary>
    public static string Protocol(string value) => value switch { "REALITY" => "reality", "AmneziaWG" => "amneziawg", _ => value.ToLowerInvariant() };

    public static async Task ConnectAsync(ConnectionEngine engine, RouteLatencyTester tester, AccountApi? account, JsonObject profile,
        ConnectionOptions options, Action<string> progress, Action<RouteLatency> latency, CancellationToken ct)
    {
        var catalog = new ProfileCatalog();
        catalog.Load(profile);
        var candidates = Candidates(profile, catalog, options);
        if (candidates.Count == 0) throw new ProfileException("region_unavailable", "所选地区暂没有可用线路");
        progress("正在检测航线延迟…");
        var measured = new ConcurrentDictionary<string, RouteProbe>(StringComparer.Ordinal);
        await tester.TestAsync(profile, candidates, result =>
        {
            latency(result);
            if (result is { State: LatencyState.Available, DelayMs: { } delay }) measured[result.RouteId] = new RouteProbe(result.RouteId, [delay]);
        }, ct, null).ConfigureAwait(false);
        if (measured.IsEmpty) throw new ProfileException("route_timeout", "没有航线通过延迟检测，请稍后重试");
        var used = new HashSet<string>(StringComparer.Ordinal);
        var revision = 0;
        var decision = account is null ? null : await account.RouteDecisionAsync(
            measured.Values.OrderBy(probe => probe.Milliseconds.Average()).Select(probe => probe.RouteId).Take(16).ToArray(),
            profile, options, revision, measured.Values.ToArray(), ct).ConfigureAwait(false);
        // Three attempts at most; only a route that failed its HTTPS check is given up for another.
        for (var attempt = 1; ; attempt++)
        {
            var chosen = decision is null
                ? candidates.Where(route => measured.ContainsKey(route.Id) && !used.Contains(route.Id)).MinBy(route => measured[route.Id].Milliseconds.Average())
                : Decided(decision, candidates, measured, used, revision);
            if (chosen is null) return;
            progress("正在连接服务器…");
            await engine.ConnectAsync(profile, options with { RouteId = chosen.Id }, catalog.Routes, ct).ConfigureAwait(false);
            var result = engine.Snapshot;
            if (result.State == ConnectionState.Connected || attempt == 3 || engine.HasActiveSession
                || result.ErrorCode is not ("egress_verification_failed" or "egress_verification_timeout"))
            {
                return;
            }
            used.Add(chosen.Id);
            if (decision is not null)
            {
                // The failed route goes back with a 5000 ms sample so the service moves away from it.
                revision++;
                decision = await account!.RouteDecisionAsync([], profile, options, revision, [new RouteProbe(chosen.Id, [5000])], ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Available routes in the chosen region and protocol: for "auto" the nodes of the VPN group's
    /// fallback lists, otherwise the chosen node.
    /// </summary>
    private static List<RouteInfo> Candidates(JsonObject profile, ProfileCatalog catalog, ConnectionOptions options)
    {
        var groups = (profile["proxy-groups"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? [];
        var vpn = groups.FirstOrDefault(group => ProfileCatalog.Text(group, "name") == "VPN" && ProfileCatalog.Text(group, "type") == "select");
        var members = (vpn?["proxies"] as JsonArray)?.Select(Name).ToHashSet(StringComparer.Ordinal) ?? [];
        var approved = groups.Where(group => members.Contains(ProfileCatalog.Text(group, "name")) && ProfileCatalog.Text(group, "type") == "fallback")
            .SelectMany(group => (group["proxies"] as JsonArray)?.Select(Name) ?? []).ToHashSet(StringComparer.Ordinal);
        return catalog.Routes.Where(route => !route.IsAutomatic && route.Available
            && (options.Region == "auto" || route.CountryCode == options.Region)
            && (options.Protocol == "auto" || Protocol(route.Protocol) == options.Protocol)
            && (options.RouteId == "auto" ? approved.Contains(route.Name) : route.Id == options.RouteId)).ToList();

        static string Name(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : "";
    }

    /// <summary>The service's choice must be a measured, untried candidate, carry the next revision
    /// and repeat that route's server, country and protocol.</summary>
    private static RouteInfo Decided(JsonObject decision, IReadOnlyList<RouteInfo> candidates, IDictionary<string, RouteProbe> measured,
        ISet<string> used, int revision)
    {
        var chosen = ProfileCatalog.Text(decision, "route_id");
        var route = candidates.FirstOrDefault(candidate => candidate.Id == chosen);
        if (route is null || !measured.ContainsKey(chosen) || used.Contains(chosen)
            || decision["revision"] is not JsonValue number || !number.TryGetValue(out int next) || next != revision + 1
            || ProfileCatalog.Text(decision, "server_id") != route.ServerId || ProfileCatalog.Text(decision, "country") != route.CountryCode
            || ProfileCatalog.Text(decision, "protocol") != Protocol(route.Protocol))
        {
            throw new ProfileException("invalid_route_assignment", "服务器分配的线路与本轮检测不一致");
        }
        return route;
    }
}
