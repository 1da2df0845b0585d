/*
 * Builds the main window's home screen in code from Avalonia controls. Small factory helpers
 * produce styled text, cards, buttons, glyph icons and labelled fields, and Home stacks the hero
 * panel, quick-route card, proxy notice, metrics and sharing card in a scrolling grid. Hero reuses
 * the single scene control, detaching it from its previous parent and placing it on a fixed 660 by
 * 720 canvas that a Viewbox scales. UpdateHeroLabels reads the connection state, the scene's
 * motion phase and the busy and active flags to set the hero's texts, colours and button, and it
 * does nothing until Hero has created those controls.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using TellaDex.Contracts;
using TellaDex.Desktop;

namespace TellaDex.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Gives an empty default Rect until Hero has created the hero border.
    /// </summary>
    internal Rect RenderHeroBounds => hero?.Bounds ?? default;

    /// <summary>
    /// Avalonia refuses to add a control that still has a parent, so this detaches it first. Only
    /// Panel, Decorator and ContentControl parents are handled; any other parent is left in place.
    /// </summary>
    private static void Release(Control control)
    {
        if(control.Parent is Panel panel) { panel.Children.Remove(control); return; }
        if(control.Parent is Decorator decorator) { decorator.Child = null; return; }
        if(control.Parent is ContentControl content) content.Content = null;
    }

    /// <summary>
    /// Parses a new brush on every call; nothing is cached.
    /// </summary>
    private static IBrush B(string hex) => Brush.Parse(hex);

    /// <summary>
    /// A null color falls back to the theme's Ink, and bold selects SemiBold rather than Bold.
    /// </summary>
    private TextBlock Text(string text, double size = 14, IBrush? color = null, bool bold = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = color ?? Ink,
        FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    private Border Card(Control child, Thickness? padding = null) => new()
    {
        Child = child,
        Background = Surface,
        BorderBrush = BorderColor,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(15),
        Padding = padding ?? new Thickness(24)
    };

    /// <summary>
    /// Background comes from background first, then fill, then Primary or Surface depending on
    /// primary. Foreground depends only on primary, so a custom background with primary false keeps
    /// Ink text unless the content sets its own colour.
    /// </summary>
    private Button Button(object content, Action action, bool primary = false, IBrush? background = null, double radius = 11, IBrush? fill = null, double fontSize = 13)
    {
        var button = new Button
        {
            Content = content,
            Background = background ?? fill ?? (primary ? Primary : Surface),
            Foreground = primary ? PrimaryText : Ink,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = fontSize,
            Padding = new Thickness(16, 9),
            CornerRadius = new CornerRadius(radius),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // A bare Border around a ContentPresenter replaces the theme template, so the theme's
        // hover and pressed visuals do not apply. The template bindings let later assignments such
        // as heroConnect.Background and BorderBrush take effect.
        button.Template = new FuncControlTemplate<Button>((_, _) => new Border
        {
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
            [!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
            [!Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty),
            [!Decorator.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
            Child = new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
                [!Layoutable.HorizontalAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty),
                [!Layoutable.VerticalAlignmentProperty] = new TemplateBinding(ContentControl.VerticalContentAlignmentProperty)
            }
        });
        // Dims a disabled button through a style, which ranks below the local opacity that the
        // hover handler sets.
        button.Styles.Add(new Style(s => s.OfType<Button>().Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.58) }
        });
        // The hover opacity is set only while the button is enabled. Clearing the value on exit
        // lets the disabled style value of 0.58 apply again.
        button.PointerEntered += (_, _) => { if(button.IsEnabled) button.Opacity = 0.86; };
        button.PointerExited += (_, _) => button.ClearValue(Visual.OpacityProperty);
        // The action is called directly from Click, so async lambdas passed in run without being
        // awaited.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The new modifier hides Window.Icon. The glyph is sized as a square of the given size.
    /// </summary>
    private new Control Icon(string name, double size, IBrush? color = null) => new BrandGlyph(name, color ?? Ink)
    {
        Width = size,
        Height = size,
        VerticalAlignment = VerticalAlignment.Center
    };

    private Control PageHeading(string title, string subtitle)
    {
        var caption = Text(subtitle, 11, Muted);
        caption.Margin = new Thickness(0, 6, 0, 0);
        return new StackPanel
        {
            Children =
            {
                Text(title, 25, null, true),
                caption
            }
        };
    }

    /// <summary>
    /// gap separates the label from the control, and bottom separates this pair from the next
    /// field.
    /// </summary>
    private Control Field(string label, Control control, double size = 11, double gap = 7, double bottom = 14)
    {
        var caption = Text(label, size, Muted);
        caption.Margin = new Thickness(0, 0, 0, gap);
        return new StackPanel
        {
            Margin = new Thickness(0, 0, 0, bottom),
            Children =
            {
                caption,
                control
            }
        };
    }

    private Control Home()
    {
        // The four auto-sized rows hold, in order, the hero and quick card, the notice, the
        // metrics and the sharing card.
        var screen = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        // compact picks a height of 450 or 570. The columns give the hero 1.43 shares, a 14 px
        // gutter and the quick card one share.
        var main = new Grid
        {
            Height = compact ? 450 : 570,
            ColumnDefinitions = new ColumnDefinitions("1.43*,14,*")
        };
        main.Children.Add(Hero());
        var quick = QuickRouteCard();
        Grid.SetColumn(quick, 2);
        main.Children.Add(quick);
        screen.Children.Add(main);
        var notice = ProxyNotice();
        Grid.SetRow(notice, 1);
        screen.Children.Add(notice);
        var metrics = Metrics();
        Grid.SetRow(metrics, 2);
        screen.Children.Add(metrics);
        var sharing = SharingCard();
        sharing.Margin = new Thickness(0, 14, 0, 0);
        Grid.SetRow(sharing, 3);
        screen.Children.Add(sharing);
        // The scroll viewer keeps the lower rows reachable when the window is shorter than the
        // stacked content.
        return new ScrollViewer { Content = screen };
    }

    private Control Hero()
    {
        // The same scene instance is reused each time Home is rebuilt, so it must leave the
        // previous canvas first.
        Release(scene);
        // Every Place coordinate is in this fixed 660 by 720 design space, which the Viewbox
        // scales uniformly.
        var canvas = new Canvas
        {
            Width = 660,
            Height = 720
        };
        scene.Width = 660;
        scene.Height = 720;
        canvas.Children.Add(scene);
        var header = new StackPanel { Width = 380 };
        var badgeContent = new StackPanel { Orientation = Orientation.Horizontal };
        // These fields are reassigned on every Hero call, so UpdateHeroLabels always updates the
        // newest controls.
        heroDot = new Ellipse { Width = 16, Height = 16, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };
        badgeContent.Children.Add(heroDot);
        heroStatus = Text("未连接", 15, VoyageScene.Ink, true);
        heroStatus.LineHeight = 20;
        badgeContent.Children.Add(heroStatus);
        header.Children.Add(new Border
        {
            Child = badgeContent,
            Background = B("#45ffffff"),
            BorderBrush = B("#20031631"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(12, 6),
            HorizontalAlignment = HorizontalAlignment.Left
        });
        heroTitle = Text("停靠港口", 44, VoyageScene.Ink, true);
        heroTitle.TextWrapping = TextWrapping.NoWrap;
        heroTitle.LineHeight = 58;
        heroTitle.Margin = new Thickness(0, 20, 0, 0);
        header.Children.Add(heroTitle);
        heroSubtitle = Text("准备好，随时出发", 19, B("#bd031631"));
        heroSubtitle.TextWrapping = TextWrapping.NoWrap;
        heroSubtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        heroSubtitle.LineHeight = 28;
        heroSubtitle.Margin = new Thickness(0, 6, 0, 0);
        header.Children.Add(heroSubtitle);
        Place(header, 40, 30);
        heroButtonContent = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // heroAction is not added here. UpdateHeroLabels clears heroButtonContent and adds the
        // icon and this label each time it runs.
        heroAction = Text("一键连接", 22, Brushes.White, true);
        heroAction.Margin = new Thickness(12, 0, 0, 0);
        // Radius 34 on a height of 68 gives a pill shape, and the explicit coral background
        // overrides both fill and primary.
        heroConnect = Button(heroButtonContent, async () => await HeroConnectAsync(), false, B("#fe7b68"), 34);
        heroConnect.Name = "connect";
        heroConnect.Width = 580;
        heroConnect.Height = 68;
        heroConnect.BorderBrush = VoyageScene.Ink;
        heroConnect.BorderThickness = new Thickness(1.8);
        // The button spans 40 to 620 horizontally, matching the 40 px left margin, and 620 to 688
        // vertically inside the 720 canvas.
        Place(heroConnect, 40, 620);
        hero = new Border
        {
            Child = new Viewbox
            {
                Child = canvas,
                Stretch = Stretch.Uniform
            },
            Background = B(dark ? "#142941" : "#a7dff6"),
            BorderBrush = B(dark ? "#7796aa" : "#b3031631"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(20),
            ClipToBounds = true
        };
        // A resize redraws the scene and refreshes the labels.
        hero.SizeChanged += (_, _) => { scene.InvalidateVisual(); UpdateHeroLabels(); };
        // The scene receives the theme and state before the first label update, because the labels
        // read scene.Motion.Phase.
        scene.SetTheme(dark);
        scene.SetState(State, false, Country, reducedMotion);
        UpdateHeroLabels();
        return hero;

        void Place(Control control, double left, double top)
        {
            Canvas.SetLeft(control, left);
            Canvas.SetTop(control, top);
            canvas.Children.Add(control);
        }
    }

    private void UpdateHeroLabels()
    {
        // Returns until Hero has built every control this method writes to.
        if(heroTitle is null || heroSubtitle is null || heroAction is null || heroConnect is null || heroStatus is null || heroDot is null || heroButtonContent is null) return;
        var connected = State == ConnectionState.Connected;
        var connecting = State is ConnectionState.Starting or ConnectionState.Validating or ConnectionState.Connecting or ConnectionState.Reconnecting;
        var disconnecting = State == ConnectionState.Disconnecting;
        var failed = State is ConnectionState.Failed or ConnectionState.Blocked;
        // Returning stays true while the scene still plays its return phase, even after the state
        // has left Disconnecting.
        var returning = disconnecting || scene.Motion.Phase == VoyagePhase.Returning;
        // Priority is connected, failed, connecting, returning, then idle. Connecting is split by
        // phase: Reconnecting outside the Departing phase shows the sailing title.
        heroTitle.Text = connected ? "自在巡航" : failed ? "重新启航" : connecting ? scene.Motion.Phase == VoyagePhase.Departing ? "扬帆起航" : "海上航行" : returning ? "正在返港" : "停靠港口";
        // When connected, the subtitle names the country for four known codes and shows a generic
        // line for any other code, including null.
        heroSubtitle.Text = connected ? Country switch
        {
            "CA" => "加拿大",
            "JP" => "日本",
            "SG" => "新加坡",
            "US" => "美国",
            _ => "航线已连接，开始你的旅程。"
        } : disconnecting ? "正在断开连接，返回港口…" : failed ? "连接未完成，请检查后重试。" : connecting ? scene.Motion.Phase == VoyagePhase.Departing ? "正在离开港口…" : "正在建立连接…" : returning ? "正在返回港口…" : "准备好，随时出发";
        heroTitle.Foreground = heroStatus.Foreground = dark ? B("#eef6fc") : VoyageScene.Ink;
        heroSubtitle.Foreground = dark ? B("#c8dde9") : B("#bd031631");
        heroStatus.Text = disconnecting ? "正在断开" : connecting ? "连接中" : connected ? "已连接" : failed ? "连接未完成" : "未连接";
        heroDot.Fill = B(connected ? "#56b896" : failed ? "#bc7c64" : connecting ? "#399dcc" : "#65859e");
        heroAction.Text = disconnecting ? "正在断开…" : connected || Active && !connecting ? "断开连接" : connecting ? "取消连接" : busy ? "正在处理…" : "一键连接";
        IBrush actionForeground = connecting ? VoyageScene.Ink : Brushes.White;
        heroAction.Foreground = actionForeground;
        heroConnect.Background = connected || (Active && !connecting) ? B("#01365a") : connecting ? B("#fefaf1") : B("#fe7b68");
        // While busy, the button stays enabled only if Active is true or a connection is in
        // progress, so cancel and disconnect remain available. For example, busy with Active false
        // and an idle state disables the button.
        heroConnect.IsEnabled = !disconnecting && (!busy || Active || connecting);
        heroButtonContent.Children.Clear();
        // The icon takes the label's foreground, so during connecting both switch to the dark ink
        // on the light background.
        heroButtonContent.Children.Add(Icon(connecting ? "stop" : connected || Active ? "link" : "power", 26, actionForeground));
        heroButtonContent.Children.Add(heroAction);
    }
}
