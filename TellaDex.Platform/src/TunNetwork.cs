using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using TellaDex.Contracts;

namespace TellaDex.Platform;

public static class WindowsPrivileges
{
    /// <summary>True only for an elevated administrator token; always false off Windows.</summary>
    public static bool IsAdministrator =>
        OperatingSystem.IsWindows() && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
}

/// <summary>
/// The core's TUN adapter: it carries 198.18.0.1, the first address of the fake-IP range the
/// configuration gives the core.
/// </summary>
public static class TunNetwork
{
    public const string DeviceName = "TellaDex-Tun";
    private static readonly IPAddress Gateway = IPAddress.Parse("198.18.0.1");

    /// <summary>The TellaDex adapter when it exists, in any state.</summary>
    public static NetworkInterface? ActiveAdapter() =>
        NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(adapter => adapter.Name == DeviceName);

    private static NetworkInterface? ReadyAdapter() => ActiveAdapter() is { OperationalStatus: OperationalStatus.Up } adapter
        && adapter.GetIPProperties().UnicastAddresses.Any(address => address.Address.Equals(Gateway)) ? adapter : null;

    /// <summary>Polls for about six seconds for the adapter to come up with its address.</summary>
    public static async Task WaitForAdapterAsync(CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < 60; attempt++)
        {
            if (ReadyAdapter() is not null) return;
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
        throw new ProfileException("tun_adapter_timeout", "虚拟网卡未能启动，请检查虚拟网卡组件后重试");
    }

    /// <summary>
    /// Connect callback for checks that must leave through the adapter: the socket is bound to
    /// the adapter's interface (IP_UNICAST_IF) and the connection must really use its address.
    /// </summary>
    public static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows() || ReadyAdapter() is not { } adapter)
        {
            throw new IOException("虚拟网卡不可用");
        }
        var index = adapter.GetIPProperties().GetIPv4Properties().Index;
        var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, AddressFamily.InterNetwork, cancellationToken).ConfigureAwait(false);
        foreach (var address in addresses)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // IP_UNICAST_IF (31) takes the interface index in network byte order.
                socket.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)31, IPAddress.HostToNetworkOrder(index));
                await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), cancellationToken).ConfigureAwait(false);
                if (!((IPEndPoint)socket.LocalEndPoint!).Address.Equals(Gateway))
                {
                    throw new IOException("HTTPS 验证未经过 TellaDex 虚拟网卡，请检查其他 VPN 或路由冲突");
                }
                return new NetworkStream(socket, true);
            }
            catch (SocketException) { socket.Dispose(); }
            catch { socket.Dispose(); throw; }
        }
        throw new IOException("HTTPS 验证未经过 TellaDex 虚拟网卡，请检查其他 VPN 或路由冲突");
    }
}

/// <summary>
/// The Wintun component the core needs for TUN mode: wintun.dll beside the core, and its driver,
/// which creating an adapter once installs (administrator only).
/// </summary>
public static class TunComponent
{
    private static string Library => Path.Combine(AppContext.BaseDirectory, "vendor", "mihomo", "wintun.dll");

    public static Task<TunComponentInfo> InspectAsync(bool install = false, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(new TunComponentInfo { State = "unsupported", Message = "虚拟网卡组件仅在 Windows 上使用。" });
        }
        if (!File.Exists(Library))
        {
            return Task.FromResult(new TunComponentInfo { State = "missing", Message = "虚拟网卡组件缺失，请重新安装客户端。" });
        }
        var version = FileVersionInfo.GetVersionInfo(Library).ProductVersion ?? "";
        if (install && !WindowsPrivileges.IsAdministrator)
        {
            return Task.FromResult(new TunComponentInfo { Available = true, State = "elevation_required", Version = version,
                Message = "准备虚拟网卡需要管理员授权，请以管理员身份重新启动客户端。" });
        }
        try
        {
            var library = NativeLibrary.Load(Library);
            try
            {
                if (install)
                {
                    // Creating an adapter installs the driver when it is missing; the adapter
                    // itself is closed (removed) at once.
                    var create = Marshal.GetDelegateForFunctionPointer<CreateAdapter>(NativeLibrary.GetExport(library, "WintunCreateAdapter"));
                    var close = Marshal.GetDelegateForFunctionPointer<CloseAdapter>(NativeLibrary.GetExport(library, "WintunCloseAdapter"));
                    var adapter = create("TellaDex-Setup", "TellaDex", 0);
                    if (adapter == 0) throw new IOException("Wintun adapter");
                    close(adapter);
                }
                var driver = Marshal.GetDelegateForFunctionPointer<DriverVersion>(NativeLibrary.GetExport(library, "WintunGetRunningDriverVersion"))();
                return Task.FromResult(driver == 0
                    ? new TunComponentInfo { Available = true, State = "driver_missing", Version = version, Message = "虚拟网卡驱动尚未准备，首次使用前请点击“准备虚拟网卡”。" }
                    : new TunComponentInfo { Available = true, State = "ready", Version = version, DriverVersion = $"{driver >> 16}.{driver & 0xFFFF}", Message = "虚拟网卡组件已就绪。" });
            }
            finally { NativeLibrary.Free(library); }
        }
        catch (Exception error) when (error is IOException or DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            return Task.FromResult(new TunComponentInfo { State = "failed", Version = version, Message = "虚拟网卡组件无法加载，请重新安装客户端。" });
        }
    }

    public static async Task VerifyForConnectionAsync(CancellationToken ct)
    {
        if (!(await InspectAsync(ct: ct).ConfigureAwait(false)).Available)
        {
            throw new ProfileException("tun_component_missing", "虚拟网卡组件缺失或无法加载，请重新安装客户端");
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate nint CreateAdapter(string name, string tunnelType, nint requestedGuid);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CloseAdapter(nint adapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DriverVersion();
}

public static class NetworkConflictResolver
{
    /// <summary>
    /// Before a TUN connection, waits up to five seconds for the adapter of a previous session to
    /// go; the engine refuses to start while it is still there.
    /// </summary>
    public static async Task ResolveAsync(ConnectionMode mode, Action<string> progress, CancellationToken ct)
    {
        if (mode != ConnectionMode.Tun || TunNetwork.ActiveAdapter() is null) return;
        progress("正在等待上一次连接的虚拟网卡释放…");
        for (var attempt = 0; attempt < 50 && TunNetwork.ActiveAdapter() is not null; attempt++)
        {
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
    }
}
