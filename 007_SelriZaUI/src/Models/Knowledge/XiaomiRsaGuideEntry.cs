namespace SelriZa.UI.Models.Knowledge;

public class XiaomiRsaGuideEntry
{
    public string Codename { get; set; } = string.Empty;
    public IReadOnlyList<string> ImageUrls { get; set; } = [];
    public string Model { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
