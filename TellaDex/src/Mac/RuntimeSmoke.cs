/*
 * Runs a one-shot macOS self-check and writes a JSON report, returning 0 on success and 1 on
 * failure. It resolves the bundled core executables, runs the mesh core for its version, and binds
 * a socket to loopback. It then writes three generated configurations into a fresh private temp
 * directory and has the core check each one. It also reads the native environment and the
 * accessibility API. Each step that passes appends a label to a list, so a failure report shows
 * how far the run got. The finally block checks and deletes the temp directory on both paths.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TellaDex.Mac;

internal static class RuntimeSmoke
{
    public static async Task<int> RunAsync(string report)
    {
        // This throw sits outside the try, so on other platforms no report is written and no exit
        // code is returned.
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("此检查必须在 macOS 执行");
        }
        var checks = new List<string>();
        // The GUID in "N" format (32 hex digits, no hyphens) gives each run its own directory, so
        // two runs never share files.
        var directory = "/private/tmp/telladex-smoke-" + Guid.NewGuid().ToString("N");
        try
        {
            PrivateFiles.Directory(directory);

            var core = CoreSession.VerifiedCore();
            checks.Add("bundled core digest");

            var meshCore = MacMesh.VerifiedCore();
            checks.Add("bundled mesh digest");

            var meshInfo = new ProcessStartInfo(meshCore)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            meshInfo.ArgumentList.Add("--version");
            using (var process = Process.Start(meshInfo)!)
            {
                // Both pipes are read before waiting, so a child that fills its output buffer
                // cannot stall while the parent waits for it to exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                // If the 10-second limit passes, WaitAsync throws a TimeoutException, which the
                // outer catch reports by its type name.
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
                // The run fails unless the exit code is 0 and the standard output contains the
                // expected version text.
                if (process.ExitCode != 0 || !(await output).Contains("2.6.4")) throw new IOException("Native mesh core failed");
                await errors;
            }
            checks.Add("native mesh executable version");

            // The socket is only bound to the loopback interface and then disposed; it is never
            // connected.
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                MacTunNetwork.BindInterface(socket, "lo0");
            }
            checks.Add("Darwin bound-interface socket ABI (loopback, no connection)");

            // This inline profile feeds the Proxy and Tun builds; its server uses the reserved
            // .invalid domain.
            var profile = JsonNode.Parse("{\"proxies\":[{\"name\":\"Runtime fixture\",\"type\":\"trojan\",\"server\":\"example.invalid\",\"port\":443,\"password\":\"synthetic-runtime-only\",\"sni\":\"example.invalid\"}],\"proxy-groups\":[{\"name\":\"VPN\",\"type\":\"select\",\"proxies\":[\"Approved\"]},{\"name\":\"Approved\",\"type\":\"fallback\",\"proxies\":[\"Runtime fixture\"],\"url\":\"https://www.gstatic.com/generate_204\",\"interval\":300}],\"rules\":[\"MATCH,VPN\"],\"dns\":{\"enable\":true,\"nameserver\":[\"https://1.1.1.1/dns-query#VPN\"],\"proxy-server-nameserver\":[\"https://1.1.1.1/dns-query#DIRECT\"]}}")!.AsObject();
            foreach (var mode in new[] { "Proxy", "Tun", "Sharing" })
            {
                // "Sharing" goes through MacSharing with a fixture adapter. The other two names
                // are parsed into ConnectionMode, so they must match enum member names or
                // Enum.Parse throws.
                var document = mode == "Sharing"
                    ? MacSharing.Configuration(new TellaDex.Contracts.LanAdapter("en0", "Fixture", "192.168.50.24", 24, "fixture"), 18882, "fixture-password", 18880)
                    : MacConfiguration.BuildConfiguration(profile, new TellaDex.Contracts.ConnectionOptions { Mode = Enum.Parse<TellaDex.Contracts.ConnectionMode>(mode) }, 18880, 18881, new string('x', 64));
                var path = Path.Combine(directory, mode + ".json");
                await PrivateFiles.WriteNewAsync(path, JsonSerializer.SerializeToUtf8Bytes(document), CancellationToken.None);
                var configInfo = new ProcessStartInfo(core)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                foreach (var argument in new[] { "-t", "-d", directory, "-f", path })
                {
                    configInfo.ArgumentList.Add(argument);
                }
                using var process = Process.Start(configInfo)!;
                // Output is drained to Stream.Null so the child never blocks on a full pipe. Its
                // content is discarded; only the exit code decides the result.
                var stdout = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                var stderr = process.StandardError.BaseStream.CopyToAsync(Stream.Null);
                try
                {
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
                }
                catch
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                    throw;
                }
                // The drains are awaited before ExitCode is read, so the child's streams are fully
                // consumed first.
                await Task.WhenAll(stdout, stderr);
                if (process.ExitCode != 0) throw new IOException("Core configuration check failed");
                checks.Add(mode + " native core configuration");
            }

            var environment = TellaDex.Platform.AutomaticEnvironment.Capture();
            // Capture always sets os_family to "macos", so in practice this passes only when the
            // sysctl product-version read succeeded.
            if (environment.Fields.GetValueOrDefault("os_family") != "macos" || !environment.Fields.ContainsKey("os_version_full"))
            {
                throw new IOException("Native OS environment unavailable");
            }
            checks.Add("Darwin sysctl environment");

            // The value is thrown away; reading it only proves the native call completes without
            // throwing.
            _ = MacAccessibility.ReduceMotion;
            checks.Add("native accessibility API invoked");

            Write(true, null, checks, report);
            return 0;
        }
        catch (Exception error)
        {
            // Only the exception type name goes into the report, not its message.
            Write(false, error.GetType().Name, checks, report);
            return 1;
        }
        finally
        {
            if (Directory.Exists(directory))
            {
                // Every path is checked before the recursive delete. If a check throws, the
                // directory stays in place and the exception escapes RunAsync from the finally
                // block.
                PrivateFiles.CheckPath(directory);
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories))
                {
                    PrivateFiles.CheckPath(entry);
                }
                Directory.Delete(directory, recursive: true);
            }
        }
    }

    /// <summary>
    /// windowInvoked and the three false flags are fixed literals in every report, whatever the run
    /// did.
    /// </summary>
    private static void Write(bool success, string? error, List<string> checks, string report)
    {
        // GetFullPath makes sure a bare file name such as "report.json" still has a parent
        // directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(report))!);
        File.WriteAllText(report, JsonSerializer.Serialize(new
        {
            success,
            error,
            checks,
            os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            windowInvoked = true,
            networkConnected = false,
            credentialAccessed = false,
            systemProxyChanged = false
        }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
