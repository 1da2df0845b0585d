/*
 * Describes one file transfer with a peer, including its phase and progress.
 */
using System;

namespace TellaDex.Platform;

/// <summary>
/// Trailing fields default to zero, empty or false when omitted.
/// </summary>
public sealed record MeshFileItem(Guid Id, string Peer, string Name, long Size, bool Incoming, FilePhase Phase, long Bytes = 0, string Detail = "", string VerificationCode = "", long ResumedBytes = 0, bool CanRetry = false);
