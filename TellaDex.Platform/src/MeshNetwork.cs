/*
 * Starts a Windows mesh network from a lease: it validates the lease and the local IPv4 routes,
 * hash-pins the bundled core files, opens a firewall, launches the core executable under a job and
 * waits for the adapter to carry the leased address. After startup, UpdateMembers moves an expiry
 * forward, and StopAtAsync watches that expiry and disposes the session once it passes without
 * renewal. Dispose tears down discovery, the job, the process, the pinned files, the firewall and
 * the workspace in that order. MeshDriverLease separately removes a driver service registration
 * that appeared during the session and points at the bundled driver.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
namespace TellaDex.Platform;
public sealed class MeshNetwork : IDisposable {
 /// <summary>
 /// Expected SHA-256 values, as hex, for every file PinFiles opens; names are matched
 /// case-insensitively.
 /// </summary>
 static readonly Dictionary<string,string> Hashes=new(StringComparer.OrdinalIgnoreCase){["easytier-core.exe"]="DA7EB2D24B5416F3D3407636949E964A0750E3F9DC53A828CB6799A57EAD445D",["wintun.dll"]="E5DA8447DC2C320EDC0FC52FA01885C103DE8C118481F683643CACC3220DAFCE",["Packet.dll"]="AB3CCE674F5216895FD26A073771F82B05D4C8B214A89F0F288A59774A06B14B",["WinDivert64.sys"]="8DA085332782708D8767BCACE5327A6EC7283C17CFB85E40B03CD2323A90DDC2"};
 /// <summary>
 /// The job starts the core process. The binaries list holds the pinned file streams open until
 /// Dispose.
 /// </summary>
 readonly RuntimeWorkspace workspace;readonly NativeCoreJob job=new();readonly CancellationTokenSource stopped=new();readonly List<FileStream> binaries=new();
 /// <summary>
 /// validUntil holds the lease expiry in Unix seconds and is read and written with Interlocked.
 /// disposed changes from 0 to 1 once, in Dispose.
 /// </summary>
 Process? child;GameDiscovery? discovery;MeshFirewall? firewall;int disposed;long validUntil;
 public string Grant{get;private set;}="";
 /// <summary>
 /// HasExited throws InvalidOperationException when the process cannot be queried, and this reports
 /// that case as not alive.
 /// </summary>
 public bool Alive{get{try{return Volatile.Read(ref disposed)==0&&child is { HasExited:false}&&firewall?.Alive==true;}catch(InvalidOperationException){return false;}}}
 MeshNetwork(string directory)=>workspace=new(Path.Combine(directory,"mesh"));
 /// <summary>
 /// Each pinned file is opened with FileShare.Read and stays open, so other handles cannot write or
 /// delete it between the hash check and the core's launch.
 /// </summary>
 void PinFiles(string dir){
  // Any DLL in the folder that is not listed in Hashes fails the check before any file is hashed.
  foreach(var f in Directory.EnumerateFiles(dir,"*.dll")) if(!Hashes.ContainsKey(Path.GetFileName(f))) throw new IOException("Unexpected mesh DLL");
  // The stream is added to binaries before its hash is checked, so a mismatch still leaves it for
  // Dispose to close.
  foreach(var (f,h) in Hashes){ string p=Path.Combine(dir,f);RuntimeWorkspace.RejectRedirectedPath(p);var s=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read);binaries.Add(s);
   if(!Convert.ToHexString(SHA256.HashData(s)).Equals(h,StringComparison.OrdinalIgnoreCase))throw new IOException("Mesh core integrity");
  }
 }
 internal static bool Overlaps(IPAddress ip,string route){ var p=route.Split('/');if(p.Length!=2||!IPAddress.TryParse(p[0],out var net)||!int.TryParse(p[1],out var bits)||bits<0||bits>32)throw new IOException("Invalid route");if(bits==0||net.AddressFamily!=AddressFamily.InterNetwork)return false;var a=ip.GetAddressBytes();var c=net.GetAddressBytes();for(int i=0;i<Math.Min(24,bits);i++)if(((a[i/8]^c[i/8])&(128>>(i%8)))>0)return false;return true;}
 /// <summary>
 /// The routes are read through PowerShell Get-NetRoute as "prefix|alias" lines. A linked token
 /// limits the read to 7 seconds.
 /// </summary>
 static async Task CheckRoutes(IPAddress ip,CancellationToken ct){var start=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,@"WindowsPowerShell\v1.0\powershell.exe"))
  {UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};foreach(var arg in new[]{"-NoProfile","-NonInteractive","-Command","$ErrorActionPreference='Stop'; Get-NetRoute -AddressFamily IPv4 -PolicyStore ActiveStore | ForEach-Object { $_.DestinationPrefix + '|' + $_.InterfaceAlias }"})start.ArgumentList.Add(arg);using var p=Process.Start(start)??throw new IOException("route read");using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(7));
 // The process tree is killed whenever it is still running, which includes a timeout or caller
 // cancellation that leaves the await.
 string text;try{var read=p.StandardOutput.ReadToEndAsync(timeout.Token);await p.WaitForExitAsync(timeout.Token);text=await read;}finally{if(!p.HasExited)p.Kill(true);}
 if(p.ExitCode!=0||text.Length==0)throw new ProfileException("mesh_routes_unknown","无法核对 Windows 路由，未启用组网。");
 foreach(var line in text.Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)){var parts=line.Split('|',2);if(parts.Length!=2)throw new IOException("route read");
  // A prefix ending in "/1" on the TunNetwork.DeviceName interface is skipped. Every other
  // overlapping route blocks startup.
  if(!(parts[0].EndsWith("/1") && parts[1].Equals(TunNetwork.DeviceName,StringComparison.OrdinalIgnoreCase)) && Overlaps(ip,parts[0]))throw new ProfileException("mesh_route_conflict","虚拟网段与本机已有路由冲突，请使用其他虚拟网络。");}
 }
 /// <summary>
 /// The public entry passes relayOnly as null, so neither the bind-device setting nor the P2P
 /// settings are added.
 /// </summary>
 public static Task<MeshNetwork> StartAsync(string directory,JsonObject lease,CancellationToken ct)=>StartAsync(directory,lease,relayOnly:null,ct);
 internal static async Task<MeshNetwork> StartAsync(string directory,JsonObject lease,bool? relayOnly,CancellationToken ct){
  if(!WindowsPrivileges.IsAdministrator)throw new ProfileException("mesh_elevation_required","组网需要 Windows 管理员授权。");
  string room=(string)lease["Room"]!,credential=(string)lease["Credential"]!;IPAddress? ip;
  // A room name needs 8 to 64 ASCII letters, digits, '-' or '_'. The credential must decode to 32
  // bytes. The Ip must be 10.238.x.x. The endpoint must be a tcp URI with a port from 31001 to
  // 31254 and no user info, query or fragment.
  if(room is null || room.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'&&c!='_') || room.Length is<8 or>64 || credential is null || Convert.FromBase64String(credential).Length!=32 || !IPAddress.TryParse((string)lease["Ip"]!,out ip) || ip.GetAddressBytes() is not [10,238,_,_] || !Uri.TryCreate((string)lease["Endpoint"]!,UriKind.Absolute,out var remote) || remote.Scheme!="tcp" || remote.Port is<31001 or>31254 || remote.UserInfo!="" || remote.Query!="" || remote.Fragment!="")throw new ProfileException("mesh_response_invalid","组网服务返回的配置无效。");
  // A lease is accepted only if it expires in the future and no more than 6 minutes from now.
  var expires=DateTimeOffset.FromUnixTimeSeconds((long)lease["Expires"]!);if(expires<=DateTimeOffset.UtcNow||expires>DateTimeOffset.UtcNow.AddMinutes(6))throw new IOException("expired lease");
  await CheckRoutes(ip,ct);var binDirectory=Path.Combine(AppContext.BaseDirectory,"vendor","easytier");
  var result=new MeshNetwork(directory);
  try{result.PinFiles(binDirectory);result.Grant=(string)lease["Grant"]!;
  // Reserve loopback control port, then let the core own the listen ports.
  using var reservation=new TcpListener(IPAddress.Loopback,0);reservation.Start();int rpc=((IPEndPoint)reservation.LocalEndpoint).Port;reservation.Stop();
  // Binding to port 0 picks a free port for the firewall to open. The socket is disposed just
  // before launch so the core can bind that same port for TCP and UDP.
  using var port=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);port.Bind(new IPEndPoint(IPAddress.Any,0));int listen=((IPEndPoint)port.LocalEndPoint!).Port;
  result.firewall=await MeshFirewall.OpenAsync(ip,listen,ct);
  port.Dispose();string[] args=[
   "--listeners",$"tcp://0.0.0.0:{listen}",$"udp://0.0.0.0:{listen}",
   "--network-name",room,"--secure-mode","--private-mode","true","--ipv4",$"{ip}/24",
   "--peers",remote.GetLeftPart(UriPartial.Authority),"--dev-name","TellaDex-Mesh",
   "--hostname",(string)lease["Device"]!,"--disable-upnp","--enable-udp-broadcast-relay","--disable-ipv6",
   "--rpc-portal",$"127.0.0.1:{rpc}","--rpc-portal-whitelist","192.0.2.1/32"];
  // Any non-null relayOnly turns device binding off. A value of true also turns off direct peer
  // links and hole punching.
  if(relayOnly is not null)args=[..args,"--bind-device","false"];
  if(relayOnly==true)args=[..args,"--disable-p2p","true","--disable-udp-hole-punching","--disable-tcp-hole-punching"];
  result.child=result.job.Start(Path.Combine(binDirectory,"easytier-core.exe"),args,result.workspace.DirectoryPath,credential);
  // The loop polls 75 times at 160 ms, about 12 seconds. It fails early if the core or the
  // firewall exits.
  for(int i=0;i<75;i++){if(result.child.HasExited)throw new ProfileException("mesh_core_exited","组网内核启动失败。");
   if(!result.firewall.Alive)throw new IOException("mesh guard exited");
   // Discovery exists only after the adapter is up, so the UpdateMembers call from the lease is
   // the first to push members. The expiry watcher runs without being awaited.
   if(result.firewall.RoutesReady && NetworkInterface.GetAllNetworkInterfaces().Any(a=>a.Name=="TellaDex-Mesh"&&a.OperationalStatus==OperationalStatus.Up&&a.GetIPProperties().UnicastAddresses.Any(x=>x.Address.Equals(ip)))){result.discovery=new GameDiscovery(ip);result.UpdateMembers(lease);_=result.StopAtAsync(result.stopped.Token);return result;}await Task.Delay(160,ct);}
  throw new ProfileException("mesh_adapter_timeout","虚拟网卡未取得分配地址。");
 }catch{result.Dispose();throw;}}
 /// <summary>
 /// A renewal must meet the same expiry window as a new lease. validUntil is stored even before
 /// discovery exists. A missing Members array clears the list, entries that are not objects are
 /// skipped, and an unparsable Ip throws.
 /// </summary>
 public void UpdateMembers(JsonObject response){
  long expires=(long)response["Expires"]!;if(expires<=DateTimeOffset.UtcNow.ToUnixTimeSeconds()||expires>DateTimeOffset.UtcNow.AddMinutes(6).ToUnixTimeSeconds())throw new IOException("invalid mesh lease renewal");
  Interlocked.Exchange(ref validUntil,expires);var scanner=discovery;if(scanner is null)return;
  var members=response["Members"] as JsonArray??[];scanner.UpdateMembers([.. members.OfType<JsonObject>().Select(x=>IPAddress.Parse((string)x["Ip"]!))]);}
 async Task StopAtAsync(CancellationToken ct){
  // The remaining time is recomputed after each delay, so a renewal during the wait extends the
  // session instead of ending it.
  try{while(!ct.IsCancellationRequested){var remaining=DateTimeOffset.FromUnixTimeSeconds(Interlocked.Read(ref validUntil))-DateTimeOffset.UtcNow;if(remaining<=TimeSpan.Zero){Dispose();return;}await Task.Delay(remaining,ct);}}catch(OperationCanceledException){}catch(IOException){}}
 /// <summary>
 /// Repeat calls return at once. The nested finally blocks let each later teardown step run even if
 /// an earlier one throws. The child gets up to 4 seconds to exit after the job is disposed.
 /// </summary>
 public void Dispose(){if(Interlocked.Exchange(ref disposed,1)!=0)return;stopped.Cancel();try{discovery?.Dispose();}finally{job.Dispose();try{child?.WaitForExit(4000);}finally{child?.Dispose();foreach(var stream in binaries)stream.Dispose();try{firewall?.Dispose();}finally{stopped.Dispose();workspace.Dispose();}}}}
}
internal sealed class MeshDriverLease {
 const string ServiceName="WinDivert",Key=@"SYSTEM\CurrentControlSet\Services\WinDivert";
 /// <summary>
 /// Status holds seven uint fields in the order QueryServiceStatus writes them.
 /// </summary>
 readonly bool presentAtStart;readonly string expectedPath;struct Status {public uint Type,State,Controls,Win32Exit,SpecificExit,Checkpoint,Wait;}
 [System.Runtime.InteropServices.DllImport("advapi32",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern nint OpenSCManager(string? machine,string? database,uint access);
 [System.Runtime.InteropServices.DllImport("advapi32",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern nint OpenService(nint scm,string name,uint access);
 [System.Runtime.InteropServices.DllImport("advapi32",SetLastError=true)] static extern bool QueryServiceStatus(nint svc,out Status status);
 [System.Runtime.InteropServices.DllImport("advapi32",SetLastError=true)] static extern bool ControlService(nint svc,uint control,out Status status);
 [System.Runtime.InteropServices.DllImport("advapi32",SetLastError=true)] static extern bool DeleteService(nint svc);
 [System.Runtime.InteropServices.DllImport("advapi32")] static extern bool CloseServiceHandle(nint handle);
 /// <summary>
 /// presentAtStart records whether the service key existed at construction. Restore never removes a
 /// registration that was already there.
 /// </summary>
 public MeshDriverLease(string directory){expectedPath=Path.GetFullPath(Path.Combine(directory,"WinDivert64.sys"));using var key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Key);presentAtStart=key is not null;}
 /// <summary>
 /// The check removes quotes, expands environment variables and strips a leading "\??\" before it
 /// compares the full path with expectedPath, ignoring case.
 /// </summary>
 bool Matches(){using var key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Key);if(key?.GetValue("ImagePath") is not string raw)return false;raw=Environment.ExpandEnvironmentVariables(raw.Trim('"'));if(raw.StartsWith(@"\??\",StringComparison.Ordinal))raw=raw[4..];return Path.IsPathFullyQualified(raw)&&string.Equals(Path.GetFullPath(raw),expectedPath,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Matches is checked again on every attempt. At state 1 the service is deleted, and error 1072 is
 /// accepted. At state 4, control 1 is sent. Error 1060 on open returns quietly. After 32 tries at
 /// 250 ms, about 8 seconds, it throws.
 /// </summary>
 public void Restore(){if(presentAtStart||!Matches())return;var scm=OpenSCManager(null,null,1);if(scm==IntPtr.Zero)throw new System.ComponentModel.Win32Exception();try{var svc=OpenService(scm,ServiceName,65536|4|32);if(svc==IntPtr.Zero){if(System.Runtime.InteropServices.Marshal.GetLastWin32Error()==1060)return;throw new System.ComponentModel.Win32Exception();}try{for(int attempt=0;attempt<32;attempt++){if(!Matches())return;if(!QueryServiceStatus(svc,out var status))throw new System.ComponentModel.Win32Exception();if(status.State==1){if(!DeleteService(svc)&&System.Runtime.InteropServices.Marshal.GetLastWin32Error()!=1072)throw new System.ComponentModel.Win32Exception();return;}if(status.State==4)ControlService(svc,1,out _);System.Threading.Thread.Sleep(250);}throw new IOException("The mesh driver is still in use.");}finally{CloseServiceHandle(svc);}}finally{CloseServiceHandle(scm);}}
}
