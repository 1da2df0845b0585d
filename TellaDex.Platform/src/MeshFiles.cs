using System.Net;
using TellaDex.Contracts;

namespace TellaDex.Platform;

/// <summary>
/// File transfers between the members of one mesh session, on the mesh address and the fixed mesh
/// file port that the mesh firewall opens.
/// </summary>
public sealed class MeshFiles : PeerFiles
{
    private readonly MeshFileDirectory mesh;

    public MeshFiles(MeshStatus mesh, string? inbox = null) : this(new MeshFileDirectory(mesh), inbox) { }

    private MeshFiles(MeshFileDirectory directory, string? inbox) : base(directory, inbox) => mesh = directory;

    /// <summary>
    /// True while the status still names the room, device and address this instance was made for.
    /// </summary>
    public bool IsSession(MeshStatus status) =>
        status.Room == mesh.Session.Room && status.Device == mesh.Session.Device && status.Ip == mesh.Session.Ip;

    /// <summary>
    /// Takes the new member list and pins, then cancels transfers with members no longer authorized.
    /// </summary>
    public void Update(MeshStatus status)
    {
        mesh.Replace(status.Members ?? []);
        Revalidate();
    }
}

internal sealed class MeshFileDirectory(MeshStatus session) : FilePeerDirectory
{
    private MeshMember[] members = session.Members ?? [];

    internal MeshStatus Session => session;
    internal override IPAddress Address { get; } = IPAddress.Parse(session.Ip);
    internal override int Port => FileTransferWire.Port;

    /// <summary>
    /// Other members only, each with a 64-hex file pin whose FileUntil (Unix seconds) lies ahead.
    /// </summary>
    internal override MeshMember[] Members =>
        [.. Volatile.Read(ref members).Where(m => m.Device != session.Device && FileTransferWire.ValidDigest(m.FilePin) &&
            m.FileUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds())];

    internal void Replace(MeshMember[] list) => Volatile.Write(ref members, list);

    internal override bool Authorized(MeshMember peer, string ownPin)
        => Members.Any(p => p.Device == peer.Device && p.Ip == peer.Ip && string.Equals(p.FilePin, peer.FilePin, StringComparison.OrdinalIgnoreCase));

    internal override string VerificationCode(MeshMember peer, string ownPin)
        => LanFileDirectory.Code(ownPin, peer.FilePin);

    internal override string ResumeScope => session.Room;
}
