/*
 * Tests profile handling on the shared platform: loading a profile into ProfileCatalog, persisting
 * it in an envelope, resolving a route selection across reloads, and measuring route latency
 * through a running core. Profile builds a three-node fixture whose ports can point at local
 * listeners, which ProbeTarget and FreePort supply. The latency test changes the static
 * EgressHealthProbe.Targets and restores it in finally, so later tests see the original targets.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TellaDex.Contracts;
using TellaDex.Platform;

namespace TellaDex.Tests;

public class RoutesTests
{
    /// <summary>A device profile as the website hands it out: three nodes in two countries, the VPN
    /// select group and its verified fallback list.</summary>
    internal static JsonObject Profile(int tokyo = 1, int osaka = 1, int oregon = 1, string oregonType = "hysteria2") => JsonNode.Parse($$"""
        {
          "proxies": [
            {"name": "Tokyo 01", "type": "trojan", "server": "127.0.0.1", "port": {{tokyo}}, "password": "p", "country": "JP", "server_id": "srv-jp-1", "route_id": "jp-1"},
            {"name": "Osaka 01", "type": "vless", "server": "127.0.0.1", "port": {{osaka}}, "uuid": "u", "reality-opts": {"public-key": "k"}, "country": "jp", "server_id": "srv-jp-2", "route_id": "jp-2"},
            {"name": "Oregon 01", "type": "{{oregonType}}", "server": "127.0.0.1", "port": {{oregon}}, "password": "p", "country": "US", "server_id": "srv-us-1", "route_id": "us-1"}
          ],
          "proxy-groups": [
            {"name": "VPN", "type": "select", "proxies": ["Approved", "Tokyo 01"]},
            {"name": "Approved", "type": "fallback", "proxies": ["Tokyo 01", "Oregon 01"], "url": "https://www.gstatic.com/generate_204", "interval": 300}
          ],
          "rules": ["DOMAIN-SUFFIX,example.com,VPN", "IP-CIDR,10.0.0.0/8,DIRECT,no-resolve", "MATCH,VPN"],
          "dns": {"enable": true, "nameserver": ["https://1.1.1.1/dns-query#VPN"]}
        }
        """)!.AsObject();

    [Fact]
    public void ImportedProfileListsItsRoutesAndLoadsBackFromItsEnvelope()
    {
        // The profile goes through a real file, so Load is exercised on raw bytes rather than on
        // an already parsed object.
        var file = Path.Combine(Path.GetTempPath(), "telladex-profile-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, Profile().ToJsonString());
        try
        {
            var catalog = new ProfileCatalog();
            catalog.Load(File.ReadAllBytes(file));
            // Routes holds the profile's nodes plus one automatic entry, and filtering that entry
            // out leaves the three nodes in proxy order.
            var routes = catalog.Routes.Where(route => !route.IsAutomatic).ToArray();
            // Route ids are the proxy names, while RouteId carries the profile's route_id field.
            Assert.Equal(["Tokyo 01", "Osaka 01", "Oregon 01"], routes.Select(route => route.Id));
            // Osaka's lowercase jp comes back as JP.
            Assert.Equal(["JP", "JP", "US"], routes.Select(route => route.CountryCode));
            Assert.Equal(["Trojan", "REALITY", "Hysteria2"], routes.Select(route => route.Protocol));
            Assert.Equal("us-1", routes[2].RouteId);
            Assert.Single(catalog.Routes, route => route is { IsAutomatic: true, Id: "auto" });

            using var source = JsonDocument.Parse(File.ReadAllBytes(file));
            // Persist wraps the raw profile in an envelope and Parse reads it back. The envelope
            // records import as its source and keeps the profile under the profile key.
            var envelope = ProfileCatalog.Parse(ProfileCatalog.Persist(source.RootElement));
            Assert.Equal("import", ProfileCatalog.Text(envelope, "source"));
            var restored = new ProfileCatalog();
            restored.Load((JsonObject)envelope["profile"]!);
            // Reloading from the envelope must give identical routes and a native profile
            // deep-equal to a fresh fixture, so nothing is lost in the round trip.
            Assert.Equal(catalog.Routes, restored.Routes);
            Assert.True(JsonNode.DeepEquals(Profile(), restored.NativeProfile));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void InvalidProfileLeavesTheLoadedOneInPlace()
    {
        var catalog = new ProfileCatalog();
        catalog.Load(Profile());
        var duplicate = Profile();
        // A second proxy reusing the name Tokyo 01 makes the whole profile invalid.
        duplicate["proxies"]!.AsArray().Add(new JsonObject { ["name"] = "Tokyo 01", ["type"] = "trojan" });
        Assert.Equal("invalid_profile", Assert.Throws<ProfileException>(() => catalog.Load(duplicate)).Code);
        // Bytes that parse as JSON but hold an array, not an object, are also invalid_profile.
        Assert.Equal("invalid_profile", Assert.Throws<ProfileException>(() => catalog.Load("[1]"u8.ToArray())).Code);
        // Both failed loads left the earlier profile in place: three nodes plus the automatic
        // route make 4.
        Assert.Equal(4, catalog.Routes.Count);
        catalog.Clear();
        // After Clear, reading NativeProfile throws profile_missing rather than returning null.
        Assert.Equal("profile_missing", Assert.Throws<ProfileException>(() => catalog.NativeProfile).Code);
    }

    [Fact]
    public void SelectingARouteKeepsItOnlyWhileTheProfileOffersIt()
    {
        var catalog = new ProfileCatalog();
        catalog.Load(Profile());
        var options = catalog.ResolveSelection(new ConnectionOptions(), "Oregon 01");
        Assert.Equal("Oregon 01", options.RouteId);
        // An unknown route name throws route_not_found instead of keeping or resetting the
        // selection.
        Assert.Equal("route_not_found", Assert.Throws<ProfileException>(() => catalog.ResolveSelection(options, "Paris 01")).Code);
        Assert.True(RoutePlanner.ValidRegion("JP"));
        // JP passes, but a trailing newline or 33 characters fail ValidRegion.
        Assert.False(RoutePlanner.ValidRegion("JP\n"));
        Assert.False(RoutePlanner.ValidRegion(new string('A', 33)));

        // A new download that renames the node keeps the choice through its account route id.
        var previous = catalog.Routes;
        // The proxy name and its entry in the Approved group are renamed together, so the group
        // still names an existing node and Load accepts the profile.
        var renamed = Profile();
        renamed["proxies"]![2]!["name"] = "Oregon 01b";
        renamed["proxy-groups"]![1]!["proxies"]![1] = "Oregon 01b";
        catalog.Load(renamed);
        // Given the previous routes, the old choice Oregon 01 is matched through route_id us-1 to
        // the renamed node.
        Assert.Equal("Oregon 01b", catalog.ResolveSelection(options, previous).RouteId);
        // Once route_id changes too, nothing links the old choice to a current route, so the
        // selection falls back to auto.
        renamed["proxies"]![2]!["route_id"] = "us-9";
        catalog.Load(renamed);
        Assert.Equal("auto", catalog.ResolveSelection(options, previous).RouteId);
    }

    /// <summary>
    /// The core binary next to the test assembly, with .exe on Windows. The latency tester refuses
    /// it as not the pinned core, but the test still starts it directly.
    /// </summary>
    internal static string StandInCore => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "mihomo.exe" : "mihomo");

    /// <summary>Answers every request with 204, like the probe targets.</summary>
    internal static TcpListener ProbeTarget()
    {
        // Port 0 lets the system pick a free loopback port, which Port reads back.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var buffer = new byte[4096];
                // Any first read that returns data gets a fixed 204 reply with Connection: close,
                // and the using disposes the client, so each connection serves one request that is
                // never parsed.
                if (await stream.ReadAsync(buffer) > 0) await stream.WriteAsync("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n"u8.ToArray());
            }
        });
        return listener;
    }

    internal static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Returns a loopback port that was free at the moment of the call. The listener is stopped
    /// before the caller uses the port.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return Port(listener); }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task LatencyTestMeasuresEachRouteThroughTheCore()
    {
        // Targets is static, so its value is saved here and restored in finally.
        var targets = EgressHealthProbe.Targets;
        using var web = ProbeTarget();
        // Accepts and never answers: an upstream proxy that hangs.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // Started but never accepted, so connections complete into the backlog and the proxy gets
        // no reply, which makes the Oregon route time out.
        silent.Start();
        var data = Directory.CreateTempSubdirectory("telladex-latency-").FullName;
        try
        {
            EgressHealthProbe.Targets = ["http://127.0.0.1:" + Port(web) + "/generate_204"];
            // Tokyo and Osaka point at the 204 listener and Oregon at the silent one, with type
            // http.
            var profile = Profile(Port(web), Port(web), Port(silent), "http");
            var catalog = new ProfileCatalog();
            catalog.Load(profile);
            var tester = new RouteLatencyTester(data, StandInCore);

            // Its own core must be the pinned one: the stand-in is refused and leaves nothing behind.
            var refused = await Assert.ThrowsAsync<ProfileException>(() => tester.TestAsync(profile, catalog.Routes, null, default, null));
            Assert.Equal("core_integrity_failed", refused.Code);
            // The runtime directory may not exist at all, and either way it must hold no entries.
            Assert.Empty(Directory.Exists(Path.Combine(data, "latency", "runtime")) ? Directory.GetFileSystemEntries(Path.Combine(data, "latency", "runtime")) : []);

            // A random 32-byte secret, hex encoded, becomes the Bearer token for the core's API.
            var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var (mixed, apiPort) = (FreePort(), FreePort());
            // The test builds and starts the core itself with the same configuration builder, then
            // hands the tester the resulting API client.
            var configuration = ConnectionEngine.BuildConfiguration(profile, new ConnectionOptions(), mixed, apiPort, secret);
            using var workspace = new RuntimeWorkspace(data);
            await workspace.WriteConfigurationAsync(JsonSerializer.SerializeToUtf8Bytes(configuration), default);
            using var job = new NativeCoreJob();
            var core = job.Start(StandInCore, ["-d", workspace.DirectoryPath, "-f", workspace.ConfigurationPath], workspace.DirectoryPath);
            using var api = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + apiPort + "/"), Timeout = TimeSpan.FromSeconds(8) };
            api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
            await ConnectionEngine.WaitForApiAsync(api, core, default);

            var reports = new List<RouteLatency>();
            // Reports are added under a lock because the callback may be invoked from several
            // tasks at once.
            await tester.TestAsync(profile, catalog.Routes, result => { lock (reports) reports.Add(result); }, default, api);
            // Dispose is called right after measuring and before the assertions, and the using
            // disposes the job a second time at scope exit.
            job.Dispose();
            // Dropping Testing states leaves one final result per route, and ToDictionary would
            // throw on a duplicate.
            var results = reports.Where(r => r.State != LatencyState.Testing).ToDictionary(r => r.RouteId);
            // Three Testing reports mean one per node, so the automatic route is never measured.
            Assert.Equal(3, reports.Count(r => r.State == LatencyState.Testing));
            Assert.Equal(LatencyState.Available, results["Tokyo 01"].State);
            // Osaka's delay must be an actual measurement between 1 and 5000 ms.
            Assert.InRange(results["Osaka 01"].DelayMs!.Value, 1, 5000);
            // Oregon's proxy accepts but never answers, so its route ends TimedOut.
            Assert.Equal(LatencyState.TimedOut, results["Oregon 01"].State);
        }
        finally
        {
            EgressHealthProbe.Targets = targets;
            silent.Stop();
            Directory.Delete(data, true);
        }
    }
}
