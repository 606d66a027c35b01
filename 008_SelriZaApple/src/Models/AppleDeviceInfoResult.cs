namespace SelriZa.Apple.Models;

public class AppleDeviceInfoResult
{
    public string ActivationState { get; set; } = string.Empty;
    public string ActiveProvider { get; set; } = string.Empty;
    public long? AvailableDiskCapacity { get; set; }
    public string BasebandVersion { get; set; } = string.Empty;
    public string BluetoothAddress { get; set; } = string.Empty;
    public string BuildVersion { get; set; } = string.Empty;
    public string ConnectionMode { get; set; } = string.Empty;
    public string CpuArchitecture { get; set; } = string.Empty;
    public string CrashPanicStatus { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string DiagnosticsGasGaugeStatus { get; set; } = string.Empty;
    public string DiagnosticsNandStatus { get; set; } = string.Empty;
    public string DiagnosticsStatus { get; set; } = string.Empty;
    public string Ecid { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string IORegistryStatus { get; set; } = string.Empty;
    public string IdeviceInfoStatus { get; set; } = string.Empty;
    public string Imei { get; set; } = string.Empty;
    public bool IsPaired { get; set; }
    public bool IsTrusted { get; set; }
    public string Meid { get; set; } = string.Empty;
    public List<string> MissingFields { get; set; } = new();
    public string MobileGestaltStatus { get; set; } = string.Empty;
    public string ModelNumber { get; set; } = string.Empty;
    public string ProductType { get; set; } = string.Empty;
    public string ProductVersion { get; set; } = string.Empty;
    public List<AppleRawCommandResult> RawCommands { get; set; } = new();
    public Dictionary<string, string> RawInfo { get; set; } = new();
    public string ReadOverallStatus { get; set; } = string.Empty;
    public string RegionInfo { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string ToolsStatus { get; set; } = string.Empty;
    public long? TotalDiskCapacity { get; set; }
    public string UniqueDeviceId { get; set; } = string.Empty;
    public string WifiAddress { get; set; } = string.Empty;
}
