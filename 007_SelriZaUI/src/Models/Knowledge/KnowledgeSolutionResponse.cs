namespace SelriZa.UI.Models.Knowledge;

public class KnowledgeSolutionResponse
{
    public string ApprovalStatus { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public bool CanEdit { get; set; }
    public string Codename { get; set; } = string.Empty;
    public DateTime? CreatedAt { get; set; }
    public string ExtraNote { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public List<string> Images { get; set; } = new();
    public bool IssueCategory { get; set; }
    public bool IssueDescription { get; set; }
    public bool IssueTitle { get; set; }
    public string LogText { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string MyFeedback { get; set; } = string.Empty;
    public int NotSolvedFeedbackCount { get; set; }
    public string OsVersion { get; set; } = string.Empty;
    public int PartiallySolvedFeedbackCount { get; set; }
    public string ResultStatus { get; set; } = string.Empty;
    public string RiskLevel { get; set; } = string.Empty;
    public string SoftwareVersion { get; set; } = string.Empty;
    public string SolutionDescription { get; set; } = string.Empty;
    public int SolvedFeedbackCount { get; set; }
    public bool SuccessRate { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string UsedTool { get; set; } = string.Empty;
}
