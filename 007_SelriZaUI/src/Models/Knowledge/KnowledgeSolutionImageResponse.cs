namespace SelriZa.UI.Models.Knowledge;

public class KnowledgeSolutionImageResponse
{
    public string ContentUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
