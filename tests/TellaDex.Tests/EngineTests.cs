using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using TellaDex.Contracts;
using TellaDex.Platform;

namespace TellaDex.Tests;

public class EngineTests
{
    /// <summary>The system proxy held in memory, as another app would see and change it.</summary>
    private sealed class MemoryProxySettings : ISystemProxySettings
    {
        /// <summary>
        /// Starts as a manual proxy at corp:8080, with two entries set and two built with false and
        /// no value, so the lease has a non-default state to journal and the restore can be
        /// compared entry by entry.
        /// </summary>
        public Dictionary<string, ProxyRegistryValue> Values = new()
        {
            ["ProxyEnable"] = new(true, RegistryValueKind.DWord, null, 0),
            ["ProxyServer"] = new(true, RegistryValueKind.String, "corp:8080", null),
            ["ProxyOverride"] = new(false, RegistryValueKind.None, null, null),
            ["AutoConfigURL"] = new(false, RegistryValueKind.None, null, null)
        };
        public ProxyConnectionSettings Connection = new(1, "corp:8080", null, null);

        /// <summary>
        /// Read hands back a copy of the dictionary, so a snapshot taken earlier keeps its entries
        /// when the test later edits Values in place.
        /// </summary>
        public SystemProxyState Read() => new(new Dictionary<string, ProxyRegistryValue>(Values), Connection);

        public void Write(ProxyConnectionSettings connection, IReadOnlyDictionary<string, ProxyRegistryValue> values)
        {
            Connection = connection;
            // Write stores a copy, so the lease cannot change the fake's state afterwards through
            // the dictionary it passed in.
            Values = new Dictionary<string, ProxyRegistryValue>(values);
        }
    }

