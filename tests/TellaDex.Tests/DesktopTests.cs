extern alias mac;
using mac::TellaDex.Desktop;
using TellaDex.Contracts;
using TellaDex.Localization;

namespace TellaDex.Tests;

public class DesktopTests
{
    [Fact]
    public void BoatLeavesPortWhileConnectingAndReturnsOnDisconnect()
    {
        var motion = new VoyageMotion();
        motion.SetState(ConnectionState.Connecting, false);
        motion.Advance(4);
        Assert.Equal(VoyagePhase.Departing, motion.Phase);
        Assert.True(motion.Travel > 0.5);
        // A request stays out as the host moves on to Connecting.
        var requested = new VoyageMotion();
        requested.SetState(ConnectionState.Disconnected, true);
        requested.SetState(ConnectionState.Connecting, false);
        requested.Advance(4);
        Assert.Equal(VoyagePhase.Departing, requested.Phase);
        motion.SetState(ConnectionState.Connected, false);
        motion.Advance(1);
        Assert.Equal(VoyagePhase.ArrivedHome, motion.Phase);
        motion.SetState(ConnectionState.Disconnected, false);
        motion.Advance(0.1);
        Assert.Equal(VoyagePhase.Returning, motion.Phase);
        motion.Advance(10);
        Assert.Equal(VoyagePhase.MooredIdle, motion.Phase);
    }

    [Fact]
    public void FailedConnectBringsTheRequestedBoatHome()
    {
        var motion = new VoyageMotion();
        motion.SetState(ConnectionState.Disconnected, true);
        motion.Advance(3);
        motion.SetState(ConnectionState.Failed, true);
        motion.Advance(0.1);
        Assert.Equal(VoyagePhase.Returning, motion.Phase);
    }

    [Fact]
    public void UiTextTranslatesKnownKeysAndKeepsUnknownOnes()
    {
        try
        {
            UiText.Select(UiText.ResolveLanguage(null, "fr"));
            Assert.Equal("fr", UiText.Language);
            Assert.Equal("Langue", UiText.T("语言"));
            Assert.Equal("无此键", UiText.T("无此键"));
            Assert.Equal("Test des routes 2 / 6", UiText.Message("正在测试 2 / 6 条航线"));
            UiText.Select("en");
            Assert.Equal("Language", UiText.T("语言"));
            UiText.Select("zh");
            Assert.Equal("语言", UiText.T("语言"));
        }
        finally { UiText.Select("zh"); }
    }
}
