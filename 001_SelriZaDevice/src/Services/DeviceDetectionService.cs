/*
 * Builds one list of connected devices from the MTP and ADB device services, queried afresh on
 * each call. Apple-looking MTP entries go straight in. Each ADB entry is merged with the first
 * non-Apple MTP entry that IsSameDevice matches, or kept alone. Android and Unknown MTP entries
 * not yet matched are then appended. A last pass groups entries by GetDeviceKey, keeps the best
 * entry per key, and sorts Apple first, then Android with ADB, other Android and the rest, each by
 * label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;
using SelriZa.Device.Interfaces;

namespace SelriZa.Device.Services
{
    public class DeviceDetectionService : IDeviceDetectionService
    {
        private readonly IMtpDeviceService _mtpDeviceService;
        private readonly IAdbDeviceService _adbDeviceService;

        /// <summary>
        /// Both services are created here rather than passed in, so every instance queries these
        /// concrete implementations.
        /// </summary>
        public DeviceDetectionService()
        {
            _mtpDeviceService = new MtpDeviceService();
            _adbDeviceService = new AdbDeviceService();
        }

        public List<DeviceInfo> GetConnectedDevices()
        {
            var mtpDevices = _mtpDeviceService.GetMtpDevices();
            var adbDevices = _adbDeviceService.GetAdbDevices();
            var result = new List<DeviceInfo>();
            var appleAdbDevices = new List<DeviceInfo>(adbDevices);

            foreach (var apple in mtpDevices.Where(IsAppleDevice))
            {
                result.Add(apple);
            }

            foreach (var adbDevice in adbDevices)
            {
                // A matched MTP entry stays in the list, so two ADB entries that both match it
                // each produce their own merged entry; the final grouping collapses them only if
                // their keys agree.
                var mtpMatch = mtpDevices.FirstOrDefault(mtp =>
                    !IsAppleDevice(mtp) &&
                    IsSameDevice(mtp, adbDevice));

                if (mtpMatch != null)
                {
                    result.Add(MergeDevices(mtpMatch, adbDevice));
                    appleAdbDevices.Remove(adbDevice);
                }
                else
                {
                    result.Add(adbDevice);
                    appleAdbDevices.Remove(adbDevice);
                }
            }

            // Only MTP entries whose Platform is exactly Android or Unknown are added here.
            // Checking against the result, merged entries included, keeps an already merged MTP
            // entry from appearing twice.
            foreach (var androidMtp in mtpDevices.Where(x => x.Platform == DevicePlatform.Android))
            {
                if (!result.Any(existing => IsSameDevice(existing, androidMtp)))
                {
                    result.Add(androidMtp);
                }
            }

            foreach (var genericMtp in mtpDevices.Where(x => x.Platform == DevicePlatform.Unknown))
            {
                if (!result.Any(existing => IsSameDevice(existing, genericMtp)))
                {
                    result.Add(genericMtp);
                }
            }

            foreach (var adbDevice in appleAdbDevices)
            {
                if (!result.Any(existing => IsSameDevice(existing, adbDevice)))
                {
                    result.Add(adbDevice);
                }
            }

            // Within each case-insensitive key group the lowest priority number wins, with ties
            // going to ADB access and then to media access. For example, an Android entry with ADB
            // access (1) beats a same-keyed Android entry without it (2).
            return result
                .GroupBy(GetDeviceKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g
                    .OrderBy(GetPlatformPriority)
                    .ThenByDescending(x => x.HasAdbAccess)
                    .ThenByDescending(x => x.HasMediaAccess)
                    .First())
                .OrderBy(GetPlatformPriority)
                .ThenBy(x => x.SelectionLabel, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Identifiers are checked in this order: session id, DeviceId, serial. Each counts only
        /// when both sides are non-blank and equal, ignoring case.
        /// </summary>
        private static bool IsSameDevice(DeviceInfo first, DeviceInfo second)
        {
            if (first == null || second == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(first.ConnectionSessionId) &&
                !string.IsNullOrWhiteSpace(second.ConnectionSessionId) &&
                string.Equals(first.ConnectionSessionId, second.ConnectionSessionId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(first.DeviceId) &&
                !string.IsNullOrWhiteSpace(second.DeviceId) &&
                string.Equals(first.DeviceId, second.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(first.SerialNumber) &&
                !string.IsNullOrWhiteSpace(second.SerialNumber) &&
                string.Equals(first.SerialNumber, second.SerialNumber, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The identifiers above may match across Apple and non-Apple entries, but the looser
            // name and model checks below apply only when both sides agree on Apple-ness.
            if (IsAppleDevice(first) != IsAppleDevice(second))
            {
                return false;
            }

            // Text is trimmed and lower-cased, so " Pixel 7 " equals "pixel 7". Two entries with
            // no shared identifier but the same name or model text therefore count as one device.
            if (!string.IsNullOrWhiteSpace(first.DeviceName) &&
                !string.IsNullOrWhiteSpace(second.DeviceName) &&
                string.Equals(Normalize(first.DeviceName), Normalize(second.DeviceName), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(first.Model) &&
                !string.IsNullOrWhiteSpace(second.Model) &&
                string.Equals(Normalize(first.Model), Normalize(second.Model), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a new entry and leaves both inputs unchanged. DeviceId prefers MTP, the session
        /// id and descriptive text prefer ADB, and IosVersion prefers MTP. All-blank pairs become
        /// an empty string, not null.
        /// </summary>
        private static DeviceInfo MergeDevices(DeviceInfo mtpDevice, DeviceInfo adbDevice)
        {
            return new DeviceInfo
            {
                DeviceId = !string.IsNullOrWhiteSpace(mtpDevice.DeviceId) ? mtpDevice.DeviceId : adbDevice.DeviceId,
                AdbDeviceId = !string.IsNullOrWhiteSpace(adbDevice.AdbDeviceId) ? adbDevice.AdbDeviceId : adbDevice.DeviceId,
                ConnectionSessionId = !string.IsNullOrWhiteSpace(adbDevice.ConnectionSessionId) ? adbDevice.ConnectionSessionId : mtpDevice.ConnectionSessionId,
                DeviceName = FirstValue(adbDevice.DeviceName, mtpDevice.DeviceName),
                Manufacturer = FirstValue(adbDevice.Manufacturer, mtpDevice.Manufacturer),
                Model = FirstValue(adbDevice.Model, mtpDevice.Model),
                SerialNumber = FirstValue(adbDevice.SerialNumber, mtpDevice.SerialNumber),
                AndroidVersion = FirstValue(adbDevice.AndroidVersion, mtpDevice.AndroidVersion),
                IosVersion = FirstValue(mtpDevice.IosVersion, adbDevice.IosVersion),
                Platform = ResolvePlatform(mtpDevice, adbDevice),
                ConnectionType = ResolveConnectionType(mtpDevice, adbDevice),
                IsConnected = true,
                IsMediaAccessAvailable = mtpDevice.IsMediaAccessAvailable,
                IsAdbAvailable = adbDevice.IsAdbAvailable
            };
        }

        /// <summary>
        /// Precedence is Apple from MTP, then Android from ADB, then any known MTP platform, else
        /// the ADB platform even if it is Unknown.
        /// </summary>
        private static DevicePlatform ResolvePlatform(DeviceInfo mtpDevice, DeviceInfo adbDevice)
        {
            if (mtpDevice.Platform == DevicePlatform.Apple)
            {
                return DevicePlatform.Apple;
            }

            if (adbDevice.Platform == DevicePlatform.Android)
            {
                return DevicePlatform.Android;
            }

            if (mtpDevice.Platform != DevicePlatform.Unknown)
            {
                return mtpDevice.Platform;
            }

            return adbDevice.Platform;
        }

        /// <summary>
        /// AdbAndMtp requires both ADB availability on the ADB side and media access on the MTP
        /// side. Otherwise the ADB type is used unless it is Unknown.
        /// </summary>
        private static DeviceConnectionType ResolveConnectionType(DeviceInfo mtpDevice, DeviceInfo adbDevice)
        {
            if (mtpDevice.Platform == DevicePlatform.Apple || mtpDevice.ConnectionType == DeviceConnectionType.Apple)
            {
                return DeviceConnectionType.Apple;
            }

            if (adbDevice.IsAdbAvailable && mtpDevice.IsMediaAccessAvailable)
            {
                return DeviceConnectionType.AdbAndMtp;
            }

            return adbDevice.ConnectionType != DeviceConnectionType.Unknown
                ? adbDevice.ConnectionType
                : mtpDevice.ConnectionType;
        }

        /// <summary>
        /// An entry whose platform is not Apple still counts as Apple if its manufacturer, model or
        /// name text contains a marker.
        /// </summary>
        private static bool IsAppleDevice(DeviceInfo device)
        {
            return device.Platform == DevicePlatform.Apple ||
                   ContainsAppleMarker(device.Manufacturer) ||
                   ContainsAppleMarker(device.Model) ||
                   ContainsAppleMarker(device.DeviceName);
        }

        private static bool ContainsAppleMarker(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // These are plain substring tests, so "My iPhone" matches, and so does any text
            // containing "ios" inside a longer word.
            var normalized = value.Trim().ToLowerInvariant();
            return normalized.Contains("apple") ||
                   normalized.Contains("iphone") ||
                   normalized.Contains("ipad") ||
                   normalized.Contains("ipod") ||
                   normalized.Contains("ios");
        }

        /// <summary>
        /// Key precedence is session id, ADB id, DeviceId, then the normalized fields joined by
        /// "|". For example, " Samsung ", "SM-A5" and a blank name give "samsung|sm-a5|". Entries
        /// whose fields are all blank share the key "||".
        /// </summary>
        private static string GetDeviceKey(DeviceInfo device)
        {
            if (!string.IsNullOrWhiteSpace(device.ConnectionSessionId))
            {
                return device.ConnectionSessionId;
            }

            if (!string.IsNullOrWhiteSpace(device.AdbDeviceId))
            {
                return device.AdbDeviceId;
            }

            if (!string.IsNullOrWhiteSpace(device.DeviceId))
            {
                return device.DeviceId;
            }

            return $"{Normalize(device.Manufacturer)}|{Normalize(device.Model)}|{Normalize(device.DeviceName)}";
        }

        /// <summary>
        /// Lower numbers sort first. The guarded Android arm must stay above the plain Android arm,
        /// or it would never be reached.
        /// </summary>
        private static int GetPlatformPriority(DeviceInfo device)
        {
            return device.Platform switch
            {
                DevicePlatform.Android when device.HasAdbAccess => 1,
                DevicePlatform.Android => 2,
                DevicePlatform.Apple => 0,
                _ => 3
            };
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, in argument order.
        /// </summary>
        private static string FirstValue(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Blank input becomes an empty string, so any two blank values normalize equal.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Trim().ToLowerInvariant();
        }
    }
}
