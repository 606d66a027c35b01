namespace SelriZa.UI.Services.Firmware;

/// <summary>One progress report of a firmware download. Percent is a fraction (0.427 = 42.7%).</summary>
public class FirmwareDownloadProgress
{
    public string Phase { get; set; } = string.Empty;
    public long BytesReceived { get; set; }
    public long? TotalBytes { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public bool HasPercentage => TotalBytes is > 0;
    public double Percent => HasPercentage ? (double)BytesReceived / TotalBytes!.Value : 0;
}
