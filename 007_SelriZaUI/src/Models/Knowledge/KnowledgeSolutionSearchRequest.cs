namespace SelriZa.UI.Models.Knowledge;

public class KnowledgeSolutionSearchRequest
{
    public string Brand { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public string IssueCategory { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public int Page { get; set; }
    public int PageSize { get; set; }
    public string SoftwareVersion { get; set; } = string.Empty;
}
