/*
 * Tests the release updater against a local feed served by ReleaseFeed. InitializeAsync publishes
 * a 9.9.0 release with random package bytes, a SHA256SUMS.txt and an update.json listing, then
 * points the static ReleaseUpdates.Feed at it. xUnit calls InitializeAsync before each test and
 * DisposeAsync after it, so each test has its own temp root and feed. UpdatePolicyTests separately
 * checks that installing is blocked while connected.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using TellaDex.Contracts;
using TellaDex.Platform;
using TellaDex.Stubs;

namespace TellaDex.Tests;

public sealed class UpdatesTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own temp root, holding both the cache and the feed folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("telladex-updates-").FullName;
    private WebApplication? feed;
    private string Cache => Path.Combine(root, "cache");
    private string Folder => Path.Combine(root, "feed", "downloads", "windows");

    /// <summary>Publishes 9.9.0 (setup, portable zip, SHA256SUMS.txt) to the stand-in feed.</summary>
    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "9.9.0"));
        feed = await ReleaseFeed.StartAsync(Path.Combine(root, "feed"));
        ReleaseUpdates.Feed = new($"{feed.Urls.First()}/downloads/windows/update.json");
        var files = new Dictionary<string, byte[]>
        {
            ["TellaDex-9.9.0-Windows-x64-Setup.exe"] = RandomNumberGenerator.GetBytes(40_000),
            ["TellaDex-9.9.0-Windows-x64-Portable.zip"] = RandomNumberGenerator.GetBytes(70_000),
        };
        // Each line is a lowercase hex SHA-256, two spaces and a file name. The list is built
        // before the dictionary gains this entry, so it never lists itself.
        files["SHA256SUMS.txt"] = Encoding.UTF8.GetBytes(string.Concat(files.Select(f => $"{Convert.ToHexStringLower(SHA256.HashData(f.Value))}  {f.Key}\n")));
        foreach (var (name, bytes) in files) await File.WriteAllBytesAsync(Path.Combine(Folder, "9.9.0", name), bytes);
        // Each asset's size and sha256 digest match the bytes written to disk, and its URL points
        // at the local feed.
        var assets = files.Select(f => new
        {
            name = f.Key, size = f.Value.Length, digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(f.Value)),
            state = "uploaded", browser_download_url = $"{feed.Urls.First()}/downloads/windows/9.9.0/{f.Key}"
        });
        await File.WriteAllBytesAsync(Path.Combine(Folder, "update.json"), JsonSerializer.SerializeToUtf8Bytes(new[]
        {
            new { draft = false, tag_name = "v9.9.0", prerelease = false, body = "更新说明", assets }
        }));
    }

    public async Task DisposeAsync()
    {
        if (feed != null) await feed.DisposeAsync();
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task FindsTheNewerReleaseAndDownloadsItsPackage()
    {
        using var updates = new ReleaseUpdates();
        var found = await updates.CheckAsync(ReleaseVersion.Parse("1.0.0")!, false);
        Assert.Equal("9.9.0", found.Update!.Version.ToString());
        var download = await updates.DownloadAsync(found.Update, UpdatePackageKind.Portable, Cache);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Folder, "9.9.0", found.Update.Portable.Name)), File.ReadAllBytes(download.PackagePath));
        // The package lands in its own subdirectory directly under the cache.
        Assert.Equal(Cache, Path.GetDirectoryName(download.Directory));
    }

    [Fact]
    public async Task PackageWhoseHashDoesNotMatchIsRejectedAndDiscarded()
    {
        using var updates = new ReleaseUpdates();
        var release = (await updates.CheckAsync(ReleaseVersion.Parse("1.0.0")!, false)).Update!;
        // Same size, other bytes: only the hash tells them apart.
        await File.WriteAllBytesAsync(Path.Combine(Folder, "9.9.0", release.Installer.Name), new byte[release.Installer.Bytes]);
        // The same-size file with the wrong bytes is refused with this message, and the cache must
        // then be empty.
        var refused = await Assert.ThrowsAsync<UpdateException>(() => updates.DownloadAsync(release, UpdatePackageKind.Installer, Cache));
        Assert.Equal("更新包校验失败，已丢弃下载；请重试。", refused.Message);
        Assert.Empty(Directory.GetFileSystemEntries(Cache));
    }
}

public class UpdatePolicyTests
{
    [Fact]
    public void InstallIsRefusedWhileConnected()
    {
        // A default snapshot allows install, and only the Connected state changes the answer here.
        Assert.True(UpdatePolicy.CanInstall(new ClientSnapshot(), false));
        Assert.False(UpdatePolicy.CanInstall(new ClientSnapshot { State = ConnectionState.Connected }, false));
    }
}
