namespace TellaDex.Contracts;

/// <summary>
/// Request sent from a UI to the host.
/// </summary>
public sealed record ApiRequest
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public int Version { get; init; } = 1;
    public string Operation { get; init; } = "snapshot";
    /// <summary>
    /// Left unset, this is default(JsonElement) with ValueKind Undefined; check it before reading.
    /// </summary>
    public System.Text.Json.JsonElement Payload { get; init; }
}
