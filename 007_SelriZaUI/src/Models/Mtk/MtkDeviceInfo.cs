namespace SelriZa.UI.Models.Mtk;

public class MtkDeviceInfo
{
    public MtkBootMode BootMode { get; set; } = new();
    public MtkUnlockState BootloaderState { get; set; }
    public string Brand { get; set; } = string.Empty;
    public string Chipset { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public bool DeviceFound { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public bool MultipleDevicesFound { get; set; }
    public string Pid { get; set; } = string.Empty;
    public string Port { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public List<string> RawSignals { get; set; } = new();
    public string Serial { get; set; } = string.Empty;
    public string Vid { get; set; } = string.Empty;
}
