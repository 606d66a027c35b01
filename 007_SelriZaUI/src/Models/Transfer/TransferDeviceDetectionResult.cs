namespace SelriZa.UI.Models.Transfer;

public class TransferDeviceDetectionResult
{
    public bool AndroidAuthorized { get; set; }
    public bool AndroidConnected { get; set; }
    public string AndroidDetail { get; set; } = string.Empty;
    public List<DetectedAndroidTransferDevice> AndroidDevices { get; set; } = new();
    public string AndroidModel { get; set; } = string.Empty;
    public bool IphoneConnected { get; set; }
    public string IphoneDetail { get; set; } = string.Empty;
}
