namespace TellaDex.Platform;

/// <summary>
/// A private folder for one core session, <c>&lt;root&gt;/runtime/session-&lt;32 hex&gt;</c>, holding its
/// configuration. Dispose deletes it; a folder left behind by a crash is deleted on the next start
/// through the runtime journal or RecoverLanWorkspaces.
/// </summary>
public sealed class RuntimeWorkspace : IDisposable
{
    private const string Prefix = "session-";
    private readonly string _runtimeRoot;
    private bool _deleted;

    public RuntimeWorkspace(string root)
    {
        _runtimeRoot = Path.Combine(Path.GetFullPath(root), "runtime");
        DirectoryPath = Path.Combine(_runtimeRoot, Prefix + Guid.NewGuid().ToString("N"));
        ConfigurationPath = Path.Combine(DirectoryPath, "config.json");
        UpdateFiles.MakePrivateDirectory(_runtimeRoot);
        UpdateFiles.MakePrivateDirectory(DirectoryPath);
    }

    public string DirectoryPath { get; }

    /// <summary>JSON, which the core reads as YAML.</summary>
    public string ConfigurationPath { get; }

    public async Task WriteConfigurationAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        RejectRedirectedPath(ConfigurationPath);
        // CreateNew never writes through an existing file; the file is owner-only off Windows and
        // inherits the folder's owner-only ACL on Windows.
        await using var file = new FileStream(ConfigurationPath, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
            Options = FileOptions.WriteThrough | FileOptions.Asynchronous,
            UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite
        });
        await file.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await file.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Throws an IOException when the path or any existing folder above it is a link or junction.</summary>
    public static void RejectRedirectedPath(string path) => UpdateFiles.RejectLinks(path);

    /// <summary>
    /// Deletes a session folder only when it is a direct child of runtimeRoot named like one this
    /// class creates; links inside are removed, never followed. A missing folder is already gone.
    /// </summary>
    public static void DeleteOwnedDirectory(string directory, string runtimeRoot)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var name = Path.GetFileName(full);
        if (Path.GetDirectoryName(full) != Path.TrimEndingDirectorySeparator(Path.GetFullPath(runtimeRoot))
            || !name.StartsWith(Prefix, StringComparison.Ordinal) || !Guid.TryParseExact(name[Prefix.Length..], "N", out _))
        {
            throw new IOException("运行目录不属于本客户端会话，已拒绝删除");
        }
        if (Directory.Exists(full)) UpdateFiles.DeleteOwnedTree(full);
    }

    /// <summary>Deletes the session folders a LAN share left behind under &lt;data&gt;/sharing.</summary>
    public static void RecoverLanWorkspaces(string dataDirectory)
    {
        var root = Path.Combine(Path.GetFullPath(dataDirectory), "sharing", "runtime");
        if (!Directory.Exists(root)) return;
        RejectRedirectedPath(root);
        foreach (var directory in Directory.EnumerateDirectories(root, Prefix + "*")) DeleteOwnedDirectory(directory, root);
    }

    /// <summary>May throw IOException; a later call tries again.</summary>
    public void Dispose()
    {
        if (_deleted) return;
        DeleteOwnedDirectory(DirectoryPath, _runtimeRoot);
        _deleted = true;
    }
}
