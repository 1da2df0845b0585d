using TellaDex.Contracts;

namespace TellaDex.Platform;

/// <summary>State and schedule rules for client updates.</summary>
public static class UpdatePolicy
{
    /// <summary>Allows installing only when not busy, the mesh is neither connected nor connecting, and no resources or latency tests are active.</summary>
    public static bool CanInstall(ClientSnapshot snapshot, bool busy)
        => !busy
           && snapshot.Mesh.State is not ("已连接" or "正在连接" or "网卡就绪，等待协调节点")
           && !snapshot.ResourcesActive
           && !snapshot.LatencyTesting
           && snapshot.State is ConnectionState.Disconnected;

    /// <summary>Automatic checks are due every twelve hours, or at once when the last attempt lies more than five minutes in the future.</summary>
    public static bool CheckDue(bool enabled, DateTimeOffset? lastAttempt, DateTimeOffset now)
        => enabled && (lastAttempt is null || lastAttempt.Value > now.AddMinutes(5) || now - lastAttempt.Value >= TimeSpan.FromHours(12));
}
