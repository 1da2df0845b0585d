/*
 * Collects a snapshot of device and app facts as string fields, with a second map giving a reason
 * for each field it could not fill. On macOS it reads the product version and model through
 * sysctlbyname and derives a device class from the model. Network type is set only when exactly
 * one active, non-loopback, non-tunnel interface with a gateway exists. Optional proxy and routing
 * modes are copied only for recognised values.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text;
using System.Linq;

namespace TellaDex.Platform;

public sealed record AutomaticEnvironmentSnapshot(
    Dictionary<string, string> Fields,
    Dictionary<string, string> Missing);

public static class AutomaticEnvironment
{
    /// <summary>
    /// sysctlbyname fills the buffer and updates length with the number of bytes written. A nonzero
    /// return means the read failed.
    /// </summary>
    [DllImport("libSystem.B.dylib", EntryPoint = "sysctlbyname")]
    private static extern int sysctlbyname(string name, byte[]? data, ref nuint length, nint value, nuint valueLength);

    public static AutomaticEnvironmentSnapshot Capture(string? proxyMode = null, string? routingMode = null)
    {
        // These fields are set on every platform; os_family is "macos" even when the process runs
        // elsewhere.
        var fields = new Dictionary<string, string> {
            ["os_family"] = "macos",
            ["architecture"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            ["app_name"] = "TellaDex macOS",
            ["app_version"] = typeof(AutomaticEnvironment).Assembly.GetName().Version?.ToString() ?? "unknown",
            ["locale"] = CultureInfo.CurrentUICulture.Name,
            ["timezone"] = TimeZoneInfo.Local.Id,
        };
        var missing = new Dictionary<string, string>();
        if (OperatingSystem.IsMacOS())
        {
            fields["manufacturer"] = "Apple";
            Put("os_version_full", ReadSystemString("kern.osproductversion"));
            Put("model_code", ReadSystemString("hw.model"));
            // Only a model that starts with "MacBook" is marked "laptop". Any other model, or a
            // missing one (the "" default), records device_class as not_identified.
            if (fields.GetValueOrDefault("model_code", "").StartsWith("MacBook", StringComparison.Ordinal)) fields["device_class"] = "laptop";
            else missing["device_class"] = "not_identified";
        }
        else
        {
            // The chained assignment gives all four keys the same "unsupported" reason.
            missing["os_version_full"] = missing["model_code"] = missing["manufacturer"] = missing["device_class"] = "unsupported";
        }
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel && n.GetIPProperties().GatewayAddresses.Count > 0).ToArray();
            // Exactly one match is classified. Zero matches record not_identified, and two or more
            // record ambiguous.
            if (interfaces.Length == 1) fields["network_type"] = interfaces[0].NetworkInterfaceType switch { NetworkInterfaceType.Wireless80211 => "wifi", NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => "ethernet", _ => "other" };
            else missing["network_type"] = interfaces.Length > 1 ? "ambiguous" : "not_identified";
        }
        catch { missing["network_type"] = "permission_denied"; }
        // Unrecognised or null modes are left out silently and are not recorded in the missing
        // map.
        if (proxyMode is "system" or "tun") fields["proxy_mode"] = proxyMode;
        if (routingMode is "global" or "rule") fields["routing_mode"] = routingMode;
        return new AutomaticEnvironmentSnapshot(fields, missing);

        void Put(string key, string? value)
        {
            // A null or whitespace-only value is recorded as not_exposed instead of being stored.
            if (string.IsNullOrWhiteSpace(value)) missing[key] = "not_exposed"; else fields[key] = value;
        }
    }

    private static string? ReadSystemString(string key)
    {
        var buffer = new byte[256];
        var length = (nuint)buffer.Length;
        // Null comes back on a sysctl failure or a reported length over 256. Trailing NULs are
        // trimmed, so a 5-byte result with a terminating zero yields 4 characters.
        return sysctlbyname(key, buffer, ref length, 0, 0) == 0 && length <= 256
            ? Encoding.UTF8.GetString(buffer, 0, (int)length).TrimEnd('\0')
            : null;
    }
}
