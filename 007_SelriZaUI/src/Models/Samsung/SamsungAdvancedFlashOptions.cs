namespace SelriZa.UI.Models.Samsung;

public class SamsungAdvancedFlashOptions
{
    public string ExpertModelCode { get; set; } = string.Empty;
    public bool ExpertServiceMode { get; set; }
    public bool RePartition { get; set; }
    public bool NandErase { get; set; }
    public bool AutoReboot { get; set; }
    public bool FResetTime { get; set; }
    public bool DeviceInfo { get; set; }
    public bool FlashLock { get; set; }
    public bool DecompressData { get; set; }
}
