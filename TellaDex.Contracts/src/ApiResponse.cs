/*
 * Immutable result of a client API call, where every string, array and snapshot defaults to empty
 * rather than null.
 */
namespace TellaDex.Contracts;

public sealed record ApiResponse
{
    public string Id { get; init; } = "";
    public bool Success { get; init; }
    public string ErrorCode { get; init; } = "";
    public string Message { get; init; } = "";
    public string DisplaySecret { get; init; } = "";
    public LanAdapter[] Adapters { get; init; } = [];
    public ClientSnapshot Snapshot { get; init; } = new();
}
