/*
 * Checks the voyage animation and the client's hero card, then writes the pixel captures and a
 * JSON summary to the output folder. It runs in stages: geometry, layout and dynamics rules with
 * no window; VoyageMotion state transitions; a VoyageScene in an off-screen window compared by
 * pixels; subscription lifecycle; then a MainWindow layout sweep and scripted 24 fps frame
 * sequences. Every check goes through one local Assert that counts passes and throws
 * InvalidOperationException on the first failure, so a run either finishes and writes
 * verification.json or stops. SaveAsync first yields to the dispatcher at Render priority, so each
 * capture shows the layout and state set just before it.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TellaDex.Contracts;

namespace TellaDex.Desktop;

/// <summary>
/// Creates and shows WPF windows, so RunAsync must run on an STA thread with a running dispatcher,
/// which the awaited InvokeAsync calls need in order to resume.
/// </summary>
internal static class VoyageVerification
{
    /// <summary>
    /// Writes PNG captures and verification.json into output, overwriting files of the same name.
    /// It ends at the first failed check, and the exception message names the broken rule.
    /// </summary>
    public static async Task RunAsync(string output)
    {
        Directory.CreateDirectory(output);
        var passed = 0;
        // CaptureAsync closes over this variable rather than a copy, so it sees the scene assigned
        // later. No capture may happen before that assignment.
        VoyageScene scene = null!;
        // Only a true value adds to passed. VerifyRelationships gets this same delegate, so its
        // checks count toward the total too.
        void Assert(bool value, string message)
        {
            if (!value)
                throw new InvalidOperationException(message);
            passed++;
        }

        // Saves the PNG and returns the raw Pbgra32 bytes, so callers can compare frames without
        // reading files back.
        async Task<byte[]> CaptureAsync(string name) =>
            await SaveAsync(scene, Path.Combine(output, name + ".png"));

        var measurements = new List<object>();
        // Runs before any window exists, because these checks use only assets, layout and dynamics
        // math.
        var relationships = VerifyRelationships(Assert);
        var motion = new VoyageMotion();
        // Advancing first makes Clock and SeaPhase nonzero, so a reset to zero on connect would be
        // caught.
        motion.Advance(2);
        var clock = motion.Clock;
        var sea = motion.SeaPhase;
        motion.SetState(ConnectionState.Connecting, true);
        Assert(motion.Clock == clock && motion.SeaPhase == sea && motion.Travel == 0,
            "Connect reset an animation phase");
        // Partway through departure the sail must be between furled and full, and the phase must
        // still be Departing.
        motion.Advance(0.6);
        Assert(motion.Sail > 0 && motion.Sail < 1 && motion.Phase == VoyagePhase.Departing,
            "Departure must unfold continuously");
        var departProgress = motion.Travel;
        var departSail = motion.Sail;
        // A switch to Connected in mid-departure must keep the current travel and sail and
        // continue from them.
        motion.SetState(ConnectionState.Connected);
        Assert(motion.Travel == departProgress && motion.Sail == departSail,
            "Fast success snapped the boat");
        motion.Advance(8);
        Assert(motion.Destination > 0.99 && motion.Travel > 0.99 && motion.Speed < 0.51,
            "Cruising must settle and slow down");
        // On failure the boat keeps its cruising position at the switch and must then reach port
        // (all three values under 0.001) within 8 s.
        motion.SetState(ConnectionState.Failed);
        Assert(motion.Travel > 0.99, "Failure snapped the boat");
        motion.Advance(8);
        Assert(motion.Travel < 0.001 && motion.Sail < 0.001 && motion.Destination < 0.001,
            "Failure did not return to port");

        // Each outbound state is cancelled after 0.3 s. Every iteration ends settled in port, so
        // the next one starts from the same place.
        foreach (var state in new[]
        {
            ConnectionState.Connecting, ConnectionState.RetryScheduled, ConnectionState.Reconnecting
        })
        {
            motion.SetState(state, true);
            motion.Advance(0.3);
            var progress = motion.Travel;
            motion.SetState(ConnectionState.Disconnecting);
            Assert(motion.Travel == progress, "Cancel changed position instantaneously");
            motion.Advance(6);
            Assert(motion.Travel < 0.001 && motion.Sail < 0.001, "Cancelled state did not settle");
        }
        // Snap puts the boat at full travel, so the 0.35 s return leaves it mid-way. Reconnecting
        // must then resume Sailing from that point and not replay Departing.
        motion.SetState(ConnectionState.Connected);
        motion.Snap();
        motion.SetState(ConnectionState.Disconnected);
        motion.Advance(0.35);
        var returnProgress = motion.Travel;
        motion.SetState(ConnectionState.Reconnecting, true);
        Assert(motion.Travel == returnProgress && motion.Phase == VoyagePhase.Sailing,
            "Reconnect replayed departure during return");
        motion.Advance(5);
        Assert(motion.Travel > 0.99 && motion.Sail > 0.99,
            "Reconnect did not continue into sailing");

        motion.SetState(ConnectionState.Connected);
        motion.Snap();
        clock = motion.Clock;
        sea = motion.SeaPhase;
        // Ten identical Connected snapshots must not restart the time base.
        for (var i = 0; i < 10; i++)
            motion.SetState(ConnectionState.Connected);
        Assert(motion.Clock == clock && motion.SeaPhase == sea, "Repeated snapshots reset time");
        // With ReducedMotion on, 10 s of Advance must not move Clock or SeaPhase at all.
        motion.ReducedMotion = true;
        motion.Advance(10);
        Assert(motion.Clock == clock && motion.SeaPhase == sea, "Reduced motion still loops");

        // 3 s in one step against 180 steps of 1/60 s (180 × 1/60 = 3). Travel and SeaPhase must
        // agree within 1e-5, so the result must not depend on frame size.
        var singleStep = new VoyageMotion();
        var perFrame = new VoyageMotion();
        singleStep.SetState(ConnectionState.Connecting, true);
        perFrame.SetState(ConnectionState.Connecting, true);
        singleStep.Advance(3);
        for (var frame = 0; frame < 180; frame++)
            perFrame.Advance(1d / 60);
        Assert(Math.Abs(singleStep.Travel - perFrame.Travel) < .00001 && Math.Abs(singleStep.SeaPhase - perFrame.SeaPhase) < .00001,
            "Frame cadence changed motion");

        scene = new VoyageScene(true);
        // Placed at -10000 with no chrome and no taskbar entry, so it renders without appearing on
        // screen.
        var window = new Window
        {
            Width = 440, Height = 640,
            WindowStyle = WindowStyle.None, ShowInTaskbar = false, Left = -10000, Top = -10000,
            Content = scene
        };
        window.Show();
        // For each steady state the scene runs 0.71 + 23.29 = 24 s, the periodSeconds recorded
        // below. The start and end frames must nearly match (mean byte difference under 0.5), and
        // the 0.71 s frame must differ by more than 0.4.
        foreach (var (name, state) in new[]
        {
            ("moored", ConnectionState.Disconnected),
            ("sailing", ConnectionState.Connecting),
            ("cruising", ConnectionState.Connected)
        })
        {
            scene.SetState(state, country: "CA");
            scene.Snap();
            var first = await CaptureAsync(name + "-start");
            scene.Advance(.71);
            var moving = await CaptureAsync(name + "-moving");
            scene.Advance(23.29);
            var end = await CaptureAsync(name + "-end");
            var seam = Difference(first, end);
            var motionDifference = Difference(first, moving);
            Assert(seam < .5, name + " full loop has a visible seam");
            Assert(motionDifference > .4, name + " is not visibly animated");
            // seaBottom is passed as the exclusive bottom edge, so the sea band covers rows 428
            // through 527.
            int seaY = 428, seaBottom = 528;
            // Each fraction counts pixels changed between the start and 0.71 s frames. Regional
            // uses a fixed row stride of 440, so these captures must be 440 pixels wide. Example:
            // 2200 changed pixels in the 440 × 100 sea band give exactly 0.05, which fails the
            // wave check.
            var wave = Regional(first, moving, 0, seaY, 440, seaBottom);
            var boat = Regional(first, moving, 210, 250, 410, 495);
            var sky = Regional(first, moving, 0, 245, 170, 395);
            Assert(wave > .05, name + " waves are too static");
            Assert(boat > .025, name + " boat/flag movement is too subtle");
            Assert(sky > .02, name + " clouds/birds are too static");
            measurements.Add(new
            {
                state = name, periodSeconds = 24, meanSeam = seam, meanMovement = motionDifference,
                changedWaterFraction = wave, changedBoatFraction = boat, changedSkyFraction = sky
            });
        }
        // The edge sequence builds on itself: each entry starts where the previous entry's Advance
        // left the scene, beginning snapped in port.
        scene.SetState(ConnectionState.Disconnected, country: null);
        scene.Snap();
        foreach (var (name, state, duration, country) in new[]
        {
            ("depart", ConnectionState.Connecting, 0.6, (string?)null),
            ("fast-success", ConnectionState.Connected, .2, "CA"),
            ("cancel", ConnectionState.Disconnecting, .2, "CA"),
            ("reconnect", ConnectionState.Reconnecting, .3, "CA"),
            ("failure", ConnectionState.Failed, .3, (string?)null),
            ("retry", ConnectionState.Connecting, 4.0, null),
            ("cruise", ConnectionState.Connected, 4.0, "CA"),
            ("country-change", ConnectionState.Connected, .5, "JP"),
            ("return", ConnectionState.Disconnected, 5.0, null)
        })
        {
            // The before and after captures bracket SetState with no Advance between them. The
            // bytes must be identical, so a state change alone must not alter the frame.
            var before = await CaptureAsync("edge-" + name + "-before");
            scene.SetState(state, country: country);
            var after = await CaptureAsync("edge-" + name + "-after");
            Assert(before.AsSpan().SequenceEqual(after.AsSpan()), name + " changed pixels at the state boundary");
            scene.Advance(duration);
        }
        // In reduced motion, two captures 5 s apart must be byte-identical.
        scene.SetState(ConnectionState.Connected, country: "CA", reducedMotion: true);
        var reduced = await CaptureAsync("reduced-motion-start");
        scene.Advance(5);
        var reducedEnd = await CaptureAsync("reduced-motion-end");
        Assert(reduced.AsSpan().SequenceEqual(reducedEnd), "Reduced motion image changed");
        // Each resize is captured only for inspection. The check is that layout on a new size
        // leaves Clock and SeaPhase untouched.
        foreach (var (width, height) in new[] { (660, 440), (660, 660), (440, 640) })
        {
            window.Width = width; window.Height = height;
            clock = scene.Motion.Clock; sea = scene.Motion.SeaPhase;
            await CaptureAsync($"aspect-{width}x{height}");
            Assert(scene.Motion.Clock == clock && scene.Motion.SeaPhase == sea, "Resize reset phase");
        }
        scene.Stop();
        window.Close();

        // The scene is shown and then the dispatcher is yielded to at Render priority before
        // IsAnimating is checked, so the Loaded handling has run.
        var liveScene = new VoyageScene(false);
        var lifecycle = new Window
        {
            Width = 440, Height = 640,
            WindowStyle = WindowStyle.None, ShowInTaskbar = false, Left = -10000, Top = -10000,
            Content = liveScene
        };
        lifecycle.Show();
        await lifecycle.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        Assert(liveScene.IsAnimating, "Loaded scene did not subscribe to rendering");
        // Hide, Show and the suspend pair must each toggle IsAnimating. Clock is read after hiding
        // and must be the same after showing, so no time passes while hidden.
        lifecycle.Hide();
        Assert(!liveScene.IsAnimating, "Hidden scene still subscribed");
        clock = liveScene.Motion.Clock;
        lifecycle.Show();
        Assert(liveScene.IsAnimating && liveScene.Motion.Clock == clock,
            "Resuming a scene reset or advanced hidden time");
        liveScene.SetSuspended(true);
        Assert(!liveScene.IsAnimating, "Minimized scene still subscribed");
        clock = liveScene.Motion.Clock;
        liveScene.SetSuspended(false);
        Assert(liveScene.IsAnimating && liveScene.Motion.Clock == clock,
            "Restoring minimized scene reset phase");
        // Reduced motion must drop the rendering subscription even in an active state. Closing the
        // window must drop it as well.
        liveScene.SetState(ConnectionState.Connecting, country: null, reducedMotion: true);
        Assert(!liveScene.IsAnimating, "Reduced motion did not unsubscribe");
        lifecycle.Close();
        Assert(!liveScene.IsAnimating, "Closed scene still subscribed");

        var client = new MainWindow(null, true)
        {
            Width = 1120,
            Height = 800,
            ShowInTaskbar = false, Left = -10000, Top = -10000,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        client.Show();
        // Covers 5 sizes × 2 themes × 2 countries × 4 states = 80 layouts. Each one first snaps to
        // Connected for the country, so it never depends on the previous iteration's pose.
        foreach (var (width, height) in new[] { (1020, 700), (1120, 800), (1280, 800), (1440, 960), (1600, 760) })
        foreach (var dark in new[] { false, true })
        foreach (var country in new[] { "CA", "JP" })
        foreach (var state in new[]
        {
            ConnectionState.Disconnected, ConnectionState.Connecting, ConnectionState.Connected,
            ConnectionState.Disconnecting
        })
        {
            client.Width = width;
            client.Height = height;
            client.SetRenderTheme(dark ? "dark" : "light", dark);
            client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Connected, country), "home");
            client.AdvanceRenderScene(0, true);
            // Disconnected gets a null country. The capture comes after 0.8 s for Disconnecting
            // and after 2 s for the other states.
            client.SetRenderSnapshot(Program.RenderFixture(state, state == ConnectionState.Disconnected ? null : country), "home");
            client.AdvanceRenderScene(state == ConnectionState.Disconnecting ? .8 : 2.0, false);
            await SaveAsync(client.RenderHeroCard,
                Path.Combine(output, $"layout-{country}-{width}-{height}-{dark}-{state}.png"));
            var hero = client.RenderHeroCard;
            // Single throws unless the card holds exactly one VoyageScene and one Button, which
            // also ends the run.
            var heroScene = Descendants(hero).OfType<VoyageScene>().Single();
            var action = Descendants(hero).OfType<Button>().Single();
            // The button's own rectangle is mapped into scene coordinates, so it can be compared
            // with VisibleBoatBounds in the same space.
            var actionBounds = action.TransformToVisual(heroScene)
                .TransformBounds(new Rect(action.RenderSize));
            Assert(!actionBounds.IntersectsWith(heroScene.VisibleBoatBounds),
                "Connection button overlaps the visible hull or rig");
            Assert(new Rect(heroScene.RenderSize).Contains(heroScene.VisibleBoatBounds),
                "Boat clipped by the hero card");
            // Height must be at least 0.79 of width. For example, a card 800 wide must be at least
            // 632 tall.
            Assert(hero.ActualHeight / hero.ActualWidth >= .79,
                "Wide window flattened the scene into its header");
            // The title is the only TextBlock with FontSize 30 or more. A second one would make
            // Single throw.
            var title = Descendants(hero).OfType<TextBlock>().Single(t => t.FontSize >= 30);
            var titleBounds = title.TransformToVisual(heroScene)
                .TransformBounds(new Rect(title.RenderSize));
            Assert(!titleBounds.IntersectsWith(heroScene.VisibleBoatBounds),
                "Boat overlaps the connection title");
        }
        client.Width = 1120;
        client.Height = 800;
        client.SetRenderTheme("light", false);
        client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Disconnected), "home");
        client.AdvanceRenderScene(0, true);
        // 576 frames at 1/24 s each make 24 s, one full idle loop from a snapped port.
        for (var i = 0; i < 576; i++)
        {
            await SaveAsync(client.RenderHeroCard, Path.Combine(output, $"idle-{i:000}.png"));
            client.AdvanceRenderScene(1d / 24, false);
        }
        // This continues straight from the idle loop without a snap. At 24 frames per second the
        // switches fall at 3 s (Connecting), 9 s (Connected), 18 s (Disconnecting) and 20 s
        // (Disconnected).
        for (var i = 0; i < 576; i++)
        {
            if (i == 72) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Connecting), "home");
            if (i == 216) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Connected, "CA"), "home");
            if (i == 432) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Disconnecting, "CA"), "home");
            if (i == 480) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Disconnected), "home");
            await SaveAsync(client.RenderHeroCard, Path.Combine(output, $"frame-{i:000}.png"));
            client.AdvanceRenderScene(1d / 24, false);
        }
        client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Disconnected), "home");
        client.AdvanceRenderScene(0, true);
        // 432 frames make 18 s. The switches land at 2, 3, 5, 7, 8, about 8.33, 10, 13 and 16 s,
        // so each state is interrupted before it settles.
        for (var i = 0; i < 432; i++)
        {
            if (i == 48) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Connecting), "home");
            if (i == 72) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Disconnecting), "home");
            if (i == 120) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Disconnected), "home");
            if (i == 168) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Connecting), "home");
            if (i == 192) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Disconnecting), "home");
            if (i == 200) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Reconnecting), "home");
            if (i == 240) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Connected, "CA"), "home");
            if (i == 312) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Failed), "home");
            if (i == 384) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Disconnected), "home");
            await SaveAsync(client.RenderHeroCard, Path.Combine(output, $"interrupt-{i:000}.png"));
            client.AdvanceRenderScene(1d / 24, false);
        }
        client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Disconnected), "home");
        client.AdvanceRenderScene(0, true);
        // The same schedule as the frame series, run with the JP country, followed by a final
        // Disconnected snapshot.
        for (var i = 0; i < 576; i++)
        {
            if (i == 72) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Connecting, "JP"), "home");
            if (i == 216) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Connected, "JP"), "home");
            if (i == 432) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Disconnecting, "JP"), "home");
            if (i == 480) client.SetRenderSnapshot(Program.RenderFixture(ConnectionState.Disconnected), "home");
            await SaveAsync(client.RenderHeroCard, Path.Combine(output, $"japan-{i:000}.png"));
            client.AdvanceRenderScene(1d / 24, false);
        }
        // The return starts at frame 480, which leaves 96 frames (4 s) to settle in port.
        var finalScene = Descendants(client.RenderHeroCard).OfType<VoyageScene>().Single();
        Assert(finalScene.Motion.Travel < .001 && finalScene.Motion.Sail < .001,
            "Japan return did not settle in port");
        client.CloseForRender();

        // The frame counts here are literals that repeat the loop bounds above, so change both
        // together.
        File.WriteAllText(Path.Combine(output, "verification.json"), JsonSerializer.Serialize(new
        {
            passed,
            frames = 576,
            fps = 24,
            idleLoopFrames = 576,
            interruptFrames = 432,
            japanFrames = 576,
            layoutCountries = new[] { "CA", "JP" },
            measurements,
            relationships,
            networkAccess = false,
            realConnectionTest = false
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Each check throws on failure, so reaching the return means every check passed. That is why
    /// the summary's boolean fields are constant true.
    /// </summary>
    private static object VerifyRelationships(Action<bool, string> check)
    {
        var jp = System.Xml.Linq.XDocument.Load(Path.Combine(AppContext.BaseDirectory,
            "assets", "scene", "hero-backdrop-jp.svg"));
        // Every direct child of the Japan backdrop's root must be a g element.
        check(jp.Root!.Elements().All(e => e.Name.LocalName == "g"),
            "Japan backdrop duplicates sky elements owned by the animated scene");
        var backdrop = (DrawingGroup)SvgRenderer.Load("scene/hero-backdrop-jp.svg").Drawing;
        var landBounds = Rect.Empty;
        // The first drawing is skipped and the rest are unioned. The union's bottom must lie
        // within 385–396 and its top above 330.
        foreach (var drawing in backdrop.Children.Skip(1))
            landBounds.Union(drawing.Bounds);
        check(landBounds.Bottom >= 385 && landBounds.Bottom <= 396 && landBounds.Top < 330,
            "Japan landmarks are not anchored to the scene shoreline at viewport y=385");

        // Sweeps heights 400 through 960 one pixel at a time, with 100 less as the second
        // argument, starting from 399. Each 1 px step may move Center by under 1, Waterline by
        // under 2 and BoatScale by under 0.01.
        foreach (var progress in new[] { 0.0, .5, 1.0 })
        {
            var stable = true;
            var containsClearance = true;
            var previous = VoyageLayout.Create(399, 299, progress);
            for (var height = 400; height <= 960; height++)
            {
                var layout = VoyageLayout.Create(height, height - 100, progress);
                stable &= Math.Abs(layout.Center - previous.Center) < 1 &&
                    Math.Abs(layout.Waterline - previous.Waterline) < 2 &&
                    Math.Abs(layout.BoatScale - previous.BoatScale) < .01;
                // For example, at height 640 the second argument is 540, so the waterline must
                // stay below 520.
                containsClearance &= layout.Waterline + 20 < height - 100;
                previous = layout;
            }
            check(stable, "Resizing causes a discontinuity in boat scale or composition");
            check(containsClearance, "Waterline does not reserve clearance above the connection action");
        }

        var svg = System.Xml.Linq.XDocument.Load(Path.Combine(AppContext.BaseDirectory,
            "assets", "brand", "boat.svg"));
        var paths = new List<string>();
        // Elements gives direct children only, so paths nested inside groups are not collected.
        // The count must equal the five geometries exactly.
        foreach (var element in svg.Root!.Elements())
        {
            if (element.Name.LocalName == "path")
                paths.Add(element.Attribute("d")!.Value);
        }
        var geometry = new[] { VoyageBoat.HullAndMast, VoyageBoat.RightSail, VoyageBoat.LeftSail,
            VoyageBoat.BrandWave, VoyageBoat.Flag };
        var pathsMatch = paths.Count == geometry.Length;
        for (var i = 0; i < Math.Min(paths.Count, geometry.Length); i++)
            pathsMatch &= Geometry.Parse(paths[i]).ToString(CultureInfo.InvariantCulture) ==
                geometry[i].ToString(CultureInfo.InvariantCulture);
        check(pathsMatch, "Animation no longer preserves the five original Logo SVG paths");

        // XOR keeps only where the two hulls differ, and the intersect limits that to x 500–1050,
        // y 0–545. An area under 0.01 means they match there.
        var protectedOriginal = Geometry.Combine(Geometry.Combine(VoyageBoat.HullAndMast,
            VoyageBoat.AnimatedHull, GeometryCombineMode.Xor, null),
            new RectangleGeometry(new Rect(500, 0, 550, 545)), GeometryCombineMode.Intersect, null);
        check(protectedOriginal.GetArea() < .01,
            "Animation changed the original Logo mast/deck/bow above the waterline");
        // Bundle(0)'s bindings must exist and lie inside the bundle's bounds.
        check(!VoyageDynamics.BundleBindings(0).Bounds.IsEmpty &&
            VoyageDynamics.Bundle(0).Bounds.Contains(VoyageDynamics.BundleBindings(0).Bounds),
            "Furled sail bindings are detached from the actual folded Logo cloth");

        var flagStable = true;
        // At both fixed points, FlagPoint must return the point exactly at all 96 phases from 0 to
        // 23.75. A point at x 600 must instead move more than 1 vertically between phases 0.1 and
        // 0.5.
        foreach (var point in new[] { new Point(717.657, 157.026), new Point(720.431, 211.947) })
        {
            for (var i = 0; i < 96; i++)
                flagStable &= VoyageDynamics.FlagPoint(point, i * .25) == point;
        }
        check(flagStable, "An original flag attachment moves with free-edge flutter");
        check(Math.Abs(VoyageDynamics.FlagPoint(new Point(600, 176), .1).Y -
            VoyageDynamics.FlagPoint(new Point(600, 176), .5).Y) > 1,
            "The flag free edge has no wind/flutter response");

        var minCamber = double.MaxValue;
        var maxCamber = double.MinValue;
        // For each side and opening, 49 phases from 0 to 24 must keep Head and Tack exactly equal
        // to the full sail at phase 0, with finite bounds under 250 × 330.
        foreach (var right in new[] { true, false })
        {
            var full = VoyageDynamics.Sail(right, 1, 0);
            foreach (var open in new[] { .15, .4, .75, 1.0 })
            {
                var headFixed = true;
                var bounded = true;
                for (var i = 0; i <= 48; i++)
                {
                    var phase = i * .5;
                    var sail = VoyageDynamics.Sail(right, open, phase);
                    headFixed &= sail.Head == full.Head && sail.Tack == full.Tack;
                    var bounds = VoyageDynamics.SailGeometry(right, open, phase).Bounds;
                    bounded &= !bounds.IsEmpty && double.IsFinite(bounds.Width) &&
                        bounds.Width < 250 && bounds.Height < 330;
                    // Camber is sampled only on the full right sail. Across phases its Belly.X
                    // must range over more than 10.
                    if (right && open == 1)
                    {
                        minCamber = Math.Min(minCamber, sail.Belly.X);
                        maxCamber = Math.Max(maxCamber, sail.Belly.X);
                    }
                }
                check(headFixed, "A mast attachment moved while cloth opened or took a gust");
                check(bounded, "Cloth geometry folded outside the rig");
            }
            // Phases 0.73 and 24.73 must give the same belly within 1e-6, so the wind loop repeats
            // every 24.
            var a = VoyageDynamics.Sail(right, 1, .73);
            var b = VoyageDynamics.Sail(right, 1, 24.73);
            check((a.Belly - b.Belly).Length < .000001, "Wind/cloth loop has a discontinuity");
        }
        check(maxCamber - minCamber > 10, "Full sails have no appreciable changing camber");
        var low = VoyageDynamics.Sail(true, .45, 0);
        var high = VoyageDynamics.Sail(true, 1, 0);
        // Shoulder and belly offsets from the fixed x values 760 and 774 are compared between
        // openings 0.45 and 1. The two ratios must differ by more than 0.08.
        var upperRatio = (low.Shoulder.X - 760) / (high.Shoulder.X - 760);
        var lowerRatio = (low.Belly.X - 774) / (high.Belly.X - 774);
        check(Math.Abs(upperRatio - lowerRatio) > .08, "Opening is only a uniform horizontal scale");

        var maxHeave = 0.0;
        var maxRoll = 0.0;
        var correlation = 1.0;
        foreach (var instability in new[] { 0.0, .5, 1.5 })
        {
            double sumHeave = 0, sumWater = 0, sumHeaveSq = 0, sumWaterSq = 0, sumHeaveWater = 0;
            // 240 samples with t stepping 0.1 from 0 to 23.9. For instability 0, w reaches π at t
            // = 4, and h reaches 2π at t = 12.
            for (var i = 0; i < 240; i++)
            {
                var t = i / 10.0;
                var w = (.75 + instability * .5) * Math.PI / 3 * t;
                var h = t * Math.PI / 6;
                var pose = VoyageDynamics.Pose(430, .64, w, h, instability);
                var left = VoyageDynamics.Water(324, w, h, 12, 480, 0, 1);
                var right = VoyageDynamics.Water(536, w, h, 12, 480, 0, 1);
                var water = (left + right) * .5;
                maxHeave = Math.Max(maxHeave, Math.Abs(pose.Heave));
                maxRoll = Math.Max(maxRoll, Math.Abs(pose.Roll));
                sumHeave += pose.Heave; sumWater += water;
                sumHeaveSq += pose.Heave * pose.Heave; sumWaterSq += water * water;
                sumHeaveWater += pose.Heave * water;
            }
            // Pearson correlation: (nΣxy − ΣxΣy) / √((nΣx² − (Σx)²)(nΣy² − (Σy)²)) with n = 240. A
            // constant heave makes the denominator zero and r NaN, which also fails the check.
            var r = (240 * sumHeaveWater - sumHeave * sumWater) /
                Math.Sqrt((240 * sumHeaveSq - sumHeave * sumHeave) * (240 * sumWaterSq - sumWater * sumWater));
            correlation = Math.Min(correlation, r);
            check(r > .84, "Hull heave no longer follows its visible waterline");
        }
        // Maxima are taken over all three instability levels.
        check(maxHeave < 8 && maxRoll <= 2.25, "Rigid hull response is excessively large");
        var middle = VoyageDynamics.Pose(430, .64, 0, .7, .5);
        var changedCycle = VoyageDynamics.Pose(430, .64, 1, .7, .5);
        check(Math.Abs(middle.Heave - changedCycle.Heave) +
            Math.Abs(middle.Roll - changedCycle.Roll) > .5,
            "Hull ignores a change in water phase");
        // An older parcel must be further astern and older. Opacity must be zero at 0 and near
        // zero just below π, so a parcel fades out and in across the wrap.
        var young = VoyageDynamics.Foam(.3, 0);
        var old = VoyageDynamics.Foam(.5, 0);
        check(old.Distance > young.Distance && old.Age > young.Age,
            "Foam is oscillating in place rather than being transported astern");
        check(VoyageDynamics.Foam(0, 0).Opacity == 0 &&
            VoyageDynamics.Foam(Math.PI - .000001, 0).Opacity < .000001,
            "A recycled foam parcel pops visibly");

        // At 0.18 s the sail must already be over 0.1 while travel and speed stay near zero. After
        // 2 more seconds speed must exceed 0.7.
        var governed = new VoyageMotion();
        governed.SetState(ConnectionState.Connecting, true);
        governed.Advance(.18);
        check(governed.Sail > .1 && governed.Travel < .001 && governed.Speed < .005,
            "Vessel accelerates before the sail receives wind");
        governed.Advance(2);
        check(governed.Speed > .7 && governed.Travel > .6,
            "Sail pressure did not produce departure");
        // Connected must switch Phase to Cruising at once, without waiting for the departure to
        // finish.
        governed.SetState(ConnectionState.Connected);
        check(governed.Phase == VoyagePhase.Cruising,
            "Animation is delaying the actual connected state");
        return new
        {
            pinnedMastAttachments = true,
            camberRange = maxCamber - minCamber,
            minimumWaveCorrelation = correlation,
            maximumHeave = maxHeave,
            maximumRoll = maxRoll,
            foamParcels = 12,
            foamTransport = true,
            pressureBeforeAcceleration = true
        };
    }

    /// <summary>
    /// Depth-first pre-order walk, yielded lazily. It sees only what is in the visual tree at the
    /// moment of enumeration.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var descendant in Descendants(child))
                yield return descendant;
        }
    }

    private static async Task<byte[]> SaveAsync(FrameworkElement element, string path)
    {
        // Yielding at Render priority lets pending layout and render work run, and UpdateLayout
        // then settles any remaining measure.
        await element.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        element.UpdateLayout();
        // Sizes are rounded up, and 96 DPI makes one pixel equal one device-independent unit.
        var width = (int)Math.Ceiling(element.ActualWidth);
        var height = (int)Math.Ceiling(element.ActualHeight);
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path)) encoder.Save(stream);
        // Pbgra32 uses 4 bytes per pixel, so the stride is width × 4 and the buffer holds the
        // whole bitmap.
        var pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        return pixels;
    }

    /// <summary>
    /// Mean absolute difference per byte over all four channels, from 0 to 255. If every byte
    /// differs by 1, the result is 1.0. b must be at least as long as a.
    /// </summary>
    internal static double Difference(byte[] a, byte[] b)
    {
        long total = 0;
        for (var i = 0; i < a.Length; i++)
            total += Math.Abs(a[i] - b[i]);
        return (double)total / a.Length;
    }

    /// <summary>
    /// Counts pixels whose blue, green and red differences sum to more than 24, ignoring alpha. It
    /// returns their share of the rectangle, with x2 and y2 exclusive.
    /// </summary>
    internal static double Regional(byte[] a, byte[] b, int x1, int y1, int x2, int y2)
    {
        var count = 0;
        for (var y = y1; y < y2; y++)
        for (var x = x1; x < x2; x++)
        {
            // The row stride is fixed at 440 pixels, so both buffers must come from 440-wide
            // captures.
            var i = (y * 440 + x) * 4;
            if (Math.Abs(a[i] - b[i]) + Math.Abs(a[i + 1] - b[i + 1]) + Math.Abs(a[i + 2] - b[i + 2]) > 24)
                count++;
        }
        return (double)count / ((x2 - x1) * (y2 - y1));
    }
}
