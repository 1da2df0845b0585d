using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TellaDex.Mac;

/// <summary>
/// The root helper that points the macOS network services' HTTP, HTTPS and SOCKS proxies at the
/// local core, and the SystemConfiguration access MacTun uses for DNS. The twin of MacTun's helper:
/// a journal under /private/var/run is written before any value changes, and every value still
/// equal to what was applied is restored when the core or the app is gone.
/// </summary>
internal static class MacProxy
{
    const string Root = "/private/var/run";
    [DllImport("libSystem.B.dylib")] static extern uint geteuid();

    /// <summary>
    /// Path is an SCPreferences path such as /NetworkServices/&lt;id&gt;/Proxies. Applied and Before are
    /// plist XML documents; Before is null when the path held no value.
    /// </summary>
    internal sealed record Entry(string Path, string Applied, string? Before);
    internal sealed record Journal(int Helper, long HelperStart, int Core, long CoreStart, int Parent, long ParentStart, Entry[] Proxies);

    /// <summary>
    /// Helper is the authorized helper process; Directory holds its journal and the status file
    /// the unprivileged app reads.
    /// </summary>
    internal sealed class Lease(Task<int> helper, string directory)
    {
        public Task<int> Helper { get; } = helper;
        public string Directory { get; } = directory;
    }

    /// <summary>
    /// Start ticks guard against a reused pid. Any failure, such as a process that is gone, reads
    /// as not alive.
    /// </summary>
    public static bool Alive(int pid, long startTicksUtc)
    {
        try { using var process = Process.GetProcessById(pid); return process.StartTime.ToUniversalTime().Ticks == startTicksUtc; }
        catch { return false; }
    }

