namespace SelriZa.SamsungFlashEngine;

/// <summary>
/// One Samsung PnP interface found by the transport scan, filled from WMI and then from the registry.
/// </summary>
internal sealed class SamsungOdinTransportInterfaceInfo
{
    public string DisplayName { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string PnpDeviceId { get; set; } = string.Empty;
    public string ParentDeviceId { get; set; } = string.Empty;
    public string DevicePath { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Service { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public string ClassGuid { get; set; } = string.Empty;
    public string ComPort { get; set; } = string.Empty;
    public string Vid { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public IReadOnlyList<string> HardwareIds { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> CompatibleIds { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> InterfaceGuids { get; set; } = Array.Empty<string>();
    public bool IsSamsungCandidate { get; set; }
    public bool IsDownloadModeCandidate { get; set; }
    public bool HasComPort { get; set; }
    public bool IsWinUsbCandidate { get; set; }
    public bool HasSafeNativeTransport { get; set; }
    public string TransportRecommendation { get; set; } = string.Empty;
}
