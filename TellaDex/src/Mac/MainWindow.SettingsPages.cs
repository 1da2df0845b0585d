/*
 * Builds the settings, diagnostics, usage and about/update pages of the main window as fresh
 * Avalonia control trees, and sets up the tray icon and menu-bar menu. Each page reads `client`
 * state, the `busy` flag and `Preferences` once, at build time, so buttons show enabled state and
 * selection as of that moment; handlers change state and then rely on `RenderPage` or `RunAsync`
 * for a refreshed page. Long actions go through `RunAsync`, and preference changes are saved only
 * outside `Program.Preview`. Tray and menu-bar items share the `trayStatus`/`trayConnect` fields
 * that `UpdateTray` reads.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TellaDex.Contracts;
namespace TellaDex.Mac;

public sealed partial class MainWindow : Window
{
    private Control SettingsPage()
    {
        var root = new StackPanel { Margin = new(14, 12) };
        root.Children.Add(PageHeading("设置", "网络偏好与应用设置。"));

        var network = new StackPanel();
        network.Children.Add(Text("网络偏好", 18, bold:true));
        // The two network options are always built unchecked and disabled, so the user cannot
        // change them; only their explanatory text differs.
        foreach (var (title, detail) in new[]{("允许访问本地局域网", "局域网绕行策略尚未完成验证，暂不可启用。"),
            ("持续网络保护", "全设备断网保护尚未实现，暂不可启用。")})
        {
            network.Children.Add(new CheckBox{Content=title,IsChecked=false,IsEnabled=false,
                FontSize=15,Foreground=Ink,Margin=new(0,22,0,8)});
            network.Children.Add(Text(detail,13,Muted));
        }
        var networkCard=Card(network);networkCard.Margin=new(0,24,0,16);
        root.Children.Add(networkCard);

        var appearance=new StackPanel();appearance.Children.Add(Text("外观",18,bold:true));
        var grid=new UniformGrid{Columns=3,MaxWidth=540,HorizontalAlignment=HorizontalAlignment.Left,Margin=new(0,18,0,0)};
        foreach(var (mode,label) in new[]{("light","浅色"),("dark","深色"),("system","跟随系统")})
        {
            // Selection is fixed when the page is built. Clicking a button updates the preference
            // and applies the theme at once, but the checkmark moves only when the page is
            // rendered again.
            bool selected=client.Preferences.Theme==mode;
            // The theme is applied before saving so the change shows immediately, and in preview
            // mode nothing is persisted.
            var button=Button((selected?"✓  ":"")+label,async()=>{client.Preferences.Theme=mode;ApplyTheme(true);if(!Program.Preview)await RunAsync(client.SavePreferencesAsync,false);},
                fill:selected?SeaLight:Surface,fontSize:11);
            button.Name="theme-"+mode;
            button.MinWidth=128;button.Height=42;button.Margin=new(0,0,10,0);
            button.BorderThickness=new(1);button.BorderBrush=selected?SelectedBorder:BorderColor;
            // Buttons built while `busy` stay disabled until the page is rebuilt.
            button.IsEnabled=!busy;grid.Children.Add(button);
        }
        appearance.Children.Add(grid);root.Children.Add(Card(appearance));

        var privacy=new StackPanel{Spacing=8};
        privacy.Children.Add(Text("服务统计与隐私",18,bold:true));
        privacy.Children.Add(Text(client.ResearchEnabled
            ? "默认服务统计已连接；记录环境、连接结果和有来源的性能样本。"
            : "等待账号采集通道；不会影响正常连接。",13,Muted));
        privacy.Children.Add(Text("登录凭据与本地配置加密保存，密码仅用于本次登录。",13,Muted));
        var privacyButton=Button("查看隐私说明",()=>Process.Start(new ProcessStartInfo("https://vendor.example/privacy.html"){UseShellExecute=true}),fill:SeaLight,fontSize:11);
        privacyButton.HorizontalAlignment=HorizontalAlignment.Left;privacy.Children.Add(privacyButton);
        var privacyCard=Card(privacy);privacyCard.Margin=new(0,16,0,0);
        root.Children.Add(privacyCard);

        var config=new DockPanel();
        var import=Button("导入 JSON 配置",async()=>await ImportProfileAsync(),fill:SeaLight,fontSize:11);
        import.IsEnabled=!busy&&!Active;DockPanel.SetDock(import,Dock.Right);config.Children.Add(import);
        var stack=new StackPanel();
        stack.Children.Add(Text("本地配置",16,bold:true));
        stack.Children.Add(Text("已登录账户会自动同步，也可导入已有配置。",13,Muted));
        config.Children.Add(stack);
        var configCard=Card(config);configCard.Margin=new(0,16,0,0);
        root.Children.Add(configCard);

        // Recovery runs through `RunAsync` with a discarded cancellation token, because
        // `RecoverProxyAsync` takes no token.
        var recover=Button("恢复网络设置",async()=>await RunAsync(_=>client.RecoverProxyAsync(),true),fill:SeaLight,fontSize:11);
        recover.IsEnabled=!busy;recover.HorizontalAlignment=HorizontalAlignment.Left;recover.Margin=new(0,16,0,0);
        root.Children.Add(recover);
        return new ScrollViewer { Content = root };
    }
    /// <summary>
    /// Reads the picked JSON file into memory with a 4 MiB cap, hands the bytes to
    /// `client.ImportAsync` inside `RunAsync`, and then wipes every buffer that held file contents.
    /// In preview it only sets a notice and re-renders.
    /// </summary>
    private async Task ImportProfileAsync()
    {
        if (Program.Preview) { notice = "离线预览不导入配置。"; RenderPage(false); return; }
        var files=await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions{Title="导入 TellaDex JSON 配置",
            AllowMultiple=false,FileTypeFilter=[new("JSON 配置"){Patterns=["*.json"]}]});
        // A cancelled picker returns an empty list, and nothing happens.
        if (files.Count==0) return;
        await RunAsync(async ct=>
        {
            await using var stream=await files[0].OpenReadAsync();
            using var memory=new MemoryStream();var chunk=new byte[8192];
            try
            {
                int count;while((count=await stream.ReadAsync(chunk,ct))>0)
                {
                    // The cap is checked before each write. With 4,190,000 bytes buffered and an
                    // 8,192-byte chunk, the total is 4,198,192, which is more than 4,194,304, so
                    // it throws before writing.
                    if(memory.Length+count>4 * 1024 * 1024L)throw new IOException("配置文件过大");
                    memory.Write(chunk,0,count);
                }
                // `ToArray` makes a separate array, so it is zeroed by itself after the import,
                // even if the import throws.
                var payload=memory.ToArray();
                try{await client.ImportAsync(payload,ct);}finally{CryptographicOperations.ZeroMemory(payload);}
            }
            finally
            {
                CryptographicOperations.ZeroMemory(chunk);
                // The stream's own backing buffer also holds the file bytes and is cleared too;
                // `TryGetBuffer` exposes it because this `MemoryStream` was created with the
                // default constructor.
                if(memory.TryGetBuffer(out var sensitive))CryptographicOperations.ZeroMemory(sensitive);
            }
        },true);
    }
    private Control DiagnosticsPage()
    {
        var root = new StackPanel { Margin = new(14, 12) };
        root.Children.Add(PageHeading("诊断", "查看当前连接与本机状态。"));
        // Diagnostics run synchronously, and the page is then rebuilt so the new
        // `client.Diagnostics` entries appear.
        var run = Button("运行诊断", () => { client.RunDiagnostics(); RenderPage(false); }, true, fontSize: 11);
        run.IsEnabled=!busy;
        run.HorizontalAlignment = HorizontalAlignment.Left;
        run.Margin = new(0, 24, 0, 20);
        root.Children.Add(run);
        root.Children.Add(Text("Mihomo · 1.19.32 · macOS"));
        foreach (var item in client.Diagnostics)
        {
            var stack = new StackPanel { Spacing = 9 };
            stack.Children.Add(Text(item.Name + " · " + item.State, 16, bold: true));
            stack.Children.Add(Text(item.Detail, 13, Muted));
            var card = Card(stack, new(20));
            card.Margin = new(0, 14, 0, 0);
            root.Children.Add(card);
        }
        return new ScrollViewer { Content = root };
    }

    /// <summary>
    /// The about page and the updates page are the same view.
    /// </summary>
    private Control AboutPage()
    {
        return UpdatesPage();
    }

    private Control UsagePage()
    {
        var root = new StackPanel { Spacing=18 };
        root.Children.Add(PageHeading("用量统计","本次连接采样与账户服务端统计。"));
        root.Children.Add(Metrics());
        // A render snapshot, when present, takes priority over live client values, so the counters
        // match the moment the snapshot was taken.
        var stats=renderSnapshot?.Statistics ?? client.Statistics;
        var snapshot=Section("本次连接","上传 "+Bytes(stats.UploadedBytes)+" · 下载 "+Bytes(stats.DownloadedBytes));
        // Conditions are checked in order: no session, then partial, then stale. A session that is
        // both partial and stale shows the partial message.
        snapshot.Children.Add(Text(!stats.HasSession?"连接后开始采样。":
            stats.Partial?"连接已结束，末次计数未完整取得。":
            stats.Stale?"等待最新采样，保留最后一次已取得的累计值。":
            "数据来自本机连接内核；重新连接会开始新会话。",12,Muted));
        root.Children.Add(Card(snapshot));
        var usage=renderSnapshot?.Usage ?? client.Usage;
        // Any state other than the three known values falls back to the prompt to refresh.
        var section=Section("账户用量",usage.State switch{"available"=>"服务端返回的统计","partial"=>"部分节点统计暂未取得","unavailable"=>"暂时无法获取统计，请重试",_=>"点击刷新读取账户统计"});
        // Refreshing is offered only when an account is signed in.
        section.Children.Add(ActionButton("刷新账户用量",client.RefreshUsageAsync,enabled:Account is not null));
        if(usage.UpdatedAt is{}updatedAt)section.Children.Add(Text("更新时间 · "+updatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),12,Muted));
        // The interval line appears only when both ends are known; one bound alone shows nothing.
        if(usage.From is{}from&&usage.Until is{}until)
            section.Children.Add(Text($"统计区间 · {from.ToLocalTime():MM-dd HH:mm} — {until.ToLocalTime():MM-dd HH:mm}",12,Muted));
        foreach(var row in usage.Rows)
        {
            var item=new StackPanel{Spacing=5,Margin=new(0,8)};
            item.Children.Add(Text(row.ServerId+" · "+row.Protocol,14,bold:true));
            item.Children.Add(Text("上传 "+Bytes(row.UploadedBytes)+" · 下载 "+Bytes(row.DownloadedBytes)+" · "+row.Layer,12,Muted));
            section.Children.Add(item);
        }
        section.Children.Add(Text("本机采样与服务端统计的范围及更新时间不同，可能存在差异。",12,Muted));
        root.Children.Add(Card(section));
        return new ScrollViewer{Content=root};
    }

    private Control UpdatesPage()
    {
        var root=new StackPanel { Spacing=18,Margin=new(14,12)};
        root.Children.Add(PageHeading("关于与更新","TellaDex macOS · "+MacUpdates.Current));
        var about=Section("轻松连接，自在启航。","支持文件传输、舰队组网、连接中切换航线和模式，以及用量统计。");
        about.Children.Add(Text("关闭窗口收起到菜单栏；退出 TellaDex 会断开连接并恢复网络。",13,Muted));
        about.Children.Add(Text("开发预览版 · 尚未进行 Apple 开发者签名与公证。",12,Muted));
        root.Children.Add(Card(about));

        var section=Section("软件更新",client.UpdateState);
        section.Children.Add(ActionButton("检查更新",client.CheckUpdatesAsync,true));
        // Each entry pairs a label and its current value with a setter, so one loop builds both
        // checkboxes and writes to the right preference.
        foreach(var (title,value,set) in new[]{("自动检查更新",client.Preferences.AutoCheckUpdates,(Action<bool>)((bool v)=>client.Preferences.AutoCheckUpdates=v)),
            ("接收预览版本",client.Preferences.IncludePreview,(Action<bool>)((bool v)=>client.Preferences.IncludePreview=v))})
        {
            var check=new CheckBox{Content=title,IsChecked=value,Foreground=Ink,IsEnabled=!busy};
            // An indeterminate (null) state is stored as false, and the save is skipped in
            // preview.
            check.IsCheckedChanged+=async(_,_)=>{set(check.IsChecked ?? false);if(!Program.Preview)await RunAsync(client.SavePreferencesAsync,false);};
            section.Children.Add(check);
        }
        // A newly found update and an already downloaded one can both be shown at the same time.
        if(client.AvailableUpdate is{} available)
        {
            section.Children.Add(Text("可用版本 · "+available.Version,16,bold:true));
            section.Children.Add(Text(available.Notes,13,Muted));
            section.Children.Add(ActionButton("下载并校验更新",client.DownloadUpdateAsync));
        }
        if(client.DownloadedUpdate is{} path)
        {
            section.Children.Add(Text("校验已通过。退出客户端后，解压更新包，将 TellaDex.app 替换到“应用程序”。",13,Muted));
            var reveal=Button("在 Finder 中显示",()=>
            {
                if(!OperatingSystem.IsMacOS())return;
                // `open -R` reveals the file in Finder. `ArgumentList` passes the path as a single
                // argument, so spaces in it need no quoting.
                Process.Start(new ProcessStartInfo("/usr/bin/open"){UseShellExecute=false,ArgumentList={"-R",path}});
            },fontSize:11);
            section.Children.Add(reveal);
        }
        root.Children.Add(Card(section));

        var quit=Button("退出 TellaDex",RequestExit,fontSize:11);
        quit.HorizontalAlignment=HorizontalAlignment.Left;root.Children.Add(quit);
        return new ScrollViewer{Content=root};
    }

    /// <summary>
    /// Loads one icon file from the app's `assets/brand` folder for both the window and the tray,
    /// registers the tray on the application, installs a menu-bar menu, and then syncs the tray
    /// status.
    /// </summary>
    private void SetupTray()
    {
        var iconPath=Path.Combine(AppContext.BaseDirectory,"assets","brand","TellaDex.ico");
        base.Icon=new WindowIcon(iconPath);
        tray = new TrayIcon
        {
            Icon = new WindowIcon(iconPath),
            ToolTipText = "TellaDex",
            IsVisible = true,
            Menu = BuildTrayMenu()
        };
        // Setting `TrayIcon.IconsProperty` on the application is what registers the tray icon with
        // Avalonia.
        Application.Current!.SetValue(TrayIcon.IconsProperty, new TrayIcons { tray });
        // The menu bar gets its own `BuildTrayMenu` result rather than sharing the tray's menu.
        var menuBarItem = new NativeMenuItem { Header = "TellaDex", Menu = BuildTrayMenu() };
        var topMenu = new NativeMenu();
        topMenu.Items.Add(menuBarItem);
        NativeMenu.SetMenu(Application.Current!, topMenu);
        UpdateTray();
    }

    /// <summary>
    /// Each call assigns new items to `trayStatus` and `trayConnect`, so those fields refer to the
    /// menu built most recently. In `SetupTray` that is the menu-bar copy.
    /// </summary>
    internal NativeMenu BuildTrayMenu()
    {
        NativeMenuItem Item(string title, Action action)
        {
            var item = new NativeMenuItem(title);
            // Actions are posted to the UI thread, so they run after the click handler returns and
            // can touch window controls there.
            item.Click += (_, _) => Dispatcher.UIThread.Post(action);
            return item;
        }
        var menu = new NativeMenu
        {
            Items = { Item("打开 TellaDex", ShowWindow) }
        };
        // Status is shown as a disabled item, so it displays text but cannot be clicked.
        trayStatus = new NativeMenuItem(client.State) { IsEnabled = false };
        menu.Items.Add(trayStatus);
        trayConnect = Item("一键连接", async () => await HandleConnectAsync());
        menu.Items.Add(trayConnect);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(Item("文件传输", () => { Navigate("files"); ShowWindow(); }));
        menu.Items.Add(Item("虚拟局域网", () => { Navigate("mesh"); ShowWindow(); }));
        menu.Items.Add(Item("检查更新", async () =>
        {
            // Navigates first so the check's progress is shown on the about page that is brought
            // forward.
            Navigate("about");ShowWindow();await RunAsync(client.CheckUpdatesAsync,true);
        }));
        menu.Items.Add(Item("航线", () => { Navigate("routes"); ShowWindow(); }));
        menu.Items.Add(Item("设置", () => { Navigate("settings"); ShowWindow(); }));
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(Item("退出 TellaDex", RequestExit));
        return menu;
    }
}
