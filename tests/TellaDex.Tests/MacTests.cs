/*
 * Exercises the macOS build through an extern alias, so its TellaDex.Mac and TellaDex.Platform
 * types sit beside the shared contracts without name clashes. Each test builds its input from
 * fixed JSON and checks one piece. The pieces are generated core configurations that the bundled
 * core binary accepts, local route planning and its validation, release-feed selection, mesh state
 * parsing that carries fields over from a previous state, per-field preference fallback, and mesh
 * lease checks with the core argument list. Tests share no state, and each one parses a fresh
 * profile.
 */
extern alias mac;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using mac::TellaDex.Mac;
using TellaDex.Contracts;
using MacPlatform = mac::TellaDex.Platform;

namespace TellaDex.Tests;

public class MacTests
{
    // The profile shape the website hands out, as in the Mac self-test fixture: one node, a "VPN"
    // select group and the fallback group it names.
    private static JsonObject Profile() => JsonNode.Parse("""
        {"proxies":[{"name":"Runtime fixture","type":"trojan","server":"example.invalid","port":443,"password":"synthetic-runtime-only","sni":"example.invalid"}],
         "proxy-groups":[{"name":"VPN","type":"select","proxies":["Approved"]},{"name":"Approved","type":"fallback","proxies":["Runtime fixture"],"url":"https://www.gstatic.com/generate_204","interval":300}],
         "rules":["MATCH,VPN"],
         "dns":{"enable":true,"nameserver":["https://1.1.1.1/dns-query#VPN"],"proxy-server-nameserver":["https://1.1.1.1/dns-query#DIRECT"]}}
        """)!.AsObject();

