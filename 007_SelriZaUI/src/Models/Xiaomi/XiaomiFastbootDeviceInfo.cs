namespace SelriZa.UI.Models.Xiaomi;

public class XiaomiFastbootDeviceInfo
{
    public string Anti { get; set; } = string.Empty;
    public string BootloaderState { get; set; } = string.Empty;
    public string CurrentSlot { get; set; } = string.Empty;
    public bool DeviceFound { get; set; }
    public bool FastbootAvailable { get; set; }
    public string FastbootPath { get; set; } = string.Empty;
    public string FastbootVersion { get; set; } = string.Empty;
    public bool? IsUnlocked { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool MultipleDevicesFound { get; set; }
    public string Product { get; set; } = string.Empty;
    public string RawDeviceInfo { get; set; } = string.Empty;
    public string RawGetvarSummary { get; set; } = string.Empty;
    public string Serial { get; set; } = string.Empty;
    public string SlotCount { get; set; } = string.Empty;
    public string UnlockedState { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();
}
