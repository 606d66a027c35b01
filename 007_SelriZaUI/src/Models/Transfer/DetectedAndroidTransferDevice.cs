namespace SelriZa.UI.Models.Transfer;

public class DetectedAndroidTransferDevice
{
    public bool Authorized { get; set; }
    public string Model { get; set; } = string.Empty;
    public string Serial { get; set; } = string.Empty;
}
