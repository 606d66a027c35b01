namespace SelriZa.UI.Models.Knowledge;

public class DumpArchiveEntry
{
    public string Brand { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public string Issue { get; set; } = string.Empty;
    public string Keywords { get; set; } = string.Empty;
    public string MemoryType { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public Guid? SharedId { get; set; }
    public string SharingStatus { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string SourceDate { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
