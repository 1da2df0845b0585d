/*
 * Picks and connects one route from a loaded profile. Candidates are filtered locally, or rebuilt
 * from the list in a route decision after a retry. All candidates are timed through a temporary
 * probe session. A decision comes from the account service, or from LocalDecision when there is no
 * account, and is checked before connecting. After a failed connect, the attempt is cleaned up and
 * the route marked used. A new decision is then fetched with a higher revision and the loop runs
 * again, requiring the same candidate set as the first round.
 */
using System.Net.Http;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using TellaDex.Contracts;
using TellaDex.Platform;
namespace TellaDex.Mac;
internal static class MacRoutePlanner
{
    /// <summary>
    /// Accepts "auto" or exactly two uppercase ASCII letters: "US" passes, while "us", "USA" and
    /// null fail, since a null region makes the length test false.
    /// </summary>
    public static bool ValidRegion(string region) => region == "auto" || (region?.Length == 2 && region.All(c => c is >= 'A' and <= 'Z'));
    /// <summary>
    /// Only routes listed in a fallback group that is itself a member of the select group named
    /// "VPN" count as approved, and approval matters only when RouteId is "auto". Otherwise the
    /// route is chosen by its exact Id. Region and protocol filters are applied either way.
    /// </summary>
    public static IReadOnlyList<RouteInfo> LocalCandidates(JsonObject profile, ConnectionOptions options)
    {
        var catalog = new ProfileCatalog(); catalog.Load(profile);
        var groups = (profile["proxy-groups"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? [];
        JsonObject? select = groups.FirstOrDefault(g => ProfileCatalog.Text(g, "name") == "VPN" && ProfileCatalog.Text(g, "type") == "select");
        var members = (select?["proxies"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").ToHashSet(StringComparer.Ordinal) ?? [];
        var approved = groups.Where(g => members.Contains(ProfileCatalog.Text(g, "name")) && ProfileCatalog.Text(g, "type") == "fallback")
            .SelectMany(g => (g["proxies"] as JsonArray)?.Select(n => n?.GetValue<string>() ?? "") ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
        return [.. catalog.Routes.Where(r => !r.IsAutomatic && r.Available && (options.Region == "auto" || r.CountryCode == options.Region)
            && (options.Protocol == "auto" || Protocol(r.Protocol) == options.Protocol)
            && (options.RouteId == "auto" ? approved.Contains(r.Name) : r.Id == options.RouteId))];
    }
    /// <summary>
    /// Maps the two mixed-case protocol names to their lowercase keys, so candidate checks compare
    /// protocols in one form on both sides.
    /// </summary>
    public static string Protocol(string value) => value switch { "REALITY" => "reality", "AmneziaWG" => "amneziawg", _ => value.ToLowerInvariant() };
    /// <summary>
    /// Every entry sent in a decision must match a route LocalCandidates still yields for the same
    /// options, by id, server, country and protocol, and must appear only once. Any mismatch fails
    /// the whole list.
    /// </summary>
    public static IReadOnlyList<RouteInfo> ValidateCandidates(JsonObject profile, ConnectionOptions options, JsonArray candidates)
    {
        var catalog = new ProfileCatalog(); catalog.Load(profile);
        var local = LocalCandidates(profile, options).ToDictionary(r => r.Id, StringComparer.Ordinal);
        var result = new List<RouteInfo>(); var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in candidates)
        {
            if (node is not JsonObject item || !local.TryGetValue(ProfileCatalog.Text(item, "id"), out var route) || !seen.Add(route.Id)
                || route.ServerId != ProfileCatalog.Text(item, "server_id") || route.CountryCode != ProfileCatalog.Text(item, "country")
                || Protocol(route.Protocol) != ProfileCatalog.Text(item, "protocol"))
                throw new ProfileException("invalid_route_assignment", "服务器线路信息不一致，请重新连接");
            result.Add(route);
        }
        // A usable list holds between 1 and 64 routes; an empty or larger one is treated as no
        // route for the region.
        if (result.Count is 0 or > 64) throw new ProfileException("region_unavailable", "所选地区暂没有可用线路");
        return result;
    }
    public static async Task ConnectAsync(AccountApi? account, JsonObject profile, ConnectionOptions options,
        Action<string> progress, Action<RouteInfo, int> latency, Func<JsonObject, string, Task> connect, Func<Task> cleanup, CancellationToken ct)
    {
        // The decision, the candidate signature, the set of failed route ids and the revision all
        // carry across loop rounds. Once a connect has failed, reauthorized stays true.
        JsonObject? decision = null; string signature = ""; var used = new HashSet<string>(StringComparer.Ordinal); int revision = 0; bool reauthorized = false;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var candidates = decision is null ? LocalCandidates(profile, options) : ValidateCandidates(profile, options, decision["candidates"]?.AsArray()
                ?? throw new ProfileException("invalid_route_assignment", "服务器线路信息不完整，请重新连接"));
            if (candidates.Count == 0) throw new ProfileException("region_unavailable", "所选地区暂没有可用线路");
            var measured = new ConcurrentDictionary<string, RouteProbe>();
            progress("正在优化线路");
            // Probing runs in its own core session, started on the first candidate and queried for
            // each route by name.
            using var probe = await CoreSession.StartForProfileAsync(profile, candidates[0].Name, ct);
            // All timings share one 6 second budget, linked to the caller's token, and at most 16
            // probes run at once.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct); budget.CancelAfter(TimeSpan.FromSeconds(6));
            using var limit = new SemaphoreSlim(16);
            await Task.WhenAll(candidates.Select(async route =>
            {
                bool entered = false;
                try
                {
                    await limit.WaitAsync(budget.Token); entered = true;
                    var first = await probe.DelayAsync(route.Name, budget.Token);
                    var second = await probe.DelayAsync(route.Name, budget.Token);
                    // Each route needs two positive samples. Its reported latency is their integer
                    // mean, for example 120 and 141 give 130.
                    if (first <= 0 || second <= 0) throw new IOException("延迟样本无效");
                    measured[route.Id] = new RouteProbe(route.Id, [first, second]); latency(route, (first + second) / 2);
                }
                catch (HttpRequestException) { }
                catch (IOException) { }
                catch (OperationCanceledException) { }
                finally { if (entered) limit.Release(); }
            }));
            await probe.DisposeAsync();
            // The round fails if no route was timed, and also if the budget expired even when some
            // routes did answer.
            if (measured.IsEmpty || budget.IsCancellationRequested) throw new ProfileException("route_timeout", "线路优化超时");
            if (reauthorized)
            {
                // After a retry, the candidates rebuilt from the new decision must match, in order
                // and field for field, the list signed in the first round.
                var candidateSignature = JsonSerializer.Serialize(new JsonArray([.. candidates.Select(r => (JsonNode?)(r.Id + "|" + r.ServerId + "|" + r.CountryCode + "|" + Protocol(r.Protocol)))]));
                if (candidateSignature != signature) throw new ProfileException("profile_timeout", "线路候选在重新授权后发生了变化，请重新连接");
                // The decision fetched after the failed attempt is checked like the first one.
                ValidateDecision(decision!, candidates, measured.Keys.ToHashSet(StringComparer.Ordinal), used, revision);
            }
            else
            {
                // The service receives up to 16 measured ids, fastest first, plus the probes of
                // routes not yet tried.
                decision = account is null ? LocalDecision(candidates, measured.Values, used, revision) : await account.RouteDecisionAsync(measured.Values.OrderBy(s => s.Milliseconds.Average()).Select(s => s.RouteId).Take(16).ToArray(),
                    profile, options, revision, measured.Values.Where(s => !used.Contains(s.RouteId)).ToArray(), ct);
                ValidateDecision(decision, candidates, measured.Keys.ToHashSet(StringComparer.Ordinal), used, revision);
                signature = JsonSerializer.Serialize(new JsonArray([.. candidates.Select(r => (JsonNode?)(r.Id + "|" + r.ServerId + "|" + r.CountryCode + "|" + Protocol(r.Protocol)))]));
            }
            progress("正在连接服务器");
            // ValidateDecision has already confirmed that route_id names one of these candidates.
            var chosen = candidates.First(r => r.Id == decision!["route_id"]!.GetValue<string>());
            try { await connect(profile, chosen.Name); break; }
            catch (Exception ex) when (ex is IOException or HttpRequestException or System.Net.Sockets.SocketException or OperationCanceledException)
            {
                try { await cleanup(); }
                catch { throw new ProfileException("connect_cleanup_failed", "清理上一次尝试失败"); }
                used.Add(chosen.Id);
                // The next decision must carry this revision plus one. For example, after a failed
                // revision 1 it must be 2.
                revision = decision!["revision"]!.GetValue<int>();
                // The failed route is reported with a 5000 ms sample. The new decision is checked
                // on the next round, after fresh probing.
                decision = account is null ? LocalDecision(candidates, measured.Values, used, revision) : await account.RouteDecisionAsync([], profile, options, revision, [new RouteProbe(chosen.Id, [5000])], default);
                reauthorized = true;
            }
        }
    }
    /// <summary>
    /// Without an account (an imported profile) the route is decided here, in the shape the account
    /// service answers: the fastest measured candidate not tried yet.
    /// </summary>
    internal static JsonObject LocalDecision(IReadOnlyList<RouteInfo> candidates, IEnumerable<RouteProbe> measured, ISet<string> used, int revision)
    {
        // Ranks untried routes by mean sample. With averages 80 and 95 where the 80 ms route is
        // used, the 95 ms one wins.
        var route = measured.Where(s => !used.Contains(s.RouteId)).OrderBy(s => s.Milliseconds.Average())
            .Select(s => candidates.First(r => r.Id == s.RouteId)).FirstOrDefault()
            ?? throw new ProfileException("region_unavailable", "所选地区暂没有可用线路");
        // Returns revision plus one so that it passes ValidateDecision like a service answer.
        return new JsonObject
        {
            ["route_id"] = route.Id, ["revision"] = revision + 1, ["server_id"] = route.ServerId, ["country"] = route.CountryCode, ["protocol"] = Protocol(route.Protocol),
            ["candidates"] = new JsonArray([.. candidates.Select(r => (JsonNode?)new JsonObject { ["id"] = r.Id, ["server_id"] = r.ServerId, ["country"] = r.CountryCode, ["protocol"] = Protocol(r.Protocol) })])
        };
    }
    /// <summary>
    /// The decision must name a candidate that was timed this round and not tried before, with
    /// exactly the next revision and matching server, country and protocol.
    /// </summary>
    internal static void ValidateDecision(JsonObject decision, IReadOnlyList<RouteInfo> candidates, ISet<string> measured, ISet<string> used, int revision)
    {
        string chosen = ProfileCatalog.Text(decision, "route_id");
        var route = candidates.FirstOrDefault(r => r.Id == chosen);
        if (route is null || !measured.Contains(chosen) || used.Contains(chosen) || decision["revision"]?.GetValue<int>() != revision + 1
            || ProfileCatalog.Text(decision, "server_id") != route.ServerId || ProfileCatalog.Text(decision, "country") != route.CountryCode
            || ProfileCatalog.Text(decision, "protocol") != Protocol(route.Protocol))
            throw new ProfileException("invalid_route_assignment", "服务器分配的线路与本轮检测不一致");
    }
}
