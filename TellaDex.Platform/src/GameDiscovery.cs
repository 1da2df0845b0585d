/*
 * Bridges LAN world announcements between this host's multicast group and the mesh members.
 * Announcements from games on this host go by UDP to every member's control port. Announcements
 * from members are multicast locally again, with the port replaced by a local TCP listener that
 * splices connections to the member's game. The members array, the relay table and one
 * cancellation token tie the receive loops, the accept loops and Dispose together.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace TellaDex.Platform;

/// <summary>Relays Java edition LAN world announcements between the physical network and the mesh members.</summary>
internal sealed class GameDiscovery : IDisposable
{
    private static readonly IPAddress Group = IPAddress.Parse("224.0.2.60");
    private const int ControlPort = 42381;
    private const int GamePort = 4445;
    /// <summary>
    /// Accepts a message of up to 220 characters and a port of one to five digits, anchored so that
    /// any trailing text fails the match.
    /// </summary>
    private static readonly Regex JavaMessage = new("^\\[MOTD\\](.{0,220})\\[/MOTD\\]\\[AD\\]([0-9]{1,5})\\[/AD\\]$", RegexOptions.CultureInvariant);

    private readonly UdpClient mesh;
    private readonly UdpClient local = new(AddressFamily.InterNetwork);
    private readonly CancellationTokenSource end = new();
    private readonly IPAddress self;
    private readonly CancellationToken token;
    private readonly HashSet<IPAddress> interfaces;
    private IPAddress[] members = Array.Empty<IPAddress>();
    /// <summary>
    /// Keyed by remote game endpoint and guarded by locking the dictionary itself, because receive
    /// loops, accept setup and Dispose all touch it.
    /// </summary>
    private readonly Dictionary<IPEndPoint, Forward> relays = [];
    /// <summary>
    /// Last forward time per port, used only by the physical receive loop, so it needs no lock.
    /// </summary>
    private readonly Dictionary<int, long> advertised = [];

    private sealed record Forward(TcpListener Listener, long Seen);
    public GameDiscovery(IPAddress ip)
    {
        self = ip;
        token = end.Token;
        interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(x => x.Address)
            .Where(x => x.AddressFamily == AddressFamily.InterNetwork).ToHashSet();
        mesh = new UdpClient(new IPEndPoint(ip, ControlPort));
        try
        {
            local.ExclusiveAddressUse = false;
            local.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            local.Client.Bind(new IPEndPoint(IPAddress.Any, GamePort));
            local.MulticastLoopback = true;
            local.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 0);
            // Joins on every IPv4 address that is up; an interface that refuses the join is
            // skipped rather than failing construction.
            foreach (var address in interfaces)
            {
                try
                {
                    local.JoinMulticastGroup(Group, address);
                }
                catch (SocketException)
                {
                }
            }
            _ = ReadAsync(local, true);
            _ = ReadAsync(mesh, false);
        }
        catch
        {
            // If socket setup throws, both sockets are released before rethrowing, since the
            // caller never gets an instance to dispose.
            mesh.Dispose();
            local.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Drops this host's own address and duplicates, then publishes the new array with a volatile
    /// write so each reader sees one whole snapshot.
    /// </summary>
    public void UpdateMembers(IPAddress[] addresses) => Volatile.Write(ref members, addresses.Where(a => !a.Equals(self)).Distinct().ToArray());

    private async Task ReadAsync(UdpClient client, bool physical)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var packet = await client.ReceiveAsync(token);
                if (packet.Buffer.Length is > 800) continue;
                var text = Encoding.UTF8.GetString(packet.Buffer);
                var match = JavaMessage.Match(text);
                if (!match.Success || !int.TryParse(match.Groups[2].Value, out var port) || port is < 1024 or > 65535)
                    continue;

                var peers = Volatile.Read(ref members);
                if (physical)
                {
                    // Only announcements sent from one of this host's own addresses are forwarded
                    // to the mesh.
                    if (!interfaces.Contains(packet.RemoteEndPoint.Address)) continue;
                    lock (relays)
                    {
                        // A port that one of our relays listens on means this is our own
                        // re-announcement looping back, so it is not sent out again.
                        if (relays.Values.Any(f => ((IPEndPoint)f.Listener.LocalEndpoint).Port == port)) continue;
                    }
                    var now = Environment.TickCount64;
                    // Limits each port to one forward per 900 ms; for example, a second
                    // announcement 500 ms after the first is dropped.
                    if (advertised.GetValueOrDefault(port) > now - 900) continue;
                    advertised[port] = now;
                    foreach (var peer in peers)
                        await mesh.SendAsync(packet.Buffer, new IPEndPoint(peer, ControlPort), token);
                }
                else if (peers.Contains(packet.RemoteEndPoint.Address))
                {
                    var target = new IPEndPoint(packet.RemoteEndPoint.Address, port);
                    var forwarded = GetForward(target);
                    // Zero means no relay could be made, either at shutdown or at the cap of 32
                    // relays.
                    if (forwarded == 0) continue;
                    var announce = Encoding.UTF8.GetBytes($"[MOTD]{match.Groups[1].Value}[/MOTD][AD]{forwarded}[/AD]");
                    foreach (var address in interfaces)
                    {
                        try
                        {
                            // Selects the outgoing interface for each address so the rewritten
                            // announcement appears on every local network.
                            local.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                            await local.SendAsync(announce, new IPEndPoint(Group, GamePort), token);
                        }
                        catch (SocketException)
                        {
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException or ObjectDisposedException)
            {
                if (token.IsCancellationRequested) return;
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// Creates bounded 15-second ephemeral TCP relays for multiple simultaneous visible worlds.
    /// </summary>
    private int GetForward(IPEndPoint target)
    {
        lock (relays)
        {
            if (token.IsCancellationRequested) return 0;
            var now = Environment.TickCount64;
            // Relays that no announcement has refreshed for over 15 seconds are stopped and
            // removed before the lookup.
            foreach (var key in relays.Where(k => now - k.Value.Seen > 15000).ToArray())
            {
                key.Value.Listener.Stop();
                relays.Remove(key.Key);
            }
            if (!relays.TryGetValue(target, out var relay))
            {
                if (relays.Count >= 32) return 0;
                var listener = new TcpListener(IPAddress.Any, 0);
                // Port 0 gives an ephemeral port, and that port becomes the one advertised
                // locally; the backlog is 8.
                listener.Start(8);
                relay = new Forward(listener, now);
                relays.Add(target, relay);
                _ = AcceptAsync(listener, target);
            }
            else
            {
                relays[target] = relay with { Seen = now };
            }
            return ((IPEndPoint)relay.Listener.LocalEndpoint).Port;
        }
    }

    private async Task AcceptAsync(TcpListener listener, IPEndPoint target)
    {
        try
        {
            // Stopping the listener makes the pending accept throw, and the outer filter swallows
            // that, which ends this loop.
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                // A client that resets before its accept completes ends only that accept.
                try { client = await listener.AcceptTcpClientAsync(token); }
                catch (SocketException ex) when (ex.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionAborted) { continue; }
                // Relays only clients from this host's own addresses, and only while the target is
                // still a member.
                if (!interfaces.Contains(((IPEndPoint)client.Client.RemoteEndPoint!).Address) ||
                    !Volatile.Read(ref members).Contains(target.Address))
                {
                    client.Dispose();
                    continue;
                }
                _ = ForwardAsync(client, target);
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
    }

    private async Task ForwardAsync(TcpClient client, IPEndPoint target)
    {
        // Binding the upstream socket to the mesh address sends the connection out through the
        // mesh interface.
        using (client)
        using (var upstream = new TcpClient(new IPEndPoint(self, 0)))
        {
            try
            {
                await upstream.ConnectAsync(target.Address, target.Port, token);
                using var a = client.GetStream();
                using var b = upstream.GetStream();
                var tx = a.CopyToAsync(b, token);
                var rx = b.CopyToAsync(a, token);
                // When either direction finishes, closing both sockets makes the other copy fail,
                // so WhenAll can complete and its exception is caught below.
                await Task.WhenAny(tx, rx);
                upstream.Close();
                client.Close();
                await Task.WhenAll(tx, rx);
            }
            catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    public void Dispose()
    {
        // Cancelling first lets the loops exit on the token check instead of retrying. GetForward
        // checks the same token under the relay lock, so no relay is added after the listeners are
        // stopped.
        end.Cancel();
        mesh.Dispose();
        local.Dispose();
        lock (relays)
        {
            foreach (var relay in relays.Values) relay.Listener.Stop();
            relays.Clear();
        }
        end.Dispose();
    }
}
