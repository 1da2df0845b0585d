using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using TellaDex.Contracts;
using TellaDex.Platform;

namespace TellaDex.Tests;

public class HostTests
{
    /// <summary>
    /// A connected pipe pair on a fresh name (a Unix socket here), the transport the host serves.
    /// </summary>
    private static async Task<(NamedPipeServerStream Server, NamedPipeClientStream Client)> PipePairAsync()
    {
        var name = "telladex-test-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync(5000));
        return (server, client);
    }

    [Fact]
    public async Task PipeFramesCarryRequestsAndRejectBadLengths()
    {
        var (server, client) = await PipePairAsync();
        using var _ = server; using var __ = client;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var request = new ApiRequest { Operation = "account.login", Payload = JsonSerializer.SerializeToElement(new { email = "a@example.test", password = "密码" }, ContractJson.Options) };
        await PipeWire.WriteAsync(client, request, timeout.Token);
        var read = await PipeWire.ReadAsync<ApiRequest>(server, timeout.Token);
        Assert.Equal(request.Id, read!.Id);
        Assert.Equal("密码", read.Payload.GetProperty("password").GetString());

        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(prefix, PipeWire.MaxFrame + 1);
        await client.WriteAsync(prefix, timeout.Token);
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeWire.ReadAsync<ApiRequest>(server, timeout.Token));
        client.Dispose();
        Assert.Null(await PipeWire.ReadAsync<ApiRequest>(server, timeout.Token));
    }
}
