/*
 * Builds one list of connected phones by appending the ADB results and then the MTP/WPD results,
 * and then collapsing entries that describe the same device. The first occurrence becomes the
 * merge target, so an ADB entry absorbs a matching MTP entry. The ADB entry keeps its own values
 * and takes only what it lacks. Merging also works within one source, so two MTP entries with the
 * same ID collapse as well.
 */
using SelriZa.Core.Enums;
using SelriZa.Core.Models;
using SelriZa.Device.Interfaces;

namespace SelriZa.Device.Services;

/// <summary>
/// Android ADB ve platform-neutral MTP cihaz tespitini birleştirir.
/// </summary>
public class DeviceDetectionService : IDeviceDetectionService
{
    private readonly IAdbDeviceService _adbDeviceService;
    private readonly IMtpDeviceService _mtpDeviceService;

    public DeviceDetectionService(
        IAdbDeviceService adbDeviceService,
        IMtpDeviceService mtpDeviceService)
    {
        _adbDeviceService = adbDeviceService;
        _mtpDeviceService = mtpDeviceService;
    }

    public List<DeviceInfo> GetConnectedDevices()
    {
        var result = new List<DeviceInfo>();

        // STANDART 2 satır 252-257, 298: ADB erişimi ayrı katmandan taşınır ve tüm
        // bağlı Android cihazlar DeviceInfo modeline çevrilir.
        result.AddRange(_adbDeviceService.GetAdbDevices());

        // ADB taraması; Android/MTP/WPD gerçek depolama erişimi ile aynı şey değildir.
        // ADB aşaması çalışsa bile erişim sağlayamayan cihaz gizlenmesin; platform-neutral MTP taraması her zaman tamamlanır.
        result.AddRange(_mtpDeviceService.GetMtpDevices());

        return MergeDevices(result);
    }

    /// <summary>
    /// Each incoming device is compared with every entry kept so far. The first match absorbs it;
    /// with no match it is kept as a new entry. Output order therefore follows first appearance.
    /// </summary>
    private static List<DeviceInfo> MergeDevices(List<DeviceInfo> devices)
    {
        var merged = new List<DeviceInfo>();

        foreach (var device in devices)
        {
            var existing = merged.FirstOrDefault(x => IsSameDevice(x, device));

            if (existing is null)
            {
                merged.Add(device);
                continue;
            }

            MergeInto(existing, device);
        }

        return merged;
    }

    /// <summary>
    /// Three tests run in order: equal non-blank DeviceId, equal non-blank session ID, or equal
    /// name, manufacturer and model on different connection types. ADB session IDs start with
    /// "adb-" and MTP ones with "mtp-" or "apple-mtp-", so the session test never pairs entries
    /// from the two sources. Cross-source pairing relies on the ID or on the triple. All
    /// comparisons ignore case, and two empty strings in the triple count as equal.
    /// </summary>
    private static bool IsSameDevice(DeviceInfo existing, DeviceInfo candidate)
    {
        if (!string.IsNullOrWhiteSpace(existing.DeviceId) &&
            !string.IsNullOrWhiteSpace(candidate.DeviceId) &&
            string.Equals(existing.DeviceId, candidate.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(existing.ConnectionSessionId) &&
            !string.IsNullOrWhiteSpace(candidate.ConnectionSessionId) &&
            string.Equals(existing.ConnectionSessionId, candidate.ConnectionSessionId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(existing.DeviceName, candidate.DeviceName, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(existing.Manufacturer, candidate.Manufacturer, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(existing.Model, candidate.Model, StringComparison.OrdinalIgnoreCase) &&
               existing.ConnectionType != candidate.ConnectionType;
    }

    /// <summary>
    /// Target values win. A source value is copied only where the target is Unknown or blank, or,
    /// for name and model, holds the "MTP Cihaz" placeholder.
    /// </summary>
    private static void MergeInto(DeviceInfo target, DeviceInfo source)
    {
        if (target.Platform == DevicePlatform.Unknown)
        {
            target.Platform = source.Platform;
        }

        if (target.ConnectionType == DeviceConnectionType.Unknown)
        {
            target.ConnectionType = source.ConnectionType;
        }

        if (string.IsNullOrWhiteSpace(target.DeviceName) || string.Equals(target.DeviceName, "MTP Cihaz", StringComparison.OrdinalIgnoreCase))
        {
            target.DeviceName = source.DeviceName;
        }

        if (string.IsNullOrWhiteSpace(target.Manufacturer))
        {
            target.Manufacturer = source.Manufacturer;
        }

        if (string.IsNullOrWhiteSpace(target.Model) || string.Equals(target.Model, "MTP Cihaz", StringComparison.OrdinalIgnoreCase))
        {
            target.Model = source.Model;
        }

        if (string.IsNullOrWhiteSpace(target.SerialNumber))
        {
            target.SerialNumber = source.SerialNumber;
        }

        if (string.IsNullOrWhiteSpace(target.AndroidVersion))
        {
            target.AndroidVersion = source.AndroidVersion;
        }

        if (string.IsNullOrWhiteSpace(target.IosVersion))
        {
            target.IosVersion = source.IosVersion;
        }

        if (string.IsNullOrWhiteSpace(target.DeviceId))
        {
            target.DeviceId = source.DeviceId;
        }

        if (string.IsNullOrWhiteSpace(target.ConnectionSessionId))
        {
            target.ConnectionSessionId = source.ConnectionSessionId;
        }

        // Capability flags are OR-ed, so a device seen once with ADB and once with media access
        // ends with both set. No flag is ever cleared here.
        target.IsConnected |= source.IsConnected;
        target.IsMediaAccessAvailable |= source.IsMediaAccessAvailable;
        target.IsAdbAvailable |= source.IsAdbAvailable;
        target.IsAfcAvailable |= source.IsAfcAvailable;
    }
}
