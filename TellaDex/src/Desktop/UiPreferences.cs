using System.Collections.Generic;

namespace TellaDex.Desktop;

/// <summary>
/// The Desktop's own settings, saved as plain JSON; older files without a field load its default.
/// </summary>
internal sealed class UiPreferences
{
    public string Theme { get; set; } = "system";
    public string? Language { get; set; }
    public HashSet<string> Favorites { get; set; } = [];
    public string LocalFileDeviceId { get; set; } = "";
    public bool AutoCheckUpdates { get; set; } = true;
    public bool IncludePreview { get; set; }
    public DateTimeOffset? LastUpdateCheck { get; set; }
}
