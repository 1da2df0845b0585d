/*
 * Builds the mesh page of the main window from `_snapshot.Mesh`, and lets the user create or join
 * a mesh. `BuildMeshPage` branches on whether `Room` is empty. With no room it shows a welcome
 * card, then either an account prompt or two entry cards. With a room it shows the connection
 * status, relay quota, a pending-file alert, the invitation, the member roster, transfers and
 * management. The entry cards store typed text in `_joinCode` or `_roomName` and call
 * `EnterMeshAsync`. That method holds `_meshStarting` while it runs the join or create and then
 * the connect, and finally calls `RenderPage`. Most actions are disabled while `Busy` or
 * `_meshStarting` is set. State that must outlive a page rebuild is kept in fields rather than in
 * controls.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TellaDex.Contracts;
using TellaDex.Localization;
using TellaDex.Platform;

namespace TellaDex.Desktop;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every button captures `mesh` and the values derived from it at build time, so a changed
    /// snapshot only takes effect once the page is built again.
    /// </summary>
    UIElement BuildMeshPage()
    {
        var outer = WorkspacePage(UiText.T("虚拟局域网"), UiText.T("以舰队之名，把异地电脑连到同一个网络。无需先连接 VPN。"));
        var mesh = _snapshot.Mesh;
        // An empty `Room` means this device is in no mesh, so the page offers creation or joining
        // instead of status.
        if (mesh.Room.Length == 0)
        {
            outer.Children.Add(BuildFleetWelcome());
            // The prompt appears both when there is no account and when `CanConnect` is false.
            // Only the title tells these two cases apart.
            if (_snapshot.Account is not { CanConnect: true })
            {
                var signIn = SectionTitle(_snapshot.Account is null ? UiText.T("先登录 TellaDex") : UiText.T("当前账户暂不能组网"),
                    UiText.T("组建或加入舰队需要有效套餐与设备。登录后可以继续。"), "account");
                var go = WorkspaceButton(UiText.T("前往账户"), () => Navigate("account"), true, !Busy);
                go.Margin = new Thickness(0, 16, 0, 0); go.HorizontalAlignment = HorizontalAlignment.Left;
                signIn.Children.Add(go); outer.Children.Add(WorkspaceCard(signIn));
            }
            else
            {
                outer.Children.Add(WorkspaceColumns(BuildMeshEntry(false), BuildMeshEntry(true), 1, 1));
            }
            var note = Text(
                UiText.T("舰队是一组受邀请的设备组成的虚拟局域网。连接后，可通过虚拟 IP 互访或向成员发送文件。游戏房间发现取决于游戏版本与兼容性。首次连接可能需要 Windows 授权。"),
                13, Muted);
            outer.Children.Add(WorkspaceDetails(UiText.T("了解舰队与虚拟局域网"), note));
            return WorkspaceScroll(outer);
        }
        // Running covers the connected state and the adapter-ready-but-waiting state. Every other
        // state string counts as not running, and the action button then offers connect instead of
        // disconnect.
        var connected = mesh.State == "已连接";
        var running = connected || mesh.State == "网卡就绪，等待协调节点";
        var connection = new StackPanel();
        var header = new DockPanel();
        // A start in progress wins over the running text. The operation is chosen when the page is
        // built, not when the button is clicked.
        var action = WorkspaceButton(_meshStarting ? UiText.T("正在连接…") : running ? UiText.T("断开连接") : UiText.T("连接舰队"), async () => await OperateAsync(running ? "mesh.disconnect" : "mesh.connect"), !running, !Busy && !_meshStarting);
        action.MinWidth = 120; action.Margin = new Thickness(18, 0, 0, 0); action.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(action, Dock.Right); header.Children.Add(action);
        var status = new StackPanel();
        // A state other than connected is shown through `UiText.Message` rather than as a fixed
        // label.
        status.Children.Add(StatusPill(connected ? UiText.T("●  已连接") : UiText.Message(mesh.State), connected));
        var room = Text(mesh.Name, 26, Ink, FontWeights.SemiBold); room.Margin = new Thickness(0, 10, 0, 4);
        status.Children.Add(room);
        status.Children.Add(Text(mesh.Owner ? UiText.T("你是舰长 · 可邀请和管理舰队成员") : UiText.T("你是舰队成员 · 邀请其他设备请联系舰长"), 13, Muted));
        header.Children.Add(status);
        connection.Children.Add(header);
        var identity = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
        // An empty `Ip` shows a placeholder and disables the copy button, so an empty value is
        // never copied.
        identity.Children.Add(Text(UiText.T("本机虚拟 IP   ") + (mesh.Ip.Length > 0 ? mesh.Ip : UiText.T("待分配")), 14, Ink, FontWeights.SemiBold));
        var copyIp = WorkspaceButton(UiText.T("复制 IP"), () => CopyWorkspaceValue(mesh.Ip, UiText.T("已复制本机虚拟 IP。")), false, mesh.Ip.Length > 0);
        copyIp.Margin = new Thickness(14, 0, 0, 0);
        identity.Children.Add(copyIp); connection.Children.Add(identity);
        // Adds one hint line at most. Not running asks the user to connect, while running without
        // being connected shows the waiting text in `Caution`.
        if (!running)
        {
            var ready = Text(UiText.T("已加入舰队。点击「连接舰队」后，才能与成员互访。"), 13, Muted);
            ready.Margin = new Thickness(0, 12, 0, 0); connection.Children.Add(ready);
        }
        else if (!connected)
        {
            var waiting = Text(UiText.T("正在等待协调节点。暂未确认成员可达，请稍候或刷新成员。"), 13, Caution);
            waiting.Margin = new Thickness(0, 12, 0, 0); connection.Children.Add(waiting);
        }
        outer.Children.Add(WorkspaceCard(connection));

        var relay = mesh.Relay;
        // A null `relay` or an unknown mode falls to the default text. For metered mode the byte
        // counts become GB. A null or negative `Remaining` is treated as 0. For example, Remaining
        // 1500000000 and Quota 10000000000 give 1.5 / 10 GB.
        var relayTitle = relay?.Mode switch
        {
            "direct" => UiText.T("当前套餐 · 仅点对点直连"),
            "unlimited" => UiText.T("内测权益 · 中继不限量"),
            "metered" => UiText.Format($"本周期中继可用 {Math.Max(0, relay.Remaining ?? 0) / 1.0e9:0.##} / {relay.Quota / 1.0e9:0.##} GB"),
            _ => UiText.T("中继额度 · 连接后获取"),
        };
        var relayBody = relay?.Mode switch
        {
            "direct" => UiText.T("协调节点帮助发现成员和建立直连。无法直连时，文件和游戏通信不会改用服务器中继。"),
            "unlimited" => UiText.T("优先直连；需要中继时内测不设流量额度。对方也需要具备中继权益。"),
            "metered" => UiText.T("同一账号所有设备共享，发送与接收合计；与 VPN 流量独立。直连不扣额度，额度用尽后仍可直连。"),
            _ => UiText.T("额度以服务器返回为准。实际连接路径可在成员列表查看。"),
        };
        var relayPanel = SectionTitle(relayTitle, relayBody);
        // `Resets` is Unix seconds, and this line is added only when it is positive. `Reserved` is
        // divided by 1e6 to give MB, so 2500000 shows as 2.5 MB.
        if (relay?.Mode == "metered" && relay.Resets > 0)
        {
            var reset = DateTimeOffset.FromUnixTimeSeconds(relay.Resets).ToLocalTime();
            relayPanel.Children.Add(Text(UiText.Format($"本周期截至 {reset:yyyy-MM-dd HH:mm} · 传输预留 {relay.Reserved / 1.0e6:0.##} MB 已从可用额度扣除"), 12, Muted));
        }
        outer.Children.Add(WorkspaceCard(relayPanel));

        // The transfer card is built here so the alert button below can scroll to it. It is added
        // to the page only after the invitation and the roster.
        var files = new StackPanel();
        AddFilePanel(files);
        var transferCard = WorkspaceCard(files);
        // Only items still pending count toward the alert. With none, no alert card is added.
        var incoming = _fileItems.Count(i => i.Phase == FilePhase.Pending);
        if (incoming > 0)
        {
            var alert = new DockPanel();
            var review = WorkspaceButton(UiText.T("查看请求"), () => transferCard.BringIntoView(), true, true);
            DockPanel.SetDock(review, Dock.Right); alert.Children.Add(review);
            alert.Children.Add(Text(UiText.Format($"{incoming} 个文件等待你接收"), 15, Ink, FontWeights.SemiBold));
            var badge = WorkspaceCard(alert); badge.Background = SeaLight;
            outer.Children.Add(badge);
        }

        var roster = new StackPanel();
        var rosterHeader = new DockPanel();
        var refresh = WorkspaceButton(UiText.T("刷新"), async () => await OperateAsync("mesh.state"), false, !Busy && !_meshStarting);
        DockPanel.SetDock(refresh, Dock.Right); rosterHeader.Children.Add(refresh);
        // A null `Members` array counts as zero members in the title.
        rosterHeader.Children.Add(SectionTitle(UiText.T("舰队成员  ·  ") + (mesh.Members?.Length ?? 0), UiText.T("连接路径以实际状态为准；待确认不代表在线。")));
        roster.Children.Add(rosterHeader);
        // The headings use only the first three of the grid's four columns.
        var columns = MeshMemberColumns();
        columns.Margin = new Thickness(0, 16, 0, 0);
        foreach (var (text, column) in new[] { (UiText.T("设备"), 0), (UiText.T("虚拟 IP"), 1), (UiText.T("连接路径"), 2) })
        {
            var heading = Text(text, 12, Muted);
            Grid.SetColumn(heading, column); columns.Children.Add(heading);
        }
        roster.Children.Add(columns);
        // `OrderByDescending` on a bool puts this device's own entry first. The rest are sorted by
        // name, and a null array yields no rows.
        foreach (var member in (mesh.Members ?? [])
            .OrderByDescending(m => m.Device == mesh.Device)
            .ThenBy(m => m.Name))
        {
            roster.Children.Add(BuildMeshMember(mesh, member));
        }
        if ((mesh.Members?.Length ?? 0) == 0)
        {
            var empty = Text(UiText.T("还没有取得成员信息，请刷新后重试。"), 14, Muted); empty.Margin = new Thickness(0, 20, 0, 0);
            roster.Children.Add(empty);
        }
        outer.Children.Add(BuildMeshInvitation(mesh));
        outer.Children.Add(WorkspaceCard(roster));
        outer.Children.Add(transferCard);

        var body = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        body.Children.Add(Text(mesh.Owner ? UiText.T("解散舰队后，所有成员都会退出，已有连接会中止。") : UiText.T("退出舰队后将中止组网连接；再次加入需要新的邀请。"), 13, Muted));
        // Nothing is sent unless the user confirms. An owner dissolves the mesh for everyone,
        // while a member only leaves it.
        ActionButton(body, mesh.Owner ? UiText.T("解散舰队") : UiText.T("退出舰队"), async () =>
        {
            if (Confirm(mesh.Owner ? UiText.T("解散舰队并断开全部成员？") : UiText.T("退出这个舰队并断开组网连接？")))
            {
                await OperateAsync(mesh.Owner ? "mesh.dissolve" : "mesh.leave");
            }
        }, true);
        // `_meshManagementOpen` keeps the expanded state of the section across page rebuilds.
        var management = WorkspaceDetails(UiText.T("舰队管理"), body, _meshManagementOpen);
        management.Expanded += (_, _) => _meshManagementOpen = true;
        management.Collapsed += (_, _) => _meshManagementOpen = false;
        outer.Children.Add(management);
        return WorkspaceScroll(outer);
    }

    /// <summary>
    /// Lays out text in a flexible column beside a fixed 150-wide column of boat images. The
    /// illustration ignores hit testing, so it never takes clicks.
    /// </summary>
    UIElement BuildFleetWelcome()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        var text = SectionTitle(UiText.T("相隔千里，也能并肩启航"), UiText.T("一支舰队，一个虚拟局域网。邀请伙伴，让彼此的电脑互联。"));
        var capabilities = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        foreach (var (glyph, label) in new[] { ("link", UiText.T("虚拟 IP 互访")), ("download", UiText.T("成员文件互传")) })
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 20, 4) };
            var icon = Glyph(glyph, 16, AccentInk); icon.Margin = new Thickness(0, 0, 7, 0);
            item.Children.Add(icon); item.Children.Add(Text(label, 12, Muted));
            capabilities.Children.Add(item);
        }
        text.Children.Add(capabilities);
        grid.Children.Add(text);
        var illustration = new Grid { Height = 94, Margin = new Thickness(16, 0, 0, 0), IsHitTestVisible = false };
        // Each image is 1.25 times as tall as it is wide. The middle boat is 56 by 70 at (36, 16).
        // The last one ends at 99 + 32 = 131, which fits the 134 width left after the 16 margin.
        foreach (var (size, left, top, opacity) in new[] { (38.0, 0.0, 4.0, 0.45), (56.0, 36.0, 16.0, 1.0), (32.0, 99.0, 2.0, 0.65) })
            illustration.Children.Add(new Image { Source = SvgRenderer.Load("brand/boat.svg"), Width = size, Height = size * 1.25, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(left, top, 0, 0), Opacity = opacity });
        Grid.SetColumn(illustration, 1); grid.Children.Add(illustration);
        var card = WorkspaceCard(grid);
        card.Background = SelectionMaterial; card.BorderBrush = GlassEdge;
        return card;
    }

    /// <summary>
    /// `join` selects the backing field, the length limit, the labels and the command. False builds
    /// the create card and true builds the join card.
    /// </summary>
    UIElement BuildMeshEntry(bool join)
    {
        var panel = SectionTitle(join ? UiText.T("加入舰队") : UiText.T("组建舰队"),
            join ? UiText.T("已有邀请？与伙伴汇合。") : UiText.T("成为舰长，邀请伙伴一起启航。"), join ? "link" : "globe");
        var value = Input(join ? _joinCode : _roomName);
        // Invite codes may be up to 128 characters and mesh names up to 48.
        value.MaxLength = join ? 128 : 48;
        value.Margin = new Thickness(0, 8, 0, 8);
        AutomationProperties.SetName(value, join ? UiText.T("舰队邀请码") : UiText.T("舰队名称"));
        var label = Text(join ? UiText.T("舰队邀请码") : UiText.T("舰队名称"), 13, Ink, FontWeights.SemiBold);
        label.Margin = new Thickness(0, 20, 0, 0);
        panel.Children.Add(label);
        panel.Children.Add(value);
        var hint = Text(join ? UiText.T("粘贴舰长的邀请 · 一次有效 · 10 分钟内使用") : UiText.T("例如：周末远航、我的设备"), 12, Muted);
        hint.MinHeight = 36;
        panel.Children.Add(hint);
        // The enabled state here uses the text present at build time. The `TextChanged` handler
        // below keeps it current afterwards.
        var submit = WorkspaceButton(join ? UiText.T("加入舰队") : UiText.T("组建舰队"), async () => await EnterMeshAsync(join), true, !Busy && !_meshStarting && !string.IsNullOrWhiteSpace(value.Text));
        submit.Margin = new Thickness(0, 22, 0, 0); submit.HorizontalAlignment = HorizontalAlignment.Stretch;
        value.IsEnabled = !Busy && !_meshStarting;
        value.TextChanged += (_, _) =>
        {
            // The text is written back to the field so it survives a rebuild. `EnterMeshAsync`
            // reads the field, not the control.
            if (join) _joinCode = value.Text; else _roomName = value.Text;
            submit.IsEnabled = !Busy && !_meshStarting && !string.IsNullOrWhiteSpace(value.Text);
        };
        // Enter acts as a click only while submit is enabled. It does so by raising the button's
        // `Click` routed event and marking the key as handled.
        value.KeyDown += (_, e) => { if (e.Key == Key.Enter && submit.IsEnabled) { e.Handled = true; submit.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); } };
        panel.Children.Add(submit);
        var consequence = Text(join ? UiText.T("加入成功后自动连接舰队。") : UiText.T("组建成功后自动连接，再邀请伙伴。"), 12, Muted);
        consequence.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(consequence);
        return WorkspaceCard(panel);
    }

    /// <summary>
    /// Join or create, followed by an automatic connect. `_meshStarting` blocks a second start and
    /// disables the related buttons until both steps finish.
    /// </summary>
    async Task EnterMeshAsync(bool join)
    {
        // Does nothing in render mode, while busy, during another start, or when already in a
        // room.
        if (_renderMode || Busy || _meshStarting || _snapshot.Mesh.Room.Length > 0) return;
        // The value is trimmed, so an input of only whitespace returns here without sending
        // anything.
        var value = (join ? _joinCode : _roomName).Trim();
        if (value.Length == 0) return;
        _meshStarting = true;
        try
        {
            var operation = join ? "mesh.join" : "mesh.create";
            // The cast to `object` gives both anonymous types one type for the conditional. The
            // payload carries either `invite` or `name`.
            var commandValue = join ? (object)new { invite = value } : new { name = value };
            // Connects only if the first operation succeeded, the refreshed snapshot now has a
            // room, and no exit was requested.
            if (await OperateAsync(operation, commandValue) &&
                _snapshot.Mesh.Room.Length > 0 &&
                !_exitRequested)
                await OperateAsync("mesh.connect");
        }
        finally
        {
            // Clears the flag in `finally`, so a failed or throwing operation still unblocks the
            // buttons. The page is not rebuilt once an exit is requested.
            _meshStarting = false;
            if (!_exitRequested) RenderPage();
        }
    }

    /// <summary>
    /// Returns a new grid on every call, so header and rows never share column objects. The first
    /// column takes the remaining width, and the others are fixed at 135, 90 and 155.
    /// </summary>
    Grid MeshMemberColumns()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(135) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(155) });
        return grid;
    }
}
