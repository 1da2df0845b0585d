/*
 * Starts a local proxy core, connects to its authenticated HTTP control interface, and tears
 * everything down again. In proxy mode, StartAsync writes the configuration into a private session
 * directory and relaunches this executable with --core-supervisor. SuperviseAsync checks the core
 * binary's hash, runs a test pass, starts the core, prints its process id, and waits for its
 * standard input to close. In TUN mode, a MacTun lease owns the core instead. EnableProxyAsync
 * must follow StartAsync before VerifyAsync is meaningful. DisposeAsync undoes each step in
 * reverse order.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using TellaDex.Contracts;

namespace TellaDex.Mac;

internal sealed class CoreSession : IAsyncDisposable, IDisposable
{
    public const string ProbeUrl = "https://www.gstatic.com/generate_204";
    private Process? supervisor;
    private string? directory;
    /// <summary>
    /// Set only by EnableProxyAsync in proxy mode; while non-null, disposal waits for the system
    /// proxy to be restored.
    /// </summary>
    private MacProxy.Lease? proxy;
    private MacTun.Lease? tun;
    /// <summary>
    /// Set once TUN mode is enabled; it makes VerifyAsync connect through the device instead of the
    /// local HTTP proxy.
    /// </summary>
    private bool tunEnabled;
    public static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "TellaDex Mac Preview");
    public HttpClient Api { get; private set; } = null!;
    public int Port { get; private set; }
    public Process Core { get; private set; } = null!;
    public string? TunDevice => tun?.Device;
    /// <summary>
    /// Until EnableProxyAsync runs, and always in TUN mode, proxy is null, so only the core's
    /// liveness counts.
    /// </summary>
    public bool Healthy => Core is { HasExited: false } && (proxy is null || MacProxy.ReadStatus(proxy) == "ready");

    public static async Task<CoreSession> StartAsync(JsonObject profile, string? route, CancellationToken ct, string protocol = "auto", string routing = "global", ConnectionMode mode = ConnectionMode.Proxy)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("连接功能只能在 macOS 上运行");
        var session = new CoreSession();
        try
        {
            int apiPort = FreePort();
            // The two ports are drawn separately and redrawn until they differ, because the proxy
            // and the control API cannot share a port.
            session.Port = FreePort();
            while (apiPort == session.Port) session.Port = FreePort();
            // 32 random bytes give a 64-character hex bearer token for the control API.
            var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var options = new ConnectionOptions { RouteId = route, Protocol = protocol, Routing = routing, Mode = mode };
            var configuration = MacConfiguration.BuildConfiguration(profile, options, session.Port, apiPort, secret);
            if (mode == ConnectionMode.Tun)
            {
                // TUN mode skips the supervisor and the session directory; the lease supplies the
                // core's pid and the API client.
                session.tun = await MacTun.StartAsync(new(profile, options, session.Port, apiPort, secret), ct);
                session.Core = Process.GetProcessById(session.tun.Pid);
                session.Api = MacTun.NewApi(apiPort, secret);
                return session;
            }
            // The supervisor verifies the core, starts it, and stops it and removes
            // the session directory once its standard input is closed.
            PrivateFiles.Directory(DataRoot);
            var root = Path.Combine(DataRoot, "runtime");
            PrivateFiles.Directory(root);
            // The "N" format gives 32 lowercase hex digits, which is exactly the name pattern
            // SuperviseAsync accepts.
            session.directory = Path.Combine(root, "session-" + Guid.NewGuid().ToString("N"));
            PrivateFiles.Directory(session.directory);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(configuration);
            // The serialized bytes are wiped whether or not the write succeeds.
            try { await PrivateFiles.WriteNewAsync(Path.Combine(session.directory, "config.json"), bytes, ct); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            // Standard input is redirected so that closing it later tells the supervisor to stop.
            var self = new ProcessStartInfo(Environment.ProcessPath!)
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            self.ArgumentList.Add("--core-supervisor");
            self.ArgumentList.Add(session.directory);
            session.supervisor = Process.Start(self) ?? throw new IOException("内核监督进程无法启动");
            // Standard error is drained so the child cannot block on a full pipe; standard output
            // is kept for the pid line.
            _ = session.supervisor.StandardError.BaseStream.CopyToAsync(Stream.Null);
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(ct);
            startup.CancelAfter(TimeSpan.FromSeconds(20));
            // If the supervisor exits early with a failure code, it prints nothing, so
            // ReadLineAsync returns null and parsing fails; the 20-second limit covers a hang.
            if (!int.TryParse(await session.supervisor.StandardOutput.ReadLineAsync(startup.Token), out int pid))
                throw new IOException("内核完整性或配置检查失败");
            session.Core = Process.GetProcessById(pid);
            session.Api = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
                { BaseAddress = new Uri("http://127.0.0.1:" + apiPort + "/"), Timeout = TimeSpan.FromSeconds(8) };
            session.Api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
            // Polls "version" up to 50 times, 100 ms apart, and stops early if the core exits.
            for (int i = 0; ; i++)
            {
                try { using var response = await session.Api.GetAsync("version", ct); if (response.IsSuccessStatusCode) break; }
                catch (HttpRequestException) { }
                if (i == 49 || session.Core.HasExited) throw new IOException("内核控制接口未就绪");
                await Task.Delay(100, ct);
            }
            return session;
        }
        catch { await session.DisposeAsync(); throw; }
    }

    /// <summary>
    /// A proxy-mode core for latency probes only; it never touches the system proxy.
    /// </summary>
    public static Task<CoreSession> StartForProfileAsync(JsonObject profile, string route, CancellationToken ct) => StartAsync(profile, route, ct);

    public async Task VerifyAsync(CancellationToken ct)
    {
        // Probe through the local proxy or the TUN device; only a 204 response
        // counts as a working connection.
        using HttpMessageHandler handler = tunEnabled ? new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectCallback = (context, token) => MacTunNetwork.ConnectAsync(tun!.Device, context, token)
        } : new HttpClientHandler
        {
            Proxy = new WebProxy("http://127.0.0.1:" + Port),
            UseProxy = true,
            AllowAutoRedirect = false,
            UseCookies = false
        };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        using var request = new HttpRequestMessage(HttpMethod.Get, ProbeUrl);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        // Only the status matters, so the body is never buffered.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode != HttpStatusCode.NoContent)
            throw new HttpRequestException("HTTPS 验证未通过，尚未连接");
    }

    public async Task EnableProxyAsync(CancellationToken ct)
    {
        if (tun is not null) { await tun.EnableAsync(ct); tunEnabled = true; return; }
        // The lease is stored before waiting, so a failed or cancelled wait still lets
        // DisposeAsync restore the proxy.
        proxy = MacProxy.BeginEnable(Core, Port);
        await MacProxy.WaitReadyAsync(proxy, ct);
    }

    /// <summary>
    /// Follows each selector's "now" field from "TellaDex VPN" until it reaches a named,
    /// non-automatic route. The 16-hop limit ends cycles with an exception.
    /// </summary>
    public async Task<string> ActualRouteAsync(IReadOnlyList<RouteInfo> routes, CancellationToken ct)
    {
        // For example, "TellaDex VPN" → now "Auto" → now "HK 1"; if "HK 1" is a non-automatic
        // route, its Id is returned.
        string current = MacConfiguration.SelectionGroup;
        for (int i = 0; i < 16; i++)
        {
            var named = routes.FirstOrDefault(r => !r.IsAutomatic && r.Name == current);
            if (named is not null) return named.Id;
            using var response = await Api.GetAsync("proxies/" + Uri.EscapeDataString(current), ct);
            response.EnsureSuccessStatusCode();
            current = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))?["now"]?.GetValue<string>() ?? "";
        }
        throw new IOException("无法确认实际航线");
    }

    public async Task<int> DelayAsync(string route, CancellationToken ct)
    {
        // Automatic selection is probed through the TellaDex selector.
        string name = route == "auto" ? MacConfiguration.SelectionGroup : route;
        using var response = await Api.GetAsync("proxies/" + Uri.EscapeDataString(name) +
            "/delay?timeout=5000&url=" + Uri.EscapeDataString(ProbeUrl), ct);
        response.EnsureSuccessStatusCode();
        var data = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        // A missing delay field becomes -1 and is reported as unavailable.
        int delay = data?["delay"]?.GetValue<int>() ?? -1;
        if (delay < 0) throw new IOException("延迟不可用");
        return delay;
    }

    public async ValueTask DisposeAsync()
    {
        if (tun is not null) { await tun.DisposeAsync(); tun = null; tunEnabled = false; }
        if (supervisor is not null)
        {
            // Closing standard input ends the supervisor's ReadToEndAsync, and the supervisor then
            // kills the core and deletes the directory.
            supervisor.StandardInput.Close();
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try { await supervisor.WaitForExitAsync(deadline.Token); }
            catch (OperationCanceledException) { if (Core is { HasExited: false }) Core.Kill(); }
        }
        if (proxy is not null)
        {
            // Waits up to about 10 seconds. On failure it throws with proxy still set, so a later
            // dispose retries, and the handles below stay open.
            for (int i = 0; i < 100 && !ProxyRestored(); i++) await Task.Delay(100);
            if (!ProxyRestored()) throw new IOException("系统代理恢复未完成，请关闭尚未处理的授权窗口，再点击“恢复代理”后退出");
            proxy = null;
        }
        Api?.Dispose(); Core?.Dispose(); supervisor?.Dispose();
        supervisor = null;
        // The supervisor normally deletes the directory first. Every entry is path-checked before
        // the recursive delete.
        if (directory is not null && Directory.Exists(directory))
        {
            PrivateFiles.CheckPath(directory);
            foreach (var item in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories)) PrivateFiles.CheckPath(item);
            Directory.Delete(directory, true); directory = null;
        }
    }

    /// <summary>
    /// A second dispose finds nothing left to release. Runs off the UI thread, whose context the
    /// awaits inside DisposeAsync would otherwise need.
    /// </summary>
    public void Dispose() => Task.Run(() => DisposeAsync().AsTask()).GetAwaiter().GetResult();

    internal static string VerifiedCore()
    {
        // The core binary ships inside the app's own folder.
        var path = Path.Combine(AppContext.BaseDirectory, "core", "mihomo");
        VerifyCoreFile(path);
        return path;
    }

    internal static void VerifyCoreFile(string path)
    {
        // The architecture selects which entry of the embedded lock manifest holds the expected
        // hash.
        string architecture = RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "osx-x64" :
            RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" :
            throw new IOException("不支持的芯片架构");
        using var lockStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("TellaDex.CoreLock") ?? throw new IOException("缺少内核清单");
        using var lockFile = JsonDocument.Parse(lockStream);
        using var file = File.OpenRead(path);
        string actual = Convert.ToHexString(SHA256.HashData(file));
        string expected = lockFile.RootElement.GetProperty(architecture).GetProperty("sha256").GetString()!;
        // ToHexString yields uppercase, so the comparison ignores case.
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("内核校验失败");
    }

    /// <summary>
    /// Exit codes: 10 off macOS, 11 for a rejected path, 12 when the core's test run fails, and 0
    /// after a normal shutdown.
    /// </summary>
    public static async Task<int> SuperviseAsync(string path)
    {
        if (!OperatingSystem.IsMacOS()) return 10;
        string root = Path.Combine(DataRoot, "runtime") + Path.DirectorySeparatorChar;
        // The path must sit directly inside the runtime folder and be named like a directory
        // created by StartAsync.
        if (!path.StartsWith(root, StringComparison.Ordinal) || Path.GetDirectoryName(path) + Path.DirectorySeparatorChar != root ||
            !Regex.IsMatch(Path.GetFileName(path), "^session-[a-f0-9]{32}$")) return 11;
        PrivateFiles.CheckPath(path);
        string core = VerifiedCore();

        // A -t test run must exit with code 0 within 15 seconds before the real core starts.
        using (var check = Launch(true)) using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
        {
            try { await check.WaitForExitAsync(timeout.Token); }
            catch { if (!check.HasExited) check.Kill(); throw; }
            if (check.ExitCode != 0) return 12;
        }

        using var running = Launch(false);
        try
        {
            // StartAsync reads this line as the core's pid.
            Console.WriteLine(running.Id);
            await Console.Out.FlushAsync();
            // Returns when the parent closes standard input, which also happens if the parent
            // exits, or when the core exits.
            await Task.WhenAny(Console.In.ReadToEndAsync(), running.WaitForExitAsync());
        }
        finally { if (!running.HasExited) running.Kill(); await running.WaitForExitAsync(); }
        PrivateFiles.CheckPath(path);
        foreach (var item in Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories)) PrivateFiles.CheckPath(item);
        Directory.Delete(path, true);
        return 0;

        Process Launch(bool check)
        {
            // Build the argv-only process and pass the path positionally.
            var startup = new ProcessStartInfo(core) { WorkingDirectory = path, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true };
            startup.ArgumentList.Add("-d");
            startup.ArgumentList.Add(path);
            startup.ArgumentList.Add("-f");
            startup.ArgumentList.Add(Path.Combine(path, "config.json"));
            if (check) startup.ArgumentList.Add("-t");
            var process = Process.Start(startup)!;
            // Both output streams are drained without being awaited so the core never blocks on
            // them.
            process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            process.StandardError.BaseStream.CopyToAsync(Stream.Null);
            return process;
        }
    }
    /// <summary>
    /// The proxy counts as restored if the helper reports so, or if the helper has finished and
    /// left no journal behind.
    /// </summary>
    private bool ProxyRestored() => MacProxy.ReadStatus(proxy!) == "restored" ||
        (proxy!.Helper.IsCompleted && !File.Exists(Path.Combine(proxy.Directory, "journal.json")));

    /// <summary>
    /// Port 0 lets the OS pick a free port. The listener closes at once, so the port is free but
    /// not reserved.
    /// </summary>
    private static int FreePort() { using var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); return ((IPEndPoint)listener.LocalEndpoint).Port; }
}
