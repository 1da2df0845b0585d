/*
 * Collects a snapshot of the local machine for the account service's environment report, using
 * only local reads. Seven OS, app, locale and timezone fields are always filled. Hardware, device
 * class and network type are added when they can be read. The caller's proxy and routing modes are
 * added when they are recognised values. Most hardware and network fields that cannot be filled
 * get a reason code in Missing instead of a value.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TellaDex.Platform;

public sealed record AutomaticEnvironmentSnapshot(
    Dictionary<string, string> Fields,
    Dictionary<string, string> Missing
);

public static class AutomaticEnvironment {
    [DllImport("powrprof.dll")] private static extern uint PowerDeterminePlatformRoleEx(uint version);

    /// Capture only local reads. Unsupported or inapplicable subfields are
    /// omitted and recorded as a structured reason.
    public static AutomaticEnvironmentSnapshot Capture(
        string? proxyMode = null, string? routingMode = null) {
        // These seven keys are always present; architecture is lower-cased, so X64 becomes "x64".
        var fields = new Dictionary<string, string> {
            ["os_family"] = OperatingSystem.IsWindows() ? "windows" : "other",
            ["os_version_full"] = Environment.OSVersion.Version.ToString(),
            ["architecture"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            ["app_name"] = "TellaDex Windows",
            ["app_version"] = typeof(AutomaticEnvironment).Assembly.GetName().Version?.ToString() ?? "unknown",
            ["locale"] = System.Globalization.CultureInfo.CurrentUICulture.Name,
            ["timezone"] = TimeZoneInfo.Local.Id
        };
        var missing = new Dictionary<string, string>();
        if (OperatingSystem.IsWindows()) {
            try {
                // The registry key may be absent, so bios can be null, and both values then land
                // in missing as not_identified.
                using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                Put("manufacturer", bios?.GetValue("SystemManufacturer") as string, 64);
                Put("model_code", bios?.GetValue("SystemProductName") as string, 80);
                // Only results 1, 2 and 8 map to a class; any other result records device_class as
                // not_identified.
                uint role = PowerDeterminePlatformRoleEx(2);
                if (role == 1) fields["device_class"] = "desktop";
                else if (role == 2) fields["device_class"] = "laptop";
                else if (role == 8) fields["device_class"] = "tablet";
                else missing["device_class"] = "not_identified";
            } catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException) {
                missing["manufacturer"] = "permission_denied";
                missing["model_code"] = "permission_denied";
                missing["device_class"] = "permission_denied";
            } catch {
                // Any other failure, such as the powrprof entry point being unavailable, records
                // only device_class, and hardware values already put stay in fields.
                missing["device_class"] = "unsupported";
            }
        }
        try {
            // An interface counts as active only when it is up, is neither loopback nor tunnel,
            // and has at least one gateway.
            var active = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    && n.GetIPProperties().GatewayAddresses.Count > 0)
                .ToArray();
            // Exactly one active interface names the type. Two or more give ambiguous and none
            // gives not_identified, so Wi-Fi plus a wired link, both with gateways, yields
            // ambiguous.
            if (active.Length == 1) {
                fields["network_type"] = active[0].NetworkInterfaceType switch {
                    NetworkInterfaceType.Wireless80211 => "wifi",
                    NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
                        or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => "ethernet",
                    NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "cellular",
                    _ => "other"
                };
            } else missing["network_type"] = active.Length > 1 ? "ambiguous" : "not_identified";
        } catch { missing["network_type"] = "permission_denied"; }
        // Modes are copied only for the listed values; null or anything else is left out with no
        // reason in missing, and AccountApi's defaulted tuple arrives here as two nulls.
        if (proxyMode is "system" or "tun" or "manual" or "unknown") fields["proxy_mode"] = proxyMode;
        if (routingMode is "global" or "rule" or "direct" or "unknown") fields["routing_mode"] = routingMode;
        return new(fields, missing);

        // Blank values and the two listed strings count as not_identified. Any other value is
        // trimmed and cut to max characters, so a 90-character model name keeps its first 80.
        void Put(string key, string? value, int max) {
            if (string.IsNullOrWhiteSpace(value) || value.Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Default string", StringComparison.OrdinalIgnoreCase)) missing[key] = "not_identified";
            else { value = value.Trim(); if (value.Length > max) value = value[..max]; fields[key] = value; }
        }
    }
}
