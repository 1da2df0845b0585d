using System.Globalization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace TellaDex.Platform;

internal sealed class SystemProxyLease
{
    /// <summary>
    /// The four registry values a lease owns. Every comparison iterates this list, so extra
    /// dictionary entries are ignored, and ValidateJournal requires journals to hold exactly these
    /// keys.
    /// </summary>
    private static readonly string[] Names = ["ProxyEnable","ProxyServer","ProxyOverride","AutoConfigURL"];
    private const string JournalKey = "network-lease";
    private const string RuntimeJournalKey = "core-runtime";
    /// <summary>
    /// Bit flags combined into ProxyConnectionSettings flags. ApplyAsync uses Direct|Proxy = 3 and
    /// SuspendAsync uses Direct alone = 1.
    /// </summary>
    private const uint ProxyTypeDirect = 1u;
    private const uint ProxyTypeProxy = 2u;
    private const uint ProxyTypeAutoProxyUrl = 4u;
    private const uint ProxyTypeAutoDetect = 8u;
    private readonly SecureStore _store;
    private readonly string _runtimeRoot;
    private readonly ISystemProxySettings _settings;
    /// <summary>
    /// The active lease, null before the first apply and after release. Its Before and
    /// BeforeConnection are carried over on every later apply, so the original settings survive a
    /// suspend followed by a new apply.
    /// </summary>
    private ProxyJournal? _journal;
    public SystemProxyLease(string dataDirectory) : this(dataDirectory, new WindowsProxySettings()) { }
    internal SystemProxyLease(string dataDirectory, ISystemProxySettings settings)
    {
        // Both roots come from the full path of dataDirectory. _runtimeRoot is passed to
        // RuntimeWorkspace.DeleteOwnedDirectory with each journaled directory.
        _store=new SecureStore(Path.Combine(Path.GetFullPath(dataDirectory),"network"));
        _runtimeRoot=Path.Combine(Path.GetFullPath(dataDirectory),"runtime");
        _settings=settings;
    }

    /// <summary>
    /// Identifies the owner and the core by process id plus UTC start ticks, so a reused id is not
    /// mistaken for them. With no core, both core fields are 0, and StopOrphanAsync then has
    /// nothing to stop.
    /// </summary>
    public async Task TrackRuntimeAsync(string runtimeDirectory, string coreExecutable, System.Diagnostics.Process? core = null, CancellationToken token = default)
    {
        using var owner=System.Diagnostics.Process.GetCurrentProcess();
        byte[]? data=null;
        var journal=new CoreRuntimeJournal{OwnerProcessId=owner.Id,
            OwnerStartedUtcTicks=owner.StartTime.ToUniversalTime().Ticks,CoreProcessId=core?.Id??0,
            CoreStartedUtcTicks=core?.StartTime.ToUniversalTime().Ticks??0,
            CoreExecutable=Path.GetFullPath(coreExecutable),
            RuntimeDirectory=Path.GetFullPath(runtimeDirectory)};
        try{data=JsonSerializer.SerializeToUtf8Bytes(journal);
            await _store.SaveAsync(RuntimeJournalKey,data,token).ConfigureAwait(false);
        }finally{if(data is not null)CryptographicOperations.ZeroMemory(data);}
    }
    public void ClearRuntimeJournal()=>_store.Delete(RuntimeJournalKey);

