namespace SelriZa.UI.Models.Knowledge;

public class CreateKnowledgeSolutionRequest
{
    public string Brand { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public string ExtraNote { get; set; } = string.Empty;
    public bool IssueCategory { get; set; }
    public bool IssueDescription { get; set; }
    public bool IssueTitle { get; set; }
    public string LogText { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string ResultStatus { get; set; } = string.Empty;
    public string RiskLevel { get; set; } = string.Empty;
    public string SoftwareVersion { get; set; } = string.Empty;
    public string SolutionDescription { get; set; } = string.Empty;
    public string UsedTool { get; set; } = string.Empty;
}
