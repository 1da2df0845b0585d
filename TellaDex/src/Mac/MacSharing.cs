/*
 * Shares a running session on one LAN adapter through an authenticated HTTP proxy, run by a core
 * started under a supervisor child process of this executable. The proxy only forwards clients
 * from the adapter's subnet to the local upstream port and rejects everything else. Starting
 * reserves a port, writes a private config, launches the supervisor, reads the core's process id
 * from it and then polls the port until it accepts connections. Disposing ends the supervisor by
 * closing its input.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TellaDex.Contracts;
using TellaDex.Platform;
namespace TellaDex.Mac;
internal sealed class MacSharing : IAsyncDisposable
{
    private Process? supervisor, core;
    public required LanAdapter Adapter { get; init; }
    public int Port { get; private set; }
    /// <summary>
    /// Every instance gets a fresh 32-character hex password from 16 random bytes.
    /// </summary>
    public string Password { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    /// <summary>
    /// Sharing counts as alive only while the core process runs and the adapter is still present.
    /// </summary>
    public bool Alive => core is { HasExited: false } && LanAdapters.List().Contains(Adapter);
    internal static JsonObject Configuration(LanAdapter adapter, int port, string password, int upstream) => new()
    {
        ["mode"] = "rule", ["log-level"] = "silent", ["allow-lan"] = false, ["ipv6"] = false,
        ["listeners"] = new JsonArray(new JsonObject
        {
            ["name"] = "share", ["type"] = "http", ["listen"] = adapter.Address, ["port"] = port,
            ["users"] = new JsonArray(new JsonObject { ["username"]="telladex", ["password"]=password })
        }),
        ["proxies"] = new JsonArray(new JsonObject { ["name"]="session", ["type"]="http", ["server"]="127.0.0.1", ["port"]=upstream }),
        ["rules"] = new JsonArray("SRC-IP-CIDR," + LanAdapters.Subnet(adapter) + ",session", "MATCH,REJECT")
    };
    public static async Task<MacSharing> StartAsync(LanAdapter adapter, int upstream, CancellationToken ct)
    {
        if (!OperatingSystem.IsMacOS() || !LanAdapters.List().Contains(adapter)) throw new IOException("所选局域网已改变。");
        var share = new MacSharing { Adapter = adapter };
        // Binding port 0 on the adapter lets the system pick a free port. It is released at once
        // for the core to use.
        using (var anchor = new TcpListener(IPAddress.Parse(adapter.Address), 0)) { anchor.Start(); share.Port = ((IPEndPoint)anchor.LocalEndpoint).Port; }
        var runtime = Path.Combine(CoreSession.DataRoot, "runtime"); PrivateFiles.Directory(runtime);
        var directory = Path.Combine(runtime, "session-" + Guid.NewGuid().ToString("N")); PrivateFiles.Directory(directory);
        try
        {
            var config = JsonSerializer.SerializeToUtf8Bytes(Configuration(adapter, share.Port, share.Password, upstream));
            // The serialized config contains the password, so the buffer is wiped even if writing
            // fails.
            try { await PrivateFiles.WriteNewAsync(Path.Combine(directory, "config.json"), config, ct); }
            finally { CryptographicOperations.ZeroMemory(config); }
            var info = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute=false, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true };
            info.ArgumentList.Add("--core-supervisor"); info.ArgumentList.Add(directory);
            share.supervisor = Process.Start(info) ?? throw new IOException("共享服务无法启动。");
            // Standard error is drained and discarded so the child is not stalled by a full pipe.
            _ = share.supervisor.StandardError.BaseStream.CopyToAsync(Stream.Null);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(20));
            // The supervisor's first output line must be the core's process id, and it must arrive
            // within 20 seconds.
            if (!int.TryParse(await share.supervisor.StandardOutput.ReadLineAsync(deadline.Token), out int pid)) throw new IOException("共享服务配置未通过检查。");
            share.core = Process.GetProcessById(pid);
            // The port is checked up to 30 times, 100 ms apart, and the adapter and core must stay
            // alive throughout.
            for (int i=0;i<30;i++)
            {
                ct.ThrowIfCancellationRequested();
                if (!share.Alive) throw new IOException("共享网络已改变。");
                try { using var client = new TcpClient(); await client.ConnectAsync(IPAddress.Parse(adapter.Address), share.Port, deadline.Token); return share; }
                catch (SocketException) { await Task.Delay(100, ct); }
            }
            throw new IOException("共享服务未就绪。");
        }
        catch { await share.DisposeAsync(); throw; }
    }
    public async ValueTask DisposeAsync()
    {
        if (supervisor is not null)
        {
            // Closing standard input tells the supervisor to stop. If it has not exited within 10
            // seconds, the wait throws.
            supervisor.StandardInput.Close();
            await supervisor.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            supervisor.Dispose(); supervisor = null;
        }
        core?.Dispose(); core = null;
    }
}
