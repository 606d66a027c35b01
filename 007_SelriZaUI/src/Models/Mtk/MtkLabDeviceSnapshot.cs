namespace SelriZa.UI.Models.Mtk;

public class MtkLabDeviceSnapshot
{
    public MtkUnlockState BootloaderState { get; set; }
    public string Chipset { get; set; } = string.Empty;
    public string CurrentSlot { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public MtkEngineStatus EngineStatus { get; set; } = new();
    public string FastbootProduct { get; set; } = string.Empty;
    public string FastbootSerial { get; set; } = string.Empty;
    public MtkSupportMatchType MatchType { get; set; }
    public string MatchedSupportProfile { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public string PnpName { get; set; } = string.Empty;
    public string Port { get; set; } = string.Empty;
    public string SafetyStatus { get; set; } = string.Empty;
    public MtkBootMode UsbMode { get; set; }
    public string Vid { get; set; } = string.Empty;
}
