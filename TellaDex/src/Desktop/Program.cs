using System.Linq;
using System.Windows;
using TellaDex.Contracts;
using TellaDex.Localization;
using TellaDex.Platform;

namespace TellaDex.Desktop;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // LocalFileFirewall relaunches this program elevated for its firewall rule; that mode runs alone.
        if (args.FirstOrDefault() == "--local-file-firewall") return LocalFileFirewall.Run(args);
        UiText.Select(UiText.ResolveLanguage(null, InstallerLanguage.Read()));
        // Each check writes its report into the folder given after the switch: 0 when every check passed.
        if (args.Length == 2 && args[0] is "--verify-theme" or "--verify-sidebar" or "--verify-localization") Directory.CreateDirectory(args[1]);
        // The theme and sidebar checks find their controls by the Chinese labels.
        if (args.Length == 2 && args[0] is "--verify-theme" or "--verify-sidebar") UiText.Select("zh");
        if (args.Length == 2 && args[0] is "--verify-theme") return Verify(window => ThemeVerification.RunAsync(window!, args[1]));
        if (args.Length == 2 && args[0] is "--verify-sidebar") return Verify(window => SidebarVerification.RunAsync(window!, args[1]));
        if (args.Length == 2 && args[0] is "--verify-localization") return Verify(_ => LocalizationVerification.RunAsync(args[1]), false);
        using var instance = new DesktopInstance();
        // A second start brings the first window forward and leaves.
        if (!instance.IsPrimary) { instance.RequestActivation(); return 0; }
        // The tray outlives the window, so only an explicit exit ends the application.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        using var client = new HostClient();
        var window = new MainWindow(client, false);
        instance.Listen(() => window.Dispatcher.BeginInvoke(window.ShowWindow));
        window.Show();
        return app.Run();
    }

    /// <summary>
    /// Runs one verification (on an off-screen render-mode window unless it makes its own); the
    /// first failed check ends it with exit code 1.
    /// </summary>
    static int Verify(Func<MainWindow?, Task> run, bool withWindow = true)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var code = 1;
        app.Startup += async (_, _) =>
        {
            var window = withWindow ? new MainWindow(null, true) { Width = 1180, Height = 860, Left = -10000, Top = -10000, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual } : null;
            try
            {
                window?.Show();
                await run(window);
                code = 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            finally { window?.CloseForRender(); app.Shutdown(code); }
        };
        app.Run();
        return code;
    }

    /// <summary>
    /// A signed-in account that may connect, with routes in the four backdrop countries.
    /// </summary>
    internal static ClientSnapshot RenderFixture(ConnectionState state = ConnectionState.Disconnected, string? country = null) => new()
    {
        State = state,
        ResourcesActive = state is not (ConnectionState.Disconnected or ConnectionState.Failed or ConnectionState.Blocked),
        CountryCode = country,
        SceneCountryCode = country,
        Account = new AccountInfo { Email = "preview@example.invalid", PlanName = "Preview", CanConnect = true, EntitlementState = "active" },
        Routes = [.. new[] { "CA", "JP", "SG", "US" }.Select(code => new RouteInfo { Id = code.ToLowerInvariant() + "1", Name = code + " 01", CountryCode = code, Protocol = "trojan" })],
        Core = new CoreInfo { Name = "Mihomo", Available = true },
    };
}
