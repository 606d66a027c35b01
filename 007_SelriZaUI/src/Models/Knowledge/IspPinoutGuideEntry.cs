namespace SelriZa.UI.Models.Knowledge;

public class IspPinoutGuideEntry
{
    public List<string> ImageUrls { get; set; } = new();
    public string Model { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}
