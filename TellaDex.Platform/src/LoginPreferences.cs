using System.Security.Cryptography;
using System.Text.Json;

namespace TellaDex.Platform;

/// <summary>
/// The Desktop's sign-in choices: the remembered e-mail, the password only while RememberPassword
/// is on, and auto-login.
/// </summary>
public sealed class LoginPreferences {
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public bool RememberPassword { get; set; }
    public bool AutoLogin { get; set; }
}

/// <summary>
/// Keeps LoginPreferences in the encrypted store under "login-preferences"; nothing saved yet
/// loads as the defaults.
/// </summary>
public sealed class LoginPreferencesStore {
    private const string Key = "login-preferences";
    private readonly SecureStore store;

    public LoginPreferencesStore(SecureStore store) => this.store = store;

    public async Task<LoginPreferences> LoadAsync(CancellationToken ct) {
        var bytes = await store.LoadAsync(Key, ct);
        if (bytes is null) return new LoginPreferences();
        try { return JsonSerializer.Deserialize<LoginPreferences>(bytes) ?? new LoginPreferences(); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public async Task SaveAsync(LoginPreferences preferences, CancellationToken ct) {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(preferences);
        try { await store.SaveAsync(Key, bytes, ct); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
