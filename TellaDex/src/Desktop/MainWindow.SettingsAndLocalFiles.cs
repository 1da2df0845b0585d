/*
 * Builds the Settings and Diagnostics pages from the current `_snapshot` and `_preferences`,
 * handles the orderly exit of the application, and runs the local-network file sharing session.
 * The page builders create a fresh element tree on each render, and each control's enabled state
 * comes from `Busy`, `Active` and snapshot flags. Exit stops the timers and the file session, then
 * asks the backend to shut down within a 45-second deadline; if that fails, it restores the timers
 * and the lifetime token. The local-file methods share the `_localFiles`, `_localItems`,
 * `_localPeers`, `_localView`, `_localNotified` and `_localError` fields. Toggle starts or stops
 * the session, Sync copies live session state into those fields, and Stop turns in-flight
 * transfers into final phases.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using TellaDex.Contracts;
using TellaDex.Localization;
using TellaDex.Platform;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace TellaDex.Desktop;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Values are read once while the page is built, so any change in state shows up only when
    /// `RenderPage` builds the page again.
    /// </summary>
    private UIElement BuildSettingsPage()
    {
        var page = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
        page.Children.Add(PageHeading(UiText.T("设置"), UiText.T("网络偏好与应用设置。")));
        page.Children.Add(BuildLanguageSettings());
        var tunPanel = new StackPanel();
        tunPanel.Children.Add(Text(UiText.T("虚拟网卡组件"), 18, bold: FontWeights.SemiBold));
        var tunMessage = Text(UiText.Message(_snapshot.TunComponent.Message), 13, Muted);
        tunMessage.Margin = new Thickness(0, 10, 0, 10);
        tunPanel.Children.Add(tunMessage);
        // The version line appears only when the component is available, and the driver version is
        // added only when it is non-empty.
        if (_snapshot.TunComponent.Available) tunPanel.Children.Add(Text(_snapshot.TunComponent.Version + (_snapshot.TunComponent.DriverVersion is { Length: > 0 } d ? UiText.T(" · 系统驱动 ") + d : ""), 12, Muted));
        var tunActions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var check = Button(UiText.T("检查组件"), async () => await OperateAsync("tun.component.check"));
        check.IsEnabled = !Busy; tunActions.Children.Add(check);
        var install = Button(UiText.T("准备虚拟网卡"), async () => await OperateAsync("tun.component.install"));
        // Preparing the driver is blocked while busy, connected or latency testing, and also when
        // the component is unavailable.
        install.IsEnabled = !Busy && !Active && !_snapshot.LatencyTesting && _snapshot.TunComponent.Available;
        install.Margin = new Thickness(10, 0, 0, 0);
        install.ToolTip = UiText.T("需要管理员授权；只准备驱动，不建立 VPN 连接。");
        tunActions.Children.Add(install);
        tunPanel.Children.Add(tunActions);
        var tunCard = Card(tunPanel, new Thickness(24));
        tunCard.Margin = new Thickness(0, 24, 0, 0);
        page.Children.Add(tunCard);
        var options = new StackPanel();
        options.Children.Add(Text(UiText.T("网络偏好"), 18, bold: FontWeights.SemiBold));
        var lan = new CheckBox { Content = UiText.T("允许访问本地局域网"), IsChecked = false, IsEnabled = false, FontSize = 15, Foreground = Ink, Margin = new Thickness(0, 22, 0, 8) };
        options.Children.Add(lan);
        options.Children.Add(Text(UiText.T("局域网绕行策略尚未完成验证，暂不可启用。"), 13, Muted));
        var killSwitch = new CheckBox { Content = UiText.T("持续网络保护"), IsChecked = false, IsEnabled = false, FontSize = 15, Foreground = Ink, Margin = new Thickness(0, 24, 0, 8) };
        options.Children.Add(killSwitch);
        options.Children.Add(Text(UiText.T("全设备断网保护尚未实现，暂不可启用。"), 13, Muted));
        var optionsCard = Card(options, new Thickness(24));
        optionsCard.Margin = new Thickness(0, 24, 0, 16);
        page.Children.Add(optionsCard);
        var lineOptions = new StackPanel();
        lineOptions.Children.Add(Text(UiText.T("保留所选地区，手动限制协议或指定入口；连接前仍会实测。"), 13, Muted));
        var protocol = BuildProtocolChoice();
        protocol.Margin = new Thickness(0, 14, 0, 12);
        protocol.IsEnabled = !Active && !Busy;
        lineOptions.Children.Add(protocol);
        // The list starts with "auto", followed by non-automatic routes filtered by the chosen
        // region and protocol, where "auto" matches everything. For example, with Region "jp" and
        // Protocol "auto", every manual route whose CountryCode is "jp" is listed.
        var entries = new[] { new Choice("auto", UiText.T("自动分配握手入口")) }.Concat(_snapshot.Routes.Where(r => !r.IsAutomatic && (_snapshot.Options.Region == "auto" || r.CountryCode == _snapshot.Options.Region) && (_snapshot.Options.Protocol == "auto" || RoutePlanner.Protocol(r.Protocol) == _snapshot.Options.Protocol)).Select(r => new Choice(r.Id, r.Name))).ToArray();
        var entry = ChoiceBox(entries, _snapshot.Options.RouteId, true);
        entry.IsEnabled = !Active && !Busy;
        // A save happens only when the chosen value differs from the stored `RouteId`, so picking
        // the current entry again does nothing; `with` copies the options and changes only
        // `RouteId`.
        entry.SelectionChanged += async (_, _) => { if (entry.SelectedItem is Choice choice && choice.Value != _snapshot.Options.RouteId) await SetOptionsAsync(_snapshot.Options with { RouteId = choice.Value }); };
        lineOptions.Children.Add(entry);
        // The expander opens by itself when the protocol or the entry is not "auto", so
        // non-default line settings stay visible.
        var lineExpander = new Expander { Header = UiText.T("高级线路设置"), Content = lineOptions, Foreground = Ink, FontSize = 16, IsExpanded = _snapshot.Options.Protocol != "auto" || _snapshot.Options.RouteId != "auto" };
        var lineCard = Card(lineExpander, new Thickness(24));
        lineCard.Margin = new Thickness(0, 0, 0, 16);
        page.Children.Add(lineCard);

        var appearance = new StackPanel();
        appearance.Children.Add(Text(UiText.T("外观"), 18, bold: FontWeights.SemiBold));
        var themeRow = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, MaxWidth = 540, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 18, 0, 0) };
        foreach (var (mode, label) in new[]{("light",UiText.T("浅色")),("dark",UiText.T("深色")),("system",UiText.T("跟随系统"))})
        {
            // The current theme gets a check-mark prefix, the `SeaLight` background and
            // `SelectedBorder`; the other two use `Surface` and `BorderColor`.
            var selected = _preferences.Theme == mode;
            var item = Button((selected ? "✓  " : "") + label, async () => await SelectThemeAsync(mode), false, selected ? SeaLight : Surface);
            // The automation name carries a prefix so assistive tools announce which setting the
            // button belongs to, not only its label.
            AutomationProperties.SetName(item, UiText.T("外观：") + label);
            item.MinWidth = 128; item.Height = 42; item.Margin = new Thickness(0, 0, 10, 0);
            item.BorderThickness = new Thickness(1);
            item.BorderBrush = selected ? SelectedBorder : BorderColor;
            themeRow.Children.Add(item);
        }
        appearance.Children.Add(themeRow);
        page.Children.Add(Card(appearance, new Thickness(24)));

        var research = new StackPanel();
        research.Children.Add(Text(UiText.T("服务统计与隐私"), 18, bold: FontWeights.SemiBold));
        // The description changes with `NativeResearchEnabled`.
        research.Children.Add(Text(_snapshot.NativeResearchEnabled
            ? UiText.T("默认服务统计已连接；自动记录设备环境、连接结果和有来源的性能样本。")
            : UiText.T("等待账号采集通道；不会影响正常连接。"), 13, Muted));
        research.Children.Add(Text(UiText.T("基础服务统计无需单独勾选。反馈、满意度、使用目的和价格意愿由你主动填写。不记录访问目标、通信内容或硬件指纹。"), 13, Muted));
        // Shell execute opens the link in the system's default handler rather than inside the app.
        var researchPortal = Button(UiText.T("查看统计与数据管理"), () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://portal.example/account.html#/app/analysis") { UseShellExecute = true }), false, SeaLight);
        researchPortal.Margin = new Thickness(0, 16, 0, 0); researchPortal.HorizontalAlignment = HorizontalAlignment.Left; research.Children.Add(researchPortal);
        var researchCard = Card(research, new Thickness(24));
        researchCard.Margin = new Thickness(0, 16, 0, 0);
        page.Children.Add(researchCard);

        var profile = new DockPanel();
        // Importing a profile is disabled while an operation is running or a connection is active.
        var import = Button(UiText.T("导入 JSON 配置"), ImportProfile, false, SeaLight); import.IsEnabled = !Busy && !Active;
        DockPanel.SetDock(import, Dock.Right); profile.Children.Add(import);
        var profileText = new StackPanel();
        profileText.Children.Add(Text(UiText.T("本地配置"), 16, bold: FontWeights.SemiBold));
        profileText.Children.Add(Text(UiText.T("已登录账户会自动同步，也可导入已有配置。"), 13, Muted));
        profile.Children.Add(profileText);
        var profileCard = Card(profile, new Thickness(24));
        profileCard.Margin = new Thickness(0, 16, 0, 0);
        page.Children.Add(profileCard);
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private UIElement BuildDiagnosticsPage()
    {
        var page = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
        page.Children.Add(PageHeading(UiText.T("诊断"), UiText.T("查看当前连接与本机状态。")));

        // The button label changes while busy, and the button is disabled for that time so a
        // second diagnostics run can't start.
        var run = Button(Busy ? UiText.T("正在检查…") : UiText.T("运行诊断"), async () => await OperateAsync("diagnostics"), true);
        run.IsEnabled = !Busy; run.HorizontalAlignment = HorizontalAlignment.Left; run.Margin = new Thickness(0, 24, 0, 20); page.Children.Add(run);
        page.Children.Add(Text(_snapshot.Core.Name + " · " + _snapshot.Core.Version, 15));
        // One card is shown per diagnostic entry in the snapshot; with an empty list, only the
        // core name and version appear.
        foreach (var d in _snapshot.Diagnostics)
        {
            var panel = new StackPanel();
            panel.Children.Add(Text(UiText.Message(d.Name) + " · " + UiText.Message(d.State), 16, bold: FontWeights.SemiBold));
            var detail = Text(UiText.Message(d.Detail), 13, Muted); detail.Margin = new Thickness(0, 9, 0, 0); panel.Children.Add(detail);
            var card = Card(panel, new Thickness(20)); card.Margin = new Thickness(0, 14, 0, 0); page.Children.Add(card);
        }
        // The status message is shown only when the snapshot carries an error code.
        if (_snapshot.ErrorCode is not null)
        {
            page.Children.Add(Text(UiText.T("当前状态：") + UiText.Message(_snapshot.Message), 15));
        }

        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private async Task ExitApplicationAsync()
    {
        // Returns early if an exit is already in progress, an update is installing, the window is
        // in render mode, or there is no API client.
        if (_exitRequested || _updateInstalling || _renderMode || _api is null) return;
        _exitRequested = true;
        // The file session, the timers and `_lifetime` are stopped first, so polling and file work
        // can't run alongside backend teardown.
        StopFileSession(); _pollTimer.Stop(); _updateTimer.Stop(); _lifetime.Cancel();
        if (_tray is not null) _tray.Text = UiText.T("TellaDex · 正在退出");
        try
        {
            StopLocalFiles();
            // If the 45-second deadline passes, the call is cancelled and the exception lands in
            // the catch below, like any other failure.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var response = await _api.InvokeAsync("shutdown", cancellationToken: deadline.Token);
            // A successful reply is not enough: if the snapshot still reports active resources,
            // the exit is treated as failed.
            if (!response.Success || response.Snapshot.ResourcesActive) throw new InvalidOperationException("Shutdown cleanup incomplete");
            _tray?.Dispose(); Close(); Application.Current.Shutdown();
        }
        catch
        {
            // A cancelled token source can't be reused, so it is replaced; the flag and timers are
            // reset so the user can choose exit again.
            _lifetime.Dispose();
            _lifetime = new CancellationTokenSource();
            _exitRequested = false;
            _pollTimer.Start();
            _updateTimer.Start();
            _error = UiText.T("退出尚未完成，连接资源需要恢复。请再次选择退出，或在诊断页检查。");
            ShowWindow();
            RenderPage();
        }
    }
    /// <summary>
    /// `_refreshingLocal` prevents overlapping refreshes, and the adapter list is read on a worker
    /// thread. On the listed errors, the previous list is kept and `_localError` is set. The files
    /// page is re-rendered afterwards if it is showing.
    /// </summary>
    private async Task RefreshLocalAdaptersAsync()
    {
        if (_renderMode || _refreshingLocal || _exitRequested) return;
        _refreshingLocal = true;
        try { _localAdapters = await Task.Run(LanAdapters.List); }
        catch (Exception ex) when (ex is COMException or NetworkInformationException or UnauthorizedAccessException) { _localError = UiText.T("无法读取专用网络，请检查 Windows 网络设置后刷新。"); }
        finally { _refreshingLocal = false; if (_page == "files" && !_exitRequested) RenderPage(); }
    }
    /// <summary>
    /// The same action stops an existing session or starts a new one. `_localBusy` blocks re-entry,
    /// and the first render shows the busy state before any await.
    /// </summary>
    private async Task ToggleLocalFilesAsync()
    {
        if (_renderMode || _localBusy || _exitRequested || _updateInstalling) return;
        _localBusy = true; _localError = null; RenderPage();
        try
        {
            if (_localFiles is not null) { StopLocalFiles(); return; }
            // The saved selection is matched by an "Id/Address" key. If nothing matches, the first
            // listed adapter is used.
            var adapter = _localAdapters.FirstOrDefault(a => a.Id + "/" + a.Address == _localAdapter) ?? _localAdapters.FirstOrDefault();
            if (adapter is null) { _localError = UiText.T("请先选择一张 Windows 专用网络的物理网卡。"); return; }
            // The device id must be a GUID in "N" form (32 hex digits). A missing or malformed id
            // is replaced and saved, so one id then persists across sessions.
            if (!Guid.TryParseExact(_preferences.LocalFileDeviceId, "N", out _))
            {
                _preferences.LocalFileDeviceId = Guid.NewGuid().ToString("N");
                await SavePreferencesAsync();
            }
            // A native error 1223 or a cancellation produces a "cancelled" message, and the listed
            // I/O, socket, crypto and Win32 failures produce a general message. Either way,
            // `_localBusy` is cleared afterwards.
            var opened = await LanFiles.StartAsync(adapter, _preferences.LocalFileDeviceId, _lifetime.Token);
            // If exit began during the await, the new session is disposed instead of stored,
            // because exit has already called `StopLocalFiles`.
            if (_exitRequested) { opened.Dispose(); return; }
            // A new session starts with an empty item list and notification set, then
            // `SyncLocalFiles` fills in peers and transfers.
            _localFiles = opened; _localItems = []; _localNotified.Clear(); SyncLocalFiles();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { _localError = UiText.T("已取消开启文件收发。"); }
        catch (OperationCanceledException) { _localError = UiText.T("文件收发操作已取消。"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SocketException or COMException or Win32Exception or CryptographicException)
        { _localError = UiText.T("未能开启或关闭文件收发。请确认所选网络为专用网络，并允许本次接收授权后重试。"); }
        finally { _localBusy = false; if (!_exitRequested) RenderPage(); }
    }

    private void StopLocalFiles()
    {
        // The field is cleared before `Dispose`, so re-entrant calls find no session. The finally
        // block records the transfer list even if `Dispose` throws.
        var session = _localFiles; _localFiles = null;
        try { session?.Dispose(); }
        finally { if (session is not null) { _localItems = session.Transfers.Items.Select(item => item with { Phase = item.Phase switch { FilePhase.Pending or FilePhase.Offering or FilePhase.Receiving => FilePhase.Canceled, FilePhase.Sending => item.Bytes == item.Size ? FilePhase.Unconfirmed : FilePhase.Failed, FilePhase.Connecting or FilePhase.Checking => FilePhase.Canceled, _ => item.Phase } }).ToArray(); _localPeers = []; _localView = ""; } }
    }
    private void SyncLocalFiles()
    {
        var session = _localFiles;
        if (session is null) return;
        // An inactive session is stopped here, and `StopReason` becomes the shown error. An
        // `IOException` during cleanup replaces it with a cleanup message.
        if (!session.Active) { _localError = session.StopReason; try { StopLocalFiles(); } catch (IOException) { _localError = UiText.T("文件收发已停止，本次接收规则清理未完成。"); } if (_page == "files") RenderPage(); return; }
        // Peers are sorted by ordinal Id so the serialized view stays stable between calls when
        // nothing has changed.
        _localPeers = [.. session.Peers.OrderBy(p => p.Id, StringComparer.Ordinal)]; _localItems = session.Transfers.Items;
        // Ids that no longer exist are dropped, and `Add` returning true means each pending
        // request raises only one tray balloon.
        _localNotified.IntersectWith(_localItems.Select(i => i.Id));
        foreach (var item in _localItems.Where(i => i.Phase == FilePhase.Pending && _localNotified.Add(i.Id))) _tray?.ShowBalloonTip(5000, UiText.T("局域网文件请求"), item.Peer + UiText.T(" 想发送 ") + item.Name, Forms.ToolTipIcon.Info);
        // The JSON text acts as a change key: the files page re-renders only when peers or items
        // actually change.
        var view = JsonSerializer.Serialize(new { Peers = _localPeers, Items = _localItems });
        if (view != _localView) { _localView = view; if (_page == "files") RenderPage(); }
    }
    private void SendLocalFile(LocalFilePeer peer)
    {
        var session = _localFiles;
        if (session is null || _renderMode) return;
        var dialog = new OpenFileDialog { Title = UiText.T("\u53d1\u9001\u6587\u4ef6\u7ed9 ") + peer.Name, Multiselect = false, CheckFileExists = true };
        // The session is checked again after the modal dialog, because it may have stopped or been
        // replaced while the dialog was open.
        if (dialog.ShowDialog(this) != true || session != _localFiles) return;
        // Failures while sending set `_localError` and re-render; on success, `SyncLocalFiles`
        // shows the new transfer.
        try { session.Transfers.Send(peer.Id, dialog.FileName); SyncLocalFiles(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        { _localError = UiText.T("无法发送文件，请检查文件是否可读，以及对方是否仍在当前网络。"); RenderPage(); }
    }
}
