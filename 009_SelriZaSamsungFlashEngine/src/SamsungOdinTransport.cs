/*
 * Finds Samsung USB devices on Windows that look like they are in download mode, and reports which
 * COM or WinUSB paths they seem to expose, using only reads from WMI and the registry. Scan gets
 * PnP entities through WMI and keeps the Samsung ones. It removes duplicates by device id, then
 * fills more fields in place from each device's HKLM Enum key. Only after that does it roll the
 * per-device flags up into a scan result, so registry findings count. WMI and registry failures
 * are caught and give empty values or a shorter list instead of exceptions.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace SelriZa.SamsungFlashEngine;

/// <summary>
/// Holds the roll-up of one Scan. The flags are true when at least one kept interface has the
/// matching per-device flag.
/// </summary>
internal sealed class SamsungOdinTransportScanResult
{
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool DeviceFound { get; set; }
    public bool AnyComPort { get; set; }
    public bool AnyWinUsbCandidate { get; set; }
    public bool NativeTransportLikelyAvailable { get; set; }
    /// <summary>
    /// Set by Scan after the other flags, as DeviceFound &amp;&amp;
    /// !NativeTransportLikelyAvailable.
    /// </summary>
    public bool DriverBindingLikelyRequired { get; set; }
    public IReadOnlyList<SamsungOdinTransportInterfaceInfo> Interfaces { get; set; } = Array.Empty<SamsungOdinTransportInterfaceInfo>();
    public string Recommendation { get; set; } = string.Empty;
    public bool NoDataWritten { get; set; } = true;
}

internal sealed class SamsungOdinTransportNegotiationResult
{
    public bool Success { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string TransportKind { get; init; } = string.Empty;
    public DateTime NegotiatedAt { get; init; } = DateTime.UtcNow;
    public bool NoDataWritten { get; init; } = true;
    public SamsungOdinDeviceInfo? Device { get; init; }

    /// <summary>
    /// Copies TransportKind and Device from openResult, so a failed negotiation still records which
    /// device and transport it concerns. openResult is dereferenced, so it must not be null.
    /// </summary>
    public static SamsungOdinTransportNegotiationResult Fail(
        string code,
        string message,
        SamsungOdinTransportOpenResult openResult)
    {
        return new SamsungOdinTransportNegotiationResult
        {
            Success = false,
            Code = code,
            Message = message,
            TransportKind = openResult.TransportKind,
            Device = openResult.Device,
            NoDataWritten = true,
        };
    }
}

internal sealed class SamsungOdinTransportOpenResult
{
    public bool Success { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string TransportKind { get; init; } = string.Empty;
    public DateTime OpenedAt { get; init; } = DateTime.UtcNow;
    public bool NoDataWritten { get; init; } = true;
    public SamsungOdinDeviceInfo? Device { get; init; }

    /// <summary>
    /// Leaves TransportKind empty and Device null, since no device was opened.
    /// </summary>
    public static SamsungOdinTransportOpenResult Fail(string code, string message)
    {
        return new SamsungOdinTransportOpenResult
        {
            Success = false,
            Code = code,
            Message = message,
            NoDataWritten = true,
        };
    }
}

internal sealed class SamsungOdinTransportScanner
{
    public SamsungOdinTransportScanResult Scan(EngineCommandLineOptions options)
    {
        // Groups case-insensitively by PnpDeviceId, falling back to DeviceId, and keeps the first
        // entry of each group. Entries whose ids are all blank collapse into a single "" group.
        var interfaces = ReadPnPInterfaces()
            .Where(item => item.IsSamsungCandidate || item.IsDownloadModeCandidate)
            .GroupBy(item => FirstNonEmpty(item.PnpDeviceId, item.DeviceId), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        foreach (var item in interfaces)
        {
            // Changes items in place. It must run before the result below is built, or COM ports
            // and WinUSB ids found only in the registry would not reach the roll-up flags.
            EnrichFromRegistry(item);
        }

        var result = new SamsungOdinTransportScanResult
        {
            Interfaces = interfaces,
            DeviceFound = interfaces.Any(item => item.IsDownloadModeCandidate),
            AnyComPort = interfaces.Any(item => item.HasComPort),
            AnyWinUsbCandidate = interfaces.Any(item => item.IsWinUsbCandidate),
            NativeTransportLikelyAvailable = interfaces.Any(item => item.HasSafeNativeTransport),
            NoDataWritten = true,
        };

        // Example: a download-mode candidate with no COM port and no WinUSB/libusb service or id
        // gives DeviceFound true and NativeTransportLikelyAvailable false, so this is true.
        result.DriverBindingLikelyRequired = result.DeviceFound && !result.NativeTransportLikelyAvailable;
        result.Recommendation = BuildRecommendation(result);
        return result;
    }

    private static IReadOnlyList<SamsungOdinTransportInterfaceInfo> ReadPnPInterfaces()
    {
        var results = new List<SamsungOdinTransportInterfaceInfo>();
        try
        {
            // Selects only the columns read below. Every PnP entity is returned, and the Samsung
            // filtering happens client-side.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, DeviceID, PNPDeviceID, Manufacturer, Service, PNPClass, ClassGuid FROM Win32_PnPEntity");

            foreach (var item in searcher.Get())
            {
                var name = ReadWmiString(item, "Name");
                var deviceId = FirstNonEmpty(ReadWmiString(item, "PNPDeviceID"), ReadWmiString(item, "DeviceID"));
                var manufacturer = ReadWmiString(item, "Manufacturer");
                var service = ReadWmiString(item, "Service");
                var pnpClass = ReadWmiString(item, "PNPClass");
                var classGuid = ReadWmiString(item, "ClassGuid");
                // Joins all fields into one string, so each substring test below matches a hit in
                // any field.
                var haystack = $"{name} {deviceId} {manufacturer} {service} {pnpClass} {classGuid}";
                var (vid, pid) = ParseVidPid(haystack);
                // Takes the port from a name such as "Modem (COM5)" first. Otherwise it reads
                // PortName from the device's registry Device Parameters key.
                var comPort = FirstNonEmpty(ParseComPort(name), ReadRegistryComPort(deviceId));
                var isSamsung = haystack.Contains("Samsung", StringComparison.OrdinalIgnoreCase)
                    || haystack.Contains("VID_04E8", StringComparison.OrdinalIgnoreCase);
                // A download candidate must also be Samsung, so the skip below removes only
                // non-Samsung entries.
                var isDownload = isSamsung
                    && (haystack.Contains("DOWNLOAD", StringComparison.OrdinalIgnoreCase)
                        || haystack.Contains("GADGET", StringComparison.OrdinalIgnoreCase)
                        || haystack.Contains("MODEM", StringComparison.OrdinalIgnoreCase)
                        || haystack.Contains("PID_685D", StringComparison.OrdinalIgnoreCase));

                if (!isSamsung && !isDownload)
                {
                    continue;
                }

                // DeviceId, PnpDeviceId and DevicePath all get the same id. HasSafeNativeTransport
                // here uses only the WMI service and port; EnrichFromRegistry recomputes it later.
                results.Add(new SamsungOdinTransportInterfaceInfo
                {
                    DisplayName = FirstNonEmpty(name, manufacturer, "Samsung USB Device"),
                    DeviceId = deviceId,
                    PnpDeviceId = deviceId,
                    DevicePath = deviceId,
                    Manufacturer = manufacturer,
                    Service = service,
                    ClassName = pnpClass,
                    ClassGuid = classGuid,
                    ComPort = comPort,
                    Vid = vid,
                    Pid = pid,
                    IsSamsungCandidate = isSamsung,
                    IsDownloadModeCandidate = isDownload,
                    HasComPort = !string.IsNullOrWhiteSpace(comPort),
                    IsWinUsbCandidate = IsWinUsbService(service),
                    HasSafeNativeTransport = !string.IsNullOrWhiteSpace(comPort) || IsWinUsbService(service),
                    TransportRecommendation = BuildItemRecommendation(service, comPort),
                });
            }
        }
        catch
        {
            // Any WMI failure ends the walk, returning the entries gathered so far rather than
            // throwing.
            return results;
        }

        return results;
    }

    private static void EnrichFromRegistry(SamsungOdinTransportInterfaceInfo item)
    {
        // A blank id would make the path below point at the Enum root itself, so enrichment is
        // skipped.
        if (string.IsNullOrWhiteSpace(item.PnpDeviceId))
        {
            return;
        }

        try
        {
            // The Enum path mirrors the PnP device id, e.g. a hypothetical USB\VID_1234&PID_5678\X
            // maps to SYSTEM\CurrentControlSet\Enum\USB\VID_1234&PID_5678\X.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + item.PnpDeviceId);
            if (key is null)
            {
                return;
            }

            item.ParentDeviceId = ReadString(key, "ParentIdPrefix");
            item.DriverName = ReadString(key, "Driver");
            item.HardwareIds = ReadMultiString(key, "HardwareID");
            item.CompatibleIds = ReadMultiString(key, "CompatibleIDs");
            item.InterfaceGuids = ReadMultiString(key, "DeviceInterfaceGUIDs");
            // Values already taken from WMI win; the registry only fills blanks.
            if (string.IsNullOrWhiteSpace(item.ClassGuid))
            {
                item.ClassGuid = ReadString(key, "ClassGUID");
            }

            if (string.IsNullOrWhiteSpace(item.ComPort))
            {
                item.ComPort = ReadComPort(key);
            }

            // Recomputes the derived flags after the registry fill. IsWinUsbCandidate can only
            // become true here, never be cleared.
            item.HasComPort = !string.IsNullOrWhiteSpace(item.ComPort);
            item.IsWinUsbCandidate = item.IsWinUsbCandidate
                || item.CompatibleIds.Any(IsWinUsbText)
                || item.HardwareIds.Any(IsWinUsbText)
                || item.Service.Contains("winusb", StringComparison.OrdinalIgnoreCase);
            item.HasSafeNativeTransport = item.HasComPort || item.IsWinUsbCandidate;
            // Recomputed from Service and ComPort alone; registry-only WinUSB ids do not change
            // this text, though they do set IsWinUsbCandidate.
            item.TransportRecommendation = BuildItemRecommendation(item.Service, item.ComPort);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks run in order: a missing device wins over every other state, then any COM or WinUSB
    /// candidate, else the driver-binding message.
    /// </summary>
    private static string BuildRecommendation(SamsungOdinTransportScanResult result)
    {
        if (!result.DeviceFound)
        {
            return "Download Mode device was not found.";
        }

        if (result.NativeTransportLikelyAvailable)
        {
            return "A COM or WinUSB candidate exists. Native transport can be investigated without changing drivers.";
        }

        return "Device is visible through Samsung/PnP only. Driver binding or an external CLI engine is required for real protocol write; no driver changes were made.";
    }

    /// <summary>
    /// A COM port takes precedence over a WinUSB or libusb service when both are present.
    /// </summary>
    private static string BuildItemRecommendation(string service, string comPort)
    {
        if (!string.IsNullOrWhiteSpace(comPort))
        {
            return "COM transport candidate.";
        }

        if (IsWinUsbService(service))
        {
            return "WinUSB transport candidate.";
        }

        return "PnP detection only; no safe native read/write transport handle identified.";
    }

    /// <summary>
    /// Expects a non-null service; the values passed here come from ReadWmiString, which returns
    /// empty rather than null.
    /// </summary>
    private static bool IsWinUsbService(string service)
    {
        return service.Contains("winusb", StringComparison.OrdinalIgnoreCase)
            || service.Contains("libusb", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWinUsbText(string value)
    {
        return value.Contains("winusb", StringComparison.OrdinalIgnoreCase)
            || value.Contains("libusb", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// REG_MULTI_SZ values come back as string[] and are returned as is. A non-blank REG_SZ is
    /// wrapped in a one-element array, and anything else gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadMultiString(RegistryKey key, string name)
    {
        try
        {
            var raw = key.GetValue(name);
            return raw is string[] values
                ? values
                : raw is string value && !string.IsNullOrWhiteSpace(value)
                    ? new[] { value }
                    : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static string ReadString(RegistryKey key, string name)
    {
        // No local catch: a read failure propagates to EnrichFromRegistry's catch, which stops the
        // remaining enrichment for that item.
        return key.GetValue(name)?.ToString() ?? string.Empty;
    }

    private static string ReadComPort(RegistryKey key)
    {
        try
        {
            // For serial-type devices the port name sits under the Device Parameters subkey. A
            // missing subkey or value gives an empty string.
            using var parameters = key.OpenSubKey("Device Parameters");
            return parameters?.GetValue("PortName")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static (string Vid, string Pid) ParseVidPid(string value)
    {
        // Example: "Modem USB\VID_1234&PID_5678\X" splits into tokens including VID_1234 and
        // PID_5678. The returned values keep their VID_/PID_ prefixes, and the first matching
        // token in the haystack wins.
        var parts = value.Split(new[] { '&', '\\', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var vid = parts.FirstOrDefault(x => x.StartsWith("VID_", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        var pid = parts.FirstOrDefault(x => x.StartsWith("PID_", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        return (vid, pid);
    }

    private static string ParseComPort(string value)
    {
        // Example: "Modem (COM12)" gives "COM12". A name without a parenthesised COMn gives an
        // empty string.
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
            // Same lookup as ReadComPort, but built from the id string because it runs during the
            // WMI walk, before any Enum key is open.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + pnpDeviceId + @"\Device Parameters");
            return key?.GetValue("PortName")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ReadWmiString(ManagementBaseObject item, string name)
    {
        try
        {
            // The indexer may throw for a property name the object lacks; that case and null both
            // become an empty string.
            return item[name]?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Whitespace-only values count as empty: FirstNonEmpty("", " ", "x") gives "x", and
        // all-blank input gives "".
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }
}
