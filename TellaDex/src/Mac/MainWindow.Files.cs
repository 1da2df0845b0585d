/*
 * Builds the window's local-network file transfer page and keeps the tray and app menus in step
 * with client state. FilesPage reads client.LocalFiles to list peers, offer a start or stop
 * control and show the transfer log through TransfersCard. Its buttons either go through RunAsync
 * or call the PeerFiles service directly and then redraw with RenderPage(false). Sending and
 * accepting first open a system picker and stop quietly when no local path comes back. The shared
 * window fields busy, closing, fileAdapter and trustFiles decide which controls are enabled and
 * what starting file sharing uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using TellaDex.Contracts;
using TellaDex.Desktop;
using TellaDex.Platform;
namespace TellaDex.Mac
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Menu entries are found by position: in each menu, item 1 is treated as the status line
        /// and item 2 as the main action.
        /// </summary>
        private void UpdateTray()
        {
            if (tray is null) return;
            tray.ToolTipText = "TellaDex · " + client.State;
            // The second menu is the submenu of the application menu's first NativeMenuItem; it is
            // null when there is none and is then skipped.
            var menus = new[] { tray.Menu, NativeMenu.GetMenu(Application.Current!)?.Items.OfType<NativeMenuItem>().FirstOrDefault()?.Menu };
            foreach (var menu in menus)
            {
                if (menu == null) continue;
                if (menu.Items.ElementAtOrDefault(1) is NativeMenuItem status) status.Header = client.State.ToString();
                if (menu.Items.ElementAtOrDefault(2) is NativeMenuItem action)
                {
                    // Busy takes priority, so the action reads cancel while an operation runs,
                    // disconnect once resources exist, and connect otherwise; it is disabled only
                    // while the window is closing.
                    action.Header = busy ? "取消操作" : (client.HasResources ? "断开连接" : "一键连接");
                    action.IsEnabled = !closing;
                }
            }
        }
        private void ShowWindow()
        {
            // Restores a minimized window to normal, brings it forward and resumes the scene.
            Show(); WindowState = WindowState.Normal; Activate(); scene.SetSuspended(false);
        }

        private async Task PersistSelectionAsync()
        {
            // The snapshot takes the new options first, so the redraw shows the selection before
            // the connection switch finishes.
            if (renderSnapshot != null) renderSnapshot = renderSnapshot with { Options = client.Preferences.Options };
            RenderPage(false);
            // Preview mode only redraws and never switches the connection.
            if (!Program.Preview) await RunAsync(ct => client.SwitchConnectionAsync(client.Preferences.Options, ct));
        }

        /// <summary>
        /// A render snapshot's mesh wins over the live client mesh, so the page stays consistent
        /// with the snapshot it was drawn from.
        /// </summary>
        private MeshStatus Fleet => renderSnapshot?.Mesh ?? client.Mesh;
        private IBrush ControlFill => B(dark ? "#273142" : "#edf0f5");
        private IBrush SidebarMaterial => Gradient(dark ? "#202d44" : "#eaf2ff", dark ? "#252a40" : "#e4effb");
        private IBrush SelectionMaterial => Gradient(dark ? "#354c70" : "#e2efff", dark ? "#2c3e5e" : "#cddfff");
        private static IBrush Gradient(string first, string last) => new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Color.Parse(first), 0), new GradientStop(Color.Parse(last), 1) } };
        private TextBox Input(string value = "", bool readOnly = false) => new() { Text = value, MinHeight = 41, Padding = new Thickness(12, 7), FontSize = 14, Background = ControlFill, Foreground = Ink, BorderBrush = BorderColor, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), VerticalContentAlignment = VerticalAlignment.Center, IsReadOnly = readOnly, IsEnabled = !busy };
        private StackPanel Section(string title, string subtitle) { var sp = new StackPanel { Spacing = 9 }; sp.Children.Add(Text(title, 18, null, true)); sp.Children.Add(Text(subtitle, 12, Muted)); return sp; }
        /// <summary>
        /// Units step by 1024; for example 1536 gives "1.5 KB", 5,000,000 gives "4.77 MB", and null
        /// gives a dash.
        /// </summary>
        private static string Bytes(long? value) => value is null ? "—" : value < 1_024 ? value + " B" : value < 1_048_576 ? $"{value / 1_024.0:0.#} KB" : value < 1_073_741_824 ? $"{value / 1_048_576.0:0.##} MB" : $"{value / 1_073_741_824.0:0.##} GB";
        /// <summary>
        /// The button is enabled only when the window is not busy and the caller allows it; clicks
        /// run the action through RunAsync with its cancellation token.
        /// </summary>
        private Button ActionButton(string text, Func<CancellationToken, Task> action, bool primary = false, bool enabled = true) { var b = Button(text, async () => await RunAsync(action), primary); b.IsEnabled = !busy && enabled; b.MinHeight = 39; return b; }
        private ComboBox Adapters(LanAdapter? selected, Action<LanAdapter> changed)
        {
            var adapters = LanAdapters.List();
            // Each adapter is keyed as "Id/Address", and the same format is built for the
            // preselected adapter so the combo box can match it.
            var choices = adapters.Select(a => new Choice($"{a.Id}/{a.Address}", $"{a.Name} · {a.Address}")).ToArray();
            var box = Choices(choices, $"{selected?.Id}/{selected?.Address}"); box.FontSize = 13; box.MinHeight = 41; box.Height = double.NaN; box.IsEnabled = !busy;
            // On change, the adapter whose key equals the selected choice's value is passed to the
            // callback.
            box.SelectionChanged += (_, _) => changed(adapters.FirstOrDefault(a => box.SelectedItem is Choice c && c.Value == $"{a.Id}/{a.Address}")!);
            return box;
        }

        private Control FilesPage()
        {
            var page = new StackPanel { Spacing = 18, Margin = new Thickness(14, 12) };
            page.Children.Add(PageHeading("文件传输", "在同一局域网内发现设备，安全发送文件。无需连接 VPN。"));

            // Three columns: peers take a 1.1 share, an 18-pixel gap, then the control card in the
            // remaining share.
            var controls = new Grid { ColumnDefinitions = new ColumnDefinitions("1.1*,18,*") };
            var peersBox = Section("附近设备", client.LocalFiles?.Active == true ? "双方开启文件收发，并核对相同的设备码。" : "开启文件收发后，显示同一局域网中的设备。");
            var peers = client.LocalFiles?.Peers ?? [];
            if (peers.Length == 0) peersBox.Children.Add(Text("暂无可用设备", 14, Muted));
            foreach (var peer in peers)
            {
                var card = new StackPanel { Spacing = 5, Margin = new Thickness(0, 12, 0, 0) };
                card.Children.Add(Text(peer.Name, 15, null, true));
                card.Children.Add(Text(peer.Address + " · 设备码 " + peer.VerificationCode, 12, Muted));
                // The button captures the Transfers service as it was at render time, together
                // with the peer id.
                var choose = Button("发送文件", async () => await ChooseSendAsync(client.LocalFiles?.Transfers, peer.Id), true); choose.IsEnabled = !busy;
                card.Children.Add(choose);
                peersBox.Children.Add(card);
            }
            controls.Children.Add(Card(peersBox));

            var turn = Section("本机收发", "仅在你信任的 Wi-Fi 或有线局域网开启。");
            // Picking a different adapter clears trustFiles, so trust has to be confirmed again
            // for the new network.
            turn.Children.Add(Adapters(fileAdapter, value => { if (fileAdapter != value) trustFiles = false; fileAdapter = value; }));
            // Trust can be changed only while file sharing has not been created, because
            // LocalFiles must be null.
            var trust = new CheckBox { Content = "我信任所选局域网", IsChecked = trustFiles, Foreground = Ink, FontSize = 13, IsEnabled = !busy && client.LocalFiles == null };
            trust.IsCheckedChanged += (_, _) => trustFiles = trust.IsChecked == true;
            turn.Children.Add(trust);
            turn.Children.Add(client.LocalFiles?.Active == true ? ActionButton("关闭文件收发", _ => { client.StopLocalFiles(); return Task.CompletedTask; }, enabled: true)
                : ActionButton("开启文件收发", ct => client.StartLocalFilesAsync(fileAdapter ?? throw new IOException("请先选择局域网。"), trustFiles, ct), true));
            turn.Children.Add(Text("接收前由你确认设备、文件和保存位置。重名文件不会被覆盖；失败或取消后可续传。", 12, Muted));
            // Column 2 puts the control card after the gap column.
            var controlCard = Card(turn); Grid.SetColumn(controlCard, 2); controls.Children.Add(controlCard); page.Children.Add(controls);

            page.Children.Add(TransfersCard(client.LocalFiles?.Transfers, "收发记录"));
            return new ScrollViewer { Content = page };
        }

        private Control TransfersCard(PeerFiles? service, string title)
        {
            var box = Section(title, "文件经 TLS 加密传输，并在完成后校验完整性。");
            var transfers = service?.Items ?? [];
            if (transfers.Length == 0) box.Children.Add(Text("暂无传输记录", 13, Muted));
            foreach (var item in transfers)
            {
                var card = new StackPanel { Spacing = 6, Margin = new Thickness(0, 10, 0, 4) };
                card.Children.Add(Text(item.Name, 14, null, true));
                // Phases that are not listed fall through to the text for awaiting result
                // confirmation.
                var phase = item.Phase switch { FilePhase.Pending => "等待接收确认", FilePhase.Offering => "等待对方确认", FilePhase.Sending => "正在发送", FilePhase.Receiving => "正在接收", FilePhase.Checking => "正在校验", FilePhase.Saved => "已保存", FilePhase.Sent => "已发送", FilePhase.Declined => "已拒绝", FilePhase.Canceled => "已取消", FilePhase.Failed => "传输失败", _ => "等待结果确认" };
                card.Children.Add(Text($"{item.Peer} · {phase} · {Bytes(item.Bytes)} / {Bytes(item.Size)}", 12, Muted));
                // The line for a verified resumed part is shown only when part of the file was
                // carried over from an earlier attempt.
                if (item.ResumedBytes > 0) card.Children.Add(Text("已校验续传部分 " + Bytes(item.ResumedBytes), 11, Muted));
                if (item.VerificationCode != "") card.Children.Add(Text("设备码 " + item.VerificationCode, 12, Muted));
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                // Only one action set appears: Pending offers accept and decline, otherwise a
                // retryable item offers retry or resume, in-flight phases offer cancel, and
                // finished items get none.
                if (item.Phase == FilePhase.Pending)
                {
                    actions.Children.Add(Button("选择保存位置并接收", async () => await AcceptFileAsync(service, item.Id), true));
                    // Decline calls the service directly rather than through RunAsync, then
                    // redraws the page.
                    actions.Children.Add(Button("拒绝", () => { service!.Decide(item.Id, false); RenderPage(false); }));
                }
                else if (item.CanRetry) actions.Children.Add(ActionButton("重试 / 续传", _ => { service!.Retry(item.Id); return Task.CompletedTask; }));
                else if (item.Phase is FilePhase.Offering or FilePhase.Sending or FilePhase.Receiving or FilePhase.Checking) actions.Children.Add(Button("取消", () => { service!.Cancel(item.Id); RenderPage(false); }));
                card.Children.Add(actions);
                box.Children.Add(card);
            }
            return Card(box);
        }

        private async Task ChooseSendAsync(PeerFiles? service, string peer)
        {
            // Does nothing in preview, without a service, or while another operation runs.
            if (Program.Preview || service is null || busy) return;
            var selected = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "选择发送的文件", AllowMultiple = false });
            // A cancelled picker gives an empty list, and a non-local item gives no path; either
            // way nothing is sent.
            var path = selected.FirstOrDefault()?.TryGetLocalPath();
            if (path is null) return;
            // Send runs inside RunAsync, which takes the cancellation token but does not use it.
            await RunAsync(_ => { service.Send(peer, path); return Task.CompletedTask; });
        }

        private async Task AcceptFileAsync(PeerFiles service, Guid id)
        {
            // The same preview and busy guard as sending, so a pending offer stays open until a
            // folder is chosen.
            if (Program.Preview || busy) return;
            var selected = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "选择接收文件的保存位置", AllowMultiple = false });
            var path = selected.FirstOrDefault()?.TryGetLocalPath();
            if (path is null) return;
            // Accepts the transfer and passes the chosen folder as the save location.
            await RunAsync(_ => { service.Decide(id, true, path); return Task.CompletedTask; });
        }
    }
}
