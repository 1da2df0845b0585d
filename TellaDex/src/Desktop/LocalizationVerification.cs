/*
 * Runs a self-check of the desktop client's localization and the UI behaviour tied to it, throwing
 * on the first failed check and writing PNG screenshots plus a JSON summary into the output
 * folder. RunAsync first tests the text table, language resolution and preference serialization
 * without any UI. It then builds one hidden MainWindow and drives it through languages, themes,
 * tabs and connection states via its render hooks, reading the visual tree with Descendants and
 * capturing frames with Save. The local Ok helper counts passed checks, and that count lands in
 * the summary, which is written only after every check has passed.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using TellaDex.Contracts;
using TellaDex.Localization;
using TellaDex.Platform;
namespace TellaDex.Desktop;
/// <summary>
/// Holds the verification run and two stateless visual-tree helpers; all run state lives in
/// RunAsync's locals.
/// </summary>
static class LocalizationVerification
{
    /// <summary>
    /// Creates and shows a WPF window and awaits dispatcher work, so it must run on an STA thread
    /// that owns a dispatcher.
    /// </summary>
    internal static async Task RunAsync(string output)
    {
        // CreateDirectory does nothing for an existing folder, so a rerun overwrites screenshots
        // of the same names.
        Directory.CreateDirectory(output);
        int checks = 0;
        // Captured before UiText.Select so the later culture check can prove that choosing a UI
        // language leaves the process culture untouched.
        var originalCulture = System.Globalization.CultureInfo.CurrentCulture;
        foreach (var entry in UiText.Entries)
        {
            // Slots are sorted so translations may reorder them; a key "{1} of {0}" yields
            // ["{0}","{1}"], and a value "{0}/{1}" matches. Duplicates are kept, so a slot used
            // twice must appear twice in each value.
            var slots = Regex.Matches(entry.Key, @"\{\d+\}").Select(match => match.Value).Order().ToArray();
            // Each entry needs exactly two values, both non-blank and free of any character in
            // U+4E00–U+9FFF.
            Ok(entry.Value.Length == 2 && entry.Value.All(v => !string.IsNullOrWhiteSpace(v) && !Regex.IsMatch(v, "[\u4e00-\u9fff]")), $"Complete EN/FR: {entry.Key}");
            Ok(entry.Value.All(v => slots.SequenceEqual(Regex.Matches(v, @"\{\d+\}").Select(match => match.Value).Order())), $"Placeholders: {entry.Key}");
        }
        // With no stored choice, Normalize follows the OS culture: fr-CA gives "fr", zh-TW gives
        // "zh", and an invalid code under de-DE gives "en".
        Ok(UiText.Normalize(null, System.Globalization.CultureInfo.GetCultureInfo("fr-CA")) == "fr", "French OS default");
        Ok(UiText.Normalize(null, System.Globalization.CultureInfo.GetCultureInfo("zh-TW")) == "zh", "Chinese OS default");
        Ok(UiText.Normalize("invalid", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) == "en", "Unsupported OS fallback");
        // JSON lacking the newer fields must still deserialize and keep Theme, so older preference
        // files keep loading.
        Ok(JsonSerializer.Deserialize<UiPreferences>("{\"Theme\":\"dark\"}")!.Theme == "dark", "Legacy preferences preserved");
        var migrated = JsonSerializer.Deserialize<UiPreferences>("{\"Theme\":\"dark\",\"Favorites\":[\"old-route\"]}")!;
        // Arguments are stored choice, installer choice, OS culture; here the stored Language is
        // absent, so the installer's "fr" wins, and Favorites must survive the same load.
        Ok(UiText.ResolveLanguage(migrated.Language, "fr", System.Globalization.CultureInfo.GetCultureInfo("zh-CN")) == "fr"
            && migrated.Favorites.Contains("old-route"), "Installer language migrates old settings without losing favorites");
        Ok(UiText.ResolveLanguage("en", "fr", System.Globalization.CultureInfo.GetCultureInfo("zh-CN")) == "en", "Saved client choice wins on upgrade");
        Ok(UiText.ResolveLanguage(null, null, System.Globalization.CultureInfo.GetCultureInfo("fr-CA")) == "fr", "Portable first launch follows system language");
        Ok(UiText.ResolveLanguage("invalid", "invalid", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) == "en", "Invalid language markers fall back safely");
        // Unknown installer names map to null instead of a default code.
        Ok(InstallerLanguage.Code("chinesesimplified") == "zh"
            && InstallerLanguage.Code("english") == "en"
            && InstallerLanguage.Code("french") == "fr"
            && InstallerLanguage.Code("invalid") is null, "Inno language identifiers match client preferences");
        // Every supported language must survive a serialize/deserialize round trip alongside Theme
        // and Favorites.
        foreach (var option in UiText.Languages)
        {
            var serialized = JsonSerializer.Serialize(new UiPreferences { Language = option.Code, Theme = "dark", Favorites = [ "unchanged-route" ] });
            var loaded = JsonSerializer.Deserialize<UiPreferences>(serialized)!;
            Ok(loaded.Language == option.Code && loaded.Theme == "dark" && loaded.Favorites.Contains("unchanged-route"), $"Preference round trip: {option.Code}");
        }
        // This selection governs the Format and Message checks below; the render loops set their
        // own language each pass.
        UiText.Select("fr");
        // With French selected, the 0.## format must render 1.25 as "1,25" and 2.5 as "2,5".
        Ok(UiText.Format($"本周期中继可用 {1.25:0.##} / {2.5:0.##} GB").Contains("1,25 / 2,5"), "French number formatting");
        // A dynamic message with embedded counts is rewritten while keeping its numbers; text with
        // no match passes through unchanged.
        Ok(UiText.Message("正在测试 2 / 6 条航线") == "Test des routes 2 / 6", "Dynamic service message");
        Ok(UiText.Message("unknown server detail") == "unknown server detail", "Unknown diagnostics retained");
        Ok(System.Globalization.CultureInfo.CurrentCulture.Equals(originalCulture), "Protocol culture unchanged");
        // Shared sample state: Starting, one automatic and one JP route, a connectable account and
        // one diagnostic row; later steps vary it with `with`.
        var snapshot = new ClientSnapshot
        {
            State = ConnectionState.Starting,
            Routes = new[] { new RouteInfo { Id = "auto", Name = "Provider route", IsAutomatic = true }, new RouteInfo { Id = "jp", Name = "Provider JP", CountryCode = "JP", Available = true } },
            Options = new ConnectionOptions { Region = "JP", RouteId = "auto", Routing = "server" },
            Account = new AccountInfo { Email = "preview@example.invalid", PlanName = "Preview", CanConnect = true, EntitlementState = "active" },
            Core = new CoreInfo { Name = "Mihomo", Version = "1.19.32", Available = true },
            Diagnostics = new[] { new DiagnosticResult("账户会话", "已登录", "此项不代表 VPN 已连接") }
        };
        // Placing the window at -10000 keeps it off-screen yet realized, and its Width/Height also
        // fix the screenshot size in Save.
        var window = new MainWindow(null, true)
        {
            Width = 1020,
            Height = 700,
            Left = -10000,
            Top = -10000,
            ShowInTaskbar = false,
            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual
        };
        // Showing is required for layout to run and for elements to report IsVisible as true.
        window.Show();
        // Three languages by two themes by nine tabs produce 54 screenshots.
        foreach (var language in new[] { "zh", "en", "fr" })
        {
            foreach (var theme in new[] { "light", "dark" })
            {
                window.SetRenderLanguage(language);
                window.SetRenderTheme(theme, theme == "dark");
                foreach (var tab in new[] { "home", "account", "usage", "settings", "diagnostics", "about", "files", "mesh", "sharing" })
                {
                    window.SetRenderSnapshot(snapshot, tab);
                    window.AdvanceRenderScene(0, true);
                    // Yielding at ContextIdle lets queued binding and layout work at higher
                    // priorities finish before the tree is inspected.
                    await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                    window.Root.UpdateLayout();
                    if (language != "zh")
                    {
                        // Ideographs are allowed only in the zh pass; elsewhere every visible
                        // TextBlock containing them fails the check, except the single exempt
                        // string.
                        var untranslated = Descendants<TextBlock>(window.Root)
                            .Where(t => t.IsVisible && t.Text != "中文" && Regex.IsMatch(t.Text, "[\u4e00-\u9fff]")).Select(t => t.Text).ToArray();
                        Ok(untranslated.Length == 0, $"{language}/{tab} untranslated text: {string.Join(" | ", untranslated)}");
                    }
                    // Text whose left edge lies left of x=216 in Root coordinates counts as
                    // sidebar text; its right edge must also stay within 216, so a block at x=20
                    // with width 200 ends at 220 and fails.
                    var sidebarText = Descendants<TextBlock>(window.Root).Where(t => t.IsVisible && t.ActualWidth > 0 && t.TranslatePoint(new System.Windows.Point(), window.Root).X < 216);
                    Ok(sidebarText.All(t => t.TranslatePoint(new System.Windows.Point(t.ActualWidth, 0), window.Root).X <= 216), $"Sidebar text stays inside navigation {language}/{tab}");
                    Save(window, Path.Combine(output, $"windows-{language}-{theme}-{tab}.png"));
                }
            }
        }
        foreach (var state in new[] { ConnectionState.Validating, ConnectionState.Connecting, ConnectionState.Disconnected, ConnectionState.Disconnecting })
        {
            foreach (var language in new[] { "zh", "en", "fr" })
            {
                window.SetRenderLanguage(language);
                // ResourcesActive is true for each tested state except Disconnected.
                window.SetRenderSnapshot(snapshot with { State = state, ResourcesActive = state != ConnectionState.Disconnected, CountryCode = "JP" }, "home");
                window.AdvanceRenderScene(0, true);
                window.Root.UpdateLayout();
                // Single throws if the launcher is missing or appears more than once.
                var action = Descendants<Button>(window.Root).Single(c => AutomationProperties.GetAutomationId(c) == "RouteLauncher");
                // The route launcher must be enabled only while Disconnected or Connected.
                Ok(action.IsEnabled == (state is ConnectionState.Disconnected or ConnectionState.Connected), $"Connection controls preserved {language}/{state}");
                // Non-wrapping text above 30 units is treated as a title and re-measured at
                // unbounded width; a natural width of 412 fits an actual width of 410 within the
                // 2-unit tolerance, while 413 fails.
                foreach (var title in Descendants<TextBlock>(window.Root).Where(t => t.FontSize > 30 && t.TextWrapping == System.Windows.TextWrapping.NoWrap))
                {
                    var measured = new TextBlock { Text = title.Text, FontFamily = title.FontFamily, FontWeight = title.FontWeight, FontSize = title.FontSize };
                    measured.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                    Ok(measured.DesiredSize.Width <= title.ActualWidth + 2, $"Voyage title fits {language}/{state}");
                }
                Save(window, Path.Combine(output, $"windows-{language}-{state}.png"));
            }
        }
        foreach (var language in UiText.Languages)
        {
            window.SetRenderLanguage(language.Code);
            // The state is Failed while resources are still active. The UI must show the
            // proxy problem and the disconnect action, not the "incomplete connection" text.
            window.SetRenderSnapshot(snapshot with { State = ConnectionState.Failed, ResourcesActive = true, ErrorCode = "system_proxy_changed", Message = "系统代理设置已变化，部分应用可能无法按当前设置连接。客户端会自动复查。" }, "home");
            window.AdvanceRenderScene(0, true);
            window.Root.UpdateLayout();
            // The set holds exact strings, so expected texts go through UiText.T to match the
            // current language, including the server message itself.
            var visible = Descendants<TextBlock>(window.Root).Where(t => t.IsVisible).Select(t => t.Text).ToHashSet();
            Ok(visible.Contains(UiText.T("代理异常"))
                && visible.Contains(UiText.T("检查系统代理"))
                && visible.Contains(UiText.T("系统代理设置已变化，部分应用可能无法按当前设置连接。客户端会自动复查。"))
                && visible.Contains(UiText.T("断开连接"))
                && !visible.Contains(UiText.T("连接未完成")), $"Active proxy conflict shows the problem and allows disconnect: {language.Code}");
            Save(window, Path.Combine(output, $"windows-{language.Code}-proxy-conflict.png"));
        }
        // One fixed timestamp makes measurement freshness deterministic across the quality checks.
        var now = DateTimeOffset.UtcNow;
        RouteLatency Latency(string id, int ms) => new() { RouteId = id, State = LatencyState.Available, DelayMs = ms, TestedAt = now };
        // Traced boundaries: up to 150 ms scores 4, 151–300 scores 3, 301–600 scores 2, and 601
        // scores 1.
        foreach (var boundary in new (int Delay, int Quality)[] { (150, 4), (151, 3), (300, 3), (301, 2), (600, 2), (601, 1) })
            Ok(MainWindow.RouteQuality(Latency("a", boundary.Delay), now).Quality == boundary.Quality, $"Quality boundary {boundary.Delay}");
        // A measurement three minutes old, a 0 ms delay, or no measurement all score 0.
        Ok(MainWindow.RouteQuality(Latency("a", 80), now.AddMinutes(3)).Quality == 0
            && MainWindow.RouteQuality(Latency("a", 0), now).Quality == 0
            && MainWindow.RouteQuality(null, now).Quality == 0, "Unmeasured and expired routes are ungraded");
        // Five available routes over JP, US and DE, an unavailable CA route and one without a
        // country; jp1 is pinned and four routes have latencies.
        var menuSnapshot = snapshot with
        {
            Routes = new[] { new RouteInfo { Id = "jp1", CountryCode = "JP", Protocol = "REALITY", Name = "Tokyo 01" }, new RouteInfo { Id = "jp2", CountryCode = "JP", Protocol = "Hysteria2", Name = "Tokyo 02" }, new RouteInfo { Id = "us1", CountryCode = "US", Protocol = "Trojan", Name = "Oregon 01" }, new RouteInfo { Id = "us2", CountryCode = "US", Protocol = "AmneziaWG", Name = "Oregon 02" }, new RouteInfo { Id = "de", CountryCode = "DE", Protocol = "Trojan", Name = "Berlin" }, new RouteInfo { Id = "disabled", CountryCode = "CA", Available = false }, new RouteInfo { Id = "legacy", Name = "Provider" } },
            Options = snapshot.Options with { RouteId = "jp1" },
            RouteLatencies = new[] { Latency("jp1", 96), Latency("jp2", 184), Latency("us1", 342), Latency("us2", 720) }
        };
        foreach (var language in UiText.Languages)
        foreach (var theme in new[] { "light", "dark" })
        {
            window.SetRenderLanguage(language.Code);
            window.SetRenderTheme(theme, theme == "dark");
            window.SetRenderSnapshot(menuSnapshot, "home");
            window.AdvanceRenderScene(0, true);
            window.Root.UpdateLayout();
            // Route buttons must be absent until the launcher opens the drawer.
            Ok(!Descendants<Button>(window.Root).Any(b => AutomationProperties.GetAutomationId(b).StartsWith("Route:")), "Compact home");
            Button RouteButton(string id) => Descendants<Button>(window.Root).Single(button => AutomationProperties.GetAutomationId(button) == id);
            void Click(string id)
            {
                // Raising ClickEvent runs the button's handlers directly; the layout pass makes
                // the drawer's buttons exist before the next lookup.
                RouteButton(id).RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
                window.Root.UpdateLayout();
            }
            Click("RouteLauncher");
            // The checks assume the drawer transition finishes within this delay.
            await Task.Delay(320);
            Ok(!Descendants<VoyageScene>(window.Root).Any(scene => scene.IsVisible), "Drawer replaces the illustration");
            Ok(AutomationProperties.GetItemStatus(RouteButton("Route:JP:jp1")) == UiText.T("已选择"), "Pinned route selected");
            var ids = Descendants<Button>(window.Root).Select(AutomationProperties.GetAutomationId).Where(id => id.StartsWith("Route:")).ToArray();
            // Ids follow "Route:group:id": an overall auto entry, then per country an auto entry
            // and its routes in snapshot order, with the country-less route last under auto and
            // the unavailable CA route absent.
            Ok(ids.SequenceEqual(["Route:auto:auto", "Route:JP:auto", "Route:JP:jp1", "Route:JP:jp2", "Route:US:auto", "Route:US:us1", "Route:US:us2", "Route:DE:auto", "Route:DE:de", "Route:auto:legacy"]), "Server route identity and grouping");
            Ok(AutomationProperties.GetName(RouteButton("Route:JP:jp1")).Contains("96 ms"), "Per-route quality");
            Save(window, Path.Combine(output, $"windows-{language.Code}-{theme}-route-selection.png"));
            // Emptying the lists while the drawer is open must drop stale buttons without
            // reopening it.
            window.SetRenderSnapshot(menuSnapshot with { Routes = [], RouteLatencies = [] }, "home");
            window.Root.UpdateLayout();
            Ok(!Descendants<Button>(window.Root).Any(b => AutomationProperties.GetAutomationId(b) == "Route:JP:jp1"), "Withdrawn routes disappear");
            Click("CloseRouteDrawer");
            await Task.Delay(320);
            Ok(Descendants<VoyageScene>(window.Root).Any(scene => scene.IsVisible), "Closing restores the illustration");
        }
        window.SetRenderSnapshot(snapshot, "settings");
        window.SetRenderLanguage("zh");
        // Yield so the settings page and its picker are built before the lookup.
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        window.Root.UpdateLayout();
        var comboBox = Descendants<ComboBox>(window.Root).Single(c => c.Name == "LanguagePicker");
        // Setting SelectedIndex goes through the picker's own handler rather than
        // SetRenderLanguage; the check expects index 2 to be French.
        comboBox.SelectedIndex = 2;
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        Ok(UiText.Language == "fr" && Descendants<TextBlock>(window.Root).Any(t => t.Text == "Langue"), "Actual selector changes language immediately");
        // A server-supplied plan name must stay as given; StartsWith allows text appended after
        // it.
        window.SetRenderSnapshot(snapshot with { Account = snapshot.Account with { PlanName = "我的自定义套餐" } }, "account");
        window.Root.UpdateLayout();
        Ok(Descendants<TextBlock>(window.Root).Any(t => t.Text.StartsWith("我的自定义套餐")), "User/server names retained");
        window.CloseForRender();
        // Page and theme counts are fixed literals, and liveVpnTested is false because only
        // synthetic snapshots were rendered.
        File.WriteAllText(Path.Combine(output, "language-checks.json"), JsonSerializer.Serialize(new { status = "passed", checks, languages = new[] { "zh", "en", "fr" }, pages = 9, themes = 2, liveVpnTested = false }));

        // A failure throws with the check's name, ending the run before the summary is written;
        // the counter rises only after a pass.
        void Ok(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
            checks++;
        }
    }
    /// <summary>
    /// Renders Root at 96 DPI into a Pbgra32 bitmap sized from the window and writes it as PNG,
    /// replacing any existing file.
    /// </summary>
    static void Save(MainWindow window, string path)
    {
        var bitmap = new RenderTargetBitmap((int)window.Width, (int)window.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window.Root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
    /// <summary>
    /// Lazy depth-first walk yielding each matching visual child before its own descendants; the
    /// starting element itself is never yielded, and each enumeration reads the tree as it is at
    /// that moment.
    /// </summary>
    static IEnumerable<T> Descendants<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
    {
        for (int index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
            if (child is T match) yield return match;
            foreach (var nested in Descendants<T>(child)) yield return nested;
        }
    }
}
