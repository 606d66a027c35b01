/*
 * Detects USB devices of one vendor that may be in download mode. It first queries WMI
 * Win32_PnPEntity and falls back to walking the registry USB enumeration tree only when the WMI
 * pass finds nothing. Both passes build the same device record: display name, ids, COM port,
 * VID/PID and a keyword-based download-mode flag. Each pass then dedupes by device id, ignoring
 * case, and hands the result to CollapseCompositeInterfaces. Any exception during a scan is
 * swallowed, and the entries gathered up to that point are returned. The helpers turn missing
 * registry or WMI values into empty strings instead of null.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace SelriZa.SamsungFlashEngine
{
    internal sealed class SamsungDownloadModeDetector
    {
        /// <summary>
        /// A non-empty WMI result returns at once, so registry entries are never merged with it.
        /// </summary>
        public IReadOnlyList<SamsungDetectedDownloadModeDevice> Detect()
        {
            var presentPnpResults = DetectPresentPnPDevices();
            if (presentPnpResults.Count > 0)
            {
                return presentPnpResults;
            }

            var results = new List<SamsungDetectedDownloadModeDevice>();

            try
            {
                // OpenSubKey returns null when the key does not exist, and the method then returns
                // an empty list.
                using var usbRoot = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
                if (usbRoot is null)
                {
                    return results;
                }

                // Only vendor keys that pass IsSamsungUsbKey are opened, and each of their
                // instance subkeys becomes one candidate record.
                foreach (var vendorKeyName in usbRoot.GetSubKeyNames())
                {
                    if (!IsSamsungUsbKey(vendorKeyName))
                    {
                        continue;
                    }

                    using var vendorKey = usbRoot.OpenSubKey(vendorKeyName);
                    if (vendorKey is null)
                    {
                        continue;
                    }

                    foreach (var deviceInstanceName in vendorKey.GetSubKeyNames())
                    {
                        using var deviceKey = vendorKey.OpenSubKey(deviceInstanceName);
                        if (deviceKey is null)
                        {
                            continue;
                        }

                        // The display name falls back from FriendlyName to DeviceDesc and then to
                        // the raw vendor key name, so it is never empty.
                        var displayName = ReadString(deviceKey, "FriendlyName");
                        if (string.IsNullOrWhiteSpace(displayName))
                        {
                            displayName = ReadString(deviceKey, "DeviceDesc");
                        }

                        if (string.IsNullOrWhiteSpace(displayName))
                        {
                            displayName = vendorKeyName;
                        }

                        // Example: vendor key "VID_04E8&PID_685D" with instance "ABC" gives
                        // DeviceId "VID_04E8&PID_685D\ABC" and DevicePath
                        // "USB\VID_04E8&PID_685D\ABC", and ParseVidPid yields ("VID_04E8",
                        // "PID_685D").
                        var deviceId = $"{vendorKeyName}\\{deviceInstanceName}";
                        var (vid, pid) = ParseVidPid(vendorKeyName);
                        var isLikelyDownloadMode = IsLikelyDownloadMode(displayName, deviceId);

                        results.Add(new SamsungDetectedDownloadModeDevice
                        {
                            DisplayName = displayName,
                            DeviceId = deviceId,
                            DevicePath = $@"USB\{deviceId}",
                            ComPort = ReadComPort(deviceKey),
                            Vid = vid,
                            Pid = pid,
                            Source = "Registry USB Enum",
                            IsLikelyDownloadMode = isLikelyDownloadMode,
                            DetectedAt = DateTime.UtcNow
                        });
                    }
                }
            }
            catch
            {
                // An exception here returns the partial list as collected, skipping the filtering,
                // dedupe and collapse below.
                return results;
            }

            // A key matched only by VID whose display name lacks the vendor name and whose flag is
            // false is dropped here.
            return results
                .Where(x => x.IsLikelyDownloadMode || x.DisplayName.Contains("Samsung", StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.DeviceId, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .Pipe(CollapseCompositeInterfaces)
                .ToList();
        }

        /// <summary>
        /// Matches when either the vendor id substring or the vendor name appears anywhere in the
        /// text, ignoring case.
        /// </summary>
        private static bool IsSamsungUsbKey(string value)
        {
            return value.Contains("VID_04E8", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("Samsung", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Upper-casing once lets the ordinal Contains checks act case-insensitively. The vendor
        /// name is required, plus at least one keyword or the PID token. For example, "Vendor USB
        /// Modem" with the vendor name present is flagged because it contains "MODEM".
        /// </summary>
        private static bool IsLikelyDownloadMode(string displayName, string deviceId)
        {
            var combined = $"{displayName} {deviceId}".ToUpperInvariant();
            return combined.Contains("SAMSUNG", StringComparison.Ordinal) &&
                   (combined.Contains("DOWNLOAD", StringComparison.Ordinal) ||
                    combined.Contains("GADGET SERIAL", StringComparison.Ordinal) ||
                    combined.Contains("MODEM", StringComparison.Ordinal) ||
                    combined.Contains("PID_685D", StringComparison.Ordinal));
        }

        /// <summary>
        /// GetValue returns null for a missing value, which becomes an empty string here.
        /// </summary>
        private static string ReadString(RegistryKey key, string name)
        {
            return key.GetValue(name)?.ToString() ?? string.Empty;
        }

        private static IReadOnlyList<SamsungDetectedDownloadModeDevice> DetectPresentPnPDevices()
        {
            var results = new List<SamsungDetectedDownloadModeDevice>();

            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, DeviceID, PNPDeviceID, Manufacturer, Service, PNPClass FROM Win32_PnPEntity");
                foreach (ManagementObject item in searcher.Get())
                {
                    var name = ReadWmiString(item, "Name");
                    // PNPDeviceID is preferred, with DeviceID as the fallback when it is empty.
                    var pnpDeviceId = FirstNonEmpty(ReadWmiString(item, "PNPDeviceID"), ReadWmiString(item, "DeviceID"));
                    var manufacturer = ReadWmiString(item, "Manufacturer");
                    var service = ReadWmiString(item, "Service");
                    var pnpClass = ReadWmiString(item, "PNPClass");
                    // All five fields are joined into one string, so a vendor, VID/PID or keyword
                    // match in any of them counts.
                    var combined = $"{name} {pnpDeviceId} {manufacturer} {service} {pnpClass}";

                    // Only USB-enumerated entries count, the same scope as the registry fallback.
                    if (!IsSamsungUsbKey(combined) || !pnpDeviceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Splitting "USB\VID_04E8&PID_685D&MI_01\..." yields the tokens "VID_04E8" and
                    // "PID_685D", and the MI_01 token is ignored.
                    var (vid, pid) = ParseVidPid(combined);
                    var isLikelyDownloadMode = IsLikelyDownloadMode(combined, pnpDeviceId);
                    // An entry that passed only through the VID match, without the vendor name
                    // anywhere, fails both tests and is skipped.
                    if (isLikelyDownloadMode || combined.Contains("Samsung", StringComparison.OrdinalIgnoreCase))
                    {
                        results.Add(new SamsungDetectedDownloadModeDevice
                        {
                            DisplayName = FirstNonEmpty(name, manufacturer, "Samsung USB Device"),
                            DeviceId = pnpDeviceId,
                            DevicePath = pnpDeviceId,
                            ComPort = FirstNonEmpty(ParseComPort(name), ReadRegistryComPort(pnpDeviceId)),
                            Vid = vid,
                            Pid = pid,
                            Source = "Win32_PnPEntity",
                            IsLikelyDownloadMode = isLikelyDownloadMode,
                            DetectedAt = DateTime.UtcNow
                        });
                    }
                }
            }
            catch
            {
                return results;
            }

            return results
                .GroupBy(x => x.DeviceId, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .Pipe(CollapseCompositeInterfaces)
                .ToList();
        }

        /// <summary>
        /// Merges the per-interface entries of one composite device into a single entry. This
        /// happens only when every entry is flagged, has both VID and PID, and all entries share
        /// one VID|PID pair; otherwise the list comes back unchanged. Ranking prefers an entry with
        /// a COM port, then a name containing Modem, then Composite, then the vendor name. Because
        /// descending bool order puts true first and the sort is stable, ties keep their input
        /// order. Example: three VID_04E8|PID_685D entries where only "X Modem (COM7)" has a port
        /// returns just that entry.
        /// </summary>
        private static IEnumerable<SamsungDetectedDownloadModeDevice> CollapseCompositeInterfaces(IEnumerable<SamsungDetectedDownloadModeDevice> devices)
        {
            var list = devices.ToList();
            // Zero or one entry needs no collapsing.
            if (list.Count <= 1)
            {
                return list;
            }

            var candidates = list
                .Where(x => x.IsLikelyDownloadMode && !string.IsNullOrWhiteSpace(x.Vid) && !string.IsNullOrWhiteSpace(x.Pid))
                .ToList();

            if (candidates.Count == list.Count)
            {
                var distinctIds = candidates.Select(x => $"{x.Vid}|{x.Pid}").Distinct(StringComparer.OrdinalIgnoreCase).Count();
                if (distinctIds == 1)
                {
                    return new[]
                    {
                        candidates
                            .OrderByDescending(x => !string.IsNullOrWhiteSpace(x.ComPort))
                            .ThenByDescending(x => x.DisplayName.Contains("Modem", StringComparison.OrdinalIgnoreCase))
                            .ThenByDescending(x => x.DisplayName.Contains("Composite", StringComparison.OrdinalIgnoreCase))
                            .ThenByDescending(x => x.DisplayName.Contains("Samsung", StringComparison.OrdinalIgnoreCase))
                            .First()
                    };
                }
            }

            return list;
        }

        private static string ReadComPort(RegistryKey key)
        {
            try
            {
                // PortName lives in the "Device Parameters" subkey, and a missing subkey, missing
                // value or exception all give an empty string.
                using var parametersKey = key.OpenSubKey("Device Parameters");
                return parametersKey?.GetValue("PortName")?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static (string Vid, string Pid) ParseVidPid(string value)
        {
            // The tokens keep their prefixes, so Vid is "VID_04E8", not "04E8". The first matching
            // token wins, and a missing token gives an empty string.
            var parts = value.Split(new[] { '&', '\\', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var vid = parts.FirstOrDefault(x => x.StartsWith("VID_", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
            var pid = parts.FirstOrDefault(x => x.StartsWith("PID_", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
            return (vid, pid);
        }

        private static string ReadWmiString(ManagementBaseObject item, string name)
        {
            try
            {
                // The WMI indexer throws for an unknown property, and that case returns an empty
                // string as a null value does.
                return item[name]?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string ParseComPort(string value)
        {
            // Takes the first parenthesised COM port, so "USB Modem (COM12)" returns "COM12".
            var match = Regex.Match(value, @"\((COM\d+)\)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        private static string ReadRegistryComPort(string pnpDeviceId)
        {
            if (string.IsNullOrWhiteSpace(pnpDeviceId))
            {
                return string.Empty;
            }

            try
            {
                // The PNP id is appended directly to the Enum path, so "USB\VID_x\Y" opens
                // "SYSTEM\CurrentControlSet\Enum\USB\VID_x\Y\Device Parameters".
                using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + pnpDeviceId + @"\Device Parameters");
                return key?.GetValue("PortName")?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Whitespace-only strings count as empty, and when every value is empty the result is
            // an empty string.
            return values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        }
    }
}
