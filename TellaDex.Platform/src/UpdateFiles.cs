using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TellaDex.Platform;

/// <summary>
/// A process identified by id and start time, so a reused id is never mistaken for it. Stored in
/// install-plan.json.
/// </summary>
public sealed record UpdateProcess(int Id, long StartedUtcTicks)
{
    public static UpdateProcess Capture(int processId)
    {
        using var process = Process.GetProcessById(processId);
        return new(processId, process.StartTime.ToUniversalTime().Ticks);
    }

    /// <summary>
    /// Returns once the process has exited, or at once when its id now belongs to another start.
    /// </summary>
    public async Task WaitForExitAsync(CancellationToken ct)
    {
        Process process;
        try { process = Process.GetProcessById(Id); }
        catch (ArgumentException) { return; }
        using (process)
        {
            try { if (process.StartTime.ToUniversalTime().Ticks != StartedUtcTicks) return; }
            catch (InvalidOperationException) { return; }
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// The update cache: one private job directory per download, named by a GUID, directly under the
/// cache root. Nothing here follows a link.
/// </summary>
public static class UpdateFiles
{
    /// <summary>Downloads and install jobs live here; the updater writes last-result.json here too.</summary>
    public static string CacheRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PipeIdentity.DataRoot, "Updates");

    /// <summary>Machine-wide, so only one install runs at a time.</summary>
    internal static string InstallLockName => @"Global\" + PipeIdentity.DataRoot + ".Update.Install";

    internal static string CreateJob(string cacheRoot)
    {
        MakePrivateDirectory(cacheRoot);
        var job = Path.Combine(Path.GetFullPath(cacheRoot), Guid.NewGuid().ToString("N"));
        MakePrivateDirectory(job);
        return job;
    }

    internal static void DeleteJob(string directory, string cacheRoot)
    {
        ValidateJob(directory, cacheRoot);
        if (Directory.Exists(directory)) DeleteOwnedTree(directory);
    }

    /// <summary>A job is a GUID-named direct child of the cache root with no link on its path.</summary>
    internal static void ValidateJob(string directory, string cacheRoot)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        if (!Guid.TryParseExact(Path.GetFileName(full), "N", out _) ||
            Path.GetDirectoryName(full) != Path.TrimEndingDirectorySeparator(Path.GetFullPath(cacheRoot)))
            throw new UpdateException("更新任务无效。");
        RejectLinks(full);
    }

    /// <summary>Walks from the path up to the root; parts that do not exist yet are skipped.</summary>
    internal static void RejectLinks(string path)
    {
        for (string? current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new UpdateException("更新文件路径不能使用链接。");
    }

    /// <summary>Creates the directory for the current user only: an owner-only ACL on Windows, mode 0700 elsewhere.</summary>
    internal static void MakePrivateDirectory(string path)
    {
        RejectLinks(path);
        if (OperatingSystem.IsWindows())
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            var directory = new DirectoryInfo(path);
            directory.Create(security);
            directory.SetAccessControl(security);
        }
        else
        {
            const UnixFileMode owner = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
            Directory.CreateDirectory(path, owner);
            File.SetUnixFileMode(path, owner);
        }
    }

    /// <summary>Resolves a relative path inside root. Rooted paths, drive or stream colons and ".." are refused.</summary>
    internal static string ChildPath(string root, string relative)
    {
        var parts = relative.Split('/', '\\');
        if (relative.Length == 0 || Path.IsPathRooted(relative) || relative.Contains(':') ||
            parts.Any(p => p is "" or "." or ".."))
            throw new UpdateException("更新文件路径无效。");
        var full = Path.GetFullPath(Path.Combine([root, .. parts]));
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new UpdateException("更新文件路径无效。");
        return full;
    }

    /// <summary>Deletes a tree this code created. Links inside are removed, never followed.</summary>
    internal static void DeleteOwnedTree(string path)
    {
        RejectLinks(path);
        Directory.Delete(path, true);
    }
}
