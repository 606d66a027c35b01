/*
 * Lists portable devices seen through WPD with the MediaDevices library. Each one is classified as
 * Apple, Android or Unknown by keywords in its own name and ID and in Win32_PnPEntity records read
 * through WMI. Each device is matched to PnP records, and from these its platform, manufacturer,
 * model, name and connection type are derived. If any device stays Unknown, the whole scan runs
 * once more after a short pause. The result has one entry per device key, with Apple devices
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using MediaDevices;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;
using SelriZa.Device.Interfaces;

namespace SelriZa.Device.Services;

/// <summary>
/// MTP üzerinden okunan taşınabilir cihazlar için platform tespit katmanı.
/// WPD sonucu Win32_PnPEntity bilgileriyle eşleştirilerek platform belirlenir.
/// </summary>
public class MtpDeviceService : IMtpDeviceService
{
    /// <summary>
    /// Pause in milliseconds before the single rescan that an Unknown platform triggers.
    /// </summary>
    private const int RetryDelayMs = 700;

    /// <summary>
    /// One Win32_PnPEntity row with control characters removed, used only as extra classification
    /// evidence.
    /// </summary>
    private sealed class PnpEvidence
    {
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string PnpClass { get; set; } = string.Empty;
        public string Service { get; set; } = string.Empty;
    }

    public List<DeviceInfo> GetMtpDevices()
    {
        // PnP records are loaded again for each scan, so a retry uses fresh PnP records as well as
        // a fresh WPD list.
        var firstDevices = BuildDevices(LoadPnpEvidence());

        // Platform Unknown kalırsa kısa bir beklemeden sonra bir kez daha tara.
        if (firstDevices.Any(x => x.Platform == DevicePlatform.Unknown))
        {
            Thread.Sleep(RetryDelayMs);
            var retryDevices = BuildDevices(LoadPnpEvidence());
            firstDevices = MergeRetryResults(firstDevices, retryDevices);
        }

        // Entries that share a key, ignoring case, are reduced to the one with the highest
        // classification score, then preferably one with a non-blank name. For example, entries
        // scoring 230 and 30 for one ID keep the 230 one. The list is then sorted by
        // GetPlatformPriority, with the name as tie-breaker.
        return firstDevices
            .GroupBy(x => GetDeviceKey(x), StringComparer.OrdinalIgnoreCase)
            .Select(g => g
                .OrderByDescending(GetClassificationScore)
                .ThenByDescending(x => !string.IsNullOrWhiteSpace(x.DeviceName))
                .First())
            .OrderBy(GetPlatformPriority)
            .ThenBy(x => x.DeviceName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Each WPD device gets exactly one entry. DeviceId falls back to the resolved name, which is
    /// never blank, so later keys always have a value. Apple devices are tagged Afc, all others
    /// Mtp, and no entry claims ADB access.
    /// </summary>
    private static List<DeviceInfo> BuildDevices(List<PnpEvidence> evidence)
    {
        var devices = new List<DeviceInfo>();

        foreach (var mediaDevice in MediaDevice.GetDevices())
        {
            var deviceName = NormalizeText(mediaDevice.Description);
            var deviceId = NormalizeText(mediaDevice.DeviceId);
            var matchedEvidence = MatchEvidence(deviceName, deviceId, evidence);
            var platform = DetectPlatform(deviceName, deviceId, matchedEvidence);
            var manufacturer = ResolveManufacturer(platform, matchedEvidence, deviceName);
            var model = ResolveModel(deviceName, matchedEvidence);
            var connectionType = platform == DevicePlatform.Apple ? DeviceConnectionType.Afc : DeviceConnectionType.Mtp;
            var resolvedDeviceName = ResolveDeviceName(deviceName, manufacturer, model, platform);

            devices.Add(new DeviceInfo
            {
                DeviceId = string.IsNullOrWhiteSpace(deviceId) ? resolvedDeviceName : deviceId,
                ConnectionSessionId = BuildConnectionSessionId(deviceId, resolvedDeviceName, platform),
                DeviceName = resolvedDeviceName,
                Manufacturer = manufacturer,
                Model = model,
                SerialNumber = string.Empty,
                AndroidVersion = string.Empty,
                IosVersion = string.Empty,
                Platform = platform,
                ConnectionType = connectionType,
                IsConnected = true,
                IsMediaAccessAvailable = true,
                IsAdbAvailable = false
            });
        }

        return devices;
    }

    private static List<DeviceInfo> MergeRetryResults(List<DeviceInfo> initialDevices, List<DeviceInfo> retryDevices)
    {
        // Retry entries sharing a key, compared case-insensitively, are reduced to the
        // highest-scoring one before lookup.
        var retryByKey = retryDevices
            .GroupBy(GetDeviceKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(GetClassificationScore).First(), StringComparer.OrdinalIgnoreCase);
        var merged = new List<DeviceInfo>();

        // A first-scan entry is replaced by its retry counterpart when that scores at least as
        // high, so ties go to the retry. For example, an Unknown entry scoring 30 gives way to an
        // Android retry scoring 230.
        foreach (var initial in initialDevices)
        {
            if (retryByKey.TryGetValue(GetDeviceKey(initial), out var retry))
            {
                merged.Add(GetClassificationScore(retry) >= GetClassificationScore(initial) ? retry : initial);
            }
            else
            {
                merged.Add(initial);
            }
        }

        // Devices that appear only in the retry are added here. Entries missing from the retry
        // stay as the first scan found them.
        foreach (var retry in retryDevices)
        {
            if (!merged.Any(x => string.Equals(GetDeviceKey(x), GetDeviceKey(retry), StringComparison.OrdinalIgnoreCase)))
            {
                merged.Add(retry);
            }
        }

        return merged;
    }

    /// <summary>
    /// Reads Name, Manufacturer, DeviceID, PNPClass and Service of every PnP entity through WMI. If
    /// it fails partway, the rows read so far are returned, possibly none. BuildDevices then
    /// classifies from the WPD name and ID alone.
    /// </summary>
    private static List<PnpEvidence> LoadPnpEvidence()
    {
        var evidence = new List<PnpEvidence>();

        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, Manufacturer, DeviceID, PNPClass, Service FROM Win32_PnPEntity");

            foreach (var item in searcher.Get())
            {
                evidence.Add(new PnpEvidence
                {
                    Name = NormalizeText(item["Name"]?.ToString()),
                    Manufacturer = NormalizeText(item["Manufacturer"]?.ToString()),
                    DeviceId = NormalizeText(item["DeviceID"]?.ToString()),
                    PnpClass = NormalizeText(item["PNPClass"]?.ToString()),
                    Service = NormalizeText(item["Service"]?.ToString())
                });
            }
        }
        catch
        {
            // PnP okuması yalnızca ikincil platform kanıtı olduğu için WPD tespitini durdurmaz.
        }

        return evidence;
    }

    /// <summary>
    /// A PnP record matches when its ID and the WPD ID, or its name and the WPD description,
    /// contain one another in either direction, ignoring case. Blank fields never match, because
    /// ContainsIgnoreCase rejects them. Every matching record is returned, not only the first.
    /// </summary>
    private static List<PnpEvidence> MatchEvidence(string deviceName, string deviceId, List<PnpEvidence> evidence)
    {
        var matches = new List<PnpEvidence>();

        foreach (var item in evidence)
        {
            if (ContainsIgnoreCase(item.DeviceId, deviceId) ||
                ContainsIgnoreCase(deviceId, item.DeviceId) ||
                ContainsIgnoreCase(item.Name, deviceName) ||
                ContainsIgnoreCase(deviceName, item.Name))
            {
                matches.Add(item);
            }
        }

        if (matches.Count > 0)
        {
            return matches;
        }

        // WPD adı ile PnP adı birebir eşleşmezse portable/WPD kanıtı ad benzerliğiyle kullanılır.
        return evidence
            .Where(x => IsPortableEvidence(x) && IsLikelyNameMatch(deviceName, x.Name))
            .ToList();
    }

    /// <summary>
    /// Apple keywords are checked before Android ones, so a device with both kinds of signal counts
    /// as Apple. The PnP Service field counts toward Apple but not toward Android.
    /// </summary>
    private static DevicePlatform DetectPlatform(string deviceName, string deviceId, List<PnpEvidence> evidence)
    {
        if (HasAppleSignal(deviceName) || HasAppleSignal(deviceId) || evidence.Any(HasAppleSignal))
        {
            return DevicePlatform.Apple;
        }

        if (HasAndroidSignal(deviceName) || HasAndroidSignal(deviceId) || evidence.Any(HasAndroidSignal))
        {
            return DevicePlatform.Android;
        }

        return DevicePlatform.Unknown;
    }

    /// <summary>
    /// The first non-blank PnP manufacturer wins, whatever the platform. Only without one does
    /// Apple default to "Apple". Otherwise the name is guessed from brand words in the WPD
    /// description; for example "Redmi Note 9" gives "Xiaomi".
    /// </summary>
    private static string ResolveManufacturer(DevicePlatform platform, List<PnpEvidence> evidence, string deviceName)
    {
        var manufacturer = evidence.Select(x => x.Manufacturer).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        if (!string.IsNullOrWhiteSpace(manufacturer))
        {
            return manufacturer;
        }

        if (platform == DevicePlatform.Apple)
        {
            return "Apple";
        }

        if (ContainsIgnoreCase(deviceName, "samsung"))
        {
            return "Samsung";
        }

        if (ContainsIgnoreCase(deviceName, "xiaomi") || ContainsIgnoreCase(deviceName, "redmi"))
        {
            return "Xiaomi";
        }

        if (ContainsIgnoreCase(deviceName, "huawei"))
        {
            return "Huawei";
        }

        if (ContainsIgnoreCase(deviceName, "oppo"))
        {
            return "OPPO";
        }

        if (ContainsIgnoreCase(deviceName, "vivo"))
        {
            return "vivo";
        }

        return string.Empty;
    }

    /// <summary>
    /// Prefers the WPD description unless it is blank or the "MTP Cihaz" placeholder. Next comes
    /// the first non-blank matched PnP name, and last the placeholder, so the result is never
    /// blank.
    /// </summary>
    private static string ResolveModel(string deviceName, List<PnpEvidence> evidence)
    {
        if (!string.IsNullOrWhiteSpace(deviceName) &&
            !string.Equals(deviceName, "MTP Cihaz", StringComparison.OrdinalIgnoreCase))
        {
            return deviceName;
        }

        var pnpModel = evidence.Select(x => x.Name).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        return string.IsNullOrWhiteSpace(pnpModel) ? "MTP Cihaz" : pnpModel;
    }

    /// <summary>
    /// ResolveModel never returns blank, so a blank or placeholder description leads to
    /// "manufacturer model" here. For example, manufacturer "Samsung" and PnP name "SAMSUNG
    /// Android" give "Samsung SAMSUNG Android". With no manufacturer and no PnP name, the result is
    /// "MTP Cihaz".
    /// </summary>
    private static string ResolveDeviceName(string deviceName, string manufacturer, string model, DevicePlatform platform)
    {
        if (!string.IsNullOrWhiteSpace(deviceName) &&
            !string.Equals(deviceName, "MTP Cihaz", StringComparison.OrdinalIgnoreCase))
        {
            return deviceName;
        }

        var constructedName = $"{manufacturer} {model}".Trim();
        if (!string.IsNullOrWhiteSpace(constructedName))
        {
            return constructedName;
        }

        return platform == DevicePlatform.Apple ? "Apple Cihaz" : "MTP Cihaz";
    }

    /// <summary>
    /// The seed is the device ID, or the name when the ID is blank, reduced to lowercase letters
    /// and digits; for example ID "USB#ABC-1" gives "mtp-usbabc1".
    /// </summary>
    private static string BuildConnectionSessionId(string deviceId, string deviceName, DevicePlatform platform)
    {
        var seed = !string.IsNullOrWhiteSpace(deviceId) ? deviceId : deviceName;
        return (platform == DevicePlatform.Apple ? "apple-mtp-" : "mtp-") + MakeSafeKey(seed);
    }

    /// <summary>
    /// Platform counts most: Apple 300, Android 200, Unknown 0. On top come 50 for Afc, 20 for a
    /// manufacturer and 10 for a model. An Apple entry with both fields scores 380 and an Android
    /// one 230. An Unknown entry reaches at most 30, so any classified entry beats any Unknown one.
    /// </summary>
    private static int GetClassificationScore(DeviceInfo device)
    {
        var score = 0;

        if (device.Platform == DevicePlatform.Apple)
        {
            score += 300;
        }
        else if (device.Platform == DevicePlatform.Android)
        {
            score += 200;
        }

        if (device.ConnectionType == DeviceConnectionType.Afc)
        {
            score += 50;
        }

        if (!string.IsNullOrWhiteSpace(device.Manufacturer))
        {
            score += 20;
        }

        if (!string.IsNullOrWhiteSpace(device.Model))
        {
            score += 10;
        }

        return score;
    }

    /// <summary>
    /// Lower values sort first: Apple 0, Android reporting ADB access 1, other Android 2, all
    /// others 3.
    /// </summary>
    private static int GetPlatformPriority(DeviceInfo device)
    {
        return device.Platform switch
        {
            DevicePlatform.Apple => 0,
            DevicePlatform.Android when device.HasAdbAccess => 1,
            DevicePlatform.Android => 2,
            _ => 3
        };
    }

    /// <summary>
    /// Uses the trimmed DeviceId first, then the session ID, then manufacturer|model|name. Callers
    /// compare keys ignoring case.
    /// </summary>
    private static string GetDeviceKey(DeviceInfo device)
    {
        if (!string.IsNullOrWhiteSpace(device.DeviceId))
        {
            return device.DeviceId.Trim();
        }

        if (!string.IsNullOrWhiteSpace(device.ConnectionSessionId))
        {
            return device.ConnectionSessionId.Trim();
        }

        return $"{device.Manufacturer}|{device.Model}|{device.DeviceName}".Trim();
    }

    private static bool HasAppleSignal(PnpEvidence evidence)
    {
        return HasAppleSignal(evidence.Name) ||
               HasAppleSignal(evidence.Manufacturer) ||
               HasAppleSignal(evidence.DeviceId) ||
               HasAppleSignal(evidence.Service);
    }

    /// <summary>
    /// The value is lowercased and searched for substrings, so a value that merely contains one of
    /// these words anywhere counts as a signal.
    /// </summary>
    private static bool HasAppleSignal(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.ToLowerInvariant();
        return normalized.Contains("apple") ||
               normalized.Contains("iphone") ||
               normalized.Contains("ipad") ||
               normalized.Contains("ipod") ||
               normalized.Contains("apple mobile device") ||
               normalized.Contains("usbaapl") ||
               normalized.Contains("05ac") ||
               normalized.Contains("vid_05ac");
    }

    private static bool HasAndroidSignal(PnpEvidence evidence)
    {
        return HasAndroidSignal(evidence.Name) ||
               HasAndroidSignal(evidence.Manufacturer) ||
               HasAndroidSignal(evidence.DeviceId);
    }

    /// <summary>
    /// Besides brand names, the substrings "adb" and "mtp usb device" also count as Android
    /// signals.
    /// </summary>
    private static bool HasAndroidSignal(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.ToLowerInvariant();
        return normalized.Contains("android") ||
               normalized.Contains("samsung") ||
               normalized.Contains("xiaomi") ||
               normalized.Contains("redmi") ||
               normalized.Contains("oppo") ||
               normalized.Contains("vivo") ||
               normalized.Contains("realme") ||
               normalized.Contains("huawei") ||
               normalized.Contains("honor") ||
               normalized.Contains("oneplus") ||
               normalized.Contains("motorola") ||
               normalized.Contains("adb") ||
               normalized.Contains("mtp usb device");
    }

    /// <summary>
    /// Only records that pass this test are used by the name-token fallback in MatchEvidence.
    /// </summary>
    private static bool IsPortableEvidence(PnpEvidence evidence)
    {
        return ContainsIgnoreCase(evidence.PnpClass, "WPD") ||
               ContainsIgnoreCase(evidence.PnpClass, "Portable") ||
               ContainsIgnoreCase(evidence.Service, "Wpd") ||
               ContainsIgnoreCase(evidence.Name, "MTP");
    }

    /// <summary>
    /// True when both strings share a space-separated token of at least four characters, ignoring
    /// case. For example, "Galaxy A52" and "Samsung Galaxy MTP" share "Galaxy", while a shared
    /// "A52" alone is too short.
    /// </summary>
    private static bool IsLikelyNameMatch(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        var firstTokens = first.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var secondTokens = second.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        return firstTokens.Any(x => secondTokens.Any(y =>
            string.Equals(x, y, StringComparison.OrdinalIgnoreCase) && x.Length >= 4));
    }

    /// <summary>
    /// Ordinal substring test that ignores case. It is false when either side is blank, which keeps
    /// empty PnP fields from matching everything.
    /// </summary>
    private static bool ContainsIgnoreCase(string source, string value)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Trims, then drops control characters one by one. Null or whitespace becomes an empty string,
    /// so later fields are never null.
    /// </summary>
    private static string NormalizeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        var trimmed = value.Trim();

        for (var i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];

            if (char.IsControl(ch))
            {
                continue;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Keeps letters and digits, lowercased. Blank input, or input without any letter or digit,
    /// gives a new 32-digit GUID string, so such keys differ on every call.
    /// </summary>
    private static string MakeSafeKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Guid.NewGuid().ToString("N");
        }

        var chars = value.Where(ch => char.IsLetterOrDigit(ch))
                         .Select(char.ToLowerInvariant)
                         .ToArray();

        return chars.Length > 0
            ? new string(chars)
            : Guid.NewGuid().ToString("N");
    }
}
