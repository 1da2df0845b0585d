using System.Security.Cryptography;

namespace TellaDex.Platform;

/// <summary>
/// One encrypted file per key in an owner-only directory. Windows protects each file with DPAPI
/// for the current user; elsewhere AES-GCM with a random key kept in a 0600 file of the directory.
/// Load returns a fresh array (callers zero it) or null when the key was never saved.
/// </summary>
public sealed class SecureStore {
    private const UnixFileMode Private = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private readonly string directory;

    public SecureStore(string directory) => this.directory = Path.GetFullPath(directory);

    public async Task<byte[]?> LoadAsync(string key, CancellationToken ct) {
        string path = FilePath(key);
        if (!File.Exists(path)) return null;
        var sealedBytes = await File.ReadAllBytesAsync(path, ct);
        return Unprotect(sealedBytes);
    }

    public async Task SaveAsync(string key, byte[] data, CancellationToken ct) {
        string path = FilePath(key);
        Prepare();
        var sealedBytes = Protect(data);
        // Written beside the target and moved over it, so a reader never sees half a file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            await using (var file = Create(temporary)) {
                await file.WriteAsync(sealedBytes, ct);
                file.Flush(true);
            }
            File.Move(temporary, path, true);
        } finally {
            File.Delete(temporary);
        }
    }

    /// <summary>A key never saved, even before the directory exists, is already deleted.</summary>
    public void Delete(string key) {
        string path = FilePath(key);
        if (Directory.Exists(directory)) File.Delete(path);
    }

    /// <summary>
    /// Keys are plain names such as "oidc" or "ui-preferences"; anything that could leave the
    /// directory is refused.
    /// </summary>
    private string FilePath(string key) {
        if (key.Length is 0 or > 64 || !key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new ArgumentException("存储键名无效。", nameof(key));
        return Path.Combine(directory, key + ".bin");
    }

    private void Prepare() {
        if (OperatingSystem.IsWindows()) {
            Directory.CreateDirectory(directory);
            return;
        }
        Directory.CreateDirectory(directory, Private | UnixFileMode.UserExecute);
        File.SetUnixFileMode(directory, Private | UnixFileMode.UserExecute);
    }

    private static FileStream Create(string path) => new(path, new FileStreamOptions {
        Mode = FileMode.CreateNew,
        Access = FileAccess.Write,
        Share = FileShare.None,
        Options = FileOptions.Asynchronous,
        UnixCreateMode = OperatingSystem.IsWindows() ? null : Private
    });

    private byte[] Protect(byte[] data) {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        // Layout: 12-byte nonce, 16-byte tag, then the cipher text.
        var result = new byte[28 + data.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, 12));
        using var aes = new AesGcm(Key(true)!, 16);
        aes.Encrypt(result.AsSpan(0, 12), data, result.AsSpan(28), result.AsSpan(12, 16));
        return result;
    }

    private byte[] Unprotect(byte[] sealedBytes) {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Unprotect(sealedBytes, null, DataProtectionScope.CurrentUser);
        var key = Key(false) ?? throw new CryptographicException("本机加密密钥缺失，无法读取已保存的数据。");
        if (sealedBytes.Length < 28) throw new CryptographicException("已保存的数据已损坏。");
        var data = new byte[sealedBytes.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(sealedBytes.AsSpan(0, 12), sealedBytes.AsSpan(28), sealedBytes.AsSpan(12, 16), data);
        return data;
    }

    /// <summary>
    /// The key file is created once with mode 0600; a lost key makes earlier files unreadable.
    /// </summary>
    private byte[]? Key(bool create) {
        string path = Path.Combine(directory, ".key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        if (!create) return null;
        var key = RandomNumberGenerator.GetBytes(32);
        try {
            using var file = Create(path);
            file.Write(key);
            file.Flush(true);
            return key;
        } catch (IOException) when (File.Exists(path)) {
            // Another writer created it first; its key wins.
            return File.ReadAllBytes(path);
        }
    }
}
