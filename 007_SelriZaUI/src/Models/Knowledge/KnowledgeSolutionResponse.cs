namespace SelriZa.UI.Models.Knowledge;

public class KnowledgeSolutionResponse
{
    public int ApprovalStatus { get; set; }
    public string Brand { get; set; } = string.Empty;
    public bool CanEdit { get; set; }
    public string Codename { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string ExtraNote { get; set; } = string.Empty;
    public Guid Id { get; set; }
    public List<KnowledgeSolutionImageResponse> Images { get; set; } = new();
    public string IssueCategory { get; set; } = string.Empty;
    public string IssueDescription { get; set; } = string.Empty;
    public string IssueTitle { get; set; } = string.Empty;
    public string LogText { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public int? MyFeedback { get; set; }
    public int NotSolvedFeedbackCount { get; set; }
    public string OsVersion { get; set; } = string.Empty;
    public int PartiallySolvedFeedbackCount { get; set; }
    public int ResultStatus { get; set; }
    public int RiskLevel { get; set; }
    public string SoftwareVersion { get; set; } = string.Empty;
    public string SolutionDescription { get; set; } = string.Empty;
    public int SolvedFeedbackCount { get; set; }
    public double SuccessRate { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string UsedTool { get; set; } = string.Empty;
}
