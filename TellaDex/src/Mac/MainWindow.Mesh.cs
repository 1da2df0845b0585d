/*
 * Builds the virtual-LAN page, the internet-sharing card and a yes/no confirmation dialog for the
 * main window. MeshPage picks one of three layouts: one for when no account is signed in, one for
 * when the fleet room name is empty, and one for a joined fleet. Fleet commands go to
 * client.MeshActionAsync as an action name plus an optional payload, through ActionButton or
 * RunAsync. Typed drafts (joinDraft, roomDraft) and the sharing choices (shareAdapter,
 * trustSharing) live in window fields, so they outlive each rebuild of these controls.
 */
namespace TellaDex.Mac;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TellaDex.Contracts;
using TellaDex.Desktop;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

public sealed partial class MainWindow
{
    private Control MeshPage()
    {
        var page = new StackPanel { Spacing = 18, Margin = new Thickness(14, 12) };
        page.Children.Add(PageHeading("虚拟局域网", "以舰队之名，把异地电脑连到同一个网络。无需连接 VPN。"));
        var copy = Section("相隔千里，也能并肩启航", "一支舰队，一个虚拟局域网。邀请伙伴，让彼此的电脑互联。");
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        // Three boat icons are drawn at widths 32, 48 and 30, and each height is 1.25 times its
        // width. For example, 48 gives a height of 60.
        foreach (var size in new[] { 32, 48, 30 })
            brand.Children.Add(new Image
            {
                Source = SvgRenderer.Load("brand/boat.svg"),
                Width = size,
                Height = size * 1.25
            });
        // The text takes all width left over in column 0, and the icon row sits in the auto-sized
        // column 1 on the right.
        var header = new Grid { ColumnDefinitions = new("*,Auto") };
        header.Children.Add(copy);
        Grid.SetColumn(brand, 1);
        header.Children.Add(brand);
        var hero = Card(header);
        hero.Background = SelectionMaterial;
        page.Children.Add(hero);

        // The branches are checked in order: signed out first, then signed in with an empty room
        // name (no fleet), then a joined fleet.
        if (Account is null)
        {
            page.Children.Add(Text("登录有连接权限的 TellaDex 账号，即可组建或加入舰队。", 14, Muted));
            page.Children.Add(Button("登录账户", () => Navigate("account"), true));
        }
        else if (Fleet.Room == "")
        {
            // The middle column is an 18-unit gap, so the create entry sits in column 0 and the
            // join entry in column 2.
            var choices = new Grid { ColumnDefinitions = new("*,18,*") };
            choices.Children.Add(MeshEntry(false));
            var joinEntry = MeshEntry(true);
            Grid.SetColumn(joinEntry, 2);
            choices.Children.Add(joinEntry);
            page.Children.Add(choices);
            page.Children.Add(ActionButton("刷新我的舰队", ct => client.MeshActionAsync("state", null, ct)));
        }
        else
        {
            // The fleet counts as connected only while LeaseUntil, in Unix seconds, is strictly
            // later than now. A lease ending exactly now counts as disconnected.
            var connected = Fleet.LeaseUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var status = Section(Fleet.Name, Fleet.State);
            status.Children.Add(Text($"本机虚拟 IP · {Fleet.Ip}", 15, null, true));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The connected flag is read once at render time, so this button sends whichever
            // action matched the state when the page was built.
            row.Children.Add(ActionButton(connected ? "断开舰队" : "连接舰队", ct => client.MeshActionAsync(connected ? "disconnect" : "connect", null, ct), !connected));
            row.Children.Add(Button("复制虚拟 IP", async () =>
            {
                // If no clipboard is available, the copy does nothing and shows no message.
                if (Clipboard is not null) await Clipboard.SetTextAsync(Fleet.Ip);
            }));
            row.Children.Add(ActionButton("刷新", ct => client.MeshActionAsync("state", null, ct)));
            status.Children.Add(row);
            var relay = Fleet.Relay;
            if (relay is not null)
            {
                // Unlimited mode wins even when Quota is positive. Otherwise a positive Quota
                // shows remaining and total through Bytes, and a Quota of zero or less shows the
                // direct-connection text.
                var quota = relay.Mode == "unlimited" ? "中继不限量"
                    : relay.Quota > 0 ? $"中继剩余 {Bytes(relay.Remaining)} / {Bytes(relay.Quota)}"
                    : "点对点直连";
                status.Children.Add(Text($"{quota} · {(relay.Available ? "中继可用" : "当前中继不可用")}", 13, Muted));
                // Resets is Unix seconds and is shown in local time, but only when it is positive.
                if (relay.Resets > 0)
                    status.Children.Add(Text($"当前周期结束：{DateTimeOffset.FromUnixTimeSeconds(relay.Resets).ToLocalTime():yyyy-MM-dd HH:mm}", 12, Muted));
                status.Children.Add(Text("中继收发合计、账号设备共享；直连不扣中继额度。", 12, Muted));
            }
            page.Children.Add(Card(status));

            var members = Section("舰队成员", "直连、中继与未知路径均以协调服务当前状态为准。");
            // A null member list is treated as empty, so the section shows only its heading.
            foreach (var member in Fleet.Members ?? [])
            {
                // The columns are name, then a fixed 140-unit column holding IP and path, then the
                // auto-sized actions.
                var row2 = new Grid { ColumnDefinitions = new("*,140,Auto"), Margin = new Thickness(0, 9, 0, 3) };
                // A member whose Device equals Fleet.Device is this machine. That row gets a
                // suffix and, further down, no action buttons.
                row2.Children.Add(Text(member.Name + (member.Device == Fleet.Device ? " · 本机" : ""), 14, null, true));
                var address = new StackPanel();
                address.Children.Add(Text(member.Ip, 12));
                address.Children.Add(Text(member.Path, 11, Muted));
                Grid.SetColumn(address, 1);
                row2.Children.Add(address);
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
                if (member.Device != Fleet.Device)
                {
                    // The send task is discarded, so this click handler returns at once.
                    var send = Button("发送文件", () => _ = SendMeshFileAsync(member));
                    // The button is enabled only when no operation is busy, a fleet file channel
                    // exists, and the member's FileUntil is still in the future. All three are
                    // checked at render time.
                    send.IsEnabled = !busy && client.FleetFiles is not null && member.FileUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    actions.Children.Add(send);
                    // Only the fleet owner sees the remove button for other members.
                    if (Fleet.Owner) actions.Children.Add(Button("移除", () => _ = RemoveMeshMemberAsync(member)));
                }
                Grid.SetColumn(actions, 2);
                row2.Children.Add(actions);
                members.Children.Add(row2);
            }
            if (Fleet.Owner)
                members.Children.Add(ActionButton("邀请伙伴", ct => client.MeshActionAsync("invite", null, ct), true));
            if (client.Invite != "")
            {
                var invite = Input(client.Invite, true);
                invite.TextWrapping = TextWrapping.Wrap;
                invite.MinHeight = 68;
                members.Children.Add(invite);
                members.Children.Add(Button("复制邀请码", async () =>
                {
                    // Expiry is checked at click time rather than render time, because the page
                    // can stay open past InviteExpires. An expired code sets a notice and
                    // re-renders instead of copying.
                    if (DateTimeOffset.UtcNow >= client.InviteExpires)
                    {
                        notice = "邀请码已过期，请重新生成。";
                        RenderPage(force: false);
                        return;
                    }
                    if (Clipboard is not null) await Clipboard.SetTextAsync(client.Invite);
                }));
            }
            page.Children.Add(Card(members));
            page.Children.Add(TransfersCard(client.FleetFiles, "成员文件互传"));

            // The dissolve or leave action is tucked inside a collapsed expander. The owner
            // dissolves the fleet; any other member leaves it.
            var management = new Expander { Header = "舰队管理", Foreground = Muted, Content = Button(Fleet.Owner ? "解散舰队" : "退出舰队", async () =>
            {
                var action = Fleet.Owner ? "dissolve" : "leave";
                // The action is sent only when the user confirms. Cancelling or closing the dialog
                // does nothing.
                if (await ConfirmAsync(Fleet.Owner ? "解散舰队" : "退出舰队", Fleet.Owner ? "解散后所有成员将离开此舰队。是否继续？" : "退出后需要新的邀请才能再次加入。是否继续？"))
                    await RunAsync(ct => client.MeshActionAsync(action, null, ct), exclusive: true);
            }) };
            page.Children.Add(management);
        }
        return new ScrollViewer { Content = page };
    }

