namespace SelriZa.UI.Models.Samsung;

public class SamsungFirmwareFile
{
    public bool IsHomeCsc { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public SamsungFirmwareSlot Slot { get; set; }
    public string FileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public bool IsSuspiciousName { get; set; }
}
