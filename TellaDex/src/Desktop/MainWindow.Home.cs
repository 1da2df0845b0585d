/*
 * Builds and refreshes the main window's home page: the voyage hero card, the quick connection
 * settings card, the proxy notice, a live metrics grid and a generic information page.
 * UpdateVoyageLabels recomputes every hero label, colour and button state from the current
 * connection snapshot and the voyage scene's motion phase. The connect button and the mode
 * segments route through the shared OperateAsync and SetOptionsAsync paths. Mode changes are
 * queued in _pendingModes and drained one at a time by ApplyPendingModesAsync, with _applyingModes
 * marking the change in flight. In render mode an outside caller steps the scene clock and
 * captures the hero card instead of it animating live.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TellaDex.Contracts;
using TellaDex.Localization;

namespace TellaDex.Desktop;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns early when the hero scene or title has not been built yet, so calling it before the
    /// card exists does nothing.
    /// </summary>
    private void UpdateVoyageLabels()
    {
        if (_voyageScene is null || _voyageTitle is null)
        {
            return;
        }
        bool ready = _snapshot.State == TellaDex.Contracts.ConnectionState.Connected;
        // Pending also covers the gap between the user's request and the service reporting a
        // transitional state, through _connectionRequest.
        bool pending = _connectionRequest || _snapshot.State is TellaDex.Contracts.ConnectionState.Starting or TellaDex.Contracts.ConnectionState.Validating or TellaDex.Contracts.ConnectionState.Connecting or TellaDex.Contracts.ConnectionState.Reconnecting;
        bool disconnecting = _snapshot.State == TellaDex.Contracts.ConnectionState.Disconnecting;
        // Returning to port also holds while the scene is still animating back after the state has
        // left Disconnecting.
        bool returningToPort = disconnecting || _voyageScene.Motion.Phase == VoyagePhase.Returning;
        bool failed = _snapshot.State is TellaDex.Contracts.ConnectionState.Blocked or TellaDex.Contracts.ConnectionState.Failed;
        bool conflict = HasProxyConflict(_snapshot);
        // Title precedence is a proxy conflict first, then connected, then blocked or failed, then
        // pending (split by whether the scene is still departing), then returning, else docked.
        // For example, a Failed state with a proxy conflict shows the conflict title.
        _voyageTitle.Text = conflict ? UiText.T("检查系统代理") : ready ? UiText.T("自在巡航") : failed ? UiText.T("重新启航") : pending ? _voyageScene.Motion.Phase == VoyagePhase.Departing ? UiText.T("扬帆起航") : UiText.T("海上航行") : returningToPort ? UiText.T("正在返港") : UiText.T("停靠港口");
        // Fitting must follow the text assignment because it measures the new title text.
        FitVoyageTitle();
        // When connected, the snapshot's country code falls back to the scene's country code. The
        // upper-cased code picks one of four country names, and any other code or a null code
        // shows the generic connected line.
        _voyageSubtitle.Text = ready ? (_snapshot.CountryCode ?? _snapshot.SceneCountryCode)?.ToUpperInvariant() switch { "CA" => UiText.T("加拿大"), "JP" => UiText.T("日本"), "SG" => UiText.T("新加坡"), "US" => UiText.T("美国"), _ => UiText.T("航线已连接，开始你的旅程。") } : conflict ? UiText.T("恢复代理设置后将自动验证。") : disconnecting ? UiText.T("正在断开连接，返回港口…") : failed ? UiText.T("连接未完成，请检查后重试。") : pending ? _voyageScene.Motion.Phase == VoyagePhase.Departing ? UiText.T("正在离开港口…") : UiText.T("正在建立连接…") : returningToPort ? UiText.T("正在返回港口…") : UiText.T("准备好，随时出发");
        FitVoyageSubtitle();
        // The hollow ring and spinner replace the solid dot only while connecting. A disconnect
        // keeps the solid dot.
        var busySpinner = pending && !ready && !disconnecting;
        _voyageDot.Fill = busySpinner ? Brushes.Transparent : Brush(ready ? "#56b896" : failed ? "#bc7c64" : "#65859e");
        _voyageDot.Stroke = busySpinner ? Brushes.White : null;
        _voyageDot.StrokeThickness = busySpinner ? 2.3 : 0;
        _voyageSpinner.Visibility = busySpinner ? Visibility.Visible : Visibility.Collapsed;
        // The spinner only animates live: not in render mode, not with reduced motion, and only
        // while the spinner is actually visible. Comparing with _voyageSpinnerRunning starts or
        // clears the animation only on a change, so repeated refreshes do not restart the rotation
        // from zero.
        var animate = busySpinner && !_renderMode && !_reducedMotion && _voyageSpinner.IsVisible;
        if (animate != _voyageSpinnerRunning)
        {
            _voyageSpinnerRunning = animate;
            // Passing null removes the running animation from the rotation's angle.
            _voyageSpinnerRotation.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, animate ? new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever } : null);
        }
        _voyageStatus.Text = disconnecting ? UiText.T("正在断开") : pending && !ready ? UiText.T("连接中") : StateText(_snapshot);
        // The button reads as disconnect whenever connected, or active without a pending attempt.
        // A pending attempt that is not yet connected offers cancel instead.
        _voyageAction.Text = disconnecting ? UiText.T("正在断开…") : ready || Active && !pending ? UiText.T("断开连接") : pending ? UiText.T("取消连接") : Busy ? UiText.T("正在处理…") : UiText.T("一键连接");
        var inProgress = pending && !ready;
        var actionColor = _darkTheme ? Ink : VoyageScene.Ink;
        _voyageAction.Foreground = actionColor;
        // The icon follows the same split as the button text: stop while in progress, link when a
        // press would disconnect, and power otherwise.
        _voyageActionIcon.Source = Glyph(inProgress ? "stop" : ready || Active && !pending ? "link" : "power", _voyageActionIcon.Width, actionColor).Source;
        _voyageConnect.Background = VoyageControlMaterial;
        _voyageConnect.BorderBrush = Brush(_darkTheme ? "#738fac" : "#ddffffff");
        _voyageConnect.BorderThickness = new Thickness(1.2);
        // The button is disabled during a disconnect. While busy, it stays enabled only if there
        // is something to disconnect or cancel.
        _voyageConnect.IsEnabled = !disconnecting && (!Busy || Active || _connectionRequest);
        _voyageConnect.ToolTip = pending ? UiText.T("取消本次连接并返回港口") : Active ? UiText.T("断开当前航线并恢复系统代理") : UiText.T("使用当前航线与模式连接");
    }

    /// <summary>
    /// Subtitles longer than 10 characters get the safe width. The tooltip always mirrors the text,
    /// so a clipped subtitle can still be read.
    /// </summary>
    private void FitVoyageSubtitle()
    {
        if (_voyageSubtitle is null)
        {
            return;
        }
        _voyageSubtitle.Width = _voyageSubtitle.Text.Length > 10 ? _voyageSubtitleSafeWidth : _voyageSubtitleBaseWidth;
        _voyageSubtitle.ToolTip = _voyageSubtitle.Text;
    }

    /// <summary>
    /// Shrinks the title font so the text fits the host StackPanel's width minus 2, and never grows
    /// it past the base size. It does nothing if the title is missing or its parent is not a
    /// StackPanel.
    /// </summary>
    private void FitVoyageTitle()
    {
        if (_voyageTitle?.Parent is not StackPanel host)
        {
            return;
        }
        // An off-tree copy is measured at the base size, so the measurement does not depend on the
        // shrunken size left by the previous text.
        var measure = new TextBlock
        {
            Text = _voyageTitle.Text,
            FontFamily = _voyageTitle.FontFamily,
            FontWeight = _voyageTitle.FontWeight,
            FontSize = _voyageTitleBaseSize
        };
        measure.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Example: base size 40, host width 202, measured width 400 gives a factor of 200/400, so
        // the font is 20 and the line height 26.4. Math.Max(1, ...) keeps empty text from dividing
        // by zero.
        _voyageTitle.FontSize = _voyageTitleBaseSize * Math.Min(1, (host.Width - 2) / Math.Max(1, measure.DesiredSize.Width));
        _voyageTitle.LineHeight = _voyageTitle.FontSize * 1.32;
    }

    /// <summary>
    /// Throws outside render mode. When snap is true it calls Snap, then advances the scene by the
    /// given seconds and refreshes the labels so they match the stepped scene.
    /// </summary>
    internal void AdvanceRenderScene(double seconds, bool snap = false)
    {
        if (!_renderMode)
        {
            throw new InvalidOperationException("Only explicit render mode can control the scene clock");
        }
        if (snap)
        {
            _voyageScene?.Snap();
        }
        _voyageScene?.Advance(seconds);
        UpdateVoyageLabels();
    }

    /// <summary>
    /// Throws outside render mode or before the hero card has been built.
    /// </summary>
    internal FrameworkElement RenderHeroCard
    {
        get
        {
            if (!_renderMode || _heroCard is null)
            {
                throw new InvalidOperationException("Only explicit render mode can capture the hero");
            }
            return _heroCard;
        }
    }

    /// <summary>
    /// A press while active, or while a connection request is outstanding, runs a disconnect, which
    /// also serves as cancel.
    /// </summary>
    private async Task HandleConnectAsync()
    {
        if (Active || _connectionRequest)
        {
            await OperateAsync("disconnect", null, true, true);
            return;
        }
        // With no routes it does not attempt a connection. It leaves a notice (a login prompt when
        // there is no account, otherwise the device setup message) and opens the account page.
        if (_snapshot.Routes.Count == 0)
        {
            _notice = _snapshot.Account is null ? UiText.T("请先登录账户，客户端将自动准备设备与航线。") : _snapshot.DeviceSetupMessage;
            Navigate("account");
            return;
        }
        await OperateAsync("connect", null, false, true);
    }

    /// <summary>
    /// The latest choice overwrites any queued one. While busy or while another change is applying,
    /// it only re-renders so the segments show the queued value.
    /// </summary>
    private async Task ChangeConnectionModesAsync(ConnectionMode mode, string routing)
    {
        _pendingModes = (mode, routing);
        if (Busy || _applyingModes is not null)
        {
            RenderPage();
            return;
        }
        await ApplyPendingModesAsync();
    }

    private async Task ApplyPendingModesAsync()
    {
        // Each pass takes the queued pair and clears the queue before awaiting, so choices made
        // during the await wait for the next pass. The loop stops when busy, when exit is
        // requested, or when nothing is queued.
        while (!Busy && !_exitRequested && _applyingModes is null && _pendingModes is { } modes)
        {
            _pendingModes = null;
            var current = _snapshot.Options;
            // A pair equal to the saved options is dropped without any call.
            if (modes == (current.Mode, current.Routing))
            {
                continue;
            }
            _applyingModes = modes;
            try
            {
                if (Active)
                {
                    // While active, it switches live using the current route and region with the
                    // new routing, sending the mode as the string "tun" or "proxy".
                    await OperateAsync("connection.switch", new { routeId = current.RouteId, region = current.Region, routing = modes.Routing, mode = modes.Mode == ConnectionMode.Tun ? "tun" : "proxy" }, false, true);
                }
                else
                {
                    await SetOptionsAsync(current with { Mode = modes.Mode, Routing = modes.Routing });
                }
            }
            finally
            {
                // Cleared in finally so a failed switch does not block later mode changes.
                _applyingModes = null;
            }
            RenderPage();
        }
    }

    private UIElement BuildQuickRouteCard()
    {
        var card = SectionTitle(UiText.T("连接设置"), "", null);
        card.Children.Add(BuildRouteLauncher());
        var settings = new StackPanel();
        // The displayed modes prefer the queued pair, then the one being applied, then the saved
        // options, so the segments show the user's latest choice before it takes effect.
        var modes = _pendingModes ?? _applyingModes ?? (_snapshot.Options.Mode, _snapshot.Options.Routing);
        // Modes can be edited when not busy, or when the only busy work is a pending connection
        // request, and never during a disconnect.
        var modesEditable = (!Busy || _connectionRequest) && _snapshot.State != TellaDex.Contracts.ConnectionState.Disconnecting;
        // Each segment's callback keeps the other setting from the displayed modes, so changing
        // routing preserves the displayed mode, and changing the mode preserves the routing.
        var scope = Segments(UiText.T("流量模式"), new[] { new Choice("global", UiText.T("全局")), new Choice("server", UiText.T("规则")) }, modes.Routing, value => ChangeConnectionModesAsync(modes.Mode, value), modesEditable);
        scope.ToolTip = UiText.T("规则沿用服务端策略；切换后自动重连。");
        settings.Children.Add(SettingRow(UiText.T("流量模式"), scope, true));
        var mode = Segments(UiText.T("连接方式"), new[] { new Choice("proxy", UiText.T("系统代理")), new Choice("tun", UiText.T("虚拟网卡")) }, modes.Mode == ConnectionMode.Tun ? "tun" : "proxy", value => ChangeConnectionModesAsync(value == "tun" ? ConnectionMode.Tun : ConnectionMode.Proxy, modes.Routing), modesEditable);
        mode.ToolTip = UiText.T("系统代理覆盖遵循代理的应用；虚拟网卡需要 Windows 授权。");
        settings.Children.Add(SettingRow(UiText.T("连接方式"), mode, false));
        card.Children.Add(settings);
        var hint = Text(UiText.T("连接时更改线路、流量模式或连接方式，将短暂断开并自动重连。"), 12, Muted);
        hint.Margin = new Thickness(0, 10, 0, 0);
        card.Children.Add(hint);
        var links = new WrapPanel { Margin = new Thickness(0, 15, 0, 0) };
        var advanced = WorkspaceButton(UiText.T("高级设置"), () => Navigate("settings"), false, true);
        advanced.Margin = new Thickness(0, 0, 0, 10);
        links.Children.Add(advanced);
        card.Children.Add(links);
        card.Children.Add(BuildCompactQuota());
        return Card(card, new Thickness(22));
    }

    private UIElement DashboardField(string label, UIElement control)
    {
        // Compact layout tightens the spacing and font size.
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, _compactLayout ? 10 : 22) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = _compactLayout ? 14 : 16, Foreground = Ink, Margin = new Thickness(0, 0, 0, _compactLayout ? 5 : 9) });
        panel.Children.Add(control);
        return panel;
    }

    private UIElement BuildProxyNotice()
    {
        var layout = new DockPanel();
        var arrow = Text("›", 29);
        // The arrow is docked right and added first, so the copy, added last, fills the width left
        // over.
        DockPanel.SetDock(arrow, Dock.Right);
        layout.Children.Add(arrow);
        var icon = new Border { Width = 54, Height = 60, CornerRadius = new CornerRadius(17), Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#35b9d8"), (Color)ColorConverter.ConvertFromString("#176188"), 90), Child = Glyph("shield", 32, Brushes.White), Margin = new Thickness(0, 0, 23, 0) };
        layout.Children.Add(icon);
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var tunMode = _snapshot.Options.Mode == ConnectionMode.Tun;
        // The wording follows the saved mode, not whether a connection is live.
        copy.Children.Add(Text(tunMode ? UiText.T("虚拟网卡 · 连接时接管") : UiText.T("代理模式 · 连接时启用"), 18, null, FontWeights.SemiBold));
        var detail = Text(tunMode ? UiText.T("接管系统流量，断开后恢复原网络；持续断网保护尚未实现。") : UiText.T("作用于遵循系统代理的应用；全设备持续保护尚未启用。"), 13, Muted);
        detail.Margin = new Thickness(0, 7, 12, 0);
        copy.Children.Add(detail);
        layout.Children.Add(copy);
        var notice = Button(layout, () => Navigate("settings"), false, Ivory, 15);
        notice.Padding = new Thickness(26, _compactLayout ? 10 : 18, 26, _compactLayout ? 10 : 18);
        notice.BorderBrush = Brush("#93afb9");
        notice.BorderThickness = new Thickness(1.5);
        notice.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        notice.Margin = new Thickness(0, 14, 0, 0);
        return notice;
    }

    private UIElement BuildDashboardMetrics()
    {
        var grid = new Grid { Height = _compactLayout ? 75 : 95, Margin = new Thickness(8, 7, 8, 0) };
        // Three equal columns, one for each metric below.
        for (var column = 0; column < 3; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
        }
        var index = 0;
        (string Label, string Icon)[] metrics = [(UiText.T("下载速度"), "download"), (UiText.T("上传速度"), "upload"), (UiText.T("连接时长"), "clock")];
        foreach (var (label, icon) in metrics)
        {
            var item = new DockPanel { Margin = new Thickness(20, 12, 16, 8) };
            var iconControl = Glyph(icon, 34, null);
            iconControl.Margin = new Thickness(0, 0, 25, 0);
            item.Children.Add(iconControl);
            var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            copy.Children.Add(Text(label, 14, null));
            var value = Text("—", 25, null, FontWeights.SemiBold);
            copy.Children.Add(value);
            item.Children.Add(copy);
            // The closure captures this iteration's value and icon, so each column refreshes its
            // own text.
            _statisticsBindings.Add(() => value.Text = icon switch
            {
                "download" => FormatRate(_snapshot.Statistics.DownloadBytesPerSecond),
                "upload" => FormatRate(_snapshot.Statistics.UploadBytesPerSecond),
                _ => _snapshot.Statistics.Running ? FormatDuration(_snapshot.Statistics.DurationSeconds) : "—"
            });
            // The first column has no left divider, and every later column gets a 1-pixel rule on
            // its left.
            var border = new Border { Child = item, BorderBrush = BorderColor, BorderThickness = new Thickness(index == 0 ? 0 : 1, 0, 0, 0), ToolTip = icon == "clock" ? UiText.T("从本次连接验证成功开始计时；断开后可在用量页查看。") : UiText.T("当前连接的实际传输速度，每秒更新；不是线路最高带宽。") };
            Grid.SetColumn(border, index++);
            grid.Children.Add(border);
        }
        return grid;
    }

    /// <summary>
    /// The secondary line is optional and is shown smaller and muted under the body. The whole page
    /// scrolls vertically only when it overflows.
    /// </summary>
    private UIElement InformationPage(string title, string subtitle, string body, string secondary = null)
    {
        var stack = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
        stack.Children.Add(PageHeading(title, subtitle));
        var bodyPanel = new StackPanel();
        bodyPanel.Children.Add(Text(body, 15, null));
        if (secondary is not null)
        {
            bodyPanel.Children.Add(new TextBlock { Text = secondary, FontSize = 13, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 15, 0, 0) });
        }
        var card = Card(bodyPanel, new Thickness(25));
        card.Margin = new Thickness(0, 24, 0, 0);
        stack.Children.Add(card);
        return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
