/*
 * Installs a downloaded client update in two processes. In the running client, PrepareAsync checks
 * the job directory and target, copies the target's manifest-verified updater into the job
 * directory and writes install-plan.json beside it; Launch then starts that copy with the plan
 * path. The updater calls RunAsync, which rechecks the plan, takes a named single-instance lock,
 * waits for the desktop and host processes to exit, confirms the original TellaDex.exe is
 * unchanged, verifies the package, and then either swaps in an extracted portable tree or runs the
 * setup program silently. Each outcome goes to last-result.json under the cache root, which
 * ReadResultAsync returns once and deletes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace TellaDex.Platform;

public static class UpdateInstallation
{
    /// <summary>
    /// Per-user uninstall subkey; its InstallLocation value is the only thing read from it.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{65B9AEB3-C8E6-4E9D-A1DB-6D317659FD8A}_is1";

    /// <summary>
    /// Either registry view counts: the first InstallLocation that resolves to the same full path
    /// as target, ignoring case and a trailing separator, makes it Installer. A missing key, a
    /// non-string value or no match gives Portable.
    /// </summary>
    public static UpdatePackageKind DetectKind(string target)
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            using var key = hive.OpenSubKey(UninstallKey);
            if (key?.GetValue("InstallLocation") is not string installed) continue;
            var actual = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installed));
            var requested = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
            if (string.Equals(actual, requested, StringComparison.OrdinalIgnoreCase)) return UpdatePackageKind.Installer;
        }
        return UpdatePackageKind.Portable;
    }

    /// <summary>
    /// Returns the plan path that Launch expects; it throws UpdateException before writing anything
    /// if the release is not newer or the install kind changed since download.
    /// </summary>
    public static async Task<string> PrepareAsync(DownloadedUpdate download, string target, UpdateProcess host, CancellationToken ct)
    {
        UpdateFiles.ValidateJob(download.Directory, UpdateFiles.CacheRoot);
        target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        UpdateFiles.RejectLinks(target);
        // The current version comes from TellaDex.exe's ProductVersion, so a missing or unparsable
        // version stops preparation.
        var current = ExecutableVersion(Path.Combine(target, "TellaDex.exe"));
        if (download.Release.Version.CompareTo(current) <= 0) throw new UpdateException("更新版本不高于当前版本，已停止安装。");
        // The download was fetched for one kind; comparing with a fresh DetectKind rejects a
        // target that was installed or moved since then.
        if (download.Kind != DetectKind(target)) throw new UpdateException("客户端安装位置已改变，请重新下载更新。");
        var sourceUpdater = Path.Combine(target, "TellaDex.Updater.exe");
        // The updater that is copied must have exactly one matching entry in the target's own
        // file-manifest.json, so a replaced updater is not staged.
        await VerifyManifestFileAsync(target, "TellaDex.Updater.exe", ct).ConfigureAwait(false);
        var stagedUpdater = Path.Combine(download.Directory, "TellaDex.Updater.exe");
        UpdateFiles.RejectLinks(stagedUpdater);
        File.Copy(sourceUpdater, stagedUpdater, true);
        // The plan records the original exe's version and hash so RunAsync can detect a client
        // changed after this point, plus both process handles it must wait for.
        var plan = new UpdateInstallPlan
        {
            Target = target,
            Version = download.Release.Version.ToString(),
            OriginalVersion = current.ToString(),
            OriginalExeSha256 = await HashAsync(Path.Combine(target, "TellaDex.exe"), ct).ConfigureAwait(false),
            Kind = download.Kind,
            PackageName = download.Release.Asset(download.Kind).Name,
            Bytes = download.Release.Asset(download.Kind).Bytes,
            Sha256 = download.Release.Asset(download.Kind).Sha256,
            Desktop = UpdateProcess.Capture(Environment.ProcessId),
            Host = host
        };
        var planPath = Path.Combine(download.Directory, "install-plan.json");
        UpdateFiles.RejectLinks(planPath);
        await File.WriteAllBytesAsync(planPath, JsonSerializer.SerializeToUtf8Bytes(plan), ct).ConfigureAwait(false);
        return planPath;
    }

    /// <summary>
    /// Starts the staged updater copy rather than the one in the target, so the target tree can be
    /// renamed or overwritten while it runs. The process handle is released at once; nothing waits
    /// for the updater.
    /// </summary>
    public static void Launch(string planPath)
    {
        var directory = Path.GetDirectoryName(planPath)!;
        UpdateFiles.ValidateJob(directory, UpdateFiles.CacheRoot);
        var startInfo = new ProcessStartInfo(Path.Combine(directory, "TellaDex.Updater.exe")) {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = directory
        };
        startInfo.ArgumentList.Add(planPath);
        using var process = Process.Start(startInfo) ?? throw new UpdateException("更新安装程序未能启动，请重试。");
    }

    /// <summary>
    /// Updater entry point. Returns 0 when installed, 3010 when the setup program reports that a
    /// restart is needed, and 2 on any failure, which is caught here rather than thrown.
    /// </summary>
    public static async Task<int> RunAsync(string planPath)
    {
        string? root = null;
        UpdateInstallPlan? plan = null;
        var replaced = false;
        string? rollbackPath = null;
        Semaphore? installLock = null;
        try
        {
            root = Path.GetDirectoryName(Path.GetFullPath(planPath));
            UpdateFiles.ValidateJob(root!, UpdateFiles.CacheRoot);
            // Only a file named install-plan.json directly inside a valid job directory is
            // accepted; anything over 16384 bytes is rejected before parsing.
            if (Path.GetFileName(planPath) != "install-plan.json") throw new UpdateException("更新任务无效。");
            UpdateFiles.RejectLinks(planPath);
            if (new FileInfo(planPath).Length > 16384) throw new UpdateException("更新任务过大。");
            plan = JsonSerializer.Deserialize<UpdateInstallPlan>(await File.ReadAllBytesAsync(planPath).ConfigureAwait(false)) ?? throw new UpdateException("更新任务无效。");
            ValidatePlan(plan);
            // With an initial count of 1, createdNew is false whenever another process already has
            // this name open, so the run is refused even if that semaphore is free. WaitOne(0)
            // never blocks.
            installLock = new Semaphore(1, 1, UpdateFiles.InstallLockName, out var createdNew);
            if (!createdNew || !installLock.WaitOne(0)) throw new UpdateException("另一个更新安装正在执行。");
            // Both waits share one token that cancels after 60 seconds.
            using (var waitCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                await Task.WhenAll(plan.Desktop.WaitForExitAsync(waitCancellation.Token), plan.Host.WaitForExitAsync(waitCancellation.Token)).ConfigureAwait(false);
            // Recomputed after the processes exit, so a client changed or updated after
            // PrepareAsync stops the run before anything is touched.
            if (await HashAsync(Path.Combine(plan.Target, "TellaDex.exe"), CancellationToken.None).ConfigureAwait(false) != plan.OriginalExeSha256 ||
                ExecutableVersion(Path.Combine(plan.Target, "TellaDex.exe")).CompareTo(ReleaseVersion.Parse(plan.OriginalVersion)) != 0)
                throw new UpdateException("原客户端已经改变，请重新检查更新。");
            // From here on the desktop and host processes have exited, so a failure path
            // relaunches the client, but only if TellaDex.exe still has the original hash.
            replaced = true;
            var packagePath = UpdateFiles.ChildPath(root!, plan.PackageName);
            {
                await using var stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
                // plan.Sha256 passed IsHash, so it is uppercase like Convert.ToHexString's output
                // and an exact comparison works.
                if (stream.Length != plan.Bytes || Convert.ToHexString(await SHA256.HashDataAsync(stream).ConfigureAwait(false)) != plan.Sha256)
                    throw new UpdateException("安装前校验失败，原客户端已保留。");
                // Rewound because hashing read to the end. The portable path extracts from this
                // same open stream, so the bytes that were hashed are the bytes extracted.
                stream.Position = 0;
                if (plan.Kind == UpdatePackageKind.Portable)
                {
                    rollbackPath = await ReplacePortableAsync(stream, plan.Target, plan.Version, CancellationToken.None).ConfigureAwait(false);
                }
                else
                {
                    // Rechecked here because the registry entry could have changed after
                    // ValidatePlan and the process waits.
                    if (DetectKind(plan.Target) != UpdatePackageKind.Installer) throw new UpdateException("原安装记录已改变。");
                    var startInfo = new ProcessStartInfo(packagePath) { UseShellExecute = false, WorkingDirectory = root! };
                    foreach (var argument in InstallerArguments(plan.Target, Path.Combine(root!, "install.log"))) startInfo.ArgumentList.Add(argument);
                    using var process = Process.Start(startInfo) ?? throw new UpdateException("安装程序未能启动。");
                    await process.WaitForExitAsync().ConfigureAwait(false);
                    // 3010 is the value passed through /RESTARTEXITCODE. The run stops here
                    // without checking the payload or starting the client, and the finally
                    // releases the lock.
                    if (process.ExitCode == 3010)
                    {
                        await WriteResultAsync(new UpdateResult(plan.Version, "restart_required", DateTimeOffset.UtcNow)).ConfigureAwait(false);
                        return 3010;
                    }
                    if (process.ExitCode != 0) throw new UpdateException("安装程序未完成，请重试。");
                    // exactFiles is false, so the installed directory may hold files the manifest
                    // does not list, but every listed file must match.
                    await ValidatePayloadAsync(plan.Target, plan.Version, false, CancellationToken.None).ConfigureAwait(false);
                }
            }

            await WriteResultAsync(new UpdateResult(plan.Version, "installed", DateTimeOffset.UtcNow)).ConfigureAwait(false);
            // The update stands, so the portable backup of the previous install goes; a failure
            // to delete it leaves it in place and does not undo the update.
            if (rollbackPath is not null) try { UpdateFiles.DeleteOwnedTree(rollbackPath); } catch { }
            // Nulling it leaves nothing for the catch or finally to release if StartClient throws.
            installLock.Dispose();
            installLock = null;
            StartClient(plan.Target);
            return 0;
        }
        catch
        {
            try
            {
                // Roll back only if the backup still holds the original TellaDex.exe. The failed
                // tree is moved aside first, so the target name is free for the backup.
                if (rollbackPath is not null && plan is not null && await HashAsync(Path.Combine(rollbackPath, "TellaDex.exe"), CancellationToken.None).ConfigureAwait(false) == plan.OriginalExeSha256)
                {
                    // The failed tree gets a random sibling name so the target name is free for
                    // the backup.
                    var failed = Path.Combine(Path.GetDirectoryName(plan.Target)!, ".telladex-failed-" + Guid.NewGuid().ToString("N"));
                    Directory.Move(plan.Target, failed);
                    // If restoring the backup fails, the failed tree goes back under the target
                    // name. The rethrow is swallowed by the outer catch, so the failure result is
                    // still written.
                    try { Directory.Move(rollbackPath, plan.Target); } catch { Directory.Move(failed, plan.Target); throw; }
                }
            }
            catch { }
            // A plan that never parsed is recorded with an empty version.
            try { await WriteResultAsync(new UpdateResult(plan?.Version ?? "", "failed", DateTimeOffset.UtcNow)).ConfigureAwait(false); } catch { }
            installLock?.Dispose();
            installLock = null;
            // Restarts the client only when this run already waited out the processes and the exe
            // at the target still hashes to the original, whether untouched or restored. Any error
            // here is ignored.
            try { if (replaced && plan is not null && await HashAsync(Path.Combine(plan.Target, "TellaDex.exe"), CancellationToken.None).ConfigureAwait(false) == plan.OriginalExeSha256) StartClient(plan.Target); }
            catch { }
            return 2;
        }
        finally { installLock?.Dispose(); }
    }

    /// <summary>
    /// Setup switches: silent with no message boxes, no automatic reboot, a needed restart reported
    /// as exit code 3010 (which RunAsync checks), the target as install directory, and a log in the
    /// job directory.
    /// </summary>
    public static string[] InstallerArguments(string target, string log) => ["/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/RESTARTEXITCODE=3010", "/SP-", $"/DIR={target}", $"/LOG={log}"];

    /// <summary>
    /// Rejects any plan that PrepareAsync could not have written, because the updater reads the
    /// plan back from disk.
    /// </summary>
    static void ValidatePlan(UpdateInstallPlan plan)
    {
        var desired = ReleaseVersion.Parse(plan.Version);
        var current = ReleaseVersion.Parse(plan.OriginalVersion);
        // For a version printed as 1.4.0, an installer plan must name
        // "TellaDex-1.4.0-Windows-x64-Setup.exe".
        var expectedPackage = $"TellaDex-{desired}-Windows-x64-{(plan.Kind == UpdatePackageKind.Installer ? "Setup.exe" : "Portable.zip")}";
        // The package name is derived from the version and kind, so the plan cannot point at
        // another file in the job directory. Bytes must be between 1 and the release maximum, both
        // process ids must be positive, and both hashes must be 64 uppercase hex digits.
        if (desired is null || current is null || desired.CompareTo(current) <= 0 || !Enum.IsDefined(plan.Kind) || plan.PackageName != expectedPackage ||
            plan.Bytes is <= 0 or > ReleaseUpdates.MaximumPackageBytes || plan.Desktop.Id <= 0 || plan.Host.Id <= 0 ||
            !IsHash(plan.Sha256) || !IsHash(plan.OriginalExeSha256))
            throw new UpdateException("更新任务校验失败。");
        // Target must already be in normalized full form. A relative path, a trailing separator or
        // a drive root, which has no parent, fails.
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(plan.Target));
        if (target != plan.Target || Path.GetDirectoryName(target) is null || !File.Exists(Path.Combine(target, "TellaDex.Host.exe")) || !File.Exists(Path.Combine(target, "file-manifest.json")))
            throw new UpdateException("原客户端目录不完整。");
        UpdateFiles.RejectLinks(target);
    }

    /// <summary>
    /// Extracts into a random sibling of target, checks it, then swaps directories by renaming. On
    /// success it returns the backup of the old tree, and the caller owns that backup.
    /// </summary>
    public static async Task<string> ReplacePortableAsync(Stream archive, string target, string version, CancellationToken ct)
    {
        target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        UpdateFiles.RejectLinks(target);
        var parent = Path.GetDirectoryName(target) ?? throw new UpdateException("便携版目录无效。");
        var stage = Path.Combine(parent, ".telladex-update-" + Guid.NewGuid().ToString("N"));
        var backup = Path.Combine(parent, ".telladex-previous-" + Guid.NewGuid().ToString("N"));
        UpdateFiles.MakePrivateDirectory(stage);
        var movedOriginal = false;
        var movedNew = false;
        try
        {
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Read, true))
            {
                // For version 1.4.0 the prefix is "TellaDex-1.4.0-Windows-x64/", so the entry
                // "TellaDex-1.4.0-Windows-x64/bin/a.dll" lands at stage\bin\a.dll.
                var prefix = $"TellaDex-{version}-Windows-x64/";
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                // Between 1 and 4096 entries are accepted.
                if (zip.Entries.Count > 4096 || zip.Entries.Count == 0) throw new UpdateException("便携包文件数量无效。");
                foreach (var entry in zip.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    // Every entry must sit under the prefix. The upper 16 bits of
                    // ExternalAttributes hold a Unix mode, where 0xA000 marks a symlink, and 0x400
                    // is the Windows reparse-point attribute; either one rejects the archive.
                    if (!entry.FullName.StartsWith(prefix, StringComparison.Ordinal) || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0)
                        throw new UpdateException("便携包包含不安全的文件。");
                    var relative = entry.FullName[prefix.Length..];
                    // The prefix folder entry itself maps to the stage root and is skipped.
                    if (relative.Length == 0 && entry.FullName.EndsWith('/')) continue;
                    if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(UpdateFiles.ChildPath(stage, relative.TrimEnd('/'))); continue; }
                    // Because of short-circuiting, total grows only for unique entries within the
                    // 512 MiB per-file cap. The declared sizes together may not pass 1 GiB.
                    if (!seen.Add(relative) || entry.Length < 0 || entry.Length > 536870912 || (total += entry.Length) > 1073741824)
                        throw new UpdateException("便携包文件重复或超过大小限制。");
                    var destination = UpdateFiles.ChildPath(stage, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    await using var input = entry.Open();
                    // CreateNew makes a second write to the same path fail rather than overwrite.
                    await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    var buffer = new byte[65536];
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) != 0)
                    {
                        // Guards the bytes actually decompressed against the declared entry
                        // length, so an entry cannot expand past the size already counted.
                        if (output.Length + read > entry.Length) throw new UpdateException("便携包解压大小异常。");
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    }
                    if (output.Length != entry.Length) throw new UpdateException("便携包文件大小不一致。");
                }
            }
            // exactFiles is true: the staged tree must hold exactly the manifest's files plus the
            // manifest itself.
            await ValidatePayloadAsync(stage, version, true, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Both moves are renames within one parent. The second validation runs on the final
            // location with no cancellation.
            Directory.Move(target, backup);
            movedOriginal = true;
            Directory.Move(stage, target);
            movedNew = true;
            await ValidatePayloadAsync(target, version, true, CancellationToken.None).ConfigureAwait(false);
            // The backup is kept, not deleted; RunAsync uses it to roll back and deletes it once
            // the update stands.
            return backup;
        }
        catch
        {
            // The moves are undone in reverse, so target ends up holding the original tree again.
            if (movedNew) Directory.Move(target, stage);
            if (movedOriginal) Directory.Move(backup, target);
            throw;
        }
        finally
        {
            // After a successful swap the stage name no longer exists. After a rollback it holds
            // the new tree, which is deleted here.
            if (Directory.Exists(stage)) UpdateFiles.DeleteOwnedTree(stage);
        }
    }

    /// <summary>
    /// The manifest is a JSON array of objects with path, bytes and sha256. Each listed file must
    /// match its size and hash, with hash case ignored.
    /// </summary>
    public static async Task ValidatePayloadAsync(string directory, string version, bool exactFiles, CancellationToken ct)
    {
        UpdateFiles.RejectLinks(directory);
        var manifestPath = Path.Combine(directory, "file-manifest.json");
        UpdateFiles.RejectLinks(manifestPath);
        if (new FileInfo(manifestPath).Length > 2 * 1024 * 1024) throw new UpdateException("文件清单过大。");
        using var manifest = JsonDocument.Parse(await File.ReadAllBytesAsync(manifestPath, ct));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in manifest.RootElement.EnumerateArray())
        {
            var path = item.GetProperty("path").GetString()!;
            // Paths are compared ignoring case. Listing the manifest itself counts as invalid,
            // which keeps the exactFiles count of seen.Count + 1 correct.
            if (!seen.Add(path) || path == "file-manifest.json") throw new UpdateException("文件清单重复。");
            var file = UpdateFiles.ChildPath(directory, path);
            if (new FileInfo(file).Length != item.GetProperty("bytes").GetInt64() ||
                !string.Equals(await HashAsync(file, ct), item.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("安装文件校验失败。");
        }
        // These four names are checked against the manifest set, so each is also size- and
        // hash-verified.
        foreach (var required in new[] { "TellaDex.exe", "TellaDex.Host.exe", "TellaDex.Updater.exe", "release-info.json" })
            if (!seen.Contains(required)) throw new UpdateException("更新包缺少必需文件。");
        // Counts files in all subdirectories. For example, 40 manifest entries require exactly 41
        // files on disk.
        if (exactFiles && Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Length != seen.Count + 1)
            throw new UpdateException("更新包包含未登记文件。");
        // The version string must match exactly, and both executables' ProductVersion must parse
        // to the same version.
        using var info = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(directory, "release-info.json"), ct));
        if (info.RootElement.GetProperty("version").GetString() != version ||
            info.RootElement.GetProperty("platform").GetString() != "win-x64" ||
            info.RootElement.GetProperty("minimumWindowsBuild").GetInt32() > Environment.OSVersion.Version.Build ||
            ExecutableVersion(Path.Combine(directory, "TellaDex.exe")).CompareTo(ReleaseVersion.Parse(version)) != 0 ||
            ExecutableVersion(Path.Combine(directory, "TellaDex.Host.exe")).CompareTo(ReleaseVersion.Parse(version)) != 0)
            throw new UpdateException("更新包版本或系统要求不匹配。");
    }

    static async Task VerifyManifestFileAsync(string directory, string name, CancellationToken ct)
    {
        var manifestPath = Path.Combine(directory, "file-manifest.json");
        UpdateFiles.RejectLinks(manifestPath);
        if (new FileInfo(manifestPath).Length > 2 * 1024 * 1024) throw new UpdateException("客户端文件清单无效。");
        using var manifest = JsonDocument.Parse(await File.ReadAllBytesAsync(manifestPath, ct));
        // Path matching here is ordinal and case-sensitive, and exactly one entry must match.
        var items = manifest.RootElement.EnumerateArray().Where(e => e.GetProperty("path").GetString() == name).ToArray();
        if (items.Length != 1 || !string.Equals(items[0].GetProperty("sha256").GetString(), await HashAsync(UpdateFiles.ChildPath(directory, name), ct), StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("更新组件校验失败，请重新取得完整客户端。");
    }

    /// <summary>
    /// Uppercase only, matching Convert.ToHexString.
    /// </summary>
    static bool IsHash(string value) => value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    static ReleaseVersion ExecutableVersion(string path) => ReleaseVersion.Parse(FileVersionInfo.GetVersionInfo(path).ProductVersion) ?? throw new UpdateException("客户端版本信息无效。");
    static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        UpdateFiles.RejectLinks(path);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
    }
    static void StartClient(string target)
    {
        var info = new ProcessStartInfo(Path.Combine(target, "TellaDex.exe")) { UseShellExecute = false, WorkingDirectory = target };
        using var process = Process.Start(info) ?? throw new UpdateException("新版客户端未能启动。");
    }
    /// <summary>
    /// Writes to a temporary file and then moves it over the result file, so a reader sees either
    /// the old or the new complete JSON.
    /// </summary>
    static async Task WriteResultAsync(UpdateResult result)
    {
        UpdateFiles.MakePrivateDirectory(UpdateFiles.CacheRoot);
        var path = Path.Combine(UpdateFiles.CacheRoot, "last-result.json");
        UpdateFiles.RejectLinks(path);
        var temp = Path.Combine(UpdateFiles.CacheRoot, Guid.NewGuid().ToString("N") + ".tmp");
        await File.WriteAllBytesAsync(temp, JsonSerializer.SerializeToUtf8Bytes(result));
        File.Move(temp, path, true);
    }
    /// <summary>
    /// Each result is returned once because the file is deleted after reading. A missing file or
    /// one over 4096 bytes gives null.
    /// </summary>
    public static async Task<UpdateResult?> ReadResultAsync()
    {
        var path = Path.Combine(UpdateFiles.CacheRoot, "last-result.json");
        UpdateFiles.RejectLinks(path);
        if (!File.Exists(path) || new FileInfo(path).Length > 4096) return null;
        var result = JsonSerializer.Deserialize<UpdateResult>(await File.ReadAllBytesAsync(path));
        File.Delete(path);
        return result;
    }
}
