/*
 * Helpers that keep client data in owner-only locations on Unix. A path is rejected if it or any
 * ancestor is a symbolic link. Directories get owner read/write/execute, and files are created
 * fresh with owner read/write and flushed to disk.
 */
using System.IO;

namespace TellaDex.Mac;

internal static class PrivateFiles
{
    public static readonly UnixFileMode FileMode600 = UnixFileMode.UserWrite | UnixFileMode.UserRead;

    public static void CheckPath(string path)
    {
        // Walks from the full path up to the root and checks only the components that exist.
        for (string? current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || System.IO.Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("数据目录不能使用符号链接");
        }
    }

    public static void Directory(string path)
    {
        CheckPath(path);
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("仅在 Mac 上存储客户端数据");
        System.IO.Directory.CreateDirectory(path, FileMode600 | UnixFileMode.UserExecute);
        // The mode is set again explicitly because an existing directory keeps its previous mode
        // when CreateDirectory is called.
        File.SetUnixFileMode(path, FileMode600 | UnixFileMode.UserExecute);
    }

    public static async Task WriteNewAsync(string path, byte[] data, CancellationToken ct)
    {
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        CheckPath(path);
        // CreateNew fails if the file already exists, so an existing file is never overwritten.
        await using var file = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
            Options = FileOptions.WriteThrough | FileOptions.Asynchronous,
            UnixCreateMode = FileMode600
        });
        await file.WriteAsync(data, ct);
        await file.FlushAsync(ct);
        // Flush(true) asks the OS to push buffered data to the storage device.
        file.Flush(true);
    }
}
