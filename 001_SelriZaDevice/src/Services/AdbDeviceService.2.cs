/*
 * Turns each adb serial that is in "device" state into a DeviceInfo by reading five system
 * properties over adb shell. The properties are read one after another, so each device costs five
 * more adb processes. Every entry is marked as an Android device on ADB, with the connected, media
 * and ADB flags set.
 */
using SelriZa.Core.Enums;
using SelriZa.Core.Models;
using SelriZa.Device.Interfaces;

namespace SelriZa.Device.Services;

/// <summary>
/// ADB cihazlarını standart EVVARA_BACKUP DeviceInfo modeline çevirir.
/// </summary>
public class AdbDeviceService : IAdbDeviceService
{
    private readonly IAdbCommandService _adbCommandService;

    public AdbDeviceService(IAdbCommandService adbCommandService)
    {
        _adbCommandService = adbCommandService;
    }

    public List<DeviceInfo> GetAdbDevices()
    {
        var deviceIds = _adbCommandService.GetConnectedDeviceIds();
        var devices = new List<DeviceInfo>();

        foreach (var deviceId in deviceIds)
        {
            var manufacturer = TryGetProp(deviceId, "ro.product.manufacturer");
            var model = TryGetProp(deviceId, "ro.product.model");
            var deviceName = TryGetProp(deviceId, "ro.product.device");
            var serialNumber = TryGetProp(deviceId, "ro.serialno");
            var androidVersion = TryGetProp(deviceId, "ro.build.version.release");

            // DeviceName falls back to the adb serial when ro.product.device comes back empty. The
            // other property values are stored as they were returned.
            devices.Add(new DeviceInfo
            {
                DeviceId = deviceId,
                ConnectionSessionId = BuildConnectionSessionId(deviceId),
                DeviceName = !string.IsNullOrWhiteSpace(deviceName) ? deviceName : deviceId,
                Manufacturer = manufacturer,
                Model = model,
                SerialNumber = serialNumber,
                AndroidVersion = androidVersion,
                IosVersion = string.Empty,
                Platform = DevicePlatform.Android,
                ConnectionType = DeviceConnectionType.Adb,

                // ADB cihazı varsa MTP/depolama erişimi de var demektir.
                IsConnected = true,
                IsMediaAccessAvailable = true,
                IsAdbAvailable = true
            });
        }

        return devices;
    }

    /// <summary>
    /// Anything thrown by ExecuteShellCommand gives an empty string. Otherwise the command's
    /// trimmed text becomes the property value.
    /// </summary>
    private string TryGetProp(string deviceId, string propName)
    {
        try
        {
            var result = _adbCommandService.ExecuteShellCommand(deviceId, $"getprop {propName}");
            return result.Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string BuildConnectionSessionId(string deviceId)
    {
        // Keeps letters, digits, '-', '_' and '.', then lowercases the result; for example
        // "ABC:12" gives "adb-abc12". If no character is kept, a new GUID is used, so that ID
        // changes on every scan.
        var safe = new string(deviceId.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' or '.').ToArray());
        return $"adb-{(string.IsNullOrWhiteSpace(safe) ? Guid.NewGuid().ToString("N") : safe.ToLowerInvariant())}";
    }
}
