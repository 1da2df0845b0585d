using System.Runtime.Versioning;
using TellaDex.Platform;

namespace TellaDex.Host;

[SupportedOSPlatform("windows")]
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Platform relaunches this executable for its firewall guards; those modes run alone.
        if (args.FirstOrDefault() == "--mesh-firewall") return MeshFirewall.Run(args);
        if (args.FirstOrDefault() == "--lan-firewall") return LanSharing.GuardFirewall(args);
        // One host per user: a second start leaves the running host in place. The wait covers a
        // host that is still exiting after "shutdown" when the UI starts it again elevated.
        using var instance = new Mutex(false, @"Local\" + PipeIdentity.Name + ".Host");
        bool primary;
        try { primary = instance.WaitOne(TimeSpan.FromSeconds(10)); } catch (AbandonedMutexException) { primary = true; }
        if (!primary) return 0;
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PipeIdentity.DataRoot, "Host");
        Directory.CreateDirectory(directory);
        using (var state = new HostState(directory))
        {
            await state.InitializeAsync(CancellationToken.None);
            await new HostServer(state).RunAsync();
        }
        // The process ends here, which releases the mutex whichever thread holds it.
        return 0;
    }
}
