/*
 * Tests desktop logic that runs without a window: the boat animation's phases, the scene layout
 * across window heights, UI language selection, request and reply framing over a named pipe, and
 * the rule for when updates may install. The voyage types come from the assembly under the mac
 * alias, while HostClient is bound by a using alias to the TellaDex.Desktop namespace referenced
 * without it.
 */
extern alias mac;
using System.IO.Pipes;
using mac::TellaDex.Desktop;
using TellaDex.Contracts;
using TellaDex.Localization;
using TellaDex.Platform;
using HostClient = TellaDex.Desktop.HostClient;

namespace TellaDex.Tests;

public class DesktopTests
{
    [Fact]
    public void BoatLeavesPortWhileConnectingAndReturnsOnDisconnect()
    {
        var motion = new VoyageMotion();
        // A host that reports Connecting is enough to send the boat out, with no request from the
        // user.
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
        // Once connected, a single step of 1 brings the boat to ArrivedHome.
        motion.SetState(ConnectionState.Connected, false);
        motion.Advance(1);
        Assert.Equal(VoyagePhase.ArrivedHome, motion.Phase);
        // A disconnect turns the boat back at once, and a long enough step moors it.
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
        // A failure ends the voyage even though the request flag is still true.
        motion.SetState(ConnectionState.Failed, true);
        motion.Advance(0.1);
        Assert.Equal(VoyagePhase.Returning, motion.Phase);
    }

    [Fact]
    public void VoyageLayoutKeepsTheWaterAboveTheConnectButtonAndSailsTheBoatOut()
    {
        // Heights from 400 to 960 lie on both sides of the 540 to 760 range where Create blends
        // its two layouts, and the action area always starts 100 above the bottom.
        for (var height = 400; height <= 960; height += 40)
        {
            var moored = VoyageLayout.Create(height, height - 100, 0);
            // This holds for any tall value because Create caps the waterline at actionTop - 32.
            Assert.True(moored.Waterline + 20 < height - 100);
            // A full trip moves the centre left by 40 + 26 * tall compared with the moored boat.
            Assert.True(VoyageLayout.Create(height, height - 100, 1).Center < moored.Center);
        }
    }

    [Fact]
    public void UiTextTranslatesKnownKeysAndKeepsUnknownOnes()
    {
        // UiText keeps the chosen language in static state, so the finally block puts Chinese back
        // for other tests.
        try
        {
            UiText.Select(UiText.ResolveLanguage(null, "fr"));
            Assert.Equal("fr", UiText.Language);
            Assert.Equal("Langue", UiText.T("语言"));
            // A key with no translation comes back unchanged, and Message keeps the numbers of a
            // sentence it translates.
            Assert.Equal("无此键", UiText.T("无此键"));
            Assert.Equal("Test des routes 2 / 6", UiText.Message("正在测试 2 / 6 条航线"));
            UiText.Select("en");
            Assert.Equal("Language", UiText.T("语言"));
            UiText.Select("zh");
            Assert.Equal("语言", UiText.T("语言"));
        }
        finally { UiText.Select("zh"); }
    }

    [Fact]
    public async Task HostClientExchangesFramesAndReusesItsConnection()
    {
        // A fresh name on each run keeps this pipe from meeting a leftover or parallel server.
        var name = "telladex-test-" + Guid.NewGuid().ToString("N");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // One server instance only: a second request must travel on the first connection.
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync(timeout.Token);
            var seen = new List<string>();
            // The loop ends when ReadAsync returns null, which happens after the client is
            // disposed. It records each operation with the JSON kind of its payload, so a null
            // argument shows as Null.
            while (await PipeWire.ReadAsync<ApiRequest>(server, timeout.Token) is { } request)
            {
                seen.Add(request.Operation + ":" + request.Payload.ValueKind);
                // The reply to mesh.leave carries another id so that the client's id check can be
                // tested.
                var id = request.Operation == "mesh.leave" ? "other" : request.Id;
                await PipeWire.WriteAsync(server, new ApiResponse { Id = id, Success = true, Snapshot = new ClientSnapshot { State = ConnectionState.Connected } }, timeout.Token);
            }
            return seen;
        });
        // Disposing the client is what ends the server loop above.
        using (var client = new HostClient(name))
        {
            Assert.True((await client.InvokeAsync("snapshot", null, timeout.Token)).Success);
            var created = await client.InvokeAsync("mesh.create", new { name = "周末" }, timeout.Token);
            Assert.Equal(ConnectionState.Connected, created.Snapshot.State);
            // A reply to another request is refused as a broken connection.
            await Assert.ThrowsAsync<IOException>(() => client.InvokeAsync("mesh.leave", null, timeout.Token));
        }
        // All three requests arrived over the single connection, including the one whose reply the
        // client refused.
        Assert.Equal(["snapshot:Null", "mesh.create:Object", "mesh.leave:Null"], await serving);
    }

    [Fact]
    public void UpdatesInstallOnlyWhileNothingIsConnected()
    {
        var idle = new ClientSnapshot();
        // The second argument blocks installation even when the snapshot is idle.
        Assert.True(UpdatePolicy.CanInstall(idle, false));
        Assert.False(UpdatePolicy.CanInstall(idle, true));
        // An active connection, active resources or any mesh state each block installation on
        // their own.
        Assert.False(UpdatePolicy.CanInstall(idle with { State = ConnectionState.Connecting, ResourcesActive = true }, false));
        Assert.False(UpdatePolicy.CanInstall(idle with { ResourcesActive = true }, false));
        Assert.False(UpdatePolicy.CanInstall(idle with { Mesh = new MeshStatus(State: "已连接") }, false));
    }
}
