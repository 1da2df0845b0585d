using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using TellaDex.Contracts;
using TellaDex.Host;
using TellaDex.Platform;
using TellaDex.Stubs;

namespace TellaDex.Tests;

/// <summary>
/// The host's operations through HostState.HandleAsync, against the account service stand-in on
/// 127.0.0.1 and a temporary data directory.
/// </summary>
public sealed class HostTests : IAsyncLifetime
{
    private readonly string _directory = Directory.CreateTempSubdirectory("telladex-host-").FullName;
    private WebApplication _service = null!;
    private HttpClient _admin = null!;

    public async Task InitializeAsync()
    {
        _service = AccountService.Create("http://127.0.0.1:0");
        await _service.StartAsync();
        _admin = new HttpClient { BaseAddress = new Uri(_service.Urls.First()) };
        (await _admin.PostAsJsonAsync("admin/users", new { email = "pilot@example.test", password = "正确密码" })).EnsureSuccessStatusCode();
    }

    public async Task DisposeAsync()
    {
        _admin.Dispose();
        await _service.DisposeAsync();
        Directory.Delete(_directory, true);
    }

    private HostState Host(Func<ConnectionMode, Action<string>, CancellationToken, Task>? resolveConflicts = null) =>
        new(_directory, new AccountApi(_admin.BaseAddress!, new SecureStore(_directory), false), resolveConflicts ?? ((_, _, _) => Task.CompletedTask));

    private static Task<ApiResponse> Send(HostState host, string operation, object? payload = null) =>
        host.HandleAsync(new ApiRequest { Operation = operation, Payload = JsonSerializer.SerializeToElement(payload, ContractJson.Options) }, CancellationToken.None);

    private static async Task SignInAsync(HostState host) =>
        Assert.True((await Send(host, "account.login", new { email = "pilot@example.test", password = "正确密码" })).Success);

    [Fact]
    public async Task ImportedProfileOffersItsRoutesForSelection()
    {
        using var host = Host();
        var imported = await Send(host, "import", new { profile = RoutesTests.Profile() });
        Assert.True(imported.Success, imported.Message);
        Assert.Contains(imported.Snapshot.Routes, route => route.Id == "Oregon 01");
        var selected = await Send(host, "routes.select", new { routeId = "Oregon 01" });
        Assert.Equal("Oregon 01", selected.Snapshot.Options.RouteId);
        // The next start of the host finds the imported profile and the choice again.
        using var restarted = Host();
        await restarted.InitializeAsync(CancellationToken.None);
        Assert.Equal(selected.Snapshot.Routes, restarted.Snapshot.Routes);
        Assert.Equal("Oregon 01", restarted.Snapshot.Options.RouteId);
    }

    [Fact]
    public async Task SignedInAccountIsRestoredByANewHostWithItsDeviceProfile()
    {
        (await _admin.PostAsJsonAsync("admin/plan", new { email = "pilot@example.test", plan = "standard-monthly", profile = RoutesTests.Profile() })).EnsureSuccessStatusCode();
        using (var first = Host()) await SignInAsync(first);
        using var second = Host();
        var restored = await Send(second, "account.restore");
        Assert.True(restored.Success, restored.Message);
        Assert.Equal("pilot@example.test", restored.Snapshot.Account?.Email);
        Assert.Equal("ready", restored.Snapshot.DeviceSetupState);
        Assert.Contains(restored.Snapshot.Routes, route => route.Id == "Tokyo 01");
    }

    [Fact]
    public async Task UsageRefreshAfterSignInReadsTheAccountUsage()
    {
        (await _admin.PostAsJsonAsync("admin/plan", new { email = "pilot@example.test", plan = "standard-monthly", profile = RoutesTests.Profile() })).EnsureSuccessStatusCode();
        using var host = Host();
        await SignInAsync(host);
        // The usage page's refresh button sends this operation.
        var refreshed = await Send(host, "account.restore");
        Assert.True(refreshed.Success, refreshed.Message);
        Assert.Equal("available", refreshed.Snapshot.Usage.State);
        Assert.NotNull(refreshed.Snapshot.Usage.UpdatedAt);
    }

    [Fact]
    public async Task SwitchAppliesTheChosenModeAndRoutingBeforeReconnecting()
    {
        (await _admin.PostAsJsonAsync("admin/plan", new { email = "pilot@example.test", plan = "standard-monthly", profile = RoutesTests.Profile() })).EnsureSuccessStatusCode();
        using var host = Host();
        await SignInAsync(host);
        var switched = await Send(host, "connection.switch", new { routeId = "Tokyo 01", region = "auto", routing = "server", mode = "tun" });
        Assert.True(switched.Success, switched.Message);
        Assert.Equal(new ConnectionOptions { Mode = ConnectionMode.Tun, RouteId = "Tokyo 01", Routing = "server" }, switched.Snapshot.Options);
    }

