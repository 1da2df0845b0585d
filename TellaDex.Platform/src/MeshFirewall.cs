/*
 * Runs a second copy of the current executable as a guard process that adds Windows Firewall allow
 * rules for a mesh session and removes them when the session ends. OpenAsync starts the guard with
 * a session id, the parent's identity, an address and a port, then waits for the guard's named
 * "ready" event. Run is the guard side: it checks its arguments, takes a machine-wide mutex, adds
 * transport rules, then polls for the mesh interface before adding overlay rules and setting
 * "routed". Dispose sets "stop" and requires the guard to exit with code 0. Three named events
 * keyed by the session id link the two processes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using TellaDex.Contracts;
namespace TellaDex.Platform;

public sealed class MeshFirewall : IDisposable
{
 readonly EventWaitHandle stop,routed; readonly Process guard;
 MeshFirewall(EventWaitHandle stop,EventWaitHandle routed,Process guard){this.stop=stop;this.routed=routed;this.guard=guard;}
 internal bool Alive{get{try{return !guard.HasExited;}catch(InvalidOperationException){return false;}}}
 /// <summary>
 /// Polls "routed" without blocking, so this is true only while the guard is alive and has added
 /// its overlay rules.
 /// </summary>
 internal bool RoutesReady=>Alive && routed.WaitOne(0); internal static async Task<MeshFirewall> OpenAsync(IPAddress ip,int port,CancellationToken ct)
 {
 var id=Guid.NewGuid().ToString("N");var n="Local\\TellaDex.Mesh."+id;
 using var ready=new EventWaitHandle(false,EventResetMode.ManualReset,n+".ready");
 EventWaitHandle? stop=new(false,EventResetMode.ManualReset,n+".stop"),routed=new(false,EventResetMode.ManualReset,n+".routed");
 var p=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,CreateNoWindow=true};
 // The parent's start time in ticks is passed with its process id so the guard can tell its real
 // parent from a later process that reuses the id.
 string[] arguments=["--mesh-firewall",id,Environment.ProcessId.ToString(),Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks.ToString(),ip.ToString(),
port.ToString()];
 foreach(var a in arguments)p.ArgumentList.Add(a);Process? guard=null;
 try{guard=Process.Start(p)??throw new IOException("Mesh guard unavailable");
 // 80 polls of 100 ms give the guard about eight seconds. If the guard exits early, for example
 // with code 2 or 3 from Run, the loop stops at once and throws.
 for(var i=0;i<80;i++){if(ready.WaitOne(0))return new(stop!,routed!,guard);if(guard.HasExited)break;await Task.Delay(100,ct);}throw new IOException("Mesh guard could not acquire this session");}
 catch{stop.Set();guard?.Dispose();stop.Dispose();routed!.Dispose();throw;}
 }
 /// <summary>
 /// Waits up to 14 seconds for the guard. A timeout or a nonzero exit code throws, but all handles
 /// are still disposed.
 /// </summary>
 public void Dispose(){stop.Set();try{if(!guard.WaitForExit(14000)||guard.ExitCode!=0)throw new IOException("Mesh resource restoration did not finish.");}finally{guard.Dispose();stop.Dispose();routed.Dispose();}}
 public static int Run(string[] args)
 {
 if(args.Length!=6 || !Guid.TryParseExact(args[1],"N",out _) || !int.TryParse(args[2],out var parent) || !long.TryParse(args[3],out var created)|| !IPAddress.TryParse(args[4],out var ip)||ip.GetAddressBytes() is not [10,238,_,_]||!int.TryParse(args[5],out var port)||port<1024||port>65535) return 2;
 using var p=Process.GetProcessById(parent);if(p.StartTime.ToUniversalTime().Ticks!=created || !string.Equals(p.MainModule?.FileName,Environment.ProcessPath,StringComparison.OrdinalIgnoreCase)) return 2;
 using var guard=new Mutex(false,"Global\\TellaDex.Mesh.Guard.v1");
 // Only one guard can run on the machine at a time. An abandoned mutex counts as owned; a mutex
 // held by another guard ends this one with code 3.
 bool owns;try{owns=guard.WaitOne(0);}catch(AbandonedMutexException){owns=true;}if(!owns)return 3;
 var n="Local\\TellaDex.Mesh."+args[1];using var ready=EventWaitHandle.OpenExisting(n+".ready");using var stop=EventWaitHandle.OpenExisting(n+".stop");using var routed=EventWaitHandle.OpenExisting(n+".routed");
 var directory=Path.Combine(AppContext.BaseDirectory,"vendor","easytier");var drivers=new MeshDriverLease(directory);
 var policy=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2",true))!;var rules=new MeshCoreRules(policy,directory);
 var names=new List<string>();
 void addRule(int protocol,bool overlay)
 {
  dynamic r=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule",true))!;var name=$"TellaDex Mesh {args[1]} {protocol} {(overlay?"room":"transport")}";
  r.Name=name;r.Grouping="TellaDex Mesh";r.Protocol=protocol;r.Direction=1;r.Action=1;r.Profiles=int.MaxValue;
  if(overlay){r.LocalAddresses=ip.ToString();r.RemoteAddresses=LanAdapters.Subnet(new("", "", ip.ToString(), 24, ""));r.Interfaces=new object[]{"TellaDex-Mesh"};}
  else{r.ApplicationName=Path.Combine(directory,"easytier-core.exe");r.LocalPorts=port.ToString();}
  r.EdgeTraversal=false;r.Enabled=true;((dynamic)policy).Rules.Add(r);names.Add(name);
 }
 // "ready" is set only after the TCP (6) and UDP (17) rules for easytier-core on the port exist.
 try{addRule(6,false);addRule(17,false);ready.Set();bool added=false;
  while(!p.HasExited&&!stop.WaitOne(400)){
   bool visible=NetworkInterface.GetAllNetworkInterfaces().Any(n=>n.Name=="TellaDex-Mesh"&&n.GetIPProperties().UnicastAddresses.Any(x=>x.Address.Equals(ip)));
   // Once overlay rules are in place, the interface losing the address ends the session and
   // cleanup runs.
   if(added&&!visible)break;
   if(!added&visible){addRule(6,true);addRule(17,true);dynamic r=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule",true))!;var name="TellaDex Mesh "+args[1]+" file transfer";r.Name=name;r.Grouping="TellaDex Mesh";r.ApplicationName=Path.Combine(AppContext.BaseDirectory,"TellaDex.exe");r.Protocol=6;r.LocalPorts=FileTransferWire.Port.ToString();r.Direction=1;r.Action=1;r.LocalAddresses=ip.ToString();r.RemoteAddresses=LanAdapters.Subnet(new("", "", ip.ToString(), 24, ""));r.Interfaces=new object[]{"TellaDex-Mesh"};r.Profiles=int.MaxValue;r.EdgeTraversal=false;r.Enabled=true;((dynamic)policy).Rules.Add(r);names.Add(name);added=true;}
   rules.RemoveCreated();if(added)routed.Set();}}
 finally{try{foreach(var name in names)((dynamic)policy).Rules.Remove(name);rules.RemoveCreated();}finally{drivers.Restore();guard.ReleaseMutex();}}
 return 0;
 }
}
