/*
 * Immutable record pairing an update's version and state with a timestamp.
 */
namespace TellaDex.Platform;

public sealed record UpdateResult(string Version, string State, DateTimeOffset At);
