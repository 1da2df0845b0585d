/*
 * Handles the main window's lifecycle and input events, and builds small pieces of the workspace
 * UI such as cards, section titles, buttons, expanders and shop offer grids. OnLoaded runs startup
 * in a fixed order: load preferences, hook system appearance events, render, create the tray,
 * start polling, then try to restore the account, load sharing adapters and set up updates.
 * OnClosed removes those same event hooks and tears down the scene, file sessions, timers and
 * disposables. The builders read shared window state such as _shopCatalog and _shopLoading, and
 * handlers that change _notice or _error call RenderPage to show the change.
 */
using System.Collections.Immutable;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TellaDex.Contracts;
using TellaDex.Localization;
using TellaDex.Platform;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using MediaCanvas = System.Windows.Controls.Canvas;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Brush = System.Windows.Media.Brush;

namespace TellaDex.Desktop;

sealed partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Static brushes are shared by every window instance and use a 90 degree gradient angle.
    /// </summary>
    static readonly Brush VoyageCoral = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(0xfe, 0x7b, 0x68), System.Windows.Media.Color.FromRgb(0xfe, 0x7c, 0x6a), 90);
    static readonly Brush VoyageNavy = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(0x01, 0x36, 0x5a), System.Windows.Media.Color.FromRgb(0x01, 0x36, 0x5a), 90);

    void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape closes the route drawer only when the drawer is open on the home page, and marks
        // the key handled.
        if (e.Key == System.Windows.Input.Key.Escape && _drawerOpen && _page == "home") { SetRouteDrawer(false); e.Handled = true; }
    }

    void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // For example, a 1300x800 window gives compact true and 3 columns. Narrowing it to 1250
        // switches to 2 columns and re-renders once.
        var compact = ActualHeight < 830;
        var columns = ActualWidth >= 1280 ? 3 : 2;
        // Comparing with the stored values means a drag resize calls RenderPage only when a
        // threshold is crossed, not on every size event.
        if (compact != _compactLayout || columns != _routeColumns)
        {
            _compactLayout = compact;
            _routeColumns = columns;
            RenderPage();
        }
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Render mode skips all startup: preferences, system hooks, tray, polling and network
        // operations.
        if (_renderMode) return;
        await LoadPreferencesAsync();
        await LoadLoginPreferencesAsync();
        SystemEvents.UserPreferenceChanged += OnWindowsAppearanceChanged;
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        RenderPage();
        CreateTray();
        _pollTimer.Tick += async (_, _) => await PollAsync();
        _pollTimer.Start();
        // Running the first poll right away fills _snapshot before the account check below reads
        // it.
        await PollAsync();
        // Restore is tried only when auto-login is on and the first poll found no account. If
        // auto-login is off and there is no account, restored is true and the account dialog
        // opens. A failed restore shows no dialog.
        var restored = !_loginPreferences.AutoLogin || _snapshot.Account is not null;
        if (!restored) restored = await OperateAsync("account.restore", null, false, false);
        if (restored && _snapshot.Account is null)
        {
            Navigate("home");
            ShowAccountDialog(false);
        }
        await OperateAsync("sharing.adapters", null, false, false);
        await InitializeUpdatesAsync();
    }

    void OnStateChanged(object sender, EventArgs e)
    {
        _voyageScene?.SetSuspended(WindowState == WindowState.Minimized);
    }

    void OnClosed(object sender, EventArgs e)
    {
        _voyageScene?.Stop();
        SystemEvents.UserPreferenceChanged -= OnWindowsAppearanceChanged;
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        StopFileSession();
        // An IOException while stopping local files is swallowed so the rest of the teardown still
        // runs.
        try { StopLocalFiles(); } catch (IOException) { }
        _pollTimer.Stop();
        _updateTimer.Stop();
        // The lifetime token is cancelled before the objects that may use it are disposed, and the
        // source itself is disposed last.
        _lifetime.Cancel();
        _updates?.Dispose();
        _tray?.Dispose();
        _trayIcon?.Dispose();
        _lifetime.Dispose();
    }

    sealed record Choice(string Value, string Label)
    {
        /// <summary>
        /// List controls show Label through ToString, while Value stays available to code.
        /// </summary>
        public override string ToString() => Label;
    }

    sealed record DeviceChoice(string Id, string Label, string Status)
    {
        public override string ToString() => Label;
    }
    void ToggleMaximize() { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }
    void ShowCurrentFiles()
    {
        ShowWindow();
        // Local pending transfers take priority, so if both have pending items the files page
        // wins. If neither does, the window is only shown. The "== true" check treats a null
        // session as having nothing pending.
        if (_localFiles?.Transfers.Items.Any(x => x.Phase == FilePhase.Pending) == true) Navigate("files");
        else if (_files?.Items.Any(x => x.Phase == FilePhase.Pending) == true) Navigate("mesh");
    }
    Border WorkspaceCard(UIElement content)
    {
        var card = Card(content, new Thickness(22));
        card.Margin = new Thickness(0, 0, 0, 18);
        return card;
    }

    StackPanel SectionTitle(string title, string description = "", string icon = null)
    {
        var panel = new StackPanel();
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (icon is not null)
        {
            var image = Glyph(icon, 21, null);
            image.Margin = new Thickness(0, 0, 10, 0);
            header.Children.Add(image);
        }
        header.Children.Add(Text(title, 18, Ink, FontWeights.SemiBold));
        panel.Children.Add(header);
        // The description line is added only when it is not empty.
        if (description.Length > 0) panel.Children.Add(Text(description, 13, Muted, margin: new Thickness(0, 8, 0, 0)));
        return panel;
    }

    Button WorkspaceButton(string title, Action action, bool primary = false, bool enabled = true)
    {
        // Primary buttons get no background override, and the others use SeaLight.
        var button = Button(title, action, primary, primary ? null : SeaLight, 14);
        button.MinHeight = 38;
        button.FontSize = 14;
        button.IsEnabled = enabled;
        return button;
    }

    void CopyWorkspaceValue(string value, string notice)
    {
        if (_renderMode) return;
        // _notice is set only after the copy succeeds. A clipboard failure sets _error instead,
        // and the page re-renders in both cases.
        try { Clipboard.SetText(value); _notice = notice; }
        catch (ExternalException) { _error = UiText.T("暂时无法复制，请选中文字后按 Ctrl+C。"); }
        RenderPage();
    }
    Expander WorkspaceDetails(string title, UIElement content, bool expanded = false)
    {
        return new Expander
        {
            Header = Text(title, 14, Ink, FontWeights.SemiBold),
            Content = content,
            Foreground = Ink,
            IsExpanded = expanded,
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(0, 4, 0, 0)
        };
    }

    UIElement ShopCards(bool traffic)
    {
        var panel = SectionTitle(UiText.T(traffic ? "流量选购" : "套餐选购"));
        // A missing catalog gives an empty array, so the message below is shown.
        var items = _shopCatalog?.Offers.Where(p => p.Kind == (traffic ? "traffic" : "standard")).ToArray() ?? Array.Empty<ShopOffer>();
        // The empty message checks loading first, then failure, then falls back to the "none
        // available" text for the chosen kind.
        if (items.Length == 0) panel.Children.Add(Text(UiText.T(_shopLoading ? "正在获取可购项目…" : _shopFailed ? "暂时无法获取，请稍后刷新。" : traffic ? "暂无可购流量包" : "暂无可购套餐"), 13, Muted, margin: new Thickness(0, 24, 0, 24)));
        var grid = new UniformGrid { Columns = 2 };
        foreach (var offer in items)
        {
            var details = new StackPanel();
            var title = new DockPanel();
            // The icon comes from the per-offer cache keyed by Id, falling back to the bundled
            // boat image.
            var icon = new Image { Source = _shopIcons.GetValueOrDefault(offer.Id) ?? SvgRenderer.Load("brand/boat.svg"), Width = 32, Height = 32, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 10, 0) };
            DockPanel.SetDock(icon, Dock.Left);
            title.Children.Add(icon);
            title.Children.Add(Text(offer.Name, 14, null, FontWeights.SemiBold));
            details.Children.Add(title);
            details.Children.Add(Text(offer.Unlimited ? UiText.T("不限量") : QuotaBytes(offer.QuotaBytes), 22, null, FontWeights.SemiBold, new Thickness(0, 8, 0, 0)));
            // The button is styled as primary only for standard plans, not for traffic packs.
            var choose = Button(UiText.T("查看购买选项"), () => OpenAccountShop(offer), !traffic, null, 14);
            choose.Margin = new Thickness(0, 8, 0, 0);
            choose.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            details.Children.Add(choose);
            var card = Card(details, new Thickness(16));
            card.Background = SeaLight;
            card.Margin = new Thickness(0, 12, 12, 0);
            grid.Children.Add(card);
        }
        panel.Children.Add(grid);
        return Card(panel, new Thickness(24));
    }

    /// <summary>
    /// This handler is async void so the timer event can await the update tick.
    /// </summary>
    async void OnUpdateTick(object s, EventArgs e) => await AutoUpdateTickAsync();

    static readonly TimeSpan QualityLifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Supplies WinForms menu colors for the dark or light theme. The image margin gradient stops
    /// all use the surface color so no stripe appears, and item borders reuse the menu border
    /// color.
    /// </summary>
    sealed class ThemeMenuColors(bool dark) : WinForms.ProfessionalColorTable
    {
        System.Drawing.Color Surface => System.Drawing.ColorTranslator.FromHtml(dark ? "#192938" : "#ffffff");
        public override System.Drawing.Color ToolStripDropDownBackground => Surface;
        public override System.Drawing.Color ImageMarginGradientBegin => Surface;
        public override System.Drawing.Color ImageMarginGradientMiddle => Surface;
        public override System.Drawing.Color ImageMarginGradientEnd => Surface;
        public override System.Drawing.Color MenuItemSelected => System.Drawing.ColorTranslator.FromHtml(dark ? "#234456" : "#dff2f6");
        public override System.Drawing.Color MenuBorder => System.Drawing.ColorTranslator.FromHtml(dark ? "#344b5e" : "#dce8e5");
        public override System.Drawing.Color MenuItemBorder => MenuBorder;
    }
}
