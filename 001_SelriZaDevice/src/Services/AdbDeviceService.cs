/*
 * Builds DeviceInfo entries for Android devices that adb reports as ready. GetAdbDeviceRecords
 * runs "adb devices -l" through the command service and parses each line into an ID, a transport
 * ID and a model. GetAdbDevices then maps each record to a DeviceInfo with fixed ADB connection
 * flags. Manufacturer and Android version are left empty, so the display name comes from the model
 * alone.
 */
using SelriZa.Core.Enums;
using SelriZa.Core.Models;
using SelriZa.Device.Interfaces;

namespace SelriZa.Device.Services;

public class AdbDeviceService : IAdbDeviceService
{
    private readonly IAdbCommandService _adbCommandService;

    /// <summary>
    /// Creates its own command service instead of receiving one, so every instance runs adb through
    /// AdbCommandService.
    /// </summary>
    public AdbDeviceService()
    {
        _adbCommandService = new AdbCommandService();
    }

    public List<DeviceInfo> GetAdbDevices()
    {
        var resultDevices = new List<DeviceInfo>();

        foreach (var adbRecord in GetAdbDeviceRecords())
        {
            var deviceId = adbRecord.DeviceId;
            var model = adbRecord.Model;
            var deviceName = BuildDeviceName(string.Empty, model);

            resultDevices.Add(new DeviceInfo
            {
                DeviceId = deviceId,
                AdbDeviceId = deviceId,
                ConnectionSessionId = !string.IsNullOrWhiteSpace(adbRecord.TransportId)
                    ? $"adb-{adbRecord.TransportId}"
                    : $"adb-{deviceId}",
                DeviceName = deviceName,
                Manufacturer = string.Empty,
                Model = model,
                SerialNumber = deviceId,
                AndroidVersion = string.Empty,
                IosVersion = string.Empty,
                Platform = DevicePlatform.Android,
                ConnectionType = DeviceConnectionType.Adb,
                IsConnected = true,
                IsMediaAccessAvailable = false,
                IsAdbAvailable = true
            });
        }

        return resultDevices;
    }

    private List<AdbDeviceRecord> GetAdbDeviceRecords()
    {
        var records = new List<AdbDeviceRecord>();
        var rawDevices = _adbCommandService.ExecuteAdbCommand("devices -l");

        // Blank output yields an empty list. Error or timeout text from the command service still
        // reaches line parsing, where lines whose second token is not device are skipped.
        if (string.IsNullOrWhiteSpace(rawDevices))
            return records;

        var lines = rawDevices.Split('\n');

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line))
                continue;

            if (line.StartsWith("List of devices attached", StringComparison.OrdinalIgnoreCase))
                continue;

            // An empty separator array splits on any whitespace. For example, "R58N123 device
            // model:Galaxy_S21 transport_id:5" gives ID R58N123, state device, and key:value
            // tokens after them.
            var parts = line.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                continue;

            var deviceId = parts[0].Trim();
            var state = parts[1].Trim();
            if (!string.Equals(state, "device", StringComparison.OrdinalIgnoreCase))
                continue;

            if (string.IsNullOrWhiteSpace(deviceId))
                continue;

            var transportId = ReadAdbListValue(parts, "transport_id");
            var model = ReadAdbListValue(parts, "model");
            records.Add(new AdbDeviceRecord(deviceId, transportId, NormalizeAdbListValue(model)));
        }

        return records;
    }

    private static string ReadAdbListValue(IEnumerable<string> parts, string key)
    {
        var prefix = $"{key}:";
        // Takes the first token that starts with "key:" (ignoring case) and returns the rest, so
        // model:Pixel_7 gives Pixel_7; a missing key gives an empty string.
        var source = parts.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(source)
            ? string.Empty
            : source[prefix.Length..].Trim();
    }

    private static string NormalizeAdbListValue(string value)
    {
        // Underscores become spaces, so Pixel_7 becomes Pixel 7; blank input becomes an empty
        // string.
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Replace('_', ' ').Trim();
    }

    private string BuildDeviceName(string manufacturer, string model)
    {
        // If both parts are blank, a fixed fallback name is returned; otherwise the method returns
        // whichever part is present, or both joined by a space.
        if (string.IsNullOrWhiteSpace(manufacturer) && string.IsNullOrWhiteSpace(model))
            return "Android Cihaz";

        if (string.IsNullOrWhiteSpace(manufacturer))
            return model;

        if (string.IsNullOrWhiteSpace(model))
            return manufacturer;

        return $"{manufacturer} {model}";
    }

    private sealed record AdbDeviceRecord(string DeviceId, string TransportId, string Model);
}
