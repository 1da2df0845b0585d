/*
 * Runs a tunnel core as root on macOS for a client running as a normal user, through a helper
 * process that talks to the client over a private Unix socket. In the client, StartAsync creates a
 * socket directory named by a random token and launches the helper. It accepts only a root peer
 * that echoes the token, sends the Request, and returns a Lease once the helper reports a utun
 * device. In the helper, RunHelperAsync copies and verifies the core, writes its configuration and
 * starts it, records a Journal of process identities and DNS changes, and serves "enable" commands
 * until the parent, the core or a 24-hour limit ends. Every socket message is a 4-byte big-endian
 * length followed by JSON. If the helper dies, the journal lets the watchdog or a later
 * --recover-tun run stop the core and put DNS back.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TellaDex.Contracts;

namespace TellaDex.Mac;

internal static class MacTun
{
    const string Root = "/private/var/run";
    /// <summary>
    /// Cap on a framed payload, enforced by both SendAsync and ReceiveAsync, so a length header can
    /// never make the receiver allocate more than 4 MiB.
    /// </summary>
    internal const int PacketLimit = 4 * 1024 * 1024;
    [DllImport("libSystem.B.dylib")] static extern uint geteuid();
    [DllImport("libSystem.B.dylib")] static extern int getpeereid(IntPtr socket, out uint uid, out uint gid);
    [DllImport("libSystem.B.dylib")] static extern int kill(int pid, int signal);

    /// <summary>
    /// Sent from client to helper; it carries everything MacConfiguration.BuildConfiguration needs.
    /// </summary>
    internal sealed record Request(JsonObject Profile, ConnectionOptions Options, int Port, int ApiPort, string Secret);
    /// <summary>
    /// "hello" carries only Token; "ready" and "enabled" carry the core pid and device name.
    /// </summary>
    sealed record Reply(string State, int Pid = 0, string Device = "", string Token = "");
    /// <summary>
    /// Each pid is stored with its process start time in UTC ticks, and the pair is always checked
    /// together through MacProxy.Alive. Dns stays empty until the first "enable".
    /// </summary>
    sealed record Journal(int Helper, long HelperStart, int Core, long CoreStart, string Device, MacProxy.Entry[] Dns);

    public static async Task<Lease> StartAsync(Request request, CancellationToken ct)
    {
        // Must not be root, because the helper rejects uid 0 in its arguments and checks the
        // socket peer against this uid.
        if (!OperatingSystem.IsMacOS() || geteuid() == 0) throw new PlatformNotSupportedException("请以普通用户打开客户端");
        var token = Guid.NewGuid().ToString("N");
        // The helper rebuilds exactly this path from the uid and token it is given, so both sides
        // must keep the same format.
        var directory = $"/private/tmp/hs-{geteuid()}-{token}";
        if (Directory.Exists(directory)) throw new IOException("临时通信目录冲突");
        PrivateFiles.Directory(directory);
        var path = Path.Combine(directory, "control");
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        NetworkStream? channel = null;
        Task<int>? helper = null;
        try
        {
            listener.Bind(new UnixDomainSocketEndPoint(path));
            // The socket file is restricted to mode 600 before Listen, so it is never connectable
            // with looser permissions.
            File.SetUnixFileMode(path, PrivateFiles.FileMode600);
            listener.Listen(1);
            using var parent = Process.GetCurrentProcess();
            // The parent pid and start ticks let the helper detect that this client has gone. The
            // uid is the peer it must see on the socket. The token binds the connection to this
            // session.
            helper = MacProxy.AuthorizeAsync(["--tun-helper", parent.Id.ToString(), parent.StartTime.ToUniversalTime().Ticks.ToString(), geteuid().ToString(), token]);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A single two-minute limit covers the authorization, the accept, and both the hello
            // and ready exchanges.
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            var accept = listener.AcceptAsync(timeout.Token).AsTask();
            // If the helper task finishes before any connection arrives, the helper ended or was
            // never started, so start-up fails.
            if (await Task.WhenAny(accept, helper) == helper) throw new IOException("管理员授权已取消或辅助进程未启动");
            var socket = await accept;
            if (PeerUid(socket) != 0) { socket.Dispose(); throw new IOException("辅助进程身份无效"); }
            // The stream owns the socket, so disposing the channel closes it.
            channel = new NetworkStream(socket, true);
            var hello = await ReceiveAsync<Reply>(channel, timeout.Token);
            if (hello.Token != token) throw new IOException("辅助进程会话不匹配");
            await SendAsync(channel, request, timeout.Token);
            var ready = await ReceiveAsync<Reply>(channel, timeout.Token);
            if (ready.State != "ready" || ready.Pid < 2 || !Regex.IsMatch(ready.Device, "^utun[0-9]{1,4}$")) throw new IOException("特权内核未能启动");
            var lease = new Lease(channel, helper, directory, ready.Pid, ready.Device, Path.Combine(Root, "telladex-tun-" + token));
            // Ownership moves to the lease here, so the channel is not disposed on this path.
            channel = null;
            return lease;
        }
        catch
        {
            channel?.Dispose();
            listener.Dispose();
            // Gives the helper up to 20 seconds to exit and ignores its outcome, then removes the
            // socket file and directory before rethrowing.
            if (helper is not null) try { await helper.WaitAsync(TimeSpan.FromSeconds(20)); } catch { }
            File.Delete(path);
            if (Directory.Exists(directory)) Directory.Delete(directory);
            throw;
        }
    }

    public static async Task<int> RunHelperAsync(string[] args)
    {
        // The nonzero exit codes 10 to 14 each identify a different rejection.
        if (!OperatingSystem.IsMacOS() || geteuid() != 0) return 10;
        // Watchdog mode is handled before the global lock is taken, because the helper starts the
        // watchdog while it still holds that lock.
        if (args?.Length == 2 && args[0] == "--tun-watchdog") return await WatchAsync(args[1]);
        // FileShare.None makes a second helper or recovery run fail to open the lock while this
        // one holds it.
        using var globalLock = new FileStream(Path.Combine(Root, "telladex-mac-tun.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (args?.Length == 1 && args[0] == "--recover-tun")
        {
            // Recovers only those journal directories whose recorded helper is no longer alive;
            // live helpers clean up after themselves.
            foreach (var run in Directory.EnumerateDirectories(Root, "telladex-tun-*"))
                if (ValidJournalDirectory(run)
                    && File.Exists(Path.Combine(run, "journal.json")))
                {
                    var recorded = ReadJournal(run);
                    if (!MacProxy.Alive(recorded.Helper, recorded.HelperStart))
                        await RecoverJournalAsync(run, recorded);
                }
            return 0;
        }
        if (args.Length != 5 || !int.TryParse(args[1], out var parent) || parent < 2 || !long.TryParse(args[2], out var parentStart) || !uint.TryParse(args[3], out var uid) || uid == 0 || !Regex.IsMatch(args[4], "^[a-f0-9]{32}$") || !MacProxy.Alive(parent, parentStart)) return 11;
        var token = args[4];
        var directory = Path.Combine(Root, "telladex-tun-" + token);
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        using var start = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        // The 25-second start token bounds everything up to the "ready" reply, including the core
        // check and the API wait.
        await socket.ConnectAsync(new UnixDomainSocketEndPoint($"/private/tmp/hs-{uid}-{token}/control"), start.Token);
        if (PeerUid(socket) != uid) return 12;
        // false leaves ownership with the socket, which its own using disposes.
        using var channel = new NetworkStream(socket, false);
        await SendAsync(channel, new Reply("hello", 0, "", token), start.Token);
        var request = await ReceiveAsync<Request>(channel, start.Token);
        // The parent is checked again because the request may arrive after the client has exited.
        if (request.Options.Mode != ConnectionMode.Tun || !MacProxy.Alive(parent, parentStart)) return 13;
        var configuration = MacConfiguration.BuildConfiguration(request.Profile, request.Options, request.Port, request.ApiPort, request.Secret);
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        // Start-up is refused if any interface already has an address beginning "198.18.".
        if (interfaces.Any(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString().StartsWith("198.18.", StringComparison.Ordinal)))) throw new IOException("虚拟网卡地址与其他 VPN 冲突");
        // Picks the first free name from utun16 to utun255; First throws if every one is taken.
        var device = Enumerable.Range(16, 240).Select(n => "utun" + n).First(n => interfaces.All(i => i.Name != n));
        // The tunnel is configured but disabled; it is enabled later through the API when "enable"
        // arrives.
        configuration["tun"] = MacConfiguration.TunOptions(device, false);
        if (Directory.Exists(directory)) return 14;
        PrivateFiles.Directory(directory);
        Process? core = null; HttpClient? api = null; Journal? journal = null;
        // Adds owner execute and group/other read and execute to PrivateFiles.FileMode600 on the
        // runtime directory.
        File.SetUnixFileMode(directory, PrivateFiles.FileMode600 | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        try
        {
            // The core is run from a copy inside the new directory and verified there, so the file
            // executed is the one that was checked.
            var copy = Path.Combine(directory, "mihomo"); File.Copy(CoreSession.VerifiedCore(), copy, false);
            File.SetUnixFileMode(copy, PrivateFiles.FileMode600 | UnixFileMode.UserExecute); CoreSession.VerifyCoreFile(copy);
            byte[] configurationBytes = JsonSerializer.SerializeToUtf8Bytes(configuration); try { await PrivateFiles.WriteNewAsync(Path.Combine(directory, "config.json"), configurationBytes, start.Token); } finally { CryptographicOperations.ZeroMemory(configurationBytes); }
            // A test run with -t must exit 0 before the real core starts; if waiting is cancelled,
            // the test process is killed.
            using (var check = StartCore(copy, directory, true)) { try { await check.WaitForExitAsync(start.Token); } catch { if (!check.HasExited) check.Kill(); throw; } if (check.ExitCode != 0) throw new IOException("虚拟网卡配置校验失败"); }
            core = StartCore(copy, directory, false);
            // The journal is written as soon as the core exists and before the watchdog starts, so
            // the watchdog or recovery can always find the core.
            using (var self = Process.GetCurrentProcess()) journal = new Journal(self.Id, self.StartTime.ToUniversalTime().Ticks, core.Id, core.StartTime.ToUniversalTime().Ticks, device, []);
            WriteJournal(directory, journal);
            var watchdog = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            watchdog.ArgumentList.Add("--tun-watchdog"); watchdog.ArgumentList.Add(directory);
            using var watch = Process.Start(watchdog) ?? throw new IOException("无法启动网络恢复监护进程");
            _ = watch.StandardOutput.BaseStream.CopyToAsync(Stream.Null); _ = watch.StandardError.BaseStream.CopyToAsync(Stream.Null);
            api = NewApi(request.ApiPort, request.Secret);
            await WaitApiAsync(api, core, start.Token);
            await SendAsync(channel, new Reply("ready", core.Id, device), start.Token);
            using var lifetime = new CancellationTokenSource(TimeSpan.FromHours(24));
            // One pending receive persists across iterations; the 500 ms delay only lets the loop
            // re-check the parent, the core and the lifetime.
            var command = ReceiveAsync<string>(channel, lifetime.Token);
            while (MacProxy.Alive(parent, parentStart) && !core.HasExited && !lifetime.IsCancellationRequested)
            {
                if (await Task.WhenAny(command, Task.Delay(500, lifetime.Token)) != command) continue;
                // Any command other than "enable", or a second "enable" after DNS was saved, ends
                // the session. A closed channel surfaces as EndOfStreamException.
                if (await command != "enable" || journal.Dns.Length != 0) break;
                using var authorized = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                await PatchTunAsync(api, device, true, authorized.Token);
                await MacTunNetwork.WaitAsync(device, true, authorized.Token);
                using (var prefs = new MacProxy.Preferences())
                {
                    // The journal is rewritten with the captured entries before any are set, so a
                    // crash mid-change still leaves the before values recorded.
                    var saved = prefs.Capture(0, true);
                    if (saved.Length == 0) throw new IOException("未找到可配置的网络服务");
                    journal = journal with { Dns = saved };
                    WriteJournal(directory, journal);
                    foreach (var service in saved) prefs.Set(service.Path, service.Applied);
                    prefs.Commit();
                }
                await SendAsync(channel, new Reply("enabled", core.Id, device), authorized.Token);
                command = ReceiveAsync<string>(channel, lifetime.Token);
            }
        }
        catch (EndOfStreamException) { }
        catch (OperationCanceledException) { }
        finally
        {
            // Cleanup order: disable the tunnel through the API (best effort, 3 s), stop the core,
            // then restore DNS and delete the runtime. If no journal exists yet, only the
            // directory is removed.
            if (api is not null) { try { using var off = new CancellationTokenSource(TimeSpan.FromSeconds(3)); await PatchTunAsync(api, device, false, off.Token); } catch { } api.Dispose(); }
            if (core is not null) { await StopCoreAsync(core); core.Dispose(); }
            if (journal is not null) await RecoverJournalAsync(directory, journal);
            else DeleteRuntime(directory);
        }
        return 0;
    }

    /// <summary>
    /// Polls every 500 ms while the journal exists and recovers once the recorded helper is dead.
    /// It returns when the journal disappears, which is how normal helper cleanup ends it.
    /// </summary>
    static async Task<int> WatchAsync(string directory) { if (!ValidJournalDirectory(directory)) return 11; PrivateFiles.CheckPath(directory); while (File.Exists(Path.Combine(directory, "journal.json"))) { var journal = ReadJournal(directory); if (!MacProxy.Alive(journal.Helper, journal.HelperStart)) { await RecoverJournalAsync(directory, journal); return 0; } await Task.Delay(500); } return 0; }
    /// <summary>
    /// Accepts only a direct child of Root named telladex-tun- plus 32 lowercase hex digits, before
    /// any path from the command line is read or deleted.
    /// </summary>
    static bool ValidJournalDirectory(string directory) => Path.GetDirectoryName(directory) == Root && Regex.IsMatch(Path.GetFileName(directory), "^telladex-tun-[0-9a-f]{32}$");
    static Journal ReadJournal(string directory) => JsonSerializer.Deserialize<Journal>(File.ReadAllText(Path.Combine(directory, "journal.json"))) ?? throw new IOException("恢复记录无效");
    /// <summary>
    /// Writes to a temporary file, flushes it to disk, then renames it over journal.json, so
    /// readers see either the old journal or the new one in full.
    /// </summary>
    static void WriteJournal(string directory, Journal value)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException();
        var temporary = Path.Combine(directory, "journal.tmp");
        using (var stream = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = PrivateFiles.FileMode600 }))
        {
            JsonSerializer.Serialize(stream, value);
            stream.Flush(true);
        }
        File.Move(temporary, Path.Combine(directory, "journal.json"), true);
    }
    /// <summary>
    /// A lock file beside the directory allows one recoverer at a time. It takes up to 40 tries 250
    /// ms apart, and returns early if another recoverer already removed the journal.
    /// </summary>
    static async Task RecoverJournalAsync(string directory, Journal journal)
    {
        var recoveryLock = directory + ".recovery.lock";
        FileStream? gate = null;
        for (var attempt = 0; attempt < 40 && gate is null; attempt++)
        {
            if (!File.Exists(Path.Combine(directory, "journal.json"))) return;
            try { gate = new FileStream(recoveryLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { await Task.Delay(250); }
        }
        if (gate is null) throw new IOException("网络恢复正在进行，请稍后重试");
        using (gate)
        {
            if (!File.Exists(Path.Combine(directory, "journal.json"))) return;
            // Re-read under the lock, because the caller's copy may predate the DNS entries.
            journal = ReadJournal(directory);
            if (MacProxy.Alive(journal.Core, journal.CoreStart))
            {
                using var core = Process.GetProcessById(journal.Core);
                await StopCoreAsync(core);
            }
            // Waits for the device to go away before DNS is touched.
            await MacTunNetwork.WaitAsync(journal.Device, false, CancellationToken.None);
            using (var prefs = new MacProxy.Preferences())
            {
                // If a value is still exactly what was applied, Before is written back. Otherwise
                // RestoreDns merges, and a value that is no longer a string is left alone.
                foreach (var entry in journal.Dns)
                    if (prefs.EqualsValue(entry.Path, entry.Applied)) prefs.Set(entry.Path, entry.Before);
                    else if (prefs.Get(entry.Path) is string current) prefs.Set(entry.Path, RestoreDns(current, entry));
                prefs.Commit();
            }
            // The journal is deleted only after the commit, so a failure earlier leaves it for
            // another attempt.
            File.Delete(Path.Combine(directory, "journal.json"));
            DeleteRuntime(directory);
        }
    }

    /// <summary>
    /// Works on plist XML. For example, if current still holds the applied ServerAddresses array
    /// alongside other keys changed since, only that key and array are removed and Before's array,
    /// if any, is appended. If current's servers differ from the applied ones, only the formatting
    /// changes.
    /// </summary>
    internal static string RestoreDns(string current, MacProxy.Entry entry)
    {
        var currentDocument = XDocument.Parse(current);
        var appliedDocument = XDocument.Parse(entry.Applied);
        var before = entry.Before is null ? null : XDocument.Parse(entry.Before);
        var appliedServers = ServerAddressesKey(appliedDocument)?.ElementsAfterSelf().FirstOrDefault();
        var currentKey = ServerAddressesKey(currentDocument);
        if (currentKey is not null && XNode.DeepEquals(currentKey.ElementsAfterSelf().FirstOrDefault(), appliedServers))
        {
            currentKey.ElementsAfterSelf().First().Remove(); currentKey.Remove();
            var oldServers = ServerAddressesKey(before)?.ElementsAfterSelf().FirstOrDefault();
            if (oldServers is not null) currentDocument.Root!.Element("dict")!.Add(new XElement("key", "ServerAddresses"), new XElement(oldServers));
        }
        return currentDocument.ToString(SaveOptions.DisableFormatting);
    }

    static void DeleteRuntime(string directory)
    {
        // Every entry is passed to PrivateFiles.CheckPath before the recursive delete.
        if (!ValidJournalDirectory(directory) || !Directory.Exists(directory)) return;
        PrivateFiles.CheckPath(directory);
        foreach (var item in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories)) PrivateFiles.CheckPath(item);
        Directory.Delete(directory, true);
    }
    static Process StartCore(string path, string directory, bool check)
    {
        // Output is redirected and drained below, because an unread pipe can fill and stall the
        // child.
        var startInfo = new ProcessStartInfo(path) { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "-d", directory, "-f", Path.Combine(directory, "config.json") }) startInfo.ArgumentList.Add(argument);
        if (check) startInfo.ArgumentList.Add("-t");
        var process = Process.Start(startInfo)!;
        _ = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        _ = process.StandardError.BaseStream.CopyToAsync(Stream.Null);
        return process;
    }

    /// <summary>
    /// Sends signal 15 and waits 5 s, then kills and waits 5 s more; a second timeout propagates.
    /// </summary>
    static async Task StopCoreAsync(Process core)
    {
        if (core.HasExited) return;
        kill(core.Id, 15);
        try { await core.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (TimeoutException) { if (!core.HasExited) core.Kill(); await core.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
    }
    /// <summary>
    /// Loopback only, with no proxy or redirects; every request carries the bearer secret and an
    /// 8-second timeout.
    /// </summary>
    internal static HttpClient NewApi(int port, string secret)
        => new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(8),
            DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", secret) }
        };
    /// <summary>
    /// The patch body holds only the tun section, built by the same TunOptions used for the initial
    /// configuration.
    /// </summary>
    static async Task PatchTunAsync(HttpClient api, string device, bool enabled, CancellationToken ct)
    {
        using var content = new StringContent(new JsonObject { ["tun"] = MacConfiguration.TunOptions(device, enabled) }.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        using var response = await api.PatchAsync("configs", content, ct);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Up to 100 probes of "version" 100 ms apart, stopping early if the core exits; connection
    /// errors count as not ready yet.
    /// </summary>
    static async Task WaitApiAsync(HttpClient api, Process core, CancellationToken ct)
    {
        for (var i = 0; i < 100 && !core.HasExited; i++)
        {
            try { using var response = await api.GetAsync("version", ct); if (response.IsSuccessStatusCode) return; }
            catch (HttpRequestException) { }
            await Task.Delay(100, ct);
        }
        throw new IOException("内核控制接口未就绪");
    }
    /// <summary>
    /// A 300-byte payload goes out as header 00 00 01 2C followed by the bytes, and the serialized
    /// buffer is zeroed afterwards.
    /// </summary>
    internal static async Task SendAsync<T>(Stream stream, T value, CancellationToken ct)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(value);
        try
        {
            if (data.Length > PacketLimit) throw new IOException("辅助请求过大");
            var header = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(header, data.Length);
            await stream.WriteAsync(header, ct); await stream.WriteAsync(data, ct); await stream.FlushAsync(ct);
        }
        finally { CryptographicOperations.ZeroMemory(data); }
    }
    internal static async Task<T> ReceiveAsync<T>(Stream stream, CancellationToken ct)
    {
        var header = new byte[4]; await stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // A header with the high bit set reads as negative and is rejected with the other
        // out-of-range lengths.
        if (length is < 1 or > PacketLimit) throw new IOException("辅助请求长度无效");
        var data = new byte[length];
        try { await stream.ReadExactlyAsync(data, ct); return JsonSerializer.Deserialize<T>(data) ?? throw new IOException("辅助请求无效"); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }
    internal static uint PeerUid(Socket socket) => getpeereid(socket.Handle, out var uid, out _) == 0 ? uid : throw new IOException("无法验证通信进程身份");
    /// <summary>
    /// Finds the key element whose text is ServerAddresses; its value is the next sibling element.
    /// </summary>
    internal static XElement? ServerAddressesKey(XDocument? doc) => doc?.Root?.Element("dict")?.Elements("key").FirstOrDefault(k => k.Value == "ServerAddresses");
    /// <summary>
    /// The client-side handle to a running helper. Closing the channel is what signals the helper
    /// to shut down.
    /// </summary>
    internal sealed class Lease(NetworkStream channel, Task<int> helper, string socketDirectory, int pid, string device, string journalDirectory) : IAsyncDisposable
    {
        NetworkStream channel = channel; Task<int> helper = helper; string socketDirectory = socketDirectory; string journalDirectory = journalDirectory;
        bool closed;
        public int Pid { get; } = pid; public string Device { get; } = device;
        public async Task EnableAsync(CancellationToken ct)
        {
            // The command is sent as a JSON string, and the helper accepts it only once per
            // session.
            await SendAsync(channel, "enable", ct);
            if ((await ReceiveAsync<Reply>(channel, ct)).State != "enabled") throw new IOException("虚拟网卡授权未完成");
        }
        /// <summary>
        /// Disposing the channel ends the helper's pending receive, which starts its cleanup. A
        /// retry skips that step but still waits on the helper and re-checks the journal and
        /// device, removing the socket directory only when both are gone.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (!closed) { closed = true; channel.Dispose(); }
            try { await helper.WaitAsync(TimeSpan.FromSeconds(20)); }
            catch (TimeoutException) { throw new IOException("虚拟网卡恢复未完成，请重试恢复后退出"); }
            if (File.Exists(Path.Combine(journalDirectory, "journal.json"))) throw new IOException("DNS 恢复未完成，请重试恢复后退出");
            if (MacTunNetwork.Active(Device)) throw new IOException("虚拟网卡尚未释放");
            if (Directory.Exists(socketDirectory)) { File.Delete(Path.Combine(socketDirectory, "control")); Directory.Delete(socketDirectory); }
        }
    }
}
