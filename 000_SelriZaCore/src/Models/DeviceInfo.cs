using SelriZa.Core.Enums;

namespace SelriZa.Core.Models;

/// <summary>
/// Bağlı bir cihazın ADB ve MTP/AFC taramalarından birleşen standart kaydı.
/// </summary>
public class DeviceInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string AdbDeviceId { get; set; } = string.Empty;
    public string ConnectionSessionId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string AndroidVersion { get; set; } = string.Empty;
    public string IosVersion { get; set; } = string.Empty;
    public DevicePlatform Platform { get; set; } = DevicePlatform.Unknown;
    public DeviceConnectionType ConnectionType { get; set; } = DeviceConnectionType.Unknown;
    public bool IsConnected { get; set; }
    public bool IsMediaAccessAvailable { get; set; }
    public bool IsAdbAvailable { get; set; }

    public bool HasAdbAccess => IsAdbAvailable;
    public bool HasMediaAccess => IsMediaAccessAvailable;

    /// <summary>
    /// Cihaz listesinde gösterilen ad: cihaz adı, yoksa model, yoksa kimlik; ardından bağlantı türü.
    /// </summary>
    public string SelectionLabel
    {
        get
        {
            var name = !string.IsNullOrWhiteSpace(DeviceName) ? DeviceName
                : !string.IsNullOrWhiteSpace(Model) ? Model
                : DeviceId;
            return $"{name} ({ConnectionType})";
        }
    }

    public override string ToString() => SelectionLabel;
}
