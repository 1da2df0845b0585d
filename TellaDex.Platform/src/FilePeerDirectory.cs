using System.Net;
using TellaDex.Contracts;

namespace TellaDex.Platform;

/// <summary>
/// Where a PeerFiles instance listens and which peers it may exchange files with. LanFileDirectory
/// serves the local network, MeshFileDirectory one mesh session.
/// </summary>
internal abstract class FilePeerDirectory
{
    internal abstract IPAddress Address { get; }
    internal abstract int Port { get; }
    internal abstract MeshMember[] Members { get; }
    internal abstract bool Authorized(MeshMember peer, string ownPin);
    internal abstract string VerificationCode(MeshMember peer, string ownPin);

    /// <summary>
    /// Hashed into resume file names, so a partial file is only resumed within the network it came
    /// from. The LAN directory keeps this default; a mesh directory uses its room.
    /// </summary>
    internal virtual string ResumeScope => "lan";
}

/// <summary>
/// One phase set for every transfer view. PeerFiles never sets Offering; the views list it.
/// </summary>
public enum FilePhase
{
    Pending,
    Offering,
    Connecting,
    Checking,
    Sending,
    Receiving,
    Saved,
    Sent,
    Declined,
    Canceled,
    Failed,
    Unconfirmed
}
