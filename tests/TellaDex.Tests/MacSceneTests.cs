extern alias mac;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Media.Imaging;
using mac::TellaDex.Desktop;
using TellaDex.Contracts;

namespace TellaDex.Tests;

public class MacSceneTests
{
    /// <summary>
    /// One off-screen Avalonia session with Skia drawing; every scene is made and drawn on its
    /// thread.
    /// </summary>
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(MacSceneTests)));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    private static uint[] Draw(VoyageScene scene)
    {
        scene.Measure(new Size(660, 720));
        scene.Arrange(new Rect(0, 0, 660, 720));
        using var bitmap = new RenderTargetBitmap(new PixelSize(660, 720));
        bitmap.Render(scene);
        var pixels = new uint[660 * 720];
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { bitmap.CopyPixels(new PixelRect(0, 0, 660, 720), handle.AddrOfPinnedObject(), pixels.Length * 4, 660 * 4); }
        finally { handle.Free(); }
        return pixels;
    }

    [Fact]
    public void MacSceneSailsThroughTheVoyagePhases() => Session.Value.Dispatch(() =>
    {
        var scene = new VoyageScene(false);
        scene.SetState(ConnectionState.Connecting, false, "JP", false);
        scene.Advance(1);
        Assert.Equal(VoyagePhase.WinchingDelay, scene.Motion.Phase);
        scene.Advance(3);
        Assert.Equal(VoyagePhase.Departing, scene.Motion.Phase);
        scene.SetState(ConnectionState.Connected, false, "JP", false);
        scene.Advance(1);
        Assert.Equal(VoyagePhase.ArrivedHome, scene.Motion.Phase);
        scene.SetState(ConnectionState.Disconnected, false, null, false);
        scene.Advance(0.1);
        Assert.Equal(VoyagePhase.Returning, scene.Motion.Phase);
        // Reduced motion snaps straight to the end pose.
        scene.SetState(ConnectionState.Disconnected, false, null, true);
        Assert.Equal(VoyagePhase.MooredIdle, scene.Motion.Phase);
    }, CancellationToken.None).Wait();

    [Fact]
    public void MacSceneDrawsTheHarbourTheThemeAndTheDestination() => Session.Value.Dispatch(() =>
    {
        var scene = new VoyageScene(false);
        scene.SetState(ConnectionState.Disconnected, false, null, true);
        var day = Draw(scene);
        // Sky, sea, harbour, boat and waves: far more than a blank or single-fill canvas.
        Assert.True(day.Distinct().Count() > 200);
        scene.SetTheme(true);
        var night = Draw(scene);
        Assert.NotEqual(day[660 * 10 + 10], night[660 * 10 + 10]);
        // Arrived in Japan: the backdrop art from assets/scene is drawn above the sea.
        scene.SetTheme(false);
        scene.SetState(ConnectionState.Connected, false, null, true);
        var open = Draw(scene);
        scene.SetState(ConnectionState.Connected, false, "JP", true);
        var japan = Draw(scene);
        Assert.True(open.Zip(japan).Count(p => p.First != p.Second) > 1000);
    }, CancellationToken.None).Wait();
}
