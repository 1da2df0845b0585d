/*
 * Reads saved UI options from JSON bytes and replaces each invalid field with its default rather
 * than failing.
 */
using TellaDex.Contracts;
using System.Text.Json;

namespace TellaDex.Mac;

/// <summary>File-backed UI options; unknown or malformed values fall back safely.</summary>
internal sealed class UiPreferences
{
    public string LocalDeviceId { get; set; } = "";
    public bool AutoCheckUpdates { get; set; } = true;
    public bool IncludePreview { get; set; } = true;
    public string Theme { get; set; } = "system";
    public HashSet<string> Favorites { get; set; } = new();
    public ConnectionOptions Options { get; set; } = new();

    internal static UiPreferences Parse(byte[] data)
    {
        // A JSON null yields a fresh default instance.
        var value = JsonSerializer.Deserialize<UiPreferences>(data) ?? new UiPreferences();
        if (!Guid.TryParseExact(value.LocalDeviceId, "N", out _))
            value.LocalDeviceId = "";
        if (value.Theme is not ("light" or "dark" or "system"))
            value.Theme = "system";
        var o = value.Options;
        // One invalid field, or AllowLan or AlwaysProtect being set, resets the whole options
        // block to defaults.
        if (o is null || !Enum.IsDefined(o.Mode) || !MacRoutePlanner.ValidRegion(o.Region) ||
            o.RouteId is null || o.RouteId.Length > 200 ||
            o.Protocol is not ("auto" or "trojan" or "hysteria2" or "reality" or "amneziawg") ||
            o.Routing is not ("global" or "server") || o.AllowLan || o.AlwaysProtect)
            value.Options = new ConnectionOptions();
        // A null set becomes empty; null or over-long entries are dropped, and at most 500 are
        // kept.
        value.Favorites = (value.Favorites ?? []).Where(x => x is not null && x.Length <= 200).Take(500)
            .ToHashSet();
        return value;
    }
}
