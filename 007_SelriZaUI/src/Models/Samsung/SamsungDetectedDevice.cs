namespace SelriZa.UI.Models.Samsung;

public class SamsungDetectedDevice
{
    public bool IsLikelyDownloadMode { get; set; }
}
