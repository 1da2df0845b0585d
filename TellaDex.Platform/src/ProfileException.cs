namespace TellaDex.Platform;

/// <summary>
/// A profile, route or connection failure with a stable code for the UI and diagnostics; the
/// message is shown to the user as it is.
/// </summary>
public sealed class ProfileException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
