/*
 * Immutable record holding what an update install needs: the target, the new and original
 * versions, the original executable's hash, and the package details.
 */
namespace TellaDex.Platform;

public sealed record UpdateInstallPlan
{
    /// <summary>
    /// String properties default to empty rather than null when left unset.
    /// </summary>
    public string Target { get; init; } = "";
    public string Version { get; init; } = "";
    public string OriginalVersion { get; init; } = "";
    public string OriginalExeSha256 { get; init; } = "";
    public UpdatePackageKind Kind { get; init; }
    public string PackageName { get; init; } = "";
    public long Bytes { get; init; }
    public string Sha256 { get; init; } = "";
    public UpdateProcess Desktop { get; init; } = new UpdateProcess(0, 0L);
    public UpdateProcess Host { get; init; } = new UpdateProcess(0, 0L);
}
