/*
 * Checks that ContractJson.Options writes every ConnectionState and LatencyState by name and reads
 * them back unchanged inside a ClientSnapshot, and that the zero values are Disconnected and
 * Untested.
 */
using System.Text.Json;
using TellaDex.Contracts;

namespace TellaDex.Tests;

public class ContractsTests
{
    [Fact]
    public void SnapshotKeepsEveryStateByNameThroughJson()
    {
        foreach (var state in Enum.GetValues<ConnectionState>())
        {
            var latencies = Enum.GetValues<LatencyState>().Select(l => new RouteLatency { RouteId = l.ToString(), State = l, DelayMs = l == LatencyState.Available ? 42 : null }).ToArray();
            var snapshot = new ClientSnapshot { State = state, RouteLatencies = latencies, Options = new ConnectionOptions { Mode = ConnectionMode.Tun } };
            var json = JsonSerializer.Serialize(snapshot, ContractJson.Options);
            Assert.Contains($"\"state\":\"{state}\"", json);
            var back = JsonSerializer.Deserialize<ClientSnapshot>(json, ContractJson.Options)!;
            Assert.Equal(state, back.State);
            Assert.Equal(latencies, back.RouteLatencies);
            Assert.Equal(ConnectionMode.Tun, back.Options.Mode);
            Assert.Null(back.ErrorCode);
        }
        Assert.Equal(ConnectionState.Disconnected, default(ConnectionState));
        Assert.Equal(LatencyState.Untested, new RouteLatency().State);
        // The mode written in lower case still reads as ConnectionMode.Proxy, so these options
        // read enum names without regard to case.
        var options = JsonSerializer.Deserialize<ConnectionOptions>("{\"mode\":\"proxy\"}", ContractJson.Options)!;
        Assert.Equal(ConnectionMode.Proxy, options.Mode);
    }
}
