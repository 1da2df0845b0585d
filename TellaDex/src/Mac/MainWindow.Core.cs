using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TellaDex.Contracts;
using TellaDex.Desktop;

namespace TellaDex.Mac;

public sealed partial class MainWindow : Window
{
    private readonly ClientController client = new();
    private readonly VoyageScene scene = new(false);
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBox email = new() { Name = "email", Watermark = "name@example.com" };
    private readonly TextBox password = new() { Name = "password", PasswordChar = '•' };
    private readonly Border sidebar = new() { Padding = new Thickness(14, 22) };
    private readonly Border content = new() { Padding = new Thickness(24, 20) };
    private readonly TextBlock status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 0, 24, 14) };
    private string page = "home";
    private string? notice;
    private string roomDraft = "", joinDraft = "";
    private bool busy, compact, dark, testing, trustSharing, trustFiles, closing, exited, reducedMotion;
    private CancellationTokenSource? operation;
    private ClientSnapshot? renderSnapshot;
    private LanAdapter? shareAdapter, fileAdapter;
    private TrayIcon? tray;
    private NativeMenuItem? trayStatus, trayConnect;
    private Border? hero;
    private TextBlock? heroTitle, heroSubtitle, heroStatus, heroAction;
    private Ellipse? heroDot;
    private StackPanel? heroButtonContent;
    private Button? heroConnect;

    // Theme brushes; ApplyTheme swaps them.
    private IBrush Ink = null!, Muted = null!, Surface = null!, BorderColor = null!, Primary = null!, PrimaryText = null!,
        Ivory = null!, SeaLight = null!, SelectedBorder = null!, Coral = null!;

    // The views read the render snapshot when there is one (preview), otherwise the live client.
    private IReadOnlyList<RouteInfo> Routes => renderSnapshot?.Routes ?? client.Routes;
    private AccountInfo? Account => renderSnapshot is null ? client.Account : renderSnapshot.Account;
    private bool Active => renderSnapshot?.ResourcesActive ?? client.HasResources;
    private string SelectedRoute => renderSnapshot?.Options.RouteId ?? client.Route;
    private ConnectionMode SelectedMode => renderSnapshot?.Options.Mode ?? client.Mode;
    private string? Country => renderSnapshot is { } s ? s.SceneCountryCode ?? s.CountryCode : client.CountryCode;
    private ConnectionState State => renderSnapshot?.State ?? client.State switch
    {
        "准备起航" => ConnectionState.Starting,
        "验证航线" => ConnectionState.Validating,
        "已连接" => ConnectionState.Connected,
        "正在返港" => ConnectionState.Disconnecting,
        "重新验证" => ConnectionState.Reconnecting,
        "验证失败" or "暂未连接" or "等待恢复" => ConnectionState.Failed,
        _ => ConnectionState.Disconnected
    };

    public MainWindow()
    {
        Title = "TellaDex";
        Width = 1280;
        Height = 860;
        MinWidth = 980;
        MinHeight = 640;
        reducedMotion = MacAccessibility.ReduceMotion;
        var frame = new Grid { ColumnDefinitions = new ColumnDefinitions("220,*") };
        frame.Children.Add(sidebar);
        var main = new DockPanel();
        DockPanel.SetDock(status, Dock.Bottom);
        main.Children.Add(status);
        main.Children.Add(content);
        Grid.SetColumn(main, 1);
        frame.Children.Add(main);
        Content = frame;
        // Client events can come from worker threads; every redraw runs on the UI thread.
        client.Changed += () => Dispatcher.UIThread.Post(() => RenderPage(false));
        client.SessionRevoked += () => Dispatcher.UIThread.Post(() => _ = RunAsync(_ => client.CleanupRevokedAsync()));
        // Re-renders only when a layout breakpoint is crossed: compact height or three route columns.
        SizeChanged += (_, e) =>
        {
            if ((e.NewSize.Height < 830) != (e.PreviousSize.Height < 830) || (e.NewSize.Width >= 1280) != (e.PreviousSize.Width >= 1280))
                RenderPage();
        };
        ActualThemeVariantChanged += (_, _) => { if (client.Preferences.Theme == "system") ApplyTheme(true); };
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty) scene.SetSuspended(WindowState == WindowState.Minimized);
        };
        if (Program.Preview)
        {
            // Offline preview: a fixture stands in for the account and routes; nothing is loaded,
            // saved or started.
            renderSnapshot = new ClientSnapshot
            {
                Options = client.Preferences.Options,
                Routes =
                [
                    new RouteInfo { Id = "auto", Name = "自动选择", IsAutomatic = true },
                    new RouteInfo { Id = "tokyo-01", Name = "东京 01", Protocol = "Trojan", CountryCode = "JP", ServerId = "jp-1", RouteId = "tokyo-01" },
                    new RouteInfo { Id = "osaka-01", Name = "大阪 01", Protocol = "Hysteria2", CountryCode = "JP", ServerId = "jp-2", RouteId = "osaka-01" },
                    new RouteInfo { Id = "toronto-01", Name = "多伦多 01", Protocol = "REALITY", CountryCode = "CA", ServerId = "ca-1", RouteId = "toronto-01" }
                ]
            };
        }
        ApplyTheme(false);
        RenderPage();
        Opened += async (_, _) =>
        {
            if (Program.Preview) return;
            SetupTray();
            await RunAsync(client.InitializeAsync, true);
            ApplyTheme(true);
            await RefreshLoopAsync();
        };
    }

    public bool CanExit => Program.Preview || exited;

    /// <summary>
    /// Quitting ends every connection and workspace first. If that fails, the window comes back
    /// with the message, and quitting can be tried again.
    /// </summary>
    public async void RequestExit()
    {
        if (Program.Preview)
        {
            Close();
            return;
        }
        if (closing || exited) return;
        closing = true;
        operation?.Cancel();
        UpdateTray();
        try
        {
            await client.ExitAsync();
            exited = true;
            lifetime.Cancel();
            tray?.Dispose();
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.Shutdown();
            else Close();
        }
        catch (Exception error)
        {
            closing = false;
            client.Error(error);
            ShowWindow();
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Closing the window keeps the app in the menu bar; only RequestExit ends it.
        if (!CanExit)
        {
            e.Cancel = true;
            Hide();
            scene.SetSuspended(true);
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Runs a UI action and reports any failure through the client. An exclusive action marks the
    /// window busy and can be cancelled through operation.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action, bool exclusive = false)
    {
        CancellationTokenSource? own = null;
        notice = null;
        if (exclusive)
        {
            busy = true;
            operation = own = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            RenderPage(false);
        }
        try
        {
            await action(own?.Token ?? lifetime.Token);
        }
        catch (Exception error)
        {
            client.Error(error);
        }
        finally
        {
            if (own is not null)
            {
                busy = false;
                if (operation == own) operation = null;
                own.Dispose();
            }
            RenderPage(false);
        }
    }

    private void Navigate(string target)
    {
        page = target;
        RenderPage();
    }

    /// <summary>
    /// Rebuilds the sidebar and the current page. Without force, a page whose text box is being
    /// edited is left in place, so background updates do not take the focus away.
    /// </summary>
    private void RenderPage(bool force = true)
    {
        if (!force && FocusManager?.GetFocusedElement() is TextBox { IsReadOnly: false } editing && content.IsVisualAncestorOf(editing))
        {
            UpdateHeroLabels();
            UpdateTray();
            return;
        }
        compact = Bounds.Height is > 0 and < 830;
        var items = new StackPanel { Spacing = 4 };
        var brand = Text("TellaDex", 22, null, true);
        brand.Margin = new Thickness(10, 0, 0, 22);
        items.Children.Add(brand);
        foreach (var (key, label, icon) in new[]
        {
            ("home", "启航", "compass"), ("routes", "航线", "pin"), ("files", "文件传输", "download"), ("mesh", "虚拟局域网", "sparkle"),
            ("account", "账户", "account"), ("usage", "用量统计", "usage"), ("settings", "设置", "settings"),
            ("diagnostics", "诊断", "diagnostics"), ("about", "关于与更新", "info")
        })
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(Icon(icon, 20));
            row.Children.Add(Text(label, 14, null, page == key));
            var item = Button(row, () => Navigate(key), false, page == key ? SelectionMaterial : Brushes.Transparent);
            item.Name = "nav-" + key;
            item.HorizontalContentAlignment = HorizontalAlignment.Left;
            items.Children.Add(item);
        }
        sidebar.Background = SidebarMaterial;
        sidebar.Child = items;
        content.Child = page switch
        {
            "routes" => RoutesPage(),
            "files" => FilesPage(),
            "mesh" => MeshPage(),
            "account" => AccountPage(),
            "usage" => UsagePage(),
            "settings" => SettingsPage(),
            "diagnostics" => DiagnosticsPage(),
            "about" => AboutPage(),
            _ => Home()
        };
        status.Text = notice ?? client.Message;
        status.Foreground = Muted;
        UpdateTray();
    }

    /// <summary>
    /// Light and dark follow the preference; "system" follows the OS appearance.
    /// </summary>
    private void ApplyTheme(bool render)
    {
        var theme = client.Preferences.Theme;
        RequestedThemeVariant = theme == "light" ? ThemeVariant.Light : theme == "dark" ? ThemeVariant.Dark : ThemeVariant.Default;
        if (Application.Current is { } app) app.RequestedThemeVariant = RequestedThemeVariant;
        dark = theme == "dark" || theme == "system" && ActualThemeVariant == ThemeVariant.Dark;
        Ink = B(dark ? "#eef6fc" : "#031631");
        Muted = B(dark ? "#a9bccb" : "#5d6f84");
        Surface = B(dark ? "#1c2638" : "#ffffff");
        BorderColor = B(dark ? "#34445c" : "#d3dce8");
        Primary = B(dark ? "#fe7b68" : "#01365a");
        PrimaryText = Brushes.White;
        Ivory = B(dark ? "#273142" : "#fefaf1");
        SeaLight = B(dark ? "#2c3e5e" : "#e3f2fb");
        SelectedBorder = B(dark ? "#7796aa" : "#399dcc");
        Coral = B("#fe927c");
        Background = B(dark ? "#141c2a" : "#f4f7fb");
        scene.SetTheme(dark);
        if (render) RenderPage();
    }

    /// <summary>
    /// While an exclusive action runs the button cancels it; with resources held it disconnects;
    /// without routes it sends the user to sign in first.
    /// </summary>
    private async Task HandleConnectAsync()
    {
        if (busy)
        {
            operation?.Cancel();
            return;
        }
        if (client.HasResources)
        {
            await RunAsync(_ => client.DisconnectAsync(), true);
            return;
        }
        if (Routes.Count == 0)
        {
            notice = Account is null ? "请先登录账户，或在设置中导入 JSON 配置。" : "等待航线配置，请稍后重试。";
            Navigate("account");
            return;
        }
        await RunAsync(client.ConnectAsync, true);
    }

    private async Task LoginAsync()
    {
        await RunAsync(ct => client.LoginAsync(email.Text ?? "", password.Text ?? "", ct), true);
        // The password is used for this sign-in only.
        password.Text = "";
    }

    private async Task SelectRegionAsync(string region)
    {
        client.Region = region;
        client.Route = "auto";
        await PersistSelectionAsync();
    }

    /// <summary>
    /// Background jobs, once a second while the window lives: core and link health, account
    /// heartbeat, traffic samples, workspaces and the automatic update check. Nothing runs while
    /// an exclusive action owns the connection.
    /// </summary>
    private async Task RefreshLoopAsync()
    {
        for (var tick = 1; !lifetime.IsCancellationRequested; tick++)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), lifetime.Token);
                if (busy || closing) continue;
                await client.CheckCoreAsync();
                if (tick % 30 == 0)
                {
                    await client.CheckHealthAsync(lifetime.Token);
                    await client.PollAccountAsync(lifetime.Token);
                }
                await client.SampleTrafficAsync(lifetime.Token);
                await client.TickWorkspacesAsync(lifetime.Token);
                if (client.UpdateCheckDue)
                {
                    // A failed automatic check only shows in the update section.
                    try { await client.CheckUpdatesAsync(lifetime.Token); }
                    catch (Exception error) when (error is not OperationCanceledException) { }
                }
                // The speed and duration figures move while connected.
                if (client.Connected && page is "home" or "usage") RenderPage(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                client.Error(error);
            }
        }
    }
}
