/*
 * Decides whether this process is the primary desktop instance through a named mutex, and lets
 * later instances wake the primary through a named auto-reset event.
 */
using System;
using System.Threading;
using TellaDex.Platform;

namespace TellaDex.Desktop;

internal sealed class DesktopInstance : IDisposable
{
    public bool IsPrimary { get; }
    readonly Mutex _mutex = new(false, @"Local\" + PipeIdentity.Name + ".Desktop");
    readonly Mutex _installPresence = new(false, @"Local\TellaDex.Desktop.Running");
    readonly EventWaitHandle _show = new(false, EventResetMode.AutoReset, @"Local\" + PipeIdentity.Name + ".Show");
    RegisteredWaitHandle? _listener;
    /// <summary>
    /// WaitOne(0) tries without waiting; AbandonedMutexException still grants ownership, left by an
    /// owner that exited without releasing.
    /// </summary>
    public DesktopInstance() { try { IsPrimary = _mutex.WaitOne(0); } catch (AbandonedMutexException) { IsPrimary = true; } }
    public void RequestActivation() => _show.Set();
    /// <summary>
    /// The wait stays registered, so each Set runs show once on a thread-pool thread.
    /// </summary>
    public void Listen(Action show) => _listener = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => show(), null, Timeout.Infinite, false);
    public void Dispose()
    {
        _listener?.Unregister(null);
        // Only the owner may release.
        if (IsPrimary) _mutex.ReleaseMutex();
        _show.Dispose(); _mutex.Dispose(); _installPresence.Dispose();
    }
}
