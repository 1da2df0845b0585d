using System;
#if MAC
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using TellaDex.Mac.Visuals;
using DrawingContext = TellaDex.Mac.Visuals.SceneContext;
using DrawingGroup = System.Action<TellaDex.Mac.Visuals.SceneContext>;
using FrameworkElement = Avalonia.Controls.Control;
using Freezable = Avalonia.AvaloniaObject;
using RotateTransform = TellaDex.Mac.Visuals.RotateTransform;
using ScaleTransform = TellaDex.Mac.Visuals.ScaleTransform;
using StreamGeometry = TellaDex.Mac.Visuals.SceneStreamGeometry;
using StreamGeometryContext = TellaDex.Mac.Visuals.SceneStreamGeometryContext;
using TransformGroup = TellaDex.Mac.Visuals.SceneTransformGroup;
using TranslateTransform = TellaDex.Mac.Visuals.TranslateTransform;
#else
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
#endif
using System.Collections.Generic;
using System.Diagnostics;
using TellaDex.Contracts;

namespace TellaDex.Desktop;

internal sealed partial class VoyageScene : FrameworkElement
{
    private static readonly Dictionary<string, Geometry> Shapes = new();
    private static readonly Dictionary<string, Brush> BrushesByColor = new();
    private static readonly Dictionary<(Brush Brush, double Width), Pen> Pens = new();
    private static readonly Dictionary<string, DrawingGroup> StaticLayers = new();
    private const double RigAspect = 540.0 / 600.0;
    // Palette brushes.
    internal static readonly Brush Ink = Fill("#031631");
    private static readonly Brush Foam = Fill("#f8fefd");   // sea-50
    private static readonly Brush Coral = Fill("#fe927c");  // coral-400
    private static readonly Pen Outline = Stroke(Ink, 5.3);
    private static readonly Pen Rope = Stroke(Ink, 5.2);
    // Day tints.
    private static readonly Brush Sky = Gradient("#84dbfb", "#9fe3fb", "#b0e7fa");
    private static readonly Brush Sea = Gradient("#62c8ef", "#62c8ef", "#52bce8");
    private static readonly Brush NearSea = Gradient("#52b9df", "#45b2dc", "#45b2dc");
    // Evening-dark counterparts — deliberately scoped: the sunnier
    // destination backdrops draw above the sea, so theming them would
    // darken good art rather than the incongruent active scene.
    private static readonly Brush NightSky = Gradient("#142941", "#203f5a", "#2b526b");
    private static readonly Brush NightSea = Gradient("#23516b", "#245875", "#204a65");
    private static readonly Brush NightNearSea = Gradient("#21455e", "#1b3d55", "#19374e");
    private bool _darkTheme;
    private static readonly Brush Hull = Gradient("#51b9f1", "#4ab3ec", "#43ace7");
    private static readonly Brush SailCloth = Gradient("#fd8c79", "#fd8e79", "#fe927c");
    private static readonly Brush LandscapeCountryMask = Freeze(new LinearGradientBrush
    {
#if MAC
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
#else
        StartPoint = new Point(0, 0),
        EndPoint = new Point(1, 0),
#endif
        GradientStops =
        {
            new(Color.FromArgb(20, 255, 255, 255), 0),
            new(Color.FromArgb(20, 255, 255, 255), .45),
            new(Colors.White, .76),
            new(Colors.White, 1)
        }
    });
    private readonly bool _manual;
    private readonly DispatcherTimer _frameWakeup = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(8) };
    private readonly Dictionary<string, double> _backdrops = new();
    private readonly List<string> _backdropKeys = new(4);
    private bool _subscribed, _suspended;
    private long _lastFrame;
    private int _slowFrames;
    private TimeSpan _lastRenderingTime = TimeSpan.MinValue;
    private string? _country;

    public VoyageMotion Motion { get; } = new();
    // Top of the hero's connect button in scene units, set by MainWindow as the card resizes; the
    // waterline keeps clear of it. +∞ until laid out.
    internal double ActionTop { get; set; } = double.PositiveInfinity;
    // Element-space rectangle of the visible hull, clipped at the waterline.
    internal Rect VisibleBoatBounds { get; private set; }

    public VoyageScene(bool manual)
    {
        _manual = manual;
        // The scene takes no mouse input, so clicks reach whatever lies beneath it.
        IsHitTestVisible = false;
        Loaded += (_, _) => UpdateClock();
        Unloaded += (_, _) => Stop();
#if !MAC
        IsVisibleChanged += (_, _) => UpdateClock();
#endif
        _frameWakeup.Tick += (_, _) =>
        {
            // The timer keeps forcing redraws only while the same conditions that allow the render
            // clock hold; otherwise it stops itself.
            if (_subscribed && !_suspended && IsLoaded && IsVisible && !Motion.ReducedMotion)
            {
                InvalidateVisual();
                return;
            }
            _frameWakeup.Stop();
        };
    }

    // The evening dark, scoped per the constant comment
    // above — only the boat scene's own sky/sea grounds, never the
    // sunnier destination backdrops (which paint over both anyway).
    public void SetTheme(bool dark)
    {
        // An unchanged theme skips the redraw.
        if (dark == _darkTheme) return;
        _darkTheme = dark;
        InvalidateVisual();
    }

    public void SetState(ConnectionState state, bool request, string? country, bool reducedMotion)
    {
        Motion.ReducedMotion = reducedMotion;
        Motion.SetState(state, request);
        string? normalized = country?.ToUpperInvariant();
        // Only these four codes have backdrop art. Any other value, or null, leaves no current
        // country, so every backdrop fades out.
        _country = normalized is "CA" or "JP" or "SG" or "US"
            ? normalized
            : null;
        // TryAdd fails on a repeat, so each country enters the key list once. Entries are never
        // removed: a backdrop that is no longer current just eases to 0 and is skipped while
        // drawing.
        if (_country is not null && _backdrops.TryAdd(_country, 0))
            _backdropKeys.Add(_country);
        // With reduced motion, the boat and backdrops jump straight to the state's end pose.
        if (reducedMotion) Snap();
        UpdateClock();
        InvalidateVisual();
    }

    public void Snap()
    {
        Motion.Snap();
        foreach (string key in new List<string>(_backdrops.Keys))
            _backdrops[key] = key == _country ? Motion.Destination : 0;
        InvalidateVisual();
    }

    public void Advance(double seconds)
    {
        VoyagePhase before = Motion.Phase;
        Motion.Advance(seconds);
        // Writes go through the separate key list, so the dictionary is never enumerated while its
        // values change. Snap gets the same effect by copying the keys.
        foreach (string key in _backdropKeys)
        {
            double target = key == _country ? Motion.Destination : 0;
            // This is exponential easing that does not depend on frame rate. Each step closes 1 -
            // e^(-3.5·s) of the gap: about 5.7% at 1/60 s, and about 97% after one second however
            // that second is split into frames.
            _backdrops[key] += (target - _backdrops[key]) * (1.0 - Math.Exp(-seconds * 3.5));
        }
        InvalidateVisual();
        // PhaseChanged is raised only from Advance; Snap does not raise it.
        if (before != Motion.Phase) PhaseChanged?.Invoke();
    }

    public event Action? PhaseChanged;
    /// <summary>
    /// This reports only the render-clock subscription, not the fallback timer.
    /// </summary>
    public bool IsAnimating => _subscribed;

    private void UpdateClock()
    {
        // Manual scenes never subscribe to the render clock; their owner drives Advance directly.
        if (_manual || _suspended || !IsLoaded || !IsVisible || Motion.ReducedMotion) { Stop(); return; }
        // Guards against subscribing OnFrame twice, which would advance the motion twice per
        // frame.
        if (_subscribed) return;
        // Resetting the baseline means the first frame after a resume does not count the whole
        // pause as elapsed time.
        _lastFrame = Stopwatch.GetTimestamp();
        _lastRenderingTime = TimeSpan.MinValue;
#if MAC
        _subscribed = true;
        RequestFrame();
#else
        CompositionTarget.Rendering += OnFrame;
        _subscribed = true;
#endif
    }

    // Public so MainWindow can stop the render clock when it closes.
    public void Stop()
    {
        _frameWakeup.Stop();
        // A fresh start must not inherit slow-frame streaks from before the stop.
        _slowFrames = 0;
        if (!_subscribed) return;
#if !MAC
        CompositionTarget.Rendering -= OnFrame;
#endif
        _subscribed = false;
    }

    public void SetSuspended(bool suspended)
    {
        _suspended = suspended;
        UpdateClock();
    }

    private void OnFrame(object? sender, EventArgs args)
    {
#if !MAC
        if (args is RenderingEventArgs rendering)
        {
            // CompositionTarget.Rendering can fire more than once for the same rendered frame.
            // Repeats share a RenderingTime, so skipping them keeps Advance from running with
            // near-zero steps.
            if (rendering.RenderingTime == _lastRenderingTime) return;
            _lastRenderingTime = rendering.RenderingTime;
        }
#endif
        long now = Stopwatch.GetTimestamp();
        double seconds = (now - _lastFrame) / (double)Stopwatch.Frequency;
        _lastFrame = now;
        // A zero or negative interval would stall or reverse the easing, so such frames are
        // dropped.
        if (seconds <= 0) return;
        if (!_frameWakeup.IsEnabled)
        {
            // Only frames longer than 45 ms in a row count, and any normal frame resets the count.
            // After three, the 8 ms timer takes over invalidation. Counting pauses while the timer
            // runs, and the timer stops itself once the scene is hidden, suspended or
            // reduced-motion.
            _slowFrames = seconds > .045 ? _slowFrames + 1 : 0;
            if (_slowFrames >= 3) _frameWakeup.Start();
        }
        // A stall (debugger, window drag) is capped at half a second of motion, so the boat and
        // backdrops never jump across a long gap.
        Advance(Math.Min(seconds, .5));
    }

