/*
 * Builds the main window's WPF controls in code from one shared set of palette brushes, maps
 * connection, plan and device states to localized labels and colours, and runs the mesh
 * file-transfer session. Small factories such as Text, Field, Card, ChoiceBox, Button and Glyph
 * are composed by the page renderers. SyncFileSessionAsync works only while CanTransfer holds. It
 * creates a MeshFiles session no more than once every eight seconds and publishes that session's
 * key fingerprint through the API. It then diffs the offered items to raise one tray balloon per
 * new pending offer. StopFileSession clears the shared state (_files, _fileItems, _notifiedOffers,
 * _fileError, _nextFileAttempt), so the next sync starts from scratch.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using TellaDex.Contracts;
using TellaDex.Localization;
using TellaDex.Platform;

namespace TellaDex.Desktop;

internal sealed partial class MainWindow : Window {
    /// <summary>
    /// Loads the packed application icon at the system small-icon size. A clone is returned so the
    /// caller owns an icon that is independent of the source icon and stream, both of which the
    /// using declarations dispose when the method exits.
    /// </summary>
    private static Drawing.Icon CreateTrayIcon() {
        using var stream = Application.GetResourceStream(new Uri("pack://application:,,,/assets/brand/TellaDex.ico"))!.Stream;
        using var source = new Drawing.Icon(stream, WinForms.SystemInformation.SmallIconSize);
        return (Drawing.Icon)source.Clone();
    }

    /// <summary>
    /// Stacks a 25pt semibold title over a 13pt muted subtitle, with a 6px gap between them.
    /// </summary>
    private UIElement PageHeading(string title, string subtitle) {
        var stack = new StackPanel();
        stack.Children.Add(Text(title, 25, null, FontWeights.SemiBold));
        var subtitleText = Text(subtitle, 13, Muted);
        subtitleText.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(subtitleText);
        return stack;
    }

    /// <summary>
    /// Wraps a child in a rounded panel with a 1px border, using the shared surface and border
    /// brushes; the caller chooses the padding.
    /// </summary>
    private Border Card(UIElement child, Thickness padding) => new() {
        Background = Surface, BorderBrush = BorderColor, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(18), Padding = padding, Child = child,
    };

    /// <summary>
    /// A null argument falls back to the Ink brush, normal weight or zero margin. Text always wraps
    /// and is vertically centred, so long localized strings flow onto more lines instead of being
    /// clipped.
    /// </summary>
    private TextBlock Text(string text, double size = 14, Brush? color = null, FontWeight? bold = null, Thickness? margin = null) => new() {
        Text = text, FontSize = size, Foreground = color ?? Ink, FontWeight = bold ?? FontWeights.Normal, Margin = margin ?? default,
        TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
    };

    private TextBox Input(string value) => new() {
        Text = value, Height = 41, Padding = new Thickness(10, 8, 10, 8), FontSize = 14,
        Background = ControlFill, Foreground = Ink, BorderBrush = BorderColor, BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// Puts a small muted label 7px above the control, and leaves 14px below the pair so that
    /// stacked fields are evenly spaced.
    /// </summary>
    private UIElement Field(string label, UIElement control) {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        var labelText = Text(label, 11, Muted);
        labelText.Margin = new Thickness(0, 0, 0, 7);
        stack.Children.Add(labelText);
        stack.Children.Add(control);
        return stack;
    }

    /// <summary>
    /// Selects the choice whose Value equals selected. When there is no match, it selects the first
    /// choice, or leaves the box empty if selectFirstIfMissing is false. With the default of true,
    /// choices must not be empty, because choices[0] is read.
    /// </summary>
    private ComboBox ChoiceBox(Choice[] choices, string? selected, bool selectFirstIfMissing = true) {
        return new ComboBox {
            ItemsSource = choices,
            SelectedItem = choices.FirstOrDefault(choice => choice.Value == selected) ?? (selectFirstIfMissing ? choices[0] : null),
            MinHeight = 39, Padding = new Thickness(9, 6, 9, 6), FontSize = 14,
            Foreground = Ink, Background = ControlFill, BorderBrush = Brushes.Transparent,
        };
    }

    private Style ComboStyle() {
        // The parsed style gives ComboBox items a padded, rounded container and replaces the whole
        // ComboBox template. A transparent ToggleButton covers the box and is bound two-way to
        // IsDropDownOpen, so a press anywhere opens the PART_Popup list. The list is at least as
        // wide as the box and scrolls beyond 280px.
        var style = (Style)XamlReader.Parse(
            "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n" +
            "       xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ComboBox\">\n" +
            "  <Setter Property=\"BorderBrush\" Value=\"#dce8e5\"/>\n" +
            "  <Setter Property=\"BorderThickness\" Value=\"1\"/>\n" +
            "  <Setter Property=\"Background\" Value=\"White\"/>\n" +
            "  <Setter Property=\"HorizontalContentAlignment\" Value=\"Stretch\"/>\n" +
            "  <Setter Property=\"ItemContainerStyle\">\n" +
            "    <Setter.Value>\n" +
            "      <Style TargetType=\"ComboBoxItem\">\n" +
            "        <Setter Property=\"Padding\" Value=\"11,9\"/>\n" +
            "        <Setter Property=\"HorizontalContentAlignment\" Value=\"Stretch\"/>\n" +
            "        <Setter Property=\"Template\">\n" +
            "          <Setter.Value><ControlTemplate TargetType=\"ComboBoxItem\">\n" +
            "            <Border x:Name=\"ItemBorder\" Background=\"Transparent\" CornerRadius=\"6\" Padding=\"{TemplateBinding Padding}\">\n" +
            "              <ContentPresenter/>\n" +
            "            </Border>\n" +
            "            <ControlTemplate.Triggers>\n" +
            "              <Trigger Property=\"IsHighlighted\" Value=\"True\"><Setter TargetName=\"ItemBorder\" Property=\"Background\" Value=\"#e7f4f6\"/></Trigger>\n" +
            "              <Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"ItemBorder\" Property=\"Background\" Value=\"#dff2f6\"/></Trigger>\n" +
            "              <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter TargetName=\"ItemBorder\" Property=\"Opacity\" Value=\".5\"/></Trigger>\n" +
            "            </ControlTemplate.Triggers>\n" +
            "          </ControlTemplate></Setter.Value>\n" +
            "        </Setter>\n" +
            "      </Style>\n" +
            "    </Setter.Value>\n" +
            "  </Setter>\n" +
            "  <Setter Property=\"Template\">\n" +
            "    <Setter.Value>\n" +
            "      <ControlTemplate TargetType=\"ComboBox\">\n" +
            "        <Grid>\n" +
            "          <Border x:Name=\"Surface\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\" CornerRadius=\"8\"/>\n" +
            "          <ToggleButton Focusable=\"False\" ClickMode=\"Press\" IsChecked=\"{Binding IsDropDownOpen,Mode=TwoWay,RelativeSource={RelativeSource TemplatedParent}}\">\n" +
            "            <ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border Background=\"Transparent\"/></ControlTemplate></ToggleButton.Template>\n" +
            "          </ToggleButton>\n" +
            "          <ContentPresenter Margin=\"10,4,27,4\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Left\" IsHitTestVisible=\"False\"\n" +
            "            Content=\"{TemplateBinding SelectionBoxItem}\" ContentTemplate=\"{TemplateBinding SelectionBoxItemTemplate}\" ContentTemplateSelector=\"{TemplateBinding ItemTemplateSelector}\"/>\n" +
            "          <Path Data=\"M0 0 L4 4 L8 0\" Stroke=\"#637f89\" StrokeThickness=\"1.3\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Center\" Margin=\"0,0,11,0\" IsHitTestVisible=\"False\"/>\n" +
            "          <Popup x:Name=\"PART_Popup\" Placement=\"Bottom\" AllowsTransparency=\"True\" Focusable=\"False\" IsOpen=\"{TemplateBinding IsDropDownOpen}\" PopupAnimation=\"Fade\">\n" +
            "            <Border Background=\"White\" BorderBrush=\"#dce8e5\" BorderThickness=\"1\" CornerRadius=\"9\" Margin=\"0,3,0,0\" MinWidth=\"{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}\">\n" +
            "              <ScrollViewer MaxHeight=\"280\" CanContentScroll=\"True\" VerticalScrollBarVisibility=\"Auto\" HorizontalScrollBarVisibility=\"Disabled\" Margin=\"4\">\n" +
            "                <ItemsPresenter KeyboardNavigation.DirectionalNavigation=\"Contained\"/>\n" +
            "              </ScrollViewer>\n" +
            "            </Border>\n" +
            "          </Popup>\n" +
            "        </Grid>\n" +
            "        <ControlTemplate.Triggers>\n" +
            "          <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter TargetName=\"Surface\" Property=\"Opacity\" Value=\".65\"/></Trigger>\n" +
            "          <Trigger Property=\"IsKeyboardFocusWithin\" Value=\"True\"><Setter TargetName=\"Surface\" Property=\"BorderBrush\" Value=\"#4b9bb9\"/></Trigger>\n" +
            "        </ControlTemplate.Triggers>\n" +
            "      </ControlTemplate>\n" +
            "    </Setter.Value>\n" +
            "  </Setter>\n" +
            "</Style>"
                .Replace("#dce8e5", Hex(BorderColor))
                .Replace("#dff2f6", Hex(SeaLight))
                .Replace("#e7f4f6", Hex(SeaLight))
                .Replace("#637f89", Hex(Muted))
                .Replace("#4b9bb9", Hex(SelectedBorder))
                .Replace("Value=\"White\"", "Value=\"" + Hex(Surface) + "\"")
                .Replace("Background=\"White\"", "Background=\"" + Hex(Surface) + "\""));
        // Foreground is added as a code setter holding the Ink brush instance, not as text inside
        // the parsed markup.
        style.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
        return style;
    }

    /// <summary>
    /// Builds a button whose look comes entirely from a code-built template. Background defaults to
    /// Primary for primary buttons and ControlFill otherwise, unless one is passed in. The radius
    /// only shapes the template's border.
    /// </summary>
    private Button Button(object content, Action action, bool primary = false, Brush? background = null, double radius = 14) {
        var button = new Button {
            Content = content,
            Background = background ?? (primary ? Primary : ControlFill),
            Foreground = primary ? PrimaryText : Ink,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = 13,
            Padding = new Thickness(16, 9, 16, 9),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
        };
        // Use a native border and content presenter so their layout contract stays WPF-owned.
        var template = new ControlTemplate(typeof(Button));
        // The border is named so that the triggers below can target it. Its Background,
        // BorderBrush, BorderThickness and Padding are bound to the button itself, so setting
        // those on the button still takes effect under the custom template.
        var surface = new FrameworkElementFactory(typeof(Border), "surface");
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        surface.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        surface.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        surface.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        surface.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // RecognizesAccessKey lets an underscore in string content act as a keyboard access key.
        presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        presenter.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new System.Windows.Data.Binding("HorizontalContentAlignment") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        presenter.SetBinding(FrameworkElement.VerticalAlignmentProperty, new System.Windows.Data.Binding("VerticalContentAlignment") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        surface.AppendChild(presenter);
        template.VisualTree = surface;
        // Template triggers are applied in order and the later one wins. A pressed button under
        // the mouse therefore shows 0.72 opacity rather than 0.86, and a disabled button shows
        // 0.58.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, .86, "surface"));
        template.Triggers.Add(hover);
        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, .72, "surface"));
        template.Triggers.Add(pressed);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, .58, "surface"));
        template.Triggers.Add(disabled);
        // The focus setters target the named border and take precedence over its template
        // bindings. A keyboard-focused button therefore gets a 2px SelectedBorder outline even
        // though the button's own BorderThickness is 0.
        var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focused.Setters.Add(new Setter(Border.BorderBrushProperty, SelectedBorder, "surface"));
        focused.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "surface"));
        template.Triggers.Add(focused);
        button.Template = template;
        // The click only runs the supplied action; nothing else is wired to the button.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Draws a named line icon as a vector image of the requested size, stroked in the given brush
    /// or Ink. Any name not listed falls back to a right-pointing arrow.
    /// </summary>
    private Image Glyph(string name, double size, Brush? brush = null) {
        var group = new DrawingGroup();
        // This invisible 24×24 square, starting at -2,-2, fixes the drawing's bounds. Every glyph
        // therefore scales inside the same box, whatever the extent of its own path and stroke,
        // and all icons line up at equal sizes.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(-2, -2, 24, 24))));
        var pen = new Pen(brush ?? Ink, 1.65) {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        var data = name switch {
            "link" => "M10 14 L14 10 M8.8 16.5 L7.1 18.2 C5.4 19.9 2.6 19.9 1 18.2 C-.6 16.5 -.6 13.9 1 12.2 L5.3 7.9 C7 6.2 9.7 6.2 11.4 7.9 M11.2 3.5 L12.9 1.8 C14.6 .1 17.4 .1 19 1.8 C20.6 3.5 20.6 6.1 19 7.8 L14.7 12.1 C13 13.8 10.3 13.8 8.6 12.1",
            "compass" => "M10 1 A9 9 0 1 1 9.99 1 M13.6 6.4 L11.6 11.6 L6.4 13.6 L8.4 8.4 Z",
            "pin" => "M10 19 C7 15 3 11 3 7 A7 7 0 0 1 17 7 C17 11 13 15 10 19 Z M10 4 A3 3 0 1 1 9.99 4",
            "sparkle" => "M10 1 L12 7 L18 9 L12 11 L10 17 L8 11 L2 9 L8 7 Z M16 1 L16 5 M14 3 L18 3 M4 14 L4 18 M2 16 L6 16",
            "account" => "M10 1 A3.5 3.5 0 1 1 9.99 1 M2 19 L2 16 C2 10 18 10 18 16 L18 19 Z",
            "power" => "M10 0 L10 9 M4 4 A8.5 8.5 0 1 0 16 4",
            "stop" => "M10 0 A10 10 0 1 1 9.99 0 M6.5 6.5 L13.5 6.5 L13.5 13.5 L6.5 13.5 Z",
            "monitor" => "M1 2 L19 2 L19 14 L1 14 Z M10 14 L10 19 M5 19 L15 19",
            "tun" => "M2 2 L18 2 L18 18 L2 18 Z M6 7 L8 7 L8 13 L6 13 Z M12 7 L14 7 L14 13 L12 13 Z",
            "usage" => "M9 1 A9 9 0 1 0 19 11 L9 11 Z M12 0 L12 8 L20 8 A8 8 0 0 0 12 0",
            "settings" => "M7 1 L13 1 L14 5 L18 6 L20 10 L17 13 L17 17 L13 19 L10 17 L6 19 L3 16 L4 12 L1 9 L3 5 L7 5 Z M10 7 A3 3 0 1 1 9.99 7",
            "diagnostics" => "M0 11 L4 11 L7 2 L12 19 L15 8 L18 11 L21 11",
            "info" => "M10 1 A9 9 0 1 1 9.99 1 M10 9 L10 15 M10 5 L10 5.2",
            "globe" => "M10 1 A9 9 0 1 1 9.99 1 M1 10 L19 10 M3 5 Q10 9 17 5 M3 15 Q10 11 17 15 M10 1 C4 5 4 15 10 19 C16 15 16 5 10 1",
            "shield" => "M10 1 L18 4 L17 12 Q16 17 10 20 Q4 17 3 12 L2 4 Z M10 7 A3 3 0 1 1 9.99 7",
            "download" => "M10 0 L10 14 M4 8 L10 14 L16 8 M1 14 L1 20 L19 20 L19 14",
            "upload" => "M10 15 L10 1 M4 7 L10 1 L16 7 M1 14 L1 20 L19 20 L19 14",
            "clock" => "M10 1 A9 9 0 1 1 9.99 1 M10 5 L10 11 L14 11",
            _ => "M2 10 L18 10 M12 4 L18 10 L12 16",
        };
        // The path is drawn only as an outline, with no fill. Freezing the group makes the drawing
        // immutable before it is wrapped in a DrawingImage.
        group.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse(data)));
        group.Freeze();
        return new Image { Source = new DrawingImage(group), Width = size, Height = size, Stretch = Stretch.Uniform };
    }

    /// <summary>
    /// The string must be in a form ColorConverter accepts, such as a named colour or a #RRGGBB or
    /// #AARRGGBB value; any other input makes the conversion throw.
    /// </summary>
    private static Brush Brush(string color) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!);

    /// <summary>
    /// All three conditions must hold: a Failed state, resources still active, and the specific
    /// "system_proxy_changed" error code. A failure that has already released its resources is
    /// shown as an ordinary failure.
    /// </summary>
    private static bool HasProxyConflict(ClientSnapshot snapshot) =>
        snapshot.State == ConnectionState.Failed && snapshot.ResourcesActive && snapshot.ErrorCode == "system_proxy_changed";

    /// <summary>
    /// Arms match in order, so the proxy-conflict case must come before plain Failed.
    /// </summary>
    private static string StateText(ClientSnapshot snapshot) => snapshot.State switch {
        ConnectionState.Connected => UiText.T("已连接"),
        ConnectionState.Starting => UiText.T("准备启航"),
        ConnectionState.Validating => UiText.T("正在验证连接"),
        ConnectionState.Reconnecting => UiText.T("正在重新连接"),
        ConnectionState.Disconnecting => UiText.T("正在停靠"),
        ConnectionState.Failed when HasProxyConflict(snapshot) => UiText.T("代理异常"),
        ConnectionState.Failed => UiText.T("连接未完成"),
        ConnectionState.Blocked => UiText.T("暂不可连接"),
        _ => UiText.T("未连接"),
    };

    /// <summary>
    /// Starting shares the caution colour with the in-progress states. Any state not listed is shown
    /// as muted.
    /// </summary>
    private Brush StateBrush(ConnectionState state) => state switch {
        ConnectionState.Connected => Good,
        ConnectionState.Failed or ConnectionState.Blocked => Danger,
        ConnectionState.Starting or ConnectionState.Validating or ConnectionState.Reconnecting => Caution,
        _ => Muted,
    };

    /// <summary>
    /// Maps protocol keys to display names. Both "reality" and "vless-reality" share one label, and
    /// an unknown key is shown unchanged.
    /// </summary>
    private static string ProtocolLabel(string protocol) => protocol switch {
        "trojan" => "Trojan",
        "hysteria2" => "Hysteria 2",
        "reality" or "vless-reality" => "VLESS · REALITY",
        "amneziawg" => "AmneziaWG",
        "auto" => UiText.T("自动选择"),
        _ => protocol,
    };

    /// <summary>
    /// A null or unrecognized plan state falls through to the same "to be confirmed" label.
    /// </summary>
    private static string EntitlementLabel(string? state) => state switch {
        "active" => UiText.T("已生效"),
        "pending" => UiText.T("待生效"),
        "expired" => UiText.T("已到期"),
        "suspended" => UiText.T("已停用"),
        "none" => UiText.T("暂无套餐"),
        _ => UiText.T("状态待确认"),
    };

    /// <summary>
    /// Treats "requested" like the plan's "pending", and a null or unknown device state gets a
    /// generic label.
    /// </summary>
    private static string DeviceLabel(string? state) => state switch {
        "active" => UiText.T("已生效"),
        "requested" => UiText.T("待生效"),
        "revoked" => UiText.T("已撤销"),
        "failed" => UiText.T("未完成"),
        _ => UiText.T("待确认"),
    };

    /// <summary>
    /// Requires a signed-in account, file-key support, a non-empty room, one of two raw mesh state
    /// strings, and a lease ending after the current Unix second. The state is compared with the
    /// untranslated strings, not with UiText.T output. The snapshot must not be null, because it is
    /// dereferenced with the null-forgiving operator.
    /// </summary>
    private static bool CanTransfer(ClientSnapshot? snapshot) =>
        snapshot!.Account is not null && snapshot.Mesh.FileKeysSupported && snapshot.Mesh.Room.Length > 0 &&
        snapshot.Mesh.State is "已连接" or "网卡就绪，等待协调节点" && snapshot.Mesh.LeaseUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Resets _nextFileAttempt to default, so the next SyncFileSessionAsync may create a new
    /// session immediately instead of waiting out a retry delay.
    /// </summary>
    private void StopFileSession() {
        _files?.Dispose();
        _files = null;
        _fileItems = Array.Empty<MeshFileItem>();
        _notifiedOffers.Clear();
        _fileError = null;
        _nextFileAttempt = default;
    }

    private async Task SyncFileSessionAsync() {
        // Stops quietly when transfer isn't possible, there is no API client, or the app is
        // exiting. It does not tear down an existing session; that is left to StopFileSession.
        if (!CanTransfer(_snapshot) || _api is null || _exitRequested) return;
        var mesh = _snapshot!.Mesh;
        try {
            // The retry time is set before the constructor runs. If creation throws one of the
            // caught exceptions, another attempt waits eight seconds.
            if (_files is null && DateTimeOffset.UtcNow >= _nextFileAttempt) {
                _nextFileAttempt = DateTimeOffset.UtcNow.AddSeconds(8);
                _files = new MeshFiles(mesh, null);
            }
            // Keeps a local reference so that, after the await below, the code can tell whether
            // the session was stopped or replaced in the meantime.
            var current = _files;
            if (current is null) return;
            // Publishes the key fingerprint when this device's member entry shows a different pin,
            // or has no entry at all, since a missing entry compares as null. With no recorded
            // error this happens at once; after an error it waits until the eight-second retry
            // time passes.
            if (mesh.Members?.FirstOrDefault(m => m.Device == mesh.Device)?.FilePin != current.Fingerprint &&
                (_fileError is null || DateTimeOffset.UtcNow >= _nextFileAttempt)) {
                _nextFileAttempt = DateTimeOffset.UtcNow.AddSeconds(8);
                var response = await _api.InvokeAsync("mesh.file-key", new { pin = current.Fingerprint }, _lifetime.Token);
                // If StopFileSession or a newer session replaced _files during the call, the
                // response is dropped, so a stale result never overwrites current state.
                if (!ReferenceEquals(_files, current)) return;
                // A failed response is turned into an IOException so it takes the same path as
                // transport errors: the retry message is shown and further publishing is
                // throttled.
                if (!response.Success) throw new IOException();
                _fileError = null;
                // The returned snapshot should carry this device's updated pin, so the fingerprint
                // check above passes on later syncs and the key is not sent again.
                ApplySnapshot(response.Snapshot!);
            }
            var items = current.Items;
            // The list is replaced and the page redrawn only when the items differ in order or
            // content, which avoids re-rendering on every sync.
            if (!items.SequenceEqual(_fileItems)) {
                _fileItems = items;
                // Dropping ids that are no longer offered keeps the set bounded. If such an id
                // comes back later as pending, it is announced again.
                _notifiedOffers.IntersectWith(items.Select(i => i.Id));
                // HashSet.Add returns false for ids already announced, so each pending offer
                // raises exactly one five-second balloon. The Where is lazy, so ids are added as
                // the loop enumerates them.
                foreach (var offer in items.Where(i => i.Phase == FilePhase.Pending && _notifiedOffers.Add(i.Id)))
                    _tray?.ShowBalloonTip(5000, UiText.T("收到文件请求"), offer.Peer + UiText.T(" 想发送 ") + offer.Name, WinForms.ToolTipIcon.Info);
                if (_page == "mesh") RenderPage();
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SocketException or CryptographicException or COMException) {
            var failure = UiText.T("文件收发尚未就绪，正在重试。请检查接收目录和组网连接。");
            // The page is redrawn only when the error message changes, so repeated failures do not
            // trigger a render on every sync.
            if (_fileError != failure) {
                _fileError = failure;
                if (_page == "mesh") RenderPage();
            }
        }
    }
}
