namespace SelriZa.UI.Models.Samsung;

public class SamsungAdvancedFlashOptions
{
    public string ExpertModelCode { get; set; } = string.Empty;
    public bool ExpertServiceMode { get; set; }
    public bool RePartition { get; set; }
    public bool NandErase { get; set; }
    public bool AutoReboot { get; set; }
    public string FResetTime { get; set; } = string.Empty;
    public string DeviceInfo { get; set; } = string.Empty;
    public string FlashLock { get; set; } = string.Empty;
    public string DecompressData { get; set; } = string.Empty;
}
