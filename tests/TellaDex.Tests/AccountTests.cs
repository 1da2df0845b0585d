/*
 * Runs the stub account service on a loopback port for each test and drives it through the desktop
 * AccountApi. Each test seeds one account, and its clients share a SecureStore in a temporary
 * folder, so sign-in, session restore, sign-out and service restarts can be checked across
 * separate client instances. Admin endpoints called over plain HTTP change plans and consent
 * between client calls. Research tests cover telemetry that is gated by consent and flushed to the
 * service or kept when sending fails.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using TellaDex.Platform;
using TellaDex.Stubs;

namespace TellaDex.Tests;

public sealed class AccountTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, which
    /// DisposeAsync deletes after stopping the service.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("telladex-account-").FullName;
    private WebApplication _service = null!;
    private Uri _address = null!;

    public async Task InitializeAsync() => (_service, _address) = await StartServiceAsync();

    public async Task DisposeAsync()
    {
        await _service.DisposeAsync();
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// Also used to restart the service in the middle of a test, so it must seed the account again
    /// each time.
    /// </summary>
    private static async Task<(WebApplication, Uri)> StartServiceAsync()
    {
        // Port 0 lets the OS choose a free port, and the real URL is read back from service.Urls
        // after StartAsync.
        var service = AccountService.Create("http://127.0.0.1:0");
        await service.StartAsync();
        var address = new Uri(service.Urls.First());
        using var http = new HttpClient { BaseAddress = address };
        (await http.PostAsJsonAsync("admin/users", new { email = "pilot@example.test", password = "正确密码" })).EnsureSuccessStatusCode();
        return (service, address);
    }

    /// <summary>
    /// Every client built here uses the same store path, so a session saved by one client is what
    /// the next client restores.
    /// </summary>
    private AccountApi Api() => new(_address, new SecureStore(Path.Combine(_directory, "store")), false);

    [Fact]
    public async Task SignInRefusesAWrongPasswordAndAcceptsTheRightOne()
    {
        using var api = Api();
        // The service's error code reaches the caller as ErrorCode on the thrown exception.
        var refused = await Assert.ThrowsAsync<AccountApiException>(() => api.LoginAsync("pilot@example.test", "错误密码", default));
        Assert.Equal("authentication_failed", refused.ErrorCode);
        var account = await api.LoginAsync("pilot@example.test", "正确密码", default);
        Assert.Equal("pilot@example.test", account.Email);
        // A new account has no plan: it may sign in but not connect.
        Assert.False(account.CanConnect);
    }

    [Fact]
    public async Task StoredSessionRestoresInANewClientUntilSignOut()
    {
        // The first client is disposed right after login, so the second client can only get the
        // account from the stored session.
        using (var first = Api()) await first.LoginAsync("pilot@example.test", "正确密码", default);
        using (var second = Api())
        {
            Assert.Equal("pilot@example.test", (await second.RestoreSessionAsync(default))!.Email);
            // Signing out by deactivating this device must also clear the stored session, which
            // the third client checks.
            await second.DeactivateCurrentDeviceAsync(default);
        }
        using var third = Api();
        // With nothing restored, an authenticated call such as GetDevicesAsync must throw instead
        // of sending an old token.
        Assert.Null(await third.RestoreSessionAsync(default));
        await Assert.ThrowsAsync<AccountApiException>(() => third.GetDevicesAsync(default));
    }

    [Fact]
    public async Task SessionTheServiceNoLongerKnowsIsDropped()
    {
        using (var api = Api()) await api.LoginAsync("pilot@example.test", "正确密码", default);
        // Stopping and restarting the service drops its in-memory sessions, while the client store
        // still holds the old token.
        await _service.DisposeAsync();
        (_service, _address) = await StartServiceAsync();
        using var restarted = Api();
        // The first restore must report the rejection. The null from the second restore shows that
        // the failed token was removed from the store.
        var dead = await Assert.ThrowsAsync<AccountApiException>(() => restarted.RestoreSessionAsync(default));
        Assert.Equal("authentication_failed", dead.ErrorCode);
        Assert.Null(await restarted.RestoreSessionAsync(default));
    }

    [Fact]
    public async Task DeviceProfileIsDownloadedOnlyOnceAPlanIsSet()
    {
        using var api = Api();
        var provisioner = new AccountDeviceProvisioner(api);
        var unpaid = await api.LoginAsync("pilot@example.test", "正确密码", default);
        // Before any plan is set the account cannot connect, and the provisioner reports "blocked"
        // without a profile.
        Assert.Equal("blocked", (await provisioner.PrepareAsync(unpaid, null, false, default)).State);

        using var http = new HttpClient { BaseAddress = _address };
        (await http.PostAsJsonAsync("admin/plan", new { email = "pilot@example.test", plan = "standard-monthly", profile = new { proxies = new[] { new { name = "东京" } } } })).EnsureSuccessStatusCode();
        // The account is fetched again because the login result still describes the account before
        // the plan was set.
        var paid = await api.GetAccountAsync(default);
        var prepared = await provisioner.PrepareAsync(paid, null, false, default);
        Assert.Equal("ready", prepared.State);
        Assert.Equal(paid.DeviceId, prepared.Device!.Id);
        Assert.Equal("东京", (string?)prepared.Profile!["proxies"]![0]!["name"]);
    }

    [Fact]
    public async Task SecureStoreRoundTripsWithoutPlainTextOnDisk()
    {
        var store = new SecureStore(Path.Combine(_directory, "secure"));
        var secret = Encoding.UTF8.GetBytes("{\"access_token\":\"明文令牌-0123456789\"}");
        await store.SaveAsync("oidc", secret, default);
        // A second store on the same path must decrypt what the first one wrote, so the round trip
        // goes through the files on disk and not through memory.
        Assert.Equal(secret, await new SecureStore(Path.Combine(_directory, "secure")).LoadAsync("oidc", default));
        foreach (var file in Directory.GetFiles(Path.Combine(_directory, "secure")))
            Assert.DoesNotContain("0123456789", Encoding.UTF8.GetString(await File.ReadAllBytesAsync(file)));
        // After Delete, loading the same key gives null instead of throwing.
        store.Delete("oidc");
        Assert.Null(await store.LoadAsync("oidc", default));
    }

    [Fact]
    public async Task ResearchIsCollectedOnlyWithConsentAndFlushedToTheService()
    {
        using var api = Api();
        await api.LoginAsync("pilot@example.test", "正确密码", default);
        // Consent is "none" at login, so research collection starts disabled.
        Assert.False(api.Research.Enabled);
        using var http = new HttpClient { BaseAddress = _address };
        (await http.PostAsJsonAsync("admin/consent", new { email = "pilot@example.test", granted = true })).EnsureSuccessStatusCode();
        // The consent arrives with the next heartbeat.
        await api.HeartbeatAsync(default);
        api.Research.Enqueue(new NativeObservation("native_connection_state", new Dictionary<string, string> { ["state"] = "connected" }));
        Assert.Equal(1, api.Research.Pending);
        // A successful flush returns true and empties the queue.
        Assert.True(await api.Research.FlushAsync(default));
        Assert.Equal(0, api.Research.Pending);
    }

    [Fact]
    public async Task FailedResearchFlushReturnsFalseAndKeepsTheEvents()
    {
        // The sender always throws, so every flush fails the way it would when the machine is
        // offline.
        using var research = new NativeResearch((_, _) => throw new HttpRequestException("offline"));
        // Granting the native_telemetry scope with version 1 is what allows Enqueue to accept the
        // event.
        research.UpdateConsent(new JsonObject { ["state"] = "granted", ["scopes"] = new JsonArray("native_telemetry"), ["version"] = 1L });
        research.Enqueue(new NativeObservation("native_connection_state", new Dictionary<string, string> { ["state"] = "connected" }));
        Assert.False(await research.FlushAsync(default));
        Assert.Equal(1, research.Pending);
    }
}
