/*
 * Entry point that dispatches on command-line arguments. The self-test, helper and supervisor
 * modes each run their own async routine and return its exit code; otherwise the Avalonia desktop
 * app starts. Outside preview, the data root is created and an exclusive lock file is held while
 * the app runs, so a second instance fails. Any exception ends with exit code 1.
 */
using System.IO;
using System.Linq;
using Avalonia;

namespace TellaDex.Mac;

internal static class Program
{
    public static bool Preview;
    internal static string? RenderSmokePath;

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            if (args != null && args.Length == 2 && args[0] == "--self-test")
                return RuntimeSmoke.RunAsync(args[1]).GetAwaiter().GetResult();
            // Render smoke only records the path here; it also turns on preview, and MacApp shuts
            // down after rendering.
            if (args != null && args.Length == 2 && args[0] == "--render-smoke")
            {
                if (!OperatingSystem.IsMacOS())
                    throw new PlatformNotSupportedException();
                RenderSmokePath = Path.GetFullPath(args[1]);
            }
            if (args!.FirstOrDefault() is "--tun-helper" or "--tun-watchdog" or "--recover-tun")
                return MacTun.RunHelperAsync(args).GetAwaiter().GetResult();
            if (args.FirstOrDefault() is "--mesh-helper" or "--mesh-watchdog")
                return MacMesh.RunHelperAsync(args).GetAwaiter().GetResult();
            if (args.FirstOrDefault() is "--proxy-helper" or "--recover-proxies")
                return MacProxy.RunHelperAsync(args).GetAwaiter().GetResult();
            if (args.Length == 2 && args[0] == "--core-supervisor")
                return CoreSession.SuperviseAsync(args[1]).GetAwaiter().GetResult();

            // Preview can run off macOS and skips both the data directory and the instance lock.
            Preview = args.Contains("--preview") || RenderSmokePath != null;
            if (!OperatingSystem.IsMacOS() && !Preview)
            {
                Console.Error.WriteLine("此应用仅在 macOS 上运行。--preview 可查看离线界面。");
                return 1;
            }

            FileStream? instanceLock = null;
            if (!Preview)
            {
                PrivateFiles.Directory(CoreSession.DataRoot);
                instanceLock = new FileStream(Path.Combine(CoreSession.DataRoot, "instance.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            // A null lock is allowed in using, and a held lock is released when the app returns.
            using (instanceLock)
                return Build().StartWithClassicDesktopLifetime(args);
        }
        catch
        {
            Console.Error.WriteLine("TellaDex 无法完成操作。请确认没有另一个实例运行，并检查系统权限。");
            return 1;
        }
    }

    private static AppBuilder Build() => AppBuilder.Configure<MacApp>().UsePlatformDetect();
}
