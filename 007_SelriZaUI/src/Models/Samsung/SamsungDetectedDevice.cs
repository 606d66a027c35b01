namespace SelriZa.UI.Models.Samsung;

public class SamsungDetectedDevice
{
    public bool IsLikelyDownloadMode { get; set; }
    public string VendorId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string PnpDeviceId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public string Service { get; set; } = string.Empty;
    public string ComPort { get; set; } = string.Empty;
    public string DetectionMessage { get; set; } = string.Empty;

    public string SelectionLabel => $"{(string.IsNullOrWhiteSpace(DisplayName) ? "Samsung" : DisplayName)} ({VendorId}:{ProductId}){(string.IsNullOrWhiteSpace(ComPort) ? string.Empty : " " + ComPort)}";
}
