/*
 * Tells a helper app on an Android device, over ADB, that a PC session is active. One shell
 * command creates the helper's folder, writes the current Unix time in milliseconds to a heartbeat
 * file and broadcasts the same value to the helper package. ClearHeartbeat deletes that file. The
 * DeviceInfo overloads first resolve an ADB serial and then hand off to the string overloads,
 * which do nothing when the serial is blank.
 */
using SelriZa.Core.Models;
using SelriZa.Device.Interfaces;
using SelriZa.Device.Services;

namespace SelriZa.Android.Services;

public class AndroidHelperSessionService
{
    public const string HelperPackageName = "com.evvara.backup";
    public const string HelperHeartbeatAction = "com.evvara.backup.PC_HEARTBEAT";
    public const string HelperHeartbeatExtraName = "pc_connected_at";
    public const string HelperRemoteFolder = "/sdcard/Android/data/com.evvara.backup/files/SelriZa";
    public const string HelperRemoteHeartbeatFile = HelperRemoteFolder + "/pc_connection_heartbeat.txt";

    private readonly IAdbCommandService _adbCommandService;

    public AndroidHelperSessionService()
    {
        _adbCommandService = new AdbCommandService();
    }

    public void SendHeartbeat(DeviceInfo deviceInfo)
    {
        var adbDeviceId = GetAdbDeviceId(deviceInfo);
        SendHeartbeat(adbDeviceId);
    }

    public void SendHeartbeat(string adbDeviceId)
    {
        // A blank serial, which is what GetAdbDeviceId returns for devices without ADB, sends no
        // command.
        if (string.IsNullOrWhiteSpace(adbDeviceId))
        {
            return;
        }

        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Because the steps are joined with &&, the write runs only if mkdir succeeded, and the
        // broadcast runs only if the write succeeded. --el sends the timestamp as a long extra.
        // The broadcast's output is discarded.
        var command =
            $"mkdir -p \"{HelperRemoteFolder}\" && " +
            $"echo {timestamp} > \"{HelperRemoteHeartbeatFile}\" && " +
            $"am broadcast -a {HelperHeartbeatAction} -p {HelperPackageName} --el {HelperHeartbeatExtraName} {timestamp} >/dev/null 2>&1";

        _adbCommandService.ExecuteShellCommand(adbDeviceId, command);
    }

    public void ClearHeartbeat(DeviceInfo deviceInfo)
    {
        var adbDeviceId = GetAdbDeviceId(deviceInfo);
        ClearHeartbeat(adbDeviceId);
    }

    public void ClearHeartbeat(string adbDeviceId)
    {
        if (string.IsNullOrWhiteSpace(adbDeviceId))
        {
            return;
        }

        _adbCommandService.ExecuteShellCommand(
            adbDeviceId,
            $"rm -f \"{HelperRemoteHeartbeatFile}\"");
    }

    /// <summary>
    /// The serial is resolved in this order: a null device gives empty; a non-blank AdbDeviceId
    /// wins; otherwise DeviceId is used, but only when HasAdbAccess is true. For example, an empty
    /// AdbDeviceId with HasAdbAccess false gives empty, so no command is sent.
    /// </summary>
    private static string GetAdbDeviceId(DeviceInfo? deviceInfo)
    {
        if (deviceInfo == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(deviceInfo.AdbDeviceId))
        {
            return deviceInfo.AdbDeviceId;
        }

        return deviceInfo.HasAdbAccess ? deviceInfo.DeviceId : string.Empty;
    }
}
