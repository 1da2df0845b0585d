
/*
 * Immutable record holding a peer's id, name, address and verification code.
 */
namespace TellaDex.Platform;

public sealed record LocalFilePeer(string Id, string Name, string Address, string VerificationCode);
