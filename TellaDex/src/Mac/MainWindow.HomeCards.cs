/*
 * Builds the main window's home cards. There is a current-route card with protocol, routing and
 * connection-mode pickers, a notice for the chosen mode, and a row of connection metrics. Each
 * builder reads from renderSnapshot when it is present and falls back to client otherwise, and it
 * disables its inputs while busy is set. Picker handlers write the new choice into client and then
 * await PersistSelectionAsync. The protocol handler may also change client.Route so that the route
 * and protocol agree. Choices and Mode are shared helpers, and MatchesProtocol decides whether a
 * route's protocol fits a picked value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using TellaDex.Contracts;

namespace TellaDex.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Stacks the card's rows in a StackPanel and wraps them in a bordered ScrollViewer. Sizes and
    /// margins shrink when compact is set.
    /// </summary>
    private Control QuickRouteCard()
    {
        var card = new StackPanel();
        card.Children.Add(Text("—  当前航线", 18, bold: true));
        // This holds the route whose Id equals SelectedRoute, or null if there is none. The
        // protocol handler below captures this value when the card is built and does not read it
        // again later.
        RouteInfo? selected = Routes.FirstOrDefault(r => r.Id == SelectedRoute);
        // When connected, the name comes from the snapshot's active route name, then from the
        // route with client.ActiveRoute's Id, and then from a fixed placeholder. Otherwise it uses
        // the selected route's name. With no selection, the text depends on whether Routes is
        // empty: for example, no selection and two routes gives "自动选择".
        string name = State == ConnectionState.Connected
            ? (renderSnapshot?.ActiveRouteName
               ?? Routes.FirstOrDefault(r => r.Id == client.ActiveRoute)?.Name
               ?? "未知航线")
            : selected?.Name ?? (Routes.Count == 0 ? "等待航线配置" : "自动选择");
        // The three columns hold the icon, a stretching route name, and a chevron at the right.
        var title = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
        title.Children.Add(Icon("globe", 37));
        var routeName = Text(name, compact ? 16 : 21, bold: true);
        routeName.Margin = new(16, 0, 8, 0);
        Grid.SetColumn(routeName, 1);
        title.Children.Add(routeName);
        var chevron = Text("›", 30);
        Grid.SetColumn(chevron, 2);
        title.Children.Add(chevron);
        // The whole title row acts as a button to the "routes" page. The "更换航线" button below goes
        // to the same page.
        var routeButton = Button(
            title,
            () => Navigate("routes"),
            false,
            Ivory,
            12);
        routeButton.Padding = new(17, 12);
        routeButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        routeButton.MinHeight = compact ? 56 : 83;
        routeButton.Margin = new(0, compact ? 10 : 21, 0, compact ? 10 : 14);
        routeButton.BorderBrush = BorderColor;
        routeButton.BorderThickness = new(1);
        card.Children.Add(routeButton);
        var chooseRoute = Button("更换航线", () => Navigate("routes"), false, Ivory, 25);
        chooseRoute.Height = compact ? 34 : 45;
        chooseRoute.Padding = new(10, 2);
        chooseRoute.BorderBrush = Ink;
        chooseRoute.BorderThickness = new(2);
        chooseRoute.FontSize = 17;
        chooseRoute.FontWeight = FontWeight.SemiBold;
        chooseRoute.HorizontalAlignment = HorizontalAlignment.Stretch;
        chooseRoute.Margin = new(0, 0, 0, compact ? 12 : 25);
        card.Children.Add(chooseRoute);
        // The initial value comes from the snapshot options or client.Protocol. If that value
        // matches none of these five entries, Choices leaves nothing selected.
        var protocol = Choices(
            [
                new("auto", "自动"),
                new("trojan", "Trojan"),
                new("hysteria2", "Hysteria 2"),
                new("reality", "VLESS · REALITY"),
                new("amneziawg", "AmneziaWG"),
            ],
            renderSnapshot?.Options.Protocol ?? client.Protocol);
        protocol.Name = "protocol";
        protocol.IsEnabled = !busy;
        protocol.SelectionChanged += async (_, _) =>
        {
            // Returns early on a cleared selection or on the protocol already in client. This
            // means a re-render that restores the current value does not persist again.
            if (protocol.SelectedItem is not Choice choice || choice.Value == client.Protocol) return;
            // For "auto", MatchesProtocol is always true, so matching is just the first
            // non-automatic route.
            RouteInfo? matching = Routes.FirstOrDefault(r =>
                !r.IsAutomatic && MatchesProtocol(r.Protocol, choice.Value));
            // If a specific protocol has no route, client is left unchanged. The handler sets
            // notice and calls RenderPage(false) before returning.
            if (!string.Equals(choice.Value, "auto", StringComparison.Ordinal) && matching is null)
            {
                notice = "当前没有该协议的航线，请先同步配置。";
                RenderPage(false);
                return;
            }
            client.Protocol = choice.Value;
            // Only a specific protocol that the captured route does not fit moves the route. Here
            // matching cannot be null, because the check above already returned. For example, if a
            // Trojan route is selected and hysteria2 is picked, client.Route becomes the first
            // non-automatic Hysteria 2 route.
            if (!string.Equals(choice.Value, "auto", StringComparison.Ordinal)
                && (selected is null || !MatchesProtocol(selected.Protocol, choice.Value)))
            {
                // A protocol selector is also a route selector. Never leave a
                // stale protocol in effect while the visible route differs.
                client.Route = matching!.Id;
            }
            // Persists once, after the protocol and any route change have both been written.
            await PersistSelectionAsync();
        };
        card.Children.Add(Field("连接协议", protocol, compact ? 14 : 16, compact ? 5 : 9, compact ? 10 : 22));

        var routing = Choices([new("global", "全局"), new("server", "配置规则")],
            renderSnapshot?.Options.Routing ?? client.Routing);
        routing.Name = "routing";
        routing.IsEnabled = !busy;
        routing.SelectionChanged += async (_, _) =>
        {
            // Writes and persists only when the picked routing value differs from client.Routing.
            if (routing.SelectedItem is Choice choice && choice.Value != client.Routing)
            {
                client.Routing = choice.Value;
                await PersistSelectionAsync();
            }
        };
        card.Children.Add(Field("流量模式", routing, compact ? 14 : 16, compact ? 5 : 9, compact ? 10 : 22));
        // Places the two mode buttons in columns 0 and 2, with an 8-unit spacer column between
        // them.
        var modes = new Grid { ColumnDefinitions = new("*,8,*") };
        modes.Children.Add(Mode("代理模式", "系统代理", "monitor", ConnectionMode.Proxy));
        var tun = Mode("虚拟网卡", "管理员授权", "tun", ConnectionMode.Tun);
        Grid.SetColumn(tun, 2);
        modes.Children.Add(tun);
        card.Children.Add(modes);
        // Content can be taller than a small desktop height, so it scrolls.
        return new Border
        {
            BorderBrush = Ink,
            BorderThickness = new(2),
            CornerRadius = new(15),
            Padding = compact ? new(18) : new(27, 30, 27, 22),
            Child = new ScrollViewer { Content = card, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }
        };
    }

    /// <summary>
    /// Selects the choice whose Value equals value exactly, or none if no choice matches. Sizes
    /// follow compact.
    /// </summary>
    private ComboBox Choices(Choice[] choices, string value)
    {
        var combo = new ComboBox
        {
            ItemsSource = choices,
            SelectedItem = choices.FirstOrDefault(c => c.Value == value),
            MinHeight = 39,
            Height = compact ? 34 : 47,
            FontSize = compact ? 15 : 17,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Ivory,
            Foreground = Ink,
            BorderBrush = BorderColor,
            BorderThickness = new(1),
            CornerRadius = new(8),
            Padding = new(10, 4)
        };
        // These keys are set in the control's own Resources, so they override the theme's state
        // brushes for this combo only. The hover, pressed, unfocused and disabled states then keep
        // the ivory, ink and muted palette.
        foreach (string key in new[]
        {
            "ComboBoxBackgroundDisabled", "ComboBoxBackgroundPointerOver",
            "ComboBoxBackgroundPressed", "ComboBoxBackgroundUnfocused"
        })
        {
            combo.Resources[key] = Ivory;
        }

        foreach (string key in new[]
        {
            "ComboBoxBorderBrushDisabled", "ComboBoxBorderBrushPointerOver",
            "ComboBoxBorderBrushPressed", "ComboBoxBackgroundBorderBrushUnfocused"
        })
        {
            combo.Resources[key] = BorderColor;
        }

        foreach (string key in new[]
        {
            "ComboBoxForegroundDisabled", "ComboBoxForegroundFocused", "ComboBoxForegroundFocusedPressed"
        })
        {
            combo.Resources[key] = Ink;
        }

        foreach (string key in new[]
        {
            "ComboBoxDropDownGlyphForegroundDisabled", "ComboBoxDropDownGlyphForeground",
            "ComboBoxDropDownGlyphForegroundFocused"
        })
        {
            combo.Resources[key] = Muted;
        }

        combo.Resources["ComboBoxDropDownBackground"] = Surface;
        combo.Resources["ComboBoxDropDownBorderBrush"] = BorderColor;
        // The focused border uses SelectedBorder, which is the same brush that marks a selected
        // mode button.
        combo.Resources["ComboBoxBackgroundBorderBrushFocused"] = SelectedBorder;
        return combo;
    }

    /// <summary>
    /// "auto" accepts any route protocol. Other values compare ignoring case, so "Trojan" fits
    /// "trojan".
    /// </summary>
    private static bool MatchesProtocol(string current, string value) =>
        value switch
        {
            "auto" => true,
            // Product choice is VLESS+REALITY, while configuration may identify
            // the same class as REALITY.
            "reality" => string.Equals(current, "REALITY", StringComparison.OrdinalIgnoreCase)
                || current.Equals(value, StringComparison.OrdinalIgnoreCase),
            _ => current.Equals(value, StringComparison.OrdinalIgnoreCase),
        };

    /// <summary>
    /// Builds one mode button. When SelectedMode equals mode, the button gets a checkmark, the
    /// SeaLight background and the SelectedBorder brush. A click sets client.Mode and persists,
    /// even when that mode is already selected.
    /// </summary>
    private Control Mode(string title, string subtitle, string icon, ConnectionMode mode)
    {
        bool selected = SelectedMode == mode;
        var content = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
        content.Children.Add(Icon(icon, 22));
        var stack = new StackPanel { Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Text(title, 13, bold: true));
        stack.Children.Add(Text(subtitle, 10, Muted));
        Grid.SetColumn(stack, 1);
        content.Children.Add(stack);
        if (selected)
        {
            var check = Text("✓", 20, bold: true);
            Grid.SetColumn(check, 2);
            content.Children.Add(check);
        }
        var button = Button(
            content,
            async () =>
            {
                client.Mode = mode;
                await PersistSelectionAsync();
            },
            false,
            selected ? SeaLight : Surface,
            11);
        // The name is "mode-" followed by the enum's name, for example "mode-Tun".
        button.Name = "mode-" + mode;
        button.IsEnabled = !busy;
        button.BorderBrush = selected ? SelectedBorder : BorderColor;
        button.BorderThickness = new(1);
        button.Padding = new(8, 5);
        button.Height = compact ? 44 : 60;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        return button;
    }
    /// <summary>
    /// Summarises the chosen mode as one button that navigates to "settings". Any mode other than
    /// Tun gets the proxy wording.
    /// </summary>
    private Control ProxyNotice()
    {
        var panel = new DockPanel();
        var arrowBox = Text("›", 29);
        // The arrow is docked right and added first. Because a DockPanel's last child fills the
        // remaining space by default, the text stack added last takes the middle.
        DockPanel.SetDock(arrowBox, Dock.Right);
        panel.Children.Add(arrowBox);
        panel.Children.Add(new Border
        {
            Width = 54,
            Height = 60,
            CornerRadius = new(17),
            Background = new LinearGradientBrush
            {
                StartPoint = new(0, 0, RelativeUnit.Relative),
                EndPoint = new(0, 1, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new(Color.Parse("#35b9d8"), 0),
                    new(Color.Parse("#176188"), 1)
                }
            },
            Child = Icon("shield", 32, Brushes.White),
            Margin = new(0, 0, 23, 0)
        });
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Text(SelectedMode == ConnectionMode.Tun
            ? "虚拟网卡 · 连接时接管"
            : "代理模式 · 连接时启用",
            18, bold: true));
        var detail = Text(SelectedMode == ConnectionMode.Tun
            ? "接管系统流量，断开后恢复原网络；持续断网保护尚未实现。"
            : "作用于遵循系统代理的应用；全设备持续保护尚未启用。",
            13, Muted);
        detail.Margin = new(0, 7, 12, 0);
        texts.Children.Add(detail);
        panel.Children.Add(texts);
        var button = Button(panel, () => Navigate("settings"), false, Ivory, 15);
        button.Padding = new(26, compact ? 10 : 18);
        button.BorderBrush = B("#93afb9");
        button.BorderThickness = new(1.5);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Margin = new(0, 14, 0, 0);
        return button;
    }

    /// <summary>
    /// Builds three equal columns for download speed, upload speed and session duration. The values
    /// come from the snapshot's statistics, or from client.Statistics when there is no snapshot.
    /// </summary>
    private Control Metrics()
    {
        var metrics = new Grid
        {
            Height = compact ? 75 : 95,
            Margin = new(8, 7, 8, 0),
            ColumnDefinitions = new("*,*,*")
        };
        int index = 0;
        ConnectionStatistics statistics = renderSnapshot?.Statistics ?? client.Statistics;
        // A missing speed shows "—" rather than zero. Duration is split into hours, minutes and
        // seconds: for example, 3725 seconds gives 01:02:05. Hours do not wrap, so 90000 seconds
        // shows 25:00:00.
        foreach ((string label, string icon, string value) in new[]
        {
            ("下载速度", "download", statistics.DownloadBytesPerSecond is { } download
                ? Bytes(download) + "/s" : "—"),
            ("上传速度", "upload", statistics.UploadBytesPerSecond is { } upload
                ? Bytes(upload) + "/s" : "—"),
            ("连接时长", "clock", statistics.HasSession
                ? $"{statistics.DurationSeconds / 3600:00}:{statistics.DurationSeconds / 60 % 60:00}:{statistics.DurationSeconds % 60:00}"
                : "—")
        })
        {
            var box = new DockPanel { Margin = new(20, 12, 16, 8) };
            var metricIcon = Icon(icon, 34);
            metricIcon.Margin = new(0, 0, 25, 0);
            box.Children.Add(metricIcon);
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(Text(label, 14));
            stack.Children.Add(Text(value, compact ? 20 : 26, bold: true));
            box.Children.Add(stack);
            // Only the second and third cells draw a left border, which serves as the divider
            // between columns.
            var cell = new Border
            {
                Child = box,
                BorderBrush = BorderColor,
                BorderThickness = new(index == 0 ? 0 : 1, 0, 0, 0)
            };
            // The tooltip tells the user whether the figures are stale or are live samples.
            ToolTip.SetTip(cell, statistics.Stale
                ? "等待内核实时采样；未获取的数据不显示为零。"
                : "本次连接的内核实际采样。");
            // index++ puts the cells in columns 0, 1 and 2, in the order the tuples are listed.
            Grid.SetColumn(cell, index++);
            metrics.Children.Add(cell);
        }
        return metrics;
    }
}
