using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using TellaDex.Contracts;
using TellaDex.Platform;

namespace TellaDex.Desktop;

/// <summary>
/// IClientApi over the per-user host pipe, in the host's PipeWire frames. Each connection carries
/// one request at a time and an idle connection is reused; the host still runs every operation,
/// a poll included, one after another, so a poll waits behind a long command. TellaDex.Host.exe
/// is started beside this program when its pipe is absent.
/// </summary>
internal sealed class HostClient : IClientApi, IDisposable
{
    readonly ConcurrentBag<NamedPipeClientStream> _idle = new();
    readonly string _pipeName;

    /// <summary>
    /// The pipe is the current user's host pipe unless another name is given.
    /// </summary>
    public HostClient(string? pipeName = null) => _pipeName = pipeName ?? PipeIdentity.Name;

    public async Task<ApiResponse> InvokeAsync(string operation, object? payload = null, CancellationToken cancellationToken = default)
    {
        // Payload is always set: a default JsonElement cannot be written, and null goes as JSON null.
        var request = new ApiRequest { Operation = operation, Payload = JsonSerializer.SerializeToElement(payload, ContractJson.Options) };
        var pipe = _idle.TryTake(out var idle) ? idle : await ConnectAsync(cancellationToken);
        try
        {
            await PipeWire.WriteAsync(pipe, request, cancellationToken);
            var response = await PipeWire.ReadAsync<ApiResponse>(pipe, cancellationToken);
            if (response is null || response.Id != request.Id) throw new IOException("本机服务连接已中断。");
            _idle.Add(pipe);
            return response;
        }
        catch (Exception ex)
        {
            // A connection left mid-frame cannot be reused; the next call opens a fresh one.
            await pipe.DisposeAsync();
            if (ex is InvalidDataException or JsonException) throw new IOException("本机服务返回了无效数据。", ex);
            throw;
        }
    }

    /// <summary>
    /// Stops the host and starts it again with administrator rights, which TUN and the mesh
    /// adapter need. False when the host keeps resources it cannot release, or UAC was declined
    /// (the next call then starts an ordinary host).
    /// </summary>
    public async Task<bool> RestartElevatedAsync(CancellationToken ct)
    {
        var stopped = await InvokeAsync("shutdown", null, ct);
        if (!stopped.Success || stopped.Snapshot.ResourcesActive) return false;
        while (_idle.TryTake(out var pipe)) await pipe.DisposeAsync();
        // The old host releases its pipe as it exits.
        await Task.Delay(500, ct);
        try { StartHost(true); }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return false; }
        _idle.Add(await ConnectAsync(ct));
        return true;
    }

    async Task<NamedPipeClientStream> ConnectAsync(CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(attempt == 0 ? 300 : 1000, ct);
                return pipe;
            }
            catch (TimeoutException)
            {
                await pipe.DisposeAsync();
                // About ten seconds for a fresh host to open its pipe.
                if (attempt == 10) throw new IOException("本机服务未响应，请重新打开 TellaDex。");
            }
            catch { await pipe.DisposeAsync(); throw; }
            if (attempt == 0) StartHost(false);
        }
    }

    static void StartHost(bool elevated)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "TellaDex.Host.exe");
        if (!File.Exists(path)) throw new IOException("未找到本机服务程序 TellaDex.Host.exe。");
        var start = new ProcessStartInfo(path) { UseShellExecute = elevated, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory };
        // With the shell, CreateNoWindow is ignored: the elevated console host is hidden as LanSharing hides its own.
        if (elevated) { start.Verb = "runas"; start.WindowStyle = ProcessWindowStyle.Hidden; }
        using var _ = Process.Start(start);
    }

    public void Dispose()
    {
        while (_idle.TryTake(out var pipe)) pipe.Dispose();
    }
}
