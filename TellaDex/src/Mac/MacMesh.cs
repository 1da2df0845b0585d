/*
 * Runs a macOS mesh network session split between an unprivileged client and a root helper.
 * StartAsync validates a lease from the service and opens a private Unix socket. It then requests
 * the helper through MacProxy.AuthorizeAsync with arguments that RunHelperAsync's --mesh-helper
 * branch parses. Over that socket the helper says hello with the token, receives the lease, starts
 * a hash-checked copy of the core on a free utun device and answers ready with its pid. RenewAsync
 * sends new expiry times down the same channel, and the helper records them in a journal file. A
 * watchdog process polls that journal and kills the core if the helper or parent dies or the
 * expiry passes while the journal still exists.
 */
namespace TellaDex.Mac;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TellaDex.Platform;

/// <summary>
/// Only StartAsync builds a usable instance, and DisposeAsync tears down what it set up, including
/// when StartAsync itself fails.
/// </summary>
internal sealed class MacMesh : IAsyncDisposable
{
    /// <summary>
    /// Grant, Ip and Room are copied from the lease at start, and RenewAsync rejects a renewal
    /// whose values differ.
    /// </summary>
    public string Grant { get; private set; } = "";
    public string Ip { get; private set; } = "";
    public string Room { get; private set; } = "";
    /// <summary>
    /// Stream over the accepted socket, set only after the peer passed the root uid check.
    /// </summary>
    private NetworkStream? channel;
    /// <summary>
    /// Task from MacProxy.AuthorizeAsync; once it completes, Alive is false.
    /// </summary>
    private Task<int>? helper;
    /// <summary>
    /// Handle to the core found by the pid the helper reported; disposing it releases the handle
    /// without killing the process.
    /// </summary>
    private Process? core;
    private GameDiscovery? discovery;
    private string socketDirectory = "";

    [DllImport("libSystem.B.dylib")]
    private static extern uint geteuid();

    public bool Alive => channel is not null && helper is { IsCompleted: false } && core is { HasExited: false };

    internal sealed record LeaseData(string Room, string Credential, string Ip, string Endpoint, string Device, string Grant, long Expires);
    /// <summary>
    /// Carries every helper message: State is hello with Token, ready with Pid and Device, or
    /// renewed.
    /// </summary>
    private sealed record Reply(string State, string Token = "", int Pid = 0, string Device = "");
    private sealed record Renewal(long Expires);
    /// <summary>
    /// Each pid is paired with its UTC start ticks, and MacProxy.Alive is always called with both;
    /// Expires is in Unix seconds.
    /// </summary>
    private sealed record Journal(int Helper, long HelperStart, int Core, long CoreStart, int Parent, long ParentStart, long Expires);

    internal static LeaseData Parse(JsonObject value)
    {
        // Missing fields become empty strings or zero, which then fail Validate instead of
        // throwing on access.
        var lease = new LeaseData((string?) value["Room"] ?? "", (string?) value["Credential"] ?? "",
            (string?) value["Ip"] ?? "", (string?) value["Endpoint"] ?? "", (string?) value["Device"] ?? "",
            (string?) value["Grant"] ?? "", (long?) value["Expires"] ?? 0);
        Validate(lease);
        return lease;
    }

    internal static void Validate(LeaseData lease)
    {
        bool credential;
        try { credential = Convert.FromBase64String(lease.Credential).Length == 32; }
        catch (FormatException) { credential = false; }
        bool invalid = !Regex.IsMatch(lease.Room, "^[a-zA-Z0-9_-]{8,64}$") ||
            !credential || !IPAddress.TryParse(lease.Ip, out var ip) ||
            ip.GetAddressBytes() is not { Length: 4 } ip4 || ip4[0] != 10 || ip4[1] != 238 || ip4[2] is < 1 or > 254 || ip4[3] is < 1 or > 254 ||
            !Uri.TryCreate(lease.Endpoint, UriKind.Absolute, out var endpoint) || endpoint.Scheme != "tcp" || endpoint.Port is < 31001 or > 31254 ||
            endpoint.UserInfo != "" || endpoint.Query != "" || endpoint.Fragment != "" || endpoint.AbsolutePath is not ("" or "/") ||
            !Regex.IsMatch(lease.Device, "^[a-zA-Z0-9_-]{1,128}$") || lease.Grant.Length is < 8 or > 256;
        if (invalid) throw new IOException("舰队服务返回的配置无效。");
        ValidExpiry(lease.Expires);
    }

