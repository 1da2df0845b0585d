/*
 * Drives the main window through fixture snapshots and simulated clicks, then walks its visual
 * tree to check control enablement per connection state, page navigation, mesh form validation,
 * and scroll retention across refreshes. Each assertion goes through a local check that throws
 * InvalidOperationException on the first failure, which stops the run. A JSON report with the
 * count of passed checks is written only when every assertion passes. Each snapshot is followed by
 * a layout pass or a dispatcher yield, so the assertions read the rendered tree.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TellaDex.Contracts;

namespace TellaDex.Desktop;

/// <summary>Windows-only diagnostic command. Real HTTP, registry, tunnel, and account operations are absent.</summary>
internal static class SidebarVerification
{
    /// <summary>
    /// Must run on the window's UI thread, because it reads and sets WPF dependency objects
    /// directly. The awaits only yield to that dispatcher.
    /// </summary>
    internal static async Task RunAsync(MainWindow window, string output)
    {
        var checks = 0;
        // The counter increments only after a condition holds. Since a failure throws, the final
        // value equals the number of assertions evaluated.
        void Check(bool condition, string message) { if (!condition) { throw new InvalidOperationException(message); } checks++; }
        // This Connected base snapshot is reused through `with` expressions. Each variant is a
        // copy that changes only the properties it names.
        var connected = Program.RenderFixture(ConnectionState.Connected, "CA");
        foreach (var state in new[] { ConnectionState.Connected, ConnectionState.Connecting, ConnectionState.Disconnecting, ConnectionState.Failed, ConnectionState.Disconnecting, ConnectionState.Disconnected })
        {
            // ResourcesActive is false only for Disconnected, so each state renders with realistic
            // resource flags.
            window.SetRenderSnapshot(connected with { State = state, ResourcesActive = state != ConnectionState.Disconnected }, "home");
            window.Root.UpdateLayout();
            foreach (var name in new[] { "地区", "流量模式" })
            {
                // Single throws if the element is missing or duplicated, so either case also fails
                // the run. The region control is found by AutomationId, and the others by
                // automation name.
                var control = Descendants<FrameworkElement>(window.Root).Single(x => name == "地区" ? AutomationProperties.GetAutomationId(x) == "RouteLauncher" : AutomationProperties.GetName(x) == name);
                // The region launcher is enabled only in Disconnected and Connected. The traffic-mode
                // control is disabled only in Disconnecting.
                var expected = name == "地区" ? state is ConnectionState.Disconnected or ConnectionState.Connected : state != ConnectionState.Disconnecting;
                Check(control.IsEnabled == expected, $"{name} control in {state}");
            }
            // Collects the radio buttons nested under the traffic-mode group. The check needs
            // exactly two buttons with exactly one checked.
            var routeButtons = Descendants<RadioButton>(Descendants<FrameworkElement>(window.Root).Single(x => AutomationProperties.GetName(x) == "流量模式")).ToArray();
            Check(routeButtons.Length == 2 && routeButtons.Count(x => x.IsChecked == true) == 1, "Routing segments preserve single-choice accessibility");
            // The connection-method control follows the same rule as traffic mode: it is disabled
            // only in Disconnecting.
            Check(Descendants<FrameworkElement>(window.Root).Single(x => AutomationProperties.GetName(x) == "连接方式").IsEnabled == (state != ConnectionState.Disconnecting), $"Proxy/TUN switching in {state}");
        }
        foreach (var label in new[] { "文件传输", "虚拟局域网", "VPN 连接" })
        {
            // Raises ButtonBase.ClickEvent on the button whose inner text matches the label, as a
            // real click would.
            Descendants<Button>(window.Root).Single(b => Descendants<TextBlock>(b).Any(t => t.Text == label)).RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
            // Awaiting an empty delegate at Render priority lets higher-priority queued work run
            // first, so the page switch is applied before the assertions.
            await window.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.Render);
            Check(!Descendants<Button>(window.Root).Any(b => b.Content is string value && value == "返回设置"), "Primary pages must not be nested in Settings");
            if (label == "文件传输") { Check(Descendants<TextBlock>(window.Root).Any(t => t.Text.Contains("无需连接 VPN")), "LAN files must remain independent of VPN"); }
            if (label == "VPN 连接") { Check(Descendants<TextBlock>(window.Root).Any(t => t.Text == "允许其他局域网设备通过本机上网"), "Sharing control belongs inside VPN"); }
        }
        // An unjoined mesh with no members, used to test the create and join form while both
        // fields are empty.
        window.SetRenderSnapshot(connected with { Mesh = new MeshStatus("", "", "", "", false, "未加入", null, false, 0, null) }, "mesh");
        window.Root.UpdateLayout();
        var nameBox = Descendants<TextBox>(window.Root).Single(x => AutomationProperties.GetName(x) == "舰队名称");
        var inviteBox = Descendants<TextBox>(window.Root).Single(x => AutomationProperties.GetName(x) == "舰队邀请码");
        var createButton = Descendants<Button>(window.Root).Single(x => x.Content is string value && value == "组建舰队");
        var joinButton = Descendants<Button>(window.Root).Single(x => x.Content is string value && value == "加入舰队");
        Check(!createButton.IsEnabled && !joinButton.IsEnabled, "Empty create/join fields must not submit");
        nameBox.Text = "周末联机"; inviteBox.Text = "fixture-invite";
        Check(createButton.IsEnabled && joinButton.IsEnabled, "Valid drafts enable clear primary actions");
        // Whitespace-only input must disable both actions again, so the enablement rule treats
        // blank text the same as empty text.
        nameBox.Text = "  "; inviteBox.Text = " ";
        Check(!createButton.IsEnabled && !joinButton.IsEnabled, "Whitespace is not a network name or invitation");
        // The workspace fixture is set before the snapshot so the following render sees it.
        window.SetMeshWorkspaceFixture(true, false);
        window.SetRenderSnapshot(connected with { Mesh = new MeshStatus("fixture", "联机网络", "a", "10.238.1.2", true, "已连接", [new MeshMember("a", "本机", "10.238.1.2", "本机", "", 0), new MeshMember("b", "异地电脑", "10.238.1.3", "未知", "", 0)], false, 0, null) }, "mesh");
        window.Root.UpdateLayout();
        Check(Descendants<Button>(window.Root).Any(x => x.Content is string value && value == "复制邀请码" && x.IsEnabled), "Invitations have a visible copy action");
        Check(Descendants<TextBlock>(window.Root).Any(x => x.Text == "待确认"), "Unknown paths must not pretend to be online or direct");
        Check(!Descendants<Button>(window.Root).Any(x => x.IsVisible && x.Content is string value && value == "解散舰队"), "Destructive action remains inside collapsed management");
        // Same room, but member "b" now reports "中继". The snapshot is kept so it can be rendered a
        // second time as a refresh.
        var room = connected with { Mesh = new MeshStatus("fixture", "联机网络", "a", "10.238.1.2", true, "已连接", [new MeshMember("a", "本机", "10.238.1.2", "本机", "", 0), new MeshMember("b", "异地电脑", "10.238.1.3", "中继", "", 0)], false, 0, null) };
        window.SetMeshWorkspaceFixture(false, true);
        window.SetRenderSnapshot(room, "mesh");
        window.Root.UpdateLayout();
        Descendants<Button>(window.Root).Single(x => x.Content is string value && value == "查看请求").RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        // ContextIdle runs below Render, so the scroll caused by the click and its layout have
        // settled before the offset is read.
        await window.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        window.Root.UpdateLayout();
        var scrollViewer = Descendants<ScrollViewer>(window.Root).Single(s => s.Tag as string == "workspace");
        var anchoredOffset = scrollViewer.VerticalOffset;
        Check(anchoredOffset > 0, "Incoming request shortcut brings receive controls into view");
        // Re-rendering the identical snapshot simulates a status refresh. The offset must stay
        // within 2 units of the anchored value.
        window.SetRenderSnapshot(room, "mesh");
        await window.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        window.Root.UpdateLayout();
        Check(Math.Abs(Descendants<ScrollViewer>(window.Root).Single(s => s.Tag as string == "workspace").VerticalOffset - anchoredOffset) < 2, "Status refresh must preserve page scroll position");
        // With Account set to null, the mesh page must offer the account entry point.
        window.SetRenderSnapshot(connected with { Account = null, Mesh = new MeshStatus("", "", "", "", false, "未加入", null, false, 0, null) }, "mesh");
        window.Root.UpdateLayout();
        Check(Descendants<Button>(window.Root).Any(x => x.Content is string value && value == "前往账户"), "Unauthenticated mesh has an account entry point");
        // Clears the workspace fixture flags once the mesh checks are done.
        window.SetMeshWorkspaceFixture(false, false);
        // Overwrites any existing report in the output directory.
        System.IO.File.WriteAllText(System.IO.Path.Combine(output, "sidebar-checks.json"), JsonSerializer.Serialize(new { status = "passed", checks, scope = "WPF navigation and connected/connecting control state; no real network" }));
    }

    /// <summary>
    /// A lazy, recursive, depth-first pre-order walk of the visual tree. It yields every match at
    /// any depth, but never the root itself. Elements missing from the visual tree are not found,
    /// and recursion depth equals tree depth.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
    {
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T match) { yield return match; }
            foreach (var nested in Descendants<T>(child)) { yield return nested; }
        }
    }
}
