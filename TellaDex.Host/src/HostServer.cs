using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using TellaDex.Contracts;
using TellaDex.Platform;

namespace TellaDex.Host;

/// <summary>
/// Serves HostState on the per-user pipe. A connection carries one request at a time; the UI may
/// hold several connections (polling and commands) at once.
/// </summary>
public sealed class HostServer(HostState state)
{
    private readonly CancellationTokenSource _stopped = new();

    /// <summary>
    /// Accepts connections until a "shutdown" request succeeds, then waits for open connections.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task RunAsync()
    {
        // Only the current user may open the pipe, and never over the network. CurrentUserOnly is
        // not used: it also compares elevation, so an elevated host and a normal UI would refuse
        // each other.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        var connections = new List<Task>();
        while (!_stopped.IsCancellationRequested)
        {
            var pipe = NamedPipeServerStreamAcl.Create(PipeIdentity.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            try { await pipe.WaitForConnectionAsync(_stopped.Token); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            connections.RemoveAll(task => task.IsCompleted);
            connections.Add(Task.Run(async () => { await using (pipe) await ServeAsync(pipe); }));
        }
        await Task.WhenAll(connections);
    }

    /// <summary>
    /// Answers the frames of one connection until it closes, breaks, or the host shuts down.
    /// </summary>
    public async Task ServeAsync(Stream stream)
    {
        try
        {
            while (await PipeWire.ReadAsync<ApiRequest>(stream, _stopped.Token) is { } request)
            {
                ApiResponse response;
                try
                {
                    response = request.Version == 1
                        ? await state.HandleAsync(request, _stopped.Token)
                        : new ApiResponse { Id = request.Id, ErrorCode = "request_invalid", Message = "请求版本不受支持。", Snapshot = state.Snapshot };
                }
                // HandleAsync lets unexpected failures escape; each becomes a failed reply that
                // still carries the current snapshot.
                catch (Exception)
                {
                    response = new ApiResponse { Id = request.Id, ErrorCode = "host_error", Message = "本机服务未能完成操作，请查看诊断页。", Snapshot = state.Snapshot };
                }
                await PipeWire.WriteAsync(stream, response, _stopped.Token);
                if (request.Operation == "shutdown" && response.Success) { _stopped.Cancel(); return; }
            }
        }
        // A broken or malformed connection ends only that connection.
        catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException or InvalidDataException) { }
    }
}
