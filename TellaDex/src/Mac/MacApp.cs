/*
 * Applies the Fluent theme and, under a desktop lifetime, creates the main window. When a render
 * smoke path is set, the app shuts down after the window opens and uses the smoke result as its
 * exit code.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.Styling;

namespace TellaDex.Mac;

public sealed class MacApp : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Default;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            var window = new MainWindow();
            lifetime.MainWindow = window;
            if (Program.RenderSmokePath is { } smoke) window.Opened += async (_, _) => lifetime.Shutdown(await window.RenderSmokeAsync(smoke));
            lifetime.ShutdownRequested += (_, e) =>
            {
                // While the window reports that it cannot exit, shutdown is cancelled and the
                // window's RequestExit is called instead.
                if (!window.CanExit)
                {
                    e.Cancel = true;
                    window.RequestExit();
                }
            };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
