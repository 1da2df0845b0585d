/*
 * Init-only record naming an owner and a core process by ID and start ticks, plus core executable
 * and directory.
 */
namespace TellaDex.Platform;

internal record CoreRuntimeJournal
{
    /// <summary>
    /// Defaults to 1 when no initializer sets it.
    /// </summary>
    public int Version { get; init; } = 1;
    public int OwnerProcessId { get; init; }
    public long OwnerStartedUtcTicks { get; init; }
    public int CoreProcessId { get; init; }
    public long CoreStartedUtcTicks { get; init; }
    public string CoreExecutable { get; init; } = "";
    public string RuntimeDirectory { get; init; } = "";
}
