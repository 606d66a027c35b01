namespace SelriZa.UI.Models.Knowledge;

public enum KnowledgeIssueRiskLevel
{
    Critical,
    High,
    Low,
    Medium
}
