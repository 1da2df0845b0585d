/*
 * Coordinates the macOS client's account session, route catalog, core connection, traffic
 * metering, usage observations, updates, LAN file transfer and sharing, and mesh membership. The
 * UI reads the public properties and subscribes to Changed, and nearly every state change ends in
 * Notify. ConnectAsync refreshes the account, then has MacRoutePlanner start, verify and proxy a
 * CoreSession through callbacks, and starts the meter on success. DisconnectAsync tears down
 * sharing, then the meter, then the session, in that order. An outside loop calls the periodic
 * hooks: PollAccountAsync, CheckHealthAsync, SampleTrafficAsync and TickWorkspacesAsync.
 * Revocation only sets RevokedPending and raises SessionRevoked; CleanupRevokedAsync does the
 * teardown later.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TellaDex.Contracts;
using TellaDex.Platform;
namespace TellaDex.Mac;
internal sealed class ClientController
{
 /// <summary>
 /// Encrypted store under DataRoot/account. This class keeps the "ui-preferences" and
 /// "imported-profile" entries here, and the same store is handed to AccountApi.
 /// </summary>
 private readonly SecureStore store=new(Path.Combine(CoreSession.DataRoot,"account"));
 private readonly ProfileCatalog catalog=new();
 /// <summary>
 /// Created lazily through the Api property, so ResearchEnabled and ResearchPending read false and
 /// 0 until the first account call.
 /// </summary>
 private AccountApi? api;
 public UiPreferences Preferences{get;private set;}=new();
 public AccountInfo? Account{get;private set;}
 private CoreSession? session;
 public string Message{get;private set;}="登录账号或导入配置，开始你的下一段航程。";
 /// <summary>
 /// State is a display label, but Connected compares it to the exact connected string, so changing
 /// that literal changes connection logic.
 /// </summary>
 public string State{get;private set;}="停泊待航";
 public string ActiveRoute{get;private set;}="—";
 /// <summary>
 /// Maps a route id to display text: "N ms", testing, cancelled or unreachable. The planner's
 /// latency callback and TestRoutesAsync fill it, and it is cleared whenever the profile source
 /// changes.
 /// </summary>
 public Dictionary<string,string> Delays{get;}=new();
 private string attemptProtocol="auto";
 /// <summary>
 /// A fresh 32-hex-digit id is set on each ConnectAsync call and kept afterwards. While it is null,
 /// ObserveState emits nothing.
 /// </summary>
 private string? attempt;
 private string activeProtocol="unknown";
 /// <summary>
 /// Last state sent by ObserveState, used to drop repeats. Health checks therefore report
 /// "connected" once, not on every pass.
 /// </summary>
 private string? lastObservedState;
 /// <summary>
 /// Consecutive failed health verifications. It is reset to 0 on connect and on each successful
 /// check.
 /// </summary>
 private int healthFailures;
 public IReadOnlyList<DiagnosticResult> Diagnostics{get;private set;}=Array.Empty<DiagnosticResult>();
 public AccountUsage Usage{get;private set;}=new();
 public event Action? Changed;
 public event Action? SessionRevoked;
 public bool RevokedPending{get;private set;}
 /// <summary>
 /// True when the catalog came from account provisioning rather than an imported file. It gates
 /// revocation teardown, observations, and the account refresh done before connecting.
 /// </summary>
 private bool accountProfile;
 /// <summary>
 /// Time of the last successful account fetch. A gap over 90 seconds while a connection or mesh is
 /// up revokes in PollAccountAsync and tears down in RefreshAsync.
 /// </summary>
 private DateTimeOffset lastAccountSuccess;
 public IReadOnlyList<RouteInfo> Routes=>catalog.Routes;
 /// <summary>
 /// Options is a record, so each setter replaces it with a modified copy. Nothing is persisted
 /// until SavePreferencesAsync runs.
 /// </summary>
 public string Route{get=>Preferences.Options.RouteId;set=>Preferences.Options=Preferences.Options with{RouteId=value};}
 public string Protocol{get=>Preferences.Options.Protocol;set=>Preferences.Options=Preferences.Options with{Protocol=value};}
 public string Routing{get=>Preferences.Options.Routing;set=>Preferences.Options=Preferences.Options with{Routing=value};}
 public ConnectionMode Mode{get=>Preferences.Options.Mode;
  set=>Preferences.Options=Preferences.Options with{Mode=value};}
 /// <summary>
 /// Uses the route actually in use, not the selected one. It yields null while ActiveRoute is "—"
 /// or names no catalog route.
 /// </summary>
 public string? CountryCode=>Routes.FirstOrDefault(r=>r.Id==ActiveRoute)?.CountryCode;
 public string Region{get=>Preferences.Options.Region;
  set=>Preferences.Options=Preferences.Options with{Region=value};}
 private DateTimeOffset lastTrafficSample=DateTimeOffset.MinValue;
 public bool ResearchEnabled=>api?.Research.Enabled??false;
 public int ResearchPending=>api?.Research.Pending??0;
 /// <summary>
 /// Needs both a session and the connected label. HasResources stays true during failed
 /// verifications, and CoreExited means a session exists but is unhealthy.
 /// </summary>
 public bool Connected=>session!=null&&State=="已连接";
 public bool HasResources=>session!=null;
 public bool CoreExited=>session!=null&&!session.Healthy;
 /// <summary>
 /// Sends a heartbeat, then fetches the account. If connecting is no longer allowed on an
 /// account-provisioned profile, it revokes. An authentication failure clears the account, stops
 /// research and revokes. Cancellation by the caller is ignored. Any other error revokes only if an
 /// account-provisioned connection or mesh is up and the last success is over 90 s old. For
 /// example, a last success at 12:00:00 with failures continuing past 12:01:30 revokes.
 /// </summary>
 public async Task PollAccountAsync(CancellationToken ct)
 {
  if(Account==null)return;try
  {await Api.HeartbeatAsync(ct);
    Account=await Api.GetAccountAsync(ct);
    lastAccountSuccess=DateTimeOffset.UtcNow;
    if(!Account.CanConnect&&accountProfile)Revoke();}
  catch(AccountApiException e)when(e.ErrorCode=="authentication_failed")
   {Account=null;
    Api.Research.Stop();Revoke();}
  catch(OperationCanceledException)when(ct.IsCancellationRequested){}
  catch
   {if(accountProfile&&(session!=null||mesh!=null)&&
     DateTimeOffset.UtcNow-lastAccountSuccess>TimeSpan.FromSeconds(90))
     Revoke();}
 }
 /// <summary>
 /// Always resets the mesh. The connection, catalog and delays are dropped only for
 /// account-provisioned profiles, so an imported profile keeps its connection. Clearing the flag
 /// lets ConnectAsync run again.
 /// </summary>
 public async Task CleanupRevokedAsync()
 {
  if(!RevokedPending)return;await StopMeshAsync(true);
  if(accountProfile){await DisconnectAsync();catalog.Clear();Delays.Clear();}
  RevokedPending=false;
  Notify("账户会话或连接资格已变更，请登录或检查套餐状态。");
 }
 public async Task CheckCoreAsync()
 {
  // DisconnectAsync ends by setting the idle label and observing "idle". The lines after it then
  // override that with the not-connected label and a "failed" core observation.
  if(session!=null&&!session.Healthy)
  {await DisconnectAsync();
   State="暂未连接";ObserveState("failed","core");Notify("内核或网络资源已中断，已释放连接资源。");}
 }
 public void RunDiagnostics()
 {
  bool coreReady;
  // VerifiedCore throws when the core is missing or fails its integrity check, and any such
  // exception counts as not ready.
  try{CoreSession.VerifiedCore();coreReady=true;}
  catch{coreReady=false;}
  // Rebuilt as seven fixed entries on every call. The adapter row asks MacTunNetwork about the
  // session's TunDevice only when one exists; otherwise it shows that permission is requested on
  // connect.
  Diagnostics=
  [
   new("账户会话",Account==null?"未登录":"已登录","此项不代表 VPN 已连接"),
   new("设备配置",catalog.HasProfile?"已加载":"未加载","完整节点凭据不进入诊断输出"),
   new("连接内核",coreReady?"完整性通过":"未安装或校验失败","Mihomo 1.19.32；实际协议须分别完成握手验证"),
   new("当前连接路径",State,Message),
   new("虚拟网卡权限",session?.TunDevice is { } tun?MacTunNetwork.Active(tun)?"已启用":"待恢复":"连接时请求授权",
"连接后核对 utun、实际目标路由与绕过系统代理的 HTTPS 请求"),
   new("服务统计",ResearchEnabled?"授权租约有效":"等待授权租约","内存队列；不读取访问目标、通信内容或硬件序列号"),
   new("持续网络保护","尚未实现","与 Windows 当前版一致；断开后恢复网络，不宣称持续断网保护")
  ];
  Notify();
 }
 private Dictionary<string,string> ObservationFields()
 {
  // Fields shared by connection events. "target" is the selected Route and "actual" is
  // ActiveRoute, and AddRoute receives null when either id has no catalog match.
  var fields=new Dictionary<string,string>{["attempt_ref"]=attempt??"none",["protocol"]=activeProtocol,
   ["selected_protocol"]=NativeObservation.Protocol(attemptProtocol)};
  NativeObservation.AddRoute(fields,"target",Routes.FirstOrDefault(r=>r.Id==Route));
  NativeObservation.AddRoute(fields,"actual",Routes.FirstOrDefault(r=>r.Id==ActiveRoute));
  return fields;
 }
 private void Observe(string name,Dictionary<string,string> fields)
 {
  // Events are dropped unless the profile is account-provisioned and research is enabled, so
  // imported profiles never enqueue anything.
  if(accountProfile&&(api?.Research.Enabled??false))api!.Research.Enqueue(new(name,fields));
 }
 private void ObserveAttempt()
 {
  var fields=ObservationFields();fields["proxy_mode"]=Mode==ConnectionMode.Tun?"tun":"system";
  fields["routing_mode"]=Routing;Observe("native_connection_attempt",fields);
 }
 private void ObserveResult(string result,string category,long elapsed)
 {
  var fields=ObservationFields();fields["proxy_mode"]=Mode==ConnectionMode.Tun?"tun":"system";
  // "connected" is reported as "succeeded", and the duration is capped at 300000 ms, so a 420000
  // ms attempt is recorded as 300000.
  fields["routing_mode"]=Routing;fields["result"]=result=="connected"?"succeeded":result;
  fields["error_category"]=category;fields["duration_ms"]=NativeObservation.Number(Math.Min(elapsed,300000));
  Observe("native_connection_result",fields);
 }
 private void ObserveState(string state,string error="none")
 {
  // Skips events before any attempt exists and any state equal to the last one sent.
  if(attempt==null||state==lastObservedState)return;lastObservedState=state;
  var fields=ObservationFields();fields["state"]=state;fields["error_category"]=error;
  Observe("native_connection_state",fields);
 }
 private void ObserveLatency(RouteInfo route,string result,int? delay=null)
 {
  var fields=new Dictionary<string,string>
  {["protocol"]=NativeObservation.Protocol(route.Protocol.ToLowerInvariant()),
   ["result"]=result=="available"?"succeeded":result};
  if(delay!=null)fields["delay_ms"]=NativeObservation.Number(delay.Value);
  Observe("native_latency_probe",fields);
 }
 /// <summary>
 /// OperationCanceledException also matches TaskCanceledException, so HTTP timeouts surface as
 /// "cancelled", not "network".
 /// </summary>
 private static string ErrorCategory(Exception error)
  =>error switch
  {OperationCanceledException=>"cancelled",ProfileException=>"configuration",
   UnauthorizedAccessException=>"permission",HttpRequestException=>"network",_=>"unknown"};
 public async Task SampleTrafficAsync(CancellationToken ct)
 {
  // Samples at most once per 60 s, and only when connected, research is enabled and the profile is
  // account-provisioned.
  if(!Connected||session==null||!ResearchEnabled||!accountProfile||
   DateTimeOffset.UtcNow-lastTrafficSample<TimeSpan.FromSeconds(60))return;
  // The timestamp is set before the request, so a failed sample also waits 60 s. The linked source
  // adds a 2 s limit on top of the caller's token.
  lastTrafficSample=DateTimeOffset.UtcNow;using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
  timeout.CancelAfter(TimeSpan.FromSeconds(2));
  var fields=new Dictionary<string,string>{["attempt_ref"]=attempt??"none",["protocol"]="unknown",
   ["selected_protocol"]=NativeObservation.Protocol(attemptProtocol)};
  try
  {
   using var response=await session.Api.GetAsync("traffic",HttpCompletionOption.ResponseHeadersRead,timeout.Token);
   response.EnsureSuccessStatusCode();using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);
   var data=new byte[4096];int count=0;
   while(count<data.Length)
   {
    // Reads one byte at a time so nothing past the first line is consumed. The newline is excluded
    // from count, and end of stream stops with whatever partial line was read.
    var read=await stream.ReadAsync(data.AsMemory(count,1),timeout.Token);
    if(read==0||data[count]=='\n')break;count+=read;
   }
   // A full 4096-byte buffer with no newline is rejected; the catch below turns that into a
   // metrics-gap event.
   if(count==data.Length)throw new IOException();
   using var snapshot=JsonDocument.Parse(data.AsMemory(0,count),
    new JsonDocumentOptions{MaxDepth=4});
   var up=snapshot.RootElement.GetProperty("up").GetInt64();
   var down=snapshot.RootElement.GetProperty("down").GetInt64();
   // Rates must lie between 0 and 10^12 bytes per second. Out-of-range values, missing properties
   // or bad JSON all produce the native_metrics_gap event instead.
   if(up<0||up>1_000_000_000_000||down<0||down>1_000_000_000_000)throw new IOException();
   fields["upload_bytes_per_second"]=NativeObservation.Number(up);
   fields["download_bytes_per_second"]=NativeObservation.Number(down);
   fields["window_ms"]="1000";Observe("native_traffic_window",fields);
  }
  catch
  {
   fields["metric_group"]="traffic_rate";fields["reason"]="source_unavailable";
   Observe("native_metrics_gap",fields);
  }
 }
 /// <summary>
 /// Falls back to an empty statistics object when no meter has been started.
 /// </summary>
 public ConnectionStatistics Statistics=>meter?.Snapshot??new();
 public async Task RefreshUsageAsync(CancellationToken ct)
 {
  // Without an account, usage is set to "unauthenticated" and no request is made.
  if(Account==null){Usage=new AccountUsage{State="unauthenticated"};Notify();return;}
  try{Usage=await Api.GetUsageAsync(ct);Notify();}
  catch{Usage=Usage with{State="unavailable"};Notify();throw;}
 }
 /// <summary>
 /// Built on first use. The provider is read at call time, so it reports the current Mode and maps
 /// any routing other than "global" to "rule".
 /// </summary>
 private AccountApi Api=>api??=new(new Uri("https://telladex.example/"),store,false,"telladex-macos")
  {EnvironmentOptionsProvider=()=>(Mode==ConnectionMode.Tun?"tun":"system",
   Routing=="global"?"global":"rule")};
 /// <summary>
 /// Only flags and raises the event; CleanupRevokedAsync performs the actual teardown.
 /// </summary>
 private void Revoke(){RevokedPending=true;SessionRevoked?.Invoke();}
 /// <summary>
 /// A null message keeps the previous Message and still raises Changed.
 /// </summary>
 private void Notify(string? message=null){if(message!=null)Message=message;Changed?.Invoke();}
 private ConnectionMeter? meter;
 private CancellationTokenSource? trafficCancellation;
 private Task? trafficTask;
 /// <summary>
 /// Starts the traffic stream in the background without awaiting it. StopMeterAsync must run before
 /// a new meter replaces these fields.
 /// </summary>
 private void StartMeter(CoreSession core)
 {
  meter=new();
  trafficCancellation=new();
  trafficTask=StreamTrafficAsync(core,meter,trafficCancellation.Token);
 }
 /// <summary>
 /// Cancels and awaits the stream, which ends quietly on cancellation. While the session is still
 /// healthy, it tries one final sample within 1500 ms. Stop receives whether that sample was
 /// accepted. DisconnectAsync calls this before disposing the session so the core can still answer.
 /// </summary>
 private async Task StopMeterAsync(){
  if(trafficCancellation==null)return;
  trafficCancellation.Cancel();if(trafficTask!=null)await trafficTask;
  bool final=false;if(session is{Healthy:true}s&&meter!=null)
   try{using var timeout=new CancellationTokenSource(1500);
    final=meter.Accept(await TrafficSampleAsync(s,timeout.Token));}catch{}
  meter?.Stop(final);trafficCancellation.Dispose();trafficCancellation=null;trafficTask=null;}
 /// <summary>
 /// Reads byte by byte into 1024 bytes and returns the bytes before the newline. End of stream or a
 /// full buffer without a newline throws IOException.
 /// </summary>
 private static async Task<byte[]>TrafficLineAsync(Stream stream,CancellationToken ct)
 {
  var line=new byte[1024];var used=0;
  while(used<line.Length)
  {
   if(await stream.ReadAsync(line.AsMemory(used,1),ct)==0)throw new IOException("流量采样已中断。");
   if(line[used]=='\n')return line[..used];used++;
  }
  throw new IOException("流量采样超过限制。");
 }
 private static async Task<byte[]>TrafficSampleAsync(CoreSession core,CancellationToken ct)
 {using var response=await core.Api.GetAsync("traffic",HttpCompletionOption.ResponseHeadersRead,ct);
  response.EnsureSuccessStatusCode();using var stream=await response.Content.ReadAsStreamAsync(ct);
  return await TrafficLineAsync(stream,ct);}
 /// <summary>
 /// The outer loop reopens the traffic stream after any failure. Each line must arrive within 4 s;
 /// a timeout from that limit is not the caller's cancellation, so it lands in the general catch,
 /// marks the meter unavailable, and waits 1 s before reopening. Cancelling ct ends the loop,
 /// including during Task.Delay.
 /// </summary>
 private static async Task StreamTrafficAsync(CoreSession core,ConnectionMeter target,CancellationToken ct)
 {try{while(!ct.IsCancellationRequested)
  {try{using var response=await core.Api.GetAsync("traffic",HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false);
   response.EnsureSuccessStatusCode();using var stream=await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
   while(!ct.IsCancellationRequested)
   {
    using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
    timeout.CancelAfter(TimeSpan.FromSeconds(4));
    target.Accept(await TrafficLineAsync(stream,timeout.Token).ConfigureAwait(false));
   }
  }
  catch(OperationCanceledException)when(ct.IsCancellationRequested){return;}
  catch{target.Unavailable();}
  await Task.Delay(1000,ct).ConfigureAwait(false);
  }}catch(OperationCanceledException){}}
 public async Task InitializeAsync(CancellationToken ct)
 {
  var saved=await store.LoadAsync("ui-preferences",ct);
  // Only zeroing is in the finally, so a parse exception still propagates out of InitializeAsync.
  if(saved!=null)try{Preferences=UiPreferences.Parse(saved);}
  finally{CryptographicOperations.ZeroMemory(saved);}
  // A restored account session takes priority. The locally imported profile is loaded only when no
  // session is restored.
  Account=await Api.RestoreSessionAsync(ct);
  accountProfile=Account!=null;
  if(Account!=null)await RefreshAsync(ct);
  else{
   var profile=await store.LoadAsync("imported-profile",ct);
   if(profile!=null)try{catalog.Load(ProfileCatalog.Parse(profile));Notify("已恢复本机导入的配置。");}
   finally{CryptographicOperations.ZeroMemory(profile);}
  }
  Notify();
 }
 public async Task LoginAsync(string email,string password,CancellationToken ct)
 {await StopMeshAsync(true);await DisconnectAsync();catalog.Clear();Delays.Clear();
  // accountProfile is set before the login call so that RefreshAsync provisions a device profile
  // for the new account.
  Account=null;accountProfile=true;RevokedPending=false;
  Account=await Api.LoginAsync(email,password,ct);Notify("已登录，正在同步航线…");await RefreshAsync(ct);}
 /// <summary>
 /// Sends a heartbeat and fetches the account. If connecting is not allowed, it stops mesh and
 /// connection, and clears the catalog only for account-provisioned profiles. Provisioning runs
 /// only with no session, and only when the profile is account-provisioned or none is loaded, so an
 /// imported profile is left alone.
 /// </summary>
 public async Task RefreshAsync(CancellationToken ct)
 {if(Account==null)return;try{await Api.HeartbeatAsync(ct);Account=await Api.GetAccountAsync(ct);lastAccountSuccess=DateTimeOffset.UtcNow;
   if(!Account.CanConnect){await StopMeshAsync(true);await DisconnectAsync();if(accountProfile)catalog.Clear();Notify("套餐暂不能连接，请在官网查看账户状态。");return;}
  if(session==null&&(accountProfile||!catalog.HasProfile))
  {var prepared=await new AccountDeviceProvisioner(Api).PrepareAsync(Account,null,true,ct);
   // The old route list is captured before Load so ResolveSelection can carry the previous
   // selection over to the new catalog.
   if(prepared.Profile!=null){var previousRoutes=Routes;catalog.Load(prepared.Profile);Preferences.Options=catalog.ResolveSelection(Preferences.Options,previousRoutes);accountProfile=true;}Notify(prepared.Message);}}
 catch(AccountApiException e)when(e.ErrorCode=="authentication_failed")
 {Account=null;Usage=new();await StopMeshAsync(true);if(accountProfile){await DisconnectAsync();catalog.Clear();Delays.Clear();}Notify("登录已过期或此设备已被移除，请重新登录。");}
 catch when(accountProfile&&(session!=null||mesh!=null)&&
   DateTimeOffset.UtcNow-lastAccountSuccess>TimeSpan.FromSeconds(90))
  {await StopMeshAsync(false);await DisconnectAsync();throw;}
 Notify();}
 public async Task LogoutAsync(CancellationToken ct)
 {await StopMeshAsync(true);await DisconnectAsync();await Api.DeactivateCurrentDeviceAsync(ct);
  Account=null;Usage=new();
  catalog.Clear();accountProfile=false;Delays.Clear();Notify("已退出账号。");}
 public async Task ImportAsync(byte[] bytes,CancellationToken ct)
 {var profile=ProfileCatalog.Parse(bytes);
  // A trial build with fixed ports and a 64-character filler secret validates the profile before
  // anything is disconnected or saved, so a bad file changes nothing.
  MacConfiguration.BuildConfiguration(profile,new(),18080,18081,new('x',64));
  await DisconnectAsync();
  await store.SaveAsync("imported-profile",bytes,ct);
  // The selection is reset to "auto" because route ids from the previous profile may not exist in
  // this one.
  catalog.Load(profile);Route="auto";accountProfile=false;Delays.Clear();
  Notify("已导入本机配置，配置加密保存在此 Mac。");}
 public async Task ConnectAsync(CancellationToken ct)
 {if(session!=null)throw new IOException("请先断开当前连接");
  if(RevokedPending)throw new IOException("账户状态已变更，请重新登录或同步后连接");
  if(!catalog.HasProfile)throw new IOException("请先登录并同步航线，或导入官网 JSON 配置");
  if(accountProfile)
  {await RefreshAsync(ct);
   if(Account?.CanConnect!=true||!catalog.HasProfile)
    throw new IOException("账户连接服务不可用");}
  State="准备起航";Notify("正在检查内核与航线配置…");
  attempt=Guid.NewGuid().ToString("N");
  // The protocol is pinned for this attempt's observations, and the stopwatch times the whole
  // attempt, including planning and verification.
  attemptProtocol=Protocol;activeProtocol="unknown";var attemptClock=Stopwatch.StartNew();
  ObserveAttempt();
  // The planner receives a progress callback, a latency callback and a start callback per chosen
  // profile and route. The start callback loads the profile, starts the core, verifies HTTPS,
  // resolves the actual route, enables the proxy and verifies again. The last callback disposes
  // and clears any session left behind.
  try{await MacRoutePlanner.ConnectAsync(accountProfile?Api:null,catalog.NativeProfile,Preferences.Options,
   message=>Notify(message),(route,delay)=>
   {Delays[route.Id]=delay+" ms";ObserveLatency(route,"available",delay);Notify();},
   async(profile,chosen)=>
   {catalog.Load(profile);
    if(Mode==ConnectionMode.Tun)
     Notify("请在 macOS 授权窗口允许创建虚拟网卡。取消授权不会改动网络。");
    // The core is started with "auto" as its protocol argument, not the Protocol preference, which
    // is only recorded in observations.
    session=await CoreSession.StartAsync(profile,chosen,ct,"auto",Routing,Mode);
    State="验证航线";Notify("正在通过所选航线完成 HTTPS 验证…");
    await session.VerifyAsync(ct);ActiveRoute=await session.ActualRouteAsync(Routes,ct);
     activeProtocol=NativeObservation.Protocol(Routes.FirstOrDefault(r=>r.Id==ActiveRoute)?.Protocol.ToLowerInvariant());
    Notify(Mode==ConnectionMode.Tun?"正在启用虚拟网卡并验证实际出口…":"请在 macOS 授权窗口允许设置系统代理。已有代理启用时，请先断开它。");
    await session.EnableProxyAsync(ct);
    await session.VerifyAsync(ct);
    ct.ThrowIfCancellationRequested();
    // Checked last so that a revocation arriving mid-connection aborts the attempt.
    if(RevokedPending)throw new IOException("账户连接资格已失效");},
   async()=>{if(session!=null){await session.DisposeAsync();session=null;}},ct);
  // Reaching here means the planner returned without error, so the start callback has set session.
  healthFailures=0;StartMeter(session!);State="已连接";
  ObserveResult("connected","none",attemptClock.ElapsedMilliseconds);ObserveState("connected");
  Notify(Mode==ConnectionMode.Tun?"虚拟网卡、目标路由与 HTTPS 验证通过。持续断网保护尚未实现。":"系统代理已启用 · HTTPS 验证通过。仅覆盖遵循系统代理的应用。");}
 catch(Exception error)
 {ObserveResult(error is OperationCanceledException?"cancelled":"failed",ErrorCategory(error),attemptClock.ElapsedMilliseconds);
  // A failed or cancelled attempt goes through a full disconnect so sharing, meter and proxy state
  // are reset before the exception propagates.
  await DisconnectAsync();
  throw;}
 }
 public async Task DisconnectAsync(){
  // Sharing forwards to session.Port, and the meter's final sample needs a live core, so both stop
  // before the session is disposed.
  await StopSharingAsync();
  await StopMeterAsync();
  if(session!=null){State="正在返港";Notify("正在停止内核并恢复系统代理…");await session.DisposeAsync();session=null;}
  // Always ends in the idle state, even with no session, so callers use it as a general reset.
  State="停泊待航";ActiveRoute="—";ObserveState("idle");Notify("已断开，网络资源恢复操作已完成。");}
 public async Task CheckHealthAsync(CancellationToken ct)
 {if(session==null)return;
  // An exited core releases resources at once, unlike failed verifications below, which keep the
  // session.
  if(!session.Healthy)
  {await DisconnectAsync();
   State="暂未连接";ObserveState("failed","core");Notify("内核或网络代理已退出，已释放连接资源。");return;}
  try
  {await session.VerifyAsync(ct);
   ActiveRoute=await session.ActualRouteAsync(Routes,ct);
   healthFailures=0;State="已连接";ObserveState("connected");Notify("已连接，正在航行。");
  }
  catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}
  catch
  {healthFailures++;State=healthFailures<3?"重新验证":"验证失败";
   ObserveState(healthFailures<3?"reconnecting":"failed","network");
   Notify(healthFailures<3?"航线暂时不可用，正在重新验证…":"航线验证失败；连接资源仍保持，等待恢复或主动断开。");}}
 public async Task TestRoutesAsync(CancellationToken ct,string? onlyRoute=null)
 {if(!catalog.HasProfile)throw new IOException("请先加载航线");
  // Uses the live session when there is one; otherwise it starts a temporary proxy-mode core that
  // await using disposes at the end.
  await using CoreSession? temporary=session==null?await CoreSession.StartAsync(catalog.NativeProfile,Route,ct,Protocol,Routing,ConnectionMode.Proxy):null;
  var core=session??temporary!;
  // Caps concurrent probes at 3. Automatic routes are skipped, and onlyRoute narrows the set to
  // one id.
  using var limit=new SemaphoreSlim(3);
  await Task.WhenAll(Routes.Where(r=>!r.IsAutomatic&&(onlyRoute==null||r.Id==onlyRoute)).Select(async r=>
  {await limit.WaitAsync(ct);try{Delays[r.Id]="测试中";Notify();var delay=await core.DelayAsync(r.Name,ct);Delays[r.Id]=delay+" ms";
    ObserveLatency(r,"available",delay);}
   catch(OperationCanceledException){Delays[r.Id]="已取消";ObserveLatency(r,"cancelled");}
   catch{Delays[r.Id]="不可达";ObserveLatency(r,"failed");}finally{limit.Release();Notify();}}));
   Notify("延迟为 HTTPS 请求耗时，不代表吞吐速度或完整 VPN 验收。");}
 /// <summary>
 /// Favourites keep the UiPreferences limits (500 ids of at most 200 characters); preview never saves.
 /// </summary>
 public async Task SetFavoriteAsync(string routeId,bool favorite)
 {if(!favorite)Preferences.Favorites.Remove(routeId);
  else if(routeId.Length<=200&&Preferences.Favorites.Count<500)Preferences.Favorites.Add(routeId);
  Notify();if(Program.Preview)return;
  // Save failures are shown through Error rather than thrown.
  try{await SavePreferencesAsync(CancellationToken.None);}catch(Exception error){Error(error);}}
 /// <summary>
 /// Tests one route; failures are reported through Error, since the caller does not wait.
 /// </summary>
 public async Task TestAsync(string routeId)
 {try{await TestRoutesAsync(CancellationToken.None,routeId);}catch(Exception error){Error(error);}}
 /// <summary>
 /// Order: LAN files, mesh, connection, then an offline notice limited to 3 s whose failure is
 /// ignored, then disposal of the API client and the updater.
 /// </summary>
 public async Task ExitAsync(){StopLocalFiles();await StopMeshAsync(true);await DisconnectAsync();if(Account!=null){using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));try{await Api.OfflineAsync(timeout.Token);}catch{}}api?.Dispose();updates.Dispose();}
 /// <summary>
 /// A first disconnect that may fail with IOException is ignored. System-proxy recovery runs next,
 /// then adapter recovery through the authorization helper, and any non-zero exit code throws. A
 /// final disconnect resets the labels.
 /// </summary>
 public async Task RecoverProxyAsync(){try{await DisconnectAsync();}catch(IOException){}if(await MacProxy.RecoverAsync()!=0)throw new IOException("恢复未完成，请允许系统授权后重试");if(await MacProxy.AuthorizeAsync(["--recover-tun"])!=0)throw new IOException("虚拟网卡恢复未完成，请重试");await DisconnectAsync();Notify("代理恢复检查已完成。");}
 public void Error(Exception error){State=session==null?"暂未连接":"等待恢复";Notify(error switch
 {OperationCanceledException=>"操作已取消或超时，可重试。",AccountApiException{ErrorCode:"invalid_request"}=>"服务端尚未支持 Mac 设备登记。请先部署 Mac 配套更新；也可使用配置导入。",AccountApiException a=>a.Message,ProfileException p=>p.Message,PlatformNotSupportedException=>"当前为离线界面预览，请在 macOS 上使用连接与账号功能。",IOException{Message:var m}when !string.IsNullOrWhiteSpace(m)&&m.Any(c=>c>127)=>m,_=>"操作未完成。请检查网络、账户或系统权限后重试。"});}
 public async Task SavePreferencesAsync(CancellationToken ct)
 {var bytes=JsonSerializer.SerializeToUtf8Bytes(Preferences);
  try{await store.SaveAsync("ui-preferences",bytes,ct);}
  finally{CryptographicOperations.ZeroMemory(bytes);}}
 public MacRelease? AvailableUpdate{get;private set;}
 public string? DownloadedUpdate{get;private set;}
 public string UpdateState{get;private set;}="尚未检查更新";
 private readonly MacUpdates updates=new();
 public async Task CheckUpdatesAsync(CancellationToken ct)
 {
  // Stamped before the check, so a failed check also defers the next automatic one by 12 hours.
  lastUpdateAttempt=DateTimeOffset.UtcNow;
  UpdateState="正在检查更新…";Notify();
  try
  {AvailableUpdate=await updates.CheckAsync(Preferences.IncludePreview,ct);
   UpdateState=AvailableUpdate is {} r?"发现新版本 "+r.Version:"已是最新可用版本";Notify(UpdateState);}
  catch{UpdateState="更新检查失败，可稍后重试";Notify();throw;}
 }
 public async Task DownloadUpdateAsync(CancellationToken ct)
 {
  // DownloadAsync receives the release found by the last CheckUpdatesAsync.
  if(AvailableUpdate==null)throw new IOException("请先检查更新。");
  UpdateState="正在下载并校验更新…";Notify();
  try
  {DownloadedUpdate=await updates.DownloadAsync(AvailableUpdate,ct);
   UpdateState="更新包已下载并通过校验";Notify(UpdateState);}
  catch{UpdateState="更新下载失败，可重试";Notify();throw;}
 }
 // Hook for the foreground loop: checks lazily, at most every 12 h, only when enabled.
 public bool UpdateCheckDue=>Preferences.AutoCheckUpdates&&
  DateTimeOffset.UtcNow-lastUpdateAttempt>=TimeSpan.FromHours(12);
 /// <summary>
 /// MinValue makes the first automatic check due immediately when checking is enabled.
 /// </summary>
 private DateTimeOffset lastUpdateAttempt=DateTimeOffset.MinValue;

 public MeshFiles? FleetFiles{get;private set;}
 public LanFiles? LocalFiles{get;private set;}
 public DateTimeOffset InviteExpires{get;private set;}
 /// <summary>
 /// Same blank status that StopMeshAsync(true) restores.
 /// </summary>
 public MeshStatus Mesh{get;private set;}=new("","","","",false,"未加入",null,false,0,null);
 public string Invite{get;private set;}="";
 private MacMesh? mesh;
 private MacSharing? sharing;
 /// <summary>
 /// Set 20 s after each successful lease; TickWorkspacesAsync renews once it passes.
 /// </summary>
 private DateTimeOffset nextMeshRefresh=DateTimeOffset.MinValue;
 /// <summary>
 /// Set by a successful lease and cleared by StopMeshAsync. It decides whether ticks and later
 /// actions renew the lease.
 /// </summary>
 private bool meshWanted;
 public LanShareStatus Sharing=>sharing?.Alive==true
  ?new(true,sharing.Adapter.Address,sharing.Port)
  :new(false,"",0);
 public string? SharingPassword=>sharing?.Password;
 /// <summary>
 /// True when any item in the fleet or LAN transfer list is connecting, sending, receiving or
 /// checking.
 /// </summary>
 public bool TransfersActive=>new PeerFiles?[]{FleetFiles,LocalFiles?.Transfers}
  .Where(x=>x!=null)
  .Any(x=>x!.Items.Any(i=>i.Phase is FilePhase.Connecting or FilePhase.Sending or
   FilePhase.Receiving or FilePhase.Checking));
 public async Task SwitchConnectionAsync(ConnectionOptions options,CancellationToken ct)
 {
  // Routing must be "global" or "server" here, and Mode must be a defined enum value.
  if(!MacRoutePlanner.ValidRegion(options.Region)||
   options.Routing is not ("global" or "server")||
   !Enum.IsDefined(options.Mode))
   throw new IOException("连接选项无效。");
  // Reconnects only if resources existed before. If saving fails, the new options stay in memory
  // but no reconnect happens.
  var reconnect=HasResources;await DisconnectAsync();Preferences.Options=options;
  await SavePreferencesAsync(ct);if(reconnect)await ConnectAsync(ct);
  else Notify("连接偏好已保存。");
 }
 public async Task StartLocalFilesAsync(LanAdapter adapter,bool trusted,CancellationToken ct)
 {if(!trusted)throw new IOException("请先确认这是你信任的局域网。");StopLocalFiles();
  // The local device id is generated once and persisted, so later sessions reuse it.
  if(string.IsNullOrEmpty(Preferences.LocalDeviceId))
  {Preferences.LocalDeviceId=Guid.NewGuid().ToString("N");await SavePreferencesAsync(ct);}
  LocalFiles=await LanFiles.StartAsync(adapter,Preferences.LocalDeviceId,ct);
  Notify("文件收发已开启，等待同一局域网的设备。");}
 public void StopLocalFiles(){LocalFiles?.Dispose();LocalFiles=null;Notify("文件收发已关闭。");}
 public async Task StartSharingAsync(LanAdapter adapter,bool trusted,CancellationToken ct)
 {if(!trusted)throw new IOException("请先确认这是你信任的局域网。");
  // Sharing exposes the live session's local port, so a verified connection is required.
  if(!Connected||session==null)throw new IOException("请先连接 VPN 航线。");
  await StopSharingAsync();sharing=await MacSharing.StartAsync(adapter,session.Port,ct);
  Notify("已向所选局域网共享当前航线，请使用本次专用密码。");}
 public async Task StopSharingAsync(){if(sharing!=null){await sharing.DisposeAsync();sharing=null;}}
 public async Task StopMeshAsync(bool reset=false)
 {meshWanted=false;FleetFiles?.Dispose();FleetFiles=null;
  if(mesh!=null){await mesh.DisposeAsync();mesh=null;}
  // Without reset, the room identity is kept but the lease, member paths and file pins are
  // cleared; an empty Room shows as not joined. The invite is cleared either way.
  Mesh=reset?new("","","","",false,"未加入",null,false,0,null)
   :Mesh with{State=Mesh.Room.Length==0?"未加入":"已断开",LeaseUntil=0,
    Members=Mesh.Members?.Select(m=>m with{Path="未知",FilePin="",FileUntil=0}).ToArray()};
  Invite="";}
 internal static MeshStatus ParseMesh(JsonObject data,string state,MeshStatus? previous=null)
 {
  // Relay and lease expiry fall back to the previous status when absent. Missing strings become
  // empty, a missing Members array becomes empty, and an empty Path becomes the unknown label.
  var relay=data["Relay"] is JsonObject r?new MeshRelayStatus(
   (string?)r["Mode"]??"unavailable",(long?)r["Quota"]??0,(long?)r["Used"]??0,(long?)r["Reserved"]??0,
   (long?)r["Remaining"],(long?)r["Resets"]??0,(bool?)r["Available"]??false):previous?.Relay;
  var leaseUntil=(long?)data["Expires"]??previous?.LeaseUntil??0;
  var members=(data["Members"] as JsonArray??new()).OfType<JsonObject>().Select(m=>new MeshMember(
   (string?)m["Device"]??"",(string?)m["Name"]??"",(string?)m["Ip"]??"",
   ((string?)m["Path"]) is{Length:>0}path?path:"未知",
   (string?)m["FilePin"]??"",(long?)m["FileUntil"]??0)).ToArray();
  return new((string?)data["Room"]??"",(string?)data["Name"]??"",(string?)data["Device"]??"",
   (string?)data["Ip"]??"",(bool?)data["Owner"]??false,
   state,members,(bool?)data["FileKeysSupported"]??false,leaseUntil,relay);
 }
 public async Task MeshActionAsync(string action,object? body,CancellationToken ct)
 {
  // Disconnect works without an account and keeps membership, since it calls StopMeshAsync without
  // reset.
  if(action=="disconnect"){await StopMeshAsync();Notify("已断开舰队网络，成员身份保留。");return;}
  if(Account?.CanConnect!=true||RevokedPending)throw new IOException("请先登录有连接权限的 TellaDex 账号。");
  if(action=="connect"){await RefreshMeshAsync(ct);Notify("舰队网络状态已更新。");return;}
  var data=await Api.MeshAsync(action,body??new{},ct);
  // A response with no Room is treated like leave or dissolve, so the local mesh is fully reset.
  if(action is "leave" or "dissolve"||string.IsNullOrEmpty((string?)data["Room"]))
  {await StopMeshAsync(true);Notify("已离开舰队。");return;}
  Mesh=ParseMesh(data,mesh==null?"已加入，未连接":Mesh.State,Mesh);
  // The invite expiry is tracked locally as 10 minutes from receipt.
  if((string?)data["Invite"] is {} invite){Invite=invite;InviteExpires=DateTimeOffset.UtcNow.AddMinutes(10);}
  // Create and join always lease. Other actions lease only if the mesh was already wanted.
  if(action is "create" or "join" || meshWanted) await RefreshMeshAsync(ct);
  Notify(action=="invite"?"邀请码已生成，10 分钟内使用。":"舰队状态已更新。");
 }
 private async Task RefreshMeshAsync(CancellationToken ct)
 {
  try
  {var grant=mesh is { Alive: true }?mesh.Grant:"";
   var data=await Api.MeshAsync("lease",new{grant},ct);
   if(grant==""||grant!=(string?)data["Grant"]){await StopMeshAsync();mesh=await MacMesh.StartAsync(data,ct);}
   else await mesh!.RenewAsync(data,ct);
   // Connected when any lease member reports a Path equal to the local-device label.
   var connected=data["Members"] is JsonArray leaseMembers&&leaseMembers.OfType<JsonObject>().Any(m=>(string?)m["Path"]=="本机");
   Mesh=ParseMesh(data,connected?"已连接":"网卡就绪，等待协调节点",Mesh);meshWanted=true;
   if(Mesh.FileKeysSupported)
   {if(FleetFiles==null||!FleetFiles.IsSession(Mesh))
    {FleetFiles?.Dispose();FleetFiles=new(Mesh);}
    // Exchanges this device's file fingerprint for the peers' pins. Members missing from the reply
    // get their pins cleared. Duplicate Device values make ToDictionary throw.
    var fileKeys=await Api.MeshAsync("file-key",new{grant=mesh.Grant,filePin=FleetFiles.Fingerprint},ct);
    var members=(fileKeys["Members"] as JsonArray??[]).OfType<JsonObject>()
     .ToDictionary(m=>(string)m["Device"]!);
    Mesh=Mesh with{Members=Mesh.Members?.Select(m=>members.TryGetValue(m.Device,out var x)
     ?m with{FilePin=(string?)x["FilePin"]??"",FileUntil=(long?)x["FileUntil"]??0}
     :m with{FilePin="",FileUntil=0}).ToArray()};
    FleetFiles.Update(Mesh);
   }else{FleetFiles?.Dispose();FleetFiles=null;}
   nextMeshRefresh=DateTimeOffset.UtcNow.AddSeconds(20);}
  catch{await StopMeshAsync();throw;}
 }
 public async Task TickWorkspacesAsync(CancellationToken ct)
 {if(LocalFiles is{Active:false} l){var reason=l.StopReason??"文件收发已停止。";StopLocalFiles();Notify(reason);}
  if(sharing!=null&&(!Connected||!sharing.Alive)){await StopSharingAsync();Notify("连接或局域网已改变，共享已关闭。");}
  if(mesh is{Alive:false}){await StopMeshAsync();Notify("舰队连接已结束，请重新连接。");}
  if(meshWanted&&DateTimeOffset.UtcNow>=nextMeshRefresh)
  {await RefreshMeshAsync(ct);Notify();}}
}