    [Fact]
    public async Task MacConfigurationBuildsProxyAndTunConfigsTheCoreAccepts()
    {
        // The core binary must sit next to the test assembly under a core folder, because the test
        // runs it for real.
        var core = Path.Combine(AppContext.BaseDirectory, "core", "mihomo");
        // One unique temporary directory holds both generated files and is the core's -d
        // directory. The finally block removes it even when an assertion fails.
        var directory = Directory.CreateTempSubdirectory("telladex-mac-").FullName;
        try
        {
            foreach (var mode in new[] { ConnectionMode.Proxy, ConnectionMode.Tun })
            {
                var path = Path.Combine(directory, mode + ".json");
                // Profile() is called again for each mode, so whatever BuildConfiguration does to
                // its input in one pass cannot affect the other.
                var configuration = MacConfiguration.BuildConfiguration(Profile(), new ConnectionOptions { Mode = mode }, 18880, 18881, new string('x', 64));
                await File.WriteAllBytesAsync(path, JsonSerializer.SerializeToUtf8Bytes(configuration));
                var start = new ProcessStartInfo(core) { RedirectStandardOutput = true, RedirectStandardError = true };
                // ArgumentList passes each piece as its own argument, so a temp path with spaces
                // needs no manual quoting.
                foreach (var argument in new[] { "-t", "-d", directory, "-f", path }) start.ArgumentList.Add(argument);
                using var process = Process.Start(start)!;
                // Standard error is read as a task started before standard output is drained, so
                // neither pipe can fill up and block the process while the other is awaited. Its
                // text becomes the failure message.
                var errors = process.StandardError.ReadToEndAsync();
                await process.StandardOutput.ReadToEndAsync();
                // WaitAsync bounds the wait at 20 seconds, turning a hung core into a
                // TimeoutException instead of a stuck test run.
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
                Assert.True(process.ExitCode == 0, mode + ": " + await errors);
                // Only Tun mode may produce tun.enable true. In Proxy mode, a missing tun object
                // or an enable of false both count as disabled.
                Assert.Equal(mode == ConnectionMode.Tun, (bool?)configuration["tun"]?["enable"] == true);
            }
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void MacRoutePlannerPlansAnImportedProfileWithoutAccount()
    {
        var profile = Profile();
        var options = new ConnectionOptions();
        // With default options and no account, the profile's single proxy becomes exactly one
        // candidate.
        var candidates = MacRoutePlanner.LocalCandidates(profile, options);
        var route = Assert.Single(candidates);
        Assert.Equal("Runtime fixture", route.Name);
        // The route is given two latency samples, 40 and 60, under its own id.
        var measured = new[] { new MacPlatform.RouteProbe(route.Id, [40, 60]) };
        var used = new HashSet<string>();
        // The same used set and final argument 3 go to ValidateDecision, together with the set of
        // measured route ids.
        var decision = MacRoutePlanner.LocalDecision(candidates, measured, used, 3);
        // The local decision passes the same checks as an account service decision.
        MacRoutePlanner.ValidateDecision(decision, candidates, new HashSet<string> { route.Id }, used, 3);
        // Feeding the decision's own candidates array back through ValidateCandidates must yield
        // the list LocalCandidates built, so the candidates survive the JSON round trip.
        Assert.Equal(candidates, MacRoutePlanner.ValidateCandidates(profile, options, decision["candidates"]!.AsArray()));
        // A retry never goes back to a route that already failed.
        used.Add(route.Id);
        // With the only route in used, no candidate is left, and the planner throws
        // region_unavailable rather than returning an empty decision.
        Assert.Equal("region_unavailable", Assert.Throws<MacPlatform.ProfileException>(() => MacRoutePlanner.LocalDecision(candidates, measured, used, 4)).Code);
    }

    [Fact]
    public void MacRoutePlannerRejectsCandidatesThatDifferFromTheProfile()
    {
        var profile = Profile();
        var route = MacRoutePlanner.LocalCandidates(profile, new ConnectionOptions())[0];
        // The candidate matches the real route in id, country and protocol and differs only in
        // server_id, which alone is enough for rejection.
        var candidate = new JsonObject { ["id"] = route.Id, ["server_id"] = route.ServerId + "-other", ["country"] = route.CountryCode, ["protocol"] = "trojan" };
        Assert.Equal("invalid_route_assignment", Assert.Throws<MacPlatform.ProfileException>(() =>
            MacRoutePlanner.ValidateCandidates(profile, new ConnectionOptions(), new JsonArray(candidate))).Code);
        // An empty candidate array is a separate failure, region_unavailable, not
        // invalid_route_assignment.
        Assert.Equal("region_unavailable", Assert.Throws<MacPlatform.ProfileException>(() =>
            MacRoutePlanner.ValidateCandidates(profile, new ConnectionOptions(), new JsonArray())).Code);
        // A region filter that the single node does not match yields an empty list here, whereas
        // ValidateCandidates throws on an empty array.
        Assert.Empty(MacRoutePlanner.LocalCandidates(profile, new ConnectionOptions { Region = "JP" }));
    }

    /// <summary>
    /// Builds one non-draft release entry with an arm64 zip and a SHA256SUMS.txt asset. Each asset
    /// is uploaded, has size 10 and carries a fixed 64-character sha256 digest.
    /// </summary>
    private static string Release(string version, bool prerelease)
    {
        // The $$ raw string makes {{ }} the interpolation marks, so the JSON's single braces stay
        // literal.
        string Asset(string name) => $$"""{"name":"{{name}}","browser_download_url":"https://updates.example/downloads/macos/{{version}}/{{name}}","state":"uploaded","digest":"sha256:{{new string('a', 64)}}","size":10}""";
        return $$"""{"draft":false,"tag_name":"v{{version}}","prerelease":{{(prerelease ? "true" : "false")}},"body":"notes {{version}}","assets":[{{Asset($"TellaDex-{version}-osx-arm64.zip")}},{{Asset("SHA256SUMS.txt")}}]}""";
    }

    [Fact]
    public void MacUpdatesPicksTheNewestAllowedReleaseAndSkipsPreviewsWhenAsked()
    {
        // The feed is out of version order and mixes a stable 1.2.0, a 1.3.0-beta.1 prerelease, an
        // older 1.1.0 and a draft 9.0.0 with no assets. The draft must be skipped even though its
        // version is highest.
        var feed = Encoding.UTF8.GetBytes("[" + string.Join(",", Release("1.2.0", false), Release("1.3.0-beta.1", true), Release("1.1.0", false),
            """{"draft":true,"tag_name":"v9.0.0","prerelease":false,"assets":[]}""") + "]");
        var current = MacPlatform.ReleaseVersion.Parse("1.0.0")!;
        // With previews disallowed, the newest non-draft, non-prerelease release above 1.0.0 is
        // 1.2.0. Its package is the zip whose name carries the requested runtime id.
        var stable = MacUpdates.Parse(feed, current, "osx-arm64", false)!;
        Assert.Equal("1.2.0", stable.Version.ToString());
        Assert.Equal(new Uri("https://updates.example/downloads/macos/1.2.0/TellaDex-1.2.0-osx-arm64.zip"), stable.Package.Url);
        // Allowing previews picks 1.3.0-beta.1, which ranks above 1.2.0.
        Assert.Equal("1.3.0-beta.1", MacUpdates.Parse(feed, current, "osx-arm64", true)!.Version.ToString());
        // When the current version already equals the newest allowed release, Parse returns null
        // instead of offering it again.
        Assert.Null(MacUpdates.Parse(feed, MacPlatform.ReleaseVersion.Parse("1.2.0")!, "osx-arm64", false));
        // The release exists, but not for this architecture.
        Assert.Throws<IOException>(() => MacUpdates.Parse(feed, current, "osx-x64", false));
    }

    [Fact]
    public void ClientControllerParseMeshKeepsRelayAndLeaseFromThePreviousState()
    {
        var first = ClientController.ParseMesh(JsonNode.Parse("""
            {"Room":"room-0001","Name":"周末远航","Device":"dev-a","Ip":"10.238.1.2","Owner":true,"FileKeysSupported":true,"Expires":1700000100,
             "Relay":{"Mode":"quota","Quota":100,"Used":40,"Reserved":0,"Remaining":60,"Resets":1700100000,"Available":true},
             "Members":[{"Device":"dev-a","Name":"A","Ip":"10.238.1.2","Path":"本机"},{"Device":"dev-b","Name":"B","Ip":"10.238.1.3","FilePin":"pin","FileUntil":5}]}
            """)!.AsObject(), "已连接");
        // The Relay fields map positionally onto MeshRelayStatus: mode, quota 100, used 40,
        // reserved 0, remaining 60, reset time and availability.
        Assert.Equal(new MeshRelayStatus("quota", 100, 40, 0, 60, 1700100000, true), first.Relay);
        Assert.Equal(1700000100, first.LeaseUntil);
        // Member B has no Path, so it gets the default label, while member A keeps its own.
        Assert.Equal(new[] { "本机", "未知" }, first.Members!.Select(m => m.Path));
        // FilePin and FileUntil are read per member, with FileUntil as a long.
        Assert.Equal(("pin", 5L), (first.Members![1].FilePin, first.Members[1].FileUntil));
        // This payload lacks Relay, Expires, Members and Owner. Passing first as the previous
        // state carries Relay and LeaseUntil over, while Members comes back empty and Owner false
        // instead of being copied.
        var next = ClientController.ParseMesh(JsonNode.Parse("""{"Room":"room-0001","Device":"dev-a","Ip":"10.238.1.2"}""")!.AsObject(), "已加入，未连接", first);
        Assert.Equal(first.Relay, next.Relay);
        Assert.Equal(first.LeaseUntil, next.LeaseUntil);
        Assert.Empty(next.Members!);
        Assert.False(next.Owner);
    }

    [Fact]
    public void UiPreferencesParseFallsBackPerField()
    {
        // A fresh N-format GUID is 32 hex digits with no dashes and counts as a valid
        // LocalDeviceId, unlike the not-a-guid value used below.
        var id = Guid.NewGuid().ToString("N");
        // The second favorite is 201 characters long and is dropped alone, so the fallback works
        // per list element as well as per field.
        var kept = UiPreferences.Parse(Encoding.UTF8.GetBytes($$"""
            {"LocalDeviceId":"{{id}}","Theme":"dark","AutoCheckUpdates":false,"Favorites":["a","{{new string('x', 201)}}"],
             "Options":{"Mode":1,"RouteId":"tokyo","Region":"JP","Protocol":"trojan","Routing":"server"} }
            """));
        Assert.Equal((id, "dark", false), (kept.LocalDeviceId, kept.Theme, kept.AutoCheckUpdates));
        Assert.Equal(new[] { "a" }, kept.Favorites);
        // Mode 1 maps to ConnectionMode.Tun, and the valid route, region, protocol and routing
        // values all survive.
        Assert.Equal(new ConnectionOptions { Mode = ConnectionMode.Tun, RouteId = "tokyo", Region = "JP", Protocol = "trojan", Routing = "server" }, kept.Options);
        // LocalDeviceId and Theme each reset to their own default. Options comes back as a default
        // ConnectionOptions, so RouteId, Protocol and Routing are dropped along with the lowercase
        // Region instead of being kept field by field.
        var reset = UiPreferences.Parse(Encoding.UTF8.GetBytes("""
            {"LocalDeviceId":"not-a-guid","Theme":"blue","Options":{"Mode":0,"RouteId":"tokyo","Region":"jp","Protocol":"trojan","Routing":"server"}}
            """));
        Assert.Equal(("", "system"), (reset.LocalDeviceId, reset.Theme));
        Assert.Equal(new ConnectionOptions(), reset.Options);
    }

    [Fact]
    public void MacMeshChecksTheLeaseAndBuildsTheCoreArguments()
    {
        // The lease expires five minutes from now. The same lease pushed a further hour out is
        // rejected below.
        var expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300;
        JsonObject Lease(string ip) => new()
        {
            ["Room"] = "room-0001", ["Credential"] = Convert.ToBase64String(new byte[32]), ["Ip"] = ip, ["Endpoint"] = "tcp://relay.example:31001",
            ["Device"] = "dev-a", ["Grant"] = "grant-0001", ["Expires"] = expires
        };
        var lease = MacMesh.Parse(Lease("10.238.1.2"));
        // The interface name utun7 and the two ports feed the argument list, and the second port
        // becomes the loopback RPC portal.
        var arguments = MacMesh.Arguments(lease, "utun7", 40000, 40001);
        // Each flag's value is the element right after it, and the lease IP gains a /24 suffix.
        Assert.Equal("10.238.1.2/24", arguments[Array.IndexOf(arguments, "--ipv4") + 1]);
        Assert.Equal("tcp://relay.example:31001", arguments[Array.IndexOf(arguments, "--peers") + 1]);
        Assert.Equal("127.0.0.1:40001", arguments[Array.IndexOf(arguments, "--rpc-portal") + 1]);
        // The credential travels in the environment, never on the command line.
        Assert.DoesNotContain(Convert.ToBase64String(new byte[32]), arguments);
        Assert.Throws<IOException>(() => MacMesh.Parse(Lease("10.239.1.2")));
        // A record copy whose expiry is 65 minutes away fails Validate.
        Assert.Throws<IOException>(() => MacMesh.Validate(lease with { Expires = expires + 3600 }));
        // An interface named en0 is refused, while utun7 was accepted above.
        Assert.Throws<IOException>(() => MacMesh.Arguments(lease, "en0", 40000, 40001));
    }
}