    [Fact]
    public async Task ConnectAgainWhilePlanningCancelsTheEarlierAttemptFirst()
    {
        (await _admin.PostAsJsonAsync("admin/plan", new { email = "pilot@example.test", plan = "standard-monthly", profile = RoutesTests.Profile() })).EnsureSuccessStatusCode();
        // Each attempt stays in planning (the proxy conflict check) until it is cancelled.
        var planning = new List<CancellationToken>();
        using var host = Host(async (_, _, token) => { lock (planning) planning.Add(token); await Task.Delay(Timeout.Infinite, token); });
        await SignInAsync(host);
        Assert.True((await Send(host, "connect")).Success);
        for (var i = 0; i < 500 && planning.Count < 1; i++) await Task.Delay(10);
        Assert.True((await Send(host, "connect")).Success);
        for (var i = 0; i < 500 && planning.Count < 2; i++) await Task.Delay(10);
        Assert.True(planning[0].IsCancellationRequested);
        Assert.True((await Send(host, "disconnect")).Success);
        Assert.Equal(ConnectionState.Disconnected, host.Snapshot.State);
    }

    [Fact]
    public async Task CreatedMeshRoomIsReadBackByMeshState()
    {
        using var host = Host();
        await SignInAsync(host);
        var created = await Send(host, "mesh.create", new { name = "舰队" });
        Assert.True(created.Success, created.Message);
        Assert.NotEqual("", created.Snapshot.Mesh.Room);
        var state = await Send(host, "mesh.state");
        Assert.Equal(created.Snapshot.Mesh.Room, state.Snapshot.Mesh.Room);
        Assert.True(state.Snapshot.Mesh.Owner);
    }

    [Fact]
    public async Task DiagnosticsFillTheSnapshotList()
    {
        using var host = Host();
        var response = await Send(host, "diagnostics");
        Assert.Contains(response.Snapshot.Diagnostics, item => item is { Name: "账户会话", State: "未登录" });
    }

    [Fact]
    public async Task MissingFieldsAndInvalidOptionsAreRefusedWithoutChangingState()
    {
        using var host = Host();
        Assert.Equal("request_invalid", (await Send(host, "account.login", new { })).ErrorCode);
        Assert.Equal("request_invalid", (await Send(host, "account.login")).ErrorCode);
        Assert.Equal("request_invalid", (await Send(host, "routes.select", new { })).ErrorCode);
        var refused = await Send(host, "connection.options", new ConnectionOptions { Mode = ConnectionMode.Tun, Routing = "everything" });
        Assert.Equal("routing_invalid", refused.ErrorCode);
        Assert.Equal(ConnectionMode.Proxy, refused.Snapshot.Options.Mode);
    }

    [Fact]
    public async Task ShutdownReleasesResourcesAndRefusesLaterRequests()
    {
        using var host = Host();
        var shutdown = await Send(host, "shutdown");
        Assert.True(shutdown.Success, shutdown.Message);
        Assert.False(shutdown.Snapshot.ResourcesActive);
        Assert.Equal("host_shutting_down", (await Send(host, "snapshot")).ErrorCode);
    }

    [Fact]
    public async Task PipeServerAnswersFramedRequestsUntilShutdown()
    {
        using var host = Host();
        var (server, client) = await PipePairAsync();
        using var _ = server; using var __ = client;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var serving = new HostServer(host).ServeAsync(server);
        var request = new ApiRequest { Operation = "snapshot", Payload = JsonSerializer.SerializeToElement<object?>(null) };
        await PipeWire.WriteAsync(client, request, timeout.Token);
        var response = await PipeWire.ReadAsync<ApiResponse>(client, timeout.Token);
        Assert.Equal(request.Id, response!.Id);
        Assert.Equal(Environment.ProcessId, response.Snapshot.HostProcessId);
        await PipeWire.WriteAsync(client, new ApiRequest { Operation = "shutdown", Payload = request.Payload }, timeout.Token);
        Assert.True((await PipeWire.ReadAsync<ApiResponse>(client, timeout.Token))!.Success);
        await serving.WaitAsync(timeout.Token);
    }

    /// <summary>
    /// A connected pipe pair on a fresh name (a Unix socket here), the transport the host serves.
    /// </summary>
    private static async Task<(NamedPipeServerStream Server, NamedPipeClientStream Client)> PipePairAsync()
    {
        var name = "telladex-test-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync(5000));
        return (server, client);
    }

    [Fact]
    public async Task PipeFramesCarryRequestsAndRejectBadLengths()
    {
        var (server, client) = await PipePairAsync();
        using var _ = server; using var __ = client;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var request = new ApiRequest { Operation = "account.login", Payload = JsonSerializer.SerializeToElement(new { email = "a@example.test", password = "密码" }, ContractJson.Options) };
        await PipeWire.WriteAsync(client, request, timeout.Token);
        var read = await PipeWire.ReadAsync<ApiRequest>(server, timeout.Token);
        Assert.Equal(request.Id, read!.Id);
        Assert.Equal("密码", read.Payload.GetProperty("password").GetString());

        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(prefix, PipeWire.MaxFrame + 1);
        await client.WriteAsync(prefix, timeout.Token);
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeWire.ReadAsync<ApiRequest>(server, timeout.Token));
        client.Dispose();
        Assert.Null(await PipeWire.ReadAsync<ApiRequest>(server, timeout.Token));
    }
}
