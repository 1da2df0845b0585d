using System.Runtime.Versioning;
using TellaDex.Platform;

namespace TellaDex.Updater;

[SupportedOSPlatform("windows")]
internal static class Program
{
    // UpdateInstallation.Launch starts this program's copy in the update job folder with the plan's path.
    private static Task<int> Main(string[] args) => UpdateInstallation.RunAsync(args[0]);
}
