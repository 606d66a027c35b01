namespace SelriZa.UI.Models.Knowledge;

public class XiaomiRsaGuideEntry
{
    public string Codename { get; set; } = string.Empty;
    public List<string> ImageUrls { get; set; } = new();
    public string Model { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