    /// <summary>
    /// The join flag switches the entry between an invite code (max 128 characters, sent as invite)
    /// and a new fleet name (max 48 characters, sent as name).
    /// </summary>
    private Control MeshEntry(bool join)
    {
        var panel = Section(join ? "加入舰队" : "组建舰队", join ? "已有邀请？与伙伴汇合。" : "成为舰长，邀请伙伴一起启航。");
        var field = Input(join ? joinDraft : roomDraft);
        field.Name = join ? "fleet-invite" : "fleet-name";
        field.MaxLength = join ? 128 : 48;
        // Each edit is copied into the matching draft field, so a rebuilt page shows what was
        // typed.
        field.TextChanged += (_, _) => { if (join) joinDraft = field.Text ?? ""; else roomDraft = field.Text ?? ""; };
        panel.Children.Add(Field(join ? "舰队邀请码" : "舰队名称", field));
        panel.Children.Add(Text(join ? "粘贴舰长的邀请 · 一次有效 · 10 分钟内使用" : "例如：周末远航、我的设备", 12, Muted));
        // The payload reads field.Text when clicked, not when rendered.
        panel.Children.Add(ActionButton(join ? "加入舰队" : "组建舰队", ct => client.MeshActionAsync(join ? "join" : "create", join ? new { invite = field.Text } : new { name = field.Text }, ct), true));
        panel.Children.Add(Text("成功后自动连接舰队。", 12, Muted));
        return Card(panel);
    }

