namespace SelriZa.UI.Models.Knowledge;

public class KnowledgeSolutionImageResponse
{
    public string ContentUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public Guid Id { get; set; }
    public string Url { get; set; } = string.Empty;
}