    /// <summary>
    /// Runs this executable with the arguments as root behind the macOS administrator prompt and
    /// completes when it exits. Each argument is single-quoted for the shell, so none is
    /// interpreted; a cancelled prompt completes with a non-zero code.
    /// </summary>
    public static async Task<int> AuthorizeAsync(string[] args)
    {
        var command = string.Join(' ', new[] { Environment.ProcessPath! }.Concat(args).Select(a => "'" + a.Replace("'", "'\\''") + "'"));
        var start = new ProcessStartInfo("/usr/bin/osascript") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-e");
        start.ArgumentList.Add("do shell script \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" with administrator privileges");
        using var process = Process.Start(start) ?? throw new IOException("无法请求管理员授权");
        _ = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null); _ = process.StandardError.BaseStream.CopyToAsync(Stream.Null);
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    public static Task<int> RecoverAsync() => AuthorizeAsync(["--recover-proxies"]);

    /// <summary>
    /// Starts the helper for this core and returns at once; WaitReadyAsync follows its status.
    /// </summary>
    public static Lease BeginEnable(Process core, int port)
    {
        if (!OperatingSystem.IsMacOS() || geteuid() == 0) throw new PlatformNotSupportedException("请以普通用户打开客户端");
        var token = Guid.NewGuid().ToString("N");
        using var parent = Process.GetCurrentProcess();
        var helper = AuthorizeAsync(["--proxy-helper", parent.Id.ToString(), parent.StartTime.ToUniversalTime().Ticks.ToString(), token,
            core.Id.ToString(), core.StartTime.ToUniversalTime().Ticks.ToString(), port.ToString()]);
        return new Lease(helper, Path.Combine(Root, "telladex-proxy-" + token));
    }

    public static async Task WaitReadyAsync(Lease lease, CancellationToken ct)
    {
        // Polls every 100 ms. A helper that has exited, or that reports failure, ends the wait.
        while (ReadStatus(lease) != "ready")
        {
            if (lease.Helper.IsCompleted || ReadStatus(lease) == "failed") throw new IOException("系统代理未能启用。已有代理启用时，请先断开它");
            await Task.Delay(100, ct);
        }
    }

    /// <summary>
    /// starting, ready, failed or restored. Before the helper has written anything the status is
    /// starting, and once the helper has exited and removed its directory it is restored.
    /// </summary>
    public static string ReadStatus(Lease lease)
    {
        try { return File.ReadAllText(Path.Combine(lease.Directory, "status")).Trim(); }
        catch (IOException) { return lease.Helper.IsCompleted ? "restored" : "starting"; }
        catch (UnauthorizedAccessException) { return "starting"; }
    }

    /// <summary>
    /// Exit codes: 10 not macOS or not root, 11 bad arguments, 13 another proxy already enabled
    /// or no network service, 14 the run directory already exists.
    /// </summary>
    public static async Task<int> RunHelperAsync(string[] args)
    {
        // --proxy-helper parent parentStartTicks token core coreStartTicks port
        int parent = 0, core = 0, port = 0; long parentStart = 0, coreStart = 0;
        var recover = args is ["--recover-proxies"];
        if (!recover && (args is not ["--proxy-helper", _, _, _, _, _, _] || !int.TryParse(args[1], out parent) || parent < 2 || !long.TryParse(args[2], out parentStart)
            || !Regex.IsMatch(args[3], "^[a-f0-9]{32}$") || !int.TryParse(args[4], out core) || core < 2 || !long.TryParse(args[5], out coreStart)
            || !int.TryParse(args[6], out port) || port is < 1024 or > 65535)) return 11;
        if (!OperatingSystem.IsMacOS() || geteuid() != 0) return 10;
        // FileShare.None keeps a second helper or a recovery run out while this one holds the lock.
        using var globalLock = new FileStream(Path.Combine(Root, "telladex-mac-proxy.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (recover)
        {
            foreach (var run in System.IO.Directory.EnumerateDirectories(Root, "telladex-proxy-*"))
                if (ValidDirectory(run) && File.Exists(Path.Combine(run, "journal.json")) && ReadJournal(run) is var orphan && !Alive(orphan.Helper, orphan.HelperStart))
                {
                    Restore(run, orphan);
                    DeleteRuntime(run);
                }
            return 0;
        }
        if (!Alive(parent, parentStart) || !Alive(core, coreStart)) return 11;
        var directory = Path.Combine(Root, "telladex-proxy-" + args[3]);
        if (System.IO.Directory.Exists(directory)) return 14;
        PrivateFiles.Directory(directory);
        // Mode 755, so the app can read the status file.
        File.SetUnixFileMode(directory, PrivateFiles.FileMode600 | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        Journal? journal = null;
        try
        {
            using (var prefs = new Preferences())
            {
                var entries = prefs.Capture(port, false);
                if (entries.Length == 0 || entries.Any(e => ProxyEnabled(e.Before))) { Status(directory, "failed"); return 13; }
                using (var self = Process.GetCurrentProcess()) journal = new Journal(self.Id, self.StartTime.ToUniversalTime().Ticks, core, coreStart, parent, parentStart, entries);
                // The originals are on record before any value changes, so a crash before Commit
                // still leaves them for --recover-proxies.
                WriteJournal(directory, journal);
                foreach (var entry in entries) prefs.Set(entry.Path, entry.Applied);
                prefs.Commit();
            }
            Status(directory, "ready");
            while (Alive(parent, parentStart) && Alive(core, coreStart)) await Task.Delay(500);
        }
        catch { Status(directory, "failed"); throw; }
        finally
        {
            if (journal is not null) Restore(directory, journal);
            DeleteRuntime(directory);
        }
        return 0;
    }

    static void Restore(string directory, Journal journal)
    {
        using (var prefs = new Preferences())
        {
            // A value still equal to what was applied gets its original back; one changed since is
            // left alone.
            foreach (var entry in journal.Proxies)
                if (prefs.EqualsValue(entry.Path, entry.Applied)) prefs.Set(entry.Path, entry.Before);
            prefs.Commit();
        }
        // Deleted only after Commit, so a failure leaves the journal for a retry.
        File.Delete(Path.Combine(directory, "journal.json"));
        Status(directory, "restored");
    }

    /// <summary>
    /// The status file is replaced whole, so a reader never sees a partial value.
    /// </summary>
    static void Status(string directory, string value)
    {
        var temporary = Path.Combine(directory, "status.tmp");
        File.WriteAllText(temporary, value);
        File.SetUnixFileMode(temporary, PrivateFiles.FileMode600 | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        File.Move(temporary, Path.Combine(directory, "status"), true);
    }

    static bool ValidDirectory(string directory) => Path.GetDirectoryName(directory) == Root && Regex.IsMatch(Path.GetFileName(directory), "^telladex-proxy-[0-9a-f]{32}$");
    static Journal ReadJournal(string directory) => JsonSerializer.Deserialize<Journal>(File.ReadAllText(Path.Combine(directory, "journal.json"))) ?? throw new IOException("恢复记录无效");
    static void WriteJournal(string directory, Journal value)
    {
        var temporary = Path.Combine(directory, "journal.tmp");
        using (var stream = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = PrivateFiles.FileMode600 }))
        {
            JsonSerializer.Serialize(stream, value);
            stream.Flush(true);
        }
        File.Move(temporary, Path.Combine(directory, "journal.json"), true);
    }
    static void DeleteRuntime(string directory)
    {
        if (!ValidDirectory(directory) || !System.IO.Directory.Exists(directory)) return;
        PrivateFiles.CheckPath(directory);
        foreach (var item in System.IO.Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories)) PrivateFiles.CheckPath(item);
        System.IO.Directory.Delete(directory, true);
    }

    static bool ProxyEnabled(string? before) => before is not null && Values(XDocument.Parse(before).Root?.Element("dict"))
        .Any(p => p.Key is "HTTPEnable" or "HTTPSEnable" or "SOCKSEnable" or "ProxyAutoConfigEnable" && p.Value.Value == "1");

    /// <summary>
    /// The key and value pairs of a plist dict, in document order.
    /// </summary>
    static IEnumerable<(string Key, XElement Value)> Values(XElement? dict) =>
        dict?.Elements("key").Select(k => (k.Value, k.ElementsAfterSelf().First())) ?? [];

    /// <summary>
    /// The proxy dictionary with HTTP, HTTPS and SOCKS on 127.0.0.1:port, loopback bypassed and
    /// automatic configuration off. Every other key keeps its value.
    /// </summary>
    internal static string ProxiesApplied(string? before, int port) => With(before,
        [.. new[] { "HTTP", "HTTPS", "SOCKS" }.SelectMany(kind => new[] { (kind + "Enable", Integer(1)), (kind + "Proxy", new XElement("string", "127.0.0.1")), (kind + "Port", Integer(port)) }),
         ("ExceptionsList", new XElement("array", new XElement("string", "localhost"), new XElement("string", "127.0.0.1"), new XElement("string", "::1"))),
         ("ProxyAutoConfigEnable", Integer(0)), ("ProxyAutoDiscoveryEnable", Integer(0))]);

    /// <summary>
    /// The DNS dictionary with ServerAddresses on the TUN core's resolver; mihomo hijacks any:53
    /// inside 198.18.0.0/16.
    /// </summary>
    internal static string DnsApplied(string? before) => With(before, [("ServerAddresses", new XElement("array", new XElement("string", "198.18.0.2")))]);

    static XElement Integer(int value) => new("integer", value);

    static string With(string? before, (string Key, XElement Value)[] values)
    {
        var document = before is null ? new XDocument(new XElement("plist", new XAttribute("version", "1.0"), new XElement("dict"))) : XDocument.Parse(before);
        var dict = document.Root!.Element("dict")!;
        foreach (var (key, value) in values)
        {
            if (dict.Elements("key").FirstOrDefault(k => k.Value == key) is { } old) { old.ElementsAfterSelf().First().Remove(); old.Remove(); }
            dict.Add(new XElement("key", key), value);
        }
        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// A locked SCPreferences session on the system network configuration. Values cross as plist
    /// XML. Commit writes and applies the changes; Dispose unlocks without applying anything not
    /// committed.
    /// </summary>
    internal sealed class Preferences : IDisposable
    {
        const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        const string SystemConfiguration = "/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration";
        [DllImport(CoreFoundation)] static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string value, uint encoding);
        [DllImport(CoreFoundation)] static extern void CFRelease(IntPtr value);
        [DllImport(CoreFoundation)] static extern IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, nint length);
        [DllImport(CoreFoundation)] static extern nint CFDataGetLength(IntPtr data);
        [DllImport(CoreFoundation)] static extern IntPtr CFDataGetBytePtr(IntPtr data);
        [DllImport(CoreFoundation)] static extern IntPtr CFPropertyListCreateData(IntPtr allocator, IntPtr list, nint format, nuint options, IntPtr error);
        [DllImport(CoreFoundation)] static extern IntPtr CFPropertyListCreateWithData(IntPtr allocator, IntPtr data, nuint options, IntPtr format, IntPtr error);
        [DllImport(CoreFoundation)] [return: MarshalAs(UnmanagedType.U1)] static extern bool CFEqual(IntPtr a, IntPtr b);
        [DllImport(SystemConfiguration)] static extern IntPtr SCPreferencesCreate(IntPtr allocator, IntPtr name, IntPtr id);
        [DllImport(SystemConfiguration)] [return: MarshalAs(UnmanagedType.U1)] static extern bool SCPreferencesLock(IntPtr prefs, [MarshalAs(UnmanagedType.U1)] bool wait);
        [DllImport(SystemConfiguration)] [return: MarshalAs(UnmanagedType.U1)] static extern bool SCPreferencesUnlock(IntPtr prefs);
        [DllImport(SystemConfiguration)] static extern IntPtr SCPreferencesPathGetValue(IntPtr prefs, IntPtr path);
        [DllImport(SystemConfiguration)] [return: MarshalAs(UnmanagedType.U1)] static extern bool SCPreferencesPathSetValue(IntPtr prefs, IntPtr path, IntPtr value);
        [DllImport(SystemConfiguration)] [return: MarshalAs(UnmanagedType.U1)] static extern bool SCPreferencesPathRemoveValue(IntPtr prefs, IntPtr path);
        [DllImport(SystemConfiguration)] [return: MarshalAs(UnmanagedType.U1)] static extern bool SCPreferencesCommitChanges(IntPtr prefs);
        [DllImport(SystemConfiguration)] [return: MarshalAs(UnmanagedType.U1)] static extern bool SCPreferencesApplyChanges(IntPtr prefs);
        const uint Utf8 = 0x08000100;
        const nint XmlFormat = 100;
        readonly IntPtr prefs;

        public Preferences()
        {
            var name = CFStringCreateWithCString(IntPtr.Zero, "TellaDex", Utf8);
            try { prefs = SCPreferencesCreate(IntPtr.Zero, name, IntPtr.Zero); } finally { CFRelease(name); }
            if (prefs == IntPtr.Zero) throw new IOException("无法打开系统网络设置");
            if (!SCPreferencesLock(prefs, true)) { CFRelease(prefs); throw new IOException("系统网络设置正被其他程序修改"); }
        }

        /// <summary>
        /// One entry per enabled network service: its DNS dictionary when dns is set, otherwise
        /// its proxy dictionary for this port.
        /// </summary>
        public Entry[] Capture(int port, bool dns)
        {
            var services = Get("/NetworkServices") ?? throw new IOException("未找到可配置的网络服务");
            return [.. Values(XDocument.Parse(services).Root?.Element("dict"))
                .Where(s => Values(s.Value).All(p => p.Key != "__INACTIVE__"))
                .Select(s => $"/NetworkServices/{s.Key}/{(dns ? "DNS" : "Proxies")}")
                .Select(path =>
                {
                    var before = Get(path);
                    return new Entry(path, dns ? DnsApplied(before) : ProxiesApplied(before, port), before);
                })];
        }

        public string? Get(string path)
        {
            var value = WithPath(path, p => SCPreferencesPathGetValue(prefs, p));
            if (value == IntPtr.Zero) return null;
            var data = CFPropertyListCreateData(IntPtr.Zero, value, XmlFormat, 0, IntPtr.Zero);
            if (data == IntPtr.Zero) throw new IOException("无法读取系统网络设置");
            try
            {
                var bytes = new byte[CFDataGetLength(data)];
                Marshal.Copy(CFDataGetBytePtr(data), bytes, 0, bytes.Length);
                return Encoding.UTF8.GetString(bytes);
            }
            finally { CFRelease(data); }
        }

        /// <summary>
        /// A null value removes the path.
        /// </summary>
        public void Set(string path, string? xmlValue)
        {
            if (xmlValue is null) { WithPath(path, p => { SCPreferencesPathRemoveValue(prefs, p); return IntPtr.Zero; }); return; }
            var value = Parse(xmlValue);
            try { if (WithPath(path, p => SCPreferencesPathSetValue(prefs, p, value) ? 1 : 0) == 0) throw new IOException("无法写入系统网络设置"); }
            finally { CFRelease(value); }
        }

        public bool EqualsValue(string path, string xml)
        {
            var current = WithPath(path, p => SCPreferencesPathGetValue(prefs, p));
            if (current == IntPtr.Zero) return false;
            var expected = Parse(xml);
            try { return CFEqual(current, expected); } finally { CFRelease(expected); }
        }

        public void Commit()
        {
            if (!SCPreferencesCommitChanges(prefs) || !SCPreferencesApplyChanges(prefs)) throw new IOException("系统网络设置未能生效");
        }

        public void Dispose()
        {
            SCPreferencesUnlock(prefs);
            CFRelease(prefs);
        }

        static IntPtr Parse(string xml)
        {
            var bytes = Encoding.UTF8.GetBytes(xml);
            var data = CFDataCreate(IntPtr.Zero, bytes, bytes.Length);
            try { return CFPropertyListCreateWithData(IntPtr.Zero, data, 0, IntPtr.Zero, IntPtr.Zero) is var value && value != IntPtr.Zero ? value : throw new IOException("系统网络设置值无效"); }
            finally { CFRelease(data); }
        }

        static IntPtr WithPath(string path, Func<IntPtr, IntPtr> action)
        {
            var text = CFStringCreateWithCString(IntPtr.Zero, path, Utf8);
            try { return action(text); } finally { CFRelease(text); }
        }
    }
}