    private Control SharingCard()
    {
        var panel = Section("共享上网", "将当前 VPN 航线共享给所选可信局域网中的设备。");
        // While sharing is active, the card shows the proxy address, port, user name and this
        // session's password. Otherwise it shows the adapter picker and the trust box.
        if (client.Sharing.Active)
        {
            panel.Children.Add(Text($"HTTP 代理 · {client.Sharing.Address}:{client.Sharing.Port}", 14, null, true));
            panel.Children.Add(Text("用户名：telladex", 13, Muted));
            panel.Children.Add(Field("本次共享密码", Input(client.SharingPassword ?? "", true), 11, 7, 14));
            panel.Children.Add(ActionButton("关闭共享", _ => client.StopSharingAsync()));
        }
        else
        {
            // Picking a different adapter clears trust, so consent covers only the network it was
            // given for. Re-selecting the same adapter keeps it.
            panel.Children.Add(Adapters(shareAdapter, value => { if (shareAdapter != value) trustSharing = false; shareAdapter = value; }));
            var trust = new CheckBox { Content = "我信任所选局域网", IsChecked = trustSharing, Foreground = Ink, FontSize = 13 };
            // IsChecked is nullable, and only an explicit true counts as trust.
            trust.IsCheckedChanged += (_, _) => trustSharing = trust.IsChecked == true;
            panel.Children.Add(trust);
            // With no adapter selected, the command throws an IOException instead of calling
            // StartSharingAsync.
            panel.Children.Add(ActionButton("开启共享", ct => client.StartSharingAsync(shareAdapter ?? throw new IOException("请先选择局域网。"), trustSharing, ct), true, client.Connected));
        }
        panel.Children.Add(Text("断开 VPN、切换航线或网络改变时，共享自动关闭。", 12, Muted));
        return Card(panel);
    }

    /// <summary>
    /// Shows a fixed-size modal dialog, centred on and owned by this window, and returns true only
    /// when the confirm button closes it. Closing the dialog any other way yields false, the
    /// default for bool.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string body)
    {
        var dialog = new Window { Title = title, Width = 420, Height = 200, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Ivory };
        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 18 };
        panel.Children.Add(Text(body, 14));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(Button("取消", () => dialog.Close(false)));
        actions.Children.Add(Button("确认", () => dialog.Close(true), true));
        panel.Children.Add(actions);
        dialog.Content = panel;
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// ToString returns Label, so a control that shows the record as text displays the label, while
    /// Value holds the underlying choice.
    /// </summary>
    private sealed record Choice(string Value, string Label) { public override string ToString() => Label; }
}
