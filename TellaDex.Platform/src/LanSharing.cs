/*
 * Shares a local upstream HTTP proxy with one LAN adapter's subnet. It does this by running a
 * hash-checked core binary with a password-protected HTTP listener on that adapter's address.
 * StartAsync picks a port, verifies the binary, writes the configuration and starts an elevated
 * copy of this program to open a firewall rule. It then launches the core and polls until the
 * listener accepts a connection. The elevated copy runs GuardFirewall, which keeps the rule until
 * told to stop, until the starter exits or until the adapter disappears. Dispose reverses these
 * steps and expects the helper to exit with code 0.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using TellaDex.Contracts;

namespace TellaDex.Platform;

public sealed class LanSharing : IDisposable
{
    private readonly RuntimeWorkspace workspace;
    /// <summary>
    /// Opened with FileShare.Read, so the hashed binary cannot be opened for writing while this
    /// instance holds it.
    /// </summary>
    private readonly FileStream binary;
    private readonly NativeCoreJob job = new();
    private Process? child;
    private Process? firewall;
    private EventWaitHandle? stop;
    public readonly LanAdapter Adapter;
    public readonly int Port;
    /// <summary>
    /// 16 random bytes as hex give a 32-character password that LAN clients must present to the
    /// listener.
    /// </summary>
    public readonly string Password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    /// <summary>
    /// Both the core and the firewall helper must be running; HasExited throws
    /// InvalidOperationException when no process is associated, which counts as not alive.
    /// </summary>
    public bool Alive { get { try { return child is not null && !child.HasExited && firewall is not null && !firewall.HasExited; } catch (InvalidOperationException) { return false; } } }
    private LanSharing(LanAdapter adapter, string directory, FileStream binary, int port) { Adapter = adapter; Port = port; this.binary = binary; workspace = new RuntimeWorkspace(directory); }
    internal static JsonObject HttpInbound(string name, string address, int port, string password, string? proxy = null)
    {
        var result = new JsonObject {
            ["name"] = name, ["type"] = "http", ["listen"] = address, ["port"] = port,
            ["users"] = new JsonArray(new JsonObject { ["username"] = "telladex", ["password"] = password })
        };
        if (proxy is not null) result["proxy"] = proxy;
        return result;
    }
    internal static JsonObject ShareConfig(LanAdapter adapter, int port, string password, int upstream, string upstreamKey) => new() {
        ["mode"] = "rule", ["log-level"] = "silent", ["allow-lan"] = false, ["ipv6"] = false,
        ["listeners"] = new JsonArray(HttpInbound("share", adapter.Address, port, password)),
        ["proxies"] = new JsonArray(new JsonObject { ["name"] = "session", ["type"] = "http", ["server"] = "127.0.0.1", ["port"] = upstream, ["username"] = "telladex", ["password"] = upstreamKey }),
        ["rules"] = new JsonArray($"SRC-IP-CIDR,{LanAdapters.Subnet(adapter)},session", "MATCH,REJECT")
    };
    /// <summary>Start isolated inbound sharing on one port of one adapter; it is reachable only from that adapter's directly attached LAN subnet.</summary>
    public static async Task<LanSharing> StartAsync(LanAdapter adapter, string directory, string exe, int upstream, string upstreamKey, CancellationToken ct)
    {
        // Binding to port 0 lets the operating system pick a free port on the adapter's address,
        // and that port number is kept for the listener.
        using var probe = new TcpListener(System.Net.IPAddress.Parse(adapter.Address), 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var file = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read);
        LanSharing? service = null;
        try
        {
            // ToHexString returns uppercase, so the comparison ignores case.
            if (!Convert.ToHexString(await SHA256.HashDataAsync(file, ct)).Equals(ConnectionEngine.ExpectedCoreHash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("core integrity");
            service = new LanSharing(adapter, Path.Combine(directory, "sharing"), file, port);
            var config = ShareConfig(adapter, port, service.Password, upstream, upstreamKey);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(config);
            // The serialized configuration holds both passwords, so the buffer is zeroed even when
            // the write fails.
            try { await service.workspace.WriteConfigurationAsync(bytes, ct); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            // The helper gets the port, so the rule exists before the core is started.
            await service.OpenFirewallAsync(ct);
            service.child = service.job.Start(exe, ["-d", service.workspace.DirectoryPath, "-f", service.workspace.ConfigurationPath], service.workspace.DirectoryPath);
            // Up to 30 attempts 100 ms apart, about 3 seconds. Alive is checked on each pass, so
            // an exited core or helper fails at once instead of waiting.
            for (int i = 0; i < 30; i++)
            {
                if (!service.Alive) throw new IOException("share exited");
                using var client = new TcpClient();
                try { await client.ConnectAsync(System.Net.IPAddress.Parse(adapter.Address), port, ct); return service; }
                catch (SocketException) { await Task.Delay(100, ct); }
            }
            throw new IOException("share listener");
        }
        catch { if (service is null) file.Dispose(); else service.Dispose(); throw; }
    }
    private async Task OpenFirewallAsync(CancellationToken ct)
    {
        // The random secret names both events and the firewall rule; the helper rejects anything
        // that is not a 32-digit N-format GUID.
        var secret = Guid.NewGuid().ToString("N");
        var owner = WindowsIdentity.GetCurrent().User!.Value;
        var name = @"Local\TellaDex.Lan." + secret;
        // Both events must exist before the helper starts, because it opens them with
        // OpenExisting.
        using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, name + ".ready");
        stop = new EventWaitHandle(false, EventResetMode.ManualReset, name + ".stop");
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        // The process id plus start ticks let the helper tell this process apart from a later one
        // that reuses the id.
        foreach (var argument in new[] { "--lan-firewall", secret, Environment.ProcessId.ToString(), Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks.ToString(), owner, Adapter.Id, Adapter.Address, Adapter.Network, Port.ToString() })
            start.ArgumentList.Add(argument);
        firewall = Process.Start(start) ?? throw new IOException("firewall");
        // Waits about 6 seconds for the ready signal and stops early if the helper exits, for
        // example when elevation is declined or validation fails.
        for (var i = 0; i < 60; i++)
        {
            if (ready.WaitOne(0)) return;
            if (firewall.HasExited) break;
            await Task.Delay(100, ct);
        }
        throw new IOException("firewall unavailable");
    }
    public void Dispose()
    {
        job.Dispose();
        // Gives the core up to 3 seconds to exit before its handle is released.
        try { child?.WaitForExit(3000); }
        finally
        {
            child?.Dispose();
            // Signals the helper to leave its loop and remove the rule.
            stop?.Set();
            try
            {
                if (firewall is not null)
                {
                    // Wait for the elevated helper to stop its own observer and remove its uniquely owned rule.
                    if (!firewall.WaitForExit(4000) || firewall.ExitCode != 0) throw new IOException("firewall cleanup");
                }
            }
            finally
            {
                // Runs even when firewall cleanup throws, so handles, the binary lock and the
                // workspace are always released.
                firewall?.Dispose();
                stop?.Dispose();
                binary.Dispose();
                workspace.Dispose();
            }
        }
    }
    /// <summary>Firewall observer. The starting process id and creation time, the owner SID, the adapter identity and the listener port are required.</summary>
    public static int GuardFirewall(string[] args)
    {
        // Exit code 2 covers a wrong argument count, a malformed secret or number, an SID that
        // differs from this user's, or a port outside 1024–65535.
        if (args.Length != 9 || !Guid.TryParseExact(args[1], "N", out _) || !int.TryParse(args[2], out var pid) ||
            !long.TryParse(args[3], out var creation) || WindowsIdentity.GetCurrent().User?.Value != args[4] || !int.TryParse(args[8], out var port) || port is < 1024 or > 65535) return 2;
        using var process = Process.GetProcessById(pid);
        // Exit code 3 when the process at that id started at another time or runs a different
        // executable.
        if (process.StartTime.ToUniversalTime().Ticks != creation || !string.Equals(process.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) return 3;
        // Single throws unless exactly one current adapter matches the id, address and network.
        var adapter = LanAdapters.List().Single(a => a.Id == args[5] && a.Address == args[6] && a.Network == args[7]);
        var name = "Local\\TellaDex.Lan." + args[1];
        using var ready = EventWaitHandle.OpenExisting(name + ".ready");
        using var stop = EventWaitHandle.OpenExisting(name + ".stop");
        dynamic firewall = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
        dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!)!;
        var owned = "TellaDex LAN " + args[1];
        rule.Name = owned;
        rule.Grouping = "TellaDex LAN";
        rule.ApplicationName = Path.Combine(AppContext.BaseDirectory, "vendor", "mihomo", "mihomo.exe");
        // Protocol 6 is TCP. The rule admits only this executable, this port and local address,
        // the adapter's subnet as remote addresses, and this interface.
        rule.Protocol = 6; rule.LocalPorts = port.ToString(); rule.LocalAddresses = adapter.Address; rule.RemoteAddresses = LanAdapters.Subnet(adapter); rule.Interfaces = new object[] { adapter.Name };
        // Applies to the private profile only, inbound, allow action, with edge traversal off.
        rule.Profiles = 2; rule.Direction = 1; rule.Action = 1; rule.EdgeTraversal = false; rule.Enabled = true;
        // Ready is set only after the rule is added, and the finally block removes the rule by its
        // unique name however the loop ends.
        try { firewall.Rules.Add(rule); ready.Set();
            // Polls every 500 ms until the starter exits, stop is set, or the adapter list no
            // longer contains this adapter.
            do { } while (!process.HasExited && !stop.WaitOne(500) && LanAdapters.List().Contains(adapter));
        } finally { firewall.Rules.Remove(owned); }
        return 0;
    }
}