#if MAC
    private void OnRender(DrawingContext dc)
    {
#else
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
#endif
        const double designWidth = 660; // art width in design units
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // All art is authored 660 units wide and scaled uniformly. For example, a 330×400 element
        // gives scale 0.5 and a design height of 800.
        double scale = ActualWidth / designWidth;
        double height = ActualHeight / scale;
        double loop = Motion.ReducedMotion ? 0 : Motion.Loop;
        double sea = Motion.ReducedMotion ? 0 : Motion.SeaPhase;
        // Every vertical anchor derives from the allocated height and the action band each frame;
        // the voyage panel never scrolls.
        VoyageLayout layout = VoyageLayout.Create(height, ActionTop, Motion.Travel);
        double tall = layout.Tall;
        double waterline = layout.Waterline;
        double shoreline = layout.Shoreline;
        double horizon = layout.Horizon;
        // Waves and clouds are drawn past the element edges (waves run from -24 to 696), so the
        // scene is clipped to its own bounds.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        dc.PushTransform(new ScaleTransform(scale, scale));
        // Layers are painted back to front: sky, moon, clouds, birds, sea, harbour, backdrops,
        // dock, rope, wake, boat, then the near waves that cover the lower hull.
        dc.DrawRectangle(_darkTheme ? NightSky : Sky, null, new Rect(0, 0, designWidth, height));
        var moon = new Point(566, Math.Max(78, shoreline - 154 - 96 * tall));
        // Three-layer moon glow.
        dc.DrawEllipse(Fill(_darkTheme ? "#123de7ff" : "#20fff5dc"), null, moon, 64, 64);
        dc.DrawEllipse(Fill(_darkTheme ? "#1cdaeaff" : "#36fff9e7"), null, moon, 49, 49);
        dc.DrawEllipse(Fill(_darkTheme ? "#dce9f0" : "#fef9e7"), null, moon, 36, 36);
        // Clouds run on their own 24 s clock; reduced motion pins it at 0.
        double cloudClock = Motion.ReducedMotion ? 0 : Motion.Clock;
        // A cloud crosses once every 24 s, moving from x = 730 leftwards over 1060 units. With
        // offset 0.725 at clock 0, x = 730 - 768.5 = -38.5.
        double CloudX(double offset) => 730 - ((cloudClock / 24 + offset) % 1d * 1060);
        DrawCloud(dc, CloudX(0.725), shoreline - 86 - 84 * tall, 1.2);
        DrawCloud(dc, CloudX(0.215), shoreline - 95 - 65 * tall, 1.05);
        // Birds climb higher only on tall scenes: 0 at design height 680 or less, 1 at 920 or
        // more.
        double birdMix = Math.Clamp((height - 680) / 240, 0, 1);
        // Max keeps each bird at or below this floor, and the floor itself stays at least 32 units
        // above the shoreline.
        double birdFloor = Math.Min(218 + 6 * tall, shoreline - 32);
        DrawBird(dc, 145 + Math.Sin(loop * .5) * 38,
            Math.Max(birdFloor, shoreline - 80 - tall * (65 + 80 * birdMix)) + Math.Sin(loop * 2) * 6, 1, loop);
        DrawBird(dc, 232 + Math.Sin(loop * .5 + 1) * 29,
            Math.Max(birdFloor, shoreline - 50 - tall * (55 + 65 * birdMix)) + Math.Sin(loop * 2 + 1) * 5, .76, loop + 1);
        dc.DrawRectangle(_darkTheme ? NightSea : Sea, null, new Rect(0, horizon, designWidth, height - horizon));
        DrawWave(dc, horizon + 5, 4, sea, loop, 220, Fill(_darkTheme ? "#245875" : "#62c8ef"), null, height);
        // The harbour fades out as Travel goes from .42 to 1 and slides 285 units left. Below .001
        // opacity it is not drawn at all.
        double harborOpacity = 1 - VoyageMotion.SmoothStep(.42, 1, Motion.Travel);
        if (harborOpacity > .001)
        {
            dc.PushOpacity(harborOpacity);
            dc.PushTransform(new TranslateTransform(-285 * Motion.Travel, shoreline));
            dc.DrawDrawing(StaticArt("harbor", DrawHarbor));
            dc.Pop();
            dc.Pop();
        }
        foreach (var backdrop in _backdrops)
        {
            if (backdrop.Value < .001) continue;
            dc.PushOpacity(backdrop.Value);
            dc.PushTransform(new TranslateTransform(0, shoreline));
            // The hand-drawn island masks belong to the backdrops; the boat deck and hull stay
            // above this plane, and only the island backdrops are masked.
            bool mask = backdrop.Key != "JP";
            if (mask) dc.PushOpacityMask(LandscapeCountryMask);
            if (backdrop.Key == "CA")
                dc.DrawDrawing(StaticArt("canada", c => DrawCanada(c, 0)));
            else
                dc.DrawImage(
                    SvgRenderer.Load($"scene/hero-backdrop-{backdrop.Key.ToLowerInvariant()}.svg"),
                    new Rect(0, -385, designWidth, 560));
            if (mask) dc.Pop();
            dc.Pop();
            dc.Pop();
        }
        DrawReflections(dc, horizon, waterline, sea);
        DrawWave(dc, waterline - 31, 6, sea + .65, loop, 340, Fill(_darkTheme ? "#2b5e79" : "#5dc3eb"),
            Stroke(Fill(_darkTheme ? "#6d9eaf" : "#a5e4f6"), 2), height);
        if (harborOpacity > .001)
        {
            dc.PushOpacity(harborOpacity);
            dc.PushTransform(new TranslateTransform(-285 * Motion.Travel, waterline));
            dc.DrawDrawing(StaticArt("dock", DrawDock));
            dc.Pop();
            dc.Pop();
        }
        double boatScale = layout.BoatScale;
        double center = layout.Center;
        // Reduced motion removes heave and roll entirely.
        var pose = Motion.ReducedMotion
            ? new VoyageDynamics.HullPose(0, 0)
            : VoyageDynamics.Pose(center, boatScale * RigAspect, sea, loop, Motion.Speed);
        double heave = pose.Heave;
        double roll = pose.Roll;
        double left = center - 760 * boatScale;
        double top = waterline - 556 * boatScale + heave;
        if (_manual)
        {
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(RigAspect, 1, 760, 530));
            transform.Children.Add(new RotateTransform(roll, 760, 530));
            transform.Children.Add(new ScaleTransform(boatScale, boatScale));
            transform.Children.Add(new TranslateTransform(left, top));
            // Reports the hull's on-screen box in element pixels (design units times scale). The
            // height stops 20 units below the waterline so the submerged part is excluded; it is
            // set only in manual mode.
            Rect bounds = transform.TransformBounds(VoyageBoat.AnimatedHull.Bounds);
            bounds = new Rect(bounds.X, bounds.Y, bounds.Width, Math.Max(0, Math.Min(bounds.Bottom, waterline + 20) - bounds.Top));
            VisibleBoatBounds = new Rect(bounds.X * scale, bounds.Y * scale, bounds.Width * scale, bounds.Height * scale);
        }
        if (harborOpacity > .001)
        {
            // The mast tip is found by rolling it in rig space and then mapping it to design
            // space, so the rope stays attached as the boat rocks.
            Point mast = new RotateTransform(roll, 760, 530).Transform(new Point(592.6, 512));
            mast = new Point(left + mast.X * boatScale, top + mast.Y * boatScale);
            // The mooring rope fades out as the sail opens from .05 to .5.
            dc.PushOpacity(1 - VoyageMotion.SmoothStep(.05, .5, Motion.Sail));
            var rope = new StreamGeometry();
            using (StreamGeometryContext context = rope.Open())
            {
                context.BeginFigure(new Point(139 - 285 * Motion.Travel, waterline - 59), false, false);
                context.BezierTo(new Point(207 - 200 * Motion.Travel, waterline + 11), new Point(229, waterline - 5), mast, true, false);
            }
            dc.DrawGeometry(null, Rope, rope);
            dc.Pop();
        }
        Point stern = new RotateTransform(roll, 760, 530).Transform(new Point(610.6, 553));
        dc.DrawEllipse(Fill(_darkTheme ? "#18273550" : "#1835769b"), null, new Point(center, waterline + heave + 3), 170 * boatScale, 9 * boatScale);
        // The wake appears only once the boat is travelling and has some speed: Travel multiplied
        // by a 0.03–0.4 speed ramp.
        DrawWake(dc, left + stern.X * boatScale, waterline, sea, loop, Motion.Travel * VoyageMotion.SmoothStep(.03, .4, Motion.Speed));
        // Transforms pushed later apply to the geometry first. The boat is therefore squeezed by
        // RigAspect (in DrawBoat), then rolled about (760, 530), then scaled, then translated. The
        // TransformGroup above lists the same steps in that order and must stay in step with these
        // pushes.
        dc.PushTransform(new TranslateTransform(left, top));
        dc.PushTransform(new ScaleTransform(boatScale, boatScale));
        dc.PushTransform(new RotateTransform(roll, 760, 530));
        DrawBoat(dc, loop);
        dc.Pop();
        dc.Pop();
        dc.Pop();
        DrawWave(dc, waterline + 7, 12, sea, loop, 480, _darkTheme ? NightNearSea : NearSea, Stroke(_darkTheme ? Fill("#a1c6cf") : Foam, 5), height);
        DrawWave(dc, waterline + 65, 14, sea + 2, loop, 620,
            _darkTheme ? NightNearSea : NearSea, Stroke(Fill(_darkTheme ? "#5f92a4" : "#a7e4f5"), 5), height);
        DrawWave(dc, height - 18, 9, sea + 4, loop, 760, Fill(_darkTheme ? "#19374e" : "#45b4dc"), null, height);
        dc.Pop();
        dc.Pop();
    }

    private void DrawBoat(DrawingContext dc, double loop)
    {
        dc.PushTransform(new ScaleTransform(RigAspect, 1, 760, 530));
        dc.DrawGeometry(Hull, Outline, VoyageBoat.AnimatedHull);
        // Clipping to the hull keeps the shading and trim line inside the outline.
        dc.PushClip(VoyageBoat.AnimatedHull);
        Path(dc, "M575 552 Q782 614 998 503 L1002 654 L558 654 Z", Gradient("#4ab3ec", "#379ed6", "#318fc8"));
        Path(dc, "M592 524 Q763 547 973 482", null, Stroke(Fill("#8fd5f4"), 4));
        dc.Pop();
        Path(dc, "M735 153 L752 495", null, Stroke(Fill("#8fd5f4"), 3.3));
        double sail = Motion.Sail;
        // Between .001 and .7 both the open sails and the furled bundle are drawn, so the two
        // cross-fade.
        if (sail > .001)
        {
            dc.PushOpacity(VoyageMotion.SmoothStep(0, .13, sail));
            // A sail left mid-flutter by the loop gate glides back, never step-jumps.
            double phase = Motion.ReducedMotion ? 0 : Motion.Clock;
            StreamGeometry main = VoyageDynamics.SailGeometry(true, sail, phase);
            StreamGeometry jib = VoyageDynamics.SailGeometry(false, sail, phase);
            dc.DrawGeometry(SailCloth, null, main);
            dc.DrawGeometry(SailCloth, null, jib);
            dc.Pop();
        }
        // Ink bindings on the bundle show only while the sail is nearly furled, fading out between
        // .02 and .22.
        if (sail < .7)
        {
            StreamGeometry bundle = VoyageDynamics.Bundle(sail);
            dc.DrawGeometry(SailCloth, null, bundle);
            dc.PushClip(bundle);
            Path(dc, "M733 220 C736 300 726 389 750 482", null, Stroke(Coral, 6));
            dc.Pop();
            // Ink linework at +2.5% scale, fading out before
            // the sail reaches its open end state.
            if (sail < .22)
            {
                dc.PushOpacity(1 - VoyageMotion.SmoothStep(.02, .22, sail));
                dc.PushClip(bundle);
                dc.DrawGeometry(null, Stroke(Ink, 5.7), VoyageDynamics.BundleBindings(sail));
                dc.Pop();
                dc.Pop();
            }
        }
        dc.DrawGeometry(SailCloth, null, VoyageDynamics.Flag(Motion.ReducedMotion ? 0 : Motion.Clock));
        dc.Pop();
    }

    private static void DrawHarbor(DrawingContext dc)
    {
        Path(dc, "M-20 -9 Q3 -35 35 -22 Q54 -49 88 -26 Q112 -42 143 -21 Q175 -30 202 -8 L249 15 L-20 15 Z", Fill("#49a5cd"));
        Path(dc, "M0 -4 L223 -4 L252 15 L0 15 Z", Fill("#b6d2d5"));
        Path(dc, "M0 10 L254 10 L267 21 L0 21 Z", Fill("#97bec9"));
        dc.PushTransform(new TranslateTransform(116, -8));
        Path(dc, "M-19 0 L-12 -76 L11 -76 L19 0 Z", Fill("#ffffed"));
        Path(dc, "M4 -76 L11 -76 L19 0 L8 0 Z", Fill("#d7eaf0"));
        dc.DrawRectangle(Fill("#fbfded"), Stroke(Fill("#85b7cd"), 1), new Rect(-16, -85, 31, 8));
        dc.DrawRectangle(Coral, null, new Rect(-11, -99, 21, 15));
        Path(dc, "M-16 -99 Q-2 -120 14 -99 Z", Coral);
        dc.DrawEllipse(Fill("#fff8cf"), null, new Point(-1, -89), 6, 4);
        dc.DrawRectangle(Ink, null, new Rect(-4, -57, 6, 11));
        dc.DrawRectangle(Ink, null, new Rect(-4, -24, 6, 10));
        dc.Pop();
        for (int i = 0; i < 9; i++)
        {
            double x = 42 + i * 19, y = 12 + (i % 2) * 4;
            dc.DrawEllipse(Fill(i % 2 == 0 ? "#8cabb9" : "#abc3cc"), null, new Point(x, y), 16, 8);
            dc.DrawEllipse(Fill("#c2d9de"), null, new Point(x - 3, y - 3), 9, 3);
        }
    }

    private static void DrawDock(DrawingContext dc)
    {
        foreach (double x in new[] { 6, 74, 145 })
        {
            dc.DrawRectangle(Fill("#9c8167"), Stroke(Fill("#53798a"), 2.5), new Rect(x, -20, 13, 100));
            dc.DrawRectangle(Fill("#c1a384"), null, new Rect(x + 1, -19, 4, 98));
        }
        Path(dc, "M-26 -51 L137 -48 L164 -26 L-24 -4 Z", Gradient("#e4b185", "#d8a078", "#c18c64"), Stroke(Fill("#8f735d"), 2.5));
        Path(dc, "M-24 -4 L164 -26 L164 -9 L-24 15 Z", Fill("#b88b64"), Stroke(Fill("#8f735d"), 2.5));
        Path(dc, "M-12 -42 L145 -40 M-10 -26 L156 -32 M34 -49 L49 -12 M91 -48 L108 -19", null, Stroke(Fill("#b48c68"), 2));
        dc.DrawRoundedRectangle(Fill("#526d7e"), Stroke(Ink, 3.5), new Rect(115, -67, 28, 29), 3, 3);
        dc.DrawRoundedRectangle(Fill("#caab82"), Stroke(Ink, 3.5), new Rect(108, -78, 43, 13), 5, 5);
        dc.DrawLine(Stroke(Fill("#ebc799"), 2), new Point(114, -74), new Point(144, -74));
    }

    private static void DrawCanada(DrawingContext dc, double loop)
    {
        for (int layer = 0; layer < 2; layer++)
        for (int i = 0; i < 20; i++)
        {
            double x = -22 + i * 36 + layer * 16;
            // Building heights look irregular but repeat exactly: (i·29 + layer·19) mod 93 gives
            // 0–92, so h is 32–124, plus 18 on the back layer. For example, i = 1 on layer 0 gives
            // 32 + 29 + 18 = 79.
            double h = 32 + ((i * 29 + layer * 19) % 93);
            if (layer == 0) h += 18;
            Brush fill = Fill(layer == 0 ? "#75c5e5" : i % 2 == 0 ? "#50b4dc" : "#62bfe1");
            dc.DrawRoundedRectangle(fill, null, new Rect(x, -h, 27 + i % 3 * 3, h), 1, 1);
            if (i % 4 == 0) dc.DrawRectangle(fill, null, new Rect(x + 8, -h - 12, 9, 12));
            // One window row is added per 14 units of height, minus one row for the roof margin.
            for (int w = 0; w < h / 14 - 1; w++)
            for (int col = 0; col < 2; col++)
                dc.DrawRectangle(Fill("#a1ddf1"), null, new Rect(x + 6 + col * 11, -h + 9 + w * 14, 4, 5));
        }
        Path(dc, "M483 0 L491 -143 L496 -177 L502 -143 L511 0 Z", Fill("#3998c7"));
        dc.DrawLine(Stroke(Fill("#318fc0"), 2), new Point(497, -246), new Point(497, -161));
        dc.DrawRectangle(Fill("#58b5d9"), null, new Rect(493, -202, 7, 31));
        dc.DrawEllipse(Fill("#2c86b5"), null, new Point(497, -163), 14, 7);
        dc.DrawLine(Stroke(Fill("#a1ddf1"), 3), new Point(485, -166), new Point(508, -166));
        Path(dc, "M77 -3 Q142 -95 210 -3 Z", Fill("#d4e8f6"));
        Path(dc, "M83 -4 Q143 -81 204 -4 M94 -4 Q143 -63 194 -4", null, Stroke(Fill("#8bbad8"), 3.6));
        for (int i = 0; i < 7; i++)
            dc.DrawLine(Stroke(Fill("#b7d9eb"), 2), new Point(102 + i * 14, -4), new Point(102 + i * 14, -25 - 12 * Math.Sin(i * Math.PI / 6)));
        Path(dc, "M-10 -6 Q34 -27 72 -8 Q103 -22 127 -7 Q183 -17 218 -5 Q257 -25 293 -8 Q341 -17 377 -5 Q422 -22 458 -7 Q505 -23 543 -5 Q605 -26 675 -7 L675 12 L-10 12 Z", Fill("#5aa1b7"));
        foreach (var tree in new[] { (12.0, .85), (46.0, 1.12), (80.0, .72), (113.0, .55), (552.0, .9), (590.0, 1.15), (633.0, 1.2), (662.0, .8) })
        {
            double x = tree.Item1, s = tree.Item2;
            dc.PushTransform(new TranslateTransform(x, 3));
            dc.DrawLine(Stroke(Fill("#648c9d"), 2.4), new Point(0, 0), new Point(0, -35 * s));
            dc.PushTransform(new RotateTransform(Math.Sin(loop * 2 + x) * 3.5, 0, 0));
            dc.PushTransform(new ScaleTransform(s, s));
            Path(dc, "M0 -62 L7 -44 L17 -53 L16 -34 L27 -39 L22 -21 L31 -18 L12 -8 L15 1 L0 -5 L-15 1 L-12 -8 L-31 -18 L-22 -21 L-27 -39 L-16 -34 L-17 -53 L-7 -44 Z", Gradient("#fe927c", "#fea085", "#f18d76"));
            Path(dc, "M0 -50 L0 -9 M0 -27 L15 -35 M0 -24 L-16 -33", null, Stroke(Fill("#d87968"), 1.1));
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }
    }

    private void DrawCloud(DrawingContext dc, double x, double y, double scale)
    {
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new ScaleTransform(scale, scale));
        Path(dc, "M-8 27 C-18 9 -5 -13 13 -16 C34 -25 54 -11 56 7 C72 -3 87 7 87 19 C101 9 117 19 116 30 C132 24 141 33 145 39 L-12 39 Z", Fill(_darkTheme ? "#779ab1" : "#f8fefd"));
        dc.Pop();
        dc.Pop();
    }

    private static void DrawBird(DrawingContext dc, double x, double y, double scale, double loop)
    {
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new ScaleTransform(scale, scale));
        double lift = Math.Sin(loop * 4) * 5;
        var wings = new StreamGeometry();
        using (StreamGeometryContext context = wings.Open())
        {
            context.BeginFigure(new Point(-21, -2 + lift), false, false);
            context.QuadraticBezierTo(new Point(-8, -8), new Point(0, 2), true, false);
            context.QuadraticBezierTo(new Point(8, -13), new Point(24, -15 - lift), true, false);
        }
        dc.DrawGeometry(null, Stroke(Ink, 2.7), wings);
        dc.Pop();
        dc.Pop();
    }

    private static void DrawReflections(DrawingContext dc, double horizon, double waterline, double sea)
    {
        for (int i = 0; i < 30; i++)
        {
            double x = (i * 137 % 680) - 20 + Math.Sin(sea + i * 1.7) * (12 + i % 3 * 5);
            // Flecks are spread through the band between horizon and waterline. Math.Max stops a
            // collapsed band (very short scenes) from making the modulus zero or negative.
            double y = horizon + 15 + i * 31 % Math.Max(30, waterline - horizon - 20);
            double width = 13 + i * 11 % 35;
            // Fleck opacity pulses between .18 and .46.
            dc.PushOpacity(.18 + .14 * (1 + Math.Sin(sea * 2 + i)));
            dc.DrawLine(Stroke(Foam, 1.8), new Point(x, y), new Point(x + width, y + Math.Sin(sea + i) * 1.6));
            dc.Pop();
        }
    }

    private static void DrawWake(DrawingContext dc, double x, double y, double phase, double loop, double strength)
    {
        if (strength < .001) return;
        for (int i = 0; i < VoyageDynamics.FoamCount; i++)
        {
            VoyageDynamics.FoamParcel parcel = VoyageDynamics.Foam(phase, i);
            double px = x - parcel.Distance;
            double py = y + VoyageDynamics.Water(px, phase, loop, 12, 480, 0, 1);
            double center = Math.Sin(parcel.Age * Math.PI) * (6 + i % 3 * 4);
            dc.PushOpacity(strength * Math.Min(1, parcel.Opacity * 2.6));
            var stroke = new StreamGeometry();
            using (StreamGeometryContext context = stroke.Open())
            {
                double width = 19 + parcel.Age * 27;
                double lobe = 5 + (1 - parcel.Age) * 9;
                context.BeginFigure(new Point(px - width * .65, py - 4 - center), false, false);
                context.BezierTo(new Point(px - width * .2, py - center - lobe), new Point(px + width * .2, py - center - 1),
                    new Point(px + width * .55, py - center + 2), true, false);
            }
            dc.DrawGeometry(null, Stroke(Foam, 2.5), stroke);
            if (i % 3 == 0) dc.DrawEllipse(Foam, null, new Point(px + 5, py - 10 - center), 3.5 * (1 - parcel.Age), 2.2 * (1 - parcel.Age));
            dc.Pop();
        }
    }

    private static void DrawWave(DrawingContext dc, double y, double amplitude, double phase, double loop,
        double wavelength, Brush fill, Pen? pen, double height)
    {
        const double width = 660, step = 40;
        double Surface(double x) => y + VoyageDynamics.Water(x, phase, loop, amplitude, wavelength, 0, 1);
        // This is a central difference: the rise over a 0.5-unit span, multiplied by 2, gives
        // dy/dx.
        double Slope(double x) => (Surface(x + .25) - Surface(x - .25)) * 2;
        var fillPath = new StreamGeometry();
        var edge = new StreamGeometry();
        using (StreamGeometryContext fillContext = fillPath.Open())
        using (StreamGeometryContext edgeContext = edge.Open())
        {
            var start = new Point(-24, Surface(-24));
            fillContext.BeginFigure(start, true, true);
            edgeContext.BeginFigure(start, false, false);
            // Segments continue past both edges so the crest line never ends inside the visible
            // area.
            for (double x = -24; x < width + 36; x += step)
            {
                // The control points sit a third of a step along the surface tangent at each end.
                // That makes neighbouring Bézier segments meet with matching slope, so the wave
                // has no visible kinks.
                var firstAnchor = new Point(x + step / 3, Surface(x) + Slope(x) * step / 3);
                var secondAnchor = new Point(x + 2 * step / 3, Surface(x + step) - Slope(x + step) * step / 3);
                var next = new Point(x + step, Surface(x + step));
                fillContext.BezierTo(firstAnchor, secondAnchor, next, true, false);
                edgeContext.BezierTo(firstAnchor, secondAnchor, next, true, false);
            }
            // The fill closes 30 units below the scene bottom, so no sky shows beneath a wave.
            fillContext.LineTo(new Point(width + 36, height + 30), false, false);
            fillContext.LineTo(new Point(-24, height + 30), false, false);
        }
        dc.DrawGeometry(fill, null, fillPath);
        if (pen is not null) dc.DrawGeometry(null, pen, edge);
    }

    private static DrawingGroup StaticArt(string key, Action<DrawingContext> draw)
    {
        // The key alone identifies a cache entry. The first callback drawn under a key is kept for
        // good, and later callbacks with the same key are ignored.
        if (StaticLayers.TryGetValue(key, out var group)) return group;
#if MAC
        StaticLayers.Add(key, draw);
        return draw;
#else
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open()) draw(dc);
        drawing.Freeze();
        StaticLayers.Add(key, drawing);
        return drawing;
