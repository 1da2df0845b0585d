using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TellaDex.Platform;

/// <summary>Exclusive publication and descriptor-free resume paths for received files.</summary>
internal static class FileInbox
{
    private static readonly Guid Downloads = new("374DE290-123F-4565-9164-39C4925E467B");

    internal static string DefaultDirectory()
    {
        // macOS: ~/Downloads/TellaDex.
        if (!OperatingSystem.IsWindows()) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TellaDex");
        // The returned buffer must be freed even on failure, which the finally block does.
        var result = SHGetKnownFolderPath(Downloads, 0, IntPtr.Zero, out var path);
        try
        {
            if (result != 0) Marshal.ThrowExceptionForHR(result);
            return Path.Combine(Marshal.PtrToStringUni(path)!, "TellaDex");
        }
        finally
        {
            Marshal.FreeCoTaskMem(path);
        }
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(in Guid id, uint flags,
        IntPtr token, out IntPtr path);

    internal static string Publish(string temp, string folder, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        // Tries the name itself, then "stem (1).ext" through "stem (9999).ext", so "report.pdf"
        // becomes "report (1).pdf".
        for (var i = 0; i < 10000; i++)
        {
            var destination = Path.Combine(folder, i == 0 ? name : $"{stem} ({i}){extension}");
            try
            {
                // Move without overwrite never replaces an existing file. The filter swallows only
                // collisions; other errors propagate.
                File.Move(temp, destination);
                return Path.GetFileName(destination);
            }
            catch (IOException) when (File.Exists(destination) || Directory.Exists(destination))
            {
            }
        }
        throw new IOException("No available file name");
    }

    /// <summary>App-private staging under the configured folder. A reparse point is never followed.</summary>
    internal static string Staging(string folder)
    {
        var staging = Path.Combine(folder, ".telladex-incoming");
        Directory.CreateDirectory(staging);
        // Checked after creation, so a pre-existing link at this path is rejected rather than
        // used.
        if ((File.GetAttributes(staging) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Invalid staging directory");
        return staging;
    }

    /// <summary>Resume identified by a hash of attribution scope, peer, source key, safe name and
    /// exact size. The source changes when bytes or metadata do, so mismatch cannot resume.
    /// A reparse-point staging location is an invariant violation.</summary>
    internal static string ResumePath(string folder, string scope, string peer, string key,
        string name, long size)
    {
        // Expired parts are swept before a resume file is looked up.
        Recover(folder);
        // NUL separators keep field boundaries distinct, so ("ab","c") and ("a","bc") hash
        // differently. The 64 hex characters match the shape Recover accepts.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            scope + "\0" + peer + "\0" + key + "\0" + name + "\0" + size)));
        var candidate = Path.Combine(Staging(folder), ".telladex-resume-" + digest + ".part");
        if (File.Exists(candidate) && (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Invalid resume file");
        return candidate;
    }

    /// <summary>Bounded startup cleanup: only staging and its known suffixes are touched, each
    /// shape must match exactly, and a fresh resume is never deleted.</summary>
    internal static void Recover(string folder)
    {
        var staging = Path.Combine(folder, ".telladex-incoming");
        if (!Directory.Exists(staging) || (File.GetAttributes(staging) & FileAttributes.ReparsePoint) != 0) return;
        foreach (var file in Directory.EnumerateFiles(staging, ".telladex-*.part"))
        {
            var name = Path.GetFileName(file);
            // The wildcard matches loosely, so exact length and hex checks decide which files
            // qualify.
            var resume = name.StartsWith(".telladex-resume-", StringComparison.Ordinal)
                && name.Length == ".telladex-resume-".Length + 64 + ".part".Length
                && name[".telladex-resume-".Length..][..64].All(Uri.IsHexDigit);
            if (!resume && !(name.Length == ".telladex-".Length + 32 + ".part".Length && Guid.TryParseExact(name[".telladex-".Length..][..32], "N", out _)))
                continue;
            try
            {
                // Resume parts are kept for 7 days and other parts for 10 minutes. Reparse points
                // are never deleted, and a per-file failure skips only that file.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0
                    && File.GetLastWriteTimeUtc(file) < (resume ? DateTime.UtcNow.AddDays(-7) : DateTime.UtcNow.AddMinutes(-10)))
                    File.Delete(file);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