    [Fact]
    public async Task SystemProxyIsTakenJournaledAndGivenBackUnlessSomeoneElseChangedIt()
    {
        var data = Directory.CreateTempSubdirectory("telladex-proxy-").FullName;
        try
        {
            var settings = new MemoryProxySettings();
            var original = settings.Read();
            var lease = new SystemProxyLease(data, settings);
            // The running test process stands in for the core process the lease is tied to.
            using var core = Process.GetCurrentProcess();
            await lease.ApplyAsync(18080, false, core, "mihomo", Path.Combine(data, "runtime", "x"), default);
            Assert.Equal(1, settings.Values["ProxyEnable"].Number);
            Assert.Equal("http=127.0.0.1:18080;https=127.0.0.1:18080;socks=127.0.0.1:18080", settings.Connection.ProxyServer);
            // The journal of the values from before the takeover is read back from the secure
            // store under network-lease, where the lease wrote it.
            var stored = await new SecureStore(Path.Combine(data, "network")).LoadAsync("network-lease", default);
            var journal = JsonSerializer.Deserialize<ProxyJournal>(stored!)!;
            Assert.Equal(original.Values["ProxyServer"], journal.Before["ProxyServer"]);
            Assert.Equal(original.Connection, journal.BeforeConnection);

            // A suspended lease still gives back the settings from before the takeover.
            await lease.SuspendAsync(core, "mihomo", Path.Combine(data, "runtime", "x"), default);
            // True means the lease restored the settings; the checks after it show the values, the
            // connection and the removed journal entry.
            Assert.True(await lease.ReleaseAsync());
            Assert.Equal(original.Values, settings.Values);
            Assert.Equal(original.Connection, settings.Connection);
            Assert.Null(await new SecureStore(Path.Combine(data, "network")).LoadAsync("network-lease", default));

            await lease.ApplyAsync(18080, false, core, "mihomo", Path.Combine(data, "runtime", "x"), default);
            // Editing the dictionary in place mimics another app changing the proxy while the
            // lease holds it.
            settings.Values["ProxyServer"] = new(true, RegistryValueKind.String, "other:3128", null);
            var changed = await Assert.ThrowsAsync<ProfileException>(() => lease.VerifyDuringSessionAsync(default));
            Assert.Equal("system_proxy_changed", changed.Code);
            // After someone else changed the proxy, release answers false and leaves their
            // other:3128 in place instead of restoring corp:8080.
            Assert.False(await lease.ReleaseAsync());
            Assert.Equal("other:3128", settings.Values["ProxyServer"].Text);
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public async Task WorkspaceRefusesRedirectedPathsAndDeletesOnlyItsOwnFolder()
    {
        var data = Directory.CreateTempSubdirectory("telladex-workspace-").FullName;
        try
        {
            var outside = Directory.CreateDirectory(Path.Combine(data, "outside")).FullName;
            File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
            var link = Path.Combine(data, "link");
            Directory.CreateSymbolicLink(link, outside);
            // A path that passes through a directory link is refused even though the link's target
            // lies inside the data folder.
            Assert.ThrowsAny<IOException>(() => RuntimeWorkspace.RejectRedirectedPath(Path.Combine(link, "mihomo")));

            var workspace = new RuntimeWorkspace(data);
            await workspace.WriteConfigurationAsync("{}"u8.ToArray(), default);
            // A second write to the same workspace throws, so a configuration is written only once
            // per workspace.
            await Assert.ThrowsAnyAsync<IOException>(() => workspace.WriteConfigurationAsync("{}"u8.ToArray(), default));
            // This file link points at keep.txt; the last assertion shows that deleting the
            // workspace removed the link without touching its target.
            File.CreateSymbolicLink(Path.Combine(workspace.DirectoryPath, "escape"), Path.Combine(outside, "keep.txt"));
            var runtime = Path.GetDirectoryName(workspace.DirectoryPath)!;
            var sibling = Directory.CreateDirectory(Path.Combine(runtime, "notes")).FullName;
            // A folder the workspace did not create is refused even under the same runtime parent;
            // the next line shows the workspace itself is refused when the data folder, not its
            // runtime parent, is given as root.
            Assert.ThrowsAny<IOException>(() => RuntimeWorkspace.DeleteOwnedDirectory(sibling, runtime));
            Assert.ThrowsAny<IOException>(() => RuntimeWorkspace.DeleteOwnedDirectory(workspace.DirectoryPath, data));

            workspace.Dispose();
            Assert.False(Directory.Exists(workspace.DirectoryPath));
            Assert.True(Directory.Exists(sibling));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(outside, "keep.txt")));
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public async Task EngineConfigurationPassesTheCoreCheckInBothModes()
    {
        var data = Directory.CreateTempSubdirectory("telladex-config-").FullName;
        try
        {
            var secret = new string('a', 64);
            foreach (var mode in new[] { ConnectionMode.Proxy, ConnectionMode.Tun })
            {
                // Ports 18080 and 18081 become mixed-port and the controller address, and the
                // secret is passed through unchanged, as the assertions below check.
                var configuration = ConnectionEngine.BuildConfiguration(RoutesTests.Profile(), new ConnectionOptions { Mode = mode, Routing = "server" }, 18080, 18081, secret);
                // The generated listeners are replaced by one HTTP inbound, so the -t check also
                // covers the listener form LanSharing produces.
                configuration["listeners"] = new JsonArray(LanSharing.HttpInbound("share-upstream", "127.0.0.1", 18082, "key", "TellaDex VPN"));
                Assert.Equal(18080, (int)configuration["mixed-port"]!);
                Assert.Equal("127.0.0.1:18081", (string)configuration["external-controller"]!);
                Assert.Equal(secret, (string)configuration["secret"]!);
                Assert.Equal(mode == ConnectionMode.Tun, (bool)configuration["tun"]!["enable"]!);
                Assert.Equal(["DOMAIN,www.gstatic.com,TellaDex VPN", "DOMAIN-SUFFIX,example.com,TellaDex VPN", "IP-CIDR,10.0.0.0/8,DIRECT,no-resolve", "MATCH,TellaDex VPN"],
                    configuration["rules"]!.AsArray().Select(rule => (string)rule!));
                Assert.Equal(0, await CheckAsync(data, configuration));
            }
            var adapter = new LanAdapter("eth0", "LAN", "192.168.50.24", 24, "private");
            // The LAN sharing configuration is built and checked on its own, apart from any
            // profile.
            Assert.Equal(0, await CheckAsync(data, LanSharing.ShareConfig(adapter, 18083, "password", 18082, "key")));
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public async Task EngineRefusesACoreThatIsNotThePinnedOneAndLeavesNothingBehind()
    {
        var data = Directory.CreateTempSubdirectory("telladex-engine-").FullName;
        try
        {
            using var engine = new ConnectionEngine(data, RoutesTests.StandInCore);
            var catalog = new ProfileCatalog();
            catalog.Load(RoutesTests.Profile());
            await engine.ConnectAsync(catalog.NativeProfile, new ConnectionOptions { RouteId = "Tokyo 01" }, catalog.Routes);
            Assert.Equal(ConnectionState.Failed, engine.Snapshot.State);
            Assert.Equal("core_integrity_failed", engine.Snapshot.ErrorCode);
            Assert.False(engine.HasActiveSession);
            // A start refused at the integrity step leaves the runtime folder empty.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(data, "runtime")));
            var speed = await Assert.ThrowsAsync<ProfileException>(() => engine.SpeedTestAsync(default));
            Assert.Equal("speed_test_requires_connection", speed.Code);
        }
        finally { Directory.Delete(data, true); }
    }

    /// <summary>Writes the configuration the way the engine does and runs the core's -t check on it.</summary>
    private static async Task<int> CheckAsync(string data, JsonObject configuration)
    {
        using var workspace = new RuntimeWorkspace(data);
        await workspace.WriteConfigurationAsync(JsonSerializer.SerializeToUtf8Bytes(configuration), default);
        using var job = new NativeCoreJob();
        // The flags match what the engine passes: -d the workspace, -f its configuration, and -t
        // to check and exit.
        using var check = job.Start(RoutesTests.StandInCore, ["-d", workspace.DirectoryPath, "-f", workspace.ConfigurationPath, "-t"], workspace.DirectoryPath);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await check.WaitForExitAsync(deadline.Token);
        return check.ExitCode;
    }
}
