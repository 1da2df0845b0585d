/*
 * Builds three pages of the main window as Avalonia control trees: an account page that shows
 * either a sign-in form or the signed-in account summary, a routes page for choosing a region or a
 * single route, testing latency and marking favorites, and a generic information card page. Each
 * method reads window state such as Account, Routes, SelectedRoute, busy, testing and the client's
 * data, and returns a fresh control. Button handlers start async client calls and never edit the
 * controls in place. The testing flag is reset in a finally block followed by RenderPage.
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
    /// Returns a ScrollViewer with a heading and one card. The card is chosen by whether Account is
    /// null, so after sign-in or sign-out the page has to be built again to switch forms.
    /// </summary>
    private Control AccountPage()
    {
        var stack = new StackPanel();
        stack.Children.Add(PageHeading("账户", Account == null ? "登录后同步你的套餐、设备与航线。" : "账户信息将在登录后自动同步。"));

        if (Account == null)
        {
            var panel = new StackPanel();
            panel.Children.Add(Text("欢迎登船", 18, null, true));
            var hint = Text("使用 TellaDex 官网账户登录。", 11, Muted);
            hint.Margin = new(0, 6, 0, 20);
            panel.Children.Add(hint);

            // The email and password boxes are fields that persist between renders, so the same
            // instances are restyled on every call and disabled while busy. This keeps what the
            // user has typed.
            foreach (var input in (TextBox[])[email, password])
            {
                Release(input);
                // Height is set to NaN so the box sizes to its content, while MinHeight keeps it
                // at least 41 tall.
                input.Height = double.NaN;
                input.MinHeight = 41;
                input.Padding = new(12, 7);
                input.VerticalContentAlignment = VerticalAlignment.Center;
                input.FontSize = 14;
                input.Background = ControlFill;
                input.Foreground = Ink;
                input.BorderBrush = BorderColor;
                input.BorderThickness = new(1);
                input.CornerRadius = new(10);
                input.IsEnabled = !busy;
            }
            panel.Children.Add(Field("邮箱", email));
            panel.Children.Add(Field("密码", password));

            // The label changes to a progress message while busy, and IsEnabled blocks a second
            // submit until LoginAsync ends.
            var button = Button(busy ? "正在登录并同步设备…" : "登录", async () => await LoginAsync(), true);
            button.Height = 43;
            button.Margin = new(0, 5, 0, 12);
            button.IsEnabled = !busy;
            panel.Children.Add(button);
            panel.Children.Add(Text("密码仅用于本次登录，不保存、不写入日志。", 10, Muted));

            var card = Card(panel);
            card.Width = 450;
            card.HorizontalAlignment = HorizontalAlignment.Left;
            card.Margin = new(0, 20, 0, 18);
            stack.Children.Add(card);
        }
        else
        {
            var info = new StackPanel();
            info.Children.Add(Text(Account.Email, 16, null, true));
            var plan = Text(Account.PlanName + " · " + (Account.CanConnect ? "可连接" : "暂不可连接"), 11, Muted);
            plan.Margin = new(0, 6, 0, 0);
            info.Children.Add(plan);
            var eligibility = Text(Account.CanConnect ? "账户具备连接资格，实际连接以本机验证为准。" : "当前账户暂不具备连接资格，请在官网检查套餐与服务状态。", 11, Muted);
            eligibility.Margin = new(0, 14, 0, 0);
            info.Children.Add(eligibility);
            var card = Card(info, new(20));
            card.Margin = new(0, 20, 0, 16);
            stack.Children.Add(card);

            // Logout goes through RunAsync with the client's LogoutAsync. It is disabled while an
            // operation is busy or while Active is true.
            var logout = Button("退出账户", async () => await RunAsync(client.LogoutAsync, true), false, Brushes.Transparent);
            logout.IsEnabled = !busy && !Active;
            logout.FontSize = 11;
            logout.HorizontalAlignment = HorizontalAlignment.Left;
            logout.Padding = new(0, 10, 10, 10);
            logout.Margin = new(0, 8, 0, 0);
            stack.Children.Add(logout);
        }

        return new ScrollViewer { Content = stack };
    }

    /// <summary>
    /// The page grid has rows for the heading, the region buttons, the list header, and a final
    /// star row that lets the scrolling route list take the remaining height.
    /// </summary>
    private Control RoutesPage()
    {
        var root = new Grid { Margin = new(14, 12), RowDefinitions = new("Auto,Auto,Auto,*") };
        root.Children.Add(PageHeading("航线", "选择地区，连接时自动检测并分配协议与入口。"));

        var regions = new UniformGrid { Columns = 3, Margin = new(0, 12, 0, 8) };
        foreach (var region in (string[])["auto", "JP", "CA"])
        {
            // Every value other than "auto" and "JP" falls to the Canada label. This is correct
            // only because the loop supplies exactly these three values.
            var name = region switch { "auto" => "自动推荐", "JP" => "日本线路", _ => "加拿大线路" };
            // The background highlights whichever region matches client.Region. The check mark
            // appears only when that region is also in effect through the automatic route, so the
            // mark is hidden once the user picks one specific route.
            var button = Button((client.Region == region && SelectedRoute == "auto" ? "✓  " : "") + name, () => _ = SelectRegionAsync(region), false, client.Region == region ? SeaLight : Surface);
            button.IsEnabled = !busy;
            button.Margin = new(0, 0, 8, 0);
            button.Height = 46;
            regions.Children.Add(button);
        }
        Grid.SetRow(regions, 1);
        root.Children.Add(regions);

        var header = new DockPanel { Margin = new(0, 8, 0, 10) };
        // A single button toggles. When a test run is in progress, a click cancels the current
        // operation and returns. Otherwise it sets testing and runs TestRoutesAsync through
        // RunAsync. The finally block clears the flag and re-renders even when the run fails or is
        // cancelled.
        var testAll = Button(testing ? "取消测试" : "测试全部", async () =>
        {
            if (testing)
            {
                operation?.Cancel();
                return;
            }
            testing = true;
            try
            {
                await RunAsync(ct => client.TestRoutesAsync(ct), true);
            }
            finally
            {
                testing = false;
                RenderPage();
            }
        }, false, SeaLight);
        // The button stays enabled during testing so Cancel can be clicked. Otherwise it needs at
        // least one available, non-automatic route, since automatic routes are never tested.
        testAll.IsEnabled = testing || (!busy && Routes.Any(r => !r.IsAutomatic && r.Available));
        testAll.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(testAll, Dock.Right);
        header.Children.Add(testAll);
        var headerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 15, 0) };
        headerText.Children.Add(Text($"可用航线 · {Routes.Count} 条", 13, Muted));
        headerText.Children.Add(Text("通过节点请求 HTTPS，显示连接延迟", 11, Muted));
        header.Children.Add(headerText);
        Grid.SetRow(header, 2);
        root.Children.Add(header);

        // Windows 1280 pixels wide or more show three columns of routes, and narrower windows show
        // two.
        var list = new UniformGrid { Columns = Bounds.Width >= 1280 ? 3 : 2, VerticalAlignment = VerticalAlignment.Top };
        // OrderByDescending on a boolean puts automatic routes (true) first and keeps the rest in
        // their original order.
        foreach (var route in Routes.OrderByDescending(r => r.IsAutomatic))
        {
            var selected = route.Id == SelectedRoute;
            var content = new Grid { ColumnDefinitions = new("*,40"), RowDefinitions = new("*,*") };
            var textGrid = new Grid { ColumnDefinitions = new("*,Auto"), RowDefinitions = new("Auto,Auto") };
            var name = Text(route.Name, 13, null, true);
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTip.SetTip(name, route.Name);
            Grid.SetColumnSpan(name, 2);
            textGrid.Children.Add(name);
            var protocolText = Text(route.IsAutomatic ? "按服务端策略选择" : route.Protocol, 11, Muted);
            protocolText.TextWrapping = TextWrapping.NoWrap;
            protocolText.Margin = new(0, 2, 8, 0);
            Grid.SetRow(protocolText, 1);
            textGrid.Children.Add(protocolText);
            var delay = renderSnapshot?.RouteLatencies.FirstOrDefault(r => r.RouteId == route.Id);
            // Unavailable routes show "不可用" and automatic ones show "自动选择". For other routes, a
            // value in client.Delays wins. If there is none, the snapshot latency is used, and if
            // that is also missing the route shows "未测试". For example, with no Delays entry and a
            // snapshot DelayMs of 85, the status becomes "85 ms".
            var status = route.Available ? route.IsAutomatic ? "自动选择" : client.Delays.GetValueOrDefault(route.Id, delay?.DelayMs is int ms ? ms + " ms" : "未测试") : "不可用";
            // The highlight brush is used only for text ending in " ms", so only measured
            // latencies get it.
            var label = Text(status, 11, status.EndsWith(" ms") ? B("#25856b") : Muted);
            label.TextWrapping = TextWrapping.NoWrap;
            label.Margin = new(0, 2, 0, 0);
            Grid.SetRow(label, 1);
            Grid.SetColumn(label, 1);
            textGrid.Children.Add(label);
            var main = Button(textGrid, () => _ = SelectRouteAsync(route.Id), false, Brushes.Transparent);
            main.IsEnabled = !busy && route.Available;
            main.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            main.Padding = new(10, 6, 2, 6);
            main.MinHeight = 54;
            Grid.SetRowSpan(main, 2);
            content.Children.Add(main);
            var favorite = client.Preferences.Favorites.Contains(route.Id);
            // The handler captures the current favorite state and sends its opposite, so each
            // click toggles the favorite. The change shows once the page is rendered again.
            var star = Button(favorite ? "★" : "☆", () => _ = client.SetFavoriteAsync(route.Id, !favorite), false, Brushes.Transparent);
            star.Padding = new(0);
            star.FontSize = 18;
            star.Foreground = favorite ? Coral : Muted;
            star.Height = 22;
            star.VerticalAlignment = VerticalAlignment.Bottom;
            star.IsEnabled = !busy;
            Grid.SetColumn(star, 1);
            content.Children.Add(star);
            if (!route.IsAutomatic)
            {
                // The label reads "测试" only when no latency is known, and "重测" for any other
                // status.
                var test = Button(status == "未测试" ? "测试" : "重测", () => _ = client.TestAsync(route.Id), false, Brushes.Transparent);
                test.Padding = new(0);
                test.FontSize = 11;
                test.Height = 20;
                test.VerticalAlignment = VerticalAlignment.Top;
                test.IsEnabled = !busy && route.Available;
                Grid.SetColumn(test, 1);
                Grid.SetRow(test, 1);
                content.Children.Add(test);
            }
            // Each tile has a fixed height of 56. The selected route is shown by a different
            // background and border.
            list.Children.Add(new Border
            {
                Child = content,
                Height = 56,
                Background = selected ? SeaLight : Surface,
                BorderBrush = selected ? SelectedBorder : BorderColor,
                BorderThickness = new(1),
                CornerRadius = new(10),
                Margin = new(4, 0, 4, 6)
            });
        }

        Control emptyOrList = list;
        // With no routes, the grid is replaced by a prompt and a button that navigates to the
        // account page. The scroller always has content.
        if (Routes.Count == 0)
        {
            var empty = new StackPanel { Spacing = 18 };
            empty.Children.Add(Text("暂无航线，登录账户后自动同步。", 14, Muted));
            var login = Button("登录账户", () => Navigate("account"), true);
            login.HorizontalAlignment = HorizontalAlignment.Left;
            empty.Children.Add(login);
            emptyOrList = empty;
        }
        var scroll = new ScrollViewer { Content = emptyOrList };
        Grid.SetRow(scroll, 3);
        root.Children.Add(scroll);
        return root;
    }

    /// <summary>
    /// The page has a heading and a card holding the body text. The secondary line is added with
    /// its own top margin only when it is not null.
    /// </summary>
    private Control InformationPage(string title, string subtitle, string body, string? secondary = null)
    {
        var stack = new StackPanel { Margin = new(14, 12) };
        stack.Children.Add(PageHeading(title, subtitle));
        var info = new StackPanel();
        info.Children.Add(Text(body, 15, null, false));
        if (secondary != null)
        {
            var secondaryText = Text(secondary, 13, Muted);
            secondaryText.Margin = new(0, 15, 0, 0);
            info.Children.Add(secondaryText);
        }
        var card = Card(info, new(25));
        card.Margin = new(0, 24, 0, 0);
        stack.Children.Add(card);
        return new ScrollViewer { Content = stack };
    }
}
