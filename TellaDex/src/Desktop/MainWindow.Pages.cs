using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using TellaDex.Contracts;
using TellaDex.Localization;
using TellaDex.Platform;

namespace TellaDex.Desktop;

/// <summary>
/// The page router, the sidebar, and the pages and layout pieces the other parts build on.
/// </summary>
internal sealed partial class MainWindow : Window
{
    void RenderPage()
    {
        // A rebuild of the same page keeps its scroll position.
        var offset = _renderedPage == _page ? _workspaceScroll?.VerticalOffset ?? 0 : 0;
        _renderedPage = _page;
        _workspaceScroll = null;
        _statisticsBindings.Clear();
        _heroCard = null;
        _voyageTitle = null;
        (_voyageScene.Parent as Panel)?.Children.Remove(_voyageScene);
        Root.Children.Clear();
        Root.ColumnDefinitions.Clear();
        Root.Background = PageBackground;
        Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(216) });
        Root.ColumnDefinitions.Add(new ColumnDefinition());
        Root.Children.Add(BuildSidebar());
        var content = new DockPanel { Margin = new Thickness(18, 14, 18, 14) };
        foreach (var (message, error) in new[] { (_error, true), (_notice, false) })
        {
            if (string.IsNullOrEmpty(message)) continue;
            var banner = Card(Text(message, 13, error ? ErrorInk : Ink), new Thickness(16, 10, 16, 10));
            banner.Margin = new Thickness(0, 0, 0, 10);
            DockPanel.SetDock(banner, Dock.Top);
            content.Children.Add(banner);
        }
        content.Children.Add(_page switch
        {
            "account" => BuildAccountPage(),
            "usage" => BuildUsagePage(),
            "settings" => BuildSettingsPage(),
            "diagnostics" => BuildDiagnosticsPage(),
            "about" => BuildAboutPage(),
            "files" => BuildLocalFilesPage(),
            "mesh" => BuildMeshPage(),
            "sharing" => WorkspaceScroll(WithChild(WorkspacePage(UiText.T("共享上网"), UiText.T("将当前 VPN 航线共享给所选可信局域网中的设备。")), BuildSharingCard())),
            _ => BuildHomePage(),
        });
        Grid.SetColumn(content, 1);
        Root.Children.Add(content);
        foreach (var binding in _statisticsBindings) binding();
        if (_workspaceScroll is { } scroll && offset > 0) scroll.Loaded += (_, _) => scroll.ScrollToVerticalOffset(offset);
    }

    static StackPanel WithChild(StackPanel panel, UIElement child) { panel.Children.Add(child); return panel; }

    UIElement BuildSidebar()
    {
        var side = new DockPanel { Background = Surface };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 22, 12, 22) };
        brand.Children.Add(new Image { Source = SvgRenderer.Load("brand/boat.svg"), Width = 30, Height = 34, Margin = new Thickness(0, 0, 10, 0) });
        brand.Children.Add(Text("TellaDex", 19, Ink, FontWeights.SemiBold));
        DockPanel.SetDock(brand, Dock.Top);
        side.Children.Add(brand);
        var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 12, 12, 20) };
        status.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = StateBrush(_snapshot.State), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        status.Children.Add(Text(StateText(_snapshot), 12, Muted));
        DockPanel.SetDock(status, Dock.Bottom);
        side.Children.Add(status);
        var items = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };
        foreach (var (page, label, icon) in new[]
        {
            ("home", UiText.T("VPN 连接"), "shield"), ("files", UiText.T("文件传输"), "monitor"), ("mesh", UiText.T("虚拟局域网"), "globe"),
            ("account", UiText.T("账户"), "account"), ("usage", UiText.T("用量统计"), "usage"), ("settings", UiText.T("设置"), "settings"),
            ("diagnostics", UiText.T("诊断"), "diagnostics"), ("about", UiText.T("关于与更新"), "info"),
        })
        {
            var selected = _page == page || page == "home" && _page == "sharing";
            var row = new DockPanel();
            var glyph = Glyph(icon, 18, selected ? AccentInk : Muted);
            glyph.Margin = new Thickness(0, 0, 11, 0);
            row.Children.Add(glyph);
            row.Children.Add(Text(label, 14, selected ? Ink : Muted, selected ? FontWeights.SemiBold : null));
            var item = Button(row, () => Navigate(page), false, selected ? SeaLight : Brushes.Transparent, 10);
            item.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            item.Padding = new Thickness(12, 9, 10, 9);
            item.Margin = new Thickness(0, 0, 0, 4);
            AutomationProperties.SetName(item, label);
            items.Children.Add(item);
        }
        side.Children.Add(items);
        return new Border { Child = side, BorderBrush = BorderColor, BorderThickness = new Thickness(0, 0, 1, 0), Background = Surface };
    }

    UIElement BuildHomePage()
    {
        var page = new StackPanel();
        var main = new Grid { Height = _compactLayout ? 450 : 560 };
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.43, GridUnitType.Star) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        main.ColumnDefinitions.Add(new ColumnDefinition());
        main.Children.Add(BuildHeroCard());
        var quick = new ScrollViewer { Content = BuildQuickRouteCard(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(quick, 2);
        main.Children.Add(quick);
        page.Children.Add(main);
        page.Children.Add(BuildProxyNotice());
        var metrics = Card(BuildDashboardMetrics(), new Thickness(0));
        metrics.Margin = new Thickness(0, 14, 0, 0);
        page.Children.Add(metrics);
        var sharing = BuildSharingCard();
        if (sharing is FrameworkElement element) element.Margin = new Thickness(0, 14, 0, 0);
        page.Children.Add(sharing);
        return WorkspaceScroll(page);
    }

    /// <summary>
    /// The voyage scene with the status, title and connect button over it; an open route drawer
    /// takes the scene's place.
    /// </summary>
    UIElement BuildHeroCard()
    {
        var grid = new Grid { ClipToBounds = true };
        if (_drawerOpen) grid.Children.Add(BuildRouteDrawer());
        else grid.Children.Add(_voyageScene);
        var header = new StackPanel { Width = 380, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(30, 26, 0, 0), Visibility = _drawerOpen ? Visibility.Collapsed : Visibility.Visible };
        var badge = new StackPanel { Orientation = Orientation.Horizontal };
        var dot = new Grid { Width = 14, Height = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _voyageDot = new Ellipse { Width = 12, Height = 12 };
        dot.Children.Add(_voyageDot);
        _voyageSpinnerRotation = new RotateTransform(0, 7, 7);
        _voyageSpinner = new System.Windows.Shapes.Path { Data = Geometry.Parse("M7 1 A6 6 0 0 1 13 7"), Stroke = VoyageScene.Ink, StrokeThickness = 2.3, RenderTransform = _voyageSpinnerRotation, Visibility = Visibility.Collapsed };
        dot.Children.Add(_voyageSpinner);
        badge.Children.Add(dot);
        _voyageStatus = Text("", 14, VoyageScene.Ink, FontWeights.SemiBold);
        badge.Children.Add(_voyageStatus);
        header.Children.Add(new Border { Child = badge, Background = Brush("#45ffffff"), BorderBrush = Brush("#20031631"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Left });
        _voyageTitle = Text("", _voyageTitleBaseSize, VoyageScene.Ink, FontWeights.SemiBold);
        _voyageTitle.TextWrapping = TextWrapping.NoWrap;
        _voyageTitle.Margin = new Thickness(0, 16, 0, 0);
        header.Children.Add(_voyageTitle);
        _voyageSubtitle = Text("", 17, Brush("#bd031631"));
        _voyageSubtitle.TextWrapping = TextWrapping.NoWrap;
        _voyageSubtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        _voyageSubtitle.HorizontalAlignment = HorizontalAlignment.Left;
        header.Children.Add(_voyageSubtitle);
        grid.Children.Add(header);
        var action = new StackPanel { Orientation = Orientation.Horizontal };
        _voyageActionIcon = new Image { Width = 22, Height = 22, Margin = new Thickness(0, 0, 10, 0) };
        action.Children.Add(_voyageActionIcon);
        _voyageAction = Text("", 19, VoyageScene.Ink, FontWeights.SemiBold);
        action.Children.Add(_voyageAction);
        _voyageConnect = Button(action, async () => await HandleConnectAsync(), false, VoyageControlMaterial, 28);
        _voyageConnect.Height = 58;
        _voyageConnect.VerticalAlignment = VerticalAlignment.Bottom;
        _voyageConnect.Margin = new Thickness(28, 0, 28, 24);
        _voyageConnect.Visibility = _drawerOpen ? Visibility.Collapsed : Visibility.Visible;
        grid.Children.Add(_voyageConnect);
        var card = new Border { Child = grid, CornerRadius = new CornerRadius(20), BorderBrush = Brush(_darkTheme ? "#7796aa" : "#b3031631"), BorderThickness = new Thickness(1.5), Background = Brush(_darkTheme ? "#142941" : "#a7dff6"), ClipToBounds = true };
        card.SizeChanged += (_, _) => { _voyageScene.ActionTop = card.ActualHeight - 90; UpdateVoyageLabels(); };
        _heroCard = card;
        _voyageScene.SetTheme(_darkTheme);
        _voyageScene.SetState(_snapshot.State, _connectionRequest, _snapshot.CountryCode ?? _snapshot.SceneCountryCode, _reducedMotion);
        UpdateVoyageLabels();
        return card;
    }

    static string RegionName(string code) => code.ToUpperInvariant() switch
    {
        "AUTO" => UiText.T("自动选择"), "CA" => UiText.T("加拿大"), "JP" => UiText.T("日本"), "SG" => UiText.T("新加坡"), "US" => UiText.T("美国"), var other => other,
    };

    UIElement BuildRouteLauncher()
    {
        var options = _snapshot.Options;
        var route = _snapshot.Routes.FirstOrDefault(r => r.Id == options.RouteId && options.RouteId != "auto");
        var content = new DockPanel();
        var arrow = Text("›", 22, Muted);
        DockPanel.SetDock(arrow, Dock.Right);
        content.Children.Add(arrow);
        var copy = new StackPanel();
        copy.Children.Add(Text(UiText.T("地区"), 12, Muted));
        copy.Children.Add(Text(RegionName(options.Region) + (route is null ? "" : " · " + route.Name), 15, Ink, FontWeights.SemiBold));
        content.Children.Add(copy);
        var launcher = Button(content, () => SetRouteDrawer(!_drawerOpen), false, ControlFill, 12);
        launcher.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        launcher.Margin = new Thickness(0, 14, 0, 6);
        launcher.IsEnabled = (!Busy || _connectionRequest) && _snapshot.State is ConnectionState.Disconnected or ConnectionState.Connected && _snapshot.Routes.Count > 0;
        AutomationProperties.SetAutomationId(launcher, "RouteLauncher");
        AutomationProperties.SetName(launcher, UiText.T("地区"));
        return launcher;
    }

    void SetRouteDrawer(bool open)
    {
        if (_drawerOpen == open) return;
        _drawerOpen = open;
        RenderPage();
    }

    /// <summary>
    /// Automatic first, then each country in order of first appearance with its own automatic
    /// entry, then routes without a country; unavailable routes are left out.
    /// </summary>
    UIElement BuildRouteDrawer()
    {
        var list = new StackPanel { Margin = new Thickness(22) };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var close = Button(UiText.T("关闭"), () => SetRouteDrawer(false), false, ControlFill, 12);
        AutomationProperties.SetAutomationId(close, "CloseRouteDrawer");
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var test = Button(_snapshot.LatencyTesting ? UiText.T("正在测试…") : UiText.T("测试延迟"), async () => await OperateAsync("routes.test"), false, ControlFill, 12);
        test.IsEnabled = !Busy && !_snapshot.LatencyTesting;
        test.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(test, Dock.Right);
        header.Children.Add(test);
        header.Children.Add(Text(UiText.T("选择航线"), 20, Ink, FontWeights.SemiBold));
        list.Children.Add(header);
        list.Children.Add(Text(UiText.Message(_snapshot.LatencyMessage), 12, Muted, null, new Thickness(0, 0, 0, 12)));
        var routes = _snapshot.Routes.Where(r => r.Available && !r.IsAutomatic).ToArray();
        var grid = new UniformGrid { Columns = _routeColumns };
        void Add(string country, string id, string label, RouteInfo? route)
        {
            var options = _snapshot.Options;
            var selected = id == "auto" ? options.RouteId == "auto" && options.Region.Equals(country, StringComparison.OrdinalIgnoreCase) : options.RouteId == id;
            var quality = RouteQuality(route is null ? null : _snapshot.RouteLatencies.FirstOrDefault(l => l.RouteId == route.Id), DateTimeOffset.UtcNow);
            var copy = new StackPanel();
            copy.Children.Add(Text(label, 14, Ink, FontWeights.SemiBold));
            copy.Children.Add(Text((route is null ? UiText.T("自动选择") : ProtocolLabel(RoutePlanner.Protocol(route.Protocol))) + (quality.Label.Length > 0 ? " · " + quality.Label : ""), 12, Muted));
            var button = Button(copy, async () => await SelectRouteAsync(country, id), false, selected ? SeaLight : Surface, 12);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.BorderThickness = new Thickness(1);
            button.BorderBrush = selected ? SelectedBorder : BorderColor;
            button.Margin = new Thickness(0, 0, 8, 8);
            button.IsEnabled = !Busy || _connectionRequest;
            AutomationProperties.SetAutomationId(button, $"Route:{country}:{id}");
            AutomationProperties.SetName(button, label + (quality.Label.Length > 0 ? " " + quality.Label : ""));
            if (selected) AutomationProperties.SetItemStatus(button, UiText.T("已选择"));
            grid.Children.Add(button);
        }
        Add("auto", "auto", UiText.T("自动选择"), null);
        foreach (var country in routes.Where(r => r.CountryCode.Length > 0).Select(r => r.CountryCode).Distinct())
        {
            Add(country, "auto", RegionName(country), null);
            foreach (var route in routes.Where(r => r.CountryCode == country)) Add(country, route.Id, route.Name, route);
        }
        foreach (var route in routes.Where(r => r.CountryCode.Length == 0)) Add("auto", route.Id, route.Name, route);
        list.Children.Add(grid);
        return new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Surface };
    }

    async Task SelectRouteAsync(string country, string routeId)
    {
        var current = _snapshot.Options;
        _drawerOpen = false;
        var region = country == "auto" ? "auto" : country;
        if (current.Region == region && current.RouteId == routeId) { RenderPage(); return; }
        // While connected the route is switched in place, like the modes.
        if (Active) await OperateAsync("connection.switch", new { routeId, region, routing = current.Routing, mode = current.Mode == ConnectionMode.Tun ? "tun" : "proxy" }, false, true);
        else await SetOptionsAsync(current with { Region = region, RouteId = routeId });
    }

    UIElement BuildCompactQuota()
    {
        var account = _snapshot.Account;
        if (account is null) return new StackPanel();
        var remaining = account.QuotaUnlimited ? UiText.T("不限量") : QuotaBytes(account.RemainingQuotaBytes);
        return Text(account.PlanName + " · " + UiText.T("剩余流量 ") + remaining, 12, Muted, null, new Thickness(0, 4, 0, 0));
    }

    UIElement BuildSharingCard()
    {
        var panel = SectionTitle(UiText.T("允许其他局域网设备通过本机上网"), UiText.T("将当前 VPN 航线共享给所选可信局域网中的设备。"), "link");
        var sharing = _snapshot.Sharing;
        if (sharing.Active)
        {
            panel.Children.Add(Text(UiText.T("HTTP 代理 · ") + sharing.Address + ":" + sharing.Port, 14, Ink, FontWeights.SemiBold, new Thickness(0, 12, 0, 0)));
            panel.Children.Add(Text(UiText.T("用户名：") + "telladex" + (_sharingPassword.Length > 0 ? UiText.T(" · 本次共享密码：") + _sharingPassword : ""), 13, Muted));
            ActionButton(panel, UiText.T("关闭共享"), async () => { if (await OperateAsync("sharing.stop")) _sharingPassword = ""; }, !Busy);
        }
        else if (_sharingAdapters.Length == 0)
            panel.Children.Add(Text(UiText.T("未发现可共享的局域网。"), 13, Muted, null, new Thickness(0, 12, 0, 0)));
        else
        {
            var picker = ChoiceBox(_sharingAdapters.Select(a => new Choice(a.Id + "/" + a.Address, a.Name + " · " + a.Address)).ToArray(), _sharingAdapter, true);
            picker.Margin = new Thickness(0, 12, 0, 0);
            picker.MaxWidth = 420; picker.HorizontalAlignment = HorizontalAlignment.Left;
            picker.SelectionChanged += (_, _) => { if (picker.SelectedItem is Choice choice) _sharingAdapter = choice.Value; };
            panel.Children.Add(picker);
            // Sharing passes the VPN route on, so it starts only while connected.
            ActionButton(panel, UiText.T("开启共享"), async () =>
            {
                var adapter = _sharingAdapters.FirstOrDefault(a => a.Id + "/" + a.Address == _sharingAdapter) ?? _sharingAdapters[0];
                await OperateAsync("sharing.start", new { id = adapter.Id, address = adapter.Address });
            }, !Busy && _snapshot.State == ConnectionState.Connected);
        }
        if (sharing.CleanupMessage is { Length: > 0 } cleanup) panel.Children.Add(Text(UiText.Message(cleanup), 13, Caution));
        panel.Children.Add(Text(UiText.T("断开 VPN、切换航线或网络改变时，共享自动关闭。"), 12, Muted, null, new Thickness(0, 8, 0, 0)));
        return Card(panel, new Thickness(22));
    }

    UIElement BuildAccountPage()
    {
        var page = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
        var account = _snapshot.Account;
        page.Children.Add(PageHeading(UiText.T("账户"), account is null ? UiText.T("登录后同步你的套餐、设备与航线。") : account.Email));
        if (account is null)
        {
            var welcome = BuildAccountWelcome();
            if (welcome is FrameworkElement element) element.Margin = new Thickness(0, 20, 0, 0);
            page.Children.Add(welcome);
            var signIn = Button(UiText.T("登录"), () => ShowAccountDialog(true), true);
            signIn.IsEnabled = !Busy; signIn.HorizontalAlignment = HorizontalAlignment.Left; signIn.Margin = new Thickness(0, 18, 0, 0);
            page.Children.Add(signIn);
            return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
        var info = new StackPanel();
        info.Children.Add(Text(account.PlanName + " · " + EntitlementLabel(account.EntitlementState), 18, Ink, FontWeights.SemiBold));
        info.Children.Add(Text(account.QuotaUnlimited ? UiText.T("不限量") : UiText.T("已用 ") + QuotaBytes(account.UsedQuotaBytes) + " / " + QuotaBytes(account.TotalQuotaBytes), 13, Muted, null, new Thickness(0, 8, 0, 0)));
        info.Children.Add(Text(account.CanConnect ? UiText.T("账户具备连接资格，实际连接以本机验证为准。") : UiText.T("当前账户暂不具备连接资格，请在官网检查套餐与服务状态。"), 13, Muted, null, new Thickness(0, 8, 0, 0)));
        if (_snapshot.DeviceSetupMessage.Length > 0) info.Children.Add(Text(UiText.Message(_snapshot.DeviceSetupMessage), 13, Muted, null, new Thickness(0, 8, 0, 0)));
        var signOut = Button(UiText.T("退出账户"), SignOutAccount, false, SeaLight);
        signOut.IsEnabled = !Busy && !Active; signOut.HorizontalAlignment = HorizontalAlignment.Left; signOut.Margin = new Thickness(0, 16, 0, 0);
        info.Children.Add(signOut);
        var card = Card(info, new Thickness(24)); card.Margin = new Thickness(0, 20, 0, 16);
        page.Children.Add(card);
        var devices = SectionTitle(UiText.T("设备"), UiText.T("当前账户下的设备。"), "monitor");
        foreach (var device in _snapshot.Devices.Select(d => new DeviceChoice(d.Id, d.Name, d.Status)))
            devices.Children.Add(Text(device.Label + " · " + DeviceLabel(device.Status) + (device.Id == account.DeviceId ? UiText.T(" · 本机") : ""), 14, Ink, null, new Thickness(0, 10, 0, 0)));
        ActionButton(devices, UiText.T("刷新设备"), async () => await OperateAsync("devices.refresh"), !Busy);
        page.Children.Add(WorkspaceCard(devices));
        page.Children.Add(BuildAccountShop());
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    UIElement DataPackageSection(bool traffic) => ShopCards(traffic);

    /// <summary>
    /// The modal sign-in; fromAccountPage only tells where the user came from, so the page is not
    /// changed after a successful sign-in from there.
    /// </summary>
    void ShowAccountDialog(bool fromAccountPage)
    {
        if (_renderMode || _snapshot.Account is not null) return;
        var dialog = new Window { Title = UiText.T("登录 TellaDex"), Width = 440, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, Owner = IsVisible ? this : null, WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen, Background = Surface };
        var panel = new StackPanel { Margin = new Thickness(26) };
        panel.Children.Add(Text(UiText.T("欢迎登船"), 20, Ink, FontWeights.SemiBold));
        panel.Children.Add(Text(UiText.T("使用 TellaDex 官网账户登录。"), 13, Muted, null, new Thickness(0, 6, 0, 18)));
        var email = Input(_emailDraft);
        var password = new PasswordBox { Height = 41, Padding = new Thickness(10, 8, 10, 8), FontSize = 14, Background = ControlFill, Foreground = Ink, BorderBrush = BorderColor };
        email.TextChanged += (_, _) => _emailDraft = email.Text;
        FillRememberedPassword(email, password);
        panel.Children.Add(Field(UiText.T("邮箱"), email));
        panel.Children.Add(Field(UiText.T("密码"), password));
        panel.Children.Add(LoginOptions());
        var error = Text("", 13, ErrorInk);
        var submit = Button(UiText.T("登录"), () => { }, true);
        submit.Click += async (_, _) =>
        {
            submit.IsEnabled = false;
            if (await SignInAccountAsync(email.Text.Trim(), password.Password)) { dialog.Close(); if (!fromAccountPage) Navigate("home"); }
            else { error.Text = _error ?? ""; submit.IsEnabled = true; }
        };
        submit.IsDefault = true;
        submit.Margin = new Thickness(0, 6, 0, 10);
        panel.Children.Add(submit);
        panel.Children.Add(error);
        dialog.Content = panel;
        dialog.ShowDialog();
    }

    UIElement BuildUsagePage()
    {
        var page = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
        page.Children.Add(PageHeading(UiText.T("用量统计"), UiText.T("本次连接采样与账户服务端统计。")));
        var metrics = Card(BuildDashboardMetrics(), new Thickness(0)); metrics.Margin = new Thickness(0, 20, 0, 16);
        page.Children.Add(metrics);
        var stats = _snapshot.Statistics;
        var session = SectionTitle(UiText.T("本次连接"), UiText.T("上传 ") + QuotaBytes(stats.UploadedBytes) + UiText.T(" · 下载 ") + QuotaBytes(stats.DownloadedBytes));
        session.Children.Add(Text(!stats.HasSession ? UiText.T("连接后开始采样。") : stats.Partial ? UiText.T("连接已结束，末次计数未完整取得。") : stats.Stale ? UiText.T("等待最新采样，保留最后一次已取得的累计值。") : UiText.T("数据来自本机连接内核；重新连接会开始新会话。"), 12, Muted, null, new Thickness(0, 8, 0, 0)));
        page.Children.Add(WorkspaceCard(session));
        var usage = _snapshot.Usage;
        var section = SectionTitle(UiText.T("账户用量"), usage.State switch { "available" => UiText.T("服务端返回的统计"), "partial" => UiText.T("部分节点统计暂未取得"), "unavailable" => UiText.T("暂时无法获取统计，请重试"), _ => UiText.T("点击刷新读取账户统计") });
        ActionButton(section, UiText.T("刷新账户用量"), async () => await OperateAsync("account.restore"), !Busy && _snapshot.Account is not null);
        if (usage.UpdatedAt is { } updated) section.Children.Add(Text(UiText.T("更新时间 · ") + updated.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), 12, Muted));
        foreach (var row in usage.Rows)
        {
            section.Children.Add(Text(row.ServerId + " · " + row.Protocol, 14, Ink, FontWeights.SemiBold, new Thickness(0, 10, 0, 0)));
            section.Children.Add(Text(UiText.T("上传 ") + QuotaBytes(row.UploadedBytes) + UiText.T(" · 下载 ") + QuotaBytes(row.DownloadedBytes) + " · " + row.Layer, 12, Muted));
        }
        page.Children.Add(WorkspaceCard(section));
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    UIElement BuildAboutPage()
    {
        var page = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
        page.Children.Add(PageHeading(UiText.T("关于与更新"), "TellaDex Windows · " + CurrentVersion));
        var about = SectionTitle(UiText.T("轻松连接，自在启航。"), UiText.T("关闭窗口收起到系统托盘；退出 TellaDex 会断开连接并恢复网络。"));
        page.Children.Add(WorkspaceCard(about));
        var updates = SectionTitle(UiText.T("软件更新"), _updateMessage);
        ActionButton(updates, _updateChecking ? UiText.T("正在检查…") : UiText.T("检查更新"), async () => await CheckUpdatesAsync(), !_updateChecking && !_updateInstalling && !_renderMode);
        foreach (var (label, value, set) in new (string, bool, Action<bool>)[] { (UiText.T("自动检查更新"), _preferences.AutoCheckUpdates, v => _preferences.AutoCheckUpdates = v), (UiText.T("接收预览版本"), _preferences.IncludePreview, v => _preferences.IncludePreview = v) })
        {
            var check = new CheckBox { Content = Text(label, 13), IsChecked = value, Style = SwitchStyle(), Foreground = Ink, Margin = new Thickness(0, 10, 0, 0) };
            check.Click += async (_, _) => { set(check.IsChecked == true); if (!_renderMode) await SavePreferencesAsync(); };
            updates.Children.Add(check);
        }
        if (_updateDiscovery?.Update is { } release)
        {
            updates.Children.Add(Text(UiText.T("可用版本 · ") + release.Version, 16, Ink, FontWeights.SemiBold, new Thickness(0, 14, 0, 0)));
            updates.Children.Add(Text(release.Notes, 13, Muted));
            var canInstall = UpdatePolicy.CanInstall(_snapshot, Busy);
            ActionButton(updates, UiText.T("下载并安装"), async () => await InstallUpdateAsync(release), canInstall && !_updateInstalling);
            if (!canInstall) updates.Children.Add(Text(UiText.T("断开 VPN 与组网后才能安装更新。"), 12, Muted));
        }
        page.Children.Add(WorkspaceCard(updates));
        var exit = Button(UiText.T("退出 TellaDex"), async () => await ExitApplicationAsync(), false, SeaLight);
        exit.HorizontalAlignment = HorizontalAlignment.Left;
        page.Children.Add(exit);
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    UIElement BuildLanguageSettings()
    {
        var panel = new StackPanel();
        panel.Children.Add(Text(UiText.T("语言"), 18, bold: FontWeights.SemiBold));
        var picker = new ComboBox { Name = "LanguagePicker", ItemsSource = UiText.Languages.Select(l => new Choice(l.Code, l.Name)).ToArray(), MinHeight = 39, MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0), Style = ComboStyle() };
        picker.SelectedItem = ((Choice[])picker.ItemsSource).First(c => c.Value == UiText.Language);
        AutomationProperties.SetName(picker, UiText.T("语言"));
        picker.SelectionChanged += async (_, _) =>
        {
            if (picker.SelectedItem is not Choice choice || choice.Value == UiText.Language) return;
            UiText.Select(choice.Value);
            _preferences.Language = choice.Value;
            RenderPage();
            if (!_renderMode) await SavePreferencesAsync();
        };
        panel.Children.Add(picker);
        var card = Card(panel, new Thickness(24)); card.Margin = new Thickness(0, 24, 0, 0);
        return card;
    }

    FrameworkElement BuildProtocolChoice()
    {
        var choices = new[] { "auto", "trojan", "hysteria2", "reality", "amneziawg" }.Select(p => new Choice(p, ProtocolLabel(p))).ToArray();
        var box = ChoiceBox(choices, _snapshot.Options.Protocol, true);
        AutomationProperties.SetName(box, UiText.T("协议"));
        box.SelectionChanged += async (_, _) => { if (box.SelectedItem is Choice choice && choice.Value != _snapshot.Options.Protocol) await SetOptionsAsync(_snapshot.Options with { Protocol = choice.Value }); };
        return box;
    }

    void ImportProfile()
    {
        if (_renderMode) return;
        var dialog = new OpenFileDialog { Title = UiText.T("导入 JSON 配置"), Filter = "JSON (*.json)|*.json", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Profiles are small; anything over the host's frame limit is refused before reading.
            if (new FileInfo(dialog.FileName).Length > PipeWire.MaxFrame / 2) throw new InvalidDataException();
            using var profile = JsonDocument.Parse(File.ReadAllBytes(dialog.FileName));
            _ = OperateAsync("import", new { profile = profile.RootElement.Clone() });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            _error = UiText.T("无法读取配置文件，请确认它是有效的 JSON。");
            RenderPage();
        }
    }

    FrameworkElement Segments(string name, Choice[] choices, string selected, Func<string, Task> changed, bool enabled)
    {
        var group = name + Guid.NewGuid().ToString("N");
        var panel = new StackPanel { Orientation = Orientation.Horizontal, IsEnabled = enabled };
        AutomationProperties.SetName(panel, name);
        foreach (var choice in choices)
        {
            var option = new RadioButton { Content = choice.Label, GroupName = group, IsChecked = choice.Value == selected, Foreground = Ink, FontSize = 13, Margin = new Thickness(0, 0, 16, 0), VerticalContentAlignment = VerticalAlignment.Center };
            option.Checked += async (_, _) => { if (choice.Value != selected) await changed(choice.Value); };
            panel.Children.Add(option);
        }
        return panel;
    }

    UIElement SettingRow(string label, UIElement control, bool divider)
    {
        var row = new DockPanel { Margin = new Thickness(0, 12, 0, 12) };
        DockPanel.SetDock(control, Dock.Right);
        row.Children.Add(control);
        row.Children.Add(Text(label, 14));
        return new Border { Child = row, BorderBrush = BorderColor, BorderThickness = new Thickness(0, 0, 0, divider ? 1 : 0) };
    }

    StackPanel WorkspacePage(string title, string subtitle)
    {
        var page = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
        var heading = PageHeading(title, subtitle);
        if (heading is FrameworkElement element) element.Margin = new Thickness(0, 0, 0, 20);
        page.Children.Add(heading);
        return page;
    }

    UIElement WorkspaceScroll(StackPanel page) => _workspaceScroll = new ScrollViewer { Content = page, Tag = "workspace", VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    void ActionButton(Panel parent, string text, Action action, bool enabled)
    {
        var button = WorkspaceButton(text, action, false, enabled);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 14, 0, 0);
        parent.Children.Add(button);
    }

    UIElement WorkspaceColumns(UIElement left, UIElement right, double leftWidth, double rightWidth)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftWidth, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rightWidth, GridUnitType.Star) });
        grid.Children.Add(left);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        return grid;
    }

    FrameworkElement StatusPill(string text, bool good) => new Border
    {
        Child = Text(text, 12, good ? Good : Muted, FontWeights.SemiBold), Background = good ? SelectionMaterial : ControlFill,
        CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>
    /// A CheckBox drawn as a sliding switch in the theme colours.
    /// </summary>
    Style SwitchStyle() => (Style)XamlReader.Parse(
        "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"CheckBox\">" +
        "<Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"CheckBox\">" +
        "<StackPanel Orientation=\"Horizontal\" Background=\"Transparent\">" +
        "<Border x:Name=\"Track\" Width=\"38\" Height=\"22\" CornerRadius=\"11\" Background=\"" + Hex(BorderColor) + "\" VerticalAlignment=\"Center\">" +
        "<Ellipse x:Name=\"Thumb\" Width=\"16\" Height=\"16\" Fill=\"White\" HorizontalAlignment=\"Left\" Margin=\"3,0,3,0\"/></Border>" +
        "<ContentPresenter Margin=\"9,0,0,0\" VerticalAlignment=\"Center\"/></StackPanel>" +
        "<ControlTemplate.Triggers><Trigger Property=\"IsChecked\" Value=\"True\">" +
        "<Setter TargetName=\"Track\" Property=\"Background\" Value=\"" + Hex(Primary) + "\"/><Setter TargetName=\"Thumb\" Property=\"HorizontalAlignment\" Value=\"Right\"/></Trigger>" +
        "<Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\".55\"/></Trigger>" +
        "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");

    void AddFilePanel(StackPanel files)
    {
        files.Children.Add(SectionTitle(UiText.T("成员文件互传"), UiText.T("接收请求优先显示。开始前请与对方核对设备码。"), "download"));
        if (_fileError is not null) files.Children.Add(Text(_fileError, 13, Caution, null, new Thickness(0, 10, 0, 0)));
        if (!CanTransfer(_snapshot)) files.Children.Add(Text(UiText.T("连接舰队后即可与成员互传文件。"), 13, Muted, null, new Thickness(0, 10, 0, 0)));
        else if (_fileItems.Length == 0) files.Children.Add(Text(UiText.T("还没有传输文件。"), 13, Muted, null, new Thickness(0, 10, 0, 0)));
        AddTransferRows(files, _files, _fileItems, false);
    }

    static string PhaseLabel(MeshFileItem item) => item.Phase switch
    {
        FilePhase.Pending => UiText.T(item.Incoming ? "等待你接收" : "等待对方确认"),
        FilePhase.Offering => UiText.T("等待对方确认"),
        FilePhase.Connecting => UiText.T("正在连接"),
        FilePhase.Checking => UiText.T("正在校验"),
        FilePhase.Sending => UiText.T("正在发送"),
        FilePhase.Receiving => UiText.T("正在接收"),
        FilePhase.Saved => UiText.T("已保存"),
        FilePhase.Sent => UiText.T("已发送"),
        FilePhase.Declined => UiText.T("已拒绝"),
        FilePhase.Canceled => UiText.T("已取消"),
        FilePhase.Unconfirmed => UiText.T("未收到回执"),
        _ => UiText.T("未完成"),
    };

    /// <summary>
    /// One row per transfer with its actions: an incoming request is accepted into a chosen folder
    /// or declined, a running one cancelled, a failed one retried.
    /// </summary>
    void AddTransferRows(StackPanel panel, PeerFiles? service, MeshFileItem[] items, bool local)
    {
        void Refresh() { if (local) SyncLocalFiles(); else RenderPage(); }
        foreach (var item in items)
        {
            var row = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            void Act(string label, Action action, bool primary = false)
            {
                var button = WorkspaceButton(label, () =>
                {
                    try { action(); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { _error = UiText.T("文件操作未能完成，请重试。"); }
                    Refresh();
                }, primary, service is not null);
                button.Margin = new Thickness(8, 0, 0, 0);
                actions.Children.Add(button);
            }
            if (item.Phase == FilePhase.Pending && item.Incoming)
            {
                Act(UiText.T("接收"), () =>
                {
                    var folder = new OpenFolderDialog { Title = UiText.T("选择保存位置") };
                    if (folder.ShowDialog(this) == true) service!.Decide(item.Id, true, folder.FolderName);
                }, true);
                Act(UiText.T("拒绝"), () => service!.Decide(item.Id, false));
            }
            else if (item.Phase is FilePhase.Pending or FilePhase.Offering or FilePhase.Connecting or FilePhase.Checking or FilePhase.Sending or FilePhase.Receiving)
                Act(UiText.T("取消"), () => service!.Cancel(item.Id));
            else if (item.CanRetry) Act(UiText.T("重试"), () => service!.Retry(item.Id));
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);
            var copy = new StackPanel();
            copy.Children.Add(Text(item.Name, 15, Ink, FontWeights.SemiBold));
            var progress = item.Size > 0 && item.Bytes > 0 && item.Bytes < item.Size ? $" · {item.Bytes * 100 / item.Size}%" : "";
            copy.Children.Add(Text((item.Incoming ? UiText.T("来自 ") : UiText.T("发给 ")) + item.Peer + " · " + QuotaBytes(item.Size) + " · " + PhaseLabel(item) + progress, 12, Muted));
            if (item.VerificationCode.Length > 0) copy.Children.Add(Text(UiText.T("设备核对码：") + item.VerificationCode, 12, Muted));
            if (item.Detail.Length > 0) copy.Children.Add(Text(UiText.Message(item.Detail), 12, Muted));
            row.Children.Add(copy);
            panel.Children.Add(row);
        }
    }

    UIElement BuildMeshInvitation(MeshStatus mesh)
    {
        if (!mesh.Owner) return new StackPanel();
        var valid = _invite is not null && DateTimeOffset.UtcNow < _inviteExpires;
        var panel = SectionTitle(UiText.T("邀请伙伴"), UiText.T("邀请码一次有效，10 分钟内使用。"), "link");
        if (valid) panel.Children.Add(Text(_invite!, 14, Ink, FontWeights.SemiBold, new Thickness(0, 12, 0, 0)));
        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        var create = WorkspaceButton(UiText.T("生成邀请码"), async () => await OperateAsync("mesh.invite"), !valid, !Busy && !_meshStarting);
        create.Margin = new Thickness(0, 0, 10, 0);
        actions.Children.Add(create);
        actions.Children.Add(WorkspaceButton(UiText.T("复制邀请码"), () => CopyWorkspaceValue(_invite!, UiText.T("已复制邀请码。")), valid, valid));
        panel.Children.Add(actions);
        return WorkspaceCard(panel);
    }

    UIElement BuildMeshMember(MeshStatus mesh, MeshMember member)
    {
        var self = member.Device == mesh.Device;
        var row = MeshMemberColumns();
        row.Margin = new Thickness(0, 12, 0, 0);
        var cells = new[] { member.Name + (self ? UiText.T("（本机）") : ""), member.Ip, member.Path == "未知" ? UiText.T("待确认") : UiText.Message(member.Path) };
        for (var column = 0; column < cells.Length; column++)
        {
            var cell = Text(cells[column], 14, column == 0 ? Ink : Muted);
            Grid.SetColumn(cell, column);
            row.Children.Add(cell);
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        if (!self)
        {
            actions.Children.Add(WorkspaceButton(UiText.T("发送文件"), () =>
            {
                var files = _files;
                var dialog = new OpenFileDialog { Title = UiText.T("发送文件给 ") + member.Name, CheckFileExists = true };
                if (files is null || _renderMode || dialog.ShowDialog(this) != true || !ReferenceEquals(files, _files)) return;
                try { files.Send(member.Device, dialog.FileName); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { _error = UiText.T("无法发送文件，请检查文件是否可读，以及对方是否仍在舰队。"); }
                RenderPage();
            }, false, _files is not null && CanTransfer(_snapshot)));
            if (mesh.Owner)
            {
                var remove = WorkspaceButton(UiText.T("移出"), async () => { if (Confirm(UiText.T("将这台设备移出舰队？"))) await OperateAsync("mesh.remove", new { device = member.Device }); }, false, !Busy);
                remove.Margin = new Thickness(8, 0, 0, 0);
                actions.Children.Add(remove);
            }
        }
        Grid.SetColumn(actions, 3);
        row.Children.Add(actions);
        return row;
    }
}
