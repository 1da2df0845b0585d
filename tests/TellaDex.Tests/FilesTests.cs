using System.Net;
using System.Net.Sockets;
using TellaDex.Contracts;
using TellaDex.Platform;

namespace TellaDex.Tests;

public sealed class FilesTests : IDisposable
{
    /// <summary>One peer's view: it listens on its own loopback address and knows the other peer.</summary>
    private sealed class Loopback(string ip, int port) : FilePeerDirectory
    {
        public MeshMember[] Peers = [];
        internal override IPAddress Address => IPAddress.Parse(ip);
        internal override int Port => port;
        internal override MeshMember[] Members => Peers;
        internal override bool Authorized(MeshMember peer, string ownPin) => Peers.Contains(peer);
        internal override string VerificationCode(MeshMember peer, string ownPin) => "";
    }

    private readonly string root = Directory.CreateTempSubdirectory("telladex-files-").FullName;
    private readonly Loopback senderView, receiverView;
    private readonly PeerFiles sender, receiver;

    public FilesTests()
    {
        // Both peers use one port, each on its own loopback address, as two devices would.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        senderView = new("127.0.0.1", port);
        receiverView = new("127.0.0.2", port);
        sender = new PeerFiles(senderView, Path.Combine(root, "a"));
        receiver = new PeerFiles(receiverView, Path.Combine(root, "b"));
        senderView.Peers = [new("b", "B", "127.0.0.2", "同一局域网", receiver.Fingerprint, 0)];
        receiverView.Peers = [new("a", "A", "127.0.0.1", "同一局域网", sender.Fingerprint, 0)];
    }

    public void Dispose()
    {
        sender.Dispose();
        receiver.Dispose();
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    private string Source(int bytes)
    {
        var path = Path.Combine(root, "报告.bin");
        File.WriteAllBytes(path, Enumerable.Range(0, bytes).Select(i => (byte)(i * 7 % 251)).ToArray());
        return path;
    }

    private static async Task<MeshFileItem> Until(PeerFiles files, Func<MeshFileItem, bool> done)
    {
        for (var i = 0; i < 1000; i++)
        {
            if (files.Items.FirstOrDefault(done) is { } item) return item;
            await Task.Delay(10);
        }
        throw new TimeoutException(string.Join(", ", files.Items.Select(x => x.Phase)));
    }

    [Fact]
    public async Task OfferedFileIsAcceptedAndSavedWithTheSameBytes()
    {
        var path = Source(3 << 20);
        sender.Send("b", path);
        var offer = await Until(receiver, x => x.Phase == FilePhase.Pending);
        Assert.True(offer.Incoming);
        receiver.Decide(offer.Id, true);
        var saved = await Until(receiver, x => x.Phase is FilePhase.Saved or FilePhase.Failed);
        var sent = await Until(sender, x => x.Phase is FilePhase.Sent or FilePhase.Failed or FilePhase.Unconfirmed);
        Assert.Equal((FilePhase.Saved, FilePhase.Sent), (saved.Phase, sent.Phase));
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(receiver.Inbox, saved.Detail)));
    }

    [Fact]
    public async Task DeclinedOfferEndsDeclinedOnBothSides()
    {
        sender.Send("b", Source(1024));
        receiver.Decide((await Until(receiver, x => x.Phase == FilePhase.Pending)).Id, false);
        Assert.Equal(FilePhase.Declined, (await Until(receiver, x => x.Phase != FilePhase.Pending)).Phase);
        Assert.Equal(FilePhase.Declined, (await Until(sender, x => x.Phase is FilePhase.Declined or FilePhase.Failed or FilePhase.Canceled)).Phase);
    }

    [Fact]
    public async Task InterruptedTransferResumesFromThePartialFile()
    {
        var path = Source(2 << 20);
        var bytes = File.ReadAllBytes(path);
        // What an interrupted receive of the same file from the same peer leaves behind.
        var partial = FileInbox.ResumePath(receiver.Inbox, receiverView.ResumeScope, "a",
            FileTransferWire.ResumeKey(path, bytes.Length), Path.GetFileName(path), bytes.Length);
        File.WriteAllBytes(partial, bytes[..(1 << 20)]);
        // An abandoned ordinary staging part older than 10 minutes is swept on the way.
        var abandoned = Path.Combine(Path.GetDirectoryName(partial)!, $".telladex-{Guid.NewGuid():N}.part");
        File.WriteAllBytes(abandoned, [1]);
        File.SetLastWriteTimeUtc(abandoned, DateTime.UtcNow.AddHours(-1));
        sender.Send("b", path);
        receiver.Decide((await Until(receiver, x => x.Phase == FilePhase.Pending)).Id, true);
        var saved = await Until(receiver, x => x.Phase is FilePhase.Saved or FilePhase.Failed);
        Assert.Equal(FilePhase.Saved, saved.Phase);
        Assert.Equal(1 << 20, saved.ResumedBytes);
        Assert.Equal(1 << 20, (await Until(sender, x => x.Phase == FilePhase.Sent)).ResumedBytes);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(receiver.Inbox, saved.Detail)));
        Assert.False(File.Exists(partial));
        Assert.False(File.Exists(abandoned));
    }
}

public class MeshFilesTests
{
    [Fact]
    public void OnlyOtherMembersWithALiveFilePinAreReachable()
    {
        var pin = new string('A', 64);
        var until = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60;
        MeshMember self = new("me", "本机", "10.238.0.2", "本机", pin, until), peer = new("p", "P", "10.238.0.3", "直连", pin.ToLowerInvariant(), until);
        var directory = new MeshFileDirectory(new MeshStatus("room-0001", "我", "me", "10.238.0.2", Members:
            [self, peer, new("old", "O", "10.238.0.4", "直连", pin, until - 120), new("nopin", "N", "10.238.0.5")]));
        Assert.Equal([peer], directory.Members);
        Assert.True(directory.Authorized(peer, pin));
        directory.Replace([self]);
        Assert.False(directory.Authorized(peer, pin));
    }
}
