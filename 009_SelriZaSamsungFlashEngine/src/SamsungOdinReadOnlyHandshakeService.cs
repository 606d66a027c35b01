/*
 * Finds and selects a single Samsung Download Mode candidate without opening any transport.
 * ConnectReadOnly detects devices, keeps the likely Download Mode ones and applies the device
 * selector. HandshakeReadOnly wraps that connection result in a handshake result, copying its
 * error value and message on failure.
 */
namespace SelriZa.SamsungFlashEngine;

internal sealed class SamsungOdinReadOnlyHandshakeService
{
    public SamsungOdinConnectionResult ConnectReadOnly(EngineCommandLineOptions options)
    {
        var candidates = new SamsungDownloadModeDetector().Detect().Where(device => device.IsLikelyDownloadMode).ToList();
        if (candidates.Count == 0)
        {
            return new SamsungOdinConnectionResult
            {
                Success = false,
                ErrorCode = SamsungOdinProtocolError.DeviceNotFound,
                Message = "Samsung Download Mode cihazi bulunamadi."
            };
        }

        // An explicit selector is still allowed with several candidates. Only a blank or "auto"
        // selector is refused, because it cannot choose between them.
        if (candidates.Count > 1 && IsAutoDevice(options.Device))
        {
            return new SamsungOdinConnectionResult
            {
                Success = false,
                ErrorCode = SamsungOdinProtocolError.MultipleDevicesFound,
                Message = "Birden fazla Samsung Download Mode adayi bulundu. Tek cihazla tekrar deneyin."
            };
        }

        // Null here means that an explicit selector matched no candidate.
        var selected = SelectDevice(candidates, options.Device);
        if (selected == null)
        {
            return new SamsungOdinConnectionResult
            {
                Success = false,
                ErrorCode = SamsungOdinProtocolError.DeviceNotFound,
                Message = "Secilen cihaz bulunamadi."
            };
        }

        return new SamsungOdinConnectionResult
        {
            Success = true,
            Device = ToDeviceInfo(selected),
            ErrorCode = SamsungOdinProtocolError.None,
            Message = "Download Mode adayi read-only olarak dogrulandi."
        };
    }

    public SamsungOdinHandshakeResult HandshakeReadOnly(EngineCommandLineOptions options)
    {
        var connection = ConnectReadOnly(options);
        if (!connection.Success || connection.Device == null)
        {
            return new SamsungOdinHandshakeResult
            {
                HandshakeOk = false,
                ErrorCode = connection.ErrorCode,
                Message = connection.Message
            };
        }

        return new SamsungOdinHandshakeResult
        {
            HandshakeOk = true,
            Device = connection.Device,
            ErrorCode = SamsungOdinProtocolError.None,
            ProtocolVersion = "read-only-preflight",
            Message = "Download Mode read-only handshake tamamlandi. USB/protokol/write komutu gonderilmedi."
        };
    }

    private static bool IsAutoDevice(string value) => string.IsNullOrWhiteSpace(value) || string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Auto selection returns a device only when exactly one candidate exists. Otherwise the first
    /// candidate whose DeviceId or ComPort equals the selector, or whose DisplayName contains it,
    /// is chosen, ignoring case. For example, "COM5" matches a device on port com5, and a short
    /// fragment that fits several names takes the first.
    /// </summary>
    private static SamsungDetectedDownloadModeDevice? SelectDevice(IReadOnlyList<SamsungDetectedDownloadModeDevice> candidates, string selector)
    {
        if (IsAutoDevice(selector))
        {
            return candidates.Count == 1 ? candidates[0] : null;
        }

        return candidates.FirstOrDefault(device =>
            string.Equals(device.DeviceId, selector, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(device.ComPort, selector, StringComparison.OrdinalIgnoreCase) ||
            device.DisplayName.Contains(selector, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// IsDownloadMode comes from IsLikelyDownloadMode, which is true for every candidate reaching
    /// here after the filter in ConnectReadOnly.
    /// </summary>
    private static SamsungOdinDeviceInfo ToDeviceInfo(SamsungDetectedDownloadModeDevice device)
    {
        return new SamsungOdinDeviceInfo
        {
            DevicePath = device.DevicePath,
            ComPort = device.ComPort,
            Vid = device.Vid,
            Pid = device.Pid,
            DisplayName = device.DisplayName,
            IsDownloadMode = device.IsLikelyDownloadMode,
            ProtocolVersion = "read-only-preflight",
            DetectedAt = device.DetectedAt
        };
    }
}
