namespace SelriZa.UI.Models.Knowledge;

public class DumpArchiveEntry
{
    public string Brand { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public bool Issue { get; set; }
    public List<string> Keywords { get; set; } = new();
    public string MemoryType { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string SharedId { get; set; } = string.Empty;
    public string SharingStatus { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public DateTime? SourceDate { get; set; }
    public string Url { get; set; } = string.Empty;
}