    private static void ValidExpiry(long expiry)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // With now at 1000, expiry 1000 is rejected, 1001 through 1360 pass, and 1361 is rejected.
        if (expiry <= now || expiry > now + 360) throw new IOException("舰队授权已过期，请重新连接。");
    }

    internal static string[] Arguments(LeaseData lease, string device, int ingress, int rpc)
    {
        // The helper builds the command line from a lease it received over the socket, so the
        // lease is validated again here.
        Validate(lease);
        if (!Regex.IsMatch(device, "^utun[0-9]{1,4}$") || ingress is < 1024 or > 65535 || rpc is < 1024 or > 65535) throw new IOException("组网参数无效。");
        return [
            "--listeners", $"tcp://0.0.0.0:{ingress}", $"udp://0.0.0.0:{ingress}",
            "--network-name", lease.Room, "--secure-mode", "--private-mode", "true",
            "--ipv4", lease.Ip + "/24", "--peers", new Uri(lease.Endpoint).GetLeftPart(UriPartial.Authority),
            "--dev-name", device, "--hostname", lease.Device, "--disable-upnp", "--enable-udp-broadcast-relay", "--disable-ipv6",
            "--rpc-portal", "127.0.0.1:" + rpc, "--rpc-portal-whitelist", "192.0.2.1/32"];
    }

    /// <summary>
    /// Reports whether a route destination covers the lease address; anything that is not a dotted
    /// IPv4 prefix gives false.
    /// </summary>
    internal static bool Conflicts(string address, string destination)
    {
        if (destination == "default") return false;
        string[] parts = destination.Split('/');
        string[] octets = parts[0].Split('.');
        // Header lines, link names and an empty first column fail here, because an empty or
        // non-numeric octet does not parse as a byte.
        if (octets.Any(x => !byte.TryParse(x, out _)) || octets.Length > 4) return false;
        // Without a prefix length, each written octet counts 8 bits, so 10.238 means /16.
        int length = parts.Length == 2 && int.TryParse(parts[1], out int prefix) ? prefix : octets.Length * 8;
        if (length is < 2 or > 32) return false;
        byte[] value = IPAddress.Parse(address).GetAddressBytes(), network = new byte[4];
        for (int i = 0; i < octets.Length; i++) network[i] = byte.Parse(octets[i]);
        for (int i = 0; i < Math.Min(24, length); i++)
            if (((value[i / 8] ^ network[i / 8]) & (0x80 >> (i % 8))) != 0) return false;
        return true;
    }

    public static async Task<MacMesh> StartAsync(JsonObject response, CancellationToken ct)
    {
        if (!OperatingSystem.IsMacOS() || geteuid() == 0) throw new PlatformNotSupportedException();
        var lease = Parse(response);
        var result = new MacMesh { Grant = lease.Grant, Room = lease.Room, Ip = lease.Ip };
        string token = Guid.NewGuid().ToString("N");
        // The uid and token are in the name so the helper, which receives both as arguments, can
        // rebuild the socket path.
        result.socketDirectory = $"/private/tmp/hs-mesh-{geteuid()}-{token}";
        PrivateFiles.Directory(result.socketDirectory);
        string path = Path.Combine(result.socketDirectory, "control");
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            listener.Bind(new UnixDomainSocketEndPoint(path));
            File.SetUnixFileMode(path, PrivateFiles.FileMode600);
            // A backlog of one takes a single helper connection.
            listener.Listen(1);
            using Process parent = Process.GetCurrentProcess();
            result.helper = MacProxy.AuthorizeAsync(["--mesh-helper", parent.Id.ToString(),
                parent.StartTime.ToUniversalTime().Ticks.ToString(), geteuid().ToString(), token]);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One two-minute budget, also ended by the caller's token, covers the accept and the
            // whole handshake.
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            Task<Socket> accept = listener.AcceptAsync(timeout.Token).AsTask();
            // If the helper task finishes before any connection arrives, the session is abandoned.
            if (await Task.WhenAny(accept, result.helper) == result.helper) throw new IOException("舰队网络授权已取消。");
            Socket socket = await accept;
            if (MacTun.PeerUid(socket) != 0) { socket.Dispose(); throw new IOException("网络辅助进程身份无效。"); }
            result.channel = new NetworkStream(socket, true);
            // The first message must echo the token, which ties the connection to the helper
            // launched for this session.
            if ((await MacTun.ReceiveAsync<Reply>(result.channel, timeout.Token)).Token != token) throw new IOException("网络会话不匹配。");
            await MacTun.SendAsync(result.channel, lease, timeout.Token);
            var reply = await MacTun.ReceiveAsync<Reply>(result.channel, timeout.Token);
            // A pid below 2 is refused.
            if (reply.State != "ready" || reply.Pid < 2) throw new IOException("舰队网卡未能启动。");
            result.core = Process.GetProcessById(reply.Pid);
            result.discovery = new GameDiscovery(IPAddress.Parse(lease.Ip));
            result.UpdateMembers(response);
            return result;
        }
        catch
        {
            // This disposes the partly built instance, stopping the helper and removing the socket
            // directory. Failures here are ignored so the original exception is rethrown.
            try { await result.DisposeAsync(); } catch { }
            throw;
        }
    }

    private void UpdateMembers(JsonObject value)
    {
        if (discovery is null) return;
        // A missing Members array gives an empty list. Unparsable addresses become IPAddress.None,
        // and only 10.238 addresses are passed on.
        var members = (value["Members"] as JsonArray ?? [])
            .OfType<JsonObject>().Select(m => IPAddress.TryParse((string?) m["Ip"], out var ip) ? ip : IPAddress.None)
            .Where(ip => ip.GetAddressBytes() is [10, 238, _, _]).ToArray();
        discovery.UpdateMembers(members);
    }

    public async Task RenewAsync(JsonObject value, CancellationToken ct)
    {
        long expiry = (long?) value["Expires"] ?? 0;
        ValidExpiry(expiry);
        if (!Alive || (string?) value["Grant"] != Grant || (string?) value["Room"] != Room || (string?) value["Ip"] != Ip)
            throw new IOException("舰队会话已改变。");
        await MacTun.SendAsync(channel!, new Renewal(expiry), ct);
        if ((await MacTun.ReceiveAsync<Reply>(channel!, ct)).State != "renewed") throw new IOException("舰队授权续期失败。");
        UpdateMembers(value);
    }

    public async ValueTask DisposeAsync()
    {
        // Discovery and the channel are released before the try, so they go even if waiting on the
        // helper throws.
        discovery?.Dispose();
        discovery = null;
        channel?.Dispose();
        channel = null;
        try
        {
            if (helper is not null)
            {
                // WaitAsync throws TimeoutException if the helper has not finished within 20
                // seconds, and the helper's own failure if it faulted; the cleanup below still runs.
                await helper.WaitAsync(TimeSpan.FromSeconds(20));
                helper = null;
            }
        }
        finally
        {
            // Releases the core handle and removes the control socket and directory whether or not
            // the wait succeeded.
            core?.Dispose();
            core = null;
            if (Directory.Exists(socketDirectory))
            {
                // The socket file must go first, because a non-recursive Directory.Delete needs an
                // empty directory.
                File.Delete(Path.Combine(socketDirectory, "control"));
                Directory.Delete(socketDirectory);
            }
        }
    }

    internal static string VerifiedCore(string? path = null)
    {
        path ??= Path.Combine(AppContext.BaseDirectory, "core", "easytier-core");
        PrivateFiles.CheckPath(path);
        string key = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
        // Expected hashes come from an embedded JSON resource keyed by architecture; ToHexString
        // yields uppercase, so the comparison ignores case.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TellaDex.MeshLock")!;
        using var document = JsonDocument.Parse(stream);
        using var file = File.OpenRead(path);
        string actual = Convert.ToHexString(SHA256.HashData(file));
        string expected = document.RootElement.GetProperty(key).GetProperty("sha256").GetString() ?? "";
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("舰队内核完整性校验失败。");
        return path;
    }

    internal static int FreePort()
    {
        // Port 0 lets the system choose; the listener is stopped on dispose, so the port is free
        // again but not reserved.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint) listener.LocalEndpoint).Port;
    }

    public static async Task<int> RunHelperAsync(string[] args)
    {
        // Exit codes: 10 not root on macOS, 11 bad watchdog directory, 12 bad helper arguments or
        // parent gone, 13 wrong socket peer, 14 directory already present, 0 otherwise.
        if (!OperatingSystem.IsMacOS() || geteuid() != 0) return 10;
        if (args is { Length: 2 } && args[0] == "--mesh-watchdog")
        {
            string watched = args[1];
            if (!ValidDirectory(watched)) return 11;
            string file = Path.Combine(watched, "journal.json");
            if (!File.Exists(file)) return 0;
            var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(file))!;
            // Polls every 500 ms and rereads the journal each round, so renewed expiries extend
            // the watch.
            while (File.Exists(file) && MacProxy.Alive(journal.Helper, journal.HelperStart) && MacProxy.Alive(journal.Parent, journal.ParentStart) &&
                   DateTimeOffset.UtcNow.ToUnixTimeSeconds() < journal.Expires)
            {
                await Task.Delay(500);
                if (File.Exists(file)) journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(file))!;
            }
            // The helper's own cleanup deletes the journal, so a journal that is still present
            // means the core must be stopped here.
            if (File.Exists(file)) { Stop(journal.Core, journal.CoreStart); Cleanup(watched); }
            return 0;
        }
        // Requires a parent pid of at least 2, a non-zero uid and a 32-digit lowercase hex token,
        // and the parent must be alive with the given start ticks.
        if (args.Length != 5 || args[0] != "--mesh-helper" || !int.TryParse(args[1], out int parent) || parent < 2 ||
            !long.TryParse(args[2], out long parentStart) || !uint.TryParse(args[3], out uint uid) || uid == 0 ||
            !Regex.IsMatch(args[4], "^[a-f0-9]{32}$") || !MacProxy.Alive(parent, parentStart)) return 12;
        string token = args[4], dir = "/private/var/run/telladex-mesh-" + token;
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        // Thirty seconds cover connecting, the handshake, the route check and waiting for the
        // interface; the renewal loop does not use this deadline.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await socket.ConnectAsync(new UnixDomainSocketEndPoint($"/private/tmp/hs-mesh-{uid}-{token}/control"), deadline.Token);
        if (MacTun.PeerUid(socket) != uid) return 13;
        using var stream = new NetworkStream(socket, false);
        await MacTun.SendAsync(stream, new Reply("hello", token), deadline.Token);
        var lease = await MacTun.ReceiveAsync<LeaseData>(stream, deadline.Token);
        Validate(lease);
        var netstat = new ProcessStartInfo("/usr/sbin/netstat") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { "-rn", "-f", "inet" }) netstat.ArgumentList.Add(arg);
        using (var routes = Process.Start(netstat)!)
        {
            string table = await routes.StandardOutput.ReadToEndAsync(deadline.Token);
            await routes.WaitForExitAsync(deadline.Token);
            // A non-zero exit, empty output or any route whose first column covers the lease
            // address aborts the start.
            if (routes.ExitCode != 0 || table.Length == 0 || table.Split('\n').Any(line =>
                    Conflicts(lease.Ip, line.Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "")))
                throw new IOException("舰队网段与已有路由冲突，或无法核对路由。");
        }
        if (Directory.Exists(dir)) return 14;
        PrivateFiles.Directory(dir);
        Process? process = null;
        Process? watchdog = null;
        try
        {
            string copy = Path.Combine(dir, "easytier-core");
            // The copy in the root-owned directory is hashed again, so the file that runs is the
            // one verified.
            File.Copy(VerifiedCore(), copy);
            File.SetUnixFileMode(copy, PrivateFiles.FileMode600 | UnixFileMode.UserExecute);
            VerifiedCore(copy);
            // Picks the first absent name from utun16 to utun255; First throws if all are taken.
            string device = Enumerable.Range(16, 240).Select(i => "utun" + i)
                .First(name => NetworkInterface.GetAllNetworkInterfaces().All(n => n.Name != name));
            var core = new ProcessStartInfo(copy) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            int ingress = FreePort(), rpc = FreePort();
            while (rpc == ingress) rpc = FreePort();
            foreach (string arg in Arguments(lease, device, ingress, rpc)) core.ArgumentList.Add(arg);
            core.Environment.Clear();
            core.Environment["PATH"] = "/usr/bin:/bin:/usr/sbin:/sbin";
            core.Environment["HOME"] = dir;
            core.Environment["ET_CREDENTIAL"] = lease.Credential;
            process = Process.Start(core) ?? throw new IOException("舰队内核无法启动。");
            // This changes only the start info; the running core keeps its copy.
            core.Environment.Remove("ET_CREDENTIAL");
            // Both pipes are drained so the child cannot block on a full pipe.
            _ = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            _ = process.StandardError.BaseStream.CopyToAsync(Stream.Null);
            using Process current = Process.GetCurrentProcess();
            var journal = new Journal(current.Id, current.StartTime.ToUniversalTime().Ticks,
                process.Id, process.StartTime.ToUniversalTime().Ticks, parent, parentStart, lease.Expires);
            await PrivateFiles.WriteNewAsync(Path.Combine(dir, "journal.json"),
                JsonSerializer.SerializeToUtf8Bytes(journal), deadline.Token);
            var dogInfo = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            dogInfo.ArgumentList.Add("--mesh-watchdog"); dogInfo.ArgumentList.Add(dir);
            watchdog = Process.Start(dogInfo) ?? throw new IOException("舰队网络监护无法启动。");
            _ = watchdog.StandardOutput.BaseStream.CopyToAsync(Stream.Null); _ = watchdog.StandardError.BaseStream.CopyToAsync(Stream.Null);
            // Polls every 150 ms until the device carries the lease address, and gives up if the
            // core, the watchdog or the parent ends.
            while (!NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == device && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == lease.Ip)))
            {
                deadline.Token.ThrowIfCancellationRequested();
                if (process.HasExited || watchdog.HasExited || !MacProxy.Alive(parent, parentStart)) throw new IOException("舰队网卡启动失败。");
                await Task.Delay(150, deadline.Token);
            }
            await MacTun.SendAsync(stream, new Reply("ready", Device: device, Pid: process.Id), deadline.Token);
            long expires = lease.Expires;
            using var end = new CancellationTokenSource();
            // One read stays pending across rounds and is replaced only after a renewal is
            // handled.
            var renew = MacTun.ReceiveAsync<Renewal>(stream, end.Token);
            try
            {
                while (!process.HasExited && !watchdog.HasExited && MacProxy.Alive(parent, parentStart) &&
                       DateTimeOffset.UtcNow.ToUnixTimeSeconds() < expires)
                {
                    if (await Task.WhenAny(renew, Task.Delay(250)) == renew)
                    {
                        // An expiry outside the allowed window throws and ends the session.
                        expires = (await renew).Expires;
                        ValidExpiry(expires);
                        journal = journal with { Expires = expires };
                        // The journal is written to a separate file and moved over journal.json,
                        // so the watchdog never reads a half-written journal.
                        string next = Path.Combine(dir, "journal.next");
                        await PrivateFiles.WriteNewAsync(next, JsonSerializer.SerializeToUtf8Bytes(journal), end.Token);
                        File.Move(next, Path.Combine(dir, "journal.json"), true);
                        await MacTun.SendAsync(stream, new Reply("renewed"), end.Token);
                        renew = MacTun.ReceiveAsync<Renewal>(stream, end.Token);
                    }
                }
            }
            finally
            {
                // Cancelling ends the pending read; its exception is swallowed so the cleanup
                // still runs.
                end.Cancel();
                try { await renew; } catch { }
            }
        }
        finally
        {
            // The core is stopped before the directory goes; removing the journal then lets the
            // watchdog exit on its own, since disposing its handle does not stop it.
            if (process is not null) { if (!process.HasExited) process.Kill(); await process.WaitForExitAsync(CancellationToken.None); process.Dispose(); }
            Cleanup(dir);
            watchdog?.Dispose();
        }
        return 0;
    }

    private static bool ValidDirectory(string path)
    {
        // Only /private/var/run/telladex-mesh-<32 hex> qualifies, which limits the recursive delete
        // run as root.
        return Path.GetDirectoryName(path) == "/private/var/run" &&
            Regex.IsMatch(Path.GetFileName(path), "^telladex-mesh-[a-f0-9]{32}$");
    }

    private static void Cleanup(string path)
    {
        if (!ValidDirectory(path) || !Directory.Exists(path)) return;
        PrivateFiles.CheckPath(path);
        // Every nested entry goes through CheckPath before the recursive delete.
        foreach (string entry in Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories))
            PrivateFiles.CheckPath(entry);
        Directory.Delete(path, true);
    }

    private static void Stop(int pid, long start)
    {
        // Nothing happens unless MacProxy.Alive accepts the pid with its recorded start ticks;
        // after the kill, it waits up to five seconds for the exit.
        if (!MacProxy.Alive(pid, start)) return;
        using var process = Process.GetProcessById(pid);
        process.Kill();
        process.WaitForExit(5000);
    }
}
