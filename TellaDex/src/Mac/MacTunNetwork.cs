/*
 * Opens HTTPS connections on macOS that are forced out through a named virtual adapter, and checks
 * that the system's own route agrees. ConnectAsync resolves the host and keeps only IPv4 addresses
 * that /sbin/route already sends through the device. For each such address it binds the socket to
 * that interface by index, connects, and queries the route again. Active and WaitAsync poll the
 * adapter's state, and ParseRouteInterface pulls the interface name out of the route tool's text.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
namespace TellaDex.Mac;
/// <summary>
/// The adapter counts as active only when it is up and holds the unicast address 198.18.0.1.
/// WaitAsync polls every 100 ms for up to 60 tries, about six seconds, then throws.
/// ParseRouteInterface returns the value of the first line shaped like "interface: name", or null
/// if there is none.
/// </summary>
internal static class MacTunNetwork { [DllImport("libSystem.B.dylib", SetLastError=true)] static extern int setsockopt(SafeSocketHandle socket, int level, int option, ref uint value, uint length); [DllImport("libSystem.B.dylib")] static extern uint if_nametoindex(string name); public static bool Active(string name) => NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == name && n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(IPAddress.Parse("198.18.0.1")))); public static async Task WaitAsync(string name, bool active, CancellationToken ct) { for (var i = 0; i < 60; i++) { if (Active(name) == active) return; await Task.Delay(100, ct); } throw new IOException(active ? "虚拟网卡未能启动" : "虚拟网卡尚未释放，请重试恢复"); } internal static string? ParseRouteInterface(string output){
        var match=Regex.Match(output,@"(?m)^\s*interface:\s*(\S+)\s*$");
        return match.Success?match.Groups[1].Value:null;
    }
    public static async ValueTask<Stream> ConnectAsync(string device,SocketsHttpConnectionContext context,CancellationToken ct){
        if(!OperatingSystem.IsMacOS()||!Active(device))throw new IOException("虚拟网卡不可用");
        var addresses=await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host,ct);
        foreach(var address in addresses.Where(a=>a.AddressFamily==AddressFamily.InterNetwork)){
            // An address routed through another interface is skipped, not treated as an error, so
            // only addresses the system already sends through the device are tried.
            if(await RouteInterfaceAsync(address,ct)!=device)continue;
            var socket=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
            try{
                BindInterface(socket,device);
                await socket.ConnectAsync(new IPEndPoint(address,context.DnsEndPoint.Port),ct);
                // A SocketException only moves on to the next address. This route-change
                // IOException, and any cancellation, reach the caller after the socket is
                // disposed.
                if(await RouteInterfaceAsync(address,ct)!=device)throw new IOException("验证期间出口路由发生变化");
                // Passing true makes the stream own the socket, so disposing the stream closes it.
                return new NetworkStream(socket,true);
            }catch(SocketException){socket.Dispose();}
            catch{socket.Dispose();throw;}
        }
        throw new IOException("HTTPS 验证未经过 TellaDex 虚拟网卡，请检查其他 VPN 或路由冲突");
    }
    static async Task<string?> RouteInterfaceAsync(IPAddress address,CancellationToken ct){
        var info=new ProcessStartInfo("/sbin/route"){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};
        foreach(var argument in new[]{"-n","get","-inet",address.ToString()})info.ArgumentList.Add(argument);
        using var process=Process.Start(info)!;
        var output=process.StandardOutput.ReadToEndAsync(ct);
        var error=process.StandardError.BaseStream.CopyToAsync(Stream.Null,ct);
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The route tool gets three seconds, and the caller's token can also end the wait. On
        // either, a still-running process is killed and the exception propagates.
        deadline.CancelAfter(TimeSpan.FromSeconds(3));
        try{await process.WaitForExitAsync(deadline.Token);}catch{if(!process.HasExited)process.Kill();throw;}
        await error;
        // A nonzero exit, such as when no route exists, yields null, which never equals a device
        // name.
        return process.ExitCode==0?ParseRouteInterface(await output):null;
    }
    internal static void BindInterface(Socket socket,string device){
        if(!OperatingSystem.IsMacOS())throw new PlatformNotSupportedException();
        var index=if_nametoindex(device);
        // A zero index means no interface currently has that name.
        if(index==0)throw new IOException("指定出口网卡已释放");
        if(setsockopt(socket.SafeHandle,0,25,ref index,sizeof(uint))!=0)throw new IOException("无法绑定指定出口网卡",new Win32Exception(Marshal.GetLastPInvokeError()));
    }
}
