namespace SelriZa.Apple.Models;

public class AppleNandDetailsResult
{
    public string ChipId { get; set; } = string.Empty;
    public string FirmwareVersion { get; set; } = string.Empty;
    public string HardDiskType { get; set; } = string.Empty;
    public string NandMarketingName { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public Dictionary<string, string> SourceFields { get; set; } = new();
    public string Status { get; set; } = string.Empty;
    public string StorageSize { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string VendorName { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();
}