    public async Task ApplyAsync(int port, bool allowLan, System.Diagnostics.Process core, string coreExecutable, string runtimeDirectory, CancellationToken cancellationToken)
    {
        if (port<1024||port>65535) throw new ArgumentOutOfRangeException(nameof(port));
        var endpoint="127.0.0.1:"+port.ToString(CultureInfo.InvariantCulture);
        // AutoConfigURL is marked as not existing, so any auto-config script is removed while the
        // lease is applied. allowLan adds "<local>" to the bypass list.
        var applied=new Dictionary<string,ProxyRegistryValue>(StringComparer.Ordinal)
        {
            ["ProxyEnable"]=new(true,RegistryValueKind.DWord,null,1),
            ["ProxyServer"]=new(true,RegistryValueKind.String,$"http={endpoint};https={endpoint};socks={endpoint}",null),
            ["ProxyOverride"]=new(true,RegistryValueKind.String,allowLan?"<local>;localhost;127.*;[::1]":"localhost;127.*;[::1]",null),
            ["AutoConfigURL"]=new(false,RegistryValueKind.None,null,null)
        };
        // The connection mirrors the registry values: flags 3, the same server and bypass text,
        // and no auto-config URL.
        var connection=new ProxyConnectionSettings(
            ProxyTypeDirect|ProxyTypeProxy,
            applied["ProxyServer"].Text,
            applied["ProxyOverride"].Text,
            null);
        await ApplySettingsAsync(applied,connection,core,coreExecutable,runtimeDirectory,cancellationToken)
            .ConfigureAwait(false);
    }
    /// <summary>
    /// Keeps the lease but turns the proxy off: ProxyEnable becomes 0, the other three values are
    /// removed, and only the Direct flag is set. It uses the same journaled path, so the original
    /// settings remain recorded.
    /// </summary>
    public Task SuspendAsync(System.Diagnostics.Process core, string coreExecutable, string runtimeDirectory, CancellationToken ct)
    {
        var cleared=new ProxyRegistryValue(false,RegistryValueKind.None,null,null);
        var applied=new Dictionary<string,ProxyRegistryValue>(StringComparer.Ordinal)
        {
            ["ProxyEnable"]=new(true,RegistryValueKind.DWord,null,0),
            ["ProxyServer"]=cleared,["ProxyOverride"]=cleared,["AutoConfigURL"]=cleared
        };
        var connection=new ProxyConnectionSettings(
            ProxyTypeDirect,null,null,null);
        return ApplySettingsAsync(
            applied,
            connection,
            core,coreExecutable,runtimeDirectory,ct);
    }
    /// <summary>
    /// Order matters. The journal is saved before any write so a crash can be recovered, and the
    /// settings are read again afterwards to catch another program changing them in between. Only
    /// then are the values written and checked twice 150 ms apart.
    /// </summary>
    private async Task ApplySettingsAsync(Dictionary<string,ProxyRegistryValue> applied,
        ProxyConnectionSettings connection,
        System.Diagnostics.Process core, string coreExecutable, string runtimeDirectory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var before=_settings.Read();
        var old=before.Values;
        using var owner=System.Diagnostics.Process.GetCurrentProcess();
        _journal=new ProxyJournal{OwnerProcessId=owner.Id,
            OwnerStartedUtcTicks=owner.StartTime.ToUniversalTime().Ticks,
            CoreProcessId=core.Id,CoreStartedUtcTicks=core.StartTime.ToUniversalTime().Ticks,
            CoreExecutable=Path.GetFullPath(coreExecutable),RuntimeDirectory=Path.GetFullPath(runtimeDirectory),
            Before=_journal?.Before??old,Applied=applied,BeforeConnection=_journal?.BeforeConnection??before.Connection,
            AppliedConnection=connection};
        await SaveJournalAsync(_journal,cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var checkpoint=_settings.Read();
        // At this point _journal is already set and saved, but nothing has been written yet.
        if(!SameValues(old,checkpoint.Values)||checkpoint.Connection!=before.Connection)
            throw new ProfileException("proxy_changed_externally","其他应用已更改系统代理，请确认后重试");
        _settings.Write(_journal.AppliedConnection,applied);
        try
        {
            VerifyApplied();
            // The second check catches another program reverting the values shortly after the
            // write. Cancellation during the delay also leads to the restore below.
            await Task.Delay(150,cancellationToken).ConfigureAwait(false);
            VerifyApplied();
        }
        catch
        {
            // RestoreOwnedValues returns false without writing when the values no longer match.
            // The original exception is rethrown either way.
            RestoreOwnedValues(_journal);
            throw;
        }
    }

    public void VerifyApplied()
    {
        if (!MatchesApplied())
            throw new ProfileException("system_proxy_not_applied", "系统代理接管未生效或已被其他应用更改，请检查代理设置后重试");
    }

    /// <summary>
    /// Tolerates a brief mismatch by checking once more 500 ms later before throwing.
    /// </summary>
    public async Task VerifyDuringSessionAsync(CancellationToken token)
    {
        if (MatchesApplied())
            return;
        await Task.Delay(500, token).ConfigureAwait(false);
        if (!MatchesApplied())
            throw new ProfileException("system_proxy_changed", "系统代理设置已变化，部分应用可能无法按当前设置连接。客户端会自动复查。");
    }

    /// <summary>
    /// Returns false when there is no lease. SameNativeValue lets a removed value that reads back
    /// as an empty string still count as applied.
    /// </summary>
    private bool MatchesApplied()
    {
        var journal = _journal;
        var current = _settings.Read();
        return journal is not null &&
            journal.AppliedConnection==current.Connection&&
            Names.All(name => current.Values.TryGetValue(name, out var value)
                && SameNativeValue(name, journal.Applied[name], value));
    }
    /// <summary>
    /// Uses strict equality, and a key missing on either side counts as a difference.
    /// </summary>
    private static bool SameValues(IReadOnlyDictionary<string,ProxyRegistryValue> expected,
        IReadOnlyDictionary<string,ProxyRegistryValue> current)=>Names.All(name=>
        expected.TryGetValue(name,out var a)&&current.TryGetValue(name,out var b)&&a==b);
    /// <summary>
    /// With no lease this reports success. An IOException from the restore propagates before the
    /// journal is deleted, which leaves it for RecoverAsync. A false result still deletes the
    /// journal and ends the lease.
    /// </summary>
    public Task<bool> ReleaseAsync(CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var journal=_journal;
        if(journal is null)return Task.FromResult(true);
        var restored=RestoreOwnedValues(journal);
        _store.Delete(JournalKey);
        _journal=null;
        return Task.FromResult(restored);
    }

    /// <summary>
    /// Handles the runtime journal first and then the proxy journal. Each one is refused if its
    /// owner process is still alive, and stops its orphaned core before anything else. Returns true
    /// when there is no proxy journal to restore.
    /// </summary>
    public async Task<bool> RecoverAsync(string? expectedCoreExecutable,string? expectedCoreHash,
        CancellationToken cancellationToken)
    {
        CoreRuntimeJournal? runtimeJournal=null;
        var runtimeData=await _store.LoadAsync(RuntimeJournalKey,cancellationToken).ConfigureAwait(false);
        if(runtimeData is not null)
        {
            try{runtimeJournal=JsonSerializer.Deserialize<CoreRuntimeJournal>(runtimeData)??
                    throw new IOException("Invalid runtime recovery data.");}
            finally{CryptographicOperations.ZeroMemory(runtimeData);}
            if(runtimeJournal.Version!=1||runtimeJournal.OwnerProcessId<=0||
                runtimeJournal.RuntimeDirectory.Length==0)
                throw new IOException("Invalid runtime recovery data.");
            if(IsSameProcess(runtimeJournal.OwnerProcessId,runtimeJournal.OwnerStartedUtcTicks))
                throw new ProfileException("client_already_running","另一个客户端进程仍持有连接，请先关闭它");
            await StopOrphanAsync(runtimeJournal.CoreProcessId,runtimeJournal.CoreStartedUtcTicks,
                runtimeJournal.CoreExecutable,expectedCoreExecutable,expectedCoreHash,
                cancellationToken).ConfigureAwait(false);
        }
        var data=await _store.LoadAsync(JournalKey,cancellationToken).ConfigureAwait(false);
        if(data is null){
            if(runtimeJournal is not null)
            {
                // With only a runtime journal left, its workspace is removed and the journal is
                // deleted.
                RuntimeWorkspace.DeleteOwnedDirectory(runtimeJournal.RuntimeDirectory,_runtimeRoot);
                _store.Delete(RuntimeJournalKey);
            }
            return true;
        }
        ProxyJournal journal;
        try{journal=JsonSerializer.Deserialize<ProxyJournal>(data)??throw new IOException("Invalid recovery data.");
            ValidateJournal(journal);}
        finally{CryptographicOperations.ZeroMemory(data);}
        if(IsSameProcess(journal.OwnerProcessId,journal.OwnerStartedUtcTicks))
            throw new ProfileException("client_already_running","另一个客户端进程仍持有连接，请先关闭它");
        await StopOrphanAsync(journal.CoreProcessId,journal.CoreStartedUtcTicks,
            journal.CoreExecutable,expectedCoreExecutable,expectedCoreHash,cancellationToken)
            .ConfigureAwait(false);
        // The proxy journal is deleted even when the restore returned false. Both journals'
        // directories are then removed.
        var restored=RestoreOwnedValues(journal);
        if(journal.RuntimeDirectory.Length!=0)
            RuntimeWorkspace.DeleteOwnedDirectory(journal.RuntimeDirectory,_runtimeRoot);
        _store.Delete(JournalKey);
        if(runtimeJournal is not null)
        {
            RuntimeWorkspace.DeleteOwnedDirectory(runtimeJournal.RuntimeDirectory,_runtimeRoot);
            _store.Delete(RuntimeJournalKey);
        }
        return restored;
    }
    /// <summary>
    /// The process is killed only when it is alive with the journaled start time, both the
    /// journaled path and its main module equal the expected core path, and the SHA-256 of that
    /// file matches expectedCoreHash as case-insensitive hex. The expected path and hash matter
    /// only once such a live process is found.
    /// </summary>
    private static async Task StopOrphanAsync(int processId,long startedUtcTicks,string coreExecutable,
        string? expectedCoreExecutable,string? expectedCoreHash,CancellationToken cancellationToken)
    {
        if(processId<=0||!IsSameProcess(processId,startedUtcTicks))return;
        using var orphan=System.Diagnostics.Process.GetProcessById(processId);
        var journaledCore=Path.GetFullPath(coreExecutable);
        var canonicalCore=Path.GetFullPath(expectedCoreExecutable!);
        if(!string.Equals(journaledCore,canonicalCore,StringComparison.OrdinalIgnoreCase)||
            !string.Equals(orphan.MainModule?.FileName,canonicalCore,StringComparison.OrdinalIgnoreCase))
            throw new ProfileException("recovery_core_mismatch","检测到无法确认归属的连接进程，请使用诊断页面处理");
        await using var binary=new FileStream(
            canonicalCore,FileMode.Open,FileAccess.Read,FileShare.Read);
        if(!Convert.ToHexString(await SHA256
                .HashDataAsync(binary,cancellationToken).ConfigureAwait(false))
            .Equals(expectedCoreHash,StringComparison.OrdinalIgnoreCase))
            throw new ProfileException("core_integrity_failed","连接内核完整性校验失败");
        // Kill(false) ends this process only, not its children, and then the method waits for it
        // to exit.
        orphan.Kill(false);
        await orphan.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task SaveJournalAsync(ProxyJournal journal,CancellationToken cancellationToken)
    {
        // The serialized bytes are zeroed after saving, whether or not the save succeeded.
        var data=JsonSerializer.SerializeToUtf8Bytes(journal);
        try{await _store.SaveAsync(JournalKey,data,cancellationToken).ConfigureAwait(false);}
        finally{CryptographicOperations.ZeroMemory(data);}
    }

    /// <summary>
    /// Returns false, writing nothing, when some value equals neither the original nor the applied
    /// one, or when the connection matches neither. Otherwise it writes the original values and
    /// reads them back, and throws IOException if they did not stick.
    /// </summary>
    private bool RestoreOwnedValues(ProxyJournal journal)
    {
        ValidateJournal(journal);
        var current=_settings.Read();
        var canRestore=CanRestoreValues(journal.Before,journal.Applied,current.Values)||
            journal.AppliedConnection is not null&&Names.All(name=>current.Values.TryGetValue(name,out var value)&&(SameNativeValue(name,journal.Before[name],value)||SameNativeValue(name,journal.Applied[name],value)));
        if(!canRestore||(journal.AppliedConnection is not null&&
            current.Connection!=journal.BeforeConnection&&
            current.Connection!=journal.AppliedConnection))
            return false;

        // When the journal has no connection data, a connection is rebuilt from the original
        // values, keeping the current auto-detect bit. For example, ProxyEnable 1, an empty
        // AutoConfigURL and auto-detect currently on give 1|8|2 = 11.
        var requestedConnection=journal.BeforeConnection??new ProxyConnectionSettings(
            ProxyTypeDirect|(current.Connection.Flags&ProxyTypeAutoDetect) |
            (journal.Before["ProxyEnable"].Number==1?ProxyTypeProxy:0)|
            (string.IsNullOrEmpty(Text("AutoConfigURL"))?0:ProxyTypeAutoProxyUrl),
            Text("ProxyServer"),Text("ProxyOverride"),Text("AutoConfigURL"));
        _settings.Write(requestedConnection,journal.Before);
        var restored=_settings.Read();
        if(!SameValues(journal.Before,restored.Values)||requestedConnection!=restored.Connection)
            throw new IOException("The system proxy could not be restored.");
        return true;

        // Expands environment variables in ExpandString values so the rebuilt connection holds
        // literal paths.
        string? Text(string name)=>journal.Before[name].Kind==RegistryValueKind.ExpandString&&journal.Before[name].Text is not null
            ? Environment.ExpandEnvironmentVariables(journal.Before[name].Text!)
            : journal.Before[name].Text;
    }

    /// <summary>
    /// Besides exact equality, an expected missing value matches an existing empty String for every
    /// name except ProxyEnable. For example, an AutoConfigURL removed on apply may read back as "".
    /// </summary>
    private static bool SameNativeValue(string name,ProxyRegistryValue expected,ProxyRegistryValue current)=>
        expected==current||name!="ProxyEnable"&&!expected.Exists&&current is not null&&
        current.Exists&&current.Kind==RegistryValueKind.String&&current.Text=="";

    /// <summary>
    /// Each name needs entries in all three dictionaries, and its current value must equal the
    /// original or the applied one exactly.
    /// </summary>
    internal static bool CanRestoreValues(
        IReadOnlyDictionary<string,ProxyRegistryValue> before,
        IReadOnlyDictionary<string,ProxyRegistryValue> applied,
        IReadOnlyDictionary<string,ProxyRegistryValue> current)=>Names.All(name=>
        before.TryGetValue(name,out var originalValue)&&applied.TryGetValue(name,out var ownedValue)&&
        current.TryGetValue(name,out var currentValue)&&
        (currentValue==originalValue||currentValue==ownedValue));
    private static void ValidateJournal(ProxyJournal journal)
    {
        // Requires version 1, a positive owner id, exactly the four names in both dictionaries,
        // and either both connections present or both absent.
        if(journal.Version!=1||journal.OwnerProcessId<=0||
            !Names.All(name=>journal.Before.ContainsKey(name)&&
                journal.Applied.ContainsKey(name))||
            journal.Before.Count!=Names.Length||journal.Applied.Count!=Names.Length||
            (journal.BeforeConnection is null)!=(journal.AppliedConnection is null))
            throw new IOException("Invalid proxy recovery data.");
    }

    /// <summary>
    /// Returns false when the id is not running (ArgumentException), when its details cannot be
    /// read (InvalidOperationException), when it has exited, or when its start time differs.
    /// </summary>
    private static bool IsSameProcess(int pid,long startedUtcTicks)
    {
        try
        {
            using var process=System.Diagnostics.Process.GetProcessById(pid);
            return !process.HasExited&&
            process.StartTime.ToUniversalTime().Ticks==startedUtcTicks;
        }
        catch(ArgumentException)
        {
        }
        catch(InvalidOperationException)
        {
        }
        return false;
    }

}
