namespace SelriZa.UI.Models.Samsung;

public class SamsungFirmwareArchiveAnalysis
{
    public TimeSpan AnalysisDuration { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public List<SamsungFirmwareArchiveEntry> Entries { get; set; } = new();
    public List<string> PartitionNames { get; set; } = new();
    public string Warning { get; set; } = string.Empty;
    public SamsungFirmwareSlot Slot { get; set; }
    public string FileName { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public bool IsLargeFile { get; set; }
    public string Error { get; set; } = string.Empty;
    public SamsungMd5ValidationResult Md5 { get; set; } = new();
    public bool IsReadable { get; set; }
}
