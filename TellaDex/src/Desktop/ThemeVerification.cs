/*
 * Runs theme checks against a live main window and, if all pass, writes a JSON summary to the
 * output folder. Each check goes through Expect, which throws on the first failure and otherwise
 * counts it, so the file is written only after every check passes, and its count equals the checks
 * run. Preference serialization and the pure theme resolver are checked first. Then the window is
 * given a fixture snapshot under alternating system modes and through clicks on its settings
 * buttons, with buttons found by Descendants and darkness read by IsDark. The window is set back
 * to the light theme before the file is written.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TellaDex.Desktop;

internal static class ThemeVerification
{
    internal static async Task RunAsync(MainWindow window, string output)
    {
        var checks = 0;
        // The JSON has no Theme key, so the check below reads the default Theme alongside a kept
        // favorite.
        var legacy = JsonSerializer.Deserialize<UiPreferences>("{\"ReducedMotion\":true,\"Favorites\":[\"fixture-favorite\"]}")!;
        Expect(legacy.Theme == "system" && legacy.Favorites.Contains("fixture-favorite"), "Legacy preferences must preserve favorites and default to the system theme", ref checks);
        Expect(!JsonSerializer.Serialize(legacy).Contains("ReducedMotion", StringComparison.Ordinal), "Removed animation option must not be persisted", ref checks);
        foreach (var choice in new[] { "light", "dark", "system" })
        {
            legacy.Theme = choice;
            var round = JsonSerializer.Deserialize<UiPreferences>(JsonSerializer.Serialize(legacy))!;
            Expect(round.Theme == choice && round.Favorites.Contains("fixture-favorite"), "Theme preference must round-trip with favorites", ref checks);
        }
        Expect(!MainWindow.ResolveDarkTheme("light", true) && !MainWindow.ResolveDarkTheme("light", false), "Explicit light must ignore Windows dark mode", ref checks);
        Expect(MainWindow.ResolveDarkTheme("dark", false) && MainWindow.ResolveDarkTheme("dark", true), "Explicit dark must ignore Windows light mode", ref checks);
        Expect(MainWindow.ResolveDarkTheme("system", true) && !MainWindow.ResolveDarkTheme("system", false), "System theme must resolve both Windows appearance modes", ref checks);
        // Alternating values make every pass change the mode, so a window that kept its previous
        // palette would fail.
        foreach (var systemDark in new[] { true, false, true, false })
        {
            window.SetRenderTheme("system", systemDark);
            window.SetRenderSnapshot(Program.RenderFixture(), "settings");
            window.Root.UpdateLayout();
            Expect(IsDark(window) == systemDark, "System appearance change must update the full window immediately", ref checks);
        }
        foreach (var mode in new[] { "dark", "light", "dark", "light" })
        {
            window.SetRenderSnapshot(Program.RenderFixture(), "settings");
            window.Root.UpdateLayout();
            var label = mode == "dark" ? "深色" : "浅色";
            // Buttons are matched by the end of their text, and Single throws unless exactly one
            // matches.
            var choice = Descendants<Button>(window.Root).Single(item => (item.Content as string)?.EndsWith(label, StringComparison.Ordinal) == true);
            choice.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Awaiting an empty action at Render priority lets queued work of higher priority run
            // first, so the background is read after the click is handled.
            await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            Expect(IsDark(window) == (mode == "dark"), "Clicking a theme choice must apply immediately without restarting the window", ref checks);
        }
        var texts = Descendants<Button>(window.Root).Select(item => item.Content as string).Where(text => text is not null).ToArray();
        Expect(texts.Any(text => text!.EndsWith("浅色", StringComparison.Ordinal)) && texts.Any(text => text!.EndsWith("深色", StringComparison.Ordinal)) && texts.Any(text => text!.EndsWith("跟随系统", StringComparison.Ordinal)), "All three appearance choices must exist", ref checks);
        Expect(!Descendants<CheckBox>(window.Root).Any(item => (item.Content as string)?.Contains("减少背景动画", StringComparison.Ordinal) == true), "The removed animation checkbox must be absent", ref checks);
        window.SetRenderTheme("light", false);
        var path = Path.Combine(output, "theme-checks.json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new { status = "passed", checks, scope = "WPF theme choice clicks, repeated live window palette changes, simulated Windows light/dark resolution and preference serialization; no Windows settings or account data modified" }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Assumes a solid root background and judges it by red alone: red 79 counts as dark, red 80 as
    /// light.
    /// </summary>
    private static bool IsDark(MainWindow window) => ((SolidColorBrush)window.Root.Background).Color.R < 80;

    private static void Expect(bool condition, string message, ref int checks)
    {
        if (!condition) throw new InvalidOperationException(message);
        checks++;
    }

    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        // Walks the visual tree depth first, yielding each match before its descendants. The root
        // itself is never yielded.
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T item) yield return item;
            foreach (var nested in Descendants<T>(child)) yield return nested;
        }
    }
}
