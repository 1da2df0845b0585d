namespace TellaDex.Platform;

/// <summary>
/// Switches the route of a running connection: one switch at a time, the old session is torn
/// down first, and the new one starts only once nothing of it is left.
/// </summary>
public sealed class RouteSwitcher
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task RunAsync(Func<Task> disconnect, Func<bool> hasSession, Func<CancellationToken, Task> connect, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await disconnect().ConfigureAwait(false);
            if (hasSession())
            {
                throw new ProfileException("network_cleanup_failed", "原航线的连接资源尚未释放，请再次断开后切换");
            }
            await connect(ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }
}
