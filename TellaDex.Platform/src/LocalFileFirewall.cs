/*
 * Opens a temporary Windows Firewall allowance for receiving files by relaunching the current
 * executable elevated, which enters Run. The parent creates two named events, "ready" and "stop",
 * and passes on the command line a session id, its own process id and start time, the adapter's
 * values and the user's SID. The elevated child checks these values, adds one TCP and one UDP
 * inbound rule, sets ready, then waits. OpenAsync polls for ready. Dispose sets stop and expects
 * the child to remove its rules and exit with code 0.
 */
using System.Diagnostics;
using System.Security.Principal;
using Contracts = TellaDex.Contracts;

namespace TellaDex.Platform;

/// <summary>
/// Owns one short lived elevated helper for a file offer. Its firewall rules
/// permit only TellaDex's own executable and the chosen adapter's subnet.
/// </summary>
public sealed class LocalFileFirewall : IDisposable
{
    private readonly EventWaitHandle stop;
    private readonly Process guard;
    /// <summary>
    /// Stays 0 until Dispose runs. The Interlocked exchange lets Dispose run its body once, and
    /// SignalStop skips the handle once it is disposed.
    /// </summary>
    private int disposed;

    private LocalFileFirewall(EventWaitHandle stop, Process guard)
    {
        this.stop = stop;
        this.guard = guard;
    }

    internal bool Alive
    {
        get
        {
            // HasExited throws InvalidOperationException when no process is associated, and that
            // case counts as not alive.
            try { return !guard.HasExited; }
            catch (InvalidOperationException) { return false; }
        }
    }

    internal void SignalStop()
    {
        if (Volatile.Read(ref disposed) == 0) stop.Set();
    }

    internal static async Task<LocalFileFirewall> OpenAsync(Contracts.LanAdapter adapter, CancellationToken ct)
    {
        var session = Guid.NewGuid().ToString("N");
        var name = @"Local\TellaDex.LocalFiles." + session;
        // Ready is only needed while polling, so it is released on return; stop is kept by the
        // returned instance.
        using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, name + ".ready");
        var stop = new EventWaitHandle(false, EventResetMode.ManualReset, name + ".stop");
        var start = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        foreach (var arg in new[] {
            "--local-file-firewall", session,
            Environment.ProcessId.ToString(),
            Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks.ToString(),
            adapter.Id, adapter.Address, adapter.Network,
            WindowsIdentity.GetCurrent().User!.Value })
            start.ArgumentList.Add(arg);

        Process? process = null;
        try
        {
            ct.ThrowIfCancellationRequested();
            process = Process.Start(start) ?? throw new IOException("接收服务无法启动。");
            // 120 polls of 100 ms give the helper about 12 seconds, which includes any time spent
            // on the elevation prompt. The loop stops early if the helper exits.
            for (var i = 0; i < 120; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (ready.WaitOne(0)) return new LocalFileFirewall(stop, process);
                if (process.HasExited) break;
                await Task.Delay(100, ct);
            }
            throw new IOException("未能为所选专用网络准备文件接收。");
        }
        catch
        {
            // Setting stop before releasing it lets a helper that already added rules remove them
            // and exit.
            stop.Set();
            process?.Dispose();
            stop.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try
        {
            stop.Set();
            // A timeout and a nonzero exit code both mean rules may remain, so both throw; the
            // finally block still releases both handles.
            if (!guard.WaitForExit(8_000) || guard.ExitCode != 0)
                throw new IOException("本次文件接收规则清理未完成，请检查防火墙。");
        }
        finally { guard.Dispose(); stop.Dispose(); }
    }

    public static int Run(string[] args)
    {
        // Returns 2 for a wrong argument count, a session id not in "N" form, an unparsable pid or
        // tick count, or a SID that differs from the launcher's.
        if (args.Length != 8 || !Guid.TryParseExact(args[1], "N", out _) ||
            !int.TryParse(args[2], out var pid) || !long.TryParse(args[3], out var start) ||
            WindowsIdentity.GetCurrent().User?.Value != args[7]) return 2;
        using var owner = Process.GetProcessById(pid);
        // Start time and executable path must both match, so a reused pid that belongs to another
        // program is rejected.
        if (owner.StartTime.ToUniversalTime().Ticks != start ||
            !string.Equals(owner.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
            return 2;
        // Gives null when no listed adapter matches all three values, and throws if more than one
        // does.
        var adapter = LanAdapters.List().SingleOrDefault(a =>
            a.Id == args[4] && a.Address == args[5] && a.Network == args[6]);
        if (adapter is null) return 2;
        var name = @"Local\TellaDex.LocalFiles." + args[1];
        using var ready = EventWaitHandle.OpenExisting(name + ".ready");
        using var stop = EventWaitHandle.OpenExisting(name + ".stop");
        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
        var added = new List<string>();
        try
        {
            // Protocol 6 is TCP and gets the transfer port. Protocol 17 is UDP and gets the
            // discovery port.
            foreach (var (protocol, port) in new[] { (6, LanFiles.TransferPort), (17, LanFiles.DiscoveryPort) })
            {
                dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!)!;
                var ruleName = $"TellaDex Local Files {args[1]} {protocol}";
                rule.Name = ruleName;
                rule.Grouping = "TellaDex Local Files";
                rule.ApplicationName = Environment.ProcessPath;
                // Per the firewall COM constants, direction 1 is inbound, action 1 is allow and
                // profile 2 is the private profile.
                rule.Direction = 1;
                rule.Action = 1;
                rule.Protocol = protocol;
                rule.LocalPorts = port.ToString();
                rule.Profiles = 2;
                rule.Interfaces = new object[] { adapter.Name };
                rule.RemoteAddresses = LanAdapters.Subnet(adapter);
                if (protocol == 6) rule.LocalAddresses = adapter.Address;
                rule.EdgeTraversal = false;
                rule.Enabled = true;
                policy.Rules.Add(rule);
                // Names are recorded only after Add succeeds, so cleanup removes only rules from
                // this run.
                added.Add(ruleName);
            }
            ready.Set();
            // Checks every 750 ms. It ends on stop, when the owner exits, or when the adapter is
            // no longer in the list.
            while (!owner.HasExited && !stop.WaitOne(750))
                if (!LanAdapters.List().Contains(adapter)) break;
        }
        finally
        {
            var failed = false;
            // Removal carries on after a failure so that each remaining rule is tried. The
            // exception then keeps the exit code from being 0.
            foreach (var ruleName in added)
            {
                try { policy.Rules.Remove(ruleName); }
                catch (System.Runtime.InteropServices.COMException) { failed = true; }
            }
            if (failed) throw new IOException("本次文件接收规则清理未完成。");
        }
        return 0;
    }
}