#endif
    }

    private static Geometry Shape(string data)
    {
        if (!Shapes.TryGetValue(data, out var geometry))
        {
            geometry = Geometry.Parse(data);
            geometry.Freeze();
            Shapes.Add(data, geometry);
        }
        return geometry;
    }
    private static void Path(DrawingContext dc, string data, Brush? fill, Pen? pen = null) => dc.DrawGeometry(fill, pen, Shape(data));
    private static Brush Fill(string color)
    {
        if (BrushesByColor.TryGetValue(color, out var cached)) return cached;
        // Brushes are frozen so one instance can be shared by every scene. The cache key is the
        // exact string, so the same colour written with different letter case is cached twice.
        var brush = Freeze(new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!));
        BrushesByColor.Add(color, brush);
        return brush;
    }
    private static Brush Gradient(string top, string middle, string bottom)
    {
        string key = top + middle + bottom;
        if (BrushesByColor.TryGetValue(key, out var cached)) return cached;
        var brush = new LinearGradientBrush
        {
#if MAC
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(.25, 1, RelativeUnit.Relative),
#else
            StartPoint = new Point(0, 0),
            EndPoint = new Point(.25, 1),
#endif
            GradientStops =
            {
                new GradientStop((Color)ColorConverter.ConvertFromString(top)!, 0),
                new GradientStop((Color)ColorConverter.ConvertFromString(middle)!, .52),
                new GradientStop((Color)ColorConverter.ConvertFromString(bottom)!, 1)
            }
        };
        brush.Freeze();
        BrushesByColor.Add(key, brush);
        return brush;
    }
    private static T Freeze<T>(T value) where T : Freezable
    {
        value.Freeze();
        return value;
    }
    private static Pen Stroke(Brush brush, double width)
    {
        // Pens are keyed by brush instance. This only reuses pens because Fill and Gradient return
        // the same brush for the same string.
        if (Pens.TryGetValue((brush, width), out var cached)) return cached;
#if MAC
        var pen = Freeze(new Pen(brush, width) { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round });
#else
        var pen = Freeze(new Pen(brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round });
#endif
        Pens.Add((brush, width), pen);
        return pen;
    }
}
