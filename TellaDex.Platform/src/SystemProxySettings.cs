/*
 * Reads and writes the current user's system proxy in two places: four values under the HKCU
 * Internet Settings key, and WinINet's per-connection options for the default connection. Read
 * captures both into a SystemProxyState. Write restores the registry values, deleting any marked
 * absent, then sets the connection options and tells running applications to reload. Both WinINet
 * calls go through Exchange, which lays an array of Option structs out in unmanaged memory.
 * ProxyJournal keeps the before and applied states of a takeover in these same shapes.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TellaDex.Platform;

/// <summary>One Internet Settings registry value; Exists false means the value is absent.</summary>
internal sealed record ProxyRegistryValue(bool Exists, RegistryValueKind Kind, string? Text, int? Number);

/// <summary>WinINet's per-connection proxy options; Flags are PROXY_TYPE_* bits.</summary>
internal sealed record ProxyConnectionSettings(uint Flags, string? ProxyServer, string? ProxyBypass, string? AutoConfigUrl);

/// <summary>The four registry values by name (ProxyEnable, ProxyServer, ProxyOverride, AutoConfigURL) and the live connection options.</summary>
internal sealed record SystemProxyState(IReadOnlyDictionary<string, ProxyRegistryValue> Values, ProxyConnectionSettings Connection);

internal interface ISystemProxySettings
{
    SystemProxyState Read();

    void Write(ProxyConnectionSettings connection, IReadOnlyDictionary<string, ProxyRegistryValue> values);
}

/// <summary>What a system proxy takeover changed, so it can be undone after a crash, with the
/// owner and core that held it.</summary>
internal sealed record ProxyJournal : CoreRuntimeJournal
{
    public IReadOnlyDictionary<string, ProxyRegistryValue> Before { get; init; } = new Dictionary<string, ProxyRegistryValue>();
    public IReadOnlyDictionary<string, ProxyRegistryValue> Applied { get; init; } = new Dictionary<string, ProxyRegistryValue>();
    /// <summary>Null together with AppliedConnection in journals that predate connection options.</summary>
    public ProxyConnectionSettings? BeforeConnection { get; init; }
    public ProxyConnectionSettings? AppliedConnection { get; init; }
}

/// <summary>
/// The current user's system proxy: HKCU Internet Settings plus WinINet's options for the LAN
/// connection, which running applications are told to reload after a write. Windows only.
/// </summary>
internal sealed class WindowsProxySettings : ISystemProxySettings
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private static readonly string[] Names = ["ProxyEnable", "ProxyServer", "ProxyOverride", "AutoConfigURL"];
    private const int PerConnectionOption = 75, SettingsChanged = 39, Refresh = 37;
    // INTERNET_PER_CONN_FLAGS, _PROXY_SERVER, _PROXY_BYPASS, _AUTOCONFIG_URL.
    private static readonly int[] Options = [1, 2, 3, 4];

    public SystemProxyState Read()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var values = new Dictionary<string, ProxyRegistryValue>(StringComparer.Ordinal);
        using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
        {
            foreach (var name in Names)
            {
                // DoNotExpandEnvironmentNames keeps expandable strings exactly as stored, so
                // writing them back gives the same text. When the key is missing, every value
                // comes out with Exists false.
                var value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // Only one of Text and Number is set, according to the stored type. For example, a
                // DWORD ProxyEnable of 1 becomes (true, DWord, null, 1).
                values[name] = value is null ? new ProxyRegistryValue(false, RegistryValueKind.None, null, null)
                    : new ProxyRegistryValue(true, key!.GetValueKind(name), value as string, value as int?);
            }
        }
        var items = Query();
        // The items come back in the order of Options, so index 0 is the flags and 1 to 3 are the
        // server, bypass and autoconfig strings.
        return new SystemProxyState(values, new ProxyConnectionSettings((uint)items[0].Number, Text(items[1]), Text(items[2]), Text(items[3])));

        static string? Text(Option option)
        {
            // A zero pointer means WinINet holds no string for that option. Otherwise the string
            // is copied and its memory is released with GlobalFree, even if the copy throws.
            if (option.Text == 0) return null;
            try { return Marshal.PtrToStringUni(option.Text); }
            finally { GlobalFree(option.Text); }
        }
    }

    public void Write(ProxyConnectionSettings connection, IReadOnlyDictionary<string, ProxyRegistryValue> values)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
        {
            foreach (var name in Names)
            {
                // The dictionary must hold all four names; a missing one makes the indexer throw
                // before anything is written.
                var value = values[name];
                // Passing false makes deleting an already absent value a no-op. DWORD values are
                // written from Number, defaulting to 0, and every other kind from Text, defaulting
                // to empty.
                if (!value.Exists) key.DeleteValue(name, false);
                else key.SetValue(name, value.Kind == RegistryValueKind.DWord ? value.Number ?? 0 : value.Text ?? "", value.Kind);
            }
        }
        // A null string is passed to WinINet as a zero pointer. Every non-zero pointer is freed in
        // the finally block below.
        var texts = new[] { connection.ProxyServer, connection.ProxyBypass, connection.AutoConfigUrl }.Select(text => text is null ? 0 : Marshal.StringToHGlobalUni(text)).ToArray();
        try
        {
            // Flags go first, then one option per string, paired with ids 2 to 4 through i + 1.
            // This matches the order of the texts array.
            var items = new[] { new Option { Id = Options[0], Number = (int)connection.Flags } }
                .Concat(texts.Select((text, i) => new Option { Id = Options[i + 1], Text = text })).ToArray();
            Exchange(items, set: true);
        }
        finally { foreach (var text in texts) if (text != 0) Marshal.FreeHGlobal(text); }
        // These two notices are sent only after both the registry and the connection options are
        // written.
        InternetSetOption(0, SettingsChanged, 0, 0);
        InternetSetOption(0, Refresh, 0, 0);
    }

    private static Option[] Query() => Exchange(Options.Select(id => new Option { Id = id }).ToArray(), set: false);

    /// <summary>Passes the options to WinINet for the default connection and reads them back.</summary>
    private static Option[] Exchange(Option[] items, bool set)
    {
        var size = Marshal.SizeOf<Option>();
        // Each item occupies one slot of the buffer, Marshal.SizeOf<Option>() bytes apart.
        var buffer = Marshal.AllocHGlobal(size * items.Length);
        try
        {
            for (var i = 0; i < items.Length; i++) Marshal.StructureToPtr(items[i], buffer + i * size, false);
            // Connection stays zero, which selects the default connection. Failed is never read.
            var list = new OptionList { Size = Marshal.SizeOf<OptionList>(), Count = items.Length, Options = buffer };
            var length = list.Size;
            if (!(set ? InternetSetOption(0, PerConnectionOption, ref list, length) : InternetQueryOption(0, PerConnectionOption, ref list, ref length)))
            {
                // With no arguments, Win32Exception picks up the error code that SetLastError =
                // true keeps from the failed call.
                throw new Win32Exception();
            }
            // On a query, WinINet fills the value fields in place, so the items are read back from
            // the same buffer.
            return Enumerable.Range(0, items.Length).Select(i => Marshal.PtrToStructure<Option>(buffer + i * size)).ToArray();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct OptionList
    {
        public int Size;
        public nint Connection;
        public int Count;
        public int Failed;
        public nint Options;
    }

    // INTERNET_PER_CONN_OPTIONW in its 64-bit layout: the value union starts at offset 8.
    [StructLayout(LayoutKind.Explicit)]
    private struct Option
    {
        [FieldOffset(0)] public int Id;
        /// <summary>
        /// Number and Text share offset 8; each option uses only one of them.
        /// </summary>
        [FieldOffset(8)] public int Number;
        [FieldOffset(8)] public nint Text;
    }

    [DllImport("wininet", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "InternetQueryOptionW")]
    private static extern bool InternetQueryOption(nint handle, int option, ref OptionList list, ref int length);

    [DllImport("wininet", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "InternetSetOptionW")]
    private static extern bool InternetSetOption(nint handle, int option, ref OptionList list, int length);

    /// <summary>
    /// This pointer overload sends the refresh notices, which carry no buffer.
    /// </summary>
    [DllImport("wininet", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "InternetSetOptionW")]
    private static extern bool InternetSetOption(nint handle, int option, nint buffer, int length);

    [DllImport("kernel32")]
    private static extern nint GlobalFree(nint memory);
}
