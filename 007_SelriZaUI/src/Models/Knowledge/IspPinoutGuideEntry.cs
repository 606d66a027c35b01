namespace SelriZa.UI.Models.Knowledge;

public class IspPinoutGuideEntry
{
    public IReadOnlyList<string> ImageUrls { get; set; } = [];
    public string Model { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
}
