extern alias mac;
using mac::TellaDex.Desktop;
using TellaDex.Contracts;

namespace TellaDex.Tests;

public class MacSceneTests
{
    [Fact]
    public void MacSceneSailsThroughTheVoyagePhases()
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
    }
}
