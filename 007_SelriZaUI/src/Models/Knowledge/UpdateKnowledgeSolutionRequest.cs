namespace SelriZa.UI.Models.Knowledge;

public class UpdateKnowledgeSolutionRequest
{
    public string Brand { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public string ExtraNote { get; set; } = string.Empty;
    public string IssueCategory { get; set; } = string.Empty;
    public string IssueDescription { get; set; } = string.Empty;
    public string IssueTitle { get; set; } = string.Empty;
    public string LogText { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public int ResultStatus { get; set; }
    public int RiskLevel { get; set; }
    public string SoftwareVersion { get; set; } = string.Empty;
    public string SolutionDescription { get; set; } = string.Empty;
    public string UsedTool { get; set; } = string.Empty;
}
