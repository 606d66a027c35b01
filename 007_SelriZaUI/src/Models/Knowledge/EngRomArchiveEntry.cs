namespace SelriZa.UI.Models.Knowledge;

public class EngRomArchiveEntry
{
    public string Brand { get; set; } = string.Empty;
    public string Chipset { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public string DriveUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Keywords { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public Guid? SharedId { get; set; }
    public string SharingStatus { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string SourceDate { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}
