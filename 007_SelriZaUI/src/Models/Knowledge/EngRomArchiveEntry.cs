namespace SelriZa.UI.Models.Knowledge;

public class EngRomArchiveEntry
{
    public string Brand { get; set; } = string.Empty;
    public string Chipset { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public string DriveUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public List<string> Keywords { get; set; } = new();
    public string Model { get; set; } = string.Empty;
    public string SharedId { get; set; } = string.Empty;
    public string SharingStatus { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public DateTime? SourceDate { get; set; }
    public string Title { get; set; } = string.Empty;
}
