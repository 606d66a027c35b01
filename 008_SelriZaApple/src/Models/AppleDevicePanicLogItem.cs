namespace SelriZa.Apple.Models;

public class AppleDevicePanicLogItem
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string FileExtension { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public DateTime? LastModified { get; set; }
    public string LocalPath { get; set; } = string.Empty;
}
