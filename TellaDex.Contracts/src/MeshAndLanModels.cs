/*
 * Immutable records carrying mesh membership, relay quota and LAN share state; fields left out
 * take defaults describing an unjoined, inactive or unavailable status.
 */
namespace TellaDex.Contracts;

public sealed record MeshMember(
    string Device,
    string Name,
    string Ip,
    string Path = "未知",
    string FilePin = "",
    long FileUntil = 0);

/// <summary>
/// Remaining is nullable and defaults to null, which differs from zero; by default Available is
/// false and Mode is "unavailable".
/// </summary>
public sealed record MeshRelayStatus(
    string Mode = "unavailable",
    long Quota = 0,
    long Used = 0,
    long Reserved = 0,
    long? Remaining = null,
    long Resets = 0,
    bool Available = false);

/// <summary>
/// Members and Relay default to null, so check them before use.
/// </summary>
public sealed record MeshStatus(
    string Room = "",
    string Name = "",
    string Device = "",
    string Ip = "",
    bool Owner = false,
    string State = "未加入",
    MeshMember[]? Members = null,
    bool FileKeysSupported = false,
    long LeaseUntil = 0,
    MeshRelayStatus? Relay = null);

public sealed record LanAdapter(string Id, string Name, string Address, int Prefix, string Network);

/// <summary>
/// CleanupMessage is null unless a value is supplied.
/// </summary>
public sealed record LanShareStatus(bool Active, string Address = "", int Port = 0, string? CleanupMessage = null);
