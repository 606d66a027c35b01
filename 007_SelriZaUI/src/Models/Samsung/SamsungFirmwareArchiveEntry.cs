namespace SelriZa.UI.Models.Samsung;

public class SamsungFirmwareArchiveEntry
{
    public string Name { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public bool IsKnownPartition { get; set; }
}
