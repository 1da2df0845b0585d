/*
 * Turns an account and its device list into one preparation result for connecting. Accounts that
 * cannot connect get pending or blocked without any service call. Otherwise the first listed
 * device serves as the account's shared device, and its profile is downloaded only when needed.
 * Nothing is cached, so every PrepareAsync call reads the device list again.
 */
using System.Text.Json.Nodes;
using TellaDex.Contracts;

namespace TellaDex.Platform;

public sealed record DevicePreparation(
    string State,
    string Message,
    AccountDevice? Device,
    IReadOnlyList<AccountDevice> Devices,
    JsonObject? Profile = null
);

public sealed class AccountDeviceProvisioner {
    private AccountApi api;

    public AccountDeviceProvisioner(AccountApi api) => this.api = api;

    /// <summary>
    /// Called after this device was deactivated. PrepareAsync decides from the device list on
    /// every call and keeps no device choice between calls, so there is nothing to forget.
    /// </summary>
    public void ForgetDeviceIntent() {
    }

    public async Task<DevicePreparation> PrepareAsync(AccountInfo account,
        string? currentProfileDeviceId, bool forceDownload, CancellationToken ct) {
        if (!account.CanConnect) {
            // Only these two entitlement states mean the service is still setting up; any other
            // state, or none, is reported as blocked.
            bool pending = account.EntitlementState is "active" or "pending_vpn";
            return pending
                ? new DevicePreparation("pending", "账户正在准备连接服务，客户端会继续自动同步。", null, [])
                : new DevicePreparation("blocked", "账户连接服务尚未就绪，请在官网检查套餐状态。", null, []);
        }
        var devices = await api.GetDevicesAsync(ct);
        var shared = devices.FirstOrDefault();
        // An empty list and a first device that is not yet active both give pending, with the list
        // attached.
        if (shared is null || shared.Status != "active") {
            return new DevicePreparation("pending", "正在准备账号共用的航线配置，客户端会自动同步。", shared, devices);
        }
        // The download runs when it is forced or when the local profile belongs to another device
        // id; a null currentProfileDeviceId always differs, so it downloads.
        JsonObject? profile = forceDownload || currentProfileDeviceId != shared.Id
            ? await api.DownloadProfileAsync(shared.Id, ct) : null;
        return new DevicePreparation("ready", "航线已自动同步，所有设备共用账号订阅。", shared, devices, profile);
    }
}
