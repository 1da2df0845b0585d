/*
 * Finds peers for local file transfer on one chosen IPv4 adapter and keeps track of them for a
 * peer-transfer service. LanFiles binds a UDP discovery socket and broadcasts a JSON announcement
 * to the adapter's broadcast address every two seconds. Each datagram that arrives on the same
 * interface goes to LanFileDirectory, which checks it and keeps a capped table of peers that
 * expires. LanAdapters lists the adapters that qualify; the loops and a network-change handler
 * keep checking that the started adapter is still listed and call Stop, whose body runs once, to
 * shut everything down.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TellaDex.Contracts;

namespace TellaDex.Platform;

internal sealed class LanFileDirectory : FilePeerDirectory
{
    private LanAdapter adapter;

    internal sealed record Announcement(string Protocol, int Version, string Id, string Name, string Pin);

    private readonly object gate = new();
    /// <summary>
    /// Filled by Observe and read through Members under gate, keyed by the announced device id;
    /// times come from Environment.TickCount64, so ages are measured on a monotonic clock.
    /// </summary>
    private readonly Dictionary<string, (MeshMember Member, long At)> peers = new();

    public LanFileDirectory(LanAdapter adapter)
    {
        this.adapter = adapter;
        Address = IPAddress.Parse(this.adapter.Address);
    }

    internal override IPAddress Address { get; }
    internal override int Port => LanFiles.TransferPort;
    /// <summary>
    /// Returns only entries seen in the last 20 seconds, which at one announcement every two
    /// seconds is about ten lost packets. Stale entries stay in the dictionary until the next
    /// Observe removes them.
    /// </summary>
    internal override MeshMember[] Members
    {
        get
        {
            lock (gate) return [.. peers.Values.Where(x => Environment.TickCount64 - x.At < 20_000).Select(x => x.Member)];
        }
    }

    /// <summary>
    /// A peer is authorized only if one live member matches its device id, IP and pin together, so
    /// a known pin coming from another address is refused.
    /// </summary>
    internal override bool Authorized(MeshMember peer, string ownPin)
        => Members.Any(p => p.Device == peer.Device && p.Ip == peer.Ip && p.FilePin == peer.FilePin);

    internal override string VerificationCode(MeshMember peer, string ownPin)
        => Code(ownPin, peer.FilePin);

    /// <summary>
    /// Both values are upper-cased and sorted ordinally before "A:B" is hashed, so the code is the
    /// same whichever pin comes first. The first four SHA-256 bytes, read big-endian, are taken
    /// modulo 100,000,000 and zero-padded to eight digits, for example 00412345.
    /// </summary>
    internal static string Code(string first, string second)
    {
        var values = new[] { first.ToUpperInvariant(), second.ToUpperInvariant() };
        Array.Sort(values, StringComparer.Ordinal);
        return (BinaryPrimitives.ReadUInt32BigEndian(SHA256.HashData(Encoding.ASCII.GetBytes(string.Join(":", values)))) % 100_000_000).ToString("D8");
    }

    /// <summary>
    /// Compares the network part byte by byte. For prefix 20 the masks are 255, 255, 240, 0:
    /// Math.Clamp(20-16,0,8) gives 4, and 255&lt;&lt;4 truncated to a byte is 0xF0. Non-IPv4
    /// addresses and prefixes outside 1 to 30 are rejected before any comparison.
    /// </summary>
    internal static bool InSubnet(LanAdapter adapter, IPAddress remote)
    {
        if (remote.AddressFamily != AddressFamily.InterNetwork || adapter.Prefix is < 1 or > 30) return false;
        var mine=IPAddress.Parse(adapter.Address).GetAddressBytes(); var other=remote.GetAddressBytes();
        for (var i=0;i<4;i++) { var mask=(byte)(255 << (8 - Math.Clamp(adapter.Prefix-i*8,0,8))); if((mine[i]&mask)!=(other[i]&mask)) return false; }
        return !remote.Equals(IPAddress.Any) && !remote.Equals(IPAddress.Broadcast);
    }

    /// <summary>
    /// Returns true only when a valid announcement was stored or refreshed, and ReceiveAsync
    /// revalidates transfers on that result. Datagrams over 1024 bytes, from outside the subnet, or
    /// from this host's own address are dropped before parsing.
    /// </summary>
    internal bool Observe(ReadOnlySpan<byte> data, IPAddress remote, string ownId)
    {
        if (data.Length > 1024 || !InSubnet(adapter, remote) || remote.Equals(Address)) return false;
        Announcement? packet;
        try { packet = JsonSerializer.Deserialize<Announcement>(data); }
        catch (JsonException) { return false; }
        // Rejects packets that have another protocol or version, this device's own id, or an id
        // not in 32-digit "N" form. Also rejects pins that are not exactly 64 hex digits and names
        // that are blank, longer than 64, or contain control or format characters.
        if (packet is null || packet.Protocol != "TellaDex.LocalFiles" || packet.Version != 1 || packet.Id == ownId ||
            !Guid.TryParseExact(packet.Id, "N", out _) || packet.Pin?.Length != 64 || !packet.Pin.All(Uri.IsHexDigit) ||
            string.IsNullOrWhiteSpace(packet.Name) || packet.Name.Length > 64 ||
            packet.Name.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format))
            return false;
        lock (gate)
        {
            // Removes expired entries and any entry that holds the same IP under another id, so
            // each address maps to at most one device. A device that announces again with a new id
            // replaces its old row.
            foreach (var old in peers.Where(x => Environment.TickCount64 - x.Value.At >= 20_000 || (x.Value.Member.Ip == remote.ToString() && x.Key != packet.Id)).Select(x => x.Key).ToArray())
                peers.Remove(old);
            // The cap of 64 blocks only new ids, and known ids are still refreshed. The purge
            // above runs first, so expired slots are freed before the count is checked.
            if (peers.Count >= 64 && !peers.ContainsKey(packet.Id)) return false;
            // The pin is stored upper-case so that Authorized and Code compare one form.
            peers[packet.Id] = (new(packet.Id, packet.Name, remote.ToString(), "同一局域网", packet.Pin.ToUpperInvariant(), 0), Environment.TickCount64);
            return true;
        }
    }
}

public sealed class LanFiles : IDisposable
{
    public const int DiscoveryPort = 42674;
    public const int TransferPort = 42675;
    private readonly LanFileDirectory directory;
    private readonly Socket discovery;
    private readonly Socket sender;
    private readonly CancellationTokenSource lifetime = new();
    private readonly string id;
    private readonly int interfaceIndex;
    // Windows only: macOS needs no firewall rule for the ports.
    private readonly LocalFileFirewall? firewall;
    private readonly Task receive;
    private readonly Task announce;
    /// <summary>
    /// Flags that go from 0 to 1 through Interlocked.Exchange, so Stop and Dispose each run their
    /// body at most once, even when the loops, the event handler and the owner call them at the
    /// same time.
    /// </summary>
    private int stopped;
    private int disposed;

    public PeerFiles Transfers { get; }
    public LanAdapter Adapter { get; }
    public bool Active => Volatile.Read(ref stopped) == 0;
    public string? StopReason { get; private set; }

    private LanFiles(LanAdapter adapter,LocalFileFirewall? firewall,string deviceId)
    {
        Adapter = adapter;
        this.firewall = firewall;
        id = deviceId;
        directory = new LanFileDirectory(adapter);
        // On Windows the interface Id is parsed as a GUID and formatted again before comparison,
        // so braces and case in NetworkInterface.Id do not matter; on other systems the name is
        // the id. ReceiveAsync uses the IPv4 index found here to ignore datagrams from other
        // interfaces.
        var network = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n=>OperatingSystem.IsWindows()?Guid.TryParse(n.Id,out var value)&&value.ToString()==adapter.Id:n.Name==adapter.Id);
        if (network is null) throw new IOException("所选网卡已不可用。");
        interfaceIndex = network.GetIPProperties().GetIPv4Properties().Index;
        Transfers = new PeerFiles(directory, null);
        discovery = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            discovery.ExclusiveAddressUse = true;
            // The socket listens on every address, so the interface index that PacketInformation
            // reports is what limits discovery to this adapter.
            discovery.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
            discovery.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            sender.EnableBroadcast = true;
            // The sender is bound to the adapter's address, so broadcasts carry that source
            // address, which receiving peers check with InSubnet.
            sender.Bind(new IPEndPoint(directory.Address, 0));
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkChanged;
            receive = ReceiveAsync();
            announce = AnnounceAsync();
        }
        catch
        {
            // If setup fails, the sockets and the transfer service are released here; StartAsync's
            // catch releases the firewall rule.
            discovery.Dispose();
            sender.Dispose();
            Transfers.Dispose();
            throw;
        }
    }

    public static async Task<LanFiles> StartAsync(LanAdapter adapter,string deviceId,CancellationToken ct)
    {
        // Both checks run before any firewall rule is opened, so a bad id or a vanished adapter
        // leaves nothing to clean up.
        if (!Guid.TryParseExact(deviceId,"N",out _)) throw new IOException("设备标识无效。");
        if (!LanAdapters.List().Contains(adapter)) throw new IOException("所选专用网络已改变，请刷新网卡。");
        var firewall=OperatingSystem.IsWindows()?await LocalFileFirewall.OpenAsync(adapter,ct):null;
        try { return new LanFiles(adapter,firewall,deviceId); }
        catch { firewall?.Dispose(); throw; }
    }

    private void NetworkChanged(object? sender, EventArgs e)
    {
        // If any of these platform errors occurs while re-listing adapters, the network state is
        // unknown, and the service stops rather than keep running.
        try { if (Active && !LanAdapters.List().Contains(Adapter)) Stop("网络已变化，文件收发已关闭。请重新选择网卡。"); }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException or System.Net.NetworkInformation.NetworkInformationException or UnauthorizedAccessException) { Stop("无法确认专用网络状态，文件收发已关闭。"); }
    }

    private async Task ReceiveAsync()
    {
        // One byte larger than Observe's limit: a 1025-byte datagram still fits and is rejected by
        // length. Larger ones come back marked Truncated or raise MessageSize, and either way they
        // are skipped.
        var buffer = new byte[1025];
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                SocketReceiveMessageFromResult result;
                try { result = await discovery.ReceiveMessageFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), lifetime.Token); }
                catch (SocketException error) when (error.SocketErrorCode == SocketError.MessageSize) { continue; }
                if (result.PacketInformation.Interface == interfaceIndex && (result.SocketFlags & SocketFlags.Truncated) == 0 &&
                    directory.Observe(buffer.AsSpan(0, result.ReceivedBytes),((IPEndPoint)result.RemoteEndPoint).Address,id))
                    Transfers.Revalidate();
            }
        }
        catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // A deliberate Stop has already cleared Active before its disposal and cancellation
            // end this loop, so only an unexpected failure records this reason.
            if (Active) Stop("设备发现已停止，请重新开启文件收发。");
        }
    }

    private async Task AnnounceAsync()
    {
        var name = Environment.MachineName;
        // Built once, so the machine name and fingerprint stay fixed for the life of the loop.
        var packet = JsonSerializer.SerializeToUtf8Bytes(new LanFileDirectory.Announcement("TellaDex.LocalFiles", 1, id, name, Transfers.Fingerprint));
        var broadcast = directory.Address.GetAddressBytes();
        for (var i = 0; i < 4; i++) broadcast[i] |= (byte)~(255 << (8 - Math.Clamp(Adapter.Prefix - i * 8, 0, 8)));
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                // The firewall rule and the adapter list are checked on every round, so a change
                // that the address-change event missed still stops the service within about two
                // seconds.
                if (firewall is { Alive: false } || !LanAdapters.List().Contains(Adapter))
                {
                    Stop("专用网络或接收服务已变化，文件收发已关闭。");
                    return;
                }
                Transfers.Revalidate();
                await sender.SendToAsync(packet,SocketFlags.None,new IPEndPoint(new IPAddress(broadcast),DiscoveryPort),lifetime.Token);
                await Task.Delay(2000, lifetime.Token);
            }
        }
        catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException or System.Runtime.InteropServices.COMException or IOException or System.Net.NetworkInformation.NetworkInformationException or UnauthorizedAccessException)
        {
            if (Active) Stop("文件收发已停止，请检查专用网络后重试。");
        }
    }

    private void Stop(string? reason)
    {
        // Only the first caller continues, so the first reason is the one kept. Cancelling and
        // disposing the sockets makes pending receives, sends and delays end with the exceptions
        // the loops catch.
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        StopReason = reason;
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= NetworkChanged;
        lifetime.Cancel();
        discovery.Dispose();
        sender.Dispose();
        Transfers.Dispose();
        firewall?.SignalStop();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        Stop(null);
        firewall?.Dispose();
        // lifetime is disposed only after both loops finish, because they still read its token;
        // reading t.Exception marks any fault as observed. Dispose returns without waiting for
        // this.
        Task.WhenAll(receive, announce).ContinueWith(t => { _ = t.Exception; lifetime.Dispose(); }, TaskScheduler.Default);
    }

    /// <summary>
    /// Each code combines this device's fingerprint with the peer's pin, the same pair the peer
    /// combines in the other order, so the sort in Code makes both screens show the same digits.
    /// </summary>
    public LocalFilePeer[] Peers => [.. directory.Members.Select(p => new LocalFilePeer(p.Device, p.Name, p.Ip, LanFileDirectory.Code(Transfers.Fingerprint, p.FilePin)))];
}

public static class LanAdapters
{
    /// <summary>
    /// These are ComImport dual interfaces, so their methods must stay in the native vtable order;
    /// methods this code never calls still hold their slots.
    /// </summary>
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B"), System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    private interface INetwork
    {
        string GetName();
        void SetName(string value);
        string GetDescription();
        void SetDescription(string value);
        Guid GetNetworkId();
    }

    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B"), System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    private interface IConnection
    {
        INetwork GetNetwork();
        bool GetInternet();
        bool GetConnected();
        int GetConnectivity();
        Guid GetConnectionId();
        Guid GetAdapterId();
    }

    public static LanAdapter[] List()
    {
        // macOS (and the Linux preview): up Ethernet and Wi-Fi interfaces other than tunnels and
        // bridges, named and matched by interface name.
        if (!OperatingSystem.IsWindows())
            return [.. System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && !n.Name.StartsWith("utun") && !n.Name.StartsWith("bridge") &&
                    n.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses
                    .Where(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.PrefixLength is > 0 and <= 30 && !IPAddress.IsLoopback(ip.Address))
                    .Select(ip => new LanAdapter(n.Name, n.Name, ip.Address.ToString(), ip.PrefixLength, n.Id)))];
        // On Windows an adapter qualifies only if it is listed under the registry class key with a
        // Characteristics value whose 4 bit is set and 1 bit is clear, and its connection's
        // network reports category 1. The interface must also be Up, with a non-loopback IPv4
        // address of prefix 1 to 30. One entry is made for each such address.
        var result = new List<LanAdapter>();
        dynamic manager = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), true)!)!;
        using var adapters = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}");
        var realAdapters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in adapters?.GetSubKeyNames() ?? [])
            if (int.TryParse(key,out _) && adapters!.OpenSubKey(key) is { } adapter)
            {
                using (adapter)
                    if (adapter.GetValue("Characteristics") is int characteristics && (characteristics & 5) == 4 &&
                        adapter.GetValue("NetCfgInstanceId") is string id)
                        realAdapters.Add(id.Trim('{', '}'));
            }
        var nativeAdapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
        foreach (IConnection connection in manager.GetNetworkConnections())
        {
            var network = connection.GetNetwork();
            // GetCategory is called through dynamic because INetwork above does not declare it.
            if ((int)((dynamic)network).GetCategory() == 1)
            {
                var id = connection.GetAdapterId().ToString();
                // Registry ids have their braces trimmed and are kept in a case-insensitive set,
                // and NetworkInterface.Id is parsed and formatted again, so every source compares
                // as a lowercase GUID without braces.
                if (realAdapters.Contains(id) && nativeAdapters.FirstOrDefault(a => Guid.TryParse(a.Id, out var value) && value.ToString() == id) is { OperationalStatus: System.Net.NetworkInformation.OperationalStatus.Up } native)
                    foreach (var ip in native.GetIPProperties().UnicastAddresses)
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.PrefixLength is > 0 and <= 30 && !IPAddress.IsLoopback(ip.Address))
                            result.Add(new LanAdapter(id, native.Name, ip.Address.ToString(), ip.PrefixLength, network.GetNetworkId().ToString()));
            }
        }
        return [.. result];
    }

    public static string Subnet(LanAdapter adapter)
    {
        var bytes = IPAddress.Parse(adapter.Address).GetAddressBytes();
        for (var i = 0; i < bytes.Length; i++) bytes[i] &= (byte)(255 << (8 - Math.Clamp(adapter.Prefix - i * 8, 0, 8)));
        return new IPAddress(bytes) + "/" + adapter.Prefix;
    }
}
